// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows; the library compiles it in off Windows only.
// It encrypts with AES-GCM under a random per-user key kept in a file in the user's profile that
// only its owner may read, the entropy bound in as associated data. Layout: nonce, tag, cipher text.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16, HeaderSize = NonceSize + TagSize;
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[HeaderSize + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(HeaderSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < HeaderSize) throw new CryptographicException("The data is not protected data.");
        var result = new byte[encryptedData.Length - HeaderSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(HeaderSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }

    private static byte[] LoadKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData", "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
#pragma warning disable CA1416 // this file is compiled off Windows only
            using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            stream.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); }
    }
}
