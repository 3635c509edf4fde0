/*
 * Checks that an update feed, a JSON object holding a manifest string and a base64 Ed25519
 * signature over that string's UTF-8 bytes, parses only when signed by the matching key and every
 * field is well formed. It also checks that version strings compare by number. The helpers sign
 * feeds with a random key made once per run, whose public key goes to ParseAndVerify.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Alvitor.WinShell.Tests;

public sealed class WinUpdateManifestTests
{
    private static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    private static readonly string PublicKey = Convert.ToBase64String(Key.GeneratePublicKey().GetEncoded());
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Each argument is a raw JSON fragment placed as is, so the string defaults carry their own
    /// quotes and a bare value such as 2 becomes a JSON number.
    /// </summary>
    private static string Manifest(string version = "\"2.0.10\"", string url = "\"https://dl.example/Setup.exe\"", string size = "1234", string sha = "\"" + Sha + "\"", string notes = "\"修复\"", string minVersion = "\"2.0.0\"") =>
        $$"""{"version":{{version}},"minVersion":{{minVersion}},"url":{{url}},"size":{{size}},"sha256":{{sha}},"notes":{{notes}}}""";

    private static string Feed(string manifest, Ed25519PrivateKeyParameters? key = null)
    {
        var signer = new Ed25519Signer();
        // With no key given, the shared Key signs; passing another key gives a validly formed
        // signature that PublicKey must reject.
        signer.Init(true, key ?? Key);
        var bytes = Encoding.UTF8.GetBytes(manifest);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The manifest is embedded as a string and signed byte for byte, so any edit to that text
        // breaks verification.
        return JsonSerializer.Serialize(new { manifest, signature = Convert.ToBase64String(signer.GenerateSignature()) });
    }

    [Fact]
    public void SignedManifestParsesToItsFields()
    {
        var manifest = WinUpdateManifest.ParseAndVerify(Feed(Manifest()), PublicKey);
        Assert.Equal(("2.0.10", "2.0.0", "https://dl.example/Setup.exe", 1234L, Sha, "修复"),
            (manifest.Version, manifest.MinVersion, manifest.Url, manifest.Size, manifest.Sha256, manifest.Notes));
    }

    [Fact]
    public void TamperedUnsignedOrMalformedManifestsAreRefused()
    {
        var tampered = Feed(Manifest()).Replace("1234", "1235");
        Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify(tampered, PublicKey));
        Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify(Feed(Manifest(), new Ed25519PrivateKeyParameters(new SecureRandom())), PublicKey));
        Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify(Feed(Manifest()), WindowsUpdater.PublicKeyPlaceholder));
        // Sixteen bytes is not a valid Ed25519 public key length, which is 32.
        Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify(Feed(Manifest()), Convert.ToBase64String(new byte[16])));
        Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify("not json", PublicKey));
        // Every case here is correctly signed, so refusal must come from field checks: non-numeric
        // or empty versions, plain http or relative URLs, zero or quoted size, short or non-hex
        // hash, non-string notes, and missing fields.
        foreach (var manifest in new[]
        {
            Manifest(version: "\"2.x\""), Manifest(minVersion: "\"\""), Manifest(version: "2"),
            Manifest(url: "\"http://dl.example/Setup.exe\""), Manifest(url: "\"Setup.exe\""),
            Manifest(size: "0"), Manifest(size: "\"12\""), Manifest(sha: "\"" + Sha[1..] + "\""), Manifest(sha: "\"" + Sha[1..] + "g\""),
            Manifest(notes: "1"), Manifest(notes: "null"), "{}"
        })
            Assert.Throws<InvalidDataException>(() => WinUpdateManifest.ParseAndVerify(Feed(manifest), PublicKey));
    }

    [Fact]
    public void VersionsCompareNumberByNumber()
    {
        // Parts compare as numbers, so 10 beats 6 though "10" sorts first as text.
        Assert.True(WinUpdateManifest.CompareVersions("2.0.10", "2.0.6") > 0);
        Assert.True(WinUpdateManifest.CompareVersions("1.9", "2.0") < 0);
        Assert.True(WinUpdateManifest.CompareVersions("2.0.0.1", "2.0") > 0);
        // Missing trailing parts act as zero, so 2.1 equals 2.1.0.
        Assert.Equal(0, WinUpdateManifest.CompareVersions("2.1", "2.1.0"));
    }
}
