/*
 * Handles a round-phase message from the server. The raw data is deserialized into a RoundPhase,
 * and each phase subtype forwards its timestamps to both lobby sync and the timer UI. Lobby and
 * Finished carry no times, Intermission passes its start and end, and Running passes only its end
 * as the first value. Two static helpers guard expedition selection and level start so that they
 * act only for the master while in a lobby.
 */
using TimeAttackCore.Data;

namespace TimeAttackCore.ServerUpdates
{
    internal class RoundPhaseHandle : IHandler
    {
        public Result Handle(string data)
        {
            var phase = HandlerList.DeserializeInto<ReceiveMessage, RoundPhase>(data);

            // Data that does not deserialize into a round phase yields Continue; any phase yields
            // Exit, even one that matches no case below.
            if (phase == null) 
                return Result.Continue;

            switch (phase)
            {
                case Lobby:

                    LobbySync.LobbySync.SendTimer(null, null, eRoundPhase.Lobby);
                    UI.RenderTimerUI.SetUnixTarget(null, null, eRoundPhase.Lobby);

                    break;
                case Intermission intermission:

                    LobbySync.LobbySync.SendTimer(intermission.starts_at_ms, intermission.end_at_ms, eRoundPhase.Intermission);
                    UI.RenderTimerUI.SetUnixTarget(intermission.starts_at_ms, intermission.end_at_ms, eRoundPhase.Intermission);

                    break;
                case Running running:

                    LobbySync.LobbySync.SendTimer(running.ends_at_ms, null, eRoundPhase.Running);
                    UI.RenderTimerUI.SetUnixTarget(running.ends_at_ms, null, eRoundPhase.Running);

                    break;
                case Finished:

                    LobbySync.LobbySync.SendTimer(null, null, eRoundPhase.Finished);
                    UI.RenderTimerUI.SetUnixTarget(null, null, eRoundPhase.Finished);

                    break;  
            }

            return Result.Exit;
        }

        static void SetExpedition(ExpeditionData data)
        {
            if (SNetwork.SNet.IsInLobby == false || SNetwork.SNet.IsMaster == false)
                return;

            UI.StartExpedition.SetExpedition(data);
        }

        static void StartGame(ExpeditionData data)
        {
            if (SNetwork.SNet.IsInLobby == false || SNetwork.SNet.IsMaster == false)
                return;

            var activeExpedition = RundownManager.GetActiveExpeditionData();

            // The start goes ahead only when the rundown id, tier and index all match the selected
            // expedition; each mismatch is logged and aborts the start.
            if (Globals.Global.RundownIdToLoad != data.rundown_id)
            {
                Plugin.L.LogError($"Rejected StartGame because RundownID {Globals.Global.RundownIdToLoad} does not match expected: {data.rundown_id}");
                return;
            }

            if ((int)activeExpedition.tier != data.tier)
            {
                Plugin.L.LogError($"Rejected StartGame because tier {activeExpedition.tier} does not match expected: {(eRundownTier)data.tier}");
                return;
            }

            if (activeExpedition.expeditionIndex != data.index)
            {
                Plugin.L.LogError($"Rejected StartGame because index {activeExpedition.expeditionIndex} does not match expected: {data.index}");
                return;
            }

            // A seed of 0 leaves the expedition's current session seed in place.
            if (data.seed != 0)
                activeExpedition.sessionSeed = data.seed;

            UI.StartExpedition.DoStartExpedition();
        }
    }
}
