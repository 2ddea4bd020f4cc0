using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Builds the UI in code: every screen places its panels, texts and buttons through these
    /// helpers, so they share one palette, one font and the same button behaviour.
    /// </summary>
    public static class UIFactory
    {
        public static readonly Color Panel = new Color32(16, 25, 34, 250);
        public static readonly Color PanelSoft = new Color32(31, 45, 58, 250);
        public static readonly Color Accent = new Color32(40, 224, 154, 255);
        public static readonly Color Muted = new Color32(142, 160, 174, 255);
        public static readonly Color Gold = new Color32(255, 193, 67, 255);
        public static readonly Color Danger = new Color32(190, 48, 64, 255);

        private static Font _font;
        private static Sprite _roundedSprite;
        private static Sprite _circleSprite;

        /// <summary>
        /// A white rounded rectangle with 12-pixel borders, drawn once, for 9-sliced images.
        /// </summary>
        public static Sprite RoundedSprite
        {
            get
            {
                if (_roundedSprite == null) _roundedSprite = DrawRoundedSprite(32, 10f, 12f);
                return _roundedSprite;
            }
        }

        /// <summary>
        /// A white disc: a rounded square whose corner radius is half its size.
        /// </summary>
        public static Sprite CircleSprite
        {
            get
            {
                if (_circleSprite == null) _circleSprite = DrawRoundedSprite(64, 32f, 0f);
                return _circleSprite;
            }
        }

        private static Font DefaultFont
        {
            get
            {
                if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return _font;
            }
        }

        /// <summary>
        /// A screen-space canvas scaled against 1920×1080, weighing width and height alike, as the
        /// account overlay builds its own.
        /// </summary>
        public static RectTransform CreateCanvas(Transform parent, string name, int sortingOrder)
        {
            var canvasHost = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasHost.transform.SetParent(parent, false);
            var canvas = canvasHost.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = canvasHost.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            return canvasHost.GetComponent<RectTransform>();
        }

        public static RectTransform CreateRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// A plain-colour image. It stays a raycast target at any alpha, so a nearly invisible
        /// strip still receives drags and clicks.
        /// </summary>
        public static Image CreateFlatImage(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = CreateRect(parent, name, anchorMin, anchorMax, offsetMin, offsetMax);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = true;
            return image;
        }

        /// <summary>
        /// A rounded, coloured panel. Like every image it blocks clicks to what lies behind it.
        /// </summary>
        public static Image CreatePanel(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var image = CreateFlatImage(parent, name, color, anchorMin, anchorMax, offsetMin, offsetMax);
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            return image;
        }

        /// <summary>
        /// The sprite may be null; the image then shows only its colour.
        /// </summary>
        public static Image CreateSpriteImage(Transform parent, string name, Sprite sprite, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, bool preserveAspect = false)
        {
            var image = CreateFlatImage(parent, name, color, anchorMin, anchorMax, offsetMin, offsetMax);
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = preserveAspect;
            return image;
        }

        /// <summary>
        /// The text fills its parent; callers inset it through offsetMin and offsetMax. Rich text
        /// is on because screens use b, size and color tags.
        /// </summary>
        public static Text CreateText(Transform parent, string name, string text, int fontSize, Color color, TextAnchor anchor, FontStyle style = FontStyle.Normal)
        {
            var rect = CreateRect(parent, name, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var label = rect.gameObject.AddComponent<Text>();
            label.font = DefaultFont;
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = anchor;
            label.fontStyle = style;
            label.supportRichText = true;
            return label;
        }

        /// <summary>
        /// The object is named label + " Button" so screens can find it again. The hover effect
        /// is added last, after the colour is set, because it takes its rest colour from the image.
        /// </summary>
        public static Button CreateButton(Transform parent, string label, Action onClick, Color color, Vector2 size)
        {
            var rect = CreateRect(parent, label + " Button", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            rect.sizeDelta = size;
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = RoundedSprite;
            image.type = Image.Type.Sliced;
            image.color = color;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = size.x;
            layout.preferredHeight = size.y;
            var text = CreateText(rect, "Label", label, 20, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            text.rectTransform.offsetMin = new Vector2(8f, 0f);
            text.rectTransform.offsetMax = new Vector2(-8f, 0f);
            rect.gameObject.AddComponent<ButtonHoverEffect>();
            return button;
        }

        public static void SetCenteredRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Alpha falls off over one pixel at the edge of a square whose corners are rounded by
        /// radius, measured from each pixel's centre.
        /// </summary>
        private static Sprite DrawRoundedSprite(int size, float radius, float border)
        {
            var texture = new Texture2D(size, size);
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - half) - (half - radius));
                    float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - half) - (half - radius));
                    float alpha = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
        }
    }
}
