/*
 * Keeps one pending registration per API endpoint as a JSON file encrypted with DPAPI for the
 * current user, with fixed extra entropy, under local application data. Save writes a ".new" file
 * and moves it over the target. Load decrypts, deletes files in the older shape and returns the
 * record only when both account fingerprint and origin match. DiscardLegacy removes old-shaped or
 * unreadable files. Plaintext buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalnoRex;

public sealed record PendingRegistration(string AccountFingerprint, string ApiOrigin, NetworkInfo Network, string DeviceName, EngineStatus Pending, string IdempotencyKey, string EnrolmentId);

public static class PendingStore
{
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaVia", "SDN");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LantaVia SDN enrolment v1");
    /// <summary>
    /// The first 16 hex characters of the SHA-256 of the absolute URI give each endpoint its own
    /// file name.
    /// </summary>
    private static string FilePath(Uri endpoint) => Path.Combine(DirectoryPath, "enrolment-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.AbsoluteUri))).Substring(0, 16) + ".bin");
    /// <summary>
    /// Hashes a fixed prefix, a NUL separator and the account into uppercase hex, so the record
    /// holds a digest rather than the account itself.
    /// </summary>
    public static string Fingerprint(string account) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("NXX pending account v2\0" + account)));

    public static void DiscardLegacy(Uri endpoint)
    {
        var path = FilePath(endpoint);
        if (!File.Exists(path)) return;
        byte[]? clear = null;
        try
        {
            clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(clear);
            // A root "Account" property marks the older format, which is deleted.
            if (document.RootElement.TryGetProperty("Account", out _)) Clear(endpoint);
        }
        catch (CryptographicException) { Clear(endpoint); }
        catch (JsonException) { Clear(endpoint); }
        finally { if (clear is not null) CryptographicOperations.ZeroMemory(clear); }
    }

    public static void Save(Uri endpoint, PendingRegistration pending)
    {
        Directory.CreateDirectory(DirectoryPath);
        var clear = JsonSerializer.SerializeToUtf8Bytes(pending);
        byte[] protectedData;
        try { protectedData = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(clear); }
        var path = FilePath(endpoint);
        var temporary = path + ".new";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(protectedData);
            // Flushing to disk before the move keeps a partly written file from replacing the
            // target.
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    public static PendingRegistration? Load(Uri endpoint, string account)
    {
        var path = FilePath(endpoint);
        if (!File.Exists(path)) return null;
        var protectedData = File.ReadAllBytes(path);
        // Oversized files are rejected before any decryption work.
        if (protectedData.Length > 64 * 1024) throw new InvalidDataException("Saved registration is invalid.");
        // Here a decryption failure propagates to the caller.
        var clear = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            using (var document = JsonDocument.Parse(clear))
            {
                if (document.RootElement.TryGetProperty("Account", out _)) { Clear(endpoint); return null; }
                var pending = JsonSerializer.Deserialize<PendingRegistration>(clear);
                // A mismatch returns null but leaves the file in place.
                return pending?.AccountFingerprint == Fingerprint(account) && pending.ApiOrigin == endpoint.AbsoluteUri ? pending : null;
            }
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public static void Clear(Uri endpoint)
    {
        var path = FilePath(endpoint);
        if (File.Exists(path)) File.Delete(path);
    }
}
