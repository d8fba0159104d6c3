/*
 * Runs after the master selects an expedition: a connected non-master closes its API connection,
 * an unconnected master joins with the configured login and sends server updates to the handler
 * list, and non-masters hide the join controls.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.UI;

namespace TimeAttackCore.Patches
{
    [HarmonyPatch(typeof(RundownManager), nameof(RundownManager.MasterSelectActiveExpedition))]
    internal class SNet_LobbyManager_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            if (SNetwork.SNet.IsMaster == false && ApiClient.GetIsConnected())
                ApiClient.ApiInstance.CloseAsync();

            if (SNetwork.SNet.IsMaster && ApiClient.GetIsConnected() == false)
                Plugin.Api.JoinAsync(TimeAttackConfig.GetLogin(), ServerUpdates.HandlerList.Handle);

            if (SNetwork.SNet.IsMaster == false)
                JoinGame.SetVisible(false);
        }
    }
}
