/*
 * Starts QuaviTor.exe under Mono as the README's start command does, in a home, settings and temp
 * folder of its own (the temp folder holds the single-instance pipe), and plays the page's side
 * of the WebView2 stand-in: lines written to its standard input, lines read from its output.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

// The programs share one X display, where a key press or click must reach the test's own window.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviTor.Tests;

sealed class App : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    int _nextId;

    public App(string? home = null, string args = "", string? server = null)
    {
        Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavitor-" + Guid.NewGuid().ToString("N"))).FullName;
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaviTor.exe")}\" {args}")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = Home // where a save dialog lands when the Windows Downloads path isn't there
        };
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local");
        info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Home, "tmp")).FullName;
        info.EnvironmentVariables["QUAVITOR_SERVER"] = server ?? "http://127.0.0.1:9";
        // An xdg-open of the home's own records the links and files handed to the desktop.
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" >> \"$HOME/opened.txt\"\n");
        Run("chmod", "+x " + Path.Combine(bin, "xdg-open"));
        info.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); }
        };
        _process.BeginOutputReadLine();
    }

    public string Home { get; }

    /// True once the running program listens for a second start.
    public bool Listening => Directory.GetFiles(Path.Combine(Home, "tmp"), "*QuaviTor-*").Length > 0;

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// The first output line so far that matches, or null when none comes within the time.
    public string? WaitFor(Func<string, bool> match, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            for (var i = 0; ; i++)
            {
                while (i == _lines.Count)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lines, left)) return null;
                }
                if (match(_lines[i])) return _lines[i];
            }
        }
    }

    /// Sends an op as the page does and returns the reply that carries its id.
    public JsonObject Op(string op, JsonObject? args = null, int seconds = 30)
    {
        var id = ++_nextId;
        Send(new JsonObject { ["id"] = id, ["op"] = op, ["args"] = args ?? new JsonObject() }.ToJsonString());
        var line = WaitFor(l => l.StartsWith("posted {\"id\":" + id + ","), seconds) ?? throw new TimeoutException(op + " got no reply");
        return (JsonObject)JsonNode.Parse(line.Substring(7))!;
    }

    /// What was handed to xdg-open, once at least count lines are there or the time is up.
    public string[] Opened(int count, int seconds = 15)
    {
        var file = Path.Combine(Home, "opened.txt");
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(100))
        {
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            if (lines.Length >= count || DateTime.UtcNow > end) return lines;
        }
    }

    /// Drives the X display as a user does, such as "key Return" or a click on a window.
    public static string Xdotool(string args) => Run("xdotool", args);

    /// The standard output of a program run to its end; what it says on standard error is dropped.
    public static string Run(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.BeginErrorReadLine();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// The visible X windows whose title matches, waiting up to the time for at least one.
    public static string[] Windows(string title, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(200))
        {
            var found = Xdotool("search --onlyvisible --name \"" + title + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (found.Length > 0 || DateTime.UtcNow > end) return found;
        }
    }

    /// A window's place and size as X reports them.
    public static Rectangle Geometry(string window)
    {
        var n = System.Text.RegularExpressions.Regex.Matches(Xdotool("getwindowgeometry " + window), "\\d+").Cast<System.Text.RegularExpressions.Match>()
            .Select(m => int.Parse(m.Value)).ToArray();
        return new Rectangle(n[1], n[2], n[4], n[5]); // after the window id: x,y, the screen number, w x h
    }

    /// The colour the screen shows at a point.
    public static Color Pixel(Point at)
    {
        using var shot = new Bitmap(1, 1);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(at, Point.Empty, new Size(1, 1));
        return shot.GetPixel(0, 0);
    }

    /// Asks a window to close as a window manager does when its close button is pressed.
    public static void Close(string window)
    {
        var display = XOpenDisplay(null);
        var e = new XClientMessageEvent
        {
            type = 33, // ClientMessage
            window = (IntPtr)long.Parse(window),
            message_type = XInternAtom(display, "WM_PROTOCOLS", false),
            format = 32,
            data0 = XInternAtom(display, "WM_DELETE_WINDOW", false)
        };
        XSendEvent(display, e.window, false, IntPtr.Zero, ref e);
        XCloseDisplay(display);
    }

    [StructLayout(LayoutKind.Sequential, Size = 192)] // the size of an XEvent
    struct XClientMessageEvent
    {
        public int type;
        public IntPtr serial;
        public int send_event;
        public IntPtr display, window, message_type;
        public int format;
        public IntPtr data0, data1, data2, data3, data4;
    }

    [DllImport("libX11")] static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
    [DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);

    public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
    }
}
