/*
 * Static checks decide which pages and messages may reach native code and which payment links may
 * open in the system browser. Controller URLs must be on the local server with no fragment and be
 * the root, index.html, or live.html with either no query or exactly ?control=1. Material messages
 * must carry exactly the expected properties in fixed formats. Payment URLs are read both by Uri
 * and by hand from the raw text, and the two readings must agree before anything launches.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvitor.WinShell;

internal static class NativeBridgePolicy
{
    /// <summary>
    /// For example, …/live.html?control=1 passes, while …/live.html?control=2 and …/index.html#x
    /// fail.
    /// </summary>
    public static bool IsControllerUrl(string? value, string? baseUrl) =>
        OutputForm.IsLocalUrl(value, baseUrl) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Fragment.Length == 0 &&
        (uri.AbsolutePath is "/" or "/index.html" || (uri.AbsolutePath == "/live.html" && uri.Query is "" or "?control=1"));
    /// <summary>
    /// A root or index.html frame is allowed from any controller page. A live.html frame is allowed
    /// only when the current page is also live.html with the same query.
    /// </summary>
    public static bool IsMaterialFrameAllowed(string frame, string current, string baseUrl) =>
        IsControllerUrl(frame, baseUrl) && IsControllerUrl(current, baseUrl) && Uri.TryCreate(frame, UriKind.Absolute, out var frameUri) && Uri.TryCreate(current, UriKind.Absolute, out var currentUri) &&
        (frameUri.AbsolutePath is "/" or "/index.html" || (frameUri.AbsolutePath == "/live.html" && currentUri.AbsolutePath == "/live.html" && frameUri.Query == currentUri.Query));

    /// <summary>
    /// requestId must be a hyphenated GUID and action must be open or folder. An open message has
    /// exactly requestId, action and id, with id as 32 lowercase hex characters; a folder message
    /// has exactly requestId and action. Any extra property rejects it. The outputs keep the values
    /// read once both are strings, even if later checks fail.
    /// </summary>
    public static bool IsMaterialMessage(JsonElement body, out string requestId, out string action)
    {
        action = ""; requestId = "";
        if (body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("requestId", out var requestValue) || requestValue.ValueKind != JsonValueKind.String ||
            !body.TryGetProperty("action", out var actionValue) || actionValue.ValueKind != JsonValueKind.String)
            return false;
        requestId = requestValue.GetString()!;
        action = actionValue.GetString()!;
        if (!Guid.TryParseExact(requestId, "D", out _) || action is not ("open" or "folder"))
            return false;
        var properties = 0; foreach (var _ in body.EnumerateObject()) properties++;
        if (properties != (action == "open" ? 3 : 2))
            return false;
        return action == "folder" || body.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && Regex.IsMatch(id.GetString()!, "\\A[a-f0-9]{32}\\z");
    }

    public static bool IsPaymentUrlAllowed(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host is not ("openapi.alipay.com" or "openapi-sandbox.dl.alipaydev.com") || raw.Contains('#')) return false;
        // The authority taken from the raw text must equal the host exactly, so user info or an
        // explicit port such as host:443 fails.
        var authorityStart = raw.IndexOf("://", StringComparison.Ordinal);
        if (authorityStart < 0) return false;
        authorityStart += 3;
        var pathStart = raw.IndexOfAny(['/', '?', '#'], authorityStart);
        var authority = pathStart < 0 ? raw[authorityStart..] : raw[authorityStart..pathStart];
        if (!string.Equals(authority, uri.Host, StringComparison.OrdinalIgnoreCase))
            return false;
        var queryStart = raw.IndexOf('?', authorityStart);
        // Needs a path before the query that decodes to /gateway.do; with no '?', queryStart is
        // -1, which is below pathStart, so the URL fails.
        if (pathStart < 0 || queryStart < pathStart || Uri.UnescapeDataString(raw[pathStart..queryStart]) != "/gateway.do") return false;
        foreach (var ch in raw) if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return false;
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every pair needs an '=', so an empty segment from "&&" rejects. A repeated decoded key
        // also rejects, so each parameter has exactly one value.
        foreach (var pair in raw[(queryStart + 1)..].Split('&'))
        {
            var separator = pair.IndexOf('=');
            if (separator < 0) return false;
            var key = Uri.UnescapeDataString(pair[..separator]);
            var value = Uri.UnescapeDataString(pair[(separator + 1)..]);
            if (!query.TryAdd(key, value)) return false;
        }
        if (!query.TryGetValue("method", out var method) || method != "alipay.trade.page.pay" ||
            !query.TryGetValue("sign_type", out var signType) || signType != "RSA2" ||
            !query.TryGetValue("sign", out var sign) || sign.Length == 0 ||
            !query.TryGetValue("app_id", out var appId) || !Regex.IsMatch(appId, "\\A[0-9]{16}\\z") ||
            !query.TryGetValue("biz_content", out var bizContent)) return false;
        try
        {
            // biz_content must be a JSON object with the fixed product code and a 32-lowercase-hex
            // out_trade_no; malformed JSON returns false.
            using var doc = JsonDocument.Parse(bizContent);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("product_code", out var product) && product.ValueKind == JsonValueKind.String && product.GetString() == "FAST_INSTANT_TRADE_PAY" &&
                root.TryGetProperty("out_trade_no", out var tradeNo) && tradeNo.ValueKind == JsonValueKind.String && Regex.IsMatch(tradeNo.GetString()!, "\\A[a-f0-9]{32}\\z");
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Opens the URL through the shell's default handler only after the check passes; a launch
    /// failure returns false.
    /// </summary>
    public static bool TryOpenPaymentUrl(string? raw)
    {
        if (!IsPaymentUrlAllowed(raw)) return false;
        try { using var started = Process.Start(new ProcessStartInfo(raw!) { UseShellExecute = true }); return true; }
        catch (Exception) { return false; }
    }
}
