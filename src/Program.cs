/*
 * Startup hook that turns on visual styles and GDI-based text rendering and sets per-monitor DPI
 * awareness, meant to run before any form is shown.
 */
using System.IO.Pipes;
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
        // net48 takes it from App.config's DpiAwareness setting.
    }
}

/*
 * Starts one instance per user: a second start hands over to the running one through a named pipe
 * and exits, and the running one brings its window to the front. "--hidden" starts in the tray.
 */
internal static class Program
{
    static readonly string PipeName = "QuaviTor-" + Environment.UserName;

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(300);
            client.WriteByte(1);
            return;
        }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException) { }

        ApplicationConfiguration.Initialize();
        var form = new MainForm(args.Contains("--hidden"));
        new Thread(() => Listen(form)) { IsBackground = true, Name = "second start" }.Start();
        Application.Run(form);
    }

    static void Listen(MainForm form)
    {
        while (true)
        {
            using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
            server.WaitForConnection();
            server.ReadByte();
            form.BeginInvoke(new Action(form.BringToFrontFromOtherInstance));
        }
    }
}
