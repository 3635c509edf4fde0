/*
 * Routes messages posted by the hosted WebView2 page to native handlers. HandleAsync picks a group
 * by handler name, and the material and project-file groups then pick an action from the JSON
 * body. Handlers show Windows dialogs, write files, call a local HTTP service through
 * PostNativeAsync with a token header, and answer the page by running script through EvalAsync.
 * Dialogs and network calls are awaited, so most handlers capture the page's Source before
 * starting and compare it again before replying; a page that has navigated away then gets no
 * result. Folder, style, template and shortcut preferences share one JSON file, and every save
 * rewrites that file whole.
 */
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Alvitor.WinShell;

/// <summary>
/// 原生桥分发器
/// </summary>
internal sealed class BridgeRouter
{
    /// <summary>
    /// Hosted browser control. Its CoreWebView2.Source is read as the current page address for the
    /// origin checks, so handlers that do not test CoreWebView2 for null expect it to be
    /// initialized already.
    /// </summary>
    private readonly WebView2 _web;
    /// <summary>
    /// Root folder for the Recovery subfolder and the preferences file.
    /// </summary>
    private readonly string _dataDir;
    private readonly string _prefsPath;
    /// <summary>
    /// Read through a delegate at each use rather than captured once, so a token that becomes
    /// available after construction is still picked up. PostNativeAsync throws when it is null or
    /// empty.
    /// </summary>
    private readonly Func<string?> _nativeToken;
    /// <summary>
    /// Base address of the local service, also read fresh on each use and passed to every
    /// NativeBridgePolicy origin check.
    /// </summary>
    private readonly Func<string?> _baseUrl;
    /// <summary>
    /// Client shared by all local-service calls. It uses no proxy, so requests go straight to the
    /// local address. It does not follow redirects, so a 3xx comes back as a plain status. Pooled
    /// connections are replaced every minute, and each request times out after 30 seconds.
    /// </summary>
    private static readonly HttpClient Local = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(1)
    }) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Preference key under which the service-confirmed material download folder is stored as a
    /// JSON string.
    /// </summary>
    private const string MaterialFolderPref = "AlvitorMaterialDownloadFolder";
    /// <summary>
    /// Legacy lyrics folder under the user's Videos folder. EnableLegacyLyricsAsync refuses to
    /// write its marker unless this folder exists.
    /// </summary>
    internal static string LegacyLyricsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "泛娱平台客户候选导出", ".live-lyrics");
    /// <summary>
    /// Marker file under roaming AppData. EnableLegacyLyricsAsync writes it with fixed text to
    /// record the opt-in.
    /// </summary>
    internal static string LegacyLyricsMarker =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvitorMP4Lyrics-Migration-v1", "lyrics-opt-in");
    /// <summary>
    /// Path of a legacy material library JSON file under roaming AppData.
    /// </summary>
    internal static string LegacyLibraryFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AlvitorMP4Lyrics-Candidate25-PlatformAI-1020",
            "material-library.json");

    /// <summary>
    /// Stores the collaborators and derives the preferences path. Creating Recovery up front lets
    /// AutosaveAsync write without checking for the folder; CreateDirectory does nothing when the
    /// folder already exists.
    /// </summary>
    public BridgeRouter(WebView2 web, string dataDir, Func<string?> nativeToken, Func<string?> baseUrl)
    {
        _baseUrl = baseUrl;
        _web = web;
        _dataDir = dataDir;
        _prefsPath = Path.Combine(dataDir, "win-shell-prefs.json");
        _nativeToken = nativeToken;
        Directory.CreateDirectory(Path.Combine(dataDir, "Recovery"));
    }

    /// <summary>
    /// Unknown handler names show a message box instead of throwing. asrSettings is accepted and
    /// deliberately does nothing here.
    /// </summary>
    public async Task HandleAsync(string handler, JsonElement body)
    {
        switch (handler)
        {
            case "asrSettings":
                return;
            case "materialPayments":
                await HandleMaterialAsync(body);
                break;
            case "projectFiles":
                await HandleProjectFilesAsync(body);
                break;
            default:
                MessageBox.Show($"未知原生桥：{handler}", "泛娱词动");
                break;
        }
    }

    /// <summary>
    /// Serves the material page's folder and open actions. It exits silently unless a non-empty
    /// token exists, the current page passes the material-frame check, and the body parses as a
    /// material message that yields requestId and action. The origin is captured once and passed as
    /// both frame arguments for this first check; later checks compare it with the live Source.
    /// </summary>
    private async Task HandleMaterialAsync(JsonElement body)
    {
        string origin = _web.CoreWebView2.Source;
        string? nativeToken = _nativeToken();
        if (string.IsNullOrEmpty(nativeToken) ||
            !NativeBridgePolicy.IsMaterialFrameAllowed(origin, origin, _baseUrl()) ||
            !NativeBridgePolicy.IsMaterialMessage(body, out string? requestId, out string? action)) return;

        // 只在发起请求的素材页面仍然有效时回复。
        Task ReplyAsync(Dictionary<string, object?> result) =>
            NativeBridgePolicy.IsMaterialFrameAllowed(origin, _web.CoreWebView2.Source, _baseUrl())
                ? ReplyMaterialAsync(requestId!, result)
                : Task.CompletedTask;

        // Folder branch: the user picks a folder, it is probed for writing, the local service
        // approves it, and only then is the preference saved.
        if (action == "folder")
        {
            // The stored folder only seeds the dialog's start location, and only when it still
            // exists, for example after an external disk has been plugged back in.
            string? current = LoadStringPref(MaterialFolderPref);
            using var dlg = new FolderBrowserDialog
            {
                Description = "选择官方素材原片下载目录，可选择外接硬盘；后续可更改",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            if (!string.IsNullOrEmpty(current) && Directory.Exists(current)) dlg.InitialDirectory = current;
            // The dialog is owned by the control's form when there is one, so it stays modal to
            // the main window.
            DialogResult result = _web.FindForm() is { } parent
                ? dlg.ShowDialog(parent) : dlg.ShowDialog();
            // Cancel or an empty selection replies with an error and leaves the stored preference
            // untouched.
            if (result != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                await ReplyAsync(new() { ["error"] = "未更改下载目录" });
            else
            {
                // 先做自动删除型写入探测，再把文件夹交给本机服务。
                string folder;
                // GetFullPath throws on malformed paths; that case ends with an error reply, not
                // an exception.
                try { folder = Path.GetFullPath(dlg.SelectedPath); }
                catch
                {
                    await ReplyAsync(new() { ["error"] = "所选文件夹路径无效，请换一个文件夹" });
                    return;
                }
                // The probe runs before the service is contacted, so an unwritable folder is never
                // submitted.
                string? writeError = ProbeWritable(folder);
                if (writeError is not null)
                {
                    await ReplyAsync(new() { ["error"] = writeError });
                    return;
                }
                try
                {
                    // PostNativeAsync throws when the token or base URL is unavailable and on
                    // network failure; the catch below turns both into the generic error reply.
                    var (status, data) = await PostNativeAsync(
                        "/api/native/dual-purchases/folder", new { path = folder });
                    using JsonDocument? document = data;
                    // The page may have navigated while the request was awaited. Returning here
                    // sends no reply and also skips saving the preference.
                    if (!NativeBridgePolicy.IsMaterialFrameAllowed(
                            origin, _web.CoreWebView2.Source, _baseUrl()))
                        return;
                    JsonElement? root = document?.RootElement;
                    // Success needs status 200 plus an object with string id and path. The path
                    // that gets saved is the one the service returned, which may differ from the
                    // folder picked.
                    if (status == 200 && root is { ValueKind: JsonValueKind.Object } response &&
                        response.TryGetProperty("id", out JsonElement folderId) &&
                        folderId.ValueKind == JsonValueKind.String &&
                        response.TryGetProperty("path", out JsonElement returnedFolder) &&
                        returnedFolder.ValueKind == JsonValueKind.String)
                    {
                        // 只有本机服务确认后才记住路径。
                        SaveStringPref(MaterialFolderPref, returnedFolder.GetString());
                        await ReplyAsync(new()
                        {
                            ["id"] = folderId.GetString()!,
                            ["path"] = returnedFolder.GetString()!
                        });
                        return;
                    }
                    // A string error from the service is passed to the page unchanged. Otherwise
                    // the status code goes into the fallback text; a 403 reply without a body, for
                    // example, reads "本机服务 403".
                    string? server = root?.ValueKind == JsonValueKind.Object &&
                                     root.Value.TryGetProperty("error", out JsonElement serverError) &&
                                     serverError.ValueKind == JsonValueKind.String
                        ? serverError.GetString() : null;
                    await ReplyAsync(new()
                    {
                        ["error"] = string.IsNullOrWhiteSpace(server)
                            ? $"保存位置未能授权（本机服务 {status}），请重新打开素材商城后再试"
                            : server
                    });
                }
                catch
                {
                    // Any failure, including a response that is not JSON, ends as the same retry
                    // message.
                    await ReplyAsync(new()
                    {
                        ["error"] = "本机服务暂未响应，保存位置未提交，请稍后重试"
                    });
                }
            }
        }
        else if (action == "open")
        {
            // The order id is read before the try, so an exception from this read is not turned
            // into an error reply.
            string orderId = body.GetProperty("id").GetString()!;
            try
            {
                var (status, data) = await PostNativeAsync(
                    "/api/native/dual-purchases/open", new { id = orderId });
                using JsonDocument? document = data;
                if (!NativeBridgePolicy.IsMaterialFrameAllowed(
                        origin, _web.CoreWebView2.Source, _baseUrl()))
                    return;
                // A non-200 status or a body that is not a JSON object both produce the same
                // error, with no detail from the service.
                if (status != 200 || document?.RootElement is not { ValueKind: JsonValueKind.Object } payment)
                {
                    await ReplyAsync(new()
                    {
                        ["error"] = "本机素材操作未完成，请查询原订单或重选目录"
                    });
                    return;
                }
                // When the service flags the purchase as simulated, no browser is opened and the
                // page is told so explicitly.
                if (payment.TryGetProperty("simulated", out JsonElement simulated) &&
                    simulated.ValueKind == JsonValueKind.True)
                {
                    await ReplyAsync(new()
                    {
                        ["simulated"] = true,
                        ["opened"] = false
                    });
                    return;
                }
                // 绝不回显付款地址。
                string? paymentUrl = payment.TryGetProperty("url", out JsonElement url) &&
                    url.ValueKind == JsonValueKind.String ? url.GetString() : null;
                bool opened = NativeBridgePolicy.TryOpenPaymentUrl(paymentUrl);
                await ReplyAsync(opened
                    ? new() { ["opened"] = true }
                    : new() { ["error"] = "付款入口无效，请查询原订单" });
            }
            catch
            {
                await ReplyAsync(new()
                {
                    ["error"] = "本机素材操作未完成，请查询原订单或重选目录"
                });
            }
        }
    }

    /// <summary>
    /// Bodies that are not objects are ignored. The action must appear in ProjectActions, compared
    /// case-sensitively. The switch below then routes it, mostly to one helper per action.
    /// </summary>
    private async Task HandleProjectFilesAsync(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return;
        string? action = body.TryGetProperty("action", out JsonElement actionValue)
            ? actionValue.GetString() : null;
        // A missing or unlisted action shows the offending name instead of failing silently.
        if (action is null || !ProjectActions.Contains(action))
        {
            MessageBox.Show($"未支持的工程桥操作：{action}", "泛娱词动");
            return;
        }

        switch (action)
        {
            case "savePerformanceImage202":
                await SavePerformanceImageAsync(body);
                break;

            case "save":
                await SaveProjectAsync(body);
                break;

            case "open":
                await OpenProjectAsync();
                break;

            case "autosave":
                await AutosaveAsync(body);
                break;

            case "recover":
                await RecoverAsync();
                break;

            case "saveStylePreferences":
                // SavePref's success flag is not reported for style preferences. GetProperty
                // throws if values is absent.
                SavePref("AlvitorSubtitlePreferences", body.GetProperty("values"));
                break;

            case "loadStylePreferences":
                // A missing key makes the page receive null as the argument.
                await LoadPrefAsync("AlvitorSubtitlePreferences",
                    "window.alvitorRestoreStylePreferences", "null");
                break;

            case "saveTemplates":
                // The stored templates are the raw JSON under templates. The page is told true or
                // false depending on whether the preferences file was written.
                bool saved = SavePref("AlvitorProductionTemplates", body.GetProperty("templates"));
                await EvalAsync(saved
                    ? "window.alvitorTemplatesSaved(true)"
                    : "window.alvitorTemplatesSaved(false)");
                break;

            case "loadTemplates":
                await LoadPrefAsync("AlvitorProductionTemplates",
                    "window.alvitorLoadTemplates", "[]");
                break;

            case "saveShortcuts":
                bool keysOK = SavePref("AlvitorKeyboardShortcuts",
                    body.GetProperty("values"));
                await EvalAsync(keysOK
                    ? "window.alvitorShortcutsSaved(true)"
                    : "window.alvitorShortcutsSaved(false)");
                break;

            case "loadShortcuts":
                await LoadPrefAsync("AlvitorKeyboardShortcuts",
                    "window.alvitorLoadShortcuts", "{}");
                break;

            case "exportFolder":
                await ExportFolderAsync();
                break;

            case "importMediaFolder":
                await ImportMediaFolderAsync();
                break;

            case "importLocalMedia":
                await ImportLocalMediaAsync();
                break;

            case "enableLegacyLyrics":
                await EnableLegacyLyricsAsync();
                break;

            case "focusStudio":
                // Only a page whose path is /live.html may bring the studio forward; the host and
                // query are not checked here.
                if (!Uri.TryCreate(_web.CoreWebView2.Source, UriKind.Absolute, out Uri? focusingUrl) ||
                    focusingUrl.AbsolutePath != "/live.html") break;
                Program.FocusStudio();
                break;

            case "startLiveMedia":
                // Optional chaining makes this a no-op when the live scene object is absent.
                await EvalAsync("window.AlvitorLiveScene?.resumeNativePlayback()");
                break;
        }
    }

    /// <summary>
    /// Saves a PNG data URL from the controller page. The image is validated by prefix, length and
    /// PNG signature, the user picks a target, and the bytes are written to a temporary file and
    /// then renamed. Every outcome, including exceptions, is reported through SendSummarySavedAsync
    /// as saved true or false.
    /// </summary>
    private async Task SavePerformanceImageAsync(JsonElement body)
    {
        if (_web.IsDisposed || _web.CoreWebView2 is null) return;
        string origin = _web.CoreWebView2.Source;
        if (!NativeBridgePolicy.IsControllerUrl(origin, _baseUrl())) return;
        string? temporary = null;
        try
        {
            if (!body.TryGetProperty("data", out JsonElement value) || value.ValueKind != JsonValueKind.String)
            {
                await SendSummarySavedAsync(origin, false);
                return;
            }
            string data = value.GetString()!;
            const string prefix = "data:image/png;base64,";
            // Base64 turns every 3 bytes into 4 characters: 2,097,152 bytes gives 699,051 groups,
            // 699,051 × 4 = 2,796,204.
            const int maxBase64Length = 2796204; // 2 MB 图片的 base64 长度
            const int maxBytesRaw = 2 * 1024 * 1024; // 2 MB（PNG 解码后）
            // The string length is checked before decoding, so an oversized payload is rejected
            // without allocating its decoded bytes.
            if (!data.StartsWith(prefix, StringComparison.Ordinal) ||
                data.Length > prefix.Length + maxBase64Length)
            {
                await SendSummarySavedAsync(origin, false);
                return;
            }
            // Invalid base64 throws FormatException, which the outer catch reports as not saved.
            byte[] png = Convert.FromBase64String(data[prefix.Length..]);
            // PNG header 8 字节：89 50 4E 47 0D 0A 1A 0A。
            if (png.Length < 8 || png.Length > maxBytesRaw ||
                png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47 ||
                png[4] != 0x0D || png[5] != 0x0A || png[6] != 0x1A || png[7] != 0x0A)
            {
                await SendSummarySavedAsync(origin, false);
                return;
            }
            using var dialog = new SaveFileDialog
            {
                Title = "保存演出小结图片", FileName = "词动演出小结.png",
                Filter = "PNG 图片 (*.png)|*.png", DefaultExt = "png", AddExtension = true,
                OverwritePrompt = true
            };
            DialogResult result = _web.FindForm() is { } parent
                ? dialog.ShowDialog(parent) : dialog.ShowDialog();
            // A cancelled dialog, or a page that changed while the dialog was open, ends the save.
            if (result != DialogResult.OK || origin != _web.CoreWebView2.Source)
            {
                await SendSummarySavedAsync(origin, false);
                return;
            }
            // The user can type another extension despite the filter. Anything but .png, in any
            // letter case, is refused.
            if (!string.Equals(Path.GetExtension(dialog.FileName),
                ".png", StringComparison.OrdinalIgnoreCase))
            {
                await SendSummarySavedAsync(origin, false);
                return;
            }
            // The temporary name sits in the target's folder, so the overwrite move is a rename on
            // the same volume and the target never holds a partly written file.
            temporary = dialog.FileName + ".tmp-" + Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(temporary, png);
            File.Move(temporary, dialog.FileName, true);
            // Clearing the name after a successful move keeps the finally block from trying to
            // delete it.
            temporary = null;
            await SendSummarySavedAsync(origin, true);
        }
        catch (Exception) { await SendSummarySavedAsync(origin, false); }
        finally { if (temporary is not null) { try { File.Delete(temporary); } catch { } } }
    }

    /// <summary>
    /// Writes the project element's raw JSON text exactly as the page sent it. Without a project
    /// property nothing happens. The dialog has no owner window.
    /// </summary>
    private async Task SaveProjectAsync(JsonElement body)
    {
        if (!body.TryGetProperty("project", out JsonElement project))
            return;

        using SaveFileDialog dlg = new()
        {
            FileName = "泛娱工程.alvitor.json",
            Filter = "泛娱工程 (*.alvitor.json)|*.alvitor.json|JSON (*.json)|*.json"
        };

        if (dlg.ShowDialog() != DialogResult.OK)
            return;

        try
        {
            // Encoding.UTF8 writes a byte-order mark. ReadAllTextAsync in the open and recover
            // paths detects it and removes it.
            await File.WriteAllTextAsync(dlg.FileName, project.GetRawText(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught; other exceptions reach the caller.
            MessageBox.Show("工程保存失败，请检查磁盘空间和文件夹权限，或换一个保存位置。",
                "泛娱词动");
            return;
        }
        MessageBox.Show(
            "工程已保存\n已保存歌词、字词时间、样式和素材剪辑；原素材不会打包。",
            "泛娱词动");
    }

    /// <summary>
    /// Loads a project file chosen by the user and passes it to window.alvitorLoadProject.
    /// </summary>
    private async Task OpenProjectAsync()
    {
        using OpenFileDialog dlg = new()
        {
            Filter = "泛娱工程 (*.alvitor.json;*.json)|*.alvitor.json;*.json"
        };

        if (dlg.ShowDialog() != DialogResult.OK)
            return;

        var info = new FileInfo(dlg.FileName);
        // The limit is 10 × 1024 × 1024 bytes, checked on the file size before any text is read.
        if (info.Length > 10_485_760)
        {
            MessageBox.Show("工程文件过大，请选择泛娱 JSON 工程", "泛娱词动");
            return;
        }

        string raw = await File.ReadAllTextAsync(dlg.FileName, Encoding.UTF8);
        string project;
        // Parsing only proves the text is JSON. Invalid JSON returns silently, without a message.
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            project = document.RootElement.GetRawText();
        }
        catch (JsonException) { return; }
        // Valid JSON text is also a valid JavaScript expression, so the re-serialized root is
        // embedded directly as the call argument.
        await EvalAsync($"window.alvitorLoadProject({project})");
    }

    /// <summary>
    /// Overwrites the single latest.alvitor.json in Recovery on every call. It shows no dialog and
    /// sends no reply, and write errors reach the caller.
    /// </summary>
    private async Task AutosaveAsync(JsonElement body)
    {
        if (!body.TryGetProperty("project", out JsonElement proj))
            return;

        string recoveryDir = Path.Combine(_dataDir, "Recovery");
        string path = Path.Combine(recoveryDir, "latest.alvitor.json");
        await File.WriteAllTextAsync(path, proj.GetRawText(), Encoding.UTF8);
    }

    /// <summary>
    /// Lets the user pick any JSON file. The dialog starts in Recovery when that folder exists,
    /// otherwise in the data folder. The file goes through the same parse-and-load path as
    /// OpenProjectAsync.
    /// </summary>
    private async Task RecoverAsync()
    {
        string recoveryDir = Path.Combine(_dataDir, "Recovery");
        using OpenFileDialog dlg = new()
        {
            InitialDirectory = Directory.Exists(recoveryDir) ? recoveryDir : _dataDir,
            Filter = "自动保存 (*.json)|*.json"
        };

        if (dlg.ShowDialog() != DialogResult.OK)
            return;

        string raw = await File.ReadAllTextAsync(dlg.FileName, Encoding.UTF8);
        string project;
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            project = document.RootElement.GetRawText();
        }
        catch (JsonException) { return; }
        await EvalAsync($"window.alvitorLoadProject({project})");
    }

    /// <summary>
    /// Like the material folder flow, but the answer is a JSON object passed to
    /// window.alvitorExportFolderResult. That object is null on cancel, an error object on failure,
    /// or the service's own response.
    /// </summary>
    private async Task ExportFolderAsync()
    {
        string origin = _web.CoreWebView2.Source;
        string? current = LoadStringPref("AlvitorExportFolder");
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择 MP4 导出文件夹",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
            dlg.InitialDirectory = current;
        DialogResult result = _web.FindForm() is { } parent
            ? dlg.ShowDialog(parent)
            : dlg.ShowDialog();
        if (result != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
            await EvalAsync("window.alvitorExportFolderResult(null)");
        else
        {
            // Every branch and catch below assigns reply, so the origin check at the end always
            // has something to send.
            string reply;
            try
            {
                string folder = Path.GetFullPath(dlg.SelectedPath);
                string? writeError = ProbeWritable(folder);
                if (writeError is not null)
                {
                    reply = JsonSerializer.Serialize(new { error = writeError });
                }
                else
                {
                    var (status, data) = await PostNativeAsync(
                        "/api/native/export-folder", new { path = folder });
                    using JsonDocument? document = data;
                    JsonElement? root = document?.RootElement;
                    if (root is not { ValueKind: JsonValueKind.Object })
                    {
                        reply = JsonSerializer.Serialize(new
                        {
                            error = "选择导出位置失败，请重试"
                        });
                    }
                    else
                    {
                        JsonElement response = root.Value;
                        // The service's JSON is forwarded as is when it succeeds or carries a
                        // string error. Only responses with neither are replaced by the generic
                        // message.
                        reply = response.GetRawText();
                        if (status == 200 && response.TryGetProperty("id", out JsonElement folderId) &&
                            folderId.ValueKind == JsonValueKind.String &&
                            response.TryGetProperty("path", out JsonElement returnedFolder) &&
                            returnedFolder.ValueKind == JsonValueKind.String)
                        {
                            // The preference stores the path the service confirmed, not the raw
                            // dialog selection.
                            SaveStringPref("AlvitorExportFolder", returnedFolder.GetString());
                        }
                        // 本机服务返回的说明保持原文。
                        else if (!(response.TryGetProperty("error", out JsonElement err) &&
                                   err.ValueKind == JsonValueKind.String))
                        {
                            reply = JsonSerializer.Serialize(new
                            {
                                error = "选择导出位置失败，请重试"
                            });
                        }
                    }
                }
            }
            catch (IOException)
            {
                reply = JsonSerializer.Serialize(new
                {
                    error = "选择导出位置失败，请检查硬盘连接与权限后重试"
                });
            }
            catch (UnauthorizedAccessException)
            {
                reply = JsonSerializer.Serialize(new
                {
                    error = "选择导出位置失败，请检查硬盘连接与权限后重试"
                });
            }
            catch (Exception)
            {
                reply = JsonSerializer.Serialize(new
                {
                    error = "选择导出位置失败，请检查硬盘连接与权限后重试"
                });
            }
            // The result is delivered only if the page is unchanged. The cancel branch above
            // replies without this check.
            if (origin == _web.CoreWebView2.Source)
                await EvalAsync($"window.alvitorExportFolderResult({reply})");
        }
    }

    /// <summary>
    /// Imports one folder, subfolders included, into the library, and only for the controller page.
    /// </summary>
    private async Task ImportMediaFolderAsync()
    {
        string requestOrigin = _web.CoreWebView2.Source;
        if (!NativeBridgePolicy.IsControllerUrl(requestOrigin, _baseUrl()))
            return;
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择素材文件夹：包含子文件夹，只加入素材库，不替换当前音乐",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        DialogResult result = _web.FindForm() is { } parent
            ? dlg.ShowDialog(parent)
            : dlg.ShowDialog();
        if (result != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
            return;
        // A page change during the dialog drops the import. ImportNativePathsAsync checks the page
        // again after its own await.
        if (requestOrigin != _web.CoreWebView2.Source)
            return;
        await ImportNativePathsAsync(new[] { dlg.SelectedPath }, library: true);
    }

    /// <summary>
    /// Imports one or more picked video or image files into the library and registers them through
    /// the picker hook.
    /// </summary>
    private async Task ImportLocalMediaAsync()
    {
        string requestOrigin = _web.CoreWebView2.Source;
        if (!NativeBridgePolicy.IsControllerUrl(requestOrigin, _baseUrl()))
            return;
        using var dlg = new OpenFileDialog
        {
            Title = "选择本地视频或图片",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "视频和图片|*.mp4;*.m4v;*.mov;*.webm;*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp"
        };
        DialogResult result = _web.FindForm() is { } parent
            ? dlg.ShowDialog(parent)
            : dlg.ShowDialog();
        if (result != DialogResult.OK || dlg.FileNames.Length == 0)
            return;
        if (requestOrigin != _web.CoreWebView2.Source)
            return;
        await ImportNativePathsAsync(dlg.FileNames, library: true, picker: true);
    }

    /// <summary>
    /// Validates local paths, asks the local service to register them as assets, and hands the
    /// returned array to the page's import script with placement data. Drop callers pass
    /// coordinates and a drop id. Any failure, whether an exception, a non-200 status or a missing
    /// assets array, ends in one warning dialog, and only while the same controller page is shown.
    /// </summary>
    public async Task ImportNativePathsAsync(
        IEnumerable<string> paths,
        int x = 0,
        int y = 0,
        bool library = false,
        bool picker = false,
        string? dropId = null,
        string? scope = null)
    {
        if (_web.IsDisposed || _web.CoreWebView2 is null) return;
        string requestOrigin = _web.CoreWebView2.Source;
        if (!NativeBridgePolicy.IsControllerUrl(requestOrigin, _baseUrl()))
            return;
        try
        {
            List<string> canonical = new();
            foreach (string item in paths)
            {
                // Relative paths are rejected; the exception lands in the catch below and produces
                // the warning.
                if (!Path.IsPathFullyQualified(item))
                    throw new InvalidDataException("请选择本机文件或文件夹");
                string fullPath = Path.GetFullPath(item);
                bool isFolder = Directory.Exists(fullPath);
                if (!isFolder && !File.Exists(fullPath))
                    throw new FileNotFoundException();
                // One folder anywhere in the set turns on library mode for the whole batch.
                // Dropping a file and a folder together, for example, imports both into the
                // library.
                library |= isFolder;
                canonical.Add(fullPath);
            }
            // An empty sequence returns without calling the service and without a warning.
            if (canonical.Count == 0) return;
            var (status, data) = await PostNativeAsync(
                "/api/native/assets",
                new { paths = canonical, scope = scope == "album" ? "album" : null });
            using JsonDocument? document = data;
            // The page is checked again after the await; if it changed, the result is dropped
            // without a warning.
            if (_web.IsDisposed || _web.CoreWebView2 is null ||
                requestOrigin != _web.CoreWebView2.Source ||
                !NativeBridgePolicy.IsControllerUrl(_web.CoreWebView2.Source, _baseUrl()))
                return;
            if (status == 200 && document?.RootElement is { ValueKind: JsonValueKind.Object } obj &&
                obj.TryGetProperty("assets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Array)
            {
                // For picker imports, window.alvitorRegisterPickerAssets is preferred when it is a
                // function; otherwise window.alvitorRegisterAssets is called if present.
                string registerPicker = picker
                    ? "if(typeof window.alvitorRegisterPickerAssets==='function')window.alvitorRegisterPickerAssets(assets);else window.alvitorRegisterAssets?.(assets);"
                    : "";
                string libraryArg = library ? "'library'" : "undefined";
                // explicitTarget is true for picker imports and for any call without a drop id. A
                // picker import, for example, serializes to
                // {"x":0,"y":0,"dropId":null,"explicitTarget":true}.
                string placementArg = JsonSerializer.Serialize(new
                {
                    x,
                    y,
                    dropId,
                    explicitTarget = picker || dropId is null
                });
                // The assets array is passed once as the argument of an immediately invoked
                // function, so the registration and import calls both use the same evaluated
                // value.
                await EvalAsync("((assets)=>{" + registerPicker +
                    $"window.alvitorImportDroppedAssets(assets,{placementArg},{libraryArg});" +
                    "})(" + assets.GetRawText() + ")");
                return;
            }
        }
        catch (Exception)
        {
        }
        // Reached only after an exception or an unsuccessful response, because the success path
        // returns above.
        if (!_web.IsDisposed && _web.CoreWebView2 is not null &&
            requestOrigin == _web.CoreWebView2.Source &&
            NativeBridgePolicy.IsControllerUrl(requestOrigin, _baseUrl()))
        {
            MessageBox.Show(_web.FindForm(),
                "导入失败，请检查素材或文件夹的读取权限后重试。", "泛娱词动",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Allowed only from /live.html with an empty query. It needs the legacy lyrics folder to
    /// exist, writes the opt-in marker, and refreshes the scene if the page is still the same.
    /// </summary>
    private async Task EnableLegacyLyricsAsync()
    {
        if (!Uri.TryCreate(_web.CoreWebView2.Source, UriKind.Absolute, out Uri? source) ||
            source.AbsolutePath != "/live.html" || source.Query.Length != 0)
            return;
        if (!Directory.Exists(LegacyLyricsDirectory))
        {
            MessageBox.Show("未找到这台电脑的旧版本机歌词目录，请先核对旧版数据的位置。", "泛娱词动");
            return;
        }
        // The temporary file sits beside the marker, so the overwrite move replaces the marker in
        // one step.
        string temporary = LegacyLyricsMarker + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LegacyLyricsMarker)!);
            // UTF8Encoding(false) writes the fixed marker text without a byte-order mark.
            await File.WriteAllTextAsync(temporary, "read-only-v1\n", new UTF8Encoding(false));
            File.Move(temporary, LegacyLyricsMarker, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("旧版本机数据读取尚未开启，请检查本机数据目录写入权限。", "泛娱词动");
            return;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and deleting a missing
            // file does not throw. After a failure this removes any leftover.
            try { File.Delete(temporary); } catch { }
        }
        MessageBox.Show("旧版本机素材与歌词读取已开启。素材重新验证，歌词仅在音频摘要一致时复用。", "泛娱词动");
        // The scene is refreshed only when the page address is still the one checked at the start.
        if (source.AbsoluteUri == _web.CoreWebView2.Source)
            await EvalAsync("document.getElementById('refreshScene')?.click()");
    }

    /// <summary>
    /// Returns null when folder accepts a new file, otherwise a user-facing message.
    /// </summary>
    private static string? ProbeWritable(string folder)
    {
        // 创建、写入并删除 <dir>/.alvitor-write-test-<uuid>.tmp；只回传中文可操作说明，
        // 不返回系统错误对象或完整路径。
        try
        {
            if (!Directory.Exists(folder))
                return "所选文件夹已不存在或磁盘已拔出，请重新选择";
            // CreateNew with a random name never opens or overwrites an existing file.
            // DeleteOnClose removes the probe when the stream is disposed at the end of the try.
            string probe = Path.Combine(folder,
                ".alvitor-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            using FileStream file = new(
                probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                1, FileOptions.DeleteOnClose);
            // A buffer size of 1 disables FileStream buffering, so this byte reaches the disk
            // here. A volume that allows creating files but rejects writes fails at this point.
            file.WriteByte(0);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "这个文件夹不允许写入（可能是系统目录、只读盘或被安全软件保护），请换一个文件夹，例如 D:\\泛娱素材";
        }
        catch (IOException)
        {
            return "这个文件夹暂时无法写入（磁盘只读、已满或被占用），请换一个文件夹";
        }
        catch
        {
            return "这个文件夹无法写入，请换一个文件夹";
        }
    }

    /// <summary>
    /// Posts payload as JSON to a path on the local service and returns the numeric status with the
    /// parsed body, or null. The caller owns and disposes the document. Non-2xx statuses do not
    /// throw; missing configuration and network failures do.
    /// </summary>
    private async Task<(int Status, JsonDocument? Data)> PostNativeAsync(string path, object payload)
    {
        string? baseUrl = _baseUrl();
        string? nativeToken = _nativeToken();
        if (baseUrl is null) throw new InvalidOperationException("no base url");
        if (nativeToken is null) throw new InvalidOperationException("no native token");
        // The base address must pass OutputForm.IsLocalUrl, with itself given as both arguments,
        // and the token must be non-empty.
        if (!OutputForm.IsLocalUrl(baseUrl, baseUrl) || nativeToken.Length == 0)
            throw new InvalidOperationException("本机服务尚未就绪");
        Uri uri = new(new Uri(baseUrl.TrimEnd('/') + "/"), path.TrimStart('/'));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        // The token header is a custom name, added without header validation.
        request.Headers.TryAddWithoutValidation("x-alvitor-native", nativeToken);
        request.Content = new StringContent(
            JsonSerializer.Serialize(payload),
            Encoding.UTF8,
            "application/json");
        using HttpResponseMessage response = await Local.SendAsync(request);
        string raw = await response.Content.ReadAsStringAsync();
        JsonDocument? document = null;
        // An empty or non-JSON body yields a null document, so callers still decide by status
        // alone.
        try { if (!string.IsNullOrWhiteSpace(raw)) document = JsonDocument.Parse(raw); }
        catch { /* 本机服务出错场景仍可使用 HTTP 状态 */ }
        return ((int)response.StatusCode, document);
    }

    // ------------------------------------------------------------------
    // 偏好 — prefs 文件: { "key": <任意 JSON值>, ... }
    // ------------------------------------------------------------------
    private static readonly HashSet<string> ProjectActions = new(StringComparer.Ordinal)
    {
        "save", "open", "autosave", "recover", "recoverLegacy", "enableLegacyLyrics",
        "exportFolder", "importMediaFolder", "importLocalMedia",
        "saveStylePreferences", "loadStylePreferences",
        "saveTemplates", "loadTemplates",
        "saveShortcuts", "loadShortcuts", "startLiveMedia", "focusStudio",
        "savePerformanceImage202"
    };

    /// <summary>
    /// Returns every top-level property of the preferences file. A missing file, unreadable text,
    /// invalid JSON or a root that is not an object all give an empty dictionary.
    /// </summary>
    private Dictionary<string, JsonElement> LoadAllPrefs()
    {
        if (!File.Exists(_prefsPath))
            return new();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(_prefsPath));
            Dictionary<string, JsonElement> result = new();
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                result[prop.Name] = prop.Value.Clone();
            return result;
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Read-modify-write of the whole file: the current map is loaded, one key is replaced, and
    /// everything is written back. Returns false on any exception. If the existing file could not
    /// be parsed, the rewrite holds only this key.
    /// </summary>
    private bool SavePref(string key, JsonElement value)
    {
        try
        {
            Dictionary<string, JsonElement> prefs = LoadAllPrefs();
            // Cloning keeps the value valid after the caller disposes its document, as
            // SaveStringPref does.
            prefs[key] = value.Clone();

            using FileStream fs = File.Create(_prefsPath);
            // The writer is declared after the stream, so it is disposed first and flushes its
            // output before the file is closed.
            using var writer = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            foreach (KeyValuePair<string, JsonElement> kv in prefs)
            {
                writer.WritePropertyName(kv.Key);
                kv.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The stored JSON is inserted verbatim as the argument of jsFn. fallback must itself be a
    /// JavaScript literal such as null, [] or {}.
    /// </summary>
    private async Task LoadPrefAsync(string key, string jsFn, string fallback = "null")
    {
        Dictionary<string, JsonElement> prefs = LoadAllPrefs();
        string json = prefs.TryGetValue(key, out JsonElement value) ? value.GetRawText() : fallback;
        await EvalAsync($"{jsFn}({json})");
    }

    /// <summary>
    /// A stored value that is not a JSON string reads as null, the same as a missing key.
    /// </summary>
    private string? LoadStringPref(string key)
    {
        Dictionary<string, JsonElement> prefs = LoadAllPrefs();
        return prefs.TryGetValue(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    /// <summary>
    /// Serializing turns the string into a JSON string literal, and a null value into JSON null.
    /// Whether SavePref succeeded is not reported.
    /// </summary>
    private void SaveStringPref(string key, string? value)
    {
        using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(value));
        SavePref(key, document.RootElement);
    }

    /// <summary>
    /// Adds the request id to the result so the page can match the reply to its request. Any
    /// requestId key already in the result is overwritten.
    /// </summary>
    private async Task ReplyMaterialAsync(
        string requestId, Dictionary<string, object?> result)
    {
        result["requestId"] = requestId;
        string payload = JsonSerializer.Serialize(result);
        await EvalAsync($"window.alvitorMaterialNativeResult?.({payload})");
    }

    /// <summary>
    /// Drops the notification when the control is gone, the page changed, or the page is not the
    /// controller.
    /// </summary>
    private Task SendSummarySavedAsync(string origin, bool saved)
    {
        if (_web.IsDisposed || _web.CoreWebView2 is null ||
            origin != _web.CoreWebView2.Source ||
            !NativeBridgePolicy.IsControllerUrl(origin, _baseUrl()))
            return Task.CompletedTask;
        string js = "window.dispatchEvent(new CustomEvent('alvitor:summary-saved',{detail:{saved:" + (saved ? "true" : "false") + "}}))";
        return EvalAsync(js);
    }

    /// <summary>
    /// Runs script in the current page. The script's return value is not read.
    /// </summary>
    private Task EvalAsync(string script)
    {
        return _web.CoreWebView2.ExecuteScriptAsync(script);
    }
}
