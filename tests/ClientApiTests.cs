using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TalnoRex.Tests;

/// <summary>The stand-in API server of stubs/server, on a free loopback port.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and app.Urls shows the real one only after StartAsync
    /// has run.
    /// </summary>
    private readonly WebApplication app = ApiStandIn.Build(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// The trailing slash makes relative paths such as "networks" resolve beneath the address
    /// instead of replacing its last segment.
    /// </summary>
    public Uri Address => new(app.Urls.First() + "/");
    public Task InitializeAsync() => app.StartAsync();
    public Task DisposeAsync() => app.DisposeAsync().AsTask();
}

public sealed class ClientApiTests(StandInServer server) : IClassFixture<StandInServer>
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The challenge and keys are non-empty because the enrolment route answers 400 when they are
    /// missing.
    /// </summary>
    private static readonly EngineStatus Pending = new(true, "Pending", null, "", "challenge", "node-key", "net-lab", null, false, null, null, MachineKey: "machine-key");

    private async Task<ClientApi> SignedIn()
    {
        var api = new ClientApi(server.Address);
        await api.LoginAsync("alice", "alice-pass", None);
        return api;
    }

    private static async Task<ApiException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ApiException>(call);

    [Fact]
    public async Task SignInAndListNetworks()
    {
        using var api = new ClientApi(server.Address);
        var session = await api.LoginAsync("alice", "alice-pass", None);
        Assert.Equal("alice", session.Account);
        Assert.True(session.ExpiresAt > DateTimeOffset.UtcNow);
        // The enrolment tests below take index 1, which this assertion pins to "Test lab"
        // (net-lab).
        Assert.Equal(["Home network", "Test lab"], (await api.NetworksAsync(None)).Select(n => n.DisplayName));
    }

    [Fact]
    public async Task EnrolTwiceWithOneKeyGetsOneEnrolment()
    {
        using var api = await SignedIn();
        var network = (await api.NetworksAsync(None))[1];
        var first = await api.EnrolAsync(network, "laptop", Pending, "key-1", None);
        Assert.Equal(("pending", "net-lab", "laptop"), (first.State, first.NetworkId, first.DeviceName));
        // A second call with the same key must return an equal enrolment, not a new pending one,
        // because the server keys enrolments on account and idempotency key.
        Assert.Equal(first, await api.EnrolAsync(network, "laptop", Pending, "key-1", None));
    }

    [Fact]
    public async Task EnrolmentIsReadBackApprovedWithItsNode()
    {
        using var api = await SignedIn();
        var network = (await api.NetworksAsync(None))[1];
        // A fresh key keeps this enrolment apart from the "key-1" one made by another test.
        var enrolment = await api.EnrolAsync(network, "desk", Pending, Guid.NewGuid().ToString(), None);
        var approved = await api.EnrolmentAsync(enrolment.Id, None);
        Assert.Equal(("approved", "net-lab", "desk"), (approved.State, approved.Node!.NetworkId, approved.Node.Name));
        // Node addresses count the nodes already approved in the network, and that count depends
        // on test order, so only the prefix is checked.
        Assert.StartsWith("100.64.2.", Assert.Single(approved.Node.Addresses));
    }

    [Fact]
    public async Task SignOutEndsTheSessionOnTheServer()
    {
        using var api = new ClientApi(server.Address);
        var session = await api.LoginAsync("alice", "alice-pass", None);
        await api.LogoutAsync(None);
        // A separate client sends the old token itself, so a 401 proves the server dropped the
        // session and not merely that ClientApi forgot the bearer.
        using var raw = new HttpClient { BaseAddress = server.Address };
        raw.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await raw.GetAsync("networks")).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordGivesTheServersMessageAndLeavesNoBearer()
    {
        using var api = await SignedIn();
        // The failed login comes after a successful one, and the next call is refused, showing
        // that the earlier bearer was dropped.
        var refused = await Refused(() => api.LoginAsync("alice", "wrong", None));
        Assert.Equal((HttpStatusCode.Unauthorized, "Wrong user name or password."), (refused.Status, refused.Message));
        Assert.Equal("Sign in first.", (await Refused(() => api.NetworksAsync(None))).Message);
    }

    [Fact]
    public async Task ErrorWithAnEmptyBodyKeepsTheStatusText()
    {
        // No route exists under "elsewhere/", so the server answers 404 with an empty body, and
        // ClientApi supplies its own text.
        using var api = new ClientApi(new Uri(server.Address, "elsewhere/"));
        var refused = await Refused(() => api.LoginAsync("alice", "alice-pass", None));
        Assert.Equal((HttpStatusCode.NotFound, "The LantaVia client API is not available on this server yet."), (refused.Status, refused.Message));
    }

    [Theory]
    [InlineData("{\"error\":\"down\"}")]
    [InlineData("[]")]
    public async Task ErrorBodyOfAnotherShapeKeepsTheStatusText(string body)
    {
        // A second app answers every request with 503 and the given body; neither body has an
        // error.message field, so the status text is used.
        await using var other = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        other.Run(context => { context.Response.StatusCode = 503; return context.Response.WriteAsync(body); });
        await other.StartAsync();
        using var api = new ClientApi(new Uri(other.Urls.First() + "/"));
        var refused = await Refused(() => api.NetworksAsync(None));
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "The server could not complete the request. Retry shortly."), (refused.Status, refused.Message));
    }

    [Fact]
    public async Task EnrolmentIdStaysOnePathSegment()
    {
        using var api = await SignedIn();
        // If the id were not escaped into one path segment, the request would miss the {id} route
        // and return a 404 with no message. Seeing "No such enrolment." proves the route matched.
        Assert.Equal("No such enrolment.", (await Refused(() => api.EnrolmentAsync("a/b?c", None))).Message);
    }

    [Fact]
    public async Task SignOutSwallowsFailuresAndAlwaysDropsTheBearer()
    {
        // Nothing is expected to listen on loopback port 1, so sign-out meets a connection failure
        // and must still not throw.
        using (var closed = new ClientApi(new Uri("http://127.0.0.1:1/"))) await closed.LogoutAsync(None);
        using var api = await SignedIn();
        // An already cancelled token makes the request fail, yet the bearer is still dropped.
        await api.LogoutAsync(new CancellationToken(true));
        Assert.Equal("Sign in first.", (await Refused(() => api.NetworksAsync(None))).Message);
    }
}
