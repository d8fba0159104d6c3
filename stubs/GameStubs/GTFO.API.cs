// Stand-in for GTFO-API: game state events, lobby network events and its JSON serializer. Network
// events are delivered in this process to the handler registered under the event name, once per
// target player, as the other players' copies of the plugin would receive them.
using System;
using System.Collections.Generic;
using SNetwork;
using UnityEngine;

namespace GTFO.API
{
    public static class EventAPI
    {
        public static event Action<eGameStateName, eGameStateName> OnGameStateChanged;

        /// <summary>Each subscriber is called on its own; one that throws is logged and the rest still run.</summary>
        internal static void GameStateChanged(eGameStateName oldState, eGameStateName newState)
        {
            foreach (var handler in OnGameStateChanged?.GetInvocationList() ?? [])
                FrameLoop.Run(() => ((Action<eGameStateName, eGameStateName>)handler)(oldState, newState));
        }
    }

    public static class NetworkAPI
    {
        static readonly Dictionary<string, Delegate> handlers = new();

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct => handlers[eventName] = onReceive;

        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceive) => handlers[eventName] = onReceive;

        public static void InvokeEvent<T>(string eventName, T payload, IEnumerable<SNet_Player> players, SNet_ChannelType channelType) where T : struct =>
            Deliver(eventName, players, () => ((Action<ulong, T>)handlers[eventName])(0, payload));

        public static void InvokeFreeSizedEvent(string eventName, byte[] data, IEnumerable<SNet_Player> players, SNet_ChannelType channelType) =>
            Deliver(eventName, players, () => ((Action<ulong, byte[]>)handlers[eventName])(0, (byte[])data.Clone()));

        static void Deliver(string eventName, IEnumerable<SNet_Player> players, Action receive)
        {
            foreach (var player in players)
            {
                Console.WriteLine($"[Message:     NetworkAPI] {eventName} sent to {player.NickName}");
                FrameLoop.Run(receive);
            }
        }
    }
}

namespace GTFO.API.JSON
{
    public static class JsonSerializer
    {
        public static string Serialize<T>(T value, System.Text.Json.JsonSerializerOptions options = null) =>
            System.Text.Json.JsonSerializer.Serialize(value, options);

        public static T Deserialize<T>(string json, System.Text.Json.JsonSerializerOptions options = null) =>
            System.Text.Json.JsonSerializer.Deserialize<T>(json, options);
    }
}
