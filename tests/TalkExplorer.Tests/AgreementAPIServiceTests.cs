/*
 * Runs AgreementAPIService.Shared against the in-process API server and checks each change by
 * reading the server's own agreement list through ApiServerFixture.GetAsync. Each test signs in
 * first, so the shared client points at the fixture's address and holds a current token. The
 * "server" collection gives every class in it one fixture, and so one server instance.
 */
using System.Text.Json;
using TalkExplorer.Models;
using TalkExplorer.Services;
using Xunit;

namespace TalkExplorer.Tests;

[Collection("server")]
public class AgreementAPIServiceTests
{
    private readonly ApiServerFixture _server;
    public AgreementAPIServiceTests(ApiServerFixture server) => _server = server;

    private async Task<Dictionary<string, JsonElement>> ServerListAsync()
    {
        // Reads only page 1 with a limit of 50, so an agreement beyond that page would look
        // absent. The result is keyed by id, and ToDictionary throws if the server returns an id
        // twice.
        var (_, body) = await _server.GetAsync("/agreements/current-list?page=1&limit=50");
        return body.GetProperty("data").EnumerateArray().ToDictionary(a => a.GetProperty("id").GetString()!);
    }

    [Fact]
    public async Task ChangesReachTheServerList()
    {
        await _server.SignInAsync();
        var api = AgreementAPIService.Shared;

        Assert.True(await api.SyncStatusAsync("agr_k1", AgreementStatus.Done));
        var snoozed = new Agreement
        {
            Id = "agr_k3", Content = "Підготувати презентацію для клієнта", GivenTo = "Марта",
            Status = AgreementStatus.Pending, DueDate = "2031-02-03T04:05:06.000Z",
        };
        Assert.True(await api.SyncAgreementAsync(snoozed));
        Assert.True(await api.DeleteAgreementAsync("agr_k4"));

        var list = await ServerListAsync();
        Assert.Equal("done", list["agr_k1"].GetProperty("status").GetString());
        // The due date goes out as a string ending in Z and must come back as the same instant.
        // ToUniversalTime makes the comparison independent of the Kind the parsed value carries.
        Assert.Equal(new DateTime(2031, 2, 3, 4, 5, 6, DateTimeKind.Utc), list["agr_k3"].GetProperty("dueDate").GetDateTime().ToUniversalTime());
        Assert.False(list.ContainsKey("agr_k4"));
    }

    [Fact]
    public async Task UnknownIdGivesFalse()
    {
        await _server.SignInAsync();

        // An id the server doesn't know comes back as false for both status sync and delete,
        // rather than as an exception.
        Assert.False(await AgreementAPIService.Shared.SyncStatusAsync("agr_missing", AgreementStatus.Done));
        Assert.False(await AgreementAPIService.Shared.DeleteAgreementAsync("agr_missing"));
    }
}
