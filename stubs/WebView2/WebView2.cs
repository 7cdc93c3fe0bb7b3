/*
 * Stand-in for the WebView2 WinForms control and the Core types the program calls; the WebView2
 * runtime is a Windows browser engine that can't be had here. It renders nothing. Navigate raises
 * NavigationStarting, answers URLs under a resource filter through WebResourceRequested (and the
 * src/href files an HTML answer names), and prints "navigated <uri> <status>". PostWebMessageAsJson
 * prints "posted <json>", and clearing browsing data prints "cleared <kinds>". Standard input is
 * the page's side: a JSON line raises WebMessageReceived on the UI thread of the latest view that
 * listens, "navigate <url>" navigates as a clicked link does and "newwindow <url>" asks for a new
 * window as window.open does.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2WebResourceContext { All }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { Cookies = 1, AllDomStorage = 2 }

    public class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };

        public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream? postData, string headers) =>
            new() { Uri = uri, Method = method, Headers = headers };
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
        public string Method { get; set; } = "GET";
        public string Headers { get; set; } = "";
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    /// Holds the view's cookies and DOM storage; the stand-in keeps none and prints what is cleared.
    public class CoreWebView2Profile
    {
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            Console.WriteLine("cleared " + dataKinds);
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        static readonly List<CoreWebView2> Views = new();
        static Thread? _reader;
        readonly WebView2 _control;
        readonly List<string> _filters = new();

        internal CoreWebView2(WebView2 control, CoreWebView2Environment environment)
        {
            _control = control;
            Environment = environment;
            lock (Views) Views.Add(this);
            control.Disposed += (_, _) => { lock (Views) Views.Remove(this); };
            StartReader();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// A filter ending in "*" matches every URI that starts with the part before it.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => _filters.Add(uri);

        public void Navigate(string uri) => NavigateWithWebResourceRequest(Environment.CreateWebResourceRequest(uri, "GET", null, ""));

        public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(request.Uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = request.Uri;
            var response = Request(request);
            Console.WriteLine("navigated " + request.Uri + " " + (response?.StatusCode ?? 0));
            // An HTML answer loads the files it names, as a browser would.
            if (response?.StatusCode == 200 && response.Headers.Contains("text/html") && response.Content != null)
            {
                var html = new StreamReader(response.Content).ReadToEnd();
                foreach (Match m in Regex.Matches(html, "(?:src|href)=\"([^\"#:]+)\""))
                {
                    var sub = new Uri(new Uri(request.Uri), m.Groups[1].Value).ToString();
                    Console.WriteLine("loaded " + sub + " " + (Request(Environment.CreateWebResourceRequest(sub, "GET", null, ""))?.StatusCode ?? 0));
                }
            }
        }

        /// Only URIs under a filter get an answer; the stand-in has no network of its own.
        CoreWebView2WebResourceResponse? Request(CoreWebView2WebResourceRequest request)
        {
            if (!_filters.Any(f => f.EndsWith("*") ? request.Uri.StartsWith(f.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : request.Uri == f))
                return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs(request);
            WebResourceRequested?.Invoke(this, e);
            return e.Response;
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine("posted " + webMessageAsJson);

        static void StartReader()
        {
            lock (Views)
            {
                if (_reader != null) return;
                _reader = new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" };
                _reader.Start();
            }
        }

        static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // A line typed before the page listens waits for it, as the page can't post before it loads.
                CoreWebView2? view;
                while (true)
                {
                    lock (Views) view = Views.LastOrDefault(v => v.WebMessageReceived != null && !v._control.IsDisposed);
                    if (view != null) break;
                    Thread.Sleep(50);
                }
                var text = line;
                if (text.StartsWith("navigate ")) view._control.BeginInvoke(new Action(() => view.Navigate(text.Substring(9).Trim())));
                else if (text.StartsWith("newwindow ")) view._control.BeginInvoke(new Action(() =>
                    view.NewWindowRequested?.Invoke(view, new CoreWebView2NewWindowRequestedEventArgs(text.Substring(10).Trim()))));
                else view._control.BeginInvoke(new Action(() =>
                    view.WebMessageReceived?.Invoke(view, new CoreWebView2WebMessageReceivedEventArgs(text))));
            }
        }
    }
}
