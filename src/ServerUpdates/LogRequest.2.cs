using BepInEx.Logging;

namespace TimeAttackCore.ServerUpdates
{
    /// <summary>
    /// Logs every raw message and returns Continue so the other handlers still run.
    /// </summary>
    internal class LogRequest : IHandler
    {
        public Result Handle(string data)
        {
            Plugin.L.LogMessage($"received: {data}");

            return Result.Continue;
        }
    }
}
