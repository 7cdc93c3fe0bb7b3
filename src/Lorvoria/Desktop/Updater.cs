/*
 * Asks the server for the latest desktop version, downloads its installer to the temp folder
 * through a .part file, and launches it. Status() is what the page shows: current, latest,
 * available, ready and the last error.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

internal sealed class Updater
{
    readonly HttpClient _http = new() { BaseAddress = new Uri(ApiClient.Server), Timeout = TimeSpan.FromMinutes(30) };
    string? _latest;
    string? _url;
    string? _error;

    public bool Available { get; private set; }
    public string? ReadyInstaller { get; private set; }

    /// A failed check keeps the last answer and records the error.
    public async Task CheckAsync()
    {
        try
        {
            var o = JsonNode.Parse(await _http.GetStringAsync("/api/desktop/latest")) as JsonObject;
            _latest = o?["version"]?.ToString();
            _url = o?["url"]?.ToString();
            _error = null;
            Available = _latest != null && _url != null && Version.TryParse(_latest, out var v) && v > Version.Parse(ApiClient.Version);
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    public JsonObject Status() => new()
    {
        ["current"] = ApiClient.Version,
        ["latest"] = _latest,
        ["available"] = Available,
        ["ready"] = ReadyInstaller != null,
        ["error"] = _error
    };

    public async Task<string> DownloadAsync()
    {
        if (ReadyInstaller != null) return ReadyInstaller;
        if (!Available || _url == null) throw new InvalidOperationException("No update is available.");
        var path = Path.Combine(Path.GetTempPath(), "QuaviTorSetup-" + _latest + ".exe");
        var part = path + ".part";
        try
        {
            using (var res = await _http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"Download failed ({(int)res.StatusCode}).");
                using var src = await res.Content.ReadAsStreamAsync();
                using var dst = File.Create(part);
                await src.CopyToAsync(dst);
            }
            File.Move(part, path, overwrite: true);
        }
        catch (Exception ex) { _error = ex.Message; throw; }
        _error = null;
        return ReadyInstaller = path;
    }

    public static void Launch(string installer, bool relaunch)
    {
        // Off Windows a downloaded file can't be started until it is marked executable (0755).
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) chmod(installer, 0x1ED);
        Process.Start(new ProcessStartInfo(installer, relaunch ? "/relaunch" : "") { UseShellExecute = true });
    }

    [DllImport("libc")]
    static extern int chmod(string path, int mode);
}
