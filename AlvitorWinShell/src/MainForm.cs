/*
 * Hosts a local Node server inside a WinForms window and shows its pages in a WebView2 control. On
 * load, BootAsync starts node.exe with a fresh native token and environment settings, then polls
 * the redirected log for the loopback URL the server prints. It then creates a WebView2
 * environment, injects a script that routes page messages through chrome.webview.postMessage, and
 * navigates to live.html. Web messages, new-window requests and native file drops are acted on
 * only while the control shows a controller page of that same server; they go to the bridge, the
 * updater or an output window. Closing waits until the server has been asked to stop over stdin,
 * or has been killed.
 */
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alvitor.WinShell;

internal sealed class MainForm : Form
{
    /// <summary>
    /// CoreWebView2 stays null until BootAsync awaits EnsureCoreWebView2Async, so handlers check
    /// for that or for _bridge before using it.
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly string _root;
    private readonly string _dataDir;
    /// <summary>
    /// Runs on every new document before page scripts. It gives each of the four handler names a
    /// postMessage shim that forwards { handler, body } to the host, where OnWebMessage reads
    /// exactly those two properties. Entries that already exist are kept. The same script is passed
    /// to the output window.
    /// </summary>
    private const string InjectScript = """
        (() => {
          const post = (handler, body) => chrome.webview.postMessage({ handler, body });
          window.webkit = window.webkit || {};
          window.webkit.messageHandlers = window.webkit.messageHandlers || {};
          for (const name of ['projectFiles','asrSettings','materialPayments','checkNativeUpdates']) {
            window.webkit.messageHandlers[name] = window.webkit.messageHandlers[name] || { postMessage: (body) => post(name, body) };
          }
          window.checkNativeUpdates = (body) => post('checkNativeUpdates', body || {});
          window.__ALVITOR_BRIDGE_MODE__ = 'webview2-injected';
        })();
        """;
    private System.Diagnostics.Process? _node;
    /// <summary>
    /// A new GUID for each StartNode call; it is handed to Node through ALVITOR_NATIVE_TOKEN and
    /// read lazily by the bridge through a delegate.
    /// </summary>
    private string? _nativeToken;
    private BridgeRouter? _bridge;
    private OutputForm? _output;
    private WindowsUpdater? _updater;
    /// <summary>
    /// Loopback base URL found in server.log; it stays null until WaitForUrlAsync finds it, and
    /// every controller-URL check compares against it.
    /// </summary>
    private string? _url;
    private bool _closingComplete;
    /// <summary>
    /// Set on the first close attempt; pending async work checks it and returns instead of touching
    /// the form.
    /// </summary>
    private bool _closing;

    public MainForm(string[] args)
    {
        Text = "泛娱词动·现场版";
        Width = 1280;
        Height = 800;
        _root = FindPackageRoot(args);
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvitorMP4Lyrics");
        Directory.CreateDirectory(_dataDir);
        Controls.Add(_web);
        AllowDrop = true;
        DragEnter += OnNativeDragOver;
        DragOver += OnNativeDragOver;
        DragDrop += OnNativeDragDrop;
        DragLeave += (_, _) => ShowNativeDragFeedback(null);
        // Booting on Load means the window handle exists before WebView2 is initialized.
        Load += async (_, _) => await BootAsync();
        // Closing takes two passes. The first attempt cancels, closes any output window and stops
        // Node, then calls Close again with _closingComplete set so this handler lets it through.
        // Further attempts while stopping are cancelled and ignored.
        FormClosing += async (_, e) =>
        {
            if (_closingComplete) return;
            e.Cancel = true;
            if (_closing) return;
            _closing = true;
            _output?.Close();
            if (!await StopNodeAsync())
            {
                // Reached when the graceful stop did not finish within StopNodeAsync's wait;
                // Kill(true) also ends the process tree.
                try { if (_node is { HasExited: false }) _node.Kill(true); } catch { }
            }
            _closingComplete = true;
            Close();
        };
        FormClosed += (_, _) => _updater?.Dispose();
    }

    /// <summary>
    /// The package root is the folder holding app\server.js. The first --root= argument wins and is
    /// made absolute. Otherwise the executable's parent folder is tried, then the executable
    /// folder, with the parent as fallback. For example, an exe in C:\Pkg\shell with
    /// C:\Pkg\app\server.js present yields C:\Pkg.
    /// </summary>
    private static string FindPackageRoot(string[] args)
    {
        foreach (var arg in args)
        {
            if (arg.StartsWith("--root=", StringComparison.OrdinalIgnoreCase))
                return Path.GetFullPath(arg["--root=".Length..]);
        }
        // Trimming the trailing separator makes GetParent return the real parent, not the same
        // folder.
        var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Directory.GetParent(exeDir)?.FullName ?? exeDir;
        if (File.Exists(Path.Combine(parent, "app", "server.js"))) return parent;
        return File.Exists(Path.Combine(exeDir, "app", "server.js")) ? exeDir : parent;
    }

    /// <summary>
    /// Each await is followed by a _closing/IsDisposed check, so a window closed during startup
    /// stops there. Any exception shows its message and closes the form, unless closing has already
    /// begun.
    /// </summary>
    private async Task BootAsync()
    {
        try
        {
            StartNode();
            _url = await WaitForUrlAsync();
            if (_closing || IsDisposed) return;
            if (_url is null) throw new InvalidOperationException("服务启动失败，请将 %AppData%\\AlvitorMP4Lyrics 中的 server.log 和 server.log.err 发给售后。");
            var webView2Root = Path.Combine(_dataDir, "webview2");
            Directory.CreateDirectory(webView2Root);
            var environment = await CoreWebView2Environment.CreateAsync(null, webView2Root);
            if (_closing || IsDisposed) return;
            await _web.EnsureCoreWebView2Async(environment);
            if (_closing || IsDisposed) return;
            _web.AllowExternalDrop = false;
            // The bridge receives delegates, so it always reads the current token and URL.
            _bridge = new BridgeRouter(_web, _dataDir, () => _nativeToken, () => _url);
            _updater = new WindowsUpdater(this, StopNodeAsync);
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            // Registered before Navigate so the shim already exists on the first page.
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(InjectScript);
            if (_closing || IsDisposed) return;
            var liveUrl = _url.TrimEnd('/') + "/live.html";
            _web.CoreWebView2.Navigate(liveUrl);
            _updater.CheckAsync(false, false);
        }
        catch (Exception ex)
        {
            if (_closing || IsDisposed) return;
            MessageBox.Show(ex.Message, "泛娱词动启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// A drop is accepted only on a controller page with Copy allowed and a non-empty list of
    /// absolute paths, each an existing file or directory. A single bad path rejects the whole
    /// drop.
    /// </summary>
    private bool CanImportDrop(DragEventArgs e)
    {
        if (_closing || _bridge is null || !NativeBridgePolicy.IsControllerUrl(_web.CoreWebView2?.Source, _url) || (e.AllowedEffect & DragDropEffects.Copy) == 0 || e.Data?.GetDataPresent(DataFormats.FileDrop) != true) return false;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return false;
        return Array.TrueForAll(paths, path => Path.IsPathFullyQualified(path) && (File.Exists(path) || Directory.Exists(path)));
    }

    /// <summary>
    /// Sends the cursor position to the page in CSS pixels, or null to clear the feedback. Device
    /// pixels are divided by DPI/96 times zoom: at 144 DPI and zoom 1.0, client point (300, 150)
    /// becomes (200, 100). Script errors are ignored.
    /// </summary>
    private async void ShowNativeDragFeedback(Point? screenPoint)
    {
        if (_closing || _web.CoreWebView2 is null || !NativeBridgePolicy.IsControllerUrl(_web.CoreWebView2.Source, _url)) return;
        var point = screenPoint.HasValue ? _web.PointToClient(screenPoint.Value) : (Point?)null;
        var scale = _web.DeviceDpi / 96.0 * _web.ZoomFactor;
        var payload = point is null ? "null" : JsonSerializer.Serialize(new { x = point.Value.X / scale, y = point.Value.Y / scale });
        try { await _web.CoreWebView2.ExecuteScriptAsync($"window.alvitorNativeDrag&&window.alvitorNativeDrag({payload})"); }
        catch { }
    }

    private void OnNativeDragOver(object? sender, DragEventArgs e)
    {
        var allowed = CanImportDrop(e);
        e.Effect = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        ShowNativeDragFeedback(allowed ? new Point(e.X, e.Y) : null);
    }

    /// <summary>
    /// The page first checks the coordinates, a new drop id and the names (directories get a
    /// trailing slash), and must answer exactly true. It must then return a non-empty scope for
    /// that id. Only after both steps does the bridge import the full paths, which never reach the
    /// page.
    /// </summary>
    private async void OnNativeDragDrop(object? sender, DragEventArgs e)
    {
        ShowNativeDragFeedback(null);
        if (!CanImportDrop(e) || e.Data?.GetData(DataFormats.FileDrop) is not string[] paths) { e.Effect = DragDropEffects.None; return; }
        e.Effect = DragDropEffects.Copy;
        var point = _web.PointToClient(new Point(e.X, e.Y));
        var scale = _web.DeviceDpi / 96.0 * _web.ZoomFactor;
        var metadata = paths.Select(path => Path.GetFileName(path) + (Directory.Exists(path) ? "/" : "")).ToArray();
        var dropId = Guid.NewGuid().ToString("N");
        var args = JsonSerializer.Serialize(new { x = point.X / scale, y = point.Y / scale, dropId });
        var values = JsonSerializer.Serialize(metadata);
        try
        {
            // ExecuteScriptAsync returns JSON text, so a boolean result is compared with the
            // literal "true".
            if (await _web.CoreWebView2.ExecuteScriptAsync($"window.alvitorValidateNativeDrop&&window.alvitorValidateNativeDrop({args},{values})") != "true") return;
            // The scope arrives as JSON and is deserialized; a JSON null gives null and ends the
            // drop, while other failures reach the catch.
            var scope = JsonSerializer.Deserialize<string>(await _web.CoreWebView2.ExecuteScriptAsync($"window.alvitorNativeDropScope&&window.alvitorNativeDropScope({JsonSerializer.Serialize(dropId)})"));
            if (string.IsNullOrEmpty(scope)) return;
            await _bridge!.ImportNativePathsAsync(paths, (int)(point.X / scale), (int)(point.Y / scale), false, false, dropId, scope);
        }
        catch { MessageBox.Show(this, "拖放没完成，请重试或点选文件。", "泛娱词动"); }
    }

    /// <summary>
    /// Every new-window request is handled here, so WebView2 never opens its own popup. From a
    /// controller page, non-output URLs go to the payment check, which may open the system browser.
    /// Output URLs reuse a live output window or create one.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        var current = _web.CoreWebView2.Source;
        if (_closing || !NativeBridgePolicy.IsControllerUrl(current, _url)) return;
        if (!OutputForm.IsOutputUrl(e.Uri, _url)) { NativeBridgePolicy.TryOpenPaymentUrl(e.Uri); return; }
        if (_output?.IsDisposed == false)
        {
            if (_output.WindowState == FormWindowState.Minimized) _output.WindowState = FormWindowState.Normal;
            _output.Activate();
            return;
        }
        var output = new OutputForm(_url!, _dataDir);
        // The deferral keeps WebView2 waiting while the output window initializes. It is completed
        // in finally whatever happens, and NewWindow is set only if both forms are still alive.
        var deferral = e.GetDeferral();
        _output = output;
        // Clears _output only while it still points at this window, so closing an older window
        // does not drop a newer one.
        output.FormClosed += (_, _) => { if (ReferenceEquals(_output, output)) _output = null; };
        try
        {
            output.Show();
            await output.InitializeAsync(_web.CoreWebView2.Environment, InjectScript);
            if (_closing || IsDisposed || output.IsDisposed) return;
            e.NewWindow = output.Web.CoreWebView2;
        }
        catch (Exception)
        {
            if (!_closing && !output.IsDisposed) MessageBox.Show(this, "大屏窗口未能打开，请重新点击“打开大屏”。", "泛娱词动", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (!output.IsDisposed) output.Close();
        }
        finally
        {
            try { deferral.Complete(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Messages are accepted only from this control's CoreWebView2, from a controller URL equal to
    /// its current source, with scheme, host and port matching the server base URL. A body that
    /// arrives as a JSON string is parsed a second time. Output fullscreen actions are dropped.
    /// Update checks, whether from the dedicated handler or from projectFiles with action
    /// checkNativeUpdates, go to the updater; everything else goes to the bridge. Any failure,
    /// including a missing handler property, is ignored.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (!ReferenceEquals(sender, _web.CoreWebView2) || !NativeBridgePolicy.IsControllerUrl(e.Source, _url) || e.Source != _web.CoreWebView2.Source) return;
            if (_url is null || !Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || !Uri.TryCreate(_url, UriKind.Absolute, out var baseUri) || source.Scheme != baseUri.Scheme || source.Host != baseUri.Host || source.Port != baseUri.Port) return;
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var message = doc.RootElement;
            // Clone copies the element out of the inner document, so the element does not depend
            // on that document.
            if (message.ValueKind == JsonValueKind.String) message = JsonDocument.Parse(message.GetString()!).RootElement.Clone();
            var handler = message.GetProperty("handler").GetString() ?? "";
            var body = message.TryGetProperty("body", out var value) ? value : default;
            if (handler == "projectFiles" && body.ValueKind == JsonValueKind.Object && body.TryGetProperty("action", out var action) && action.GetString() is "toggleOutputFullscreen" or "exitOutputFullscreen") return;
            if ((handler == "checkNativeUpdates" || handler == "projectFiles" && body.ValueKind == JsonValueKind.Object && body.TryGetProperty("action", out var updateAction) && updateAction.GetString() == "checkNativeUpdates") && _updater is not null)
            {
                // Only a literal JSON true marks the check as required.
                var required = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("required", out var requiredValue) && requiredValue.ValueKind == JsonValueKind.True;
                await _updater.CheckAsync(true, required);
                return;
            }
            await _bridge!.HandleAsync(handler, body);
        }
        catch (Exception) { }
    }

    private void StartNode()
    {
        _nativeToken = Guid.NewGuid().ToString();
        var exe = Path.Combine(_root, "runtime", "node.exe");
        var script = Path.Combine(_root, "app", "server.js");
        var outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "泛娱词动现场版数据");
        Directory.CreateDirectory(outputDir);
        var log = Path.Combine(_dataDir, "server.log");
        var info = new System.Diagnostics.ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.Combine(_root, "app"),
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        info.ArgumentList.Add("--eval");
        // Node reads stdin and turns the line "alvitor-shell-stop" into SIGTERM, giving Windows a
        // graceful stop signal; the server script runs as argv[1].
        info.ArgumentList.Add("require('node:readline').createInterface({input:process.stdin}).on('line',s=>{if(s==='alvitor-shell-stop'){process.stdin.pause();process.emit('SIGTERM');}});require(process.argv[1]);");
        info.ArgumentList.Add(script);
        info.Environment["ALVITOR_KEYCHAIN_HELPER"] = Path.Combine(_root, "shell", "AlvitorSecretHelper.exe");
        info.Environment["ALVITOR_PRODUCT_MODE"] = "live";
        // The real port is not known here; WaitForUrlAsync reads it back from the log.
        info.Environment["ALVITOR_PORT"] = "0";
        info.Environment["ALVITOR_NATIVE_TOKEN"] = _nativeToken;
        info.Environment["ALVITOR_LIBRARY_FILE"] = Path.Combine(_dataDir, "material-library.json");
        info.Environment["ALVITOR_LEGACY_LYRICS_DIR"] = BridgeRouter.LegacyLyricsDirectory;
        info.Environment["ALVITOR_LEGACY_JOBS_DIR"] = Path.Combine(Path.GetDirectoryName(BridgeRouter.LegacyLyricsDirectory)!, ".customer-live-jobs");
        info.Environment["ALVITOR_LEGACY_LYRICS_OPT_IN"] = BridgeRouter.LegacyLyricsMarker;
        info.Environment["ALVITOR_LEGACY_LIBRARY_FILE"] = BridgeRouter.LegacyLibraryFile;
        info.Environment["ALVITOR_OUTPUT_DIR"] = outputDir;
        info.Environment["ALVITOR_FFMPEG"] = Path.Combine(_root, "runtime", "ffmpeg.exe");
        info.Environment["ALVITOR_FFPROBE"] = Path.Combine(_root, "runtime", "ffprobe.exe");
        // The bundled runtime folder is put first, so its executables win lookups on PATH.
        info.Environment["PATH"] = Path.Combine(_root, "runtime") + ";" + info.Environment["PATH"];
        // Emptying both logs before start keeps WaitForUrlAsync from matching a URL left by a
        // previous run.
        File.WriteAllText(log, string.Empty);
        File.WriteAllText(log + ".err", string.Empty);
        _node = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("无法启动 node.exe");
        _ = Task.Run(async () =>
        {
            // FileShare.ReadWrite with a one-byte buffer lets WaitForUrlAsync open and read the
            // log while it is still being written.
            using var fs = new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1);
            using var err = new FileStream(log + ".err", FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1);
            await Task.WhenAll(_node.StandardOutput.BaseStream.CopyToAsync(fs), _node.StandardError.BaseStream.CopyToAsync(err));
        });
    }

    /// <summary>
    /// Returns true when there is no process or it has already exited. Otherwise it writes the stop
    /// line that the --eval wrapper listens for and waits up to 8 seconds. A timeout or pipe error
    /// lands in catch and reports HasExited, so false tells the caller the process is still
    /// running.
    /// </summary>
    private async Task<bool> StopNodeAsync()
    {
        var node = _node;
        if (node?.HasExited != false) return true;
        try
        {
            await node.StandardInput.WriteLineAsync("alvitor-shell-stop");
            await node.StandardInput.FlushAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await node.WaitForExitAsync(timeout.Token);
            return node.HasExited;
        }
        catch { return node.HasExited; }
    }

    private async Task<string?> WaitForUrlAsync()
    {
        var log = Path.Combine(_dataDir, "server.log");
        var re = new Regex("http://127\\.0\\.0\\.1:\\d+", RegexOptions.Compiled);
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(500);
            if (_closing || IsDisposed) return null;
            if (_node is { HasExited: true }) throw new InvalidOperationException("本地服务已退出，请将 %AppData%\\AlvitorMP4Lyrics 中的 server.log 和 server.log.err 发给售后。");
            try
            {
                if (File.Exists(log))
                {
                    using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                    var text = await reader.ReadToEndAsync();
                    var m = re.Match(text);
                    if (m.Success) return m.Value;
                }
            }
            catch { }
        }
        return null;
    }
}
