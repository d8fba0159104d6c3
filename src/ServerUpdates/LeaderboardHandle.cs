/*
 * Turns leaderboard messages into on-screen text. A message that deserializes as a leaderboard is
 * marked with the local team, drawn into the overlay elements with the same tag, and passed to
 * lobby sync and the sync-manager patch. Each entry becomes a padded line with a one-based
 * position and either a time or a point count.
 */
using System.Collections.Generic;
using System;
using TimeAttackCore.Data;
using TimeAttackCore.UI;
using TMPro;
using TimeAttackCore.LobbySync;
using TimeAttackCore.Patches;

namespace TimeAttackCore.ServerUpdates
{
    internal class LeaderboardHandle : IHandler
    {
        private List<(string, TextMeshProUGUI)> textMeshes = new();

        public LeaderboardHandle()
        {
            // Needs UIPage.Instance, so this handler must be built after UIPage.Initialize.
            textMeshes = RenderLeaderboardUI.GenerateRound();
            RenderLeaderboardUI.GeneratePoints();
        }

        public Result Handle(string data)
        {
            var message = HandlerList.DeserializeInto<ReceiveMessage, LeaderboardRender>(data);
            // Not a leaderboard, so the next handler gets to try it.
            if (message == null) return Result.Continue;

            message.SetLocalPlayer(TimeAttackConfig.GetTeamName());

            RenderLeaderboard(message);
            LobbySync.LobbySync.SendLeaderboardRender(message);
            SNet_SyncManager_Patches.SetLeaderboard(message);

            return Result.Exit;
        }

        internal void RenderLeaderboard(LeaderboardRender render)
        {
            if (textMeshes == null) return;

            string text = "ROUND LEADERBOARD:\n";
            // Names are padded to the longest one so the columns line up; with "Alpha" and "Bo"
            // the width is 5.
            int sizeName = GetMaxSizeName(render);

            foreach (var entry in render.entries)
            {
                text += ConvertEntry(entry, sizeName, render.tag);
            }

            foreach (var item in textMeshes)
            {
                if (item.Item1 == render.tag)
                {
                    item.Item2.SetText(text);
                }
            }
        }

        private static int GetMaxSizeName(LeaderboardRender render)
        {
            int size = 0;

            foreach(var entry in render.entries)
            {
                size = Math.Max(size, entry.name.Length);
            }

            return size;
        }

        private static string ConvertEntry(LeaderboardRenderEntry entry, int nameSize, string tag)
        {
            string line;

            if (tag == "ROUND")
            {
                // Position 0, name "Bo", width 5 and 83,456 points give "01 Bo    01:23", or
                // "01:23:456" when milliseconds are shown.
                line = $"{entry.position+1:D2} {entry.name.PadRight(nameSize)} {ConvertPointsToTime(entry.points)}\n";
            }
            else
            {
                line = $"{entry.position+1:D2} {entry.name.PadRight(nameSize)} {entry.points}\n";
            }

            // TextMeshPro rich-text tags color the whole line.
            if (entry.isLocal && TimeAttackConfig.ShowSelfLeaderboardGreen.Value) line = $"<color=green>{line}</color>";
            return line;
        }

        private static string ConvertPointsToTime(int milliseconds)
        {
            if (milliseconds == int.MinValue) return "SECRET";

            // Minutes wrap at 60 and there is no hour field, so 3,661,000 ms shows as "01:01".
            int ms = milliseconds % 1000;
            int seconds = (milliseconds / 1000) % 60;
            int minutes = (milliseconds / 60000) % 60;

            if (TimeAttackConfig.ShowMilliseconds.Value)
                return $"{minutes:D2}:{seconds:D2}:{ms:D3}";

            return $"{minutes:D2}:{seconds:D2}";
        }
    }
}
