using BepInEx.Logging;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TimeAttackCore.UI;
using static TimeAttackCore.UI.RenderLeaderboardUI;
using LeaderboardType = TimeAttackCore.UI.RenderLeaderboardUI.LeaderboardType;

namespace TimeAttackCore.ServerUpdates
{
    /// <summary>
    /// Renders leaderboard messages into matching text meshes and forwards them to the lobby.
    /// </summary>
    internal class LeaderboardHandle : IHandler
    {
        List<(string, TMPro.TextMeshProUGUI)> textMeshes = new List<(string, TMPro.TextMeshProUGUI)>();

        public LeaderboardHandle()
        {
            // This needs UIPage.Instance, so InitializeDefault must run after UIPage.Initialize.
            // The list is shared with RenderLeaderboardUI.
            textMeshes = RenderLeaderboardUI.GenerateRound();
        }

        public Result Handle(string data) 
        {
            var render = HandlerList.DeserializeInto<ReceiveMessage, LeaderboardRender>(data);

            // Null means this is not a leaderboard message, so the next handler gets it.
            if (render == null)
                return Result.Continue;

            // This runs before rendering, which reads entry.isLocal.
            render.SetLocalPlayer(SNetwork.SNet.LocalPlayer.name);
            RenderLeaderboard(render);
            LobbySync.LobbySync.SendLeaderboardRender(render);

            return Result.Exit;
        }

        #nullable enable
        internal void RenderLeaderboard(LeaderboardRender render)
        {
            if (textMeshes == null) return;

            string data = "ROUND LEADERBOARD:\n";

            // Names are padded to the longest one so the last column lines up. With no entries,
            // only the header is written.
            int nameSize = GetMaxSizeName(render);
            
            foreach (var entry in render.entries)
                data += ConvertEntry(entry, nameSize, render.tag);

            foreach (var textMesh in textMeshes) 
            {
                var tm_type = textMesh.Item1;
                var tempText = textMesh.Item2;

                // Only meshes whose tag equals render.tag are updated. An unknown tag updates
                // nothing.
                if (tm_type == render.tag)
                    tempText.SetText(data);
            }
        }

        static int GetMaxSizeName(LeaderboardRender render)
        {
            int maxSize = 0;
            foreach (var entry in render.entries)
                maxSize = Math.Max(maxSize, entry.name.Length);
            return maxSize;    
        }

        static string ConvertEntry(LeaderboardRenderEntry entry, int nameSize, string tag)
        {
            string data;
            // Positions are zero-based and shown one-based with two digits: 0 prints "01".
            if (tag == "ROUND")
                data = $"{entry.position + 1:D2} {entry.name.PadRight(nameSize)} {ConvertPointsToTime(entry.points)}\n";
            else
                data = $"{entry.position + 1:D2} {entry.name.PadRight(nameSize)} {entry.points}\n";

            if (entry.isLocal && TimeAttackConfig.ShowSelfLeaderboardGreen.Value)
                data = "<color=green>" + data + "</color>";

            return data;
        }

        static string ConvertPointsToTime(int milliseconds) 
        {
            // int.MinValue marks a hidden time.
            if (milliseconds == int.MinValue)
                return "SECRET";

            // 125430 ms gives 02:05:430. Minutes wrap at 60, so 3725000 ms shows 02:05.
            var ms = milliseconds % 1000;
            var sec = (milliseconds / 1000) % 60;
            var minute = (milliseconds / 60000) % 60;

            if (TimeAttackConfig.ShowMilliseconds.Value)
                return $"{minute:D2}:{sec:D2}:{ms:D3}";
            else
                return $"{minute:D2}:{sec:D2}";
        }
        #nullable disable
    }
}
