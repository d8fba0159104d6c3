/*
 * Harmony postfix that re-sends the current round timer, and the leaderboard once there is one, to
 * the lobby whenever a player joins the session hub, so the newcomer gets the shared state.
 */
using HarmonyLib;
using SNetwork;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.UI;

namespace TimeAttackCore.Patches;

[HarmonyPatch(typeof(SNet_SyncManager))]
internal class SNet_SyncManager_Patches
{
    /// <summary>
    /// Last leaderboard handed in through SetLeaderboard; it is what a joining player receives.
    /// </summary>
    static LeaderboardRender render;
    public static void SetLeaderboard(LeaderboardRender render)
    {
        SNet_SyncManager_Patches.render = render;
    }


    [HarmonyPatch(nameof(SNet_SyncManager.OnPlayerJoinedSessionHub))]
    [HarmonyPostfix]
    static void Post_AddPlayer(SNet_Player player)
    {
        var (startTime, endTime, roundPhase) = RenderTimerUI.GetTimeState();
        LobbySync.LobbySync.SendTimer(startTime, endTime, roundPhase);
        if (render != null)
            LobbySync.LobbySync.SendLeaderboardRender(render);
    }
}
