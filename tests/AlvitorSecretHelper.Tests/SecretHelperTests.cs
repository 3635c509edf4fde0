/*
 * Exercises the secret helper end to end: each operation launches the built DLL under dotnet, and
 * the test checks the exit code, trimmed stdout and stderr. Each test instance gets its own
 * temporary home, pointed to by HOME and XDG_CONFIG_HOME, so the per-user key file and stored
 * items start empty for every test. Failures must exit with 1 and end stderr with the status line
 * that AssertFails checks.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace AlvitorSecretHelper.Tests;

/// <summary>
/// Runs the built helper as its service does: a process with arguments, stdin, stdout, stderr and
/// an exit code, in a fresh home folder.
/// </summary>
public sealed class SecretHelperTests
{
    private readonly string _home = Directory.CreateTempSubdirectory("alvitor-helper-").FullName;

    private (int Code, string Out, string Err) Run(string operation, string input = "")
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlvitorSecretHelper.dll"));
        info.ArgumentList.Add(operation);
        info.Environment["HOME"] = _home;
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(_home, ".config");
        using var helper = Process.Start(info)!;
        helper.StandardInput.Write(input);
        // Closing stdin lets the helper see the end of its input, including when the input is
        // empty.
        helper.StandardInput.Close();
        // Stdout is read asynchronously while stderr is drained here, so a helper that fills one
        // pipe cannot block waiting for the other to be read.
        var output = helper.StandardOutput.ReadToEndAsync();
        var error = helper.StandardError.ReadToEnd();
        helper.WaitForExit();
        return (helper.ExitCode, output.Result.TrimEnd(), error);
    }

    private static void AssertFails((int Code, string Out, string Err) result, string message)
    {
        Assert.Equal(1, result.Code);
        Assert.Contains(message, result.Err);
        Assert.EndsWith("ALVITOR_KEYCHAIN_STATUS=-1", result.Err.TrimEnd());
    }

    [Fact]
    public void DeviceIdIsTheHashOfThePublicPointAndStaysTheSame()
    {
        var point = Convert.FromBase64String(Run("customer-device-public").Out);
        var id = Run("customer-device-id");
        // A 65-byte point starting with 4 is an uncompressed P-256 point: one prefix byte, then 32
        // bytes of X and 32 bytes of Y.
        Assert.Equal((0, 65, (byte)4), (id.Code, point.Length, point[0]));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(point)).ToLowerInvariant(), id.Out);
        Assert.Equal(id.Out, Run("--customer-device-id").Out);
    }

    [Fact]
    public void LicensePayloadsAreSignedWithTheDeviceKeyAndOthersRefused()
    {
        var point = Convert.FromBase64String(Run("customer-device-public").Out);
        const string payload = "ALVITOR-LICENSE-V1\ndevice=1\n";
        var signature = Run("customer-device-sign", payload);
        using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = point[1..33], Y = point[33..] } });
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature.Out), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        AssertFails(Run("customer-device-sign", "ALVITOR-LICENSE-V2\n"), "设备签名内容无效");
        // The 19-character V1 header plus 2030 characters gives 2049 characters. That length is
        // refused with the same message as the wrong header.
        AssertFails(Run("customer-device-sign", "ALVITOR-LICENSE-V1\n" + new string('x', 2030)), "设备签名内容无效");
    }

    [Fact]
    public void ActivationAndSessionAreWrittenReadAndCleared()
    {
        foreach (var item in new[] { "customer-activation", "customer-session" })
        {
            // The leading space and trailing newline are written, but the reads below return the
            // token trimmed.
            Assert.Equal(0, Run(item + "-write", " token-" + item + "\n").Code);
            Assert.Equal("token-" + item, Run(item + "-read").Out);
            Assert.Equal("token-" + item, Run(item + "-read-authorized").Out);
            Assert.Equal(0, Run(item + "-clear-authorized").Code);
            Assert.Equal((0, ""), (Run(item + "-read").Code, Run(item + "-read").Out));
            AssertFails(Run(item + "-write", " \n"), "写入内容为空");
        }
    }

    [Fact]
    public void CredentialsAndUnknownOperationsFail()
    {
        AssertFails(Run("aliyun-credentials"), "本次不调用付费识别");
        AssertFails(Run("customer-session-rename"), "未知的安全存储操作");
    }

    [Fact]
    public void ItemsSealedUnderAnotherKeyCannotBeDecrypted()
    {
        Run("customer-session-write", "token-1");
        // The replacement key keeps the 32-byte length that the key reader accepts, so the read
        // fails at decryption rather than at loading the key. Single also asserts that exactly one
        // key file exists.
        File.WriteAllBytes(Directory.GetFiles(_home, "protected-data.key", SearchOption.AllDirectories).Single(), RandomNumberGenerator.GetBytes(32));
        AssertFails(Run("customer-session-read"), "数据无法解密");
    }
}
