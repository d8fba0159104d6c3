/*
 * Wraps an open WebSocket for sending. Strings go out as single UTF-8 text messages, and any other
 * payload is first serialized to JSON with fields included and enums written as names. A one-slot
 * semaphore keeps sends and the close from overlapping, because a ClientWebSocket allows only one
 * outstanding send at a time. Dispose releases both the semaphore and the socket.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GTFO.API;
using GTFO.API.JSON;
using TimeAttackCore.Data;

namespace TimeAttackCore.API;

internal sealed class ApiConnection : IDisposable
{
    readonly ClientWebSocket _socket;

    /// <summary>
    /// IncludeFields is needed because payloads such as RunStarted use public fields; the enum
    /// converter writes LevelEndResult as "Win" rather than 2.
    /// </summary>
    readonly System.Text.Json.JsonSerializerOptions serializerOptions = new() { IncludeFields = true, WriteIndented = false, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    readonly SemaphoreSlim _sendLock = new(1, 1);

    public ApiConnection(ClientWebSocket socket)
    {
        _socket = socket;
    }

    public bool IsOpen => _socket.State == WebSocketState.Open;

    public async Task SendAsync(string message, CancellationToken ct = default)
    {
        // Checked before waiting for the lock, so a socket that closes in between still fails
        // inside the underlying send.
        if (!IsOpen) throw new InvalidOperationException("WebSocket is not open");

        var bytes = Encoding.UTF8.GetBytes(message);

        await _sendLock.WaitAsync(ct);
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// A string argument binds to the non-generic overload and is sent raw, not as a JSON-quoted
    /// string.
    /// </summary>
    public Task SendAsync<T>(T payload, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(payload, serializerOptions);
        return SendAsync(json, ct);
    }

    public async Task CloseAsync()
    {
        // Does nothing when the socket is not open, so calling it twice is harmless.
        if (_socket.State == WebSocketState.Open)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }

    public void Dispose()
    {
        _sendLock.Dispose();
        _socket.Dispose();
    }
}
