/*
 * The desktop jobs: the remote viewer, links, window layout and bounds, theme, updates, the
 * clipboard and closing, each through the page's ops against the stand-in server.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using Xunit;

namespace QuaviTor.Tests;

public class DesktopTests : IClassFixture<ApiTests.ServerFixture>
{
    readonly Server _server;

    public DesktopTests(ApiTests.ServerFixture fixture) => _server = fixture.Server;

    /// <summary>
    /// The program is pointed at the fixture's server and gets "init" before it is returned;
    /// because Op waits for the reply, the program has answered once before the test acts. A home
    /// passed in reuses an earlier run's settings.
    /// </summary>
    App Started(string? home = null)
    {
        var app = new App(home, server: _server.Url);
        app.Op("init");
        return app;
    }

    /// <summary>
    /// Single fails the test unless exactly one visible window is titled exactly the program's
    /// name; Windows waits up to 15 seconds for it.
    /// </summary>
    static string MainWindow() => App.Windows("^QuaviTor$").Single();

    [Fact]
    public void RemoteOpensOneViewerPerDeviceAndTellsThePageWhenItCloses()
    {
        using var app = Started();
        // Signed out, the op still replies true but no viewer opens; the two-second wait keeps
        // that negative check short.
        Assert.True(app.Op("remote", new JsonObject { ["id"] = 5, ["name"] = "Printer" })["result"]!.GetValue<bool>());
        Assert.Empty(App.Windows("Lorvoria Remote", 2)); // signed out: nothing opens

        app.Op("login", new JsonObject { ["email"] = "ana@example.com", ["password"] = "ana-pass-1" });
        // The same device id is sent twice after signing in, and Assert.Single on the title shows
        // the second call opened no second viewer.
        app.Op("remote", new JsonObject { ["id"] = 5, ["name"] = "Printer" });
        app.Op("remote", new JsonObject { ["id"] = 5, ["name"] = "Printer" });
        Assert.Single(App.Windows("^Printer .+ Lorvoria Remote$"));
        // Closing the viewer the way a window manager does must reach the page as remoteClosed
        // carrying the device id.
        App.Close(App.Windows("^Printer .+ Lorvoria Remote$")[0]);
        Assert.NotNull(app.WaitFor(l => l == "posted {\"event\":\"remoteClosed\",\"id\":5}"));

        // With no name the title starts with "Remote"; signing out closes the open viewer and
        // posts remoteClosed, and an op without an id then replies with an error.
        app.Op("remote", new JsonObject { ["id"] = 6 });
        Assert.Single(App.Windows("^Remote .+ Lorvoria Remote$"));
        app.Op("logout");
        Assert.NotNull(app.WaitFor(l => l == "posted {\"event\":\"remoteClosed\",\"id\":6}"));
        Assert.NotNull(app.Op("remote", new JsonObject())["error"]);
    }

    [Fact]
    public void LinksGoToTheSystemBrowserAndOtherSchemesAreIgnored()
    {
        using var app = Started();
        // The file: URL must not reach xdg-open: the four expected lines hold no file entry.
        // Opened waits for four lines or 15 seconds.
        app.Op("openUrl", new JsonObject { ["url"] = "file:///etc/passwd" });
        app.Op("openUrl", new JsonObject { ["url"] = "https://example.com/help" });
        app.Op("openSite", new JsonObject { ["url"] = "tickets" });
        // These lines play the page navigating away and asking for a new window; both targets go
        // to xdg-open.
        app.Send("navigate https://example.com/away");
        app.Send("newwindow mailto:ana@example.com");
        // Sorting makes the check independent of the order the four handlers write in.
        var opened = app.Opened(4).OrderBy(l => l).ToArray();
        Assert.Equal(new[] { "https://app.lorvoria.example/tickets", "https://example.com/away", "https://example.com/help", "mailto:ana@example.com" }, opened);
    }

    [Fact]
    public void LayoutResizesTheWindowAndItsBoundsAreKeptOnQuit()
    {
        string home;
        Rectangle slim;
        using (var app = Started())
        {
            home = app.Home;
            // A launchAtSignIn given as a string rather than a boolean is refused with an error.
            Assert.NotNull(app.Op("saveSettings", new JsonObject { ["launchAtSignIn"] = "yes" })["error"]);
            // closeToTray is turned off so that closing the window quits the program, which Exited
            // then sees.
            app.Op("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["layout"] = "slim", ["closeToTray"] = false } });
            slim = App.Geometry(MainWindow());
            Assert.True(slim.Width < 500, "slim is narrow: " + slim);
            App.Close(MainWindow());
            Assert.True(app.Exited(15));
        }
        // The slim layout's bounds are written under windowSlim; a new start with the same home
        // must restore the same rectangle.
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(home, ".config", "QuaviTor", "settings.json")))!;
        Assert.Equal(slim.X, saved["windowSlim"]!["x"]!.GetValue<int>());
        using (Started(home)) Assert.Equal(slim, App.Geometry(MainWindow()));
    }

    [Fact]
    public void SavedBoundsOffTheScreenArePlacedBackOnIt()
    {
        // The home is made by hand so that settings.json exists before the first start.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavitor-" + Guid.NewGuid().ToString("N"))).FullName;
        var folder = Directory.CreateDirectory(Path.Combine(home, ".config", "QuaviTor")).FullName;
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"window\":{\"x\":9000,\"y\":9000,\"w\":1000,\"h\":700}}");
        // A saved corner at 9000,9000 lies outside the checked 1280 by 1024 area, so the program
        // must move it onto the screen; a corner at 40,50 is kept as saved.
        using (Started(home)) Assert.True(new Rectangle(0, 0, 1280, 1024).Contains(App.Geometry(MainWindow()).Location));
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"window\":{\"x\":40,\"y\":50,\"w\":1000,\"h\":700}}");
        using (Started(home)) Assert.Equal(new Point(40, 50), App.Geometry(MainWindow()).Location);
    }

    [Fact]
    public void ThemeIsDarkByDefaultAndSystemFollowsTheSystemsLightTheme()
    {
        using var app = Started();
        var window = App.Geometry(MainWindow());
        // The screen pixel at the window's centre is read; brightness below 0.5 counts as dark.
        var middle = new Point(window.X + window.Width / 2, window.Y + window.Height / 2);
        Assert.True(App.Pixel(middle).GetBrightness() < 0.5);
        app.Op("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["theme"] = "system" } });
        // The half-second pause gives the window time to repaint before the same pixel must be
        // bright, which the test expects under the session's light system theme.
        Thread.Sleep(500);
        Assert.True(App.Pixel(middle).GetBrightness() > 0.5);
    }

    [Fact]
    public void ANewerVersionDownloadsInTheBackgroundAndInstallsOnQuit()
    {
        // With the seeded version the check reports nothing newer.
        using (var app = Started())
            Assert.False(app.Op("checkUpdate")["result"]!["available"]!.GetValue<bool>());
        // Raising the server's version to 9.9.9 makes an update available; the finally block sets
        // it to 1.0.0 again for the other tests that share this data.
        _server.Edit(d => d["desktop"]!["version"] = "9.9.9");
        try
        {
            using (var app = Started())
            {
                // The timer's first check comes after 15 seconds and downloads with autoUpdate on.
                Assert.NotNull(app.WaitFor(l => l.Contains("\"event\":\"update\"") && l.Contains("\"ready\":true"), 40));
                app.Op("saveSettings", new JsonObject { ["settings"] = new JsonObject { ["closeToTray"] = false } });
                App.Close(MainWindow());
                Assert.NotNull(app.WaitFor(l => l == "installer stand-in"));
            }
            // A fresh start sees 9.9.9 as latest; installUpdate runs the installer at once with
            // /relaunch and the program exits.
            using (var app = Started())
            {
                var status = app.Op("checkUpdate")["result"]!;
                Assert.Equal("9.9.9", status["latest"]!.ToString());
                Assert.True(app.Op("installUpdate")["result"]!.GetValue<bool>());
                Assert.NotNull(app.WaitFor(l => l == "installer stand-in /relaunch"));
                Assert.True(app.Exited(15));
            }
        }
        finally { _server.Edit(d => d["desktop"]!["version"] = "1.0.0"); }
    }

    [Fact]
    public void CopySecretIsClearedAfterItsTimeUnlessReplaced()
    {
        using var app = Started();
        // xclip prints the clipboard's current text.
        static string Clipboard() => App.Run("xclip", "-o -selection clipboard");
        // Empty text is refused with false.
        Assert.False(app.Op("copySecret", new JsonObject { ["text"] = "" })["result"]!.GetValue<bool>());
        app.Op("copySecret", new JsonObject { ["text"] = "s3cret", ["clearAfter"] = 1 });
        Assert.Equal("s3cret", Clipboard());
        // Two seconds leaves time for the one-second clear to run.
        Thread.Sleep(2000);
        Assert.Equal("", Clipboard());

        app.Op("copySecret", new JsonObject { ["text"] = "s3cret", ["clearAfter"] = 1 });
        // Other text copied before the timer fires must survive it, so the clear only empties a
        // clipboard still holding the secret.
        app.Op("copy", new JsonObject { ["text"] = "later" });
        Thread.Sleep(2000);
        Assert.Equal("later", Clipboard());
        // 0 means never cleared: no timer is started.
        Assert.True(app.Op("copySecret", new JsonObject { ["text"] = "kept", ["clearAfter"] = 0 })["result"]!.GetValue<bool>());
    }

    [Fact]
    public void ClosingHidesToTheTrayByDefault()
    {
        using var app = Started();
        // Under default settings closing leaves no visible main window while the process keeps
        // running.
        App.Close(MainWindow());
        Thread.Sleep(1000);
        Assert.Empty(App.Windows("^QuaviTor$", 1));
        Assert.False(app.Exited(1));
    }
}
