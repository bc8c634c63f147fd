/*
 * Immutable records that System.Text.Json binds API payloads to. JsonPropertyName maps snake_case
 * keys such as display_name, expires_at and network_id, while the other properties rely on the
 * serializer's default name matching.
 */
using System.Text.Json.Serialization;

namespace TalnoRex;

public sealed record NetworkInfo(
    string Id,
    string Name,
    [property: JsonPropertyName("display_name")] string DisplayName);

public sealed record SessionInfo(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    string Account);

public sealed record NetworkResponse(NetworkInfo[] Networks);

public sealed record NodeInfo(
    string Id,
    [property: JsonPropertyName("network_id")] string NetworkId,
    string Name,
    string[] Addresses);

/// <summary>
/// Node is nullable, so an enrolment payload may omit it or carry null.
/// </summary>
public sealed record EnrolmentInfo(
    string Id,
    string State,
    [property: JsonPropertyName("network_id")] string NetworkId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    NodeInfo? Node);
