// The shortest caller of the TalnoRex library: signs in, enrols this device in the account's first
// network and follows the enrolment until the device has joined, then signs out.
// Arguments: API address, user name, password, device name.
using TalnoRex;

// Fewer than four arguments throw IndexOutOfRangeException here, before the client is created.
var address = new Uri(args[0]);
string user = args[1], password = args[2], device = args[3];
var ct = CancellationToken.None;
using var api = new ClientApi(address);
try
{
    // Old-format or unreadable saved records for this address are deleted first, so the Load below
    // sees only a current record.
    PendingStore.DiscardLegacy(address);
    var session = await api.LoginAsync(user, password, ct);
    Console.WriteLine($"Signed in as {session.Account} until {session.ExpiresAt:u}");
    var engine = await EngineClient.RunAsync("status", null, ct);
    // Returning here still runs the finally block, so the session is signed out.
    if (!engine.Ok) { Console.WriteLine(engine.Message); return; }
    string id;
    // A record loads only for the same account and API origin, so a different user on this address
    // enrols afresh.
    if (PendingStore.Load(address, session.Account) is { } pending)
    {
        id = pending.EnrolmentId;
        Console.WriteLine($"Resuming enrolment {id} of {pending.DeviceName} in {pending.Network.DisplayName}");
    }
    else
    {
        var networks = await api.NetworksAsync(ct);
        foreach (var each in networks) Console.WriteLine($"Network: {each.DisplayName}");
        var network = networks[0];
        var prepared = await EngineClient.RunAsync("prepare", new { network_id = network.Id, device_name = device }, ct);
        var key = Guid.NewGuid().ToString();
        var enrolment = await api.EnrolAsync(network, device, prepared, key, ct);
        // Saving right after EnrolAsync keeps the enrolment id, so a run that stops before joining
        // resumes it next time.
        PendingStore.Save(address, new PendingRegistration(PendingStore.Fingerprint(session.Account), address.AbsoluteUri, network, device, prepared, key, enrolment.Id));
        Console.WriteLine($"Enrolment {enrolment.Id}: {enrolment.State}");
        id = enrolment.Id;
    }
    var current = await api.EnrolmentAsync(id, ct);
    Console.WriteLine($"Enrolment {id}: {current.State}");
    // An enrolment that is not yet approved leaves the saved record in place, and the next run
    // reads it back.
    if (current.State == "approved" && current.Node is { } node)
    {
        var joined = await EngineClient.RunAsync("join", node, ct);
        Console.WriteLine($"Joined {joined.NetworkId} as {joined.DeviceName}: {string.Join(", ", joined.Addresses ?? [])}");
        // The record is cleared only after a successful join, so a failed join is retried from the
        // saved enrolment.
        PendingStore.Clear(address);
    }
}
catch (ApiException e) { Console.WriteLine($"{(int)e.Status} {e.Status}: {e.Message}"); }
finally { await api.LogoutAsync(ct); }
