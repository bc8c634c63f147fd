// The "NoService" test points the program's base directory elsewhere for a moment, which no other
// test may see.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoRex.Tests;

public sealed class EngineClientTests
{
    [Fact]
    public async Task PrepareGivesAPendingStatusForTheInput()
    {
        var status = await EngineClient.RunAsync("prepare", new { network_id = "net-lab", device_name = "laptop" }, CancellationToken.None);
        Assert.Equal((true, "Pending", "net-lab", "laptop"), (status.Ok, status.State, status.NetworkId, status.DeviceName));
        Assert.All(new[] { status.Challenge, status.NodeKey, status.MachineKey }, key => Assert.False(string.IsNullOrEmpty(key)));
    }

    [Fact]
    public async Task AnswerOver64KiBIsRefused() => await Assert.ThrowsAsync<InvalidDataException>(() =>
        EngineClient.RunAsync("prepare", new { network_id = "net-lab", device_name = new string('x', 70_000) }, CancellationToken.None));

    [Fact]
    public async Task NoHelperBesideTheProgramGivesTheNoServiceStatus()
    {
        // Pointing the base directory at an empty temporary folder leaves no helper to start. The
        // finally block restores it before other tests run.
        var original = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        var empty = Directory.CreateTempSubdirectory();
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", empty.FullName);
        try { Assert.Equal("NoService", (await EngineClient.RunAsync("status", null, CancellationToken.None)).State); }
        finally { AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", original); empty.Delete(); }
    }
}
