using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TimeAttackCore.UI
{
    /// <summary>
    /// One overlay canvas shared by all plugin text. Instance must exist before any AddText or
    /// GetPanel call.
    /// </summary>
    internal class UIPage
    {
        public static UIPage Instance;
        public const string CANVAS_OBJ_IDENTIFIER = "TimeAttackCoreUICanvas";
        /// <summary>
        /// Keyed by element name. Dictionary.Add throws on a repeated name, so each name can be
        /// added only once.
        /// </summary>
        public Dictionary<string, GameObject> spawnedItems = new Dictionary<string, GameObject>();

        // Components
        private GameObject canvasObject;
        private GameObject panelObject;
        private TMP_FontAsset font;

        public static void Initialize()
        {
            Instance = new UIPage();
            // Borrowed from an existing menu text, so MainMenuGuiLayer.Current must already exist
            // when this runs.
            Instance.font = MainMenuGuiLayer.Current.PageLoadout.m_discordButton.m_texts[0].font;
        }

        public UIPage()
        {
            // Create Canvas object
            canvasObject = new GameObject(CANVAS_OBJ_IDENTIFIER);
            GameObject.DontDestroyOnLoad(canvasObject);
            // Survives scene loads and is hidden from the hierarchy.
            canvasObject.hideFlags = HideFlags.HideAndDontSave;
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasObject.AddComponent<GraphicRaycaster>();
            var canvasScaler = canvasObject.AddComponent<CanvasScaler>();
            // Scales against a 2560x1440 reference. At 0.5, width and height count equally, so
            // 1920x1080 gives a scale of 0.75.
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(2560, 1440);
            canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            canvasScaler.matchWidthOrHeight = 0.5f;

            // Create Panel
            panelObject = new GameObject("Panel");
            RectTransform rectTransform = panelObject.AddComponent<RectTransform>();
            // The panel spans the whole reference resolution and is the parent for all text.
            rectTransform.sizeDelta = new Vector2(2560, 1440);
            rectTransform.SetParent(canvasObject.transform, false);
        }

        public GameObject GetPanel()
        {
            return panelObject;
        }

        public TextMeshProUGUI AddText(GameObject parent, string name, string text, Vector2 position, Vector2 size, Color color, int fontSize = 20, TextAlignmentOptions alignment = TextAlignmentOptions.Center, Color? backgroundColor = null)
        {
            GameObject textObject = new GameObject("TextElement");
            TextMeshProUGUI textMeshPro = textObject.AddComponent<TextMeshProUGUI>();
            textMeshPro.text = text;
            textMeshPro.font = Instance.font;
            textMeshPro.fontSize = fontSize;
            // The minimum and maximum are pinned to fontSize so auto-sizing cannot change the
            // size.
            textMeshPro.m_fontSizeMin = fontSize;
            textMeshPro.m_maxFontSize = fontSize;
            textMeshPro.alignment = alignment;
            textMeshPro.color = color;
            RectTransform textRectTransform = textObject.GetComponent<RectTransform>();
            textRectTransform.sizeDelta = size;
            textRectTransform.anchoredPosition = position;

            // With a background, the text is nested under the image so both move together.
            if (backgroundColor.HasValue)
            {
                GameObject backgroundObject = new GameObject("Background");
                Image backgroundImage = backgroundObject.AddComponent<Image>();
                backgroundImage.color = backgroundColor.Value;
                RectTransform backgroundRectTransform = backgroundObject.AddComponent<RectTransform>();
                backgroundRectTransform.anchoredPosition = position;
                backgroundRectTransform.sizeDelta = size;
                backgroundRectTransform.SetParent(parent.transform, false);
                textRectTransform.SetParent(backgroundObject.transform, false);
            }
            else
                textRectTransform.SetParent(parent.transform, false);

            // Registered under name, which must be unique.
            spawnedItems.Add(name, textObject);
            return textMeshPro;
        }
    } 
}
