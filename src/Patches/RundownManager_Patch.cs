/*
 * Harmony patch on RundownManager that applies a forced session seed: before SetActiveExpedition
 * runs, the host's package takes forceSeed when it is set and nonzero. FollowHostRole is no patch;
 * SNet_LobbyManager_Patch ties the connection to the host role after an expedition is selected.
 */
using HarmonyLib;
using SNetwork;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.ServerUpdates;
using UnityEngine;
using Globals;

namespace TimeAttackCore.Patches
{
    [HarmonyPatch]
    internal class RundownManager_Patch
    {
        /// <summary>
        /// Set by StartExpedition.ChangeExpedition; null or 0 leaves the game's own seed in place.
        /// </summary>
        public static int? forceSeed;

        public static void FollowHostRole()
        {
            if (!SNet.IsMaster && ApiClient.GetIsConnected())
            {
                ApiClient.ApiInstance.CloseAsync();
            }

            if (SNet.IsMaster && !ApiClient.GetIsConnected())
            {
                Plugin.Api.JoinAsync(TimeAttackConfig.GetLogin(), HandlerList.Handle);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RundownManager), "SetActiveExpedition")]

        public static void SetActiveExp(ref pActiveExpedition expPackage)
        {
            if (forceSeed != null && forceSeed != 0 && SNet.IsMaster)
            {
                expPackage.sessionSeed = forceSeed.Value;
            }
        }
    }
}
