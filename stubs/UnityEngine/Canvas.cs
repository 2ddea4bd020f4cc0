// A stand-in for the Unity engine: canvases (the roots UI is drawn on; nothing is drawn), canvas
// groups and the per-graphic renderer, holding their settings.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>A canvas with no canvas above it.</summary>
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform current = transform.parent; current != null; current = current.parent)
                {
                    Canvas canvas = current.GetComponent<Canvas>();
                    if (canvas != null)
                    {
                        root = canvas;
                    }
                }
                return root;
            }
        }

        /// <summary>Screen pixels per canvas unit: what the canvas's scaler sets, else 1.</summary>
        public float scaleFactor
        {
            get
            {
                UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null ? scaler.ScaleFactorFor(Screen.width, Screen.height) : 1f;
            }
        }

        /// <summary>A root canvas covers the screen; this is its size in canvas units.</summary>
        internal Vector2 CanvasSize => new Vector2(Screen.width, Screen.height) / scaleFactor;

        /// <summary>Would bring every canvas's drawing up to date; nothing is drawn.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }
}
