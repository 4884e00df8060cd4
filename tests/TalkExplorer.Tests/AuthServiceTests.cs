/*
 * Checks AuthService.Shared against the in-process server: the token, user and organization a
 * sign-in yields, how ValidateSessionAsync treats a reachable and an unreachable server, how
 * rejected credentials surface as exceptions, and what sign-in writes to the console.
 */
using System.Net;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

[Collection("server")]
public class AuthServiceTests
{
    private readonly ApiServerFixture _server;
    public AuthServiceTests(ApiServerFixture server) => _server = server;

    [Fact]
    public async Task SignInTakesSignedCookieTokenAndActivatesFirstOrganization()
    {
        await _server.SignInAsync();
        var auth = AuthService.Shared;

        Assert.True(auth.IsAuthenticated);
        Assert.Equal("u_olena", auth.UserId);
        // The token must be 32 letters or digits, a dot, then a base64 part with optional padding.
        Assert.Matches(@"^[A-Za-z0-9]{32}\.[A-Za-z0-9+/]+=*$", auth.Token);
        Assert.Equal("org_kyiv", auth.OrganizationId);
        // The session endpoint confirms on the server side that sign-in made the organization
        // active, not only in the client's state.
        var (status, session) = await _server.GetAsync("/auth/api/get-session");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("org_kyiv", session.GetProperty("session").GetProperty("activeOrganizationId").GetString());

        Assert.True(await auth.ValidateSessionAsync());

        // A server that can't be reached keeps the saved session.
        SettingsStorage.Shared.LocalApiURL = "http://127.0.0.1:1";
        // The finally puts the fixture address back, so later tests in the shared collection still
        // reach the server.
        try { Assert.True(await auth.ValidateSessionAsync()); }
        finally { SettingsStorage.Shared.LocalApiURL = _server.BaseURL; }
        Assert.True(auth.IsAuthenticated);
    }

    [Fact]
    public async Task SignInRejectsWrongAndMissingPassword()
    {
        // A wrong password surfaces the server's message text, while an empty password gives the
        // localized invalid-credentials text. ThrowsAsync matches the exact Exception type, not
        // subclasses.
        var wrong = await Assert.ThrowsAsync<Exception>(() =>
            AuthService.Shared.SignInAsync(ApiServerFixture.Email, "not-the-password", _server.BaseURL));
        Assert.Equal("Invalid email or password", wrong.Message);

        var empty = await Assert.ThrowsAsync<Exception>(() =>
            AuthService.Shared.SignInAsync(ApiServerFixture.Email, "", _server.BaseURL));
        Assert.Equal("auth.invalid_credentials".Localized(), empty.Message);
    }

    [Fact]
    public async Task SignInLogsToConsoleWithSecretsMasked()
    {
        // Console output is captured for the sign-in and restored in the finally. Every non-empty
        // line must carry the [Auth] prefix, the token and session cookie appear only as ***, and
        // neither the password nor the token may appear.
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try { await _server.SignInAsync(); }
        finally { Console.SetOut(original); }
        var log = console.ToString();

        Assert.All(log.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries),
            line => Assert.StartsWith("[Auth] ", line));
        Assert.Contains("BODY: {\"token\":\"***\"", log);
        Assert.Contains("better-auth.session_token=***", log);
        Assert.DoesNotContain(ApiServerFixture.Password, log);
        Assert.DoesNotContain(AuthService.Shared.Token, log);
    }
}
