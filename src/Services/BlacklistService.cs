/*
 * Keeps a bindable local copy of one organization's blacklisted phrases in step with a REST API.
 * Each call reads the API base URL, token and organization id, and does nothing, or returns false,
 * if any of them is empty. A fetch replaces the collection's contents on the UI thread, an add
 * posts the phrase and then fetches again, and a delete removes the matching entries locally after
 * the server confirms. Total is computed from the collection, so it is raised by hand after each
 * in-place change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace TalkExplorer.Services;

/// <summary>
/// Holds one blacklist entry as the server's JSON gives it. All fields are strings with empty
/// defaults, and CreatedAt is not parsed into a date.
/// </summary>
public class BlacklistEntry
{
    [JsonPropertyName("id")]             public string Id { get; set; } = "";
    [JsonPropertyName("organizationId")] public string OrganizationId { get; set; } = "";
    [JsonPropertyName("phrase")]         public string Phrase { get; set; } = "";
    [JsonPropertyName("createdBy")]      public string CreatedBy { get; set; } = "";
    [JsonPropertyName("createdAt")]      public string CreatedAt { get; set; } = "";
}

public class BlacklistService : INotifyPropertyChanged
{
    private static readonly Lazy<BlacklistService> _instance = new(() => new BlacklistService());
    public static BlacklistService Shared => _instance.Value;

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private ObservableCollection<BlacklistEntry> _entries = new();
    /// <summary>
    /// Total is not raised by collection changes, so the code that changes Entries in place raises
    /// it itself.
    /// </summary>
    public ObservableCollection<BlacklistEntry> Entries { get => _entries; private set { _entries = value; OnPropertyChanged(); OnPropertyChanged(nameof(Total)); } }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set { _isLoading = value; OnPropertyChanged(); } }

    private string? _lastError;
    public string? LastError { get => _lastError; private set { _lastError = value; OnPropertyChanged(); } }

    public int Total => _entries.Count;

    private BlacklistService() { }

    public async Task FetchBlacklistAsync()
    {
        var apiUrl = SettingsStorage.Shared.ApiBaseURL;
        var token = AuthService.Shared.Token;
        var orgId = AuthService.Shared.OrganizationId;

        // This returns quietly, leaving IsLoading and LastError as they were.
        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(orgId))
            return;

        IsLoading = true;
        // Any earlier error is cleared so a failure shown afterward belongs to this fetch.
        LastError = null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}/blacklist/{orgId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("Origin", apiUrl);

            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                List<BlacklistEntry>? entries = null;
                // The body may be a bare array or an object with a data array. For example,
                // [{"phrase":"x"}] and {"data":[{"phrase":"x"}]} give the same list.
                try
                {
                    entries = JsonSerializer.Deserialize<List<BlacklistEntry>>(json, _jsonOptions);
                }
                catch
                {
                    try
                    {
                        using var wrapperDoc = JsonDocument.Parse(json);
                        if (wrapperDoc.RootElement.TryGetProperty("data", out var dataEl))
                            entries = JsonSerializer.Deserialize<List<BlacklistEntry>>(dataEl.GetRawText(), _jsonOptions);
                    }
                    catch (Exception)
                    {
                    }
                }

                // If neither shape parses, entries stays null and the collection is emptied. The
                // change runs through the dispatcher because bound collections must change on the
                // UI thread.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Entries.Clear();
                    if (entries != null)
                        foreach (var e in entries) Entries.Add(e);
                    OnPropertyChanged(nameof(Total));
                });
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // A 401 is handed to AuthService and does not set LastError.
                AuthService.Shared.HandleUnauthorized();
            }
            else
            {
                // Other failures are shown as the status code, for example "HTTP 500".
                LastError = $"HTTP {(int)response.StatusCode}";
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Add a blacklist phrase, sent as a {phrase} body. On success the list is
    /// re-synchronised from the server via FetchBlacklistAsync().
    /// </summary>
    public async Task<bool> AddPhraseAsync(string phrase)
    {
        var apiUrl = SettingsStorage.Shared.ApiBaseURL;
        var token = AuthService.Shared.Token;
        var orgId = AuthService.Shared.OrganizationId;

        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(orgId))
            return false;

        try
        {
            // The anonymous member name becomes the key, so the body is {"phrase":"..."}.
            var body = JsonSerializer.Serialize(new { phrase }, JsonSerializerOptions.Default);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl}/blacklist/{orgId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("Origin", apiUrl);
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                // The list is fetched again rather than added to locally, so entries carry the id
                // and creation data assigned by the server.
                await FetchBlacklistAsync();
                return true;
            }

            // A 409 is the only failure that sets LastError. Other statuses and exceptions just
            // return false.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                LastError = LocalizationExtensions.Localized("blacklist.error_duplicate");
                return false;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> DeletePhraseAsync(string entryId)
    {
        var apiUrl = SettingsStorage.Shared.ApiBaseURL;
        var token = AuthService.Shared.Token;
        var orgId = AuthService.Shared.OrganizationId;

        if (string.IsNullOrEmpty(apiUrl) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(orgId))
            return false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"{apiUrl}/blacklist/{orgId}/{entryId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("Origin", apiUrl);

            var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Matches are collected first because removing items while iterating the
                    // collection would throw. Every entry with this id is removed.
                    var toRemove = new List<BlacklistEntry>();
                    foreach (var e in Entries) if (e.Id == entryId) toRemove.Add(e);
                    foreach (var e in toRemove) Entries.Remove(e);
                    OnPropertyChanged(nameof(Total));
                });
                // True means the server accepted the delete, even if no local entry matched.
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Ids are deleted one request at a time in order, and a failure does not stop the rest. The
    /// count is the number of server successes, and an empty input gives 0.
    /// </summary>
    public async Task<int> BatchDeleteAsync(IEnumerable<string> entryIds)
    {
        int deleted = 0;
        foreach (var id in entryIds)
        {
            if (await DeletePhraseAsync(id)) deleted++;
        }
        return deleted;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
