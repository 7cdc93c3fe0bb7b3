/*
 * Startup hook that turns on visual styles and GDI-based text rendering and sets per-monitor DPI
 * awareness, meant to run before any form is shown.
 */
using Lorvoria.Desktop;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The whole UI is fixed-pixel coordinates, so without this Windows
        // bitmap-magnifies it instead of drawing it crisper.
        // PerMonitorV2 = true per-monitor DPI: WebView2 and
        // native code share one coordinate space, nothing is magnified.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
