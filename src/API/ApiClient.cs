/*
 * Connects to the competition server in two steps. First an HTTP POST to /join trades team name,
 * password and game name for a token; then a WebSocket at /ws, opened with that token, streams
 * text messages to a callback on a background task. The resulting connection is stored in the
 * static ApiInstance, which the rest of the plugin uses for sending. The static OnConnect and
 * OnDisconnect hooks fire when the socket opens and when its receive loop ends. SyncAsync
 * estimates the offset between the local and server clocks.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GTFO.API;
using GTFO.API.JSON;
using TimeAttackCore.Data;

namespace TimeAttackCore.API;

internal class ApiClient
{
    readonly Uri _baseUri;

    /// <summary>
    /// One HttpClient is shared by every ApiClient instance and by the static SyncAsync.
    /// </summary>
    static HttpClient client = new HttpClient();

    public ApiClient(Uri baseUri)
    {
        _baseUri = baseUri;
        client.BaseAddress = baseUri;
    }

    public static ApiConnection ApiInstance = null;

    public static bool GetIsConnected()
    {
        // False both before the first join and after the socket leaves the Open state.
        return ApiInstance != null && ApiInstance.IsOpen;
    }

    /// <summary>
    /// Starts as an empty delegate so Invoke never meets null; subscribers attach with +=.
    /// </summary>
    public static Action OnConnect = () => { };
    public static Action OnDisconnect = () => { };

    async Task<string> ConnectAsync(string username, string password, string gameName)
    {
        string json = JsonSerializer.Serialize(new ConnectRequest()
        {
            username = username,
            password = password,
            game_name = gameName,
            session_type = SessionType.Player
        });
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage res = await client.PostAsync(new Uri(_baseUri, "/join"), content);
        // Known statuses get readable messages; any other failure falls through to the generic
        // check, so 500 becomes "Connect failed: HTTP 500".
        switch (res.StatusCode)
        {
            case System.Net.HttpStatusCode.NotFound:
                throw new Exception("Game not found");
            case System.Net.HttpStatusCode.Unauthorized:
                throw new Exception("Wrong password");
            case System.Net.HttpStatusCode.Conflict:
                throw new Exception("Account of the same name is connected already");
        }
        if (!res.IsSuccessStatusCode)
            throw new Exception($"Connect failed: HTTP {(int)res.StatusCode}");
        return JsonSerializer.Deserialize<ConnectResponse>(await res.Content.ReadAsStringAsync()).token;
    }

    async Task<ApiConnection> OpenSocketAsync(string token, Action<string> onMessage, Action onClose, CancellationToken ct = default)
    {
        // https becomes wss and any other scheme becomes ws; host and port are kept, and the token
        // is escaped so reserved characters survive the query string.
        var wsUri = new UriBuilder(_baseUri)
        {
            Scheme = _baseUri.Scheme == "https" ? "wss" : "ws",
            Path = "/ws",
            Query = $"token={Uri.EscapeDataString(token)}"
        };

        var socket = new ClientWebSocket();
        await socket.ConnectAsync(wsUri.Uri, ct);

        // The loop runs on the thread pool, so onMessage and onClose are called off the Unity main
        // thread.
        _ = Task.Run(() => ReceiveLoop(socket, onMessage, onClose, ct), ct);
        // Fires before JoinAsync assigns ApiInstance, so OnConnect handlers still see the previous
        // connection there.
        OnConnect.Invoke();

        return new ApiConnection(socket);
    }

    static async Task ReceiveLoop(ClientWebSocket socket, Action<string> onMessage, Action onClose, CancellationToken ct)
    {
        // Messages longer than 8 KiB arrive in several chunks, which are joined until
        // EndOfMessage.
        var buffer = new byte[1024 * 8];

        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;

                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the server's close handshake; returning still runs the finally
                        // block, so onClose is reported.
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }

                    sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                onMessage(sb.ToString());
            }
        }
        catch (Exception e)
        {
            // Any failure, cancellation or aborted socket included, is logged here instead of
            // ending the task faulted.
            Plugin.L.LogError(e);
        }
        finally
        {
            // Runs once, however the loop ends; through JoinAsync this raises OnDisconnect, which
            // resets Reconnect's attempt counter.
            onClose?.Invoke();
        }
    }

    public async Task<ApiConnection> JoinAsync(string username, string password, string gameName, Action<string> onMessage)
    {
        // Errors from the join request propagate to the caller and leave ApiInstance unchanged.
        string token = await ConnectAsync(username, password, gameName);
        return ApiInstance = await OpenSocketAsync(token, onMessage, () => { OnDisconnect.Invoke(); Console.WriteLine("Disconnected."); });
    }
    public async Task<ApiConnection> JoinAsync(LoginInformation login, Action<string> onMessage)
    {
        string token = await ConnectAsync(login.username, login.password, login.gameName);
        return ApiInstance = await OpenSocketAsync(token, onMessage, () => { OnDisconnect.Invoke(); Console.WriteLine("Disconnected."); });
    }

    /// <summary>
    /// The sample with the smallest round trip wins, and ties keep the earlier one. For example, t0
    /// = 1000, t1 = 1040 and server = 5030 give rtt 40 and offset 5030 - 1020 = 4010. The first
    /// sample is never chosen, so with samples = 1 the result is 0.
    /// </summary>
    public static async Task<long> SyncAsync(int samples = 8)
    {
        long bestRtt = long.MaxValue;
        long bestOffset = 0;

        for (int i = 0; i < samples; i++)
        {
            long t0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var serverTimeString = await client.GetStringAsync("/time");
            // long.Parse throws FormatException if the body is not a plain integer.
            long server = long.Parse(serverTimeString);
            long t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long rtt = t1 - t0;
            long offset = server - (t0 + rtt / 2);

            if (i > 0 && rtt < bestRtt)
            {
                bestRtt = rtt;
                bestOffset = offset;
            }

            // The 100 ms pause also follows the last sample, so eight samples take at least 800
            // ms.
            await Task.Delay(100);
        }

        return bestOffset;
    }
}
