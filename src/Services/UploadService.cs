using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TalkExplorer.Services;

/// <summary>
/// Uploads screenshots one at a time in the background (POST /screenshots). An uploaded file leaves
/// SavePath, kept first in the local cache when that is on; a failed one stays for a later flush.
/// </summary>
public class UploadService
{
    private static readonly Lazy<UploadService> _instance = new(() => new UploadService());
    public static UploadService Shared => _instance.Value;

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly Queue<(string Path, string BaseURL, string Token)> _queue = new();
    private readonly HashSet<string> _queuedPaths = new();
    private bool _isRunning;
    private int _uploadedCount;
    private int _failedCount;

    /// <summary>Files waiting, the one being uploaded included.</summary>
    public int QueueCount { get { lock (_queue) return _queuedPaths.Count; } }
    public int UploadedCount => _uploadedCount;
    public int FailedCount => _failedCount;

    private UploadService() { }

    public void Enqueue(string path, string baseURL, string token)
    {
        lock (_queue)
        {
            if (!_queuedPaths.Add(path)) return;
            _queue.Enqueue((path, baseURL, token));
            if (_isRunning) return;
            _isRunning = true;
        }
        _ = Task.Run(ProcessQueueAsync);
    }

    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            (string Path, string BaseURL, string Token) item;
            lock (_queue)
            {
                if (_queue.Count == 0) { _isRunning = false; return; }
                item = _queue.Dequeue();
            }

            var uploaded = await UploadAsync(item.Path, item.BaseURL, item.Token);
            if (uploaded) Interlocked.Increment(ref _uploadedCount);
            else Interlocked.Increment(ref _failedCount);
            lock (_queue) _queuedPaths.Remove(item.Path);
        }
    }

    private static async Task<bool> UploadAsync(string path, string baseURL, string token)
    {
        var name = Path.GetFileName(path);
        try
        {
            var url = baseURL.TrimEnd('/');
            using var file = new ByteArrayContent(await File.ReadAllBytesAsync(path));
            file.Headers.ContentType = new MediaTypeHeaderValue(
                Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png");
            using var form = new MultipartFormDataContent
            {
                { file, "file", name },
                { new StringContent(SettingsStorage.Shared.DetectionMode.ToServerValue()), "detectionMode" },
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{url}/screenshots") { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("Origin", url);

            var stopwatch = Stopwatch.StartNew();
            using var response = await _httpClient.SendAsync(request);
            APILatencyTracker.Shared.Record(stopwatch.ElapsedMilliseconds);
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"📸 Upload failed: {name} → {(int)response.StatusCode}");
                return false;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var id = doc.RootElement.GetProperty("id").GetString();
            if (!string.IsNullOrEmpty(id) && SettingsStorage.Shared.ScreenshotLocalCache)
                ScreenshotLocalCache.Shared.Store(id, path);
            File.Delete(path);
            Console.WriteLine($"📸 Uploaded {name} → {id}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"📸 Upload error: {name}: {ex.Message}");
            return false;
        }
    }
}
