/*
 * A Unity UI card widget that builds its own child image and labels, then switches between a
 * face-up, face-down or empty look. It uses sprites from ShowdownVisuals when they exist and falls
 * back to coloured panels and text otherwise. Instances must come from Create, because Build wires
 * the child references that every Show method relies on. Update eases the scale each frame toward
 * a base, hover or inspect size; inspect is turned on by a saved preference or by holding Alt. A
 * drag spawns a translucent ghost on the canvas and fires the configured callback on release only
 * if distance and direction checks pass.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed class CardView : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler,
        IPointerEnterHandler, IPointerExitHandler
    {
        private enum VisualMode { Empty, Front, Back }

        /// <summary>
        /// PlayerPrefs key shared by every card; it stores 1 when inspect mode is on and 0 when it
        /// is off.
        /// </summary>
        private const string InspectModeKey = "Showdown31.CardInspectMode";

        private Image _background;
        private Image _inner;
        private Text _rank;
        private Text _suit;
        private Text _centreSuit;
        private Text _backLabel;
        private Button _button;
        private Card _card;
        private VisualMode _mode;
        private string _backKey;
        private System.Action _dragCompleted;
        /// <summary>
        /// Either a unit vector or zero, where zero means a drag in any direction is accepted.
        /// </summary>
        private Vector2 _requiredDragDirection;
        private float _minimumDragDistance;
        private Vector2 _dragStartScreen;
        /// <summary>
        /// A second CardView parented to the canvas root; it exists only between OnBeginDrag and
        /// OnEndDrag or OnDisable.
        /// </summary>
        private CardView _dragGhost;
        private Canvas _canvas;
        private bool _dragging;
        private bool _hovered;
        private bool _hoverZoomEnabled;
        private bool _inspectable;
        private float _baseScale = 1f;
        private float _hoverScale = 1.10f;
        private float _inspectScale = 1.58f;
        /// <summary>
        /// Starts empty, so the first Show call always counts as a change of look.
        /// </summary>
        private string _lastVisualSignature = string.Empty;

        public static bool GlobalInspectEnabled => PlayerPrefs.GetInt(InspectModeKey, 0) != 0;
        public Card Card => _card;
        public RectTransform RectTransform => (RectTransform)transform;

        /// <summary>
        /// Components are passed to the GameObject constructor so they already exist when Build
        /// runs. Minimum and preferred sizes are both set to the given size so a layout group
        /// neither shrinks nor stretches the card.
        /// </summary>
        public static CardView Create(Transform parent, Vector2 size, string name = "Card")
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(LayoutElement), typeof(CardView));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.preferredWidth = size.x;
            layout.preferredHeight = size.y;
            layout.minWidth = size.x;
            layout.minHeight = size.y;
            CardView view = go.GetComponent<CardView>();
            view.Build();
            return view;
        }

        /// <summary>
        /// Must run exactly once per instance, since it creates the child objects. It ends in
        /// ShowBack, so a new card shows a back.
        /// </summary>
        private void Build()
        {
            _background = GetComponent<Image>();
            _background.sprite = UIFactory.RoundedSprite;
            _background.type = Image.Type.Sliced;
            _button = GetComponent<Button>();
            _button.transition = Selectable.Transition.ColorTint;

            // The 5-unit inset on every side leaves a rim of the background colour visible around
            // the art.
            _inner = UIFactory.CreateFlatImage(transform, "Card Art", new Color32(250, 248, 241, 255),
                Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5));
            _inner.raycastTarget = false;
            _inner.preserveAspect = true;

            _rank = UIFactory.CreateText(transform, "Rank", string.Empty, 34, Color.black, TextAnchor.UpperLeft, FontStyle.Bold);
            _rank.rectTransform.offsetMin = new Vector2(17, 0);
            _rank.rectTransform.offsetMax = new Vector2(-10, -12);
            _suit = UIFactory.CreateText(transform, "Suit", string.Empty, 29, Color.black, TextAnchor.UpperLeft, FontStyle.Bold);
            _suit.rectTransform.offsetMin = new Vector2(17, 0);
            // Rank and suit share the same left inset; the larger top offset of -51 moves the suit
            // below the rank.
            _suit.rectTransform.offsetMax = new Vector2(-10, -51);
            _centreSuit = UIFactory.CreateText(transform, "Centre Suit", string.Empty, 70, Color.black, TextAnchor.MiddleCenter, FontStyle.Bold);
            _centreSuit.rectTransform.offsetMin = new Vector2(5, 5);
            _centreSuit.rectTransform.offsetMax = new Vector2(-5, -5);
            _backLabel = UIFactory.CreateText(transform, "Back Label", "31\nSHOWDOWN", 24, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            _backLabel.rectTransform.offsetMin = new Vector2(10, 10);
            _backLabel.rectTransform.offsetMax = new Vector2(-10, -10);
            ShowBack();
        }

        public void ShowCard(Card card, bool interactable = false, System.Action<Card> clicked = null)
        {
            _mode = VisualMode.Front;
            _card = card;
            _backKey = null;
            bool red = card.Suit == CardSuit.Hearts || card.Suit == CardSuit.Diamonds;
            Color ink = red ? new Color32(211, 45, 69, 255) : new Color32(25, 31, 42, 255);
            // When an atlas sprite exists, it carries the whole face, so the rank and suit texts
            // are hidden further down.
            bool hasAtlasFront = ShowdownVisuals.TryGetCardFront(card, out Sprite frontSprite) && frontSprite != null;
            _background.color = hasAtlasFront ? new Color32(32, 43, 56, 255) : red
                ? new Color32(224, 91, 105, 255)
                : new Color32(49, 61, 78, 255);
            _inner.color = Color.white;
            _inner.sprite = hasAtlasFront ? frontSprite : null;
            _inner.type = Image.Type.Simple;
            _inner.preserveAspect = true;
            _rank.text = RankText(card.Rank);
            _suit.text = SuitText(card.Suit);
            _centreSuit.text = SuitText(card.Suit);
            _rank.color = _suit.color = ink;
            _centreSuit.color = new Color(ink.r, ink.g, ink.b, 0.18f);
            _rank.gameObject.SetActive(!hasAtlasFront);
            _suit.gameObject.SetActive(!hasAtlasFront);
            _centreSuit.gameObject.SetActive(!hasAtlasFront);
            _backLabel.gameObject.SetActive(false);
            // The lambda reads _card when the click happens, and it is null when there is no
            // callback, so SetClickAction adds no listener.
            SetClickAction(interactable, clicked == null ? (System.Action)null : () => clicked?.Invoke(_card));
            // Showing the same suit and rank again yields the same signature, so the scale is left
            // alone.
            AnimateIfVisualChanged("FRONT:" + ((int)card.Suit) + ":" + ((int)card.Rank));
        }

        public void ShowBack(string cardBackKey = null, bool interactable = false, System.Action clicked = null)
        {
            _mode = VisualMode.Back;
            // A null, empty or whitespace key falls back to the player's selected back, and the
            // resolved key is kept for drag ghosts.
            _backKey = string.IsNullOrWhiteSpace(cardBackKey) ? ShowdownVisuals.SelectedCardBackKey : cardBackKey;
            Sprite backSprite = ShowdownVisuals.GetCardBack(_backKey);
            _background.color = backSprite != null ? new Color32(28, 42, 57, 255) : new Color32(31, 55, 82, 255);
            _inner.color = backSprite != null ? Color.white : new Color32(19, 112, 89, 255);
            _inner.sprite = backSprite;
            _inner.type = Image.Type.Simple;
            _inner.preserveAspect = true;
            _rank.gameObject.SetActive(false);
            _suit.gameObject.SetActive(false);
            _centreSuit.gameObject.SetActive(false);
            // The "31 SHOWDOWN" label is the fallback art and appears only when no back sprite was
            // found.
            _backLabel.gameObject.SetActive(backSprite == null);
            _backLabel.text = "31\nSHOWDOWN";
            _backLabel.color = Color.white;
            SetClickAction(interactable, clicked);
            AnimateIfVisualChanged("BACK:" + _backKey);
        }

        public void ShowEmpty()
        {
            _mode = VisualMode.Empty;
            _background.color = new Color(1f, 1f, 1f, 0.08f);
            _inner.color = new Color(1f, 1f, 1f, 0.02f);
            _inner.sprite = null;
            _rank.gameObject.SetActive(false);
            _suit.gameObject.SetActive(false);
            _centreSuit.gameObject.SetActive(false);
            _backLabel.gameObject.SetActive(true);
            _backLabel.text = "EMPTY";
            _backLabel.color = UIFactory.Muted;
            // An empty slot can neither be clicked nor dragged.
            SetClickAction(false, null);
            ClearDrag();
            // The signature is set directly instead of through AnimateIfVisualChanged, so the
            // scale is not reset here. Any later front or back still differs from "EMPTY".
            _lastVisualSignature = "EMPTY";
        }

        public void SetMiniBackVisual(string cardBackKey = null)
        {
            ShowBack(cardBackKey, false);
            // Applied after ShowBack because ShowBack leaves the font size unchanged.
            _backLabel.fontSize = 15;
        }

        public static bool ToggleGlobalInspect()
        {
            // The result is saved at once. Every card's Update reads the preference each frame, so
            // the toggle affects all inspectable cards.
            bool enabled = !GlobalInspectEnabled;
            PlayerPrefs.SetInt(InspectModeKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            return enabled;
        }

        public void SetBaseScale(float scale)
        {
            // Example: 2.5 is clamped to 1.8. The scale is not applied while dragging or while the
            // card is being zoomed, so it does not snap away from the enlarged size Update is
            // easing toward.
            _baseScale = Mathf.Clamp(scale, 0.6f, 1.8f);
            if (!_dragging && !ShouldPreserveInspectionScale())
                transform.localScale = Vector3.one * _baseScale;
        }

        /// <summary>
        /// Uses the same hover and inspect rules as Update: a hovered card with zoom or inspect
        /// enabled counts, and so does an inspectable card with inspect active and the mouse inside
        /// its rect.
        /// </summary>
        private bool ShouldPreserveInspectionScale()
        {
            if (_hovered && (_hoverZoomEnabled || _inspectable))
                return true;
            if (!_inspectable)
                return false;
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!GlobalInspectEnabled && !altHeld)
                return false;
            var canvas = GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases need a null camera for the screen-point test; other
            // modes use the canvas's world camera.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            return RectTransformUtility.RectangleContainsScreenPoint(RectTransform, Input.mousePosition, eventCamera);
        }

        public void SetHoverZoom(bool enabled, float scale = 1.10f)
        {
            _hoverZoomEnabled = enabled;
            // Hover scale is limited to between 1 and 1.3.
            _hoverScale = Mathf.Clamp(scale, 1f, 1.3f);
        }

        public void SetInspectable(bool enabled, float scale = 1.58f)
        {
            _inspectable = enabled;
            // Inspect scale is limited to between 1.2 and 2.1.
            _inspectScale = Mathf.Clamp(scale, 1.2f, 2.1f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            // Moving the card to the last sibling draws the enlarged card above its neighbours.
            // This is skipped under a LayoutGroup, because reordering there would move the card to
            // another slot.
            if ((_hoverZoomEnabled || _inspectable)
                && (transform.parent == null || transform.parent.GetComponent<LayoutGroup>() == null))
                transform.SetAsLastSibling();
        }
        private void Update()
        {
            // Cards with neither zoom nor inspect keep whatever scale was last set.
            if (!_hoverZoomEnabled && !_inspectable)
                return;
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool inspectActive = _inspectable && (GlobalInspectEnabled || altHeld);
            bool hovered = _hovered;
            if (inspectActive)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;
                // In inspect mode the card counts as hovered whenever the mouse lies inside its
                // rect, even without a pointer-enter event.
                hovered = hovered || RectTransformUtility.RectangleContainsScreenPoint(RectTransform, Input.mousePosition, eventCamera);
            }
            float targetScale = _baseScale;
            if (hovered)
            {
                // With base 1, an active inspect gives 1.58, while hover zoom alone gives 1.10.
                // Inspect takes priority when both apply.
                float multiplier = inspectActive ? _inspectScale : (_hoverZoomEnabled ? _hoverScale : 1f);
                targetScale = _baseScale * multiplier;
            }

            // This is frame-rate-independent exponential easing. At 60 fps, dt is about 0.0167,
            // and 1 - e^-0.3 ≈ 0.26, so about a quarter of the remaining gap closes each frame.
            // Unscaled time keeps it moving even when the time scale is zero.
            transform.localScale = Vector3.Lerp(
                transform.localScale,
                Vector3.one * targetScale,
                1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
        }

        public void OnPointerExit(PointerEventData eventData) { _hovered = false; }

        public void SetClickAction(bool interactable, System.Action clicked)
        {
            _button.interactable = interactable;
            // Clearing listeners first stops repeated Show calls from stacking handlers.
            _button.onClick.RemoveAllListeners();
            if (interactable && clicked != null)
            {
                _button.onClick.AddListener(() =>
                {
                    // A click raised by the same release that ends a drag is ignored while the
                    // flag is still set.
                    if (_dragging) return;
                    ShowdownAudioManager.Instance?.PlayClick();
                    clicked();
                });
            }
        }

        public void ConfigureDrag(System.Action completed, Vector2 requiredDirection, float minimumDistance = 70f)
        {
            _dragCompleted = completed;
            // A direction shorter than 0.1 is treated as zero, which allows any direction.
            _requiredDragDirection = requiredDirection.sqrMagnitude > 0.01f ? requiredDirection.normalized : Vector2.zero;
            // Example: a distance of 10 becomes 20.
            _minimumDragDistance = Mathf.Max(20f, minimumDistance);
        }

        public void ClearDrag()
        {
            _dragCompleted = null;
            _requiredDragDirection = Vector2.zero;
            _minimumDragDistance = 0f;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag starts only after ConfigureDrag and while the button is interactable.
            if (_dragCompleted == null || !_button.interactable)
                return;

            _dragging = true;
            _hovered = false;
            _dragStartScreen = eventData.position;
            _canvas = GetComponentInParent<Canvas>();
            // Without a canvas no ghost is made, but _dragging stays set, so OnEndDrag still
            // checks the gesture.
            if (_canvas == null)
                return;

            // The ghost copies the current look, including the back key, through the same Show
            // methods.
            _dragGhost = Create(_canvas.transform, RectTransform.rect.size, "Dragged Card");
            CardMotionAnimator.RegisterTransient(_dragGhost.gameObject);
            switch (_mode)
            {
                case VisualMode.Front: _dragGhost.ShowCard(_card, false); break;
                case VisualMode.Back: _dragGhost.ShowBack(_backKey, false); break;
                default: _dragGhost.ShowEmpty(); break;
            }
            // The ghost must not start its own drags or clicks.
            _dragGhost.ClearDrag();
            _dragGhost.GetComponent<Button>().enabled = false;
            _dragGhost.transform.SetAsLastSibling();
            _dragGhost.transform.position = transform.position;
            _dragGhost.transform.localScale = Vector3.one * 1.05f;
            CanvasGroup group = _dragGhost.gameObject.AddComponent<CanvasGroup>();
            // With raycasts off, pointer events pass through the ghost to whatever lies beneath
            // it.
            group.blocksRaycasts = false;
            group.alpha = 0.94f;
            // The original card shrinks slightly while its ghost is carried.
            transform.localScale = Vector3.one * (_baseScale * 0.96f);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_dragGhost == null)
                return;
            // The screen position is written directly as world position; the two coincide on an
            // overlay canvas.
            _dragGhost.transform.position = eventData.position;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging)
                return;
            Vector2 delta = eventData.position - _dragStartScreen;
            bool longEnough = delta.magnitude >= _minimumDragDistance;
            // A dot product of at least 0.42 allows about 65 degrees either side. Example: with
            // required (0,1), a drag of (100,100) gives 0.71 and passes, while (100,20) gives
            // about 0.20 and fails.
            bool directionOkay = _requiredDragDirection == Vector2.zero
                || (delta.sqrMagnitude > 0.01f && Vector2.Dot(delta.normalized, _requiredDragDirection) >= 0.42f);

            if (_dragGhost != null)
            {
                CardMotionAnimator.UnregisterTransient(_dragGhost.gameObject);
                Destroy(_dragGhost.gameObject);
            }
            _dragGhost = null;
            // The original returns to its base scale once the ghost is gone.
            transform.localScale = Vector3.one * _baseScale;

            System.Action action = longEnough && directionOkay ? _dragCompleted : null;
            // The flag clears one frame later, so the button click fired by this release still
            // sees _dragging and does nothing.
            StartCoroutine(ReleaseDragFlag());
            if (action != null)
            {
                ShowdownAudioManager.Instance?.PlayClick();
                action();
            }
        }

        private IEnumerator ReleaseDragFlag()
        {
            yield return null;
            _dragging = false;
        }

        private void AnimateIfVisualChanged(string signature)
        {
            string value = signature ?? string.Empty;
            if (string.Equals(_lastVisualSignature, value, System.StringComparison.Ordinal))
                return;
            _lastVisualSignature = value;
            // Reset the scale only while nothing is easing it.
            if (!_hovered && !_dragging)
                transform.localScale = Vector3.one * _baseScale;
        }

        private void OnDisable()
        {
            // This stops ReleaseDragFlag, so the flag is cleared directly below instead.
            StopAllCoroutines();
            transform.localScale = Vector3.one * _baseScale;
            _dragging = false;
            _hovered = false;
            if (_dragGhost != null)
            {
                CardMotionAnimator.UnregisterTransient(_dragGhost.gameObject);
                Destroy(_dragGhost.gameObject);
                _dragGhost = null;
            }
        }

        /// <summary>
        /// Ranks other than Ace, Jack, Queen and King are shown as their enum's integer value.
        /// </summary>
        internal static string RankText(CardRank rank)
        {
            switch (rank)
            {
                case CardRank.Ace: return "A";
                case CardRank.Jack: return "J";
                case CardRank.Queen: return "Q";
                case CardRank.King: return "K";
                default: return ((int)rank).ToString();
            }
        }

        /// <summary>
        /// An unknown suit is shown as "?".
        /// </summary>
        private static string SuitText(CardSuit suit)
        {
            switch (suit)
            {
                case CardSuit.Clubs: return "♣";
                case CardSuit.Diamonds: return "♦";
                case CardSuit.Hearts: return "♥";
                case CardSuit.Spades: return "♠";
                default: return "?";
            }
        }
    }
}
