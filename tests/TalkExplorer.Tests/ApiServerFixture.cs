using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using ApiServerStub;
using Microsoft.AspNetCore.Builder;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

/// <summary>The server stand-in of stubs/ApiServer, started in-process on a free loopback port.</summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    private WebApplication? _app;
    public string BaseURL { get; private set; } = "";

    public const string Email = "olena@example.com";
    public const string Password = "olena-pass-1";

    public async Task InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseURL = $"http://127.0.0.1:{port}";
        _app = ApiServer.Create(new[] { "--urls", BaseURL });
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }

    /// <summary>Points the client's Local environment at this server and signs the test user in.</summary>
    public async Task SignInAsync()
    {
        SettingsStorage.Shared.ApiEnvironment = ApiEnvironment.Local;
        SettingsStorage.Shared.LocalApiURL = BaseURL;
        await AuthService.Shared.SignInAsync(Email, Password, BaseURL);
    }

    /// <summary>A GET with the client's current token: the status, and the body when it is JSON.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(string path)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseURL + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthService.Shared.Token);
        using var response = await http.SendAsync(request);
        var isJson = response.Content.Headers.ContentType?.MediaType == "application/json";
        return (response.StatusCode, isJson ? JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone() : default);
    }

    /// <summary>Polls until the condition holds, for work the client does in the background.</summary>
    public static async Task<bool> WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        return condition();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ApiServerFixture> { }
