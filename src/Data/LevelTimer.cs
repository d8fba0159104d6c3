/*
 * Times each run and reports its start and end to the competition server, driven by game-state
 * changes. Moving from lobby to gameplay creates the shared Instance, starting a Stopwatch.
 * It also sends a RunStarted with the team name and every lobby player's four gear slots.
 * Leaving gameplay for any other state reads the elapsed milliseconds, clears Instance and sends a
 * RunCompleted with the outcome.
 */
using System;
using System.Diagnostics;
using GameData;
using Player;
using SNetwork;
using TimeAttackCore.API;

namespace TimeAttackCore.Data;

internal class LevelTimer
{
    public static LevelTimer? Instance;
    Stopwatch stopwatch;

    public LevelTimer()
    {
        stopwatch = Stopwatch.StartNew();
    }

    public uint GetDuration()
    {
        // The cast drops fractional milliseconds; a uint holds durations up to about 49.7 days.
        return (uint)stopwatch.Elapsed.TotalMilliseconds;
    }

    public static void OnGameStateChanged(eGameStateName oldState, eGameStateName newState)
    {
        if (oldState == eGameStateName.ReadyToStartLevel && newState == eGameStateName.InLevel)
        {
            Instance = new LevelTimer();
            ApiClient.ApiInstance.SendAsync(BuildRunStarted());
        }
        if (oldState == eGameStateName.InLevel && newState != eGameStateName.InLevel)
        {
            // Without a recorded start there is no duration to report, so the transition is
            // ignored.
            if (Instance == null)
                return;
            var duration = Instance.GetDuration();
            // Cleared before sending, so a second transition out of gameplay cannot report the
            // same run twice.
            Instance = null;

            // ExpeditionSuccess maps to Win, ExpeditionFail to Wiped, and any other target state to
            // Retired.
            var levelEnd = newState == eGameStateName.ExpeditionSuccess ? LevelEndResult.Win : newState == eGameStateName.ExpeditionFail ? LevelEndResult.Wiped : LevelEndResult.Retired;

            RunCompleted payload = new()
            {
                milliseconds = duration,
                result = levelEnd
            };
            ApiClient.ApiInstance.SendAsync(payload);
        }
    }

    private static RunStarted BuildRunStarted()
    {
        RunStarted payload = new()
        {
            team_name = TimeAttackConfig.GetTeamName(),
            player_datas = []
        };
        foreach (SNet_Player p in SNet.Lobby.Players)
        {
            // Null slots in the lobby player list are skipped rather than reported.
            if (p == null) continue;
            PlayerBackpack bp = PlayerBackpackManager.GetBackpack(p);

            // Slot order is 0 GearClass, 1 GearStandard, 2 GearSpecial, 3 GearMelee; an empty slot
            // stays 0.
            uint[] loadout = new uint[4];

            if (bp.TryGetBackpackItem(InventorySlot.GearClass, out var tool))
                loadout[0] = tool.Instance.ItemDataBlock.persistentID;

            if (bp.TryGetBackpackItem(InventorySlot.GearStandard, out var primary))
                loadout[1] = primary.Instance.ItemDataBlock.persistentID;

            if (bp.TryGetBackpackItem(InventorySlot.GearSpecial, out var secondary))
                loadout[2] = secondary.Instance.ItemDataBlock.persistentID;

            if (bp.TryGetBackpackItem(InventorySlot.GearMelee, out var melee))
                loadout[3] = melee.Instance.ItemDataBlock.persistentID;

            payload.player_datas.Add(new PlayerData()
            {
                name = p.name,
                loadout = loadout
            });
        }

        return payload;
    }
}
