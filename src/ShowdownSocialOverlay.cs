using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The FRIENDS top-bar button beside ACCOUNT and the full-screen friends panel it opens. Like
    /// the account overlay it creates itself at start-up and lives across scene loads.
    /// </summary>
    public sealed class ShowdownSocialOverlay : MonoBehaviour
    {
        public static ShowdownSocialOverlay Instance { get; private set; }

        private RectTransform _canvasRoot;
        private GameObject _overlay;
        private RectTransform _content;
        private Button _friendsButton;
        private bool _buttonRequestedVisible = true;

        /// <summary>
        /// The party the player is in; empty while in none.
        /// </summary>
        public string CurrentPartyId { get; private set; } = string.Empty;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (FindAnyObjectByType<ShowdownSocialOverlay>() != null) return;
            var host = new GameObject("31 SHOWDOWN - Social UI");
            DontDestroyOnLoad(host);
            host.AddComponent<ShowdownSocialOverlay>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            StartCoroutine(BuildWhenCanvasReady());
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SetButtonVisible(bool visible)
        {
            // Kept so a button built later starts in the requested state.
            _buttonRequestedVisible = visible;
            if (_friendsButton != null) _friendsButton.gameObject.SetActive(visible);
        }

        public void Close()
        {
            if (_overlay != null) _overlay.SetActive(false);
        }

        private IEnumerator BuildWhenCanvasReady()
        {
            BuildPersistentCanvas();
            BuildButton();
            BuildOverlay();
            yield break;
        }

        private void BuildPersistentCanvas()
        {
            if (_canvasRoot != null) return;
            var canvasHost = new GameObject("31 SHOWDOWN - Persistent Social Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasHost.transform.SetParent(transform, false);
            var canvas = canvasHost.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Same order as the account canvas, so the two top-bar buttons sit on one layer.
            canvas.sortingOrder = 500;
            canvas.pixelPerfect = false;
            var scaler = canvasHost.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            _canvasRoot = canvasHost.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Placed at the top right, to the right of the ACCOUNT button (which ends 330 pixels in
        /// from the edge).
        /// </summary>
        private void BuildButton()
        {
            _friendsButton = UIFactory.CreateButton(_canvasRoot, "FRIENDS", Open, UIFactory.PanelSoft, new Vector2(250f, 44f));
            var rect = _friendsButton.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-56f, -56f);
            _friendsButton.GetComponentInChildren<Text>().fontSize = 16;
            _friendsButton.transform.SetAsLastSibling();
            _friendsButton.gameObject.SetActive(_buttonRequestedVisible);
        }

        /// <summary>
        /// The backdrop blocks clicks to the screens below. The content area is left empty for
        /// the friends, requests, invites and party lists.
        /// </summary>
        private void BuildOverlay()
        {
            var back = UIFactory.CreatePanel(_canvasRoot, "Social Backdrop", new Color(0f, 0f, 0f, .84f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = back.gameObject;
            var panel = UIFactory.CreatePanel(back.transform, "Social Panel", UIFactory.Panel, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-455f, -375f), new Vector2(455f, 375f));
            var title = UIFactory.CreateText(panel.transform, "Title", "FRIENDS & PARTY", 43, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 642f);
            title.rectTransform.offsetMax = new Vector2(-30f, -26f);
            _content = UIFactory.CreateRect(panel.transform, "Social Content", Vector2.zero, Vector2.one, new Vector2(45f, 95f), new Vector2(-45f, -120f));

            var close = UIFactory.CreateButton(panel.transform, "CLOSE", Close, UIFactory.PanelSoft, new Vector2(250f, 54f));
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(.5f, 0f);
            closeRect.pivot = new Vector2(.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0f, 20f);
            _overlay.SetActive(false);
        }

        private void Open()
        {
            // Closes the account overlay first so the two full-screen panels never stack.
            ShowdownAccountOverlay.Instance?.CloseAccount();
            _overlay.SetActive(true);
            _overlay.transform.SetAsLastSibling();
        }
    }
}
