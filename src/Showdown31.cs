/*
 * Gives UI elements pointer-driven visual feedback. The hotspot component eases its own scale,
 * position and color toward targets picked from hover and press flags, and can also drive a second
 * linked image with a pulsing outline. A static helper switches to a hand cursor, drawn in code,
 * while a clickable element is hovered. The jukebox widget builds a draggable, scalable music
 * panel that polls the audio manager, and two small components pulse an accent outline. Pointer
 * handlers only set flags and target values, while each Update does the easing, so changes show
 * over several frames. Every component shares the cursor helper's single static flag.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Showdown31
{
    /// <summary>
    /// Expects a RectTransform and a Graphic on the same GameObject. Configure, Awake, OnEnable and
    /// Update all call EnsureReferences, so missing references are fetched whichever of them runs
    /// first.
    /// </summary>
    public sealed class ShowdownArtworkHotspotFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private RectTransform _rect;
        private Graphic _graphic;
        /// <summary>
        /// Rest position, read from anchoredPosition. The pressed target is this value plus
        /// _pressedOffset, and under a parent layout it is re-read every frame.
        /// </summary>
        private Vector2 _normalPosition;
        private Vector2 _targetPosition;
        private Vector3 _targetScale = Vector3.one;
        private Color _targetColor;
        /// <summary>
        /// The near-zero alpha keeps the resting overlay practically invisible.
        /// </summary>
        private Color _normalColor = new Color(1f, 1f, 1f, 0.001f);
        private Color _hoverColor = new Color(0.10f, 0.95f, 0.62f, 0.19f);
        private Color _pressedColor = new Color(0.01f, 0.08f, 0.05f, 0.44f);
        private float _hoverScale = 1.025f;
        private float _pressedScale = 0.965f;
        private Vector2 _pressedOffset = new Vector2(0f, -3f);
        private bool _hovered;
        private bool _pressed;
        /// <summary>
        /// Once Configure has run, OnEnable stops re-capturing the rest position and target color.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// True when an enabled LayoutGroup on the direct parent owns the position. Update then
        /// follows the layout and never applies the pressed offset.
        /// </summary>
        private bool _layoutControlled;
        private RectTransform _linkedRect;
        private Image _linkedImage;
        private Color _linkedBaseColor = Color.white;
        private Vector3 _linkedTargetScale = Vector3.one;
        private Color _linkedTargetColor = Color.white;
        private Outline _linkedOutline;

        /// <summary>
        /// Snaps the resting look at once (normal color, scale 1) instead of easing. It records the
        /// current anchoredPosition as rest, so call it after the element has been positioned.
        /// </summary>
        public void Configure(Color normalColor, Color hoverColor, Color pressedColor,
            float hoverScale, float pressedScale, Vector2 pressedOffset)
        {
            EnsureReferences();
            RefreshLayoutControlState();
            _normalColor = normalColor;
            _hoverColor = hoverColor;
            _pressedColor = pressedColor;
            _hoverScale = hoverScale;
            _pressedScale = pressedScale;
            _pressedOffset = pressedOffset;
            _normalPosition = _rect.anchoredPosition;
            _targetPosition = _normalPosition;
            _targetColor = _normalColor;
            _graphic.color = _normalColor;
            _rect.localScale = Vector3.one;
            _configured = true;
        }

        /// <summary>
        /// A null argument is ignored, leaving any earlier linked visual in place. The image's
        /// current color becomes the base that later tints lerp from. An existing Outline is reused
        /// or a new one is added, and it starts disabled because ApplyCurrentState turns it on only
        /// on hover or press.
        /// </summary>
        public void ConfigureLinkedVisual(Image linkedVisual)
        {
            if (linkedVisual == null)
            {
                return;
            }

            _linkedImage = linkedVisual;
            _linkedRect = linkedVisual.rectTransform;
            _linkedBaseColor = linkedVisual.color;
            _linkedTargetColor = _linkedBaseColor;
            _linkedOutline = linkedVisual.GetComponent<Outline>();
            if (_linkedOutline == null)
            {
                _linkedOutline = linkedVisual.gameObject.AddComponent<Outline>();
            }
            // The outline is offset 3.5 units right and down.
            _linkedOutline.effectDistance = new Vector2(3.5f, -3.5f);
            _linkedOutline.useGraphicAlpha = true;
            _linkedOutline.enabled = false;
        }

        private void Awake()
        {
            EnsureReferences();
        }

        private void OnEnable()
        {
            EnsureReferences();
            RefreshLayoutControlState();
            // Before Configure has run, each enable re-reads the position, so the element rests
            // where it was last placed.
            if (!_configured)
            {
                _normalPosition = _rect.anchoredPosition;
                _targetPosition = _normalPosition;
                _targetColor = _normalColor;
            }
        }

        private void Update()
        {
            EnsureReferences();
            RefreshLayoutControlState();
            // Unscaled time keeps the feedback moving while timeScale is 0. At 60 fps speed is
            // about 0.333, so each frame closes a third of the remaining gap. Lerp clamps t at 1,
            // so below 20 fps (dt of 0.05 s or more) values snap straight to target.
            float speed = 20f * Time.unscaledDeltaTime;
            _rect.localScale = Vector3.Lerp(_rect.localScale, _targetScale, speed);
            // Under layout control, the layout's position becomes both rest and target. Writing
            // anchoredPosition here would fight the layout group.
            if (_layoutControlled)
            {
                _normalPosition = _rect.anchoredPosition;
                _targetPosition = _normalPosition;
            }
            else
            {
                _rect.anchoredPosition = Vector2.Lerp(_rect.anchoredPosition, _targetPosition, speed);
            }
            _graphic.color = Color.Lerp(_graphic.color, _targetColor, speed);
            if (_linkedRect != null)
            {
                // The exponential form never reaches 1 and is frame-rate independent. At 60 fps it
                // is 1 - e^-0.333, about 0.283. The linked color below still uses speed.
                float linkedSpeed = 1f - Mathf.Exp(-20f * Time.unscaledDeltaTime);
                _linkedRect.localScale = Vector3.Lerp(_linkedRect.localScale, _linkedTargetScale, linkedSpeed);
            }

            if (_linkedImage != null)
            {
                Color linkedTarget = _linkedTargetColor;
                // The pulse runs only while hovered and not pressed. While pressed, the target is
                // the darkened _linkedTargetColor, and the outline keeps whatever color it last
                // had.
                if (_hovered && !_pressed)
                {
                    // pulse swings between 0 and 1 with a period of 2π/6.5, about 0.97 s. The tint
                    // moves 12% to 20% toward warm white, and the gold outline alpha moves from
                    // 0.42 to 0.88.
                    float pulse = 0.5f + Mathf.Sin(Time.unscaledTime * 6.5f) * 0.5f;
                    linkedTarget = Color.Lerp(_linkedBaseColor, new Color(1f, 0.95f, 0.78f, 1f), 0.12f + 0.08f * pulse);
                    if (_linkedOutline != null)
                    {
                        _linkedOutline.effectColor = new Color(UIFactory.Gold.r, UIFactory.Gold.g, UIFactory.Gold.b, Mathf.Lerp(0.42f, 0.88f, pulse));
                    }
                }
                _linkedImage.color = Color.Lerp(_linkedImage.color, linkedTarget, speed);
            }
        }

        /// <summary>
        /// The hover sound plays only if an audio manager instance exists.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            ShowdownClickableCursor.SetClickable(true);
            ShowdownAudioManager.Instance?.PlayHover();
            ApplyCurrentState();
        }

        /// <summary>
        /// Clearing _pressed here means that leaving while the button is held drops the pressed
        /// look at once.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            _pressed = false;
            ShowdownClickableCursor.SetClickable(false);
            ApplyCurrentState();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _pressed = true;
            ApplyCurrentState();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            ApplyCurrentState();
        }

        /// <summary>
        /// Press takes priority over hover. This method only picks targets; Update eases toward
        /// them. Example with the defaults while pressed: scale 0.965, position 3 units below rest,
        /// the dark pressed color, linked scale 0.985 and the linked color 8% toward black.
        /// </summary>
        private void ApplyCurrentState()
        {
            if (_pressed)
            {
                _targetScale = Vector3.one * _pressedScale;
                _targetPosition = _normalPosition + _pressedOffset;
                _targetColor = _pressedColor;
                _linkedTargetScale = Vector3.one * 0.985f;
                _linkedTargetColor = Color.Lerp(_linkedBaseColor, Color.black, 0.08f);
                if (_linkedOutline != null)
                {
                    _linkedOutline.enabled = true;
                }
                return;
            }

            if (_hovered)
            {
                _targetScale = Vector3.one * _hoverScale;
                // Hover keeps the rest position; only press applies the offset.
                _targetPosition = _normalPosition;
                _targetColor = _hoverColor;
                _linkedTargetScale = Vector3.one * 1.055f;
                _linkedTargetColor = _linkedBaseColor;
                if (_linkedOutline != null)
                {
                    _linkedOutline.enabled = true;
                }
                return;
            }

            _targetScale = Vector3.one;
            _targetPosition = _normalPosition;
            _targetColor = _normalColor;
            _linkedTargetScale = Vector3.one;
            _linkedTargetColor = _linkedBaseColor;
            if (_linkedOutline != null)
            {
                _linkedOutline.enabled = false;
            }
        }

        /// <summary>
        /// Update does not run while disabled, so everything snaps back to rest here. The early
        /// return covers the case where references were never fetched.
        /// </summary>
        private void OnDisable()
        {
            if (_rect == null || _graphic == null)
            {
                return;
            }

            // The cursor flag is global, so it is released only if this element set it. That
            // avoids resetting a cursor owned by another hovered element.
            if (_hovered)
            {
                ShowdownClickableCursor.SetClickable(false);
            }
            _hovered = false;
            _pressed = false;
            _targetScale = Vector3.one;
            _targetPosition = _normalPosition;
            _targetColor = _normalColor;
            _rect.localScale = Vector3.one;
            // Under a layout, the position is left to the layout group.
            if (!_layoutControlled)
            {
                _rect.anchoredPosition = _normalPosition;
            }
            _graphic.color = _normalColor;
            if (_linkedRect != null)
            {
                _linkedRect.localScale = Vector3.one;
            }
            if (_linkedImage != null)
            {
                _linkedImage.color = _linkedBaseColor;
            }
            if (_linkedOutline != null)
            {
                _linkedOutline.enabled = false;
            }
        }

        /// <summary>
        /// Only the direct parent is checked, and a disabled LayoutGroup does not count. Update
        /// calls this every frame, so toggling the layout takes effect on the next frame.
        /// </summary>
        private void RefreshLayoutControlState()
        {
            LayoutGroup parentGroup = transform.parent != null
                ? transform.parent.GetComponent<LayoutGroup>()
                : null;
            _layoutControlled = parentGroup != null && parentGroup.enabled;
        }

        private void EnsureReferences()
        {
            if (_rect == null) _rect = GetComponent<RectTransform>();
            if (_graphic == null) _graphic = GetComponent<Graphic>();
        }
    }

    /// <summary>
    /// A single static flag serves all callers and calls are not counted. The latest call decides
    /// the cursor, so one element's exit restores the default cursor whatever other elements are
    /// doing.
    /// </summary>
    public static class ShowdownClickableCursor
    {
        private static Texture2D _handCursor;
        private static bool _clickable;

        public static void SetClickable(bool clickable)
        {
            // Repeating the current value does nothing, so Cursor.SetCursor runs only on a change.
            if (_clickable == clickable) return;
            _clickable = clickable;
            if (!clickable)
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                return;
            }
            // The texture is built once, on the first switch to clickable, and reused after that.
            if (_handCursor == null) _handCursor = BuildHandCursor();
            // The hotspot is measured from the texture's top-left corner. At (12, 2) it sits just
            // above the finger tops, which begin at shape row 3.
            Cursor.SetCursor(_handCursor, new Vector2(12f, 2f), CursorMode.Auto);
        }

        private static Texture2D BuildHandCursor()
        {
            // The texture is 32x32 RGBA with no mipmaps. Point filtering keeps the pixel-art edges
            // crisp.
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "31 Showdown Clickable Cursor";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;

            var transparent = new Color32(0, 0, 0, 0);
            var outline = new Color32(20, 22, 24, 255);
            var fill = new Color32(245, 244, 236, 255);
            var accent = new Color32(255, 193, 67, 255);
            var pixels = new Color32[32 * 32];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = transparent;

            // shape[x, y] counts y downward from the top. The glove is the union of the filled
            // rectangles below.
            var shape = new bool[32, 32];
            Fill(shape, 10, 12, 12, 29); // palm/back of glove
            Fill(shape, 11, 13, 28, 30); // wrist
            Fill(shape, 9, 22, 8, 18);   // thumb and top fingers
            Fill(shape, 13, 16, 15, 23); // index
            Fill(shape, 16, 19, 14, 21); // middle
            Fill(shape, 19, 22, 12, 19); // ring
            Fill(shape, 22, 25, 10, 17); // little finger
            Fill(shape, 6, 11, 11, 16);  // thumb
            Fill(shape, 7, 13, 8, 13);   // thumb top overlap
            Fill(shape, 11, 22, 3, 10);  // finger tops overlap

            // Outline pass: every empty pixel in the 8-neighbourhood of a shape pixel is colored
            // outline, giving a one-pixel border. Filled pixels are skipped by the shape check, so
            // the order against the fill pass does not matter.
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    if (!shape[x, y]) continue;
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = x + ox, ny = y + oy;
                            if (nx < 0 || nx >= 32 || ny < 0 || ny >= 32 || shape[nx, ny]) continue;
                            // (31 - ny) flips the shape's top-down rows into the bottom-up row
                            // order that SetPixels32 uses.
                            pixels[(31 - ny) * 32 + nx] = outline;
                        }
                    }
                }
            }

            // Fill pass: the glove body is painted over its own cells, flipped the same way.
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    if (shape[x, y]) pixels[(31 - y) * 32 + x] = fill;

            // Three accent pixels go on the wrist. The shape's rows count from the top, texture
            // rows from the bottom, so shape row y is texture row 31 - y.
            pixels[(31 - 29) * 32 + 11] = accent;
            pixels[(31 - 29) * 32 + 12] = accent;
            pixels[(31 - 28) * 32 + 11] = accent;

            texture.SetPixels32(pixels);
            // Apply uploads the pixels to the GPU without generating mipmaps and keeps the texture
            // readable.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Bounds are inclusive and clamped into the grid. For example, Fill(shape, 10, 12, 12, 29)
        /// sets x 10..12 and y 12..29, which is 3 × 18 = 54 cells. If min ends up greater than max,
        /// nothing is set.
        /// </summary>
        private static void Fill(bool[,] shape, int minX, int maxX, int minY, int maxY)
        {
            int width = shape.GetLength(0);
            int height = shape.GetLength(1);
            minX = Mathf.Clamp(minX, 0, width - 1);
            maxX = Mathf.Clamp(maxX, 0, width - 1);
            minY = Mathf.Clamp(minY, 0, height - 1);
            maxY = Mathf.Clamp(maxY, 0, height - 1);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                    shape[x, y] = true;
        }
    }

    /// <summary>
    /// A toggle button sits over a panel that starts hidden. Both drag handles move the root and
    /// store its position under PositionKey, while the − and + buttons store a scale under
    /// ScaleKey.
    /// </summary>
    public sealed class ShowdownJukeboxWidget : MonoBehaviour
    {
        private const string PositionKey = "Showdown31.MusicWidgetPosition";
        private const string ScaleKey = "Showdown31.MusicWidgetScale";

        private RectTransform _rootRect;
        private GameObject _panel;
        private Text _track;
        private Button _play;
        private Button _pause;
        private float _nextRefresh;

        /// <summary>
        /// The widget is anchored 22 units right of and 102 units below the root's top-left corner.
        /// Its own Canvas, with override sorting at order 500, draws it above canvases with lower
        /// orders. The GraphicRaycaster lets its buttons receive clicks on that nested canvas.
        /// Build runs immediately.
        /// </summary>
        public static ShowdownJukeboxWidget Create(RectTransform root)
        {
            var go = new GameObject("Music Jukebox");
            go.transform.SetParent(root, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(22f, -102f);
            rect.sizeDelta = new Vector2(56f, 44f);
            var canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            go.AddComponent<GraphicRaycaster>();
            var widget = go.AddComponent<ShowdownJukeboxWidget>();
            widget.Build();
            return widget;
        }

        private void Build()
        {
            _rootRect = GetComponent<RectTransform>();
            var button = UIFactory.CreateButton(transform, "♫", Toggle,
                new Color32(20, 39, 51, 250), new Vector2(56f, 44f));
            var buttonRect = button.GetComponent<RectTransform>();
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(0f, 1f);
            buttonRect.pivot = new Vector2(0f, 1f);
            buttonRect.anchoredPosition = Vector2.zero;
            button.GetComponentInChildren<Text>().fontSize = 25;
            // Both drag handles get _rootRect, so dragging either moves the whole widget.
            button.gameObject.AddComponent<ShowdownWidgetDragHandle>().Configure(_rootRect, PositionKey);

            var panel = UIFactory.CreatePanel(transform, "Jukebox Panel",
                new Color32(9, 16, 23, 250), new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, Vector2.zero);
            var panelRect = panel.rectTransform;
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            // The panel hangs 52 units below the root's top, under the 44-unit button with an
            // 8-unit gap.
            panelRect.anchoredPosition = new Vector2(0f, -52f);
            panelRect.sizeDelta = new Vector2(500f, 198f);
            _panel = panel.gameObject;

            var moveHandle = UIFactory.CreateFlatImage(panel.transform, "Music Move Handle",
                new Color(1f, 1f, 1f, 0.035f), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -38f), Vector2.zero);
            moveHandle.gameObject.AddComponent<ShowdownWidgetDragHandle>().Configure(_rootRect, PositionKey);
            var moveLabel = UIFactory.CreateText(moveHandle.transform, "Move Label",
                "MUSIC  •  DRAG THIS BAR TO MOVE", 13, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            moveLabel.rectTransform.offsetMin = new Vector2(14f, 0f);
            // The 150-unit right inset keeps the label clear of the − and + buttons at the bar's
            // right end.
            moveLabel.rectTransform.offsetMax = new Vector2(-150f, 0f);
            moveLabel.raycastTarget = false;

            // Each press steps the stored scale by 0.1, kept within 0.7–1.5 by AdjustScale.
            SetTopRight(UIFactory.CreateButton(panel.transform, "−", () => AdjustScale(-0.1f), UIFactory.PanelSoft, new Vector2(40f, 30f)), -62f);
            SetTopRight(UIFactory.CreateButton(panel.transform, "+", () => AdjustScale(0.1f), UIFactory.PanelSoft, new Vector2(40f, 30f)), -16f);

            var heading = UIFactory.CreateText(panel.transform, "Heading", "NOW PLAYING", 13,
                UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            SetTopRow(heading.rectTransform, -48f, 22f, 18f);

            _track = UIFactory.CreateText(panel.transform, "Track", "NO TRACK", 17, Color.white,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            _track.horizontalOverflow = HorizontalWrapMode.Wrap;
            _track.verticalOverflow = VerticalWrapMode.Truncate;
            SetTopRow(_track.rectTransform, -76f, 34f, 18f);

            // childControlWidth and childControlHeight are off, so each button keeps its 102x40
            // size. Four buttons plus three gaps take 4 × 102 + 3 × 8 = 432 units, which fits the
            // 444-unit row.
            var controls = UIFactory.CreateRect(panel.transform, "Controls", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, Vector2.zero);
            controls.pivot = new Vector2(0.5f, 1f);
            controls.anchoredPosition = new Vector2(0f, -126f);
            controls.sizeDelta = new Vector2(444f, 42f);
            var layout = controls.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = false;
            layout.childControlHeight = false;

            // Refresh shows only one of play and pause, based on the playing state. Each action
            // refreshes right away instead of waiting up to 0.25 s for Update.
            _play = CreateControl(controls, "▶", () => { ShowdownAudioManager.Instance?.JukeboxPlay(); Refresh(); },
                UIFactory.Accent);
            _pause = CreateControl(controls, "Ⅱ", () => { ShowdownAudioManager.Instance?.JukeboxPause(); Refresh(); },
                UIFactory.Gold);
            CreateControl(controls, "■", () => { ShowdownAudioManager.Instance?.JukeboxStop(); Refresh(); }, UIFactory.PanelSoft);
            CreateControl(controls, "▶▶", () => { ShowdownAudioManager.Instance?.JukeboxNext(); Refresh(); },
                new Color32(51, 99, 164, 255));

            // The saved scale is applied at build time, and the panel starts closed.
            ApplyScale();
            _panel.SetActive(false);
            Refresh();
        }

        private static void SetTopRight(Button button, float x)
        {
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(x, -4f);
            button.GetComponentInChildren<Text>().fontSize = 18;
        }

        /// <summary>
        /// top is measured downward from the top edge. A negative sizeDelta width insets both
        /// sides; with padding 18 the row spans the parent's width minus 36.
        /// </summary>
        private static void SetTopRow(RectTransform rect, float top, float height, float horizontalPadding)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, top);
            rect.sizeDelta = new Vector2(-(horizontalPadding * 2f), height);
        }

        private static Button CreateControl(Transform parent, string label, Action action, Color color)
        {
            var button = UIFactory.CreateButton(parent, label, action, color, new Vector2(102f, 40f));
            button.GetComponentInChildren<Text>().fontSize = 18;
            return button;
        }

        /// <summary>
        /// Polls at most four times a second on unscaled time. _nextRefresh starts at 0, so the
        /// first frame refreshes.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        private void Toggle()
        {
            if (_panel == null) return;
            _panel.SetActive(!_panel.activeSelf);
            transform.SetAsLastSibling();
            Refresh();
        }

        /// <summary>
        /// Works from the stored value, not the current localScale, clamps it, saves to disk and
        /// then applies it. Example: 1.45 + 0.1 clamps to 1.5, and further presses stay there.
        /// </summary>
        private void AdjustScale(float amount)
        {
            float value = Mathf.Clamp(PlayerPrefs.GetFloat(ScaleKey, 1f) + amount, 0.7f, 1.5f);
            PlayerPrefs.SetFloat(ScaleKey, value);
            PlayerPrefs.Save();
            ApplyScale();
        }

        private void ApplyScale()
        {
            if (_rootRect == null) return;
            // Clamping again keeps any out-of-range stored value within 0.7–1.5.
            float scale = Mathf.Clamp(PlayerPrefs.GetFloat(ScaleKey, 1f), 0.7f, 1.5f);
            _rootRect.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// With no audio manager, the display is left unchanged. A blank or whitespace track name
        /// shows NO TRACK.
        /// </summary>
        private void Refresh()
        {
            var audio = ShowdownAudioManager.Instance;
            if (audio == null || _track == null) return;
            string trackName = audio.CurrentTrackName;
            _track.text = string.IsNullOrWhiteSpace(trackName) ? "NO TRACK" : trackName;
            bool playing = audio.IsMusicPlaying;
            if (_play != null) _play.gameObject.SetActive(!playing);
            if (_pause != null) _pause.gameObject.SetActive(playing);
        }
    }

    /// <summary>
    /// Pulses whenever enabled, with no hover condition. The image tint, the outline alpha and the
    /// scale all share one sine pulse with a period of 2π/6.25, about 1.005 s. The base color
    /// captured in Awake is restored in OnDisable.
    /// </summary>
    public sealed class ShowdownSelectionGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private Image _image;
        private Outline _outline;
        private RectTransform _rect;
        private Color _baseColor;

        private void Awake()
        {
            _image = GetComponent<Image>();
            _rect = GetComponent<RectTransform>();
            if (_image != null) _baseColor = _image.color;
            _outline = GetComponent<Outline>();
            // An existing Outline is reused; otherwise one is added.
            if (_outline == null) _outline = gameObject.AddComponent<Outline>();
            _outline.effectDistance = new Vector2(3f, -3f);
            _outline.useGraphicAlpha = true;
            _outline.enabled = true;
        }

        private void Update()
        {
            float pulse = 0.5f + Mathf.Sin(Time.unscaledTime * 6.25f) * 0.5f;
            if (_outline != null)
            {
                _outline.effectColor = new Color(
                    UIFactory.Accent.r,
                    UIFactory.Accent.g,
                    UIFactory.Accent.b,
                    Mathf.Lerp(0.50f, 0.98f, pulse));
            }

            if (_image != null)
            {
                // The tint moves 10% to 28% toward Accent, and the scale below grows by at most
                // 1.8%.
                _image.color = Color.Lerp(_baseColor, UIFactory.Accent, Mathf.Lerp(0.10f, 0.28f, pulse));
            }

            if (_rect != null)
            {
                float scale = Mathf.Lerp(1f, 1.018f, pulse);
                _rect.localScale = new Vector3(scale, scale, 1f);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            ShowdownClickableCursor.SetClickable(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ShowdownClickableCursor.SetClickable(false);
        }

        /// <summary>
        /// Turns back on the outline that OnDisable switched off.
        /// </summary>
        private void OnEnable()
        {
            if (_outline != null) _outline.enabled = true;
        }

        /// <summary>
        /// Releases the global cursor flag whether or not this element was hovered, unlike the
        /// hotspot, which checks its hover flag first.
        /// </summary>
        private void OnDisable()
        {
            ShowdownClickableCursor.SetClickable(false);
            if (_image != null) _image.color = _baseColor;
            if (_rect != null) _rect.localScale = Vector3.one;
            if (_outline != null) _outline.enabled = false;
        }
    }

    /// <summary>
    /// Awake always adds a new Outline rather than reusing one. useGraphicAlpha is false, so the
    /// outline's alpha does not depend on the graphic's alpha.
    /// </summary>
    public sealed class ShowdownTeamCardHighlight : MonoBehaviour
    {
        private Outline _outline;
        private bool _highlighted;

        private void Awake()
        {
            _outline = gameObject.AddComponent<Outline>();
            _outline.useGraphicAlpha = false;
            _outline.effectDistance = new Vector2(4f, -4f);
            _outline.enabled = false;
        }

        public void SetHighlighted(bool highlighted)
        {
            _highlighted = highlighted;
            if (_outline != null) _outline.enabled = highlighted;
        }

        /// <summary>
        /// Update does nothing while not highlighted, so a hidden outline keeps its last color.
        /// While highlighted, alpha pulses from 0.62 to 1 with a period of 2π/5.5, about 1.14 s.
        /// </summary>
        private void Update()
        {
            if (!_highlighted || _outline == null) return;
            float pulse = 0.5f + Mathf.Sin(Time.unscaledTime * 5.5f) * 0.5f;
            _outline.effectColor = new Color(
                UIFactory.Accent.r,
                UIFactory.Accent.g,
                UIFactory.Accent.b,
                Mathf.Lerp(0.62f, 1f, pulse));
        }
    }
}
