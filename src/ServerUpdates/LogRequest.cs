/*
 * Logs every raw incoming message and always lets later handlers run.
 */
namespace TimeAttackCore.ServerUpdates
{
    internal class LogRequest : IHandler
    {
        public Result Handle(string data)
        {
            Plugin.L.LogMessage($"received: {data}");
            return Result.Continue;
        }
    }
}
