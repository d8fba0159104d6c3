/*
 * Entry point for the mod. At load it reads config, creates the API client for the configured
 * server, registers the injected component types and applies the Harmony patches. One-time game
 * setup waits for the first Offline to NoLobby transition, when the main menu exists. That setup
 * builds the overlay UI and message handlers, starts lobby sync, puts the timer, drop and
 * reconnect components on a hidden persistent object, and optionally connects.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.ServerUpdates;
using TimeAttackCore.UI;
using GTFO.API;
using UnityEngine;
using System.Reflection;


namespace TimeAttackCore
{
    [BepInPlugin(GUID, MOD_NAME, VERSION)]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "dev.Lanrenex.gtfo.TimeAttackCore";
        public const string MOD_NAME = "TimeAttackCore";
        public const string VERSION = "0.0.7";

        private static readonly Harmony _harmony = new Harmony(GUID);

        internal static new ManualLogSource L;
        internal static ApiClient Api;

        private static bool initialized = false;

        public override void Load()
        {
            L = Log;

            // Config comes first because the API client below reads the server address from it.
            TimeAttackConfig.Initialize(Config);

            Api = new(new Uri(TimeAttackConfig.ServerAddress.Value));
            // Types are registered with IL2CPP here so that AddComponent can create them later in
            // Initializer.
            RenderTimerUI.Register();
            StartExpedition.Register();

            Reconnect.Register();

            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            EventAPI.OnGameStateChanged += Initializer;
            EventAPI.OnGameStateChanged += LevelTimer.OnGameStateChanged;

            L.LogInfo("Plugin loaded!");
        }

        public static async void Initializer(eGameStateName oldState, eGameStateName newState)
        {
            if (oldState != eGameStateName.Offline || newState != eGameStateName.NoLobby) return;
            if (initialized) return;

            // The flag limits setup to one run, even if the game passes from Offline to NoLobby
            // again.
            initialized = true;

            // UIPage must exist before HandlerList, because LeaderboardHandle's constructor
            // creates its text element through UIPage.Instance.
            UIPage.Initialize();
            HandlerList.InitializeDefault();

            JoinGame.StartupLoad();

            GameObject timerUIHost = new("RenderTimerUI_Host");
            UnityEngine.Object.DontDestroyOnLoad(timerUIHost);
            // The host object is kept across scene loads and hidden, so the components on it last
            // for the whole session.
            timerUIHost.hideFlags = HideFlags.HideAndDontSave;
            timerUIHost.AddComponent<RenderTimerUI>();

            LobbySync.LobbySync.Initialize();

            if (TimeAttackConfig.DropAutomatically.Value)
            {
                timerUIHost.AddComponent<StartExpedition>();
            }

            timerUIHost.AddComponent<Reconnect>();

            if (TimeAttackConfig.ConnectOnStartup.Value)
            {
                Api.JoinAsync(TimeAttackConfig.GetLogin(), HandlerList.Handle);
            }
        }


    }
}
