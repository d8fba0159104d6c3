/*
 * Drives the round countdown display. Server phase updates call SetUnixTarget, which turns
 * relative durations into absolute Unix-millisecond targets, records the phase and fires
 * OnPhaseChange when the phase differs. Each frame, Update formats the time left into the yellow
 * timer text and moves to the next phase itself when a target passes. All of this state is static,
 * so GetTimeState and every instance read the same values.
 */
using UnityEngine;
using TimeAttackCore.Data;
using TMPro;
using System.Collections.Generic;
using System;
using Il2CppInterop.Runtime.Injection;

namespace TimeAttackCore.UI
{
    internal class RenderTimerUI : MonoBehaviour
    {
        private static List<TextMeshProUGUI> textMeshes = null;
        /// <summary>
        /// These are absolute targets in Unix milliseconds: the current phase's end, plus the
        /// following one during Intermission. Null means no countdown.
        /// </summary>
        private static long? unixTimestampTo = 0;
        private static long? nextUnixTimestampTo = 0;

        private static eRoundPhase previousRoundPhase = eRoundPhase.Lobby;
        private static eRoundPhase roundPhase = eRoundPhase.Lobby;

        /// <summary>
        /// Listeners get the previous phase and the new one. The delegate starts out empty so that
        /// Invoke needs no null check.
        /// </summary>
        public static Action<eRoundPhase, eRoundPhase> OnPhaseChange = (_, _) => { };

        public RenderTimerUI() { }
        public RenderTimerUI(IntPtr ptr) : base(ptr) { }

        public static void Register()
        {
            ClassInjector.RegisterTypeInIl2Cpp<RenderTimerUI>();
        }

        public static (long?, long?, eRoundPhase) GetTimeState()
        {
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Gives the time left for each target. A passed target becomes null, and so does a
            // null target, because null minus ms stays null and a comparison with null is false.
            // For a target 10,000 ms ahead, p1 is 10000.
            long? p1 = unixTimestampTo - ms;
            if (p1 <= 0) p1 = null;

            long? p2 = nextUnixTimestampTo - ms;
            if (p2 <= 0) p2 = null;

            return (p1, p2, roundPhase);
        }

        public static void SetUnixTarget(long? first_duration, long? second_duration, eRoundPhase roundPhase)
        {
            RenderTimerUI.previousRoundPhase = RenderTimerUI.roundPhase;
            RenderTimerUI.roundPhase = roundPhase;

            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Both targets are cleared first, so a phase that sets neither leaves no stale
            // countdown behind.
            unixTimestampTo = null;
            nextUnixTimestampTo = null;

            if (previousRoundPhase != roundPhase)
            {
                Plugin.L.LogWarning($"Phase change from {previousRoundPhase} to {roundPhase}");

                OnPhaseChange.Invoke(previousRoundPhase, roundPhase);
            }

            switch (roundPhase)
            {
                case eRoundPhase.Lobby:
                    SetText("IN LOBBY");
                    return;

                case eRoundPhase.Intermission:
                    // A null duration leaves its target null through lifted arithmetic.
                    unixTimestampTo = ms + first_duration;
                    nextUnixTimestampTo = ms + second_duration;
                    return;

                case eRoundPhase.Running:
                    unixTimestampTo = ms + first_duration;
                    // With no end time, Update returns early, so "RUN STARTED" stays on screen.
                    if (first_duration == null)
                    {
                        SetText("RUN STARTED");
                    }
                    return;

                case eRoundPhase.Finished:
                    SetText("GAME IS OVER");
                    return;
            }
        }

        public static List<TextMeshProUGUI> GenerateTimer()
        {
            if (textMeshes != null) return textMeshes;

            textMeshes = new List<TextMeshProUGUI>();
            textMeshes.Add(UIPage.Instance.AddText(
                UIPage.Instance.GetPanel(),
                "Timer",
                "",
                new Vector2(0, 0),
                new Vector2(2510, 870),
                Color.yellow,
                48,
                TextAlignmentOptions.TopLeft
            ));

            return textMeshes;
        }

        private void Start()
        {
            GenerateTimer();
        }

        private void Update()
        {
            // In Lobby and Finished, SetUnixTarget has already written fixed text, so nothing is
            // redrawn.
            if (roundPhase == eRoundPhase.Lobby ||
                roundPhase == eRoundPhase.Finished ||
                unixTimestampTo is not long target) return;

            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long diff = target - ms;

            // Once a target passes, the phase moves to the next enum value, with the time left to
            // the stored second target passed as first_duration. The loop repeats until a target
            // lies ahead or none is left.
            while (diff < 0)
            {
                SetUnixTarget(nextUnixTimestampTo - ms, null, roundPhase + 1);

                if (unixTimestampTo is long nextTarget)
                    diff = nextTarget - ms;
                else { diff = -1; return; }
            }

            // For example, a diff of 3,725,042 gives 1 h, 2 min, 5 s and 42 ms. That shows as
            // "01:02:05" while running, or as "Starting in: 01:02:05:042" in intermission.
            long milliseconds = diff % 1000;
            long seconds = (diff / 1000) % 60;
            long minutes = (diff / 60000) % 60;
            long hours = (diff / 3600000);

            string text = hours > 0
                ? $"{hours:D2}:{minutes:D2}:{seconds:D2}"
                : $"{minutes:D2}:{seconds:D2}";

            text = roundPhase switch
            {
                eRoundPhase.Intermission => $"Starting in: {text}:{milliseconds:D3}",
                eRoundPhase.Running => text,
                _ => ""
            };

            SetText(text);
        }

        private static void SetText(string text)
        {
            // Relies on GenerateTimer having filled textMeshes, which Start does on the host
            // object.
            foreach (var tmpro in textMeshes)
            {
                tmpro.SetText(text);
            }
        }
    }
}
