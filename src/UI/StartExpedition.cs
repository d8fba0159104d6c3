/*
 * Applies the server's chosen expedition and, when drops are automatic, starts the level.
 * Phase-change listeners queue requests, each naming its allowed game states, whether the host
 * role is needed, whether to start, and the level from RoundPhaseHandle.lastData. Once per frame,
 * Update tries the queued requests in order. A request that passes its checks switches rundown,
 * tier, index and seed where they differ and may trigger the level start; the seed is enforced
 * afterwards by RundownManager_Patch.
 */
using System.Collections.Generic;
using TimeAttackCore.Data;
using TimeAttackCore.Patches;
using TimeAttackCore.ServerUpdates;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using SNetwork;

namespace TimeAttackCore.UI
{
    internal struct RegisterStartExpeditionInfo
    {
        public HashSet<eGameStateName> allowedGameStates = new();
        public ExpeditionData? expeditionData = null;

        public bool RequiresMaster = false;
        public bool StartGame = false;

        /// <summary>
        /// A struct needs a declared constructor for its field initializers to run, and creating it
        /// with new() and an object initializer goes through this one.
        /// </summary>
        public RegisterStartExpeditionInfo() { }

        public void AddGameState(eGameStateName name)
        {
            allowedGameStates.Add(name);
        }
    }

    internal class StartExpedition : MonoBehaviour
    {
        public StartExpedition() { }
        public StartExpedition(System.IntPtr ptr) : base(ptr) { }

        private static List<RegisterStartExpeditionInfo> registered = new();
        /// <summary>
        /// Given to the Lobby-to-Intermission request, so the level switch is tried whatever the
        /// current game state is.
        /// </summary>
        private static HashSet<eGameStateName> ALL_STATES = new()
        {
            eGameStateName.NoState, eGameStateName.Startup, eGameStateName.Offline,
            eGameStateName.Login, eGameStateName.NoLobby, eGameStateName.Lobby,
            eGameStateName.Generating, eGameStateName.ReadyToStopElevatorRide, eGameStateName.StopElevatorRide,
            eGameStateName.ReadyToStartLevel, eGameStateName.InLevel, eGameStateName.ExpeditionFail,
            eGameStateName.ExpeditionAbort, eGameStateName.ExpeditionSuccess, eGameStateName.AfterLevel,
            eGameStateName.Cleanup, eGameStateName.Shutdown
        };

        public static void Register()
        {
            ClassInjector.RegisterTypeInIl2Cpp<StartExpedition>();

            RenderTimerUI.OnPhaseChange += (previous, current) =>
            {
                // Entering intermission only selects the level. Starting happens on the later move
                // to Running, and only from the Lobby state.
                if (previous == eRoundPhase.Lobby && current == eRoundPhase.Intermission)
                {
                    RegisterExpedition(new()
                    {
                        allowedGameStates = ALL_STATES,
                        RequiresMaster = true,
                        StartGame = false,
                        expeditionData = RoundPhaseHandle.lastData
                    });
                }

                if (previous == eRoundPhase.Intermission && current == eRoundPhase.Running)
                {
                    RegisterExpedition(new()
                    {
                        allowedGameStates = new()
                        {
                            eGameStateName.Lobby
                        },
                        RequiresMaster = true,
                        StartGame = true,
                        expeditionData = RoundPhaseHandle.lastData
                    });
                }
            };
        }

        public static void RegisterExpedition(RegisterStartExpeditionInfo info)
        {
            registered.Add(info);
        }

        public void Update()
        {
            if (registered.Count == 0) return;

            // Tries every request in order, so a selection and a start from one frame both run.
            foreach(var reg in registered)
            {
                Attempt(reg);
            }

            // The queue is emptied after one pass either way, so a request that fails its state or
            // host check is dropped rather than retried on the next frame.
            registered.Clear();
        }

        private static bool Attempt(RegisterStartExpeditionInfo info)
        {
            if (!info.allowedGameStates.Contains(GameStateManager.CurrentStateName))
            {
                return false;
            }

            if (info.RequiresMaster && !SNet.IsMaster)
            {
                return false;
            }

            var data = RundownManager.GetActiveExpeditionData();

            // The level is changed when rundown, tier or index differ, or when a nonzero seed
            // differs from the session seed. A seed of 0 never forces a change on its own.
            if (info.expeditionData is ExpeditionData expeditionData &&
                (expeditionData.rundown_id != Globals.Global.RundownIdToLoad ||
                expeditionData.tier != (int) data.tier ||
                expeditionData.index != data.expeditionIndex ||
                (expeditionData.seed != 0 && expeditionData.seed != data.sessionSeed)))
            {
                ChangeExpedition(expeditionData);
            }

            // Starting needs the drop setting as well as the request's StartGame flag.
            if (info.StartGame && TimeAttackConfig.DropAutomatically.Value)
            {
                StartNow();
            }

            return true;
        }

        private static void StartNow()
        {
            GameStateManager.CurrentState.TryStartLevelTrigger();
        }

        private static void ChangeExpedition(ExpeditionData ExpeditionData)
        {
            Globals.Global.RundownIdToLoad = ExpeditionData.rundown_id;
            RundownManager.ActiveExpedition.SessionSeed = ExpeditionData.seed;
            // forceSeed lets the SetActiveExpedition prefix write this seed into the expedition
            // package the game applies next.
            RundownManager_Patch.forceSeed = ExpeditionData.seed;
            CellMenu.CM_Utils.SelectExpedition((eRundownTier) ExpeditionData.tier, ExpeditionData.index);
        }
    }
}
