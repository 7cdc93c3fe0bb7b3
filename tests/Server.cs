/*
 * Starts the ticketing API stand-in (stubs/server, built with the solution) on a free loopback
 * port with a data file of its own, copied from the seed, which a test may edit as a tester does.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace QuaviTor.Tests;

public sealed class Server : IDisposable
{
    readonly Process _process;

    public Server()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "QuaviTor.slnx"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs", "server", "bin", "Debug", "net10.0", "QuaviTor.Server.dll");
        DataPath = Path.Combine(Path.GetTempPath(), "quavitor-server-" + Guid.NewGuid().ToString("N") + ".json");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --data \"{DataPath}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        })!;
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try { http.GetStringAsync(Url + "/api/desktop/latest").Wait(); break; }
            catch when (tries < 100) { Thread.Sleep(200); }
        }
    }

    public string Url { get; }
    public string DataPath { get; }

    /// Changes the data file as a tester editing it does.
    public void Edit(Action<JsonObject> change)
    {
        var data = (JsonObject)JsonNode.Parse(File.ReadAllText(DataPath))!;
        change(data);
        File.WriteAllText(DataPath, data.ToJsonString());
    }

    public JsonObject Data => (JsonObject)JsonNode.Parse(File.ReadAllText(DataPath))!;

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
    }
}
