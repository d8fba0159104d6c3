using System.Text.Json;
using TimeAttackCore.Data;

namespace TimeAttackCore.ServerUpdates
{
    public partial class HandlerList
    {
        /// <summary>
        /// Handlers run in insertion order. LogRequest comes first, so every message is logged
        /// before a later handler claims it.
        /// </summary>
        static List<IHandler> handlers = new List<IHandler>();
        static JsonSerializerOptions defaultOptions = new JsonSerializerOptions
        {
            IncludeFields = true
        };

        /// <summary>
        /// Called once from Plugin.Initializer. A second call would register every handler and
        /// converter twice.
        /// </summary>
        public static void InitializeDefault()
        {
            handlers.Add(new LogRequest());
            handlers.Add(new LeaderboardHandle());
            handlers.Add(new RoundPhaseHandle());

            // Converters must be added before the first deserialize, because System.Text.Json
            // options become read-only once used.
            defaultOptions.Converters.Add(new ReceiveMessageConverter());
            defaultOptions.Converters.Add(new RoundPhaseConverter());
        }

        /// <summary>
        /// Stops at the first handler that returns Exit.
        /// </summary>
        public static void Handle(string data)
        {
            foreach (var handler in handlers)
            {
                var res = handler.Handle(data);
                if (res == Result.Exit)
                    return;
            }
        }

        public static E? DeserializeInto<T, E>(string data)
        {
            return DeserializeInto<T, E>(data, defaultOptions);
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
