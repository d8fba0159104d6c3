// Stand-in for the game's own classes: game states, the rundown and expedition selection, the main
// menu objects the plugin looks up, the lobby (SNet) and the players' backpacks. The methods that the
// plugin patches with Harmony are marked NoInlining so the patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CellMenu;
using GameData;
using GTFO.API;
using SNetwork;
using TMPro;
using UnityEngine;

public enum eGameStateName
{
    NoState, Startup, Offline, Login, NoLobby, Lobby, Generating, ReadyToStopElevatorRide, StopElevatorRide,
    ReadyToStartLevel, InLevel, ExpeditionFail, ExpeditionAbort, ExpeditionSuccess, AfterLevel, Cleanup, Shutdown
}

public class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; }
    public static GameStateManager CurrentState { get; } = new();
    public static GameStateManager Current => CurrentState;
    public eGameStateName m_currentStateName => CurrentStateName;

    public static void ChangeState(eGameStateName newState)
    {
        var oldState = CurrentStateName;
        CurrentStateName = newState;
        Console.WriteLine($"[Message:           Game] game state {oldState} -> {newState}");
        if (newState == eGameStateName.Startup && MainMenuGuiLayer.Current == null)
            MainMenuGuiLayer.Build();
        EventAPI.GameStateChanged(oldState, newState);
    }

    /// <summary>From the lobby, drops into the level through the elevator states.</summary>
    public void TryStartLevelTrigger()
    {
        if (CurrentStateName != eGameStateName.Lobby)
            return;
        foreach (var state in new[] { eGameStateName.Generating, eGameStateName.ReadyToStopElevatorRide, eGameStateName.StopElevatorRide, eGameStateName.ReadyToStartLevel, eGameStateName.InLevel })
            ChangeState(state);
    }
}

public enum eRundownTier { TierA = 1, TierB, TierC, TierD, TierE }

public struct pActiveExpedition
{
    public eRundownTier tier;
    public int expeditionIndex;
    public int sessionSeed;
}

public class ActiveExpedition
{
    public int SessionSeed { get; set; }
}

public class RundownManager
{
    static pActiveExpedition active;

    public static ActiveExpedition ActiveExpedition { get; } = new();
    public static RundownManager Current { get; } = new();
    public ActiveExpedition m_activeExpedition => ActiveExpedition;

    public static pActiveExpedition GetActiveExpeditionData() => active;

    /// <summary>The master's choice of expedition, which comes with a new session seed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MasterSelectActiveExpedition(eRundownTier tier, int expIndex) =>
        Current.SetActiveExpedition(new pActiveExpedition { tier = tier, expeditionIndex = expIndex, sessionSeed = Random.Shared.Next(1, int.MaxValue) });

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveExpedition(pActiveExpedition expPackage, ActiveExpedition expedition = null, bool flag = false)
    {
        active = expPackage;
        ActiveExpedition.SessionSeed = expPackage.sessionSeed;
        Console.WriteLine($"[Message:           Game] active expedition: rundown {Globals.Global.RundownIdToLoad} {expPackage.tier} index {expPackage.expeditionIndex} seed {expPackage.sessionSeed}");
    }
}

/// <summary>The game's text localiser; there is nothing to localise here.</summary>
public class TMP_Localizer : MonoBehaviour { }

public class MainMenuGuiLayer
{
    public static MainMenuGuiLayer Current { get; private set; }
    public CM_PageLoadout PageLoadout { get; private set; }

    /// <summary>The loadout page with its share panel (a heading and a copy button) and a Discord button.</summary>
    internal static void Build()
    {
        var font = new TMP_FontAsset { name = "MenuFont" };
        var page = Child(Child(new GameObject("MainMenuLayer"), "CM_PageLoadout_CellUI(Clone)"), "MovingContent");
        var share = Child(page, "ShareServerId");

        var shareText = Child(share, "ShareText");
        shareText.AddComponent<TextMeshPro>().text = "Share lobby";
        shareText.AddComponent<TMP_Localizer>();

        var copyButton = Button(Child(share, "Button Copy Clipboard"), "Copy lobby ID", font);
        copyButton.gameObject.AddComponent<TMP_Localizer>();

        Current = new() { PageLoadout = page.AddComponent<CM_PageLoadout>() };
        Current.PageLoadout.m_discordButton = Button(Child(page, "DiscordButton"), "Discord", font);
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static CM_Item Button(GameObject button, string text, TMP_FontAsset font)
    {
        var label = Child(button, "Text").AddComponent<TextMeshPro>();
        label.text = text;
        label.font = font;
        return button.AddComponent<CM_Item>();
    }
}

namespace CellMenu
{
    public class CM_Item : MonoBehaviour
    {
        public Il2CppSystem.Action<int> OnBtnPressCallback;

        public TextMeshPro[] m_texts => gameObject.GetComponentsInChildren<TextMeshPro>();
    }

    public class CM_PageLoadout : MonoBehaviour
    {
        public CM_Item m_discordButton;
    }

    public static class CM_Utils
    {
        public static void SelectExpedition(eRundownTier tier, int expIndex) => RundownManager.MasterSelectActiveExpedition(tier, expIndex);
    }
}

namespace Globals
{
    public static class Global
    {
        public static uint RundownIdToLoad;
    }
}

namespace GameData
{
    public class ItemDataBlock
    {
        public uint persistentID;
    }
}

namespace SNetwork
{
    public enum SNet_ChannelType { SessionOrderCritical }

    public class SNet_Player(string nickName)
    {
        public string NickName { get; } = nickName;
        public string name => NickName;
    }

    public class SNet_Lobby
    {
        public List<SNet_Player> Players { get; } = new();
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; } = new("Player");
        public static bool IsMaster { get; set; } = true;
        public static bool IsInLobby => GameStateManager.CurrentStateName is >= eGameStateName.Lobby and <= eGameStateName.AfterLevel;
        public static SNet_Lobby Lobby { get; } = new() { Players = { LocalPlayer } };
    }

    public class SNet_SyncManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPlayerJoinedSessionHub(SNet_Player player)
        {
            SNet.Lobby.Players.Add(player);
            Console.WriteLine($"[Message:           Game] {player.NickName} joined the session hub");
        }
    }
}

namespace Player
{
    public enum InventorySlot { GearStandard, GearSpecial, GearMelee, GearClass }

    public class ItemEquippable
    {
        public ItemDataBlock ItemDataBlock;
    }

    public class BackpackItem
    {
        public ItemEquippable Instance;
    }

    public class PlayerBackpack
    {
        readonly Dictionary<InventorySlot, BackpackItem> items = new();

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => items.TryGetValue(slot, out item);

        public void Equip(InventorySlot slot, uint persistentID) =>
            items[slot] = new() { Instance = new() { ItemDataBlock = new() { persistentID = persistentID } } };
    }

    public static class PlayerBackpackManager
    {
        static readonly Dictionary<SNet_Player, PlayerBackpack> backpacks = new();

        public static PlayerBackpack GetBackpack(SNet_Player player)
        {
            lock (backpacks)
            {
                if (!backpacks.TryGetValue(player, out var backpack))
                    backpacks[player] = backpack = new();
                return backpack;
            }
        }
    }
}
