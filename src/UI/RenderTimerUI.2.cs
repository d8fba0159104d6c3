using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.Injection;
using TimeAttackCore.Data;
using TimeAttackCore.LobbySync;
using TMPro;
using UnityEngine;

namespace TimeAttackCore.UI
{
    /// <summary>
    /// Countdown overlay. Phase and targets are static, so handlers set them and Update reads them
    /// each frame.
    /// </summary>
    internal class RenderTimerUI : MonoBehaviour
    {
        public RenderTimerUI()
        {
        }

        /// <summary>
        /// Il2CppInterop needs this pointer constructor for injected MonoBehaviours.
        /// </summary>
        public RenderTimerUI(IntPtr ptr) : base(ptr)
        {
        }

        public static void Register()
        {
            ClassInjector.RegisterTypeInIl2Cpp<RenderTimerUI>();
        }

        /// <summary>
        /// Stays null until Start calls GenerateTimer. SetText calls before that have no list to
        /// write to.
        /// </summary>
        private static List<TextMeshProUGUI> textMeshes = null;
        private static long? unixTimestampTo = 0;
        private static long? nextUnixTimestampTo = 0;
        private static eRoundPhase roundPhase;

        public static void SetUnixTarget(long? first_target, long? second_target, eRoundPhase roundPhase)
        {
            RenderTimerUI.roundPhase = roundPhase;

            // Both targets are cleared first, so phases that set none leave Update nothing to
            // count.
            unixTimestampTo = null;
            nextUnixTimestampTo = null;

            switch (roundPhase)
            {
                case eRoundPhase.Lobby:
                    SetText($"IN LOBBY");
                    break;
                case eRoundPhase.Intermission:
                    unixTimestampTo = first_target;
                    nextUnixTimestampTo = second_target;
                    break;
                case eRoundPhase.Running:
                    unixTimestampTo = first_target;
                    // Running without an end time shows fixed text instead of a countdown.
                    if (first_target == null)
                        SetText("RUN STARTED");
                    break;
                case eRoundPhase.Finished:
                    SetText("GAME IS OVER");
                    break;
            }
        }

        public static List<TextMeshProUGUI> GenerateTimer()
        {
            if (textMeshes != null)
                return textMeshes;

            textMeshes = new List<TextMeshProUGUI>();

            textMeshes.Add(
                UIPage.Instance.AddText(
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

        void Start()
        {
            GenerateTimer();
        }

        void Update()
        {
            // With no active countdown, the last set text stays on screen.
            if (roundPhase == eRoundPhase.Lobby
                || roundPhase == eRoundPhase.Finished
                || unixTimestampTo == null)
                return;

            DateTimeOffset now = DateTimeOffset.UtcNow;

            var localTime = now.ToUnixTimeMilliseconds();
            long targetTime = (unixTimestampTo ?? 0) - localTime;

            // When the target passes, the phase moves to the next eRoundPhase value, so that
            // enum's order matters. The loop covers skipping several phases at once. It returns
            // once a phase has no target.
            while (targetTime < 0)
            {
                SetUnixTarget(nextUnixTimestampTo, null, roundPhase + 1);

                if (unixTimestampTo == null) 
                    return;
                else
                    targetTime = unixTimestampTo.Value - localTime;
            }

            // 3725000 ms left shows 01:02:05. Under an hour, intermission shows milliseconds, e.g.
            // "Starting in: 02:05:430".
            long ms = targetTime % 1000;
            long secondsValue = (targetTime / 1000) % 60;
            long minutes = (targetTime / (1000 * 60)) % 60;
            long hours = (targetTime / (1000 * 60 * 60));

            string time = hours > 0 ? $"{hours:D2}:{minutes:D2}:{secondsValue:D2}" : $"{minutes:D2}:{secondsValue:D2}";
            string timer_text = roundPhase switch
            {
                eRoundPhase.Intermission => $"Starting in: {time}:{ms:D3}",
                eRoundPhase.Running => time,
                _ => ""
            };

            SetText(timer_text);
        }

        static void SetText(string text)
        {
            foreach (var textMesh in textMeshes) 
            {
                textMesh.SetText(text);
            }
        }
    }
}
