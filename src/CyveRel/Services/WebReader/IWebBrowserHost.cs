using System;
using System.Collections.Generic;

namespace CyveRel.Services.WebReader;

public interface IWebBrowserHost
{
    /// <summary>
    /// False when no browser layer can be shown on this platform.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>显示浏览器层，可选地导航到初始 URL。</summary>
    void ShowBrowser(string? initialUrl = null);

    /// <summary>隐藏浏览器层。</summary>
    void HideBrowser();

    /// <summary>浏览器状态变化事件（由 Blazor 页面订阅）。</summary>
    event Action<WebBrowserState>? StateChanged;

    /// <summary>当前状态。</summary>
    WebBrowserState CurrentState { get; }

    /// <summary>JS → C# 导航请求事件（用户在 WebView 内操作触发）。</summary>
    event Action<string>? NavigationRequested;

    /// <summary>浏览历史（最近访问的 URL 列表，最多 20 条）。</summary>
    IReadOnlyList<string> BrowsingHistory { get; }

    /// <summary>历史列表抽屉请求事件。</summary>
    event Action? HistoryDrawerRequested;

    /// <summary>C# → JS 导航到指定 URL。</summary>
    void NavigateTo(string url);

    /// <summary>11.95：PAGEVISIBLE 消息释放 overlay-freeze 时调用，
    /// 移除浏览器层的 pointer-events 屏蔽。</summary>
    void DismissOverlay();

    /// <summary>10.96.1：面板 MoveToNativeChildOf 完成后重新应用 z 顺序。</summary>
    void BringOverlayToFront();
}
