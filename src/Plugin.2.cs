using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib;
using System;
using TimeAttackCore.API;
using TimeAttackCore.Data;
using TimeAttackCore.UI;

namespace TimeAttackCore
{
    /// <summary>
    /// Sets up config, the API client, injected types and patches at load. Setup that looks up menu
    /// objects waits in Initializer.
    /// </summary>
    [BepInPlugin(Plugin.GUID, Plugin.MOD_NAME, Plugin.VERSION)]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "dev.Lanrenex.gtfo.TimeAttackCore";
        public const string MOD_NAME = "TimeAttackCore";
        public const string VERSION = ManifestInfo.TSVersion;

        private static readonly Harmony _harmony = new Harmony(GUID);
        internal static ManualLogSource L;
        internal static ApiClient Api;

        private static bool initialized = false;

        public override void Load()
        {
            L = Log;

            TimeAttackConfig.Initialize(this.Config);

            // The configured address is parsed here, so a malformed ServerAddress throws during
            // Load.
            Api = new ApiClient(new Uri(TimeAttackConfig.ServerAddress.Value));


            // Both types must be registered with IL2CPP before Initializer adds them as
            // components.
            RenderTimerUI.Register();
            StartExpedition.Register();

            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            EventAPI.OnGameStateChanged += Initializer;
            EventAPI.OnGameStateChanged += LevelTimer.OnGameStateChanged;

            L.LogInfo($"Plugin loaded!");
        }

        public static void Initializer(eGameStateName oldState, eGameStateName newState)
        {
            // Setup runs only on the StartupIntro to InLevel transition, and the flag keeps it to
            // the first one.
            if (oldState != eGameStateName.StartupIntro || newState != eGameStateName.InLevel)
                return;
            if (initialized) return;
            initialized = true;

            LobbySync.Reconnect.Initialize();

            UIPage.Initialize();

            ServerUpdates.HandlerList.InitializeDefault();

            JoinGame.StartupLoad();

            // The host object survives scene loads and holds the timer and auto-drop components.
            var renderUi = new UnityEngine.GameObject("RenderTimerUI_Host");
            UnityEngine.Object.DontDestroyOnLoad(renderUi);
            renderUi.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            renderUi.AddComponent<RenderTimerUI>();

            LobbySync.LobbySync.Initialize();

            // DropAutomatically is read only here, once, so changing it later has no effect on
            // this component.
            if (TimeAttackConfig.DropAutomatically.Value)
                renderUi.AddComponent<StartExpedition>();

            if (TimeAttackConfig.ConnectOnStartup.Value)
                Api.JoinAsync(TimeAttackConfig.GetLogin(), ServerUpdates.HandlerList.Handle);
        }
    }
}
