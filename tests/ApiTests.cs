/*
 * The jobs that talk to the ticketing API, against the stand-in server: sign in, the API relay,
 * sign out, attachments and notifications.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace QuaviTor.Tests;

public class ApiTests : IClassFixture<ApiTests.ServerFixture>
{
    public sealed class ServerFixture : IDisposable
    {
        public Server Server { get; } = new();
        public void Dispose() => Server.Dispose();
    }

    readonly Server _server;

    public ApiTests(ServerFixture fixture) => _server = fixture.Server;

    App SignedIn(string? home = null, bool remember = true) => SignedIn(out _, home, remember);

    App SignedIn(out string token, string? home = null, bool remember = true)
    {
        var app = new App(home, server: _server.Url);
        var reply = app.Op("login", new JsonObject { ["email"] = "ana@example.com", ["password"] = "ana-pass-1", ["remember"] = remember });
        Assert.Equal(200, reply["result"]!["status"]!.GetValue<int>());
        token = reply["result"]!["data"]!["token"]!.ToString();
        return app;
    }

    static JsonObject Upload(App app, string data, string ticket = "t1042") => app.Op("upload", new JsonObject
    {
        ["workspace"] = 1, ["ticket"] = ticket, ["name"] = "note.txt", ["data"] = data, ["mime"] = "text/plain"
    });

    [Fact]
    public void LoginSolvesTheChallengeAndARememberedSessionIsRestored()
    {
        string home;
        using (var app = SignedIn()) home = app.Home;
        using (var app = new App(home, server: _server.Url))
        {
            var init = app.Op("init")["result"]!;
            Assert.True(init["signedIn"]!.GetValue<bool>());
            Assert.Equal("ana@example.com", init["email"]!.ToString());
        }
    }

    [Fact]
    public void LoginWithoutRememberIsNotKept()
    {
        string home;
        using (var app = SignedIn(remember: false)) home = app.Home;
        using var again = new App(home, server: _server.Url);
        Assert.False(again.Op("init")["result"]!["signedIn"]!.GetValue<bool>());
    }

    [Fact]
    public void WrongPasswordAndEmptyEmailGiveTheServersError()
    {
        using var app = new App(server: _server.Url);
        var wrong = app.Op("login", new JsonObject { ["email"] = "ana@example.com", ["password"] = "nope" })["result"]!;
        Assert.Equal(401, wrong["status"]!.GetValue<int>());
        Assert.Equal("Wrong email or password.", wrong["error"]!.ToString());
        Assert.NotNull(app.Op("login", new JsonObject { ["email"] = "", ["password"] = "x" })["result"]!["error"]);
        Assert.False(app.Op("init")["result"]!["signedIn"]!.GetValue<bool>());
    }

    [Fact]
    public void ApiRelaysWithTheBearerAndRefusesPathsOutsideApi()
    {
        using var app = SignedIn();
        var mine = app.Op("api", new JsonObject { ["method"] = "GET", ["path"] = "/user-workspaces/mine" })["result"]!;
        Assert.Equal("Help Desk", mine["data"]!["workspaces"]![0]!["name"]!.ToString());
        foreach (var path in new[] { "/../auth/logout", "//evil.example/x", "http://evil.example/", "user-workspaces/mine" })
            Assert.Equal("Invalid path", app.Op("api", new JsonObject { ["path"] = path })["result"]!["error"]!.ToString());
        var missing = app.Op("api", new JsonObject { ["path"] = "/tickets/99/workspace/notifications" })["result"]!;
        Assert.Equal("Workspace not found.", missing["error"]!.ToString());
    }

    [Fact]
    public void ADeadSessionSignsOutOnTheFirst401()
    {
        string home;
        using (var app = SignedIn()) home = app.Home;
        _server.Edit(d => d["sessions"] = new JsonObject());
        using var again = new App(home, server: _server.Url);
        var reply = again.Op("api", new JsonObject { ["path"] = "/user-workspaces/mine" })["result"]!;
        Assert.Equal(401, reply["status"]!.GetValue<int>());
        Assert.NotNull(again.WaitFor(l => l == "posted {\"event\":\"signedOut\"}"));
        Assert.False(File.Exists(Path.Combine(home, ".config", "QuaviTor", "session.json")));
    }

    [Fact]
    public void LogoutEndsTheSessionAndClearsTheView()
    {
        using var app = SignedIn(out var token);
        Assert.True(app.Op("logout")["result"]!.GetValue<bool>());
        Assert.NotNull(app.WaitFor(l => l == "cleared Cookies, AllDomStorage"));
        Assert.Null(_server.Data["sessions"]![token]);
        Assert.False(app.Op("init")["result"]!["signedIn"]!.GetValue<bool>());
        Assert.False(File.Exists(Path.Combine(app.Home, ".config", "QuaviTor", "session.json")));
    }

    [Fact]
    public void UploadSendsTheFileAndDownloadSavesIt()
    {
        using var app = SignedIn();
        var uploaded = Upload(app, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("hello")))["result"]!;
        var id = uploaded["id"]!.ToString();
        var list = app.Op("api", new JsonObject { ["path"] = "/tickets/1/workspace/t1042/attachments" })["result"]!["data"]!["attachments"]!.AsArray();
        Assert.Contains(list, a => a!["id"]!.ToString() == id);

        app.Send(new JsonObject { ["id"] = 99, ["op"] = "download", ["args"] = new JsonObject
        {
            ["workspace"] = 1, ["ticket"] = "t1042", ["attachment"] = id, ["name"] = "../report.txt"
        } }.ToJsonString());
        string? reply = null;
        for (var i = 0; i < 20 && reply == null; i++)
        {
            App.Xdotool("key Return"); // accepts the save dialog
            reply = app.WaitFor(l => l.StartsWith("posted {\"id\":99,"), 1);
        }
        Assert.Equal("posted {\"id\":99,\"result\":true}", reply);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(app.Home, "report.txt")));
        Assert.False(File.Exists(Path.Combine(app.Home, "report.txt.part")));
    }

    [Fact]
    public void UploadRefusesWhatItsRulesRefuse()
    {
        using (var signedOut = new App(server: _server.Url))
            Assert.Equal("Sign in first.", Upload(signedOut, "aGk=")["error"]!.ToString());
        using var app = SignedIn();
        Assert.Equal("Invalid request", Upload(app, "aGk=", ticket: "../t1042")["error"]!.ToString());
        Assert.Equal("Couldn't read note.txt.", Upload(app, "not base64!")["error"]!.ToString());
        Assert.Equal("note.txt is empty.", Upload(app, "")["error"]!.ToString());
        Assert.Equal("note.txt is over 25 MB.", Upload(app, Convert.ToBase64String(new byte[25_000_001]))["error"]!.ToString());
        Assert.Equal("Ticket not found.", Upload(app, "aGk=", ticket: "t404")["error"]!.ToString());
    }

    static JsonObject Notification(string id, string ticket, string body) => new()
    {
        ["id"] = id, ["workspace"] = 1, ["ticket_id"] = ticket, ["ticket_number"] = 1043, ["title"] = "VPN drops", ["body"] = body, ["read"] = false
    };

    /// The X window of a balloon whose text contains this, or "" when none shows within the time.
    static string Balloon(string text)
    {
        var found = "";
        for (var i = 0; i < 20 && found.Length == 0; i++, Thread.Sleep(found.Length == 0 ? 500 : 0))
            found = App.Xdotool("search --name \"" + text + "\"").Trim();
        return found.Split('\n')[0];
    }

    [Fact]
    public void ANewNotificationShowsABalloonWhoseClickMarksItReadAndOpensTheTicket()
    {
        using var app = SignedIn();
        Assert.True(app.Op("watch", new JsonObject { ["workspace"] = 1, ["name"] = "Help Desk" })["result"]!.GetValue<bool>());
        var id = "n" + Guid.NewGuid().ToString("N");
        _server.Edit(d => d["notifications"]!.AsArray().Add(Notification(id, "t1043", "Reply " + id)));
        app.Op("watch", new JsonObject { ["workspace"] = 1, ["name"] = "Help Desk" });
        var unread = _server.Data["notifications"]!.AsArray().Count(n => (int)n!["workspace"]! == 1 && !(bool)n["read"]!);
        Assert.NotNull(app.WaitFor(l => l == "posted {\"event\":\"notifications\",\"workspace\":1,\"unread\":" + unread + "}"));

        var balloon = Balloon("Reply " + id);
        Assert.NotEqual("", balloon);
        App.Xdotool("mousemove --window " + balloon + " 20 20 click 1");
        Assert.NotNull(app.WaitFor(l => l == "posted {\"event\":\"openTicket\",\"workspace\":1,\"ticket\":\"t1043\"}"));
        Assert.True(_server.Data["notifications"]!.AsArray().First(n => n!["id"]!.ToString() == id)!["read"]!.GetValue<bool>());
    }

    [Fact]
    public void SeveralNewNotificationsGiveOneSummaryBalloon()
    {
        using var app = SignedIn();
        app.Op("watch", new JsonObject { ["workspace"] = 1, ["name"] = "Help Desk" });
        _server.Edit(d =>
        {
            d["notifications"]!.AsArray().Add(Notification("n" + Guid.NewGuid().ToString("N"), "t1043", "first"));
            d["notifications"]!.AsArray().Add(Notification("n" + Guid.NewGuid().ToString("N"), "t1043", "second"));
        });
        app.Op("watch", new JsonObject { ["workspace"] = 1, ["name"] = "Help Desk" });
        Assert.NotEqual("", Balloon("In Help Desk"));
    }

    [Fact]
    public void TestNotificationShowsABalloonForTheWatchedWorkspace()
    {
        using var app = SignedIn();
        app.Op("watch", new JsonObject { ["workspace"] = 2, ["name"] = "Facilities" });
        Assert.True(app.Op("testNotification")["result"]!.GetValue<bool>());
        Assert.NotEqual("", Balloon("will show up like this"));
    }
}
