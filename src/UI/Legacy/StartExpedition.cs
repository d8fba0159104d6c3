/*
 * Applies expedition selections and level starts, requested from elsewhere, on a later Unity
 * frame. SetExpedition and DoStartExpedition only set static flags. Update consumes those flags
 * once the component is registered with Il2Cpp and attached. It acts in the no-lobby, lobby,
 * in-level or after-level states and clears the flags in any other state.
 */
using System;
using Il2CppInterop.Runtime.Injection;
using TimeAttackCore.Data;

namespace TimeAttackCore.UI.Legacy
{
    internal class StartExpedition : UnityEngine.MonoBehaviour
    {
        static bool ExpeditionExists = false;
        static ExpeditionData ExpeditionData;
        static bool StartExpeditionTrigger = false;

        public StartExpedition()
        {
        }

        /// <summary>
        /// Il2Cpp wraps native instances through this pointer constructor.
        /// </summary>
        public StartExpedition(IntPtr ptr) : base(ptr)
        {
        }

        public static void Register()
        {
            ClassInjector.RegisterTypeInIl2Cpp<StartExpedition>();
        }

        public static void SetExpedition(ExpeditionData data)
        {
            ExpeditionExists = true;
            ExpeditionData = data;
        }

        public static void DoStartExpedition()
        {
            // When automatic drop is disabled, the start request is ignored outright.
            if (TimeAttackConfig.DropAutomatically.Value == false)
                return;

            StartExpeditionTrigger = true;
        }

        public void Update()
        {
            if (GameStateManager.Current.m_currentStateName != eGameStateName.NoLobby
                && GameStateManager.Current.m_currentStateName != eGameStateName.Lobby
                && GameStateManager.Current.m_currentStateName != eGameStateName.InLevel
                && GameStateManager.Current.m_currentStateName != eGameStateName.AfterLevel)
            {
                ExpeditionExists = false;
                StartExpeditionTrigger = false;
                return;
            }

            if (ExpeditionExists)
            {
                ExpeditionExists = false;
                Globals.Global.RundownIdToLoad = ExpeditionData.rundown_id;
                CellMenu.CM_Utils.SelectExpedition((eRundownTier)ExpeditionData.tier, ExpeditionData.index);
                SetSeed(ExpeditionData.seed);
            }

            if (StartExpeditionTrigger)
            {
                StartExpeditionTrigger = false;
                // The seed is applied again before starting; SetSeed returns early if it already
                // matches.
                SetSeed(ExpeditionData.seed);

                GameStateManager.CurrentState.TryStartLevelTrigger();
            }
        }

        static void SetSeed(int sessionSeed)
        {
            // 0 means no seed override, and an unchanged seed is skipped, so repeated calls change
            // nothing.
            if (sessionSeed == 0)
                return;
            if (sessionSeed == RundownManager.Current.m_activeExpedition.SessionSeed)
                return;

            // The seed is written to the live active expedition and to a copy of the active
            // expedition data. That copy is then set as active again, with false as the last
            // argument.
            RundownManager.Current.m_activeExpedition.SessionSeed = sessionSeed;

            var v = RundownManager.GetActiveExpeditionData();
            v.sessionSeed = sessionSeed;
            RundownManager.Current.SetActiveExpedition(v, RundownManager.Current.m_activeExpedition, false);
        }
    }
}
