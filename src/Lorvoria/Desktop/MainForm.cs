/*
 * Hosts the web interface in a WebView2 control, serving its files from embedded resources under a
 * private host name. The page sends JSON requests carrying id, op and args; OnMessage passes them
 * to HandleOp, which hands unknown ops to HandleTicketOp, and posts back a reply with the same id
 * and either a result or an error. Unrequested events such as signedOut, update, remoteClosed,
 * notifications and openTicket go to the page through Post. Timers poll the watched workspace for
 * unread notifications, which raise tray balloons, and check for updates, while _settings drives
 * theme, layout, close-to-tray behavior and saved window bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lorvoria.Desktop
{
    sealed class MainForm : Form
    {
        const string UiHost = "ticketing.desktop";
        /// <summary>
        /// Serves as both the resource filter prefix and the navigation boundary; anything outside
        /// it is handed to the external browser.
        /// </summary>
        static readonly string UiRoot = "https://" + UiHost + "/";
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Product.DarkBackground };
        readonly ApiClient _api = new ApiClient();
        readonly Updater _updater = new Updater();
        /// <summary>
        /// Replaced wholesale by saveSettings, so members read keys from it on each use instead of
        /// caching values.
        /// </summary>
        JsonObject _settings = SettingsStore.Load();
        System.Windows.Forms.Timer _updateTimer;
        readonly NotifyIcon _tray;
        /// <summary>
        /// Keyed by device id so a repeat request for the same device reactivates the open viewer;
        /// an entry is removed when its viewer's FormClosed fires.
        /// </summary>
        readonly Dictionary<int, ViewerForm> _remotes = new();
        bool _startHidden;
        /// <summary>
        /// Separates a real quit from the window's close button, which OnClosing otherwise turns
        /// into hiding to the tray.
        /// </summary>
        bool _quitting;
        /// <summary>
        /// Set once installUpdate has launched an installer, so OnClosing does not launch the
        /// pending one a second time.
        /// </summary>
        bool _pendingInstallerLaunched;
        /// <summary>
        /// InitAsync runs on every VisibleChanged to visible, so this guard keeps the WebView from
        /// being initialized twice; OpenTicketInApp also uses it to choose its delay.
        /// </summary>
        bool _initStarted;
        const bool CloseToTrayDefault = true;

        public MainForm(bool startHidden)
        {
            _startHidden = startHidden;
            Text = "QuaviTor";
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            MinimumSize = MinSizeFor(LayoutMode);
            StartPosition = FormStartPosition.Manual;
            BackColor = Product.DarkBackground;
            // Runs before the handle exists, so if LoadBounds has to place the window it uses the
            // primary screen's working area.
            LoadBounds(LayoutMode);
            Controls.Add(_web);

            _tray = new NotifyIcon
            {
                Icon = Icon,
                Text = "QuaviTor",
                Visible = false
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open QuaviTor", null, (_, _) => BringToFrontFromOtherInstance());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (_, _) => { _quitting = true; Close(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, _) => BringToFrontFromOtherInstance();

            // The handler runs through BeginInvoke on the form's thread before it touches the
            // WebView or the tray; only a null token counts as sign-out, which tells the page and
            // resets the watch state.
            _api.SessionChanged += () => BeginInvoke(() =>
            {
                if (_api.Token == null) Post(new JsonObject { ["event"] = "signedOut" });
                if (_api.Token == null) _ = TicketSignedOut();
            });
            // Started in the constructor so the tray icon and notification polling work even when
            // the window starts hidden and the WebView has not been created.
            StartTicket();
            ApplyTheme();
            // The WebView is only initialized once the form first becomes visible; a hidden start
            // defers this until BringToFrontFromOtherInstance shows the window.
            VisibleChanged += async (_, _) => { if (Visible) await InitAsync(); };
            FormClosing += OnClosing;
        }

        protected override void SetVisibleCore(bool value)
        {
            // Before the handle exists, a hidden start still creates it, which BeginInvoke and the
            // tray need, but keeps the form invisible; once the handle exists, later calls pass
            // through unchanged.
            if (_startHidden && !IsHandleCreated) { CreateHandle(); _tray.Visible = true; value = false; }
            base.SetVisibleCore(value);
        }

        public void BringToFrontFromOtherInstance()
        {
            // Cleared before Show so a later visibility change is not treated as a hidden start.
            _startHidden = false;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        async Task InitAsync()
        {
            if (_initStarted) return;
            _initStarted = true;
            var env = await WebHost.Environment;
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            // DevTools, default context menus and browser accelerator keys all follow the single
            // WebHost.DevTools switch, while zoom, status bar, built-in error page, autofill and
            // password saving are always off.
            core.Settings.AreDevToolsEnabled = WebHost.DevTools;
            core.Settings.AreDefaultContextMenusEnabled = WebHost.DevTools;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = WebHost.DevTools;

            // Every request under UiRoot, of any resource kind, is answered by ServeUi, so the
            // host name never has to resolve on the network.
            core.AddWebResourceRequestedFilter(UiRoot + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += ServeUi;
            core.NavigationStarting += (_, e) =>
            {
                // Navigation outside UiRoot is cancelled inside the view and opened with
                // Native.OpenExternal; every new-window request is handled the same way.
                if (!e.Uri.StartsWith(UiRoot, StringComparison.OrdinalIgnoreCase))
                { e.Cancel = true; Native.OpenExternal(e.Uri); }
            };
            core.NewWindowRequested += (_, e) => { e.Handled = true; Native.OpenExternal(e.Uri); };
            core.WebMessageReceived += async (_, e) => await OnMessage(e.WebMessageAsJson);

            core.Navigate(UiRoot + "index.html");
            // Update checks start only after the view exists, because their results are posted to
            // the page.
            StartUpdateChecks();
        }

        /// <summary>
        /// A missing autoUpdate key counts as enabled.
        /// </summary>
        bool AutoUpdate => _settings["autoUpdate"]?.GetValue<bool>() ?? true;

        void StartUpdateChecks()
        {
            // The first tick comes after 15 seconds; the handler then stretches the interval to
            // 21,600,000 ms (six hours) before checking, so later checks run at that rate.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 15_000 };
            _updateTimer.Tick += async (_, _) => { _updateTimer.Interval = 6 * 60 * 60 * 1000; await CheckForUpdate(true); };
            _updateTimer.Start();
        }

        /// <summary>
        /// With auto-update on, an update available and no installer ready, it posts the status
        /// first so the page can show the download, then downloads and ignores download errors.
        /// Background checks always post the final status, while manual checks post it only when an
        /// update is available, since the checkUpdate caller also returns it.
        /// </summary>
        async Task CheckForUpdate(bool background)
        {
            await _updater.CheckAsync();
            if (_updater.Available && AutoUpdate && _updater.ReadyInstaller == null)
            {
                Post(new JsonObject { ["event"] = "update", ["status"] = _updater.Status() });
                try { await _updater.DownloadAsync(); } catch { }
            }
            if (background || _updater.Available) Post(new JsonObject { ["event"] = "update", ["status"] = _updater.Status() });
        }

        void ServeUi(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The leading slash is removed and an empty path maps to index.html; a request path of
            // /css/app.css, for example, looks up the manifest resource named ui/css/app.css.
            var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            if (path.Length == 0) path = "index.html";
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui/" + path);
            var env = _web.CoreWebView2.Environment;
            if (stream == null)
            {
                // A missing resource gets a 404 with an empty reason body; there is no fallback to
                // index.html.
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                return;
            }
            // The content type comes from the lowercased extension; any extension not listed is
            // sent as application/octet-stream.
            var mime = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                ".woff2" => "font/woff2",
                _ => "application/octet-stream"
            };
            // Every served file is marked no-store and carries a content security policy allowing
            // scripts and styles only from the same origin, images also from data URIs, and no
            // fetch or XHR connections, so server calls have to go through the api op.
            e.Response = env.CreateWebResourceResponse(stream, 200, "OK",
                "Content-Type: " + mime + "\r\nCache-Control: no-store\r\n" +
                "Content-Security-Policy: default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'none'");
        }

        void Post(JsonObject msg)
        {
            // Before InitAsync creates the CoreWebView2 this does nothing, so events raised during
            // a hidden start, such as poll results, are dropped.
            if (_web.CoreWebView2 != null)
                _web.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
        }

        /// <summary>
        /// Malformed JSON or a non-object message is ignored without a reply. The id is deep-cloned
        /// because a JsonNode can belong to only one parent. Any exception from HandleOp becomes
        /// the reply's error with its message, and no result is set.
        /// </summary>
        async Task OnMessage(string json)
        {
            JsonObject? req;
            try { req = JsonNode.Parse(json) as JsonObject; }
            catch { return; }
            if (req == null) return;
            var id = req["id"]?.DeepClone();
            var op = req["op"]?.ToString() ?? "";
            var args = req["args"] as JsonObject ?? new JsonObject();
            var reply = new JsonObject { ["id"] = id };
            try { reply["result"] = await HandleOp(op, args); }
            catch (Exception ex) { reply["error"] = ex.Message; }
            Post(reply);
        }

        async Task<JsonNode?> HandleOp(string op, JsonObject a)
        {
            switch (op)
            {
                case "init":
                    // signedIn needs both a token and FullySignedIn; the settings are cloned so
                    // the page gets its own copy.
                    return new JsonObject
                    {
                        ["signedIn"] = _api.Token != null && _api.FullySignedIn,
                        ["email"] = _api.Email,
                        ["settings"] = _settings.DeepClone(),
                        ["launchAtSignIn"] = SettingsStore.LaunchAtSignIn,
                        ["version"] = ApiClient.Version,
                        ["server"] = "https://app.lorvoria.example",
                        ["systemDark"] = Native.SystemUsesDarkTheme(),
                        ["platform"] = "windows",
                        ["product"] = "QuaviTor"
                    };
                case "login":
                    // Remember defaults to true; Wrap turns the ApiClient result into status, data
                    // and error fields for the page.
                    return Wrap(await _api.LoginAsync(a["email"]?.ToString() ?? "", a["password"]?.ToString() ?? "", a["remember"]?.GetValue<bool>() ?? true));
                case "api":
                    // Relays any method and path to the server; a missing method means GET, a
                    // missing path means "/", and a missing timeout means 30.
                    return Wrap(await _api.SendAsync(a["method"]?.ToString() ?? "GET", a["path"]?.ToString() ?? "/", a["body"]?.DeepClone(), a["timeout"]?.GetValue<int>() ?? 30));
                case "logout":
                    // Viewers are closed over a copy of the values because each close removes its
                    // entry from _remotes. Then the session ends, the watch state resets, and the
                    // view's cookies and DOM storage are cleared.
                    foreach (var v in _remotes.Values.ToList()) v.Close();
                    await _api.SignOutAsync();
                    await TicketSignedOut();
                    await _web.CoreWebView2.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage);
                    return true;
                case "remote":
                    // A missing id throws here, and OnMessage reports that as the reply's error.
                    OpenRemote(a["id"]!.GetValue<int>(), a["name"]?.ToString() ?? "Remote");
                    return true;
                case "openUrl":
                    Native.OpenExternal(a["url"]?.ToString() ?? "");
                    return true;
                case "openSite":
                    Native.OpenSite(a["url"]?.ToString() ?? "");
                    return true;
                case "saveSettings":
                    // The current bounds are first stored under the old layout's key. The page's
                    // settings then replace _settings, but both layouts' stored bounds are copied
                    // over from the form's own record. A layout change resizes the window, and the
                    // result is saved and the theme reapplied.
                    if (a["settings"] is JsonObject s)
                    {
                        var oldLayout = LayoutMode;
                        KeepBounds(oldLayout);
                        var merged = (JsonObject)s.DeepClone();
                        foreach (var k in new[] { BoundsKey("full"), BoundsKey("slim") })
                            if (_settings[k] != null) merged[k] = _settings[k]!.DeepClone();
                        _settings = merged;
                        if (LayoutMode != oldLayout) ApplyLayout(LayoutMode);
                        SettingsStore.Save(_settings);
                        ApplyTheme();
                    }
                    // Applied only when present as a JSON value; a non-boolean value throws and
                    // becomes the reply's error.
                    if (a["launchAtSignIn"] is JsonValue lv)
                        SettingsStore.LaunchAtSignIn = lv.GetValue<bool>();
                    return true;
                case "updateStatus":
                    return _updater.Status();
                case "checkUpdate":
                    await CheckForUpdate(false);
                    return _updater.Status();
                case "installUpdate":
                {
                    var installer = await _updater.DownloadAsync();
                    // After launching the installer with relaunch, _quitting stops OnClosing from
                    // diverting to the tray and the pending flag stops a second launch; Close is
                    // deferred through BeginInvoke so this reply is posted first.
                    Updater.Launch(installer, relaunch: true);
                    _quitting = true;
                    _pendingInstallerLaunched = true;
                    BeginInvoke(Close);
                    return true;
                }
                case "copy":
                    Clipboard.SetText(a["text"]?.ToString() ?? "");
                    return true;
                case "copySecret":
                {
                    var text = a["text"]?.ToString() ?? "";
                    // Clamped to 0 to 600 seconds, so 900 becomes 600 and the timer interval
                    // becomes 600,000 ms; 0 means the clipboard is never cleared.
                    var after = Math.Clamp(a["clearAfter"]?.GetValue<int>() ?? 30, 0, 600);
                    if (text.Length == 0) return false;
                    Clipboard.SetText(text);
                    if (after > 0)
                    {
                        var t = new System.Windows.Forms.Timer { Interval = after * 1000 };
                        // A one-shot timer that disposes itself on its first tick; the clipboard
                        // is cleared only if it still holds exactly this text, so anything copied
                        // later is kept, and clipboard errors are ignored.
                        t.Tick += (_, _) =>
                        {
                            t.Dispose();
                            try { if (Clipboard.ContainsText() && Clipboard.GetText() == text) Clipboard.Clear(); } catch { }
                        };
                        t.Start();
                    }
                    return true;
                }
                default:
                {
                    // Ops not handled by either switch produce an "Unknown request" error reply.
                    var (handled, result) = await HandleTicketOp(op, a);
                    if (handled) return result;
                    throw new InvalidOperationException("Unknown request");
                }
            }
        }

        /// <summary>
        /// The data is cloned because a JsonNode that already has a parent cannot be added to
        /// another object.
        /// </summary>
        static JsonObject Wrap(ApiClient.Result r) => new()
        {
            ["status"] = r.Status,
            ["data"] = r.Data?.DeepClone(),
            ["error"] = r.Error
        };

        void OpenRemote(int deviceId, string name)
        {
            // Does nothing when signed out; an open, undisposed viewer for the device is restored
            // and activated instead of opening a second one.
            if (_api.Token == null) return;
            if (_remotes.TryGetValue(deviceId, out var existing) && !existing.IsDisposed)
            {
                if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
                existing.Activate();
                return;
            }
            // The launch URL carries the current UTC time in Unix milliseconds.
            var url = $"https://app.lorvoria.example/remote-launch/{deviceId}?openStartedAt={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // The viewer gets the session token, email and current theme; remoteMaximized defaults
            // to true.
            var v = new ViewerForm(url, name + " — Lorvoria Remote", _api.Token, _api.Email ?? "", Dark, _settings["remoteMaximized"]?.GetValue<bool>() ?? true);
            _remotes[deviceId] = v;
            // When the viewer closes, its map entry is removed and the page is told which device
            // closed.
            v.FormClosed += (_, _) =>
            {
                _remotes.Remove(deviceId);
                Post(new JsonObject { ["event"] = "remoteClosed", ["id"] = deviceId });
            };
            v.Show();
        }

        // theme ------------------------------------------------------------
        bool Dark
        {
            get
            {
                // "light" means light, "system" follows the OS, and anything else, including a
                // missing key, means dark.
                var t = _settings["theme"]?.ToString() ?? "dark";
                return t switch { "light" => false, "system" => Native.SystemUsesDarkTheme(), _ => true };
            }
        }

        void ApplyTheme()
        {
            var dark = Dark;
            BackColor = dark ? Product.DarkBackground : Color.FromArgb(246, 248, 252);
            _web.DefaultBackgroundColor = BackColor;
            // Styling the title bar needs a window handle, so before one exists it is deferred to
            // HandleCreated, which reads Dark again at that time.
            if (IsHandleCreated) Native.StyleTitleBar(Handle, dark);
            else HandleCreated += (_, _) => Native.StyleTitleBar(Handle, Dark);
        }

        // full / slim layout -----------------------------------------------
        string LayoutMode => _settings["layout"]?.ToString() == "slim" ? "slim" : "full";
        /// <summary>
        /// Full-layout bounds are stored under "window" and slim-layout bounds under "windowSlim".
        /// </summary>
        static string BoundsKey(string layout) => layout == "slim" ? "windowSlim" : "window";
        static Size MinSizeFor(string layout) => layout == "slim" ? new Size(340, 480) : new Size(980, 620);

        void ApplyLayout(string layout)
        {
            // The window is restored to normal so the new bounds apply to it, and the minimum size
            // is cleared so a switch to the smaller slim size is not held back by the 980×620 full
            // minimum.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            MinimumSize = Size.Empty;
            LoadBounds(layout);
            MinimumSize = MinSizeFor(layout);
        }

        void LoadBounds(string layout)
        {
            var slim = layout == "slim";
            var b = _settings[BoundsKey(layout)] as JsonObject;
            // Without saved bounds the defaults are 1320×840 for full and 400×780 for slim, both
            // at 0,0.
            var r = new Rectangle(
                b?["x"]?.GetValue<int>() ?? 0,
                b?["y"]?.GetValue<int>() ?? 0,
                b?["w"]?.GetValue<int>() ?? (slim ? 400 : 1320),
                b?["h"]?.GetValue<int>() ?? (slim ? 780 : 840));
            var screen = Screen.FromRectangle(r).WorkingArea;
            // Without saved bounds, or when they lie off the working area of the screen they map
            // to, the size is capped at the working area minus 40 and repositioned. Slim sits 24
            // pixels from the right edge and full is centered horizontally; both are centered
            // vertically. On a 1920×1040 area at 0,0, slim 400×780 goes to x 1496, y 130.
            if (b == null || !screen.IntersectsWith(r))
            {
                var wa = IsHandleCreated ? Screen.FromHandle(Handle).WorkingArea : Screen.PrimaryScreen!.WorkingArea;
                r.Width = Math.Min(r.Width, wa.Width - 40);
                r.Height = Math.Min(r.Height, wa.Height - 40);
                r.X = slim ? wa.Right - r.Width - 24 : wa.X + (wa.Width - r.Width) / 2;
                r.Y = wa.Y + (wa.Height - r.Height) / 2;
            }
            Bounds = r;
            // Maximized only after Bounds is set, so restoring returns to r.
            if (b != null && b["max"]?.GetValue<bool>() == true)
                WindowState = FormWindowState.Maximized;
        }

        void KeepBounds(string layout)
        {
            // When maximized or minimized, RestoreBounds is stored so the normal size survives,
            // with max recording the maximized state.
            var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _settings[BoundsKey(layout)] = new JsonObject
            {
                ["x"] = r.X, ["y"] = r.Y, ["w"] = r.Width, ["h"] = r.Height,
                ["max"] = WindowState == FormWindowState.Maximized
            };
        }

        // closing ----------------------------------------------------------
        void OnClosing(object? sender, FormClosingEventArgs e)
        {
            // Close-to-tray defaults to true; only a user close that is not a Quit or an install
            // is diverted, and other close reasons such as a system shutdown proceed.
            bool toTray = _settings["closeToTray"]?.GetValue<bool>() ?? CloseToTrayDefault;
            if (toTray && !_quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _tray.Visible = true;
                Hide();
                return;
            }
            // Bounds and settings are saved only while visible; a window already hidden in the
            // tray keeps what was last saved.
            if (Visible)
            {
                KeepBounds(LayoutMode);
                SettingsStore.Save(_settings);
            }
            _tray.Visible = false;
            foreach (var v in _remotes.Values.ToList()) v.Close();
            // With auto-update on, a downloaded installer is launched without relaunch on exit,
            // unless installUpdate already launched one; launch errors are ignored.
            if (!_pendingInstallerLaunched && AutoUpdate)
            {
                var pending = _updater.ReadyInstaller;
                if (pending != null) { try { Updater.Launch(pending, relaunch: false); } catch { } }
            }
        }

        // ticket integration -------------------------------------------------
        static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,80}$");
        int _watchWs;                  // 0 = follow default workspace
        string _watchName = "";
        /// <summary>
        /// Null means no baseline yet; the first successful poll in a workspace records the current
        /// ids without showing balloons.
        /// </summary>
        HashSet<string>? _seen;
        int _unread;
        System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Holds the click action of the latest balloon; a newer balloon replaces it.
        /// </summary>
        Action? _balloonClick;
        /// <summary>
        /// Keeps the timer, the watch op and the startup call from running polls at the same time.
        /// </summary>
        bool _polling;

        void StartTicket()
        {
            _tray.Visible = true;
            // The action is taken and cleared before it runs, so one balloon click runs it at most
            // once.
            _tray.BalloonTipClicked += (_, _) => { var a = _balloonClick; _balloonClick = null; a?.Invoke(); };
            // Polls every 60 seconds in addition to the delayed first poll below.
            _pollTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _pollTimer.Tick += async (_, _) => await Poll();
            _pollTimer.Start();
            // First check shortly after launch, so notifications start while the window is hidden.
            _ = Task.Delay(5000).ContinueWith(_ => BeginInvoke(async () => await Poll()));
        }

        async Task<(bool handled, JsonNode? result)> HandleTicketOp(string op, JsonObject a)
        {
            switch (op)
            {
                case "upload":
                    return (true, await Upload(a));
                case "download":
                    return (true, await Download(a));
                case "watch":
                {
                    // Switching workspace drops the seen baseline and unread count so
                    // notifications that already exist there do not raise balloons; 0 means follow
                    // the default workspace. A poll runs at once.
                    var ws = a["workspace"]?.GetValue<int>() ?? 0;
                    if (ws != _watchWs) { _seen = null; SetUnread(0); }
                    _watchWs = ws;
                    _watchName = a["name"]?.ToString() ?? "";
                    await Poll();
                    return (true, true);
                }
                case "testNotification":
                    Balloon("Notifications are on",
                        "New tickets and replies" + (_watchName.Length > 0 ? " in " + _watchName : "") + " will show up like this.",
                        () => BringToFrontFromOtherInstance());
                    return (true, true);
            }
            return (false, null);
        }

        async Task<JsonNode?> Upload(JsonObject a)
        {
            // Requires a session, a positive workspace and a ticket id of 1 to 80 letters, digits,
            // underscores or hyphens; the message id is optional but must match the same pattern
            // when given.
            if (_api.Token == null) throw new InvalidOperationException("Sign in first.");
            var ws = a["workspace"]?.GetValue<int>() ?? 0;
            var ticket = a["ticket"]?.ToString() ?? "";
            var messageId = a["messageId"]?.ToString() ?? "";
            if (ws <= 0 || !IdPattern.IsMatch(ticket) || (messageId.Length > 0 && !IdPattern.IsMatch(messageId)))
                throw new InvalidOperationException("Invalid request");
            var name = a["name"]?.ToString() ?? "file";
            // Names longer than 200 characters are cut to 200.
            if (name.Length > 200) name = name.Substring(0, 200);
            byte[] data;
            // Invalid base64 is reported with the file's name instead of the decoder's message.
            try { data = Convert.FromBase64String(a["data"]?.ToString() ?? ""); }
            catch { throw new InvalidOperationException("Couldn't read " + name + "."); }
            if (data.Length == 0) throw new InvalidOperationException(name + " is empty.");
            // The limit is 25,000,000 decoded bytes.
            if (data.Length > 25_000_000) throw new InvalidOperationException(name + " is over 25 MB.");
            // The name is always sent and message_id only when given; name "a b.txt" with message
            // id "m1" gives "name=a%20b.txt&message_id=m1".
            var qs = "name=" + Uri.EscapeDataString(name) + (messageId.Length > 0 ? "&message_id=" + Uri.EscapeDataString(messageId) : "");
            var r = await _api.UploadAsync($"/tickets/{ws}/workspace/{Uri.EscapeDataString(ticket)}/attachments?{qs}", data,
                a["mime"]?.ToString() ?? "application/octet-stream");
            if (r.Error != null) throw new InvalidOperationException(r.Error);
            // A server error becomes the reply's error; otherwise the server's data is returned,
            // or true when there is none.
            return r.Data?.DeepClone() ?? (JsonNode)true;
        }

        async Task<JsonNode?> Download(JsonObject a)
        {
            if (_api.Token == null) throw new InvalidOperationException("Sign in first.");
            var ws = a["workspace"]?.GetValue<int>() ?? 0;
            var ticket = a["ticket"]?.ToString() ?? "";
            var att = a["attachment"]?.ToString() ?? "";
            // The same session and id rules as Upload apply, and the attachment id is required.
            if (ws <= 0 || !IdPattern.IsMatch(ticket) || !IdPattern.IsMatch(att)) throw new InvalidOperationException("Invalid request");
            // GetFileName drops any directory part, then each invalid file-name character is
            // replaced by an underscore, so "re:port?.pdf" becomes "re_port_.pdf"; an empty result
            // becomes "file".
            var name = Path.GetFileName(a["name"]?.ToString() ?? "file");
            name = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            if (name.Length == 0) name = "file";
            using var dlg = new SaveFileDialog
            {
                FileName = name,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads",
                OverwritePrompt = true
            };
            // Cancelling the dialog returns false and nothing is downloaded.
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            await _api.DownloadAsync($"/tickets/{ws}/workspace/{Uri.EscapeDataString(ticket)}/attachments/{Uri.EscapeDataString(att)}", dlg.FileName);
            return true;
        }

        /// <summary>
        /// Returns to following the default workspace, drops the seen baseline and clears the
        /// unread count.
        /// </summary>
        async Task TicketSignedOut()
        {
            _watchWs = 0; _watchName = "";
            _seen = null;
            SetUnread(0);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Prefers the workspace saved under "workspace", then the first one with access_kind
        /// "owner", then the first listed; returns 0 when none is found or the response is not an
        /// object. It also sets _watchName from the pick, unless a watch op chose a workspace
        /// meanwhile.
        /// </summary>
        async Task<int> DefaultWorkspace()
        {
            var saved = _settings["workspace"]?.GetValue<int>() ?? 0;
            var json = (await _api.SendAsync("GET", "/user-workspaces/mine", null, 20)).Data as JsonObject;
            var ws = (json?["workspaces"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
            var pick = ws.FirstOrDefault(w => w["id"]?.GetValue<int>() == saved)
                    ?? ws.FirstOrDefault(w => w["access_kind"]?.ToString() == "owner")
                    ?? ws.FirstOrDefault();
            if (pick == null) return 0;
            if (_watchWs <= 0) _watchName = pick["name"]?.ToString() ?? "";
            return pick["id"]?.GetValue<int>() ?? 0;
        }

        void SetUnread(int n)
        {
            // Negative counts clamp to 0; a count of 5 shows the prefix followed by " · 5 unread",
            // kept to at most 63 characters.
            _unread = Math.Max(0, n);
            var prefix = "QuaviTor";
            var s = _unread > 0 ? $"{prefix} · {_unread} unread" : prefix;
            _tray.Text = s.Length > 63 ? s.Substring(0, 63) : s;
        }

        void Balloon(string title, string body, Action? onClick)
        {
            _balloonClick = onClick;
            _tray.Visible = true;
            // Titles are trimmed to 63 characters and bodies to 255; a blank body becomes a single
            // space because ShowBalloonTip rejects empty text.
            _tray.ShowBalloonTip(8000, Trim(title, 63), Trim(string.IsNullOrWhiteSpace(body) ? " " : body, 255), ToolTipIcon.None);
        }

        /// <summary>
        /// Keeps max minus one characters plus an ellipsis, so a 70-character title with max 63
        /// becomes 62 characters and "…".
        /// </summary>
        static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 1) + "…";

        void OpenTicketInApp(int ws, string? ticketId)
        {
            // Without a ticket id it only shows the window.
            var started = _initStarted;
            BringToFrontFromOtherInstance();
            if (string.IsNullOrEmpty(ticketId)) return;
            // The event is posted after 300 ms if initialization had already started, or 2,500 ms
            // if showing the window starts it, giving the page time to load; a post before the
            // view exists is dropped.
            _ = Task.Delay(started ? 300 : 2500).ContinueWith(_ => BeginInvoke(() =>
                Post(new JsonObject { ["event"] = "openTicket", ["workspace"] = ws, ["ticket"] = ticketId })));
        }

        async Task Poll()
        {
            // Skipped while another poll runs or unless fully signed in.
            if (_polling || _api.Token == null || !_api.FullySignedIn) return;
            _polling = true;
            try
            {
                // The default workspace is resolved lazily and stays watched until a watch op or
                // sign-out resets it; a watch op that lands during the lookup keeps its choice.
                if (_watchWs <= 0) { var d = await DefaultWorkspace(); if (_watchWs <= 0) _watchWs = d; }
                var ws = _watchWs;
                if (ws <= 0) return;
                var r = await _api.SendAsync("GET", $"/tickets/{ws}/workspace/notifications?unread_only=1", null, 30);
                // The result is dropped on an error, an unexpected shape, or when the watched
                // workspace changed during the request.
                if (r.Error != null || ws != _watchWs || r.Data is not JsonObject json) return;
                var list = (json["notifications"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
                // Uses the server's unread_count when present, otherwise the number of listed
                // notifications.
                SetUnread(json["unread_count"]?.GetValue<int>() ?? list.Count);
                var ids = list.Select(n => n["id"]?.ToString() ?? "").Where(x => x.Length > 0).ToHashSet();
                if (_seen == null) { _seen = ids; return; }
                var fresh = list.Where(n => !_seen.Contains(n["id"]?.ToString() ?? "")).ToList();
                // Ids stay in the set after they are read, so a notification raises a balloon at
                // most once per baseline.
                _seen.UnionWith(ids);
                if (fresh.Count == 0) return;

                // The page is told about new updates even when balloons are turned off.
                Post(new JsonObject { ["event"] = "notifications", ["workspace"] = ws, ["unread"] = _unread });
                // Balloons are on unless the notify setting is false.
                if (!(_settings["notify"]?.GetValue<bool>() ?? true)) return;
                // Several new updates give one summary balloon whose click only opens the window.
                if (fresh.Count > 1)
                {
                    Balloon($"{fresh.Count} new ticket updates", _watchName.Length > 0 ? "In " + _watchName : "", () => OpenTicketInApp(ws, null));
                    return;
                }
                var n = fresh[0];
                var no = n["ticket_number"]?.ToString();
                var title = n["title"]?.ToString() is { Length: > 0 } t ? t : "Ticket update";
                // For example, title "Printer down" with number 1042 gives "Printer down · #1042".
                var head = title + (string.IsNullOrEmpty(no) ? "" : " · #" + no);
                var id = n["id"]?.ToString() ?? "";
                var ticketId = n["ticket_id"]?.ToString();
                // Clicking marks the notification read with a POST that is not awaited, then opens
                // its ticket in the window.
                Balloon(head, n["body"]?.ToString() ?? "", () =>
                {
                    _ = _api.SendAsync("POST", $"/tickets/{ws}/workspace/notifications/{Uri.EscapeDataString(id)}/read", new JsonObject(), 15);
                    OpenTicketInApp(ws, ticketId);
                });
            }
            catch { }
            finally { _polling = false; }
        }
    }
}
