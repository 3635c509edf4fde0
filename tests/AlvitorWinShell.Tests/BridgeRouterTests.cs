/*
 * Drives BridgeRouter directly with bridge messages and checks the scripts it ran in the page or
 * the files it wrote. The class fixture shares one running service across these tests, while each
 * Open gives a new web view and an empty data folder. Every body runs through OnUiThread because
 * the bridge awaits on the Windows Forms UI thread.
 */
using System.Text.RegularExpressions;
using static Alvitor.WinShell.Tests.Service;

namespace Alvitor.WinShell.Tests;

public sealed class BridgeRouterTests(Service service) : IClassFixture<Service>
{
    private static Task Project(BridgeRouter bridge, string body) => bridge.HandleAsync("projectFiles", Json(body));

    /// <summary>
    /// Whitespace is stripped so the expected script text does not depend on how the bridge formats
    /// its calls.
    /// </summary>
    private static string Compact(Microsoft.Web.WebView2.WinForms.WebView2 web) => Regex.Replace(Scripts(web), "\\s", "");

    [Fact]
    public void AutosaveWritesTheRecoveryFile() => OnUiThread(async () =>
    {
        var (_, bridge, dataDir) = service.Open();
        await Project(bridge, """{"action":"autosave","project":{"a":1}}""");
        Assert.Equal("""{"a":1}""", File.ReadAllText(Path.Combine(dataDir, "Recovery", "latest.alvitor.json")));
    });

    [Fact]
    public void PreferencesFallBackUntilSavedThenRoundTrip() => OnUiThread(async () =>
    {
        var (web, bridge, _) = service.Open();
        foreach (var action in new[] { "loadStylePreferences", "loadTemplates", "loadShortcuts" })
            await Project(bridge, $$"""{"action":"{{action}}"}""");
        await Project(bridge, """{"action":"saveStylePreferences","values":{"size":3}}""");
        await Project(bridge, """{"action":"saveTemplates","templates":[{"name":"t"}]}""");
        await Project(bridge, """{"action":"saveShortcuts","values":{"play":"Space"}}""");
        foreach (var action in new[] { "loadStylePreferences", "loadTemplates", "loadShortcuts" })
            await Project(bridge, $$"""{"action":"{{action}}"}""");
        // Before any save, the loads answer null, [] and {}. Saving templates and saving shortcuts
        // each answer with a Saved(true) call, while saving style preferences answers with
        // nothing. The later loads return the saved values.
        Assert.Equal(
            "window.alvitorRestoreStylePreferences(null)window.alvitorLoadTemplates([])window.alvitorLoadShortcuts({})" +
            "window.alvitorTemplatesSaved(true)window.alvitorShortcutsSaved(true)" +
            "window.alvitorRestoreStylePreferences({\"size\":3})window.alvitorLoadTemplates([{\"name\":\"t\"}])window.alvitorLoadShortcuts({\"play\":\"Space\"})",
            Compact(web));
    });

    [Fact]
    public void CorruptPreferencesActAsEmpty() => OnUiThread(async () =>
    {
        var (web, bridge, dataDir) = service.Open();
        // Invalid JSON in the preferences file reads as empty and is replaced by the next save.
        File.WriteAllText(Path.Combine(dataDir, "win-shell-prefs.json"), "{not json");
        await Project(bridge, """{"action":"loadTemplates"}""");
        await Project(bridge, """{"action":"saveTemplates","templates":["a"]}""");
        await Project(bridge, """{"action":"loadTemplates"}""");
        Assert.Equal("window.alvitorLoadTemplates([])window.alvitorTemplatesSaved(true)window.alvitorLoadTemplates([\"a\"])", Compact(web));
    });

    [Fact]
    public void ImportedFilesAndFoldersReachTheImportScriptOnControllerPagesOnly() => OnUiThread(async () =>
    {
        var media = NewFolder();
        Directory.CreateDirectory(Path.Combine(media, "sub"));
        // Each file holds the one byte "x", which is why the expected asset size is 1. c.txt is
        // not a media kind and must not be imported.
        foreach (var name in new[] { "a.mp4", "sub/b.png", "c.txt" }) File.WriteAllText(Path.Combine(media, name), "x");
        var (web, bridge, _) = service.Open();
        // A single picked file with the library target reaches the page as one asset with a
        // 32-hex-digit id, its name, kind video and size.
        await bridge.ImportNativePathsAsync([Path.Combine(media, "a.mp4")], library: true, picker: true);
        Assert.Matches("alvitorRegisterPickerAssets.*window\\.alvitorImportDroppedAssets\\(assets,\\{.*\"explicitTarget\":true\\},'library'\\);\\}\\)\\(\\[\\{\"id\":\"[0-9a-f]{32}\",\"name\":\"a\\.mp4\",\"kind\":\"video\",\"size\":1\\}\\]\\)", Scripts(web));
        (web, bridge, _) = service.Open();
        // Importing the folder itself walks into sub, so b.png arrives with kind image.
        await bridge.ImportNativePathsAsync([media]);
        Assert.Matches("'library'.*\"name\":\"a\\.mp4\".*\"name\":\"b\\.png\",\"kind\":\"image\"", Scripts(web));
        Assert.DoesNotContain("c.txt", Scripts(web));
        (web, bridge, _) = service.Open("/live.html?output=1");
        // On the output page the bridge runs no script at all, even with the library target.
        await bridge.ImportNativePathsAsync([media], library: true);
        Assert.Equal("", Scripts(web));
    });

    [Fact]
    public void MaterialOpenAnswersUnpaidAndMalformedMessagesGetNoReply() => OnUiThread(async () =>
    {
        var (web, bridge, _) = service.Open();
        var requestId = Guid.NewGuid().ToString();
        // The extra field here, and the uppercase id next, make the message malformed, so neither
        // gets a reply. Only the exact third message is answered, and its requestId is echoed
        // back.
        await bridge.HandleAsync("materialPayments", Json($$"""{"requestId":"{{requestId}}","action":"open","id":"0123456789abcdef0123456789abcdef","extra":1}"""));
        await bridge.HandleAsync("materialPayments", Json($$"""{"requestId":"{{requestId}}","action":"open","id":"0123456789ABCDEF0123456789ABCDEF"}"""));
        Assert.Equal("", Scripts(web));
        await bridge.HandleAsync("materialPayments", Json($$"""{"requestId":"{{requestId}}","action":"open","id":"0123456789abcdef0123456789abcdef"}"""));
        Assert.Equal($$"""window.alvitorMaterialNativeResult?.({"simulated":true,"opened":false,"requestId":"{{requestId}}"})""", Scripts(web).Trim());
    });

    [Fact]
    public void SummaryImageThatIsNotAPngIsRefusedWithoutADialog() => OnUiThread(async () =>
    {
        var (web, bridge, _) = service.Open();
        // The five bodies are: no data, a number, a JPEG data URL, PNG-labelled bytes that are not
        // a PNG, and invalid base64. Each must produce one saved:false event.
        foreach (var data in new[] { "", "\"data\":1", "\"data\":\"data:image/jpeg;base64,AAAA\"", "\"data\":\"data:image/png;base64,AAAAAAAAAAA=\"", "\"data\":\"data:image/png;base64,@@\"" })
            await Project(bridge, $$"""{"action":"savePerformanceImage202"{{(data.Length > 0 ? "," : "")}}{{data}}}""");
        Assert.Equal(5, Regex.Matches(Scripts(web), "alvitor:summary-saved',\\{detail:\\{saved:false\\}\\}").Count);
    });
}
