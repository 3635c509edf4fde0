/*
 * Checks NativeBridgePolicy's URL and message rules against fixed inputs, naming each case in its
 * failing assertion. Controller pages, material frames and material messages are matched exactly
 * against the local base URL. Payment links come from Gateway, so each refused case changes one
 * part of an otherwise accepted link.
 */
using static Alvitor.WinShell.Tests.Service;

namespace Alvitor.WinShell.Tests;

public sealed class NativeBridgePolicyTests
{
    private const string Base = "http://127.0.0.1:5173";
    private const string TradeNo = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void ControllerUrlsAreTheLocalRootIndexAndLivePage()
    {
        foreach (var path in new[] { "/", "/index.html", "/live.html", "/live.html?control=1" })
            Assert.True(NativeBridgePolicy.IsControllerUrl(Base + path, Base), path);
        // The output page, any other control value, a fragment or another page do not count as
        // controller pages.
        foreach (var path in new[] { "/live.html?output=1", "/live.html?control=2", "/live.html#x", "/other.html" })
            Assert.False(NativeBridgePolicy.IsControllerUrl(Base + path, Base), path);
        Assert.False(NativeBridgePolicy.IsControllerUrl("http://127.0.0.1:5174/", Base));
    }

    [Fact]
    public void MaterialFrameMustMatchTheCurrentLivePage()
    {
        // The root page pairs with plain /live.html, and control=1 must match control=1. A
        // mismatched query, the index page or the output page is refused.
        Assert.True(NativeBridgePolicy.IsMaterialFrameAllowed(Base + "/", Base + "/live.html", Base));
        Assert.True(NativeBridgePolicy.IsMaterialFrameAllowed(Base + "/live.html?control=1", Base + "/live.html?control=1", Base));
        Assert.False(NativeBridgePolicy.IsMaterialFrameAllowed(Base + "/live.html?control=1", Base + "/live.html", Base));
        Assert.False(NativeBridgePolicy.IsMaterialFrameAllowed(Base + "/live.html", Base + "/index.html", Base));
        Assert.False(NativeBridgePolicy.IsMaterialFrameAllowed(Base + "/", Base + "/live.html?output=1", Base));
    }

    [Fact]
    public void MaterialMessagesHaveExactlyTheirFields()
    {
        var id = Guid.NewGuid().ToString();
        Assert.True(NativeBridgePolicy.IsMaterialMessage(Json($$"""{"requestId":"{{id}}","action":"folder"}"""), out var requestId, out var action));
        Assert.Equal((id, "folder"), (requestId, action));
        Assert.True(NativeBridgePolicy.IsMaterialMessage(Json($$"""{"requestId":"{{id}}","action":"open","id":"{{TradeNo}}"}"""), out _, out _));
        // Refused cases: open without an id, folder with one, an uppercase id, the id under
        // another key, an unknown action, a requestId of "x" or a number, and a non-object body.
        foreach (var body in new[]
        {
            $$"""{"requestId":"{{id}}","action":"open"}""", $$"""{"requestId":"{{id}}","action":"folder","id":"{{TradeNo}}"}""",
            $$"""{"requestId":"{{id}}","action":"open","id":"{{TradeNo.ToUpperInvariant()}}"}""", $$"""{"requestId":"{{id}}","action":"open","x":"{{TradeNo}}"}""",
            $$"""{"requestId":"{{id}}","action":"delete"}""", $$"""{"requestId":"x","action":"folder"}""", $$"""{"requestId":1,"action":"folder"}""", "[]"
        })
            Assert.False(NativeBridgePolicy.IsMaterialMessage(Json(body), out _, out _), body);
    }

    /// <summary>
    /// Builds a gateway link whose biz_content is escaped JSON carrying the trade number. The extra
    /// text is appended raw to the query.
    /// </summary>
    private static string Gateway(string host = "openapi.alipay.com", string method = "alipay.trade.page.pay", string tradeNo = TradeNo, string extra = "") =>
        $"https://{host}/gateway.do?method={method}&sign_type=RSA2&sign=abc&app_id=2021000000000000{extra}&biz_content=" +
        Uri.EscapeDataString($$"""{"product_code":"FAST_INSTANT_TRADE_PAY","out_trade_no":"{{tradeNo}}"}""");

    [Fact]
    public void OnlyWellFormedGatewayLinksAreAllowed()
    {
        Assert.True(NativeBridgePolicy.IsPaymentUrlAllowed(Gateway()));
        Assert.True(NativeBridgePolicy.IsPaymentUrlAllowed(Gateway(host: "openapi-sandbox.dl.alipaydev.com")));
        // Each refused link differs from the accepted one in one part: user info, or an explicit
        // port even when it is 443. The others are a fragment, a repeated method, another method,
        // a longer host, a short trade number, http, another path, or no URL at all.
        foreach (var url in new[]
        {
            Gateway().Replace("https://", "https://user@"), Gateway().Replace(".com/", ".com:443/"), Gateway() + "#x",
            Gateway(extra: "&method=alipay.trade.page.pay"), Gateway(method: "alipay.trade.refund"), Gateway(host: "openapi.alipay.com.evil.example"),
            Gateway(tradeNo: "123"), Gateway().Replace("https:", "http:"), Gateway().Replace("/gateway.do", "/other.do"), null
        })
            Assert.False(NativeBridgePolicy.IsPaymentUrlAllowed(url), url);
    }
}
