/*
 * Carries round-timer and leaderboard state from the lobby master to the other players over
 * GTFO-API network events. Initialize registers one receive handler per event and ignores repeat
 * calls. The send methods do nothing unless the local player is in a lobby and is its master, and
 * they address every lobby player except the local one. Leaderboards travel as a free-sized byte
 * event in LeaderboardRender's own binary layout, while the timer travels as a fixed struct event.
 */
using System.Collections.Generic;
using System.Linq;
using GTFO.API;
using SNetwork;
using TimeAttackCore.Data;
using TimeAttackCore.ServerUpdates;
using TimeAttackCore.UI;
using UnityEngine;

namespace TimeAttackCore.LobbySync;

internal class LobbySync
{
    static bool initialized = false;

    static LeaderboardHandle leaderboardHandler;

    public static void Initialize()
    {
        if (initialized)
            return;
        initialized = true;

        leaderboardHandler = new();

        // The event name is the class name, which SendLeaderboardRender uses as well, so both ends
        // agree on it; the sender id is ignored.
        NetworkAPI.RegisterFreeSizedEvent(nameof(LeaderboardRender), (ulong id, byte[] leaderboard) => leaderboardHandler.RenderLeaderboard(LeaderboardRender.Deserialize(leaderboard)));

        // Received times go straight to RenderTimerUI.SetUnixTarget, which also handles null start
        // or end values.
        NetworkAPI.RegisterEvent<TimerStruct>("TIMER", (ulong id, TimerStruct data) => RenderTimerUI.SetUnixTarget(data.starts_in_ms, data.ends_in_ms, data.roundPhase));
    }

    /// <summary>
    /// Yields lazily and skips the local player, so the master never sends events to itself.
    /// </summary>
    public static IEnumerable<SNet_Player> GetPlayers()
    {
        foreach (SNet_Player item in SNet.Lobby.Players)
        {
            if (item != SNet.LocalPlayer)
                yield return item;
        }
    }

    public static void SendLeaderboardRender(LeaderboardRender render)
    {
        if (SNet.IsInLobby && SNet.IsMaster)
        {
            byte[] data = render.Serialize();
            NetworkAPI.InvokeFreeSizedEvent(
                eventName: nameof(LeaderboardRender),
                data: data,
                players: GetPlayers(),
                channelType: SNet_ChannelType.SessionOrderCritical);
        }
    }

    public static void SendTimer(long? starts_in_ms, long? ends_in_ms, eRoundPhase roundPhase)
    {
        if (SNetwork.SNet.IsInLobby && SNetwork.SNet.IsMaster)
        {
            NetworkAPI.InvokeEvent<TimerStruct>("TIMER", new TimerStruct()
            {
                starts_in_ms = starts_in_ms,
                roundPhase = roundPhase,
                ends_in_ms = ends_in_ms
            }, GetPlayers().ToList(), SNet_ChannelType.SessionOrderCritical);
        }
    }

    /// <summary>
    /// Fields mirror the SendTimer arguments; the same struct type must be used for registering and
    /// invoking under the "TIMER" name.
    /// </summary>
    protected struct TimerStruct
    {
        public long? starts_in_ms;
        public long? ends_in_ms;
        public eRoundPhase roundPhase;
    }
}
