// Stand-in for the LantaVia client API server (a sign-in service and a controller of other
// machines), which these machines don't have. Accounts and networks come from appsettings.json;
// sessions and enrolments live in memory. It serves only the routes that ClientApi calls and
// binds to the address given with --urls, such as http://127.0.0.1:5080.
using System.Security.Cryptography;
using System.Text.Json.Serialization;

await ApiStandIn.Build(args).RunAsync();

public static class ApiStandIn
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var accounts = app.Configuration.GetSection("Accounts").Get<Account[]>()!;
        var networks = app.Configuration.GetSection("Networks").Get<Network[]>()!;
        var sessions = new Dictionary<string, Account>();
        var enrolments = new Dictionary<string, Enrolment>();
        var keys = new Dictionary<(string, string), string>();
        var gate = new object();

        static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);
        static string Token(HttpRequest request) => request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";
        Account? Caller(HttpRequest request) { lock (gate) return sessions.GetValueOrDefault(Token(request)); }
        var signInFirst = Error(401, "Sign in first.");

        app.MapPost("/sessions", (SignIn body) =>
        {
            var account = accounts.FirstOrDefault(a => a.Name == body.Username && a.Password == body.Password);
            if (account is null) return Error(401, "Wrong user name or password.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (gate) sessions[token] = account;
            return Results.Json(new { access_token = token, expires_at = DateTimeOffset.UtcNow.AddHours(1), account = account.Name });
        });
        app.MapDelete("/sessions/current", (HttpRequest request) =>
        {
            lock (gate) return sessions.Remove(Token(request)) ? Results.NoContent() : signInFirst;
        });
        app.MapGet("/networks", (HttpRequest request) => Caller(request) is { } account
            ? Results.Json(new { networks = networks.Where(n => account.Networks.Contains(n.Id)).Select(n => new { n.Id, n.Name, display_name = n.DisplayName }) })
            : signInFirst);
        app.MapPost("/enrolments", (HttpRequest request, EnrolRequest body) =>
        {
            if (Caller(request) is not { } account) return signInFirst;
            if (!account.Networks.Contains(body.NetworkId)) return Error(403, "This account may not see that network.");
            if (string.IsNullOrEmpty(body.DeviceName) || string.IsNullOrEmpty(body.Challenge) || string.IsNullOrEmpty(body.PublicKey))
                return Error(400, "A device name, a challenge and a public key are needed.");
            lock (gate)
            {
                var key = (account.Name, request.Headers["Idempotency-Key"].ToString());
                if (!keys.TryGetValue(key, out var id))
                {
                    keys[key] = id = Guid.NewGuid().ToString("N");
                    enrolments[id] = new Enrolment(id, "pending", body.NetworkId!, body.DeviceName, null);
                }
                return Results.Json(enrolments[id]);
            }
        });
        // A pending enrolment is approved the first time it is read back, standing in for the
        // administrator's approval.
        app.MapGet("/enrolments/{id}", (HttpRequest request, string id) =>
        {
            if (Caller(request) is null) return signInFirst;
            lock (gate)
            {
                if (!enrolments.TryGetValue(id, out var enrolment)) return Error(404, "No such enrolment.");
                if (enrolment.Node is null)
                {
                    var taken = enrolments.Values.Count(e => e.Node is not null && e.NetworkId == enrolment.NetworkId);
                    var address = networks.First(n => n.Id == enrolment.NetworkId).Prefix + (taken + 1);
                    enrolments[id] = enrolment = enrolment with { State = "approved", Node = new Node(Guid.NewGuid().ToString("N"), enrolment.NetworkId, enrolment.DeviceName, [address]) };
                }
                return Results.Json(enrolment);
            }
        });
        return app;
    }
}

internal sealed record Account(string Name, string Password, string[] Networks);
internal sealed record Network(string Id, string Name, string DisplayName, string Prefix);
internal sealed record SignIn(string? Username, string? Password);
internal sealed record EnrolRequest(
    [property: JsonPropertyName("network_id")] string? NetworkId,
    [property: JsonPropertyName("device_name")] string? DeviceName,
    string? Challenge,
    [property: JsonPropertyName("public_key")] string? PublicKey);
internal sealed record Node(string Id, [property: JsonPropertyName("network_id")] string NetworkId, string Name, string[] Addresses);
internal sealed record Enrolment(string Id, string State,
    [property: JsonPropertyName("network_id")] string NetworkId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    Node? Node);
