/*
 * Checks a signed update feed, then downloads, verifies and launches a Windows installer through a
 * modal dialog. WindowsUpdater fetches and size-limits the manifest, verifies it against an
 * embedded key, and compares versions. When a newer version exists, it opens UpdateForm and hands
 * it DownloadAsync and InstallAsync as callbacks. The form drives two stages, download then
 * install, and closes the owner window when finished. _dialog and _checking keep repeated
 * CheckAsync calls from opening a second dialog or starting a parallel check.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Alvitor.WinShell;

internal sealed class WindowsUpdater : IDisposable
{
    public const string CurrentVersion = "2.0.6";
    public const string PublicKeyPlaceholder = "ALVITOR_WIN_UPDATE_PUBKEY_PLACEHOLDER";
    private const int MaxManifestBytes = 64 * 1024;
    private const string PublicKey = "GUnF8bY4h+3ediYIscZxZ2qo36JobeE9sL1PK5U/h/4=";
    private const string FeedUrl = "https://api.updates.example/updates/win/live.json";
    private readonly MainForm _owner;
    private readonly Func<Task<bool>> _stopNode;
    private readonly HttpClient _http;
    private UpdateForm? _dialog;
    private bool _checking;
    private bool _requireUpdate;
    /// <summary>
    /// Redirects are disabled, so the feed and installer must be served at the exact URL requested.
    /// The client has no overall timeout; each request creates its own cancellation token with a
    /// deadline instead.
    /// </summary>
    public WindowsUpdater(MainForm owner, Func<Task<bool>> stopNode) { _owner = owner; _stopNode = stopNode; _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan }; }
    public async Task CheckAsync(bool manual, bool requireUpdate = false)
    {
        // The required flag is sticky. Once any caller asks for a required update, later
        // non-required checks in this instance keep it.
        _requireUpdate |= requireUpdate;
        // While a dialog is already showing, a repeated call only escalates it to required and
        // brings it to the front.
        if (_dialog is { IsDisposed: false })
        {
            if (_requireUpdate) _dialog.RequireUpdate();
            _dialog.Activate(); return;
        }
        if (_checking) return; _checking = true;
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
            using HttpResponseMessage response = await _http.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // The declared Content-Length is checked first, but the streamed loop below enforces
            // the same 64 KiB cap for responses that omit or understate it.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes) throw new InvalidDataException("更新信息过大");
            using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using MemoryStream buffer = new();
            byte[] chunk = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(chunk, timeout.Token)) != 0)
            {
                if (buffer.Length + read > MaxManifestBytes) throw new InvalidDataException("更新信息过大");
                buffer.Write(chunk, 0, read);
            }
            // Strict UTF-8 decoding throws on invalid bytes. That error falls to the generic
            // message in UserError.
            WinUpdateManifest manifest = WinUpdateManifest.ParseAndVerify(new UTF8Encoding(false, true).GetString(buffer.ToArray()), PublicKey);
            if (WinUpdateManifest.CompareVersions(manifest.Version, CurrentVersion) <= 0)
            {
                if (manual) MessageBox.Show(_owner, _requireUpdate ? "更新信息尚未提供所需版本，请稍后重试或从官网下载。" : "已是最新版本。", "检查更新");
                return;
            }
            // An update is forced if a caller demanded it, or if the running version is below the
            // manifest's MinVersion. For example, current 2.0.6 with MinVersion 2.1.0 compares
            // below zero, so the update is required.
            bool required = _requireUpdate || WinUpdateManifest.CompareVersions(CurrentVersion, manifest.MinVersion) < 0;
            using UpdateForm dialog = new(manifest, required, DownloadAsync, InstallAsync, _owner.Close);
            // ShowDialog blocks until the form closes. _dialog stays set for that whole time so
            // re-entrant calls can reach the open form.
            _dialog = dialog; dialog.ShowDialog(_owner); _dialog = null;
        }
        catch (Exception error) { if (manual) MessageBox.Show(_owner, UserError(error), "无法检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { _checking = false; }
    }
    /// <summary>
    /// Maps exception types to user messages. HttpClient timeouts surface as
    /// OperationCanceledException subclasses, and InvalidDataException already carries its own
    /// user-facing text.
    /// </summary>
    private static string UserError(Exception error) => error switch { OperationCanceledException => "更新连接超时，请检查网络后重试。", HttpRequestException => "无法连接更新服务，请检查网络后重试。", InvalidDataException e => e.Message, _ => "更新校验失败，已停止更新。请从官网下载新版本。" };
    private async Task<string> DownloadAsync(WinUpdateManifest manifest, IProgress<int> progress, CancellationToken cancel)
    {
        // Each download gets a fresh GUID-named folder, so CreateNew below never meets a leftover
        // file from an earlier attempt.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlvitorCidongLive", "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir); string file = Path.Combine(dir, "Setup.exe");
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel); timeout.CancelAfter(TimeSpan.FromMinutes(30));
            using HttpResponseMessage response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A declared length that differs from the manifest size aborts before anything is
            // written.
            if (response.Content.Headers.ContentLength is long length && length != manifest.Size) throw new InvalidDataException("安装包大小不符，已停止更新");
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using FileStream output = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] bytes = new byte[65536]; long total = 0; int count;
            while ((count = await input.ReadAsync(bytes, timeout.Token)) != 0)
            {
                // The running total is checked on every chunk, so an oversized body stops as soon
                // as it exceeds the expected size. Progress is a percentage: 5,000,000 of
                // 20,000,000 bytes reports 25.
                total += count; if (total > manifest.Size) throw new InvalidDataException("安装包大小不符，已停止更新");
                hash.AppendData(bytes, 0, count); await output.WriteAsync(bytes.AsMemory(0, count), timeout.Token); progress.Report((int)(total * 100 / manifest.Size));
            }
            // Both the byte count and the SHA-256 must match. The fixed-time comparison avoids an
            // early exit on the first differing byte. Bad hex in the manifest throws here and goes
            // through the cleanup below.
            if (total != manifest.Size || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(manifest.Sha256))) throw new InvalidDataException("安装包校验失败，已停止更新");
            return file;
        }
        catch { try { File.Delete(file); Directory.Delete(dir); } catch { } throw; }
    }
    private async Task InstallAsync(WinUpdateManifest manifest, string installer)
    {
        // Verify the exact downloaded file immediately before handing it to Setup.exe.
        using (FileStream stream = new(installer, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
        {
            // FileShare.Read keeps writers out while hashing. The stream is closed before the node
            // stops and the installer runs.
            if (stream.Length != manifest.Size || !CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(stream), Convert.FromHexString(manifest.Sha256))) throw new InvalidDataException("安装包校验失败，已停止更新");
        }
        // Installation proceeds only if the stop callback reports success.
        if (!await _stopNode()) throw new InvalidDataException("本地服务未能正常停止，已取消安装。请退出软件后重试。");
        ProcessStartInfo info = new(installer) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installer) };
        // Each flag is added separately through ArgumentList rather than built into one command
        // string.
        foreach (string argument in new[] { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/FANYUUPDATE" }) info.ArgumentList.Add(argument);
        using Process process = Process.Start(info) ?? throw new InvalidDataException("无法启动安装程序，请从官网下载重试");
    }
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Update dialog whose primary button first downloads and verifies the package, then installs it.
/// In required mode it cannot be dismissed except by exiting the application.
/// </summary>
internal sealed class UpdateForm : Form
{
    private readonly WinUpdateManifest _manifest; private bool _required;
    private readonly Func<WinUpdateManifest, IProgress<int>, CancellationToken, Task<string>> _download;
    private readonly Func<WinUpdateManifest, string, Task> _install; private readonly Action _exit;
    /// <summary>
    /// _installer is null until a download succeeds; after that it switches the primary button to
    /// the install stage. _allowClose lets deliberate closes through the FormClosing guard.
    /// </summary>
    private string? _installer; private bool _allowClose; private bool _resourcesDisposed;
    private readonly Button _primary = new() { Text = "立即更新", Width = 140, Height = 38 };
    private readonly Button _exitButton = new() { Text = "退出软件", Width = 120, Height = 38 };
    private readonly Label _status = new() { AutoSize = false, Height = 44, Dock = DockStyle.Bottom };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Height = 10 };
    /// <summary>
    /// Cancelled when the form closes or the exit button is pressed, which aborts an in-flight
    /// download.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    public UpdateForm(WinUpdateManifest manifest, bool required, Func<WinUpdateManifest, IProgress<int>, CancellationToken, Task<string>> download, Func<WinUpdateManifest, string, Task> install, Action exit)
    {
        _manifest = manifest; _required = required; _download = download; _install = install; _exit = exit;
        Text = required ? "需要更新才能继续使用" : "发现新版本"; Width = 560; Height = 390; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ControlBox = !required;
        Font = new Font("Microsoft YaHei UI", 10); BackColor = Color.FromArgb(20, 26, 38); ForeColor = Color.FromArgb(235, 240, 248); Padding = new Padding(24);
        Label title = new() { Text = $"星澜词动 {manifest.Version}", Dock = DockStyle.Top, Height = 42, Font = new Font(Font.FontFamily, 17, FontStyle.Bold) };
        TextBox notes = new() { Text = manifest.Notes, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = ForeColor };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft };
        _primary.BackColor = Color.FromArgb(61, 111, 245); _primary.ForeColor = Color.White; _primary.FlatStyle = FlatStyle.Flat;
        buttons.Controls.Add(_primary); buttons.Controls.Add(_exitButton); if (!required) _exitButton.Text = "稍后再说";
        _status.Text = required ? "此版本需要更新后才能继续使用。" : "下载完成后可选择安装并重启。";
        Controls.Add(notes); Controls.Add(title); Controls.Add(_status); Controls.Add(_progress); Controls.Add(buttons);
        _primary.Click += async (_, _) => await AdvanceAsync();
        // Closing a required dialog this way also calls the exit callback, so the user cannot keep
        // running the outdated version.
        _exitButton.Click += (_, _) => { _cancel.Cancel(); _allowClose = true; Close(); if (_required) _exit(); };
        // Required mode blocks every close, including Alt+F4, until _allowClose is set. Any other
        // close cancels pending work.
        FormClosing += (_, e) => { if (_required && !_allowClose) e.Cancel = true; else _cancel.Cancel(); };
    }
    /// <summary>
    /// Escalates an open optional dialog in place when a later check demands the update.
    /// </summary>
    public void RequireUpdate() { _required = true; ControlBox = false; Text = "需要更新才能继续使用"; _exitButton.Text = "退出软件"; }
    private async Task AdvanceAsync()
    {
        // The button is disabled for the duration of each stage so double clicks cannot start a
        // second download or install.
        _primary.Enabled = false;
        try
        {
            if (_installer is null)
            {
                _status.Text = "正在下载并校验安装包…";
                // Progress callbacks can arrive after the form is disposed, so each one checks
                // IsDisposed before touching the bar.
                _installer = await _download(_manifest, new Progress<int>(value => { if (!IsDisposed) _progress.Value = value; }), _cancel.Token);
                if (IsDisposed) return;
                _primary.Text = "安装并重启"; _status.Text = "校验通过，点击「安装并重启」。";
            }
            else
            {
                // Exit is disabled during install because stopping the service and launching setup
                // should not be interrupted.
                _exitButton.Enabled = false;
                _status.Text = "正在停止本地服务，准备安装…";
                await _install(_manifest, _installer); _allowClose = true; Close(); _exit();
            }
        }
        catch (Exception error) { if (!IsDisposed) _status.Text = error is InvalidDataException ? error.Message : error is OperationCanceledException ? "更新已取消或连接超时，请重试。" : "更新失败，请检查网络或从官网下载后重试。"; }
        finally { if (!IsDisposed) { _primary.Enabled = true; _exitButton.Enabled = true; } }
    }
    protected override void Dispose(bool disposing)
    {
        // The flag makes cleanup run once. Cancelling before disposing lets any download still
        // running observe the cancellation.
        if (disposing && !_resourcesDisposed) { _resourcesDisposed = true; _cancel.Cancel(); _cancel.Dispose(); }
        base.Dispose(disposing);
    }
}
