/*
 * Tests OutputForm's static URL checks with direct inputs, and its fullscreen handling through a
 * real web view on the UI thread.
 */
using Microsoft.Web.WebView2.Core;

namespace Alvitor.WinShell.Tests;

public sealed class OutputFormTests
{
    private const string Base = "http://127.0.0.1:5173";

    [Fact]
    public void LocalUrlsAreLoopbackHttpOnTheServicePort()
    {
        Assert.True(OutputForm.IsLocalUrl(Base + "/live.html", Base));
        Assert.True(OutputForm.IsLocalUrl(Base, Base));
        foreach (var url in new[] { "http://127.0.0.2:5173/", "http://127.0.0.1:5174/", "https://127.0.0.1:5173/", "http://user@127.0.0.1:5173/", "http://localhost:5173/", "/live.html", null })
            Assert.False(OutputForm.IsLocalUrl(url, Base), url);
        // localhost is refused even when the base URL itself uses it, since the host must be
        // exactly 127.0.0.1.
        Assert.False(OutputForm.IsLocalUrl("http://localhost:5173/", "http://localhost:5173"));
        Assert.False(OutputForm.IsLocalUrl(Base, null));
    }

    [Fact]
    public void OutputUrlIsLiveHtmlWithExactlyOutputQuery()
    {
        Assert.True(OutputForm.IsOutputUrl(Base + "/live.html?output=1", Base));
        // The query must be exactly ?output=1, so an added parameter or a fragment is refused, as
        // are other paths.
        foreach (var url in new[] { "/live.html", "/live.html?control=1", "/live.html?output=1#x", "/live.html?output=1&x=2", "/index.html?output=1", "/?output=1" })
            Assert.False(OutputForm.IsOutputUrl(Base + url, Base), url);
        Assert.False(OutputForm.IsOutputUrl("http://127.0.0.1:5174/live.html?output=1", Base));
    }

    [Fact]
    public void OutputPageTogglesAndExitsFullscreen() => Service.OnUiThread(async () =>
    {
        using var output = new OutputForm(Base, Service.NewFolder());
        await output.InitializeAsync(await CoreWebView2Environment.CreateAsync(null, Service.NewFolder()), "");
        // The view must be on the output page, because OnWebMessage drops messages from any other
        // source.
        output.Web.CoreWebView2.Navigate(Base + "/live.html?output=1");
        // These bounds are captured before the toggle, so the restored bounds can be compared with
        // what fullscreen saved.
        var normal = output.Bounds;
        output.Web.CoreWebView2.PostWebMessage("""{"handler":"projectFiles","body":{"action":"toggleOutputFullscreen"}}""");
        Assert.Equal(FormBorderStyle.None, output.FormBorderStyle);
        Assert.Equal(Screen.FromControl(output).Bounds, output.Bounds);
        output.Web.CoreWebView2.PostWebMessage("""{"handler":"projectFiles","body":{"action":"exitOutputFullscreen"}}""");
        // Sizable is a Form's default border, which SetFullscreen saved and now puts back.
        Assert.Equal(FormBorderStyle.Sizable, output.FormBorderStyle);
        Assert.Equal(normal, output.Bounds);
    });
}
