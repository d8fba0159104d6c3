// Loads the plugin once per test run through the mod-loader stand-in, beside an in-process competition
// server stand-in, and drives it the way the example host does.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using CellMenu;
using SNetwork;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.ServerUpdates;
using TimeAttackCore.UI;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeAttackCore.Tests;

/// <summary>Everything written to the console: plugin log, game, lobby events and the server's lines.</summary>
public sealed class ConsoleLog : TextWriter
{
    /// <summary>
    /// Guarded by a lock because the server and socket callbacks write from other threads while
    /// tests read.
    /// </summary>
    readonly StringBuilder text = new();

    public override Encoding Encoding => Encoding.UTF8;
    /// <summary>
    /// Tests take a mark before acting and read Since(mark) to see only the output that follows.
    /// </summary>
    public int Mark { get { lock (text) return text.Length; } }

    public override void Write(char value) { lock (text) text.Append(value); }
    public override void Write(string value) { lock (text) text.Append(value); }
    /// <summary>
    /// Lines end in '\n' only, which LastReceived relies on when it splits.
    /// </summary>
    public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }

    /// <summary>
    /// Returns the text from mark to the current end; the buffer only grows, so an earlier mark
    /// stays valid.
    /// </summary>
    public string Since(int mark) { lock (text) return text.ToString(mark, text.Length - mark); }
}

public sealed class PluginHost
{
    public static readonly ConsoleLog Log = new();
    public static string Url { get; private set; }
    public static CompetitionServer Server { get; private set; }

    /// <summary>
    /// xUnit builds this once for the "Plugin" collection, so every test shares one plugin, one
    /// server and one log.
    /// </summary>
    public PluginHost()
    {
        Console.SetOut(Log);
        // Port 0 lets the OS choose a free port; the listener is stopped so the server can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Blocks on the start because constructors cannot await; one game login is accepted.
        Server = CompetitionServer.Start(Url, ["finals/secret"]).GetAwaiter().GetResult();

        // A GUID-named temp file keeps each run's config apart.
        var config = Path.Combine(Path.GetTempPath(), $"TimeAttackCore-{Guid.NewGuid():N}.cfg");
        File.WriteAllText(config, $"[General]\nTeamName =\n\n[Technical]\nServerAddress = {Url}\nDropAutomatically = true\nShowSelfLeaderboardGreen = true\n");
        // Loading and the first three states run under the frame context, so work the plugin posts
        // lands in the frame loop.
        OnMainThread(() =>
        {
            PluginLoader.Load(typeof(Plugin).Assembly.Location, config);
            foreach (var state in new[] { eGameStateName.Startup, eGameStateName.Offline, eGameStateName.NoLobby })
                GameStateManager.ChangeState(state);
        });
        // One tick runs the work posted during load.
        Frames(1);
    }

    /// <summary>Runs with the engine's main-thread context, then gives the test runner its own back.</summary>
    static T OnMainThread<T>(Func<T> action)
    {
        // The finally gives the runner its context back even when the action throws.
        var runner = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(FrameLoop.Context);
        try { return action(); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    static void OnMainThread(Action action) => OnMainThread(() => { action(); return 0; });

    /// <summary>
    /// Polls done, and while it is false ticks one frame and sleeps 2 ms; after timeoutMs it
    /// returns false rather than throwing, so callers wrap it in Assert.True.
    /// </summary>
    public static bool RunUntil(Func<bool> done, int timeoutMs = 5000) => OnMainThread(() =>
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            FrameLoop.Tick();
            Thread.Sleep(2);
        }
        return true;
    });

    /// <summary>
    /// count-- &lt;= 0 is false for the first count checks, so exactly count ticks run: Frames(2)
    /// checks 2, 1 and then 0, ticking twice.
    /// </summary>
    public static void Frames(int count) => RunUntil(() => count-- <= 0);

    /// <summary>
    /// Throws KeyNotFoundException for a label that was never spawned.
    /// </summary>
    public static string Text(string label) => UIPage.Instance.spawnedItems[label].GetComponent<TextMeshProUGUI>().text;

    /// <summary>The visible menu button with this text, or null.</summary>
    public static CM_Item Button(string text) => UnityEngine.Object.FindObjectsOfType<CM_Item>().FirstOrDefault(b => b.m_texts.Any(t => t.text == text));

    public static void Connect()
    {
        // Returns early so a second join is never started over a live connection.
        if (ApiClient.GetIsConnected())
            return;
        // The join task is discarded; completion is seen by polling the connected flag.
        _ = Plugin.Api.JoinAsync(TimeAttackConfig.GetLogin(), HandlerList.Handle);
        Assert.True(RunUntil(ApiClient.GetIsConnected));
    }

    /// <summary>Not connected, join controls shown, and no reconnect pending, as after a connect.</summary>
    public static void Disconnect()
    {
        // Not master during the close, so the drop does not start the master's rejoin.
        SNet.IsMaster = false;
        if (ApiClient.GetIsConnected())
        {
            _ = ApiClient.ApiInstance.CloseAsync();
            Assert.True(RunUntil(() => !ApiClient.GetIsConnected() && Button("Join with code") != null));
        }
        // Writes int.MaxValue to the private static attempt counter, past the three-attempt cap,
        // so no rejoin is pending.
        typeof(Reconnect).GetField("reconnectAttempts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, int.MaxValue);
        JoinGame.SetVisible(true);
        SNet.IsMaster = true;
    }

    /// <summary>
    /// In $$$ raw strings only triple braces interpolate, so single braces stay literal JSON.
    /// </summary>
    public static string Phase(string phase) => $$$"""{"type":"RoundPhase","data":{"phase":"{{{phase}}}"}}""";

    /// <summary>
    /// level defaults to the JSON literal null, meaning no level is sent.
    /// </summary>
    public static string Intermission(long startsIn, long endIn, string level = "null") =>
        $$$"""{"type":"RoundPhase","data":{"phase":"intermission","starts_in_ms":{{{startsIn}}},"end_in_ms":{{{endIn}}},"level":{{{level}}}}}""";

    /// <summary>
    /// Positions come from the array index, starting at 0; points go in as given.
    /// </summary>
    public static string Leaderboard(string tag, params (string name, int points)[] entries) =>
        $$$"""{"type":"Leaderboard","data":{"tag":"{{{tag}}}","entries":[{{{string.Join(",", entries.Select((e, i) => $$"""{"name":"{{e.name}}","position":{{i}},"points":{{e.points}}}"""))}}}]}}""";
}

[CollectionDefinition("Plugin")]
public class PluginCollection : ICollectionFixture<PluginHost> { }

/// <summary>Puts the shared game back into a plain state before each test.</summary>
[Collection("Plugin")]
public abstract class PluginTest
{
    /// <summary>
    /// Runs before each test and resets master role, clipboard login, config and game state left by
    /// earlier tests.
    /// </summary>
    protected PluginTest(PluginHost host)
    {
        SNet.IsMaster = true;
        // The clipboard login is split at its first slash into game name and password.
        GUIUtility.systemCopyBuffer = "finals/secret";
        TimeAttackConfig.TeamName.Value = TimeAttackConfig.GameName.Value = TimeAttackConfig.GamePassword.Value = "";
        TimeAttackConfig.ShowMilliseconds.Value = false;
        TimeAttackConfig.DropAutomatically.Value = TimeAttackConfig.ShowSelfLeaderboardGreen.Value = true;
        // State changes only when it differs, so a test left in NoLobby is not changed again.
        if (GameStateManager.CurrentStateName != eGameStateName.NoLobby)
            GameStateManager.ChangeState(eGameStateName.NoLobby);
        // A lobby phase clears any timer or countdown an earlier test started.
        HandlerList.Handle(PluginHost.Phase("lobby"));
        PluginHost.Frames(1);
    }
}
