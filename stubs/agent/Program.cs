// Stand-in for TalnoRex.Agent.exe, the helper of the LantaVia network service on the device, which
// these machines don't have. It takes the command as its first argument and JSON input on stdin,
// and prints one engine status computed from that input.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

var text = Console.In.ReadToEnd();
var input = text.Length > 0 ? JsonSerializer.Deserialize<Input>(text, JsonSerializerOptions.Web) : null;
string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
object status = args.FirstOrDefault() switch
{
    "status" => new { ok = true, state = "NotJoined", message = "The service runs; this device has not joined a network.", online = false, engine_version = "stand-in" },
    "prepare" => new { ok = true, state = "Pending", message = "Waiting for the enrolment to be approved.", challenge = NewKey(), node_key = NewKey(), machine_key = NewKey(), network_id = input?.NetworkId, device_name = input?.DeviceName, online = false },
    "join" => new { ok = true, state = "Running", message = "Connected.", network_id = input?.NetworkId, device_name = input?.Name, addresses = input?.Addresses, online = true },
    var command => new { ok = false, state = "Error", error = "unknown_command", message = $"Unknown command: {command}", online = false },
};
Console.Write(JsonSerializer.Serialize(status));

internal sealed record Input(
    [property: JsonPropertyName("network_id")] string? NetworkId,
    [property: JsonPropertyName("device_name")] string? DeviceName,
    string? Name,
    string[]? Addresses);
