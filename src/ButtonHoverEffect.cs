/*
 * Adds animated highlight feedback to a UI button on the same object, for pointer hover, pointer
 * press and keyboard or controller selection. The enter, exit, select and deselect handlers all go
 * through SetHighlighted, which sets a target scale, swaps the image between two colours and turns
 * an outline on or off. Update then eases the scale toward that target each frame and, while
 * highlighted, pulses the outline alpha and the image glow. Every timing uses unscaled time, so
 * the effect still runs when the game's time scale is zero. The clickable cursor is also switched
 * on enter and off on exit, disable or loss of interactability.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Reusable hover, press and keyboard-selection motion for native Unity buttons.
    /// Colour changes are additive rather than destructive so each button keeps its own meaning.
    /// </summary>
    public sealed class ButtonHoverEffect : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        private RectTransform _rect;
        private Image _image;
        private Button _button;
        private Outline _outline;
        private Color _baseColor;
        private Color _hoverColor;
        /// <summary>
        /// Scale the rect eases toward: 1.055 while highlighted, 0.975 while pressed, 1 otherwise.
        /// </summary>
        private Vector3 _targetScale = Vector3.one;
        private bool _highlighted;

        /// <summary>
        /// Sets the resting and highlight colours. If called before Awake, the image is not cached
        /// yet, so nothing is painted, but a non-default hover colour stops Awake from replacing
        /// the pair. If called after Awake, both colours are overwritten and the image is reset to
        /// the base colour.
        /// </summary>
        public void Configure(Color baseColor, Color hoverColor)
        {
            _baseColor = baseColor;
            _hoverColor = hoverColor;

            if (_image != null)
            {
                _image.color = _baseColor;
            }
        }

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
            _image = GetComponent<Image>();
            _button = GetComponent<Button>();

            // Reuses an existing Outline if there is one, so adding this component never stacks a
            // second outline.
            _outline = gameObject.GetComponent<Outline>();

            if (_outline == null)
            {
                _outline = gameObject.AddComponent<Outline>();
            }

            // Stronger neon selection outline
            _outline.effectColor = new Color(
                UIFactory.Accent.r,
                UIFactory.Accent.g,
                UIFactory.Accent.b,
                0.72f
            );

            _outline.effectDistance = new Vector2(3.5f, -3.5f);

            _outline.useGraphicAlpha = true;

            _outline.enabled = false;

            // A hover colour equal to default (fully transparent black) counts as unset. The
            // image's current colour then becomes the base, and the hover colour is that base
            // moved 30% toward the accent.
            if (_image != null &&
                _hoverColor == default)
            {
                _baseColor = _image.color;

                _hoverColor = Color.Lerp(
                    _baseColor,
                    UIFactory.Accent,
                    0.30f
                );
            }
        }

        private void Update()
        {
            if (_rect == null)
            {
                return;
            }

            // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives 1 − e^(−0.3) ≈ 0.26,
            // so about a quarter of the remaining gap closes each frame.
            _rect.localScale = Vector3.Lerp(
                _rect.localScale,
                _targetScale,
                1f - Mathf.Exp(-18f * Time.unscaledDeltaTime)
            );

            // A button can become non-interactable while the pointer rests on it, and no exit
            // event arrives for that. So the cursor and the highlight are released here.
            if (_button != null &&
                !_button.IsInteractable() &&
                _highlighted)
            {
                ShowdownClickableCursor.SetClickable(
                    false
                );

                SetHighlighted(false);
            }
            if (_highlighted && _outline != null)
            {
                // Pulse the neon outline

                float pulse =
                    0.5f +
                    (
                        Mathf.Sin(
                            Time.unscaledTime * 6.5f
                        ) * 0.5f
                    );

                // The pulse runs from 0 to 1 at 6.5 rad/s, about one cycle per second. The outline
                // alpha therefore swings between 0.48 and 0.90.
                _outline.effectColor =
                    new Color(
                        UIFactory.Accent.r,
                        UIFactory.Accent.g,
                        UIFactory.Accent.b,

                        Mathf.Lerp(
                            0.48f,
                            0.90f,
                            pulse
                        )
                    );

                // Subtle image glow
                if (_image != null)
                {
                    Color glow =
                        Color.Lerp(
                            _hoverColor,
                            Color.white,
                            0.06f + (0.08f * pulse)
                        );

                    // While highlighted, this replaces the plain hover colour set by
                    // SetHighlighted every frame: the hover colour is mixed 6% to 14% toward
                    // white.
                    _image.color = glow;
                }
            }
        }

        public void OnPointerEnter(
            PointerEventData eventData)
        {
            if (_button != null &&
                !_button.IsInteractable())
            {
                return;
            }

            ShowdownClickableCursor.SetClickable(
                true
            );

            SetHighlighted(true);

            ShowdownAudioManager.Instance?.PlayHover();
        }

        public void OnPointerExit(
            PointerEventData eventData)
        {
            // Runs even when the button is disabled, so the cursor can never stay stuck in its
            // clickable state.
            ShowdownClickableCursor.SetClickable(
                false
            );

            SetHighlighted(false);
        }

        public void OnPointerDown(
            PointerEventData eventData)
        {
            if (_button != null &&
                !_button.IsInteractable())
            {
                return;
            }

            _targetScale =
                Vector3.one * 0.975f;
        }

        public void OnPointerUp(
            PointerEventData eventData)
        {
            // On release, returns to the highlighted size if the pointer or selection still holds
            // the highlight, otherwise to normal size.
            _targetScale =
                _highlighted
                    ? Vector3.one * 1.055f
                    : Vector3.one;
        }

        public void OnSelect(
            BaseEventData eventData)
        {
            if (_button != null &&
                !_button.IsInteractable())
            {
                return;
            }

            // Keyboard selection highlights the button but leaves the cursor alone.
            SetHighlighted(true);
        }

        public void OnDeselect(
            BaseEventData eventData)
        {
            SetHighlighted(false);
        }

        private void SetHighlighted(
            bool highlighted)
        {
            _highlighted = highlighted;

            _targetScale =
                highlighted
                    ? Vector3.one * 1.055f
                    : Vector3.one;

            if (_image != null)
            {
                _image.color =
                    highlighted
                        ? _hoverColor
                        : _baseColor;
            }

            if (_outline != null)
            {
                _outline.enabled =
                    highlighted;
            }
        }

        /// <summary>
        /// Snaps everything back at once so a re-enabled button does not reappear enlarged or
        /// glowing. The cursor is released only if this button had taken it.
        /// </summary>
        private void OnDisable()
        {
            if (_highlighted)
            {
                ShowdownClickableCursor.SetClickable(
                    false
                );
            }

            _highlighted = false;

            _targetScale = Vector3.one;

            if (_rect != null)
            {
                _rect.localScale = Vector3.one;
            }

            if (_image != null)
            {
                _image.color = _baseColor;
            }

            if (_outline != null)
            {
                _outline.enabled = false;
            }
        }
    }
}
