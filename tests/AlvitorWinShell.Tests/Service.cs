using System.Diagnostics;
using System.Text.Json;
using Alvitor.WinShell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alvitor.WinShell.Tests;

/// <summary>
/// The service replacement in stubs/, started as the shell starts it, with a fresh token.
/// </summary>
public sealed class Service : IDisposable
{
    private readonly Process _node;

    public Service()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "app", "server.js"))) root = Path.GetDirectoryName(root)!;
        var stubs = Path.Combine(root, "stubs");
        var info = new ProcessStartInfo(Path.Combine(stubs, "runtime", "node.exe"), "\"" + Path.Combine(stubs, "app", "server.js") + "\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        info.Environment["ALVITOR_PORT"] = "0";
        info.Environment["ALVITOR_NATIVE_TOKEN"] = Token;
        _node = Process.Start(info)!;
        Url = _node.StandardOutput.ReadLine()!;
    }

    public string Token { get; } = Guid.NewGuid().ToString();
    public string Url { get; }

    /// <summary>A web view on the page and a bridge built as MainForm.BootAsync builds them.</summary>
    internal (WebView2 Web, BridgeRouter Bridge, string DataDir) Open(string page = "/live.html")
    {
        var dataDir = NewFolder();
        var web = new WebView2();
        web.EnsureCoreWebView2Async(CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "webview2")).Result).Wait();
        web.CoreWebView2.Navigate(Url + page);
        return (web, new BridgeRouter(web, dataDir, () => Token, () => Url), dataDir);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "alvitor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The scripts the shell ran in the page, as the stand-in logs them.</summary>
    internal static string Scripts(WebView2 web) => web.Controls.OfType<TextBox>().Single(box => box.Multiline).Text;

    private static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            ready.SetResult(new WindowsFormsSynchronizationContext());
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>
    /// Runs the body on one Windows Forms UI thread with its message loop, where the shell runs its
    /// bridge, so that each await comes back to that thread.
    /// </summary>
    public static void OnUiThread(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    public void Dispose()
    {
        try { _node.Kill(); } catch (InvalidOperationException) { }
        _node.Dispose();
    }
}
