/*
 * Owns one persistent screen-space overlay canvas with a fixed-size panel and builds TextMeshPro
 * labels on it. Initialize creates the single Instance and takes its font from a main-menu button,
 * so it can run only once that menu exists. AddText then creates a label under a given parent,
 * optionally on a colored background, and records it by name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TimeAttackCore.UI
{
    internal class UIPage
    {
        public static UIPage Instance;

        public const string CANVAS_OBJ_IDENTIFIER = "TimeAttackCoreUICanvas";

        private GameObject canvasObject;
        private GameObject panelObject;

        /// <summary>
        /// Labels are stored by name. AddText uses Dictionary.Add, which throws on a repeated key,
        /// so each name can be created only once.
        /// </summary>
        public Dictionary<string, GameObject> spawnedItems = new();

        private TMP_FontAsset font;

        public static void Initialize()
        {
            Instance = new();
            Instance.font = MainMenuGuiLayer.Current.PageLoadout.m_discordButton.m_texts[0].font;
        }

        public UIPage()
        {
            canvasObject = new GameObject(CANVAS_OBJ_IDENTIFIER);
            // DontDestroyOnLoad together with HideAndDontSave keeps the canvas across scene loads
            // and out of the hierarchy and saved scenes.
            Object.DontDestroyOnLoad(canvasObject);
            canvasObject.hideFlags = HideFlags.HideAndDontSave;
            canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            canvasObject.AddComponent<GraphicRaycaster>();
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            // Layout uses units of a 2560 by 1440 reference. A match value of 0.5 weighs width and
            // height equally, so at 1920 by 1080 everything scales by 0.75.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(2560f, 1440f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            panelObject = new GameObject("Panel");
            RectTransform panelRect = panelObject.AddComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(2560f, 1440f);
            panelRect.SetParent(canvasObject.transform, false);
        }

        public GameObject GetPanel()
        {
            return panelObject;
        }

        public TextMeshProUGUI AddText(GameObject parent, string name, string text, Vector2 position, Vector2 size, Color color, int fontSize = 20, 
            TextAlignmentOptions alignment = TextAlignmentOptions.Center, Color? backgroundColor = null)
        {
            GameObject textObject = new GameObject("TextElement");
            TextMeshProUGUI tmpText = textObject.AddComponent<TextMeshProUGUI>();
            tmpText.text = text;
            // Reads the font from Instance, not from this object, so Initialize must already have
            // set it.
            tmpText.font = Instance.font;
            tmpText.fontSize = fontSize;
            // Minimum and maximum are set to the same size, so auto-sizing cannot change it.
            tmpText.m_fontSizeMin = fontSize;
            tmpText.m_maxFontSize = fontSize;
            tmpText.alignment = alignment;
            tmpText.color = color;
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.sizeDelta = size;
            textRect.anchoredPosition = position;

            // With a background, the image sits at the given position under the parent and the
            // text is nested inside it, centered on it.
            if (backgroundColor != null)
            {
                GameObject backgroundObject = new GameObject("Background");
                Image backgroundImage = backgroundObject.AddComponent<Image>();
                backgroundImage.color = backgroundColor.Value;

                RectTransform backgroundRect = backgroundObject.GetComponent<RectTransform>();
                backgroundRect.anchoredPosition = position;
                backgroundRect.sizeDelta = size;

                backgroundRect.SetParent(parent.transform, false);
                textRect.SetParent(backgroundObject.transform, false);
                textRect.anchoredPosition = new Vector2(0, 0);
            }
            else
            {
                textRect.SetParent(parent.transform, false);
            }

            spawnedItems.Add(name, textObject);

            return tmpText;
        }

    }
}
