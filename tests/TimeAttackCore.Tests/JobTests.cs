// One short test per job of the plugin, through the plugin as Plugin.Load and Plugin.Initializer join it.
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CellMenu;
using Globals;
using HarmonyLib;
using Player;
using SNetwork;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.ServerUpdates;
using TimeAttackCore.UI;
using UnityEngine;
using Xunit;
using static TimeAttackCore.Tests.PluginHost;

namespace TimeAttackCore.Tests;

public class JobTests(PluginHost host) : PluginTest(host)
{
    /// <summary>
    /// Takes the last log line where the server echoes a message from Player whose first JSON key
    /// is the given name, cuts off the "received from Player: " prefix and parses the rest. The
    /// match is on the first key, not on a "type" field, so "team_name" picks the run-start report
    /// and "milliseconds" picks the run-end report. Last throws if no line matches, so callers wait
    /// for the line with RunUntil first.
    /// </summary>
    static JsonElement LastReceived(string log, string type) =>
        JsonDocument.Parse(log.Split('\n').Last(l => l.StartsWith("received from Player: {\"" + type))["received from Player: ".Length..]).RootElement;

    [Fact]
    public void PluginLoadBindsConfigAndPatchesTheGame()
    {
        // Since(0) reads everything from the start of the run, because the plugin is loaded once,
        // in the PluginHost constructor, before any test.
        Assert.Contains("[Info   : TimeAttackCore] Plugin loaded!", Log.Since(0));
        // Url is the loopback address the host wrote into the temporary config file, so equality
        // shows the file was bound.
        Assert.Equal(Url, TimeAttackConfig.ServerAddress.Value);
        // One postfix only, so a selection starts one join.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(RundownManager), nameof(RundownManager.MasterSelectActiveExpedition))).Postfixes);
        // Assert.Single fails on zero patches and on a duplicate, so both a missing patch and a
        // second registration are caught.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(RundownManager), nameof(RundownManager.SetActiveExpedition))).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnPlayerJoinedSessionHub))).Postfixes);
    }

    [Fact]
    public void FirstMenuSetupBuildsOverlayAndJoinControlsOnce()
    {
        // Disconnect, then Offline followed by NoLobby, runs the menu setup a second time; the
        // single-instance asserts below then show the second run added nothing.
        Disconnect();
        GameStateManager.ChangeState(eGameStateName.Offline);
        GameStateManager.ChangeState(eGameStateName.NoLobby);

        // xUnit's Subset takes the superset first, so every one of the three labels must be among
        // the spawned overlay items.
        Assert.Subset(UIPage.Instance.spawnedItems.Keys.ToHashSet(), new[] { "Timer", "LeaderboardRoundUI", "LeaderboardPointsUI" }.ToHashSet());
        // Exactly one RenderTimerUI must exist, and the start and reconnect components must share
        // its GameObject.
        var hostObject = Assert.Single(Object.FindObjectsOfType<RenderTimerUI>()).gameObject;
        Assert.NotNull(hostObject.GetComponent<StartExpedition>());
        Assert.NotNull(hostObject.GetComponent<Reconnect>());
        var share = GameObject.Find("MainMenuLayer").transform.FindChild("CM_PageLoadout_CellUI(Clone)").FindChild("MovingContent").FindChild("ShareServerId");
        var texts = share.gameObject.GetComponentsInChildren<TMPro.TextMeshPro>().Select(t => t.text).ToList();
        // Assert.Single with a value fails if the text appears twice, which a repeated setup would
        // cause.
        Assert.Single(texts, "<size=28>GTFO Time Attack:</size>");
        Assert.Single(texts, "Join with code");
        // The constructor's "lobby" phase leaves this text on the timer.
        Assert.Equal("IN LOBBY", Text("Timer"));
    }

    [Fact]
    public void JoinWithCodeConnectsWithTheClipboardLoginAndHidesTheControls()
    {
        Disconnect();
        int mark = Log.Mark;

        // Disconnect left the button visible and the client as master; the callback is invoked
        // with id 0.
        Button("Join with code").OnBtnPressCallback.Invoke(0);

        Assert.True(RunUntil(ApiClient.GetIsConnected));
        // The server logs the game name, the user name and status 200; with TeamName empty the
        // user name is "Player".
        Assert.Contains("join finals as Player: 200", Log.Since(mark));
        // Button returns null once the control is hidden.
        Assert.Null(Button("Join with code"));
    }

    [Fact]
    public async Task ServerMessageIsLoggedAndGoesToItsHandler()
    {
        Connect();
        int mark = Log.Mark;

        // The raw JSON goes to every open socket; the plugin logs it verbatim and hands it to the
        // RoundPhase handler.
        await Server.Broadcast(Phase("finished"));

        // The handler's text change only shows up as frames tick, so the check polls.
        Assert.True(RunUntil(() => Text("Timer") == "GAME IS OVER"));
        Assert.Contains($"received: {Phase("finished")}", Log.Since(mark));
    }

    [Fact]
    public void TimerCountsDownTheIntermissionThenTheRunningRound()
    {
        // Starts in 300 ms and ends 120 000 ms later; while counting down the timer reads minutes,
        // seconds and milliseconds, here 00:00:ddd.
        HandlerList.Handle(Intermission(300, 120_000));

        Assert.True(RunUntil(() => Regex.IsMatch(Text("Timer"), @"^Starting in: 00:00:\d{3}$")));
        // The third item of the time state is the round phase, which turns Running once the 300 ms
        // pass.
        Assert.True(RunUntil(() => RenderTimerUI.GetTimeState().Item3 == eRoundPhase.Running));
        Frames(1);
        // About 120 s remain, so the minute digit is 1 or 2, e.g. 01:59 or 02:00.
        Assert.Matches(@"^0[12]:\d\d$", Text("Timer"));
    }

    [Fact]
    public void LeaderboardShowsRoundTimesAndPoints()
    {
        // ROUND points are milliseconds shown as mm:ss: 83 456 gives 01:23 and 90 000 gives 01:30.
        // Names are padded to the longest name ("Player", 6) and then one space, so "Alpha" gets
        // two spaces. Positions 0 and 1 print as 01 and 02.
        HandlerList.Handle(Leaderboard("ROUND", ("Alpha", 83_456), ("Player", 90_000)));
        HandlerList.Handle(Leaderboard("POINTS", ("Player", 12)));

        Assert.Equal("ROUND LEADERBOARD:\n01 Alpha  01:23\n<color=green>02 Player 01:30\n</color>", Text("LeaderboardRoundUI"));
        // POINTS entries print the plain number; the local player's line is green because
        // ShowSelfLeaderboardGreen is true.
        Assert.Equal("ROUND LEADERBOARD:\n<color=green>01 Player 12\n</color>", Text("LeaderboardPointsUI"));
    }

    [Fact]
    public void MasterSyncsTimerAndLeaderboardToTheOtherLobbyPlayers()
    {
        GameStateManager.ChangeState(eGameStateName.Lobby);
        // Bob joins the lobby through the patched join, which makes him a sync target.
        SNet_SyncManager.OnPlayerJoinedSessionHub(new SNet_Player("Bob"));
        int mark = Log.Mark;

        HandlerList.Handle(Leaderboard("ROUND", ("Bob", 1_000)));
        // The null arguments carry no times; only the Finished phase is sent.
        LobbySync.LobbySync.SendTimer(null, null, eRoundPhase.Finished);

        Assert.Contains("LeaderboardRender sent to Bob", Log.Since(mark));
        Assert.Contains("TIMER sent to Bob", Log.Since(mark));
        // The master's own player is never a recipient.
        Assert.DoesNotContain("sent to Player", Log.Since(mark));
        // Delivered in this process, so the receiving handler draws on the same overlay.
        Assert.Equal("GAME IS OVER", Text("Timer"));
    }

    [Fact]
    public void MasterSwitchesToTheServersLevelAndDropsWhenTheRoundStarts()
    {
        GameStateManager.ChangeState(eGameStateName.Lobby);

        // Tier 3 becomes TierC, as the check below shows, and index and seed are copied through;
        // rundown 31 is set for loading.
        HandlerList.Handle(Intermission(300, 60_000, """{"rundown_id":31,"tier":3,"index":2,"seed":4242}"""));

        Assert.True(RunUntil(() => RundownManager.GetActiveExpeditionData() is { tier: eRundownTier.TierC, expeditionIndex: 2, sessionSeed: 4242 }));
        Assert.Equal(31u, Global.RundownIdToLoad);
        // While the intermission counts down, the master stays in the lobby.
        Assert.Equal(eGameStateName.Lobby, GameStateManager.CurrentStateName);
        // When the 300 ms pass, DropAutomatically (true from the test constructor) takes the lobby
        // into the level.
        Assert.True(RunUntil(() => GameStateManager.CurrentStateName == eGameStateName.InLevel));
    }

    [Fact]
    public void RunStartAndWinAreReportedWithTheTeamAndEveryPlayersGear()
    {
        Connect();
        var gearhead = new SNet_Player("Gearhead");
        // Gear is equipped before the join so the player's backpack is filled when the run report
        // is built.
        foreach (var (slot, id) in new[] { (InventorySlot.GearClass, 11u), (InventorySlot.GearStandard, 22u), (InventorySlot.GearSpecial, 33u), (InventorySlot.GearMelee, 44u) })
            PlayerBackpackManager.GetBackpack(gearhead).Equip(slot, id);
        SNet_SyncManager.OnPlayerJoinedSessionHub(gearhead);
        int mark = Log.Mark;

        // This state sequence produces the run-start report and then, on success, the run-end
        // report.
        GameStateManager.ChangeState(eGameStateName.ReadyToStartLevel);
        GameStateManager.ChangeState(eGameStateName.InLevel);
        GameStateManager.ChangeState(eGameStateName.ExpeditionSuccess);

        // The run-end report carries the "milliseconds" key; on failure the log since the mark
        // becomes the message.
        Assert.True(RunUntil(() => Log.Since(mark).Contains("received from Player: {\"milliseconds\"")), Log.Since(mark));
        var started = LastReceived(Log.Since(mark), "team_name");
        Assert.Equal("Player", started.GetProperty("team_name").GetString());
        var gear = started.GetProperty("player_datas").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "Gearhead");
        // Loadout order follows the slots: class, standard, special, melee.
        Assert.Equal([11u, 22u, 33u, 44u], gear.GetProperty("loadout").EnumerateArray().Select(e => e.GetUInt32()));
        Assert.Equal("Win", LastReceived(Log.Since(mark), "milliseconds").GetProperty("result").GetString());
    }

    [Fact]
    public async Task MasterRejoinsAfterTheServerDropsTheSocket()
    {
        Connect();
        int mark = Log.Mark;

        // Closing every socket from the server side makes the plugin see a drop it did not cause.
        await Server.CloseAll();

        // Both the first attempt's log line and a live connection are needed; the rejoin uses the
        // clipboard login.
        Assert.True(RunUntil(() => Log.Since(mark).Contains("Attempted reconnect: 1") && ApiClient.GetIsConnected()));
        Assert.Contains("socket opened: Player", Log.Since(mark));
    }

    [Fact]
    public void ConnectionFollowsTheHostRoleOnExpeditionSelect()
    {
        Disconnect();
        int mark = Log.Mark;
        // As master, selecting an expedition runs the patched postfix, which joins.
        CM_Utils.SelectExpedition(eRundownTier.TierA, 0);
        Assert.True(RunUntil(ApiClient.GetIsConnected));
        Assert.Contains("join finals as Player: 200", Log.Since(mark));

        SNet.IsMaster = false;
        CM_Utils.SelectExpedition(eRundownTier.TierA, 1);
        // A non-master selecting an expedition closes the open socket.
        Assert.True(RunUntil(() => !ApiClient.GetIsConnected() && Log.Since(mark).Contains("socket closed: Player")));

        Disconnect();
        SNet.IsMaster = false;
        // From a disconnected state, a non-master's selection neither connects nor keeps the join
        // control visible.
        CM_Utils.SelectExpedition(eRundownTier.TierA, 2);
        Assert.Null(Button("Join with code"));
    }
}
