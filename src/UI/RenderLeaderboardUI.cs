/*
 * Creates leaderboard text elements on the shared overlay panel on demand, at most one per tag,
 * and keeps them in one list of tag and text pairs. Both methods return that same list, so a
 * caller holding it also sees elements added later.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace TimeAttackCore.UI
{
    internal class RenderLeaderboardUI
    {

        public enum LeaderboardType
        {
            Round, Points
        }

        private static List<(string, TextMeshProUGUI)> textMeshes = new();
        /// <summary>
        /// Holds the tags already created, so each element is built only once; UIPage.AddText
        /// rejects a repeated name.
        /// </summary>
        private static HashSet<string> generated = new();

        public static List<(string, TextMeshProUGUI)> GenerateRound()
        {
            if (generated.Contains("ROUND"))
            {
                return textMeshes;
            }

            generated.Add("ROUND");
            // With the default centered anchors, a 2510 by 720 box at (0, 0) reaches 360 units
            // above and below the panel center, and top-left alignment starts the text at its
            // upper left corner.
            textMeshes.Add(("ROUND", UIPage.Instance.AddText(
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
            if (generated.Contains("POINTS")) return textMeshes;

            generated.Add("POINTS");
            textMeshes.Add(("POINTS", UIPage.Instance.AddText(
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
