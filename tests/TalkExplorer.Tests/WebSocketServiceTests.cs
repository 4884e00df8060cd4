/*
 * Checks WebSocketService.Shared against the in-process server. The tests poll IsConnected or
 * LastError after Connect, since the outcome arrives in the background.
 */
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

[Collection("server")]
public class WebSocketServiceTests
{
    private readonly ApiServerFixture _server;
    public WebSocketServiceTests(ApiServerFixture server) => _server = server;

    [Fact]
    public async Task ConnectsToServerAndDisconnects()
    {
        await _server.SignInAsync();
        var socket = WebSocketService.Shared;

        socket.Connect(_server.BaseURL, AuthService.Shared.Token);

        Assert.True(await ApiServerFixture.WaitForAsync(() => socket.IsConnected));
        Assert.Equal("Connected", socket.ConnectionStatus);
        socket.Disconnect();
        // Right after Disconnect, IsConnected and ConnectionStatus already read as disconnected,
        // with no wait.
        Assert.False(socket.IsConnected);
        Assert.Equal("Disconnected", socket.ConnectionStatus);
    }

    [Fact]
    public async Task RefusedConnectionRecordsErrorAndStaysDisconnected()
    {
        var socket = WebSocketService.Shared;

        socket.Connect(_server.BaseURL, "not-a-session");

        // A rejected token shows up as a LastError containing 401, and the status stays
        // Disconnected. The final Disconnect leaves the shared service disconnected for other
        // tests.
        Assert.True(await ApiServerFixture.WaitForAsync(() => socket.LastError?.Contains("401") == true));
        Assert.False(socket.IsConnected);
        Assert.Equal("Disconnected", socket.ConnectionStatus);
        socket.Disconnect();
    }
}
