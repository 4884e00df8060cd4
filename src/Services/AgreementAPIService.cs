using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TalkExplorer.Models;

namespace TalkExplorer.Services;

/// <summary>Sends local agreement changes to the server (PATCH and DELETE /agreements/{id}).</summary>
public class AgreementAPIService
{
    private static readonly Lazy<AgreementAPIService> _instance = new(() => new AgreementAPIService());
    public static AgreementAPIService Shared => _instance.Value;

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private AgreementAPIService() { }

    public Task<bool> SyncStatusAsync(string id, AgreementStatus status) =>
        SendAsync(HttpMethod.Patch, id, new { status = ServerValue(status) });

    public Task<bool> SyncAgreementAsync(Agreement agreement) =>
        SendAsync(HttpMethod.Patch, agreement.Id, new
        {
            status = ServerValue(agreement.Status),
            content = agreement.Content,
            givenTo = agreement.GivenTo,
            dueDate = agreement.DueDate,
        });

    public Task<bool> DeleteAgreementAsync(string id) => SendAsync(HttpMethod.Delete, id, null);

    private static string ServerValue(AgreementStatus status) => status.ToString().ToLowerInvariant();

    private async Task<bool> SendAsync(HttpMethod method, string id, object? body)
    {
        var apiUrl = SettingsStorage.Shared.ApiBaseURL;
        var token = AuthService.Shared.Token;
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(token))
            return false;

        try
        {
            using var request = new HttpRequestMessage(method, $"{apiUrl}/agreements/{Uri.EscapeDataString(id)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("Origin", apiUrl);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            var stopwatch = Stopwatch.StartNew();
            using var response = await _httpClient.SendAsync(request);
            APILatencyTracker.Shared.Record(stopwatch.ElapsedMilliseconds);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AuthService.Shared.HandleUnauthorized();
                return false;
            }
            if (!response.IsSuccessStatusCode)
                Console.WriteLine($"⚠️ Agreement sync: {method} {id} → {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Agreement sync error: {ex.Message}");
            return false;
        }
    }
}
