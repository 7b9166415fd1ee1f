/*
 * Renders a book cover as an image, or as fallback text until an image is ready. When the cover
 * path changes, the component looks in a process-wide map from source path to thumbnail file. On a
 * miss it starts a background load, limited to four at once across all instances, that reads the
 * source, writes a copy under a hashed name in the thumbnail folder and records it in the map.
 * Results reach the screen through InvokeAsync only while the component's version still matches
 * the one captured at the start. Static counters collected along the way are reported by
 * GetPerfSnapshot.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyveRel.Services;

namespace CyveRel.Components.Pages;

public class LocalBookCover : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared by every instance and compared case-insensitively; entries are dropped in insertion
    /// order once the count passes MaxCacheEntries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ThumbPathCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the keys matter: a key marks a path with a load in progress, so a second request for
    /// that path waits instead of starting another read.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Loading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The same path can be queued more than once, and dequeuing any copy removes that path's map
    /// entry.
    /// </summary>
    private static readonly ConcurrentQueue<string> CacheOrder = new();
    /// <summary>
    /// Caps concurrent file work across all component instances at four.
    /// </summary>
    private static readonly SemaphoreSlim LoadSemaphore = new(4, 4);
    private static readonly string ThumbDir = AppDataPaths.Combine("cover-thumbs");
    private const int MaxCacheEntries = 180;
    private const int ResizeThresholdBytes = 60 * 1024;
    private const int TargetCoverMaxWidth = 140;
    private const string ScopeAttribute = "b-t28tcdq7g7";
    /// <summary>
    /// Pool threads update these with Interlocked, and GetPerfSnapshot reads them.
    /// </summary>
    private static long _loadedCount;
    private static long _cacheHitCount;
    private static long _thumbHitCount;
    private static long _readMsTotal;
    private static long _resizeMsTotal;
    private static long _encodeMsTotal;
    private static long _bytesInTotal;
    private static long _bytesOutTotal;

    [Parameter] public string CoverImagePath { get; set; }
    [Parameter] public string CssClass { get; set; } = "ebook-cover-image";
    [Parameter] public string FallbackClass { get; set; } = "ebook-cover";
    [Parameter] public string FallbackText { get; set; } = "BK";
    [Parameter] public bool IsMultiVersion { get; set; }
    [Parameter] public bool IsBundleParent { get; set; }

    /// <summary>
    /// Incremented whenever the bound path changes or is cleared, and each async load carries the
    /// value it started with. Example: path A is queued at version 1, then the parameter changes to
    /// B and the version becomes 2; A's result then fails the 1 != 2 check and is dropped.
    /// </summary>
    private int _version;
    private bool _hasImage;
    private bool _disposed;
    private string _boundCoverPath;
    private string _imageSrc;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Example: multi-version set and bundle parent unset gives "local-cover-wrap
        // cover-multi-version " with a trailing space.
        var wrapClass = "local-cover-wrap "
            + (IsMultiVersion ? "cover-multi-version" : "")
            + " "
            + (IsBundleParent ? "cover-bundle-parent" : "");

        // Each branch keeps its own fixed sequence numbers, so the diff treats the img element and
        // the fallback div as distinct elements.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", wrapClass);
        builder.AddAttribute(2, ScopeAttribute);
        if (_hasImage)
        {
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "class", CssClass);
            builder.AddAttribute(5, "src", _imageSrc);
            builder.AddAttribute(6, "alt", "Book cover");
            builder.AddAttribute(7, ScopeAttribute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", FallbackClass);
            builder.AddAttribute(10, ScopeAttribute);
            builder.AddContent(11, FallbackText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Bumping the version here makes any load still running for the old path discard its
        // result.
        if (string.IsNullOrWhiteSpace(CoverImagePath))
        {
            _boundCoverPath = null;
            Interlocked.Increment(ref _version);
            if (_hasImage)
            {
                _hasImage = false;
                _imageSrc = null;
            }

            return;
        }

        // Same path as before, which happens on a re-render with unchanged parameters; new work
        // starts only if no image is shown yet.
        if (string.Equals(_boundCoverPath, CoverImagePath, StringComparison.OrdinalIgnoreCase))
        {
            if (_hasImage)
            {
                return;
            }

            if (Loading.ContainsKey(CoverImagePath))
            {
                // Another load for this path is still in flight; reuse it.
                return;
            }

            // The load may have been finished by another instance, so the shared map is checked
            // before reading the file again.
            if (ThumbPathCache.ContainsKey(CoverImagePath))
            {
                Interlocked.Increment(ref _cacheHitCount);
                _ = ApplyFromCacheAsync(CoverImagePath, _version);
                return;
            }
            QueueLoad(CoverImagePath, _version);
            return;
        }

        // A new path clears the old image right away, so the fallback shows until the new cover
        // arrives.
        _boundCoverPath = CoverImagePath;
        Interlocked.Increment(ref _version);
        if (_hasImage)
        {
            _hasImage = false;
            _imageSrc = null;
        }

        if (ThumbPathCache.ContainsKey(CoverImagePath))
        {
            Interlocked.Increment(ref _cacheHitCount);
            _ = ApplyFromCacheAsync(CoverImagePath, _version);
            return;
        }

        QueueLoad(CoverImagePath, _version);
    }

    private async Task ApplyFromCacheAsync(string sourcePath, int version)
    {
        // If the thumbnail file has been deleted since it was cached, nothing is applied and the
        // fallback stays.
        if (ThumbPathCache.TryGetValue(sourcePath, out var thumb) && File.Exists(thumb))
        {
            await ApplyImageAsync(thumb, version, sourcePath);
        }
    }

    private void QueueLoad(string sourcePath, int version)
    {
        // TryAdd is the atomic claim on the path; the caller that loses polls for the winner's
        // result instead.
        if (!Loading.TryAdd(sourcePath, 1))
        {
            _ = WaitForExistingLoadAsync(sourcePath, version);
            return;
        }

        // Runs on the thread pool, so file reads, hashing and writes stay off the render
        // dispatcher.
        _ = Task.Run(async () =>
        {
            // The finally block releases the semaphore slot only if it was actually acquired.
            var lockTaken = false;
            try
            {
                await LoadSemaphore.WaitAsync();
                lockTaken = true;
                // A missing source leaves the fallback in place; the finally block still clears
                // the Loading entry.
                if (!File.Exists(sourcePath))
                {
                    return;
                }

                Directory.CreateDirectory(ThumbDir);
                var info = new FileInfo(sourcePath);
                // The key includes file length, last-write ticks and target width, so a rewritten
                // source or a different width yields a new file name.
                var keySource = $"{sourcePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|w{TargetCoverMaxWidth}";
                var keyBytes = Encoding.UTF8.GetBytes(keySource);
                // Lowercase hex of the 20-byte hash gives a 40-character file name.
                var keyHash = Convert.ToHexString(SHA1.HashData(keyBytes)).ToLowerInvariant();
                var readSw = Stopwatch.StartNew();
                var bytes = await File.ReadAllBytesAsync(sourcePath);
                readSw.Stop();
                Interlocked.Add(ref _readMsTotal, readSw.ElapsedMilliseconds);
                Interlocked.Add(ref _bytesInTotal, bytes.Length);
                var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

                var resizeSw = Stopwatch.StartNew();
                // Timed as the resize step, but it only picks the output extension.
                var normalized = NormalizeCoverBytes(bytes, ext);
                resizeSw.Stop();
                Interlocked.Add(ref _resizeMsTotal, resizeSw.ElapsedMilliseconds);
                Interlocked.Add(ref _bytesOutTotal, normalized.Bytes.Length);

                var thumbPath = Path.Combine(ThumbDir, keyHash + normalized.Extension);
                // A thumbnail left by an earlier run is reused and counted as a thumb hit,
                // although the source bytes were still read.
                if (File.Exists(thumbPath))
                {
                    Interlocked.Increment(ref _thumbHitCount);
                    ThumbPathCache[sourcePath] = thumbPath;
                    CacheOrder.Enqueue(sourcePath);
                    TrimCache();
                    await ApplyImageAsync(thumbPath, version, sourcePath);
                    return;
                }

                var encodeSw = Stopwatch.StartNew();
                await File.WriteAllBytesAsync(thumbPath, normalized.Bytes);
                encodeSw.Stop();
                Interlocked.Add(ref _encodeMsTotal, encodeSw.ElapsedMilliseconds);
                ThumbPathCache[sourcePath] = thumbPath;
                CacheOrder.Enqueue(sourcePath);
                TrimCache();
                await ApplyImageAsync(thumbPath, version, sourcePath);
            }
            catch
            {
                // keep placeholder when cover read/generate fails
            }
            finally
            {
                if (lockTaken)
                {
                    LoadSemaphore.Release();
                }
                // Removing the key last, even on failure, lets waiters see that the load has
                // ended.
                Loading.TryRemove(sourcePath, out _);
            }
        });
    }

    /// <summary>
    /// Polls up to 30 times at 60 ms intervals, about 1.8 s, and then gives up, leaving the
    /// fallback.
    /// </summary>
    private async Task WaitForExistingLoadAsync(string sourcePath, int version)
    {
        for (var i = 0; i < 30; i++)
        {
            if (_disposed || version != _version)
            {
                return;
            }

            if (ThumbPathCache.TryGetValue(sourcePath, out var thumb) && File.Exists(thumb))
            {
                await ApplyImageAsync(thumb, version, sourcePath);
                return;
            }

            // The load ended without a map entry, so the source path itself is passed, and the URL
            // is built from the source file's name.
            if (!Loading.ContainsKey(sourcePath))
            {
                if (File.Exists(sourcePath))
                {
                    await ApplyImageAsync(sourcePath, version, sourcePath);
                }
                return;
            }

            await Task.Delay(60);
        }
    }

    private async Task ApplyImageAsync(string thumbPath, int version, string sourcePath = null)
    {
        // Checked here and again inside InvokeAsync, because disposal or a new version can happen
        // between the two checks.
        if (_disposed || version != _version)
        {
            return;
        }

        var src = ToImageUrl(thumbPath);
        // InvokeAsync is needed because callers run on pool threads, while the fields and
        // StateHasChanged belong to the component's dispatcher.
        await InvokeAsync(() =>
        {
            if (_disposed || version != _version)
            {
                return;
            }

            _imageSrc = src;
            _hasImage = true;
            Interlocked.Increment(ref _loadedCount);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Only the file name is kept. Example: a thumbnail named "a b.jpg" becomes
    /// "/_cover-thumbs/a%20b.jpg".
    /// </summary>
    private static string ToImageUrl(string thumbPath)
    {
        return "/_cover-thumbs/" + Uri.EscapeDataString(Path.GetFileName(thumbPath));
    }

    private static void TrimCache()
    {
        // Stops early if the queue empties while the map still holds more than 180 entries.
        while (ThumbPathCache.Count > MaxCacheEntries && CacheOrder.TryDequeue(out var old))
        {
            ThumbPathCache.TryRemove(old, out _);
        }
    }

    /// <summary>
    /// Files on disk are kept. Clearing Loading makes waiters treat running loads as finished, and
    /// those loads' own TryRemove calls then do nothing.
    /// </summary>
    public static void ClearCache()
    {
        ThumbPathCache.Clear();
        while (CacheOrder.TryDequeue(out _))
        {
        }
        Loading.Clear();
    }

    /// <summary>
    /// The averages divide by _loadedCount, which counts every applied image, including cache hits
    /// and waits, not only fresh reads. Example: readMs 300 and loaded 4 give 75.0; loaded 0 gives
    /// 0.
    /// </summary>
    public static CoverPerfSnapshot GetPerfSnapshot()
    {
        var loaded = Interlocked.Read(ref _loadedCount);
        var hits = Interlocked.Read(ref _cacheHitCount);
        var thumbHits = Interlocked.Read(ref _thumbHitCount);
        var readMs = Interlocked.Read(ref _readMsTotal);
        var resizeMs = Interlocked.Read(ref _resizeMsTotal);
        var encodeMs = Interlocked.Read(ref _encodeMsTotal);
        var inBytes = Interlocked.Read(ref _bytesInTotal);
        var outBytes = Interlocked.Read(ref _bytesOutTotal);
        var avgReadMs = loaded <= 0 ? 0 : Math.Round(readMs / (double)loaded, 2);
        var avgResizeMs = loaded <= 0 ? 0 : Math.Round(resizeMs / (double)loaded, 2);
        var avgEncodeMs = loaded <= 0 ? 0 : Math.Round(encodeMs / (double)loaded, 2);
        var avgInKb = loaded <= 0 ? 0 : Math.Round((inBytes / 1024d) / (double)loaded, 1);
        var avgOutKb = loaded <= 0 ? 0 : Math.Round((outBytes / 1024d) / (double)loaded, 1);
        return new CoverPerfSnapshot(
            loaded,
            hits,
            thumbHits,
            ThumbPathCache.Count,
            avgReadMs,
            avgResizeMs,
            avgEncodeMs,
            avgInKb,
            avgOutKb);
    }

    /// <summary>
    /// Returns the input bytes unchanged, paired with the extension chosen from ext.
    /// </summary>
    private static CoverBinary NormalizeCoverBytes(byte[] bytes, string ext)
    {
        _ = bytes.Length;
        return CoverBinary.FromExtension(ext, bytes);
    }

    public void Dispose()
    {
        // Only sets the flag; the apply and wait paths check it and drop late results.
        _disposed = true;
    }

    private sealed record CoverBinary(byte[] Bytes, string Extension)
    {
        public static CoverBinary Jpeg(byte[] bytes) => new(bytes, ".jpg");

        /// <summary>
        /// The caller has already lowercased ext. Example: ".jpeg" becomes ".jpg", and ".tiff" or
        /// an empty extension also becomes ".jpg".
        /// </summary>
        public static CoverBinary FromExtension(string ext, byte[] bytes)
        {
            var safe = ext switch
            {
                ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp" or ".svg" => ext == ".jpeg" ? ".jpg" : ext,
                _ => ".jpg",
            };
            return new CoverBinary(bytes, safe);
        }
    }

    /// <summary>
    /// A point-in-time copy of the counters, with averages rounded to two decimals for times and
    /// one for kilobytes.
    /// </summary>
    public sealed record CoverPerfSnapshot(
        long LoadedCount,
        long CacheHitCount,
        long ThumbnailHitCount,
        int CacheEntries,
        double AvgReadMs,
        double AvgResizeMs,
        double AvgEncodeMs,
        double AvgInputKb,
        double AvgOutputKb);
}
