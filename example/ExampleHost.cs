// Example host: does the game's part around the plugin and no more. It loads the built plugin through
// the mod-loader stand-in, takes the game through Startup -> Offline -> NoLobby, runs the frame loop
// at about 60 frames a second and carries out the commands typed on standard input (see Help).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using CellMenu;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

static class ExampleHost
{
    const string Help = """
        commands:
          clipboard TEXT                 set the clipboard, e.g. clipboard finals/secret
          press TEXT                     press the menu button with that text, e.g. press Join with code
          select TIER INDEX              select an expedition as the master does, e.g. select TierA 0
          state NAME                     change the game state (Lobby, ReadyToStartLevel, InLevel, ExpeditionSuccess, ...)
          player NAME ID ID ID ID        a lobby player joins with these gear ids (class, standard, special, melee)
          master on|off                  make the local player master or not
          screen                         print every visible text
          quit
        """;

    static void Main(string[] args)
    {
        // Set before the plugin loads so that awaits begun in Load or in state handlers resume on
        // this thread through FrameLoop.Tick, not on the thread pool.
        SynchronizationContext.SetSynchronizationContext(FrameLoop.Context);
        // The dll sits beside the host's own binaries. Without an argument, the cfg path is
        // relative to the working directory, and a missing file leaves every setting at its
        // default.
        PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "TimeAttackCore.dll"), args.Length > 0 ? args[0] : "TimeAttackCore.cfg");
        // Startup must come first, because that change builds the main menu.
        foreach (var state in new[] { eGameStateName.Startup, eGameStateName.Offline, eGameStateName.NoLobby })
            GameStateManager.ChangeState(state);
        Console.WriteLine(Help);

        var commands = new ConcurrentQueue<string>();
        // ReadLine blocks, so a background thread reads the lines and queues them while frames
        // keep ticking. End of input queues quit, so a piped script ends the host.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            // All queued commands run before the next frame, in the order typed. One that throws
            // only prints its message.
            while (commands.TryDequeue(out var command))
            {
                if (command.Trim() == "quit")
                    return;
                // Splitting into at most two parts keeps the argument whole: "press Join with
                // code" gives "press" and "Join with code".
                try { Execute(command.Trim().Split(' ', 2)); }
                catch (Exception e) { Console.WriteLine($"{command}: {e.Message}"); }
            }
            FrameLoop.Tick();
            // This gives about 60 frames a second, fewer when a frame runs long.
            Thread.Sleep(16);
        }
    }

    static void Execute(string[] command)
    {
        string rest = command.Length > 1 ? command[1] : "";
        // Splitting on spaces and skipping empty entries, "select TierA  0" gives TierA and 0. Too
        // few words throw IndexOutOfRangeException, which Main prints.
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command[0])
        {
            case "clipboard":
                GUIUtility.systemCopyBuffer = rest;
                break;
            case "press":
                // This finds the first button on an active object whose child text equals rest
                // exactly. A button without a callback is found but does nothing.
                var button = UnityEngine.Object.FindObjectsOfType<CM_Item>().FirstOrDefault(b => b.m_texts.Any(t => t.text == rest))
                    ?? throw new ArgumentException("no such button on the screen");
                button.OnBtnPressCallback?.Invoke(0);
                break;
            case "select":
                CM_Utils.SelectExpedition(Enum.Parse<eRundownTier>(words[0]), int.Parse(words[1]));
                break;
            case "state":
                GameStateManager.ChangeState(Enum.Parse<eGameStateName>(rest));
                break;
            case "player":
                // Backpacks are keyed by the player object, so the same name given twice makes two
                // players. Gear is equipped before the join, so "player Bob 1 2 3 4" gives class
                // 1, standard 2, special 3 and melee 4.
                var player = new SNet_Player(words[0]);
                var slots = new[] { InventorySlot.GearClass, InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearMelee };
                for (int i = 0; i < slots.Length; i++)
                    PlayerBackpackManager.GetBackpack(player).Equip(slots[i], uint.Parse(words[i + 1]));
                SNet_SyncManager.OnPlayerJoinedSessionHub(player);
                break;
            case "master":
                // Any argument other than exactly on, or none at all, turns master off.
                SNet.IsMaster = rest == "on";
                break;
            case "screen":
                foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.text != ""))
                    Console.WriteLine($"{PathOf(text.transform)}: {text.text}");
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
    }

    /// <summary>
    /// Names are joined from the root down, e.g.
    /// MainMenuLayer/CM_PageLoadout_CellUI(Clone)/MovingContent/DiscordButton/Text.
    /// </summary>
    static string PathOf(Transform transform) => transform.parent == null ? transform.name : PathOf(transform.parent) + "/" + transform.name;
}
