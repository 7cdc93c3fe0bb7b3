/*
 * A window for one remote device: a WebView2 on the shared environment that opens the remote
 * launch page with the session handed over as request headers, so the viewer needs no sign-in.
 */
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;

namespace Lorvoria.Desktop;

internal sealed class ViewerForm : Form
{
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    public ViewerForm(string url, string title, string token, string email, bool dark, bool maximized)
    {
        Text = title;
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = dark ? Product.DarkBackground : Color.White;
        _web.DefaultBackgroundColor = BackColor;
        if (maximized) WindowState = FormWindowState.Maximized;
        Controls.Add(_web);
        Load += async (_, _) =>
        {
            await _web.EnsureCoreWebView2Async(await WebHost.Environment);
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = WebHost.DevTools;
            var request = core.Environment.CreateWebResourceRequest(url, "GET", null,
                "Authorization: Bearer " + token + "\r\nX-Lorvoria-Email: " + email);
            core.NavigateWithWebResourceRequest(request);
        };
    }
}
