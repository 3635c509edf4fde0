/*
 * Turns an update feed into a manifest only after its Ed25519 signature checks out against the
 * configured public key, then validates each field before building the immutable result.
 * ParseAndVerify works in a fixed order: the key, then the feed envelope, then the signature over
 * the exact manifest string, then the manifest's own JSON. Every failure surfaces as
 * InvalidDataException with a user-facing message. CompareVersions orders dotted version strings
 * that have already matched VersionPattern.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Alvitor.WinShell;

/// <summary>
/// A signed update manifest. The feed is {"manifest": "&lt;manifest JSON&gt;", "signature":
/// "&lt;base64 Ed25519 signature of the manifest string's UTF-8 bytes&gt;"}; the signature is checked
/// before any field is read.
/// </summary>
internal sealed class WinUpdateManifest
{
    /// <summary>
    /// Each part is capped at 9 digits so that CompareVersions can int.Parse it. The largest such
    /// part, 999999999, stays below int.MaxValue, 2147483647.
    /// </summary>
    private static readonly Regex VersionPattern = new("\\A[0-9]{1,9}(\\.[0-9]{1,9})*\\z");
    private static readonly Regex Sha256Pattern = new("\\A[0-9a-fA-F]{64}\\z");

    private WinUpdateManifest(string version, string minVersion, string url, long size, string sha256, string notes)
    {
        Version = version; MinVersion = minVersion; Url = url; Size = size; Sha256 = sha256; Notes = notes;
    }

    public string Version { get; }
    public string MinVersion { get; }
    public string Url { get; }
    public long Size { get; }
    public string Sha256 { get; }
    public string Notes { get; }

    public static WinUpdateManifest ParseAndVerify(string text, string publicKey)
    {
        byte[] key;
        // The placeholder key and bad base64 both become an empty array, so the length check below
        // refuses both with one message.
        try { key = publicKey == WindowsUpdater.PublicKeyPlaceholder ? [] : Convert.FromBase64String(publicKey); }
        catch (FormatException) { key = []; }
        if (key.Length != Ed25519PublicKeyParameters.KeySize) throw new InvalidDataException("更新公钥未配置，已停止更新");
        string manifestText;
        byte[] signature;
        try
        {
            using JsonDocument feed = JsonDocument.Parse(text);
            manifestText = feed.RootElement.GetProperty("manifest").GetString()!;
            signature = Convert.FromBase64String(feed.RootElement.GetProperty("signature").GetString()!);
        }
        catch (Exception)
        {
            throw new InvalidDataException("更新信息格式无效，已停止更新");
        }
        // The signature covers the UTF-8 bytes of the manifest string itself, not a re-serialised
        // form. So the manifest JSON is parsed only after it has been verified.
        byte[] signed = Encoding.UTF8.GetBytes(manifestText);
        Ed25519Signer verifier = new();
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(signed, 0, signed.Length);
        if (!verifier.VerifySignature(signature)) throw new InvalidDataException("更新信息签名无效，已停止更新");
        try
        {
            using JsonDocument document = JsonDocument.Parse(manifestText);
            JsonElement root = document.RootElement;
            string version = root.GetProperty("version").GetString()!;
            string minVersion = root.GetProperty("minVersion").GetString()!;
            if (!VersionPattern.IsMatch(version) || !VersionPattern.IsMatch(minVersion)) throw new InvalidDataException("更新版本号无效，已停止更新");
            string url = root.GetProperty("url").GetString()!;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("安装包地址无效，已停止更新");
            // TryGetInt64 fails on a fraction or an out-of-range number. A non-number value throws
            // instead and ends in the format message below.
            if (!root.GetProperty("size").TryGetInt64(out long size) || size <= 0) throw new InvalidDataException("安装包大小无效，已停止更新");
            string sha256 = root.GetProperty("sha256").GetString()!;
            if (!Sha256Pattern.IsMatch(sha256)) throw new InvalidDataException("安装包校验值无效，已停止更新");
            string notes = root.GetProperty("notes").GetString() ?? throw new InvalidDataException("更新说明无效，已停止更新");
            return new WinUpdateManifest(version, minVersion, url, size, sha256, notes);
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            // Errors already raised as InvalidDataException keep their specific message. Anything
            // else becomes the generic format message, such as a missing property, a non-string
            // value, or a null version reaching IsMatch.
            throw new InvalidDataException("更新信息格式无效，已停止更新");
        }
    }

    /// <summary>
    /// Dotted versions compared number by number, a missing part counting as 0.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Example: "1.10" against "1.9" compares 10 with 9 and returns a positive value. "1.2"
        // against "1.2.0" pads the shorter side with 0 and returns 0.
        string[] left = a.Split('.'), right = b.Split('.');
        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int x = i < left.Length ? int.Parse(left[i]) : 0, y = i < right.Length ? int.Parse(right[i]) : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }
}
