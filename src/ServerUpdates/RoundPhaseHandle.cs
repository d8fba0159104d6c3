/*
 * Applies round-phase messages. Each known phase goes to lobby sync and to the local timer. The
 * level from intermission and running phases is kept in lastData for the expedition switch.
 */
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.UI;

namespace TimeAttackCore.ServerUpdates
{
    internal class RoundPhaseHandle : IHandler
    {
        /// <summary>
        /// Read by StartExpedition's phase listeners.
        /// </summary>
        public static ExpeditionData? lastData = null;

        public Result Handle(string data)
        {
            var roundPhase = HandlerList.DeserializeInto<ReceiveMessage, RoundPhase>(data);
            if (roundPhase == null) return Result.Continue;

            switch(roundPhase)
            {
                case Lobby lobby:
                    LobbySync.LobbySync.SendTimer(null, null, eRoundPhase.Lobby);
                    RenderTimerUI.SetUnixTarget(null, null, eRoundPhase.Lobby);
                    break;

                case Intermission intermission:
                    // Stored before SetUnixTarget fires OnPhaseChange, so listeners queue the new
                    // level rather than the previous one.
                    lastData = intermission.level;

                    LobbySync.LobbySync.SendTimer(intermission.starts_in_ms, intermission.end_in_ms, eRoundPhase.Intermission);
                    RenderTimerUI.SetUnixTarget(intermission.starts_in_ms, intermission.end_in_ms, eRoundPhase.Intermission);
                    break;

                case Running running:
                    lastData = running.level;

                    LobbySync.LobbySync.SendTimer(running.end_in_ms, null, eRoundPhase.Running);
                    RenderTimerUI.SetUnixTarget(running.end_in_ms, null, eRoundPhase.Running);
                    break;

                case Finished _:
                    LobbySync.LobbySync.SendTimer(null, null, eRoundPhase.Finished);
                    RenderTimerUI.SetUnixTarget(null, null, eRoundPhase.Finished);
                    break;
            }

            // Any message that deserialized as a phase ends dispatch, even a subtype with no case
            // here.
            return Result.Exit;
        }
    }
}
