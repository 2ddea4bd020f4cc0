/*
 * Animates a menu card when pointer hover, keyboard selection or gamepad focus highlights it.
 * Every event sets a few flags and a target scale through SetHighlighted, and Update eases the
 * scale toward that target each frame and pulses a gold outline and a warm tint while highlighted.
 * Update also drops the highlight once the attached Button stops being interactable. Pointer enter
 * and exit also switch the clickable cursor, and OnDisable undoes every visual change.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Shared smooth focus animation for artwork menu cards. Mouse hover, keyboard selection,
    /// and gamepad focus all drive the same glow/scale treatment.
    /// </summary>
    public sealed class ShowdownArtworkButtonHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        ISelectHandler, IDeselectHandler
    {
        private RectTransform _rect;
        private Image _image;
        private Button _button;
        private Outline _outline;
        private Vector3 _targetScale = Vector3.one;
        /// <summary>
        /// Image colour captured in Awake; removing the highlight always restores this value, which
        /// overrides any later external tint.
        /// </summary>
        private Color _baseColor = Color.white;
        private bool _highlighted;
        private bool _pressed;
        private bool _pointerInside;

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
            _image = GetComponent<Image>();
            _button = GetComponent<Button>();
            if (_image != null) { _baseColor = _image.color; }

            _outline = GetComponent<Outline>();
            // Adds an Outline when the card has none, and keeps it off until the card is
            // highlighted.
            if (_outline == null) { _outline = gameObject.AddComponent<Outline>(); }
            _outline.effectDistance = new Vector2(4f, -4f);
            _outline.useGraphicAlpha = true;
            _outline.enabled = false;
        }

        private void Update()
        {
            if (_rect == null) { return; }
            // Exponential easing scaled by unscaled time, so it works while time is paused and
            // does not depend on frame rate; at 60 fps the card covers about 28% of the remaining
            // gap per frame.
            _rect.localScale = Vector3.Lerp(_rect.localScale, _targetScale, 1f - Mathf.Exp(-20f * Time.unscaledDeltaTime));

            if (_button != null && !_button.IsInteractable())
            {
                if (_highlighted) { SetHighlighted(false); }
                return;
            }

            if (!_highlighted) { return; }
            // A pulse from 0 to 1 with a period of about 0.97 seconds, which moves the outline
            // alpha between 0.46 and 0.92.
            float pulse = 0.5f + Mathf.Sin(Time.unscaledTime * 6.5f) * 0.5f;
            if (_outline != null)
            {
                _outline.effectColor = new Color(UIFactory.Gold.r, UIFactory.Gold.g, UIFactory.Gold.b, Mathf.Lerp(0.46f, 0.92f, pulse));
            }

            if (_image != null)
            {
                var glowTint = Color.Lerp(Color.white, new Color(1f, 0.95f, 0.78f, 1f), 0.16f + 0.08f * pulse);
                // Only 18% of the way toward the warm tint, so the card's own colour stays
                // dominant.
                _image.color = Color.Lerp(_baseColor, glowTint, 0.18f);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_button != null && !_button.IsInteractable()) { return; }
            _pointerInside = true;
            // The cursor is switched on here and switched off on exit or disable, and OnDisable
            // clears it only when this card had set it.
            ShowdownClickableCursor.SetClickable(true);
            SetHighlighted(true);
            ShowdownAudioManager.Instance?.PlayHover();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _pointerInside = false;
            ShowdownClickableCursor.SetClickable(false);
            _pressed = false;
            SetHighlighted(false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_button != null && !_button.IsInteractable()) { return; }
            _pressed = true;
            // A press shrinks the card to 97.5%, and release returns it to 106% or 100% depending
            // on highlight.
            _targetScale = Vector3.one * 0.975f;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            _targetScale = _highlighted ? Vector3.one * 1.06f : Vector3.one;
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (_button != null && !_button.IsInteractable()) { return; }
            SetHighlighted(true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            // Keeps the highlight when focus leaves while the pointer is still over the card or
            // pressing it.
            if (!_pressed && !_pointerInside) { SetHighlighted(false); }
        }

        private void SetHighlighted(bool highlighted)
        {
            _highlighted = highlighted;
            _targetScale = highlighted ? Vector3.one * 1.06f : Vector3.one;
            if (_outline != null) { _outline.enabled = highlighted; }
            if (!highlighted && _image != null) { _image.color = _baseColor; }
        }

        private void OnDisable()
        {
            // Resets flags, scale, colour and outline at once, so a re-enabled card does not start
            // mid-animation or glowing.
            if (_pointerInside) { ShowdownClickableCursor.SetClickable(false); }
            _highlighted = false;
            _pressed = false;
            _pointerInside = false;
            _targetScale = Vector3.one;
            if (_rect != null) { _rect.localScale = Vector3.one; }
            if (_image != null) { _image.color = _baseColor; }
            if (_outline != null) { _outline.enabled = false; }
        }
    }
}
