// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled
// into the core only off Windows. It encrypts for the current user with AES-GCM under
// a random key kept once in a file in the user's local application data folder, so
// data altered after Protect fails to Unprotect.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(Key(), 16)) aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - 28];
        using (var aes = new AesGcm(Key(), 16))
            aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData");
        var file = Path.Combine(folder, "user.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(folder);
        var next = file + "." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(next, RandomNumberGenerator.GetBytes(32));
        try { File.Move(next, file); }
        catch (IOException) { File.Delete(next); }   // another process wrote it first
        return File.ReadAllBytes(file);
    }
}
