using System.Net.WebSockets;
using System.Text.Json;
using SmartClassroom.Teacher.Models;

namespace SmartClassroom.Teacher.Services;

/// <summary>
/// Listens on a classroom's realtime channel (Pusher protocol 7) and raises AnnouncementUpdated
/// for each announcement.updated push; disposing it closes the socket.
/// </summary>
public sealed class RealtimeClient : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _subscribed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public event EventHandler<AnnouncementDto>? AnnouncementUpdated;

    /// <summary>
    /// Returns once the channel is subscribed, so no push sent after it is missed.
    /// </summary>
    public async Task ConnectAsync(RealtimeDto realtime)
    {
        await _socket.ConnectAsync(new Uri($"{realtime.WebsocketUrl.TrimEnd('/')}/app/{realtime.AppKey}?protocol=7"), _stop.Token);
        _ = ListenAsync(realtime.Channel);
        await _subscribed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private async Task ListenAsync(string channel)
    {
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, _stop.Token);
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    throw new WebSocketException("实时通知连接已关闭。");
                }

                using var document = JsonDocument.Parse(message.ToArray());
                var root = document.RootElement;
                switch (root.GetProperty("event").GetString())
                {
                    case "pusher:connection_established":
                        await SendAsync(new { @event = "pusher:subscribe", data = new { channel } });
                        break;
                    case "pusher_internal:subscription_succeeded":
                        _subscribed.TrySetResult();
                        break;
                    case "pusher:ping":
                        await SendAsync(new { @event = "pusher:pong", data = new { } });
                        break;
                    case "announcement.updated":
                        var announcement = JsonSerializer.Deserialize<AnnouncementDto>(root.GetProperty("data").GetString()!, _jsonOptions);
                        AnnouncementUpdated?.Invoke(this, announcement!);
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            _subscribed.TrySetException(exception);
        }
    }

    private Task SendAsync(object message) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, _stop.Token);

    public void Dispose()
    {
        _stop.Cancel();
        _socket.Dispose();
    }
}
