// A stand-in for the Unity engine: the UI's controls (buttons, input fields, sliders, scroll bars,
// scroll views). They hold their settings and raise their events as the engine's do; pointer and
// keyboard input reach them through the host.
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }

        /// <summary>Interactable itself and not inside a canvas group that forbids interaction.</summary>
        public bool IsInteractable()
        {
            if (!interactable)
            {
                return false;
            }
            // In this stub, every enabled CanvasGroup up to the root can forbid interaction. Unity
            // stops this walk at a group whose ignoreParentGroups is set, so the groups above it
            // have no say.
            for (Transform current = transform; current != null; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                {
                    return false;
                }
            }
            return true;
        }

        public void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click on an active, interactable button invokes onClick.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber = 2,
            Password = 7
        }

        public enum LineType
        {
            SingleLine,
            MultiLineNewline = 2
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;
        private Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);

        /// <summary>Setting the text fires onValueChanged when it changes.</summary>
        public string text
        {
            get { return _text; }
            set { SetText(value, true); }
        }

        public Text textComponent
        {
            get { return _textComponent; }
            set { _textComponent = value; ForceLabelUpdate(); }
        }

        public Graphic placeholder
        {
            get { return _placeholder; }
            set { _placeholder = value; ForceLabelUpdate(); }
        }

        /// <summary>The most characters the text takes; 0 for no limit.</summary>
        public int characterLimit { get; set; }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>Gives the field the keyboard focus.</summary>
        public void ActivateInputField()
        {
            // The focus is given at once in this stub. Unity only marks the field and activates it
            // on its next update, so there isFocused stays false until then.
            isFocused = true;
        }

        /// <summary>Enter (or the keypad's) on a focused single-line field ends the edit: the focus goes and onEndEdit fires.</summary>
        private void Update()
        {
            // Only Enter ends the edit in this stub. In Unity the edit also ends when the field is
            // deselected, and that fires onEndEdit too.
            if (isFocused && lineType == LineType.SingleLine && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                isFocused = false;
                onEndEdit.Invoke(_text);
            }
        }

        /// <summary>Shows the text in the text component (as asterisks for a password) and the placeholder only while the text is empty.</summary>
        public void ForceLabelUpdate()
        {
            if (_textComponent != null)
            {
                _textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            }
            if (_placeholder != null)
            {
                _placeholder.enabled = _text.Length == 0;
            }
        }

        /// <summary>The text as the field accepts it (one line, digits for an integer, within the limit).</summary>
        private void SetText(string value, bool notify)
        {
            value = (value ?? string.Empty).Replace("\0", string.Empty);
            if (lineType == LineType.SingleLine)
            {
                value = value.Replace("\n", string.Empty).Replace("\t", string.Empty);
            }
            if (contentType == ContentType.IntegerNumber)
            {
                StringBuilder digits = new StringBuilder();
                foreach (char c in value)
                {
                    if (char.IsDigit(c) || (c == '-' && digits.Length == 0))
                    {
                        digits.Append(c);
                    }
                }
                value = digits.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            if (value == _text)
            {
                return;
            }
            _text = value;
            if (notify)
            {
                onValueChanged.Invoke(_text);
            }
            ForceLabelUpdate();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _minValue;
        private float _maxValue = 1f;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        public float minValue
        {
            get { return _minValue; }
            set { _minValue = value; Set(_value, true); }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; Set(_value, true); }
        }

        /// <summary>Kept between minValue and maxValue; a change fires onValueChanged.</summary>
        public float value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (clamped == _value)
            {
                return;
            }
            // In this stub the fill and handle rectangles stay where they are. Unity moves their
            // anchors to show the new value.
            _value = clamped;
            if (notify)
            {
                onValueChanged.Invoke(_value);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        private float _value;
        private float _size = 0.2f;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }

        public float value
        {
            get { return _value; }
            // In this stub, setting the value moves no handle and raises no event. Unity's scroll
            // bar moves its handle and fires its onValueChanged.
            set { _value = Mathf.Clamp01(value); }
        }

        public float size
        {
            get { return _size; }
            set { _size = Mathf.Clamp01(value); }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide
        }

        private float _verticalNormalizedPosition;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>0 at the bottom, 1 at the top; the vertical scroll bar follows it.</summary>
        public float verticalNormalizedPosition
        {
            get { return _verticalNormalizedPosition; }
            set
            {
                // Only the number is kept in this stub, and the content never moves. Unity derives
                // this position from the bounds of the content and the viewport, and moves the
                // content when the position is set.
                _verticalNormalizedPosition = Mathf.Clamp01(value);
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.value = _verticalNormalizedPosition;
                }
            }
        }
    }
}
