// Stand-in for the competition server: POST /join trades a team name, game and password for a token,
// GET /ws?token=... opens the team's socket and prints what it receives, GET /time gives Unix ms.
// Each line typed on standard input goes raw to every open socket; "/close" closes them all.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public record JoinRequest(string username, string password, string game_name);

public class CompetitionServer
{
    readonly Dictionary<string, string> passwords = new();
    readonly ConcurrentDictionary<string, string> teamsByToken = new();
    readonly ConcurrentDictionary<WebSocket, string> sockets = new();
    WebApplication app;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: CompetitionServer http://127.0.0.1:PORT GAME/PASSWORD [GAME/PASSWORD ...]");
            return 2;
        }
        var server = await Start(args[0], args[1..]);
        Console.WriteLine($"listening on {args[0]}; a line typed here goes to every socket, /close closes them");
        for (string line; (line = Console.ReadLine()) != null;)
            await (line == "/close" ? server.CloseAll() : server.Broadcast(line));
        await server.app.StopAsync();
        return 0;
    }

    public static async Task<CompetitionServer> Start(string url, IEnumerable<string> games)
    {
        var server = new CompetitionServer();
        foreach (var game in games)
            server.passwords[game[..game.IndexOf('/')]] = game[(game.IndexOf('/') + 1)..];

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = server.app = builder.Build();
        app.UseWebSockets();
        app.MapPost("/join", server.Join);
        app.Map("/ws", server.Socket);
        app.MapGet("/time", () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        await app.StartAsync();
        return server;
    }

    IResult Join(JoinRequest request)
    {
        var (status, result) =
            !passwords.TryGetValue(request.game_name ?? "", out var password) ? (404, Results.NotFound()) :
            password != request.password ? (401, Results.Unauthorized()) :
            sockets.Values.Contains(request.username) ? (409, Results.Conflict()) :
            (200, Results.Ok(new { token = NewToken(request.username) }));
        Console.WriteLine($"join {request.game_name} as {request.username}: {status}");
        return result;
    }

    string NewToken(string team)
    {
        var token = Guid.NewGuid().ToString("N");
        teamsByToken[token] = team;
        return token;
    }

    async Task Socket(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest || !teamsByToken.TryRemove(context.Request.Query["token"].ToString(), out var team))
        {
            context.Response.StatusCode = 400;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        sockets[socket] = team;
        Console.WriteLine($"socket opened: {team}");
        try
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                Console.WriteLine($"received from {team}: {Encoding.UTF8.GetString(message.ToArray())}");
                message.SetLength(0);
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally
        {
            sockets.TryRemove(socket, out _);
            Console.WriteLine($"socket closed: {team}");
        }
    }

    public Task Broadcast(string text) =>
        Task.WhenAll(sockets.Keys.Select(s => s.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None)));

    public Task CloseAll() =>
        Task.WhenAll(sockets.Keys.Select(s => s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by the server", CancellationToken.None)));
}
