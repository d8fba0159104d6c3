using TimeAttackCore.API;
using TimeAttackCore.Data;
using TMPro;
using UnityEngine;

namespace TimeAttackCore.UI
{
    /// <summary>
    /// Creates leaderboard text meshes on demand, one per tag, all in one shared list.
    /// </summary>
    internal class RenderLeaderboardUI
    {
        public enum LeaderboardType
        {
            Round,
            Points
        }

        /// <summary>
        /// Both generators return this same list, holding every tag generated so far.
        /// </summary>
        static List<(string, TextMeshProUGUI)> textMeshes = new List<(string, TextMeshProUGUI)>();
        static HashSet<string> generated = new HashSet<string>();

        public static List<(string, TextMeshProUGUI)> GenerateRound()
        {
            // Repeat calls return the existing list. Adding "LeaderboardRoundUI" twice would throw
            // in UIPage.AddText.
            if (generated.Contains("ROUND"))
                return textMeshes;

            generated.Add("ROUND");

            // Requires UIPage.Instance, which Plugin.Initializer creates.
            textMeshes.Add((
                "ROUND",
                UIPage.Instance.AddText(
                    UIPage.Instance.GetPanel(),
                    "LeaderboardRoundUI",
                    "",
                    new Vector2(0, 0),
                    new Vector2(2510, 720),
                    Color.white,
                    28,
                    TextAlignmentOptions.TopLeft
            )));

            return textMeshes;
        }

        public static List<(string, TextMeshProUGUI)> GeneratePoints()
        {
            if (generated.Contains("POINTS"))
                return textMeshes;

            generated.Add("POINTS");

            textMeshes.Add((
                "POINTS",
                UIPage.Instance.AddText(
                    UIPage.Instance.GetPanel(),
                    "LeaderboardPointsUI",
                    "",
                    new Vector2(0, 0),
                    new Vector2(2510, 720),
                    Color.white,
                    28,
                    TextAlignmentOptions.TopLeft
            )));

            return textMeshes;
        }
    }
}
