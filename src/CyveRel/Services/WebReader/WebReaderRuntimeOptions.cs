namespace CyveRel.Services.WebReader;

/// <summary>
/// Runtime settings for the built-in Web Reader.
/// </summary>
public sealed class WebReaderRuntimeOptions
{
    /// <summary>
    /// By default, external images load over HTTP or HTTPS, and HTTP article downloads are allowed.
    /// </summary>
    public WebReaderExternalImagePolicy ExternalImagePolicy { get; init; } =
        WebReaderExternalImagePolicy.AllowHttpAndHttps;

    public bool AllowHttpArticleDownloads { get; init; } = true;
}
