/*
 * Implements a command-line helper that keeps per-user secrets in files encrypted with Windows
 * DPAPI and signs license payloads with a persistent P-256 device key. The first argument, with
 * any leading dashes removed, picks the operation. Results go to stdout, and errors go to stderr.
 * The exit code is 0 on success and 1 on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class SecureStorage
{
    /// <summary>
    /// Both Protect and Unprotect use this entropy, so changing it makes every stored item
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlvitorMP4Lyrics.secret.v1");
    private static string Dir
    {
        get
        {
            // The folder is created on each access, so reads, writes and deletes always find the
            // directory.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvitorMP4Lyrics", "secure");
            Directory.CreateDirectory(path);
            return path;
        }
    }
    private static int Fail(string msg, int status = -1)
    {
        Console.Error.WriteLine(msg);
        Console.Error.WriteLine("ALVITOR_KEYCHAIN_STATUS=" + status);
        // The exit code is 1 whatever status is passed; the status only appears in the stderr
        // line.
        return 1;
    }
    private static string ItemPath(string item) => Path.Combine(Dir, item + ".bin");
    private static string Read(string item)
    {
        var p = ItemPath(item);
        // A missing item reads as empty text, which DeviceKey treats as "no key yet".
        if (!File.Exists(p)) return "";
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser));
    }
    private static void Write(string item, string v)
    {
        var p = ItemPath(item) + ".tmp";
        File.WriteAllBytes(p, ProtectedData.Protect(Encoding.UTF8.GetBytes(v), Entropy, DataProtectionScope.CurrentUser));
        // The value is written to a temporary file first and then moved over the item, so the item
        // file is replaced in one step.
        File.Move(p, ItemPath(item), true);
    }
    private static ECDsa DeviceKey()
    {
        var pem = Read("device-key");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // On first use the new key is saved as PKCS#8 PEM; later calls import that saved key, so
        // the key stays the same across runs.
        if (string.IsNullOrEmpty(pem)) Write("device-key", key.ExportPkcs8PrivateKeyPem());
        else key.ImportFromPem(pem);
        return key;
    }
    private static string Pub()
    {
        var p = DeviceKey().ExportParameters(false);
        // Builds an uncompressed point: 0x04, then 32-byte X and 32-byte Y.
        var raw = new byte[65];
        raw[0] = 4;
        p.Q.X.CopyTo(raw, 1);
        p.Q.Y.CopyTo(raw, 33);
        return Convert.ToBase64String(raw);
    }
    private static int Main(string[] args)
    {
        string Out(string s)
        {
            if (s.Length > 0) Console.Out.WriteLine(s);
            return s;
        }
        var op = args.Length > 0 ? args[0].TrimStart('-') : "";
        try
        {
            switch (op)
            {
                case "customer-device-public": Out(Pub()); return 0;
                // The device id is the SHA-256 of those 65 bytes as 64 lowercase hex characters.
                case "customer-device-id": Out(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(Pub()))).ToLowerInvariant()); return 0;
                case "customer-device-sign":
                {
                    var payload = Console.In.ReadToEnd();
                    // The payload must start with the header line and be at most 2048 UTF-8 bytes.
                    if (!payload.StartsWith("ALVITOR-LICENSE-V1\n") || Encoding.UTF8.GetByteCount(payload) > 2048) return Fail("设备签名内容无效", -1);
                    Out(Convert.ToBase64String(DeviceKey().SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
                    return 0;
                }
                case "aliyun-credentials": return Fail("Windows 版暂未配置识别凭据（须在商家后台下发），本次不调用付费识别", -1);
            }
            foreach (var kind in new[] { "activation", "session" })
            {
                var item = "customer-" + kind;
                // For example, "--customer-session-read-authorized" becomes
                // "customer-session-read-authorized", and the operation becomes "read".
                var operation = op.StartsWith(item + "-") ? op[(item.Length + 1)..].Replace("-authorized", "") : null;
                if (operation == "read") { Out(Read(item)); return 0; }
                if (operation == "write")
                {
                    var value = Console.In.ReadToEnd().Trim();
                    if (value.Length == 0) return Fail("写入内容为空", -1);
                    Write(item, value);
                    return 0;
                }
                if (operation == "clear") { File.Delete(ItemPath(item)); return 0; }
            }
            return Fail("未知的安全存储操作", -1);
        }
        catch (CryptographicException) { return Fail("本机安全存储读取失败：数据无法解密（可能换了 Windows 用户），请重新登录或激活", -1); }
        catch (Exception) { return Fail("本机安全存储暂不可用，请稍后重试", -1); }
    }
}
