using System.ComponentModel;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace TalkExplorer.Services;

/// <summary>
/// Live updates from /ws: every message means the agreements changed and triggers a forced fetch.
/// A failed or dropped connection is retried every 5 s until Disconnect.
/// </summary>
public class WebSocketService : INotifyPropertyChanged
{
    private static readonly Lazy<WebSocketService> _instance = new(() => new WebSocketService());
    public static WebSocketService Shared => _instance.Value;

    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private CancellationTokenSource? _cts;

    private bool _isConnected;
    private int _reconnectCount;
    private string? _lastError;
    private string _connectionStatus = "Disconnected";

    public bool IsConnected { get => _isConnected; private set { _isConnected = value; OnPropertyChanged(); } }
    public int ReconnectCount { get => _reconnectCount; private set { _reconnectCount = value; OnPropertyChanged(); } }
    public string? LastError { get => _lastError; private set { _lastError = value; OnPropertyChanged(); } }
    public string ConnectionStatus { get => _connectionStatus; private set { _connectionStatus = value; OnPropertyChanged(); } }

    private WebSocketService() { }

    public void Connect(string baseURL, string token)
    {
        Disconnect();
        _cts = new CancellationTokenSource();
        _ = RunAsync(baseURL, token, _cts.Token);
    }

    public void Disconnect()
    {
        _cts?.Cancel();
        _cts = null;
        IsConnected = false;
        ConnectionStatus = "Disconnected";
    }

    private async Task RunAsync(string baseURL, string token, CancellationToken ct)
    {
        var url = baseURL.TrimEnd('/');
        var uri = new Uri((url.StartsWith("https") ? "wss" + url[5..] : "ws" + url[4..]) + "/ws");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
                ConnectionStatus = "Connecting";
                await socket.ConnectAsync(uri, ct);
                IsConnected = true;
                ConnectionStatus = "Connected";
                Console.WriteLine($"🔌 WebSocket connected: {uri}");

                var buffer = new byte[4096];
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        LastError = "Closed by server";
                        break;
                    }
                    if (result.EndOfMessage)
                        _ = AgreementStorage.Shared.FetchFromServerAsync(baseURL, token, force: true);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                LastError = ex.Message;
            }
            catch (Exception) { }

            if (ct.IsCancellationRequested) return;
            IsConnected = false;
            ConnectionStatus = "Disconnected";
            Console.WriteLine($"🔌 WebSocket dropped ({LastError}), reconnecting in {ReconnectDelay.TotalSeconds:F0}s");
            try { await Task.Delay(ReconnectDelay, ct); }
            catch (OperationCanceledException) { return; }
            ReconnectCount++;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
