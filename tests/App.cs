/*
 * Starts QuaviTor.exe under Mono as the README's start command does, in a home, settings and temp
 * folder of its own (the temp folder holds the single-instance pipe), and plays the page's side
 * of the WebView2 stand-in: lines written to its standard input, lines read from its output.
 */
using System.Diagnostics;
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

    /// Drives the X display as a user does, such as "key Return" or a click on a window.
    public static string Xdotool(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
    }
}
