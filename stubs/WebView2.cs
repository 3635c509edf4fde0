// Stand-in for the WebView2 browser control, which needs the Edge runtime and Windows and cannot
// run here. It carries only the members the shell calls. No page or script engine runs in it, so
// it stands in for the page on screen: the current address, a read-only log of every script the
// shell runs in the page, and one input line. Enter on that line posts the typed text as the
// page's chrome.webview.postMessage would; "open <url>" asks for a new window as window.open would.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and nothing is stored, unlike WebView2, which keeps its browser
        /// profile in the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;
        private int _scripts;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment environment)
        {
            _view = view;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void Navigate(string uri)
        {
            Source = uri;
            _view.ShowAddress(uri);
        }

        /// <summary>
        /// No script runs: the result is always the JSON text null, where WebView2 returns the
        /// script's own result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _view.Log(javaScript);
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _view.Log("// on every document: " + javaScript.Trim());
            return Task.FromResult((++_scripts).ToString());
        }

        internal void PostWebMessage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));

        internal async Task RequestNewWindowAsync(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            if (args.Deferral is not null) await args.Deferral.Completed;
            // Handled is ignored: with no NewWindow set no window opens, whereas WebView2 opens
            // its own popup unless Handled is true.
            args.NewWindow?.Navigate(uri);
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        internal CoreWebView2Deferral? Deferral { get; private set; }

        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> _completed = new();

        internal Task Completed => _completed.Task;

        public void Complete() => _completed.TrySetResult(true);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _address = new() { Dock = DockStyle.Top, Height = 24, Text = "about:blank" };
        private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox _input = new() { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(_log);
            Controls.Add(_address);
            Controls.Add(_input);
            _input.KeyDown += async (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null) return;
                e.SuppressKeyPress = true;
                var text = _input.Text.Trim();
                _input.Clear();
                if (text.StartsWith("open ", StringComparison.Ordinal)) await CoreWebView2.RequestNewWindowAsync(text[5..].Trim());
                else if (text.Length > 0) CoreWebView2.PostWebMessage(text);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public bool AllowExternalDrop { get; set; } = true;
        /// <summary>
        /// Stored only; nothing is zoomed, unlike WebView2, where this value scales the page.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;
        /// <summary>Mono's Control has no DeviceDpi; the stand-in draws at 96 DPI.</summary>
        public new int DeviceDpi => 96;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            return Task.CompletedTask;
        }

        internal void ShowAddress(string uri) => _address.Text = uri;

        internal void Log(string script) => _log.AppendText(script + Environment.NewLine);
    }
}
