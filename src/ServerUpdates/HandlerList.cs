/*
 * Sends each incoming server message string through an ordered list of handlers and provides JSON
 * helpers with shared options. InitializeDefault must run once before any message arrives, because
 * it fills the list and adds the converters.
 */
using System.Collections.Generic;
using System.Text.Json;
using TimeAttackCore.Data;

namespace TimeAttackCore.ServerUpdates
{
    public partial class HandlerList
    {
        private static List<IHandler> handlers = new();
        /// <summary>
        /// IncludeFields lets public fields be read from JSON, not only properties.
        /// </summary>
        private static JsonSerializerOptions defaultOptions = new()
        {
            IncludeFields = true
        };

        public static void InitializeDefault()
        {
            handlers.Add(new LogRequest());
            handlers.Add(new LeaderboardHandle());
            handlers.Add(new RoundPhaseHandle());
            
            // Converters must be added before the options are first used, because System.Text.Json
            // locks options after first use and rejects later changes.
            defaultOptions.Converters.Add(new ReceiveMessageConverter());
            defaultOptions.Converters.Add(new RoundPhaseConverter());
        }

        public static void Handle(string data)
        {
            foreach (var handler in handlers)
            {
                // Handlers run in list order and the first Exit ends dispatch. The log handler
                // always returns Continue, so it sees every message.
                if (handler.Handle(data) == Result.Exit)
                {
                    return;
                }
            }
        }

        public static E? DeserializeInto<T, E>(string data)
        {
            return DeserializeInto<T, E>(data, defaultOptions);
        }

        /// <summary>
        /// Reads data as T and gives it back as E, or default when the message is of another kind.
        /// </summary>
        public static E? DeserializeInto<T, E>(string data, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<T>(data, options) is E message ? message : default;
        }

        public static T? Deserialize<T>(string data)
        {
            return Deserialize<T>(data, defaultOptions);
        }

        public static T? Deserialize<T>(string data, JsonSerializerOptions options)
        {
            return JsonSerializer.Deserialize<T>(data, options);
        }
    }
}
