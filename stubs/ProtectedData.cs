// Small working replacement for Windows DPAPI (System.Security.Cryptography.ProtectedData), which
// works only on Windows. Data is sealed with AES-GCM under a random 256-bit key kept in a file of
// the current user's, readable by that user alone and created on first use; the entropy is bound
// as associated data. Data sealed under another key or with other entropy fails to unprotect with
// a CryptographicException, as DPAPI does for another Windows user.
using System;
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[NonceSize + TagSize + userData.Length];
        var nonce = sealedData.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "protected-data.key");
        if (!File.Exists(keyPath))
        {
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                using var file = new FileStream(keyPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
                file.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(keyPath)) { }
        }
        var stored = File.ReadAllBytes(keyPath);
        return stored.Length == 32 ? stored : throw new CryptographicException("The protection key is not valid.");
    }
}
