/*
 * Hosts an embedded WebView2 browser as a WPF element. It maps a local UI folder, and a texture
 * folder if one exists, to virtual HTTPS host names, then loads the requested page. Initialization
 * is asynchronous: the constructor only starts it, and the completion handler installs the
 * mappings and the message listener. Strings from the page go to onMessage, and Post sends strings
 * back.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RalreTec;

internal class WebHost : IHostView
{
    public UIElement View => wv;
    private readonly WebView2 wv = new();

    /// <summary>
    /// CoreWebView2 stays null until initialization completes, so any string posted before then is
    /// dropped rather than queued.
    /// </summary>
    public void Post(string s) { if (wv.CoreWebView2 != null) wv.CoreWebView2.PostWebMessageAsString(s); }
    public void Dispose() { try { wv.Dispose(); } catch { } }

    /// <param name="webDir">UI folder (decks.html).</param>
    /// <param name="dataDir">WebView2 user data folder.</param>
    /// <param name="page">Which page to load.</param>
    /// <param name="texDir">Folder served to page-supplied texture PATHS. It has
    /// to be a folder *secure* requests can read — the UI folder loads with an
    /// intranet-zone header that makes Chromium block secure GETs of it, so the
    /// filters would never draw.</param>
    public WebHost(string webDir, string dataDir, string page, System.Action<string> onMessage,
        System.Action<string> onFail, string? texDir = null)
    {
        // This is set ahead of the EnsureCoreWebView2Async call below, so the core is created with
        // this user data folder.
        wv.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = dataDir };
        // Match the app shell's background so the WPF-rendered WebView2 matches the C# overlay surfaces
        // next to it. (WebView2.DefaultBackgroundColor exposes the underlying Controller setting; the raw
        // Controller.DefaultBackgroundColor wraps a struct in a COM RCW and isn't directly settable.)
        try { wv.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0xF8, 0xFA, 0xFC); } catch { }

        wv.CoreWebView2InitializationCompleted += (s, e) =>
        {
            if (!e.IsSuccess)
            {
                onFail(e.InitializationException?.Message ?? "WebView2 failed to start.");
                return;
            }
            var core = wv.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping(
                "fd.local", webDir, CoreWebView2HostResourceAccessKind.Allow);
            // The texture host is optional. When the path is null or the folder is absent,
            // requests to that host name have no mapping.
            if (texDir != null && Directory.Exists(texDir))
                core.SetVirtualHostNameToFolderMapping(
                    "tex.local", texDir, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += (s2, a) =>
            {
                string? json = null;
                // TryGetWebMessageAsString throws when the page posts a non-string message such as
                // a JSON object. Such messages are swallowed and never reach onMessage.
                try { json = a.TryGetWebMessageAsString(); } catch { }
                if (json != null) onMessage(json);
            };
            // Navigation is the last step, so both host mappings and the message handler already
            // exist when the page and its assets are requested.
            core.Navigate($"https://fd.local/{page}");
        };
        wv.EnsureCoreWebView2Async();
    }
}
