/*
 * The start: the page is served from the embedded resources, init answers, a second start hands
 * over to the running one, and the stores keep and clear what they hold.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace QuaviTor.Tests;

public class StartTests
{
    [Fact]
    public void StartLoadsThePageFromTheResources()
    {
        using var app = new App();
        // The page and its script come from a host inside the program, and both loads must report
        // status 200.
        Assert.NotNull(app.WaitFor(l => l == "navigated https://ticketing.desktop/index.html 200"));
        Assert.NotNull(app.WaitFor(l => l == "loaded https://ticketing.desktop/app.js 200"));
    }

    [Fact]
    public void InitRepliesWithStateAndProduct()
    {
        using var app = new App();
        // A fresh home starts signed out, and the program reports windows as its platform even
        // under Mono.
        var result = app.Op("init")["result"]!;
        Assert.False(result["signedIn"]!.GetValue<bool>());
        Assert.Equal("QuaviTor", result["product"]!.ToString());
        Assert.Equal("windows", result["platform"]!.ToString());
        Assert.IsType<JsonObject>(result["settings"]);
    }

    [Fact]
    public void MalformedMessageIsIgnoredAndUnknownOpRefused()
    {
        using var app = new App();
        // Neither the broken JSON nor the array may stop the program: the next op still gets its
        // own reply, matched by its id.
        app.Send("{not json");
        app.Send("[1,2]");
        Assert.Equal("Unknown request", app.Op("nosuchop")["error"]!.ToString());
    }

    [Fact]
    public void HiddenStartStaysInTrayUntilASecondStartFrontsIt()
    {
        using var first = new App(args: "--hidden");
        // The loop waits up to 30 seconds for the single-instance pipe in the home's tmp folder;
        // no navigation within 2 seconds then shows the hidden start loaded no page.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!first.Listening && DateTime.UtcNow < until) Thread.Sleep(100);
        Assert.Null(first.WaitFor(l => l.StartsWith("navigated"), 2));

        // The second start shares the home, and so the tmp folder and pipe; it must hand over and
        // exit, and the first then loads the page.
        using var second = new App(first.Home);
        Assert.True(second.Exited(15));
        Assert.NotNull(first.WaitFor(l => l.StartsWith("navigated https://ticketing.desktop/index.html")));
    }

    [Fact]
    public void SettingsAndLaunchAtSignInAreKeptAcrossARestart()
    {
        // The home is kept so that the second start reads the saved settings.
        var home = "";
        using (var app = new App())
        {
            home = app.Home;
            var saved = app.Op("saveSettings", new JsonObject
            {
                ["settings"] = new JsonObject { ["theme"] = "light", ["notify"] = false },
                ["launchAtSignIn"] = true
            });
            Assert.True(saved["result"]!.GetValue<bool>());
        }
        using (var app = new App(home))
        {
            var result = app.Op("init")["result"]!;
            Assert.Equal("light", result["settings"]!["theme"]!.ToString());
            Assert.True(result["launchAtSignIn"]!.GetValue<bool>());
            // Turning launchAtSignIn off is read back by the very next init, without a restart.
            app.Op("saveSettings", new JsonObject { ["launchAtSignIn"] = false });
            Assert.False(app.Op("init")["result"]!["launchAtSignIn"]!.GetValue<bool>());
        }
    }
}
