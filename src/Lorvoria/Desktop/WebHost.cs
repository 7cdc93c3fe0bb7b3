/*
 * The one WebView2 environment that the main window and every viewer share, with its user-data
 * folder under LocalApplicationData/QuaviTor, and the switch for the views' developer tools.
 */
using Microsoft.Web.WebView2.Core;

namespace Lorvoria.Desktop;

internal static class WebHost
{
    static Task<CoreWebView2Environment>? _environment;

    public static Task<CoreWebView2Environment> Environment => _environment ??= CoreWebView2Environment.CreateAsync(null,
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QuaviTor", "WebView2"));

#if DEBUG
    public const bool DevTools = true;
#else
    public const bool DevTools = false;
#endif
}
