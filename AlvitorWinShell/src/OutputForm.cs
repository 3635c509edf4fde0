using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alvitor.WinShell;

/// <summary>
/// The big-screen output window: the output page in its own web view, which the controller opens
/// as its new window.
/// </summary>
internal sealed class OutputForm : Form
{
    private readonly string _baseUrl;
    private FormBorderStyle _normalBorder;
    private FormWindowState _normalState;
    private Rectangle _normalBounds;
    private bool _fullscreen;

    public OutputForm(string baseUrl, string dataDir)
    {
        Text = "泛娱词动·大屏";
        Width = 1280;
        Height = 720;
        _baseUrl = baseUrl;
        Controls.Add(Web);
    }

    public WebView2 Web { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Only plain http on 127.0.0.1, the address the service prints, with no user info and the
    /// same scheme, host and port as the base URL.
    /// </summary>
    public static bool IsLocalUrl(string? value, string? baseUrl) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri) &&
        uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && uri.UserInfo.Length == 0 &&
        uri.Scheme == baseUri.Scheme && uri.Host == baseUri.Host && uri.Port == baseUri.Port;

    /// <summary>
    /// The output page is /live.html with exactly ?output=1 and no fragment.
    /// </summary>
    public static bool IsOutputUrl(string? value, string? baseUrl) =>
        IsLocalUrl(value, baseUrl) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Fragment.Length == 0 &&
        uri.AbsolutePath == "/live.html" && uri.Query == "?output=1";

    /// <summary>
    /// The output view shares its opener's environment, as a new window must, and gets the bridge
    /// script before any page loads.
    /// </summary>
    public async Task InitializeAsync(CoreWebView2Environment environment, string injectScript)
    {
        await Web.EnsureCoreWebView2Async(environment);
        Web.CoreWebView2.WebMessageReceived += OnWebMessage;
        await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(injectScript);
    }

    /// <summary>
    /// Only the fullscreen actions from this view's own output page are taken; anything else is
    /// ignored.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (e.Source != Web.CoreWebView2.Source || !IsOutputUrl(e.Source, _baseUrl)) return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var message = doc.RootElement;
            if (message.ValueKind == JsonValueKind.String) message = JsonDocument.Parse(message.GetString()!).RootElement.Clone();
            if (message.GetProperty("handler").GetString() != "projectFiles" || !message.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("action", out var action)) return;
            switch (action.GetString())
            {
                case "toggleOutputFullscreen":
                    SetFullscreen(!_fullscreen);
                    break;
                case "exitOutputFullscreen":
                    SetFullscreen(false);
                    break;
            }
        }
        catch (Exception) { }
    }

    private void SetFullscreen(bool fullscreen)
    {
        if (fullscreen == _fullscreen) return;
        _fullscreen = fullscreen;
        if (fullscreen)
        {
            _normalBorder = FormBorderStyle;
            _normalState = WindowState;
            _normalBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Normal state first, so the bounds below cover the screen the window is on.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            FormBorderStyle = _normalBorder;
            Bounds = _normalBounds;
            WindowState = _normalState;
        }
    }
}
