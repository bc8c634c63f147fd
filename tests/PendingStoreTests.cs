/*
 * Tests the on-disk enrolment record kept by PendingStore for each API endpoint. Each test
 * instance uses a new endpoint holding a GUID, so each test reads and writes a file of its own in
 * local application data. SavedFile recomputes that file's name so tests can check it exists or
 * plant old or corrupt contents directly.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalnoRex.Tests;

public sealed class PendingStoreTests
{
    private readonly Uri endpoint = new($"http://127.0.0.1:5080/{Guid.NewGuid():N}/");

    /// <summary>
    /// The name is the first 16 hex characters (8 bytes) of the SHA-256 of the endpoint URI. If
    /// PendingStore named its files differently, these file checks would fail.
    /// </summary>
    private string SavedFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaVia", "SDN",
        "enrolment-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.AbsoluteUri)))[..16] + ".bin");

    private PendingRegistration Record(string account, string device = "laptop") => new(PendingStore.Fingerprint(account), endpoint.AbsoluteUri,
        new NetworkInfo("net-home", "home", "Home network"), device,
        new EngineStatus(true, "Pending", null, "", "challenge", "node-key", "net-home", null, false, null, null, MachineKey: "machine-key"), "key-1", "enrolment-1");

    [Fact]
    public void SavedRecordLoadsBackOnlyForItsAccountAndOriginUntilCleared()
    {
        var saved = Record("alice");
        PendingStore.Save(endpoint, saved);
        Assert.Equal(saved, PendingStore.Load(endpoint, "alice"));
        // The record stores an account fingerprint, and a different account gets null rather than
        // an exception.
        Assert.Null(PendingStore.Load(endpoint, "bob"));
        Assert.True(File.Exists(SavedFile));
        PendingStore.Clear(endpoint);
        Assert.Null(PendingStore.Load(endpoint, "alice"));
        // The file name still matches the endpoint, but the origin inside the record does not, and
        // Load rejects it on that check.
        PendingStore.Save(endpoint, saved with { ApiOrigin = "http://127.0.0.1:5081/" });
        Assert.Null(PendingStore.Load(endpoint, "alice"));
        PendingStore.Clear(endpoint);
    }

    [Fact]
    public void DiscardLegacyDeletesOldOrUnreadableRecordsAndKeepsACurrentOne()
    {
        PendingStore.Save(endpoint, Record("alice"));
        PendingStore.DiscardLegacy(endpoint);
        Assert.NotNull(PendingStore.Load(endpoint, "alice"));
        var old = Encoding.UTF8.GetBytes("""{"Account":"alice","EnrolmentId":"enrolment-1"}""");
        // This is an older JSON shape, protected with a different entropy string. DiscardLegacy
        // deletes it rather than keeping it.
        File.WriteAllBytes(SavedFile, ProtectedData.Protect(old, Encoding.UTF8.GetBytes("LantaVia SDN enrolment v1"), DataProtectionScope.CurrentUser));
        PendingStore.DiscardLegacy(endpoint);
        Assert.False(File.Exists(SavedFile));
        // Random bytes fail to unprotect, and DiscardLegacy deletes the file instead of throwing.
        File.WriteAllBytes(SavedFile, RandomNumberGenerator.GetBytes(100));
        PendingStore.DiscardLegacy(endpoint);
        Assert.False(File.Exists(SavedFile));
    }

    [Fact]
    public void FileOver64KiBIsRefused()
    {
        // Save writes the oversized record, so the 64 KiB limit is enforced only by Load. Clear
        // then removes the file.
        PendingStore.Save(endpoint, Record("alice", new string('x', 70_000)));
        Assert.Throws<InvalidDataException>(() => PendingStore.Load(endpoint, "alice"));
        PendingStore.Clear(endpoint);
    }
}
