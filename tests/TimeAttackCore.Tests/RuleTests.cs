// The rules the jobs rest on: joins, message envelopes, lobby data, timer and leaderboard text, level
// select, run reporting, lobby sync and reconnects.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Globals;
using SNetwork;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.Patches;
using TimeAttackCore.ServerUpdates;
using TimeAttackCore.UI;
using UnityEngine;
using Xunit;
using static TimeAttackCore.Tests.PluginHost;

namespace TimeAttackCore.Tests;

public class RuleTests(PluginHost host) : PluginTest(host)
{
    /// <summary>
    /// The end value is pasted into the JSON unquoted, so "null" becomes a JSON null.
    /// </summary>
    static string Running(string endInMs) =>
        $$$"""{"type":"RoundPhase","data":{"phase":"running","round":1,"started_at_ms":0,"end_in_ms":{{{endInMs}}},"level":null}}""";

    [Theory]
    [InlineData("nosuch", "secret", "Game not found")]
    [InlineData("finals", "wrong", "Wrong password")]
    [InlineData("finals", "secret", "Account of the same name is connected already")]
    public async Task JoinErrorsEndInTheirMessageAndNoNewConnection(string game, string password, string message)
    {
        // Connects first so a live connection exists, which the third row collides with and which
        // must survive each failed join.
        Connect();
        var connection = ApiClient.ApiInstance;

        var error = await Assert.ThrowsAsync<Exception>(() =>
            Plugin.Api.JoinAsync(new LoginInformation { username = "Player", gameName = game, password = password }, HandlerList.Handle));

        Assert.Equal(message, error.Message);
        // A failed join leaves the existing connection in place.
        Assert.Same(connection, ApiClient.ApiInstance);
    }

    [Fact]
    public void LoginSplitsTheClipboardAtTheFirstSlashUnlessBothSettingsAreSet()
    {
        GUIUtility.systemCopyBuffer = "finals/abc/1";
        TimeAttackConfig.GameName.Value = "configured";
        var login = TimeAttackConfig.GetLogin();
        // A configured game name is ignored while the password is empty; "finals/abc/1" splits at
        // the first slash only, giving password "abc/1".
        Assert.Equal(("Player", "finals", "abc/1"), (login.username, login.gameName, login.password));

        GUIUtility.systemCopyBuffer = "finals";
        login = TimeAttackConfig.GetLogin();
        // Without a slash the whole clipboard is the game name and the password is empty.
        Assert.Equal(("finals", ""), (login.gameName, login.password));

        TimeAttackConfig.GamePassword.Value = "pass";
        TimeAttackConfig.TeamName.Value = "Team";
        login = TimeAttackConfig.GetLogin();
        // With both settings set the clipboard is ignored, and TeamName replaces the default user
        // name.
        Assert.Equal(("Team", "configured", "pass"), (login.username, login.gameName, login.password));
    }

    [Theory]
    [InlineData("""{"type":"RoundPhase","data":{"phase":"lobby"}}""", typeof(Lobby))]
    [InlineData("""{"type":"RoundPhase","data":{"phase":"intermission","starts_in_ms":1}}""", typeof(Data.Intermission))]
    [InlineData("""{"type":"RoundPhase","data":{"phase":"running","started_at_ms":1}}""", typeof(Data.Running))]
    [InlineData("""{"type":"RoundPhase","data":{"phase":"finished"}}""", typeof(Finished))]
    [InlineData("""{"type":"Leaderboard","data":{"tag":"ROUND","entries":[]}}""", typeof(LeaderboardRender))]
    public void EnvelopesAreToldApartByTypeAndPhase(string json, Type expected)
    {
        // The "type" field picks the message kind, and for RoundPhase the "phase" field picks the
        // class.
        Assert.IsType(expected, HandlerList.Deserialize<ReceiveMessage>(json));
    }

    [Theory]
    [InlineData("""{"type":"Chat","data":{}}""")]
    [InlineData("""{"type":"RoundPhase","data":{"phase":"paused"}}""")]
    [InlineData("""{"data":{"phase":"lobby"}}""")]
    [InlineData("""{"type":"RoundPhase"}""")]
    [InlineData("""{"type":"RoundPhase","data":{}}""")]
    public void EnvelopesWithUnknownOrMissingPartsAreRefused(string json)
    {
        // Each row lacks or misnames one part: type, phase, type field, data, phase field.
        Assert.Throws<JsonException>(() => HandlerList.Deserialize<ReceiveMessage>(json));
    }

    [Fact]
    public void LeaderboardRenderRoundTripsAndRefusesTruncatedOrForgedData()
    {
        // Edge values: a non-ASCII name, the largest position, the smallest points and a set local
        // flag.
        var render = new LeaderboardRender
        {
            tag = "POINTS",
            entries = [new() { name = "Équipe", position = ulong.MaxValue, points = int.MinValue, isLocal = true }, new() { name = "Bo", position = 1, points = 7 }]
        };
        var bytes = render.Serialize();

        var back = LeaderboardRender.Deserialize(bytes);

        Assert.Equal("POINTS", back.tag);
        Assert.Equal(render.entries.Select(e => (e.name, e.position, e.points, e.isLocal)), back.entries.Select(e => (e.name, e.position, e.points, e.isLocal)));
        // One byte short makes reading run past the end.
        Assert.Throws<ArgumentOutOfRangeException>(() => LeaderboardRender.Deserialize(bytes[..^1]));
        // Replaces the leading 32-bit value with 5, which no longer agrees with the bytes that
        // follow.
        BitConverter.GetBytes(5).CopyTo(bytes, 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => LeaderboardRender.Deserialize(bytes));
    }

    [Fact]
    public void TimerShowsHoursOnlyPastAnHour()
    {
        // 3 700 000 ms is 1 h 1 min 40 s, so the hour field appears: 01:01:ss.
        HandlerList.Handle(Running("3700000"));
        Frames(2);
        Assert.Matches(@"^01:01:\d\d$", Text("Timer"));
    }

    [Fact]
    public void RunningWithoutAnEndKeepsRunStarted()
    {
        // With no end time there is nothing to count down, so the timer keeps the start text.
        HandlerList.Handle(Running("null"));
        Frames(2);
        Assert.Equal("RUN STARTED", Text("Timer"));
    }

    [Fact]
    public void TimerPassesThroughRunningToGameOverWhenBothTargetsPass()
    {
        // Start at 50 ms and end at 100 ms; both pass within a few frames.
        HandlerList.Handle(Intermission(50, 100));
        Assert.True(RunUntil(() => Text("Timer") == "GAME IS OVER"));
    }

    [Fact]
    public void LeaderboardLinesArePaddedWithSecretMillisecondsAndNoGreen()
    {
        TimeAttackConfig.ShowMilliseconds.Value = true;
        TimeAttackConfig.ShowSelfLeaderboardGreen.Value = false;

        HandlerList.Handle(Leaderboard("ROUND", ("Player", 83_456), ("Zed", int.MinValue)));

        // With milliseconds on, 83 456 shows as 01:23:456; int.MinValue shows SECRET; "Zed" is
        // padded to the six letters of "Player", and the local line has no color tags.
        Assert.Equal("ROUND LEADERBOARD:\n01 Player 01:23:456\n02 Zed    SECRET\n", Text("LeaderboardRoundUI"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MatchingLevelOrZeroSeedSwitchesNothing(bool zeroSeed)
    {
        // Sets TierB, index 1 and seed 777, which the row below either repeats or gives with seed
        // 0.
        RundownManager.Current.SetActiveExpedition(new pActiveExpedition { tier = eRundownTier.TierB, expeditionIndex = 1, sessionSeed = 777 });
        var data = RundownManager.GetActiveExpeditionData();
        int mark = Log.Mark;

        // Tier 2 matches TierB; the rundown id is the one already set.
        HandlerList.Handle(Intermission(60_000, 120_000, $$"""{"rundown_id":{{Global.RundownIdToLoad}},"tier":2,"index":1,"seed":{{(zeroSeed ? 0 : data.sessionSeed)}}}"""));
        Frames(2);

        Assert.DoesNotContain("active expedition", Log.Since(mark));
    }

    [Fact]
    public void NonMasterSwitchesNothing()
    {
        // As a non-master, the level in the message is ignored.
        SNet.IsMaster = false;
        int mark = Log.Mark;

        HandlerList.Handle(Intermission(60_000, 120_000, """{"rundown_id":99,"tier":5,"index":3,"seed":1}"""));
        Frames(2);

        Assert.DoesNotContain("active expedition", Log.Since(mark));
    }

    [Theory]
    [InlineData(eGameStateName.NoLobby, true)]
    [InlineData(eGameStateName.Lobby, false)]
    public void LevelStartsOnlyFromLobbyWithDropAutomatically(eGameStateName state, bool drop)
    {
        TimeAttackConfig.DropAutomatically.Value = drop;
        GameStateManager.ChangeState(state);
        HandlerList.Handle(Intermission(300, 60_000, """{"rundown_id":31,"tier":1,"index":0,"seed":4242}"""));
        Frames(2);
        // Changes the level after the intermission so the running request has something to put
        // back.
        RundownManager.Current.SetActiveExpedition(new pActiveExpedition { tier = eRundownTier.TierE, expeditionIndex = 4 });
        int mark = Log.Mark;

        Assert.True(RunUntil(() => RenderTimerUI.GetTimeState().Item3 == eRoundPhase.Running));
        Frames(2);

        // The running request holds in the lobby alone: there it puts the level back, and drops
        // only with DropAutomatically.
        Assert.Equal(state == eGameStateName.Lobby, Log.Since(mark).Contains("active expedition"));
        Assert.Equal(state, GameStateManager.CurrentStateName);
    }

    [Theory]
    [InlineData(eGameStateName.ExpeditionFail, "Wiped")]
    [InlineData(eGameStateName.ExpeditionAbort, "Retired")]
    public void RunEndIsReportedAsWipedOrRetired(eGameStateName end, string result)
    {
        Connect();
        int mark = Log.Mark;

        GameStateManager.ChangeState(eGameStateName.ReadyToStartLevel);
        GameStateManager.ChangeState(eGameStateName.InLevel);
        // ExpeditionFail reports Wiped and ExpeditionAbort reports Retired.
        GameStateManager.ChangeState(end);

        Assert.True(RunUntil(() => Log.Since(mark).Contains("received from Player: {\"milliseconds\"")));
        Assert.Contains($"\"result\":\"{result}\"", Log.Since(mark));
    }

    [Fact]
    public void NewcomerBeforeAnyLeaderboardGetsTheTimerOnly()
    {
        // Clears the stored leaderboard, so a newcomer has only the timer to be sent.
        SNet_SyncManager_Patches.SetLeaderboard(null);
        GameStateManager.ChangeState(eGameStateName.Lobby);
        int mark = Log.Mark;

        SNet_SyncManager.OnPlayerJoinedSessionHub(new SNet_Player("Newcomer"));

        Assert.Contains("TIMER sent to Newcomer", Log.Since(mark));
        Assert.DoesNotContain("LeaderboardRender sent", Log.Since(mark));
    }

    [Fact]
    public async Task MasterRetriesAtMostThreeTimesPerDrop()
    {
        Connect();
        // With both settings set, every rejoin uses the wrong password and fails.
        TimeAttackConfig.GameName.Value = "finals";
        TimeAttackConfig.GamePassword.Value = "wrong";
        int mark = Log.Mark;

        await Server.CloseAll();

        // Three failing attempts need longer than the 5 s default, hence 15 s.
        Assert.True(RunUntil(() => Log.Since(mark).Contains("Attempted reconnect: 3"), 15_000));
        // 400 further frames leave room for a fourth attempt if the cap did not hold.
        Frames(400);
        Assert.DoesNotContain("Attempted reconnect: 4", Log.Since(mark));
        Assert.False(ApiClient.GetIsConnected());
        // Resets the attempt counter and restores the join controls for later tests.
        Disconnect();
    }

    [Fact]
    public async Task ClockOffsetIsMeasuredAgainstTheServersTime()
    {
        // The server runs in the same process on loopback, so the measured offset stays within one
        // second either way.
        Assert.InRange(await ApiClient.SyncAsync(2), -1000, 1000);
    }
}
