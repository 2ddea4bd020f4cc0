// A stand-in for the Unity engine's player: one game session driven by typed commands (show, click,
// hover, drag, type, key, wait, quit). The console program and the tests use it alike.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31.Player
{
    public sealed class PlayerSession
    {
        private readonly string _dataFolder;
        private Transform _hovered;

        /// <summary>dataFolder, when given, is where PlayerPrefs are kept (Application.persistentDataPath).</summary>
        public PlayerSession(string dataFolder = null)
        {
            _dataFolder = dataFolder;
        }

        /// <summary>True after quit, or once the game has asked to quit.</summary>
        public bool Ended { get; private set; }

        /// <summary>
        /// Resets the engine, boots the game and runs its first frame, which builds the screens.
        /// beforeBoot, when given, runs after the reset and before the game starts (tests set the
        /// loaded settings there).
        /// </summary>
        public void Start(Action beforeBoot = null)
        {
            EngineHost.Reset();
            if (!string.IsNullOrWhiteSpace(_dataFolder))
            {
                Application.persistentDataPath = _dataFolder;
            }
            beforeBoot?.Invoke();
            EngineHost.Boot(typeof(ShowdownApp).Assembly);
            EngineHost.RunFrame(EngineHost.FrameSeconds);
        }

        /// <summary>Carries out one command line; returns what it prints (empty when it prints nothing).</summary>
        public string Execute(string line)
        {
            string trimmed = (line ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }
            int space = trimmed.IndexOf(' ');
            string command = (space < 0 ? trimmed : trimmed.Substring(0, space)).ToLowerInvariant();
            string argument = space < 0 ? string.Empty : trimmed.Substring(space + 1).Trim();
            string output;
            switch (command)
            {
                case "show":
                    output = Show();
                    break;
                case "click":
                    output = Click(argument);
                    break;
                case "hover":
                    output = Hover(argument);
                    break;
                case "drag":
                    output = Drag(argument);
                    break;
                case "type":
                    output = Type(argument);
                    break;
                case "key":
                    output = Key(argument);
                    break;
                case "wait":
                    output = Wait(argument);
                    break;
                case "quit":
                    Ended = true;
                    output = string.Empty;
                    break;
                default:
                    output = "unknown command \"" + command + "\" (show, click TEXT [#N], hover TEXT, drag TEXT DX DY, type NAME TEXT, key KEYCODE, wait SECONDS, quit)";
                    break;
            }
            if (EngineHost.QuitRequested)
            {
                Ended = true;
            }
            return output;
        }

        /// <summary>The active UI, one line per object that shows something, indented two spaces per depth.</summary>
        private static string Show()
        {
            StringBuilder text = new StringBuilder();
            HashSet<Transform> shownWithOthers = new HashSet<Transform>();
            foreach (GameObject root in EngineHost.RootObjects)
            {
                Show(root.transform, 0, text, shownWithOthers);
            }
            return text.ToString().TrimEnd('\n');
        }

        private static void Show(Transform node, int depth, StringBuilder text, HashSet<Transform> shownWithOthers)
        {
            if (!node.gameObject.activeInHierarchy || shownWithOthers.Contains(node))
            {
                return;
            }
            string line = Describe(node.gameObject, shownWithOthers);
            if (line != null)
            {
                text.Append(' ', depth * 2).Append(line).Append('\n');
            }
            foreach (Transform child in node)
            {
                Show(child, depth + 1, text, shownWithOthers);
            }
        }

        /// <summary>What an object shows, or null; the children it shows with it (a button's label, a field's texts) are noted.</summary>
        private static string Describe(GameObject gameObject, HashSet<Transform> shownWithIt)
        {
            InputField field = gameObject.GetComponent<InputField>();
            if (field != null && field.enabled)
            {
                if (field.textComponent != null) shownWithIt.Add(field.textComponent.transform);
                if (field.placeholder != null) shownWithIt.Add(field.placeholder.transform);
                string value = field.contentType == InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
                return "{" + gameObject.name + ": " + OneLine(value) + "}";
            }
            Button button = gameObject.GetComponent<Button>();
            if (button != null && button.enabled)
            {
                Text label = LabelOf(button);
                if (label != null) shownWithIt.Add(label.transform);
                return "[" + OneLine(LabelText(button)) + "]" + (button.IsInteractable() ? string.Empty : " (off)");
            }
            Text words = gameObject.GetComponent<Text>();
            if (words != null && words.enabled && !string.IsNullOrWhiteSpace(words.text))
            {
                return OneLine(words.text);
            }
            return null;
        }

        private static string OneLine(string value) => value.Replace("\r", string.Empty).Replace("\n", " | ");

        private static Text LabelOf(Button button) => button.GetComponentInChildren<Text>();

        /// <summary>The button's child text, or its object's name when that text is blank.</summary>
        private static string LabelText(Button button)
        {
            Text label = LabelOf(button);
            return label != null && !string.IsNullOrWhiteSpace(label.text) ? label.text : button.name;
        }

        private static bool Named(Component component, string text) => (component.GetComponent<Button>() is Button button && Matches(LabelText(button), text)) || Matches(component.name, text);

        /// <summary>
        /// The candidate whose label (a button's) or object name is the text: the topmost if several;
        /// "TEXT #N" the Nth of them as show lists them; "OBJECT/LABEL" the one inside the object of
        /// that name (a row's own ◀ or ▶).
        /// </summary>
        private static T Find<T>(string target, IEnumerable<T> candidates) where T : Component
        {
            int hash = target.LastIndexOf(" #", StringComparison.Ordinal);
            int nth = hash > 0 && int.TryParse(target.Substring(hash + 2), out int number) && number > 0 ? number : 0;
            string wanted = nth > 0 ? target.Substring(0, hash) : target;
            int slash = wanted.LastIndexOf('/');
            string within = slash > 0 && slash < wanted.Length - 1 ? wanted.Substring(0, slash) : null;
            string label = within == null ? wanted : wanted.Substring(slash + 1);
            List<T> found = candidates.Where(candidate => Named(candidate, wanted) || (within != null && Named(candidate, label) && Inside(candidate.transform, within))).ToList();
            return nth > 0 ? found.ElementAtOrDefault(nth - 1) : Topmost(found);
        }

        /// <summary>Clicks the active, interactable button the text names (see Find), then runs a frame.</summary>
        private static string Click(string target)
        {
            Button button = Find(target, AllActive<Button>().Where(candidate => candidate.enabled && candidate.IsInteractable()));
            if (button == null)
            {
                return "no button \"" + target + "\"";
            }
            PointerEventData click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            // Pressing a control selects it, so a field that had the focus no longer does.
            button.Select();
            Send<IPointerClickHandler>(button, handler => handler.OnPointerClick(click));
            EngineHost.RunFrame();
            return string.Empty;
        }

        /// <summary>
        /// Moves the pointer onto the object the text names among those with pointer-enter handlers:
        /// the objects it leaves get their exit and those it enters their enter, each from the object
        /// up to the parent the two share, as the engine sends them; then a frame runs.
        /// </summary>
        private string Hover(string target)
        {
            Transform entered = Find(target, AllActive<Transform>().Where(candidate => candidate.GetComponents<IPointerEnterHandler>().Length > 0));
            if (entered == null)
            {
                return "no object to hover \"" + target + "\"";
            }
            PointerEventData pointer = new PointerEventData(EventSystem.current) { position = entered.position };
            List<Transform> leaving = Chain(_hovered);
            List<Transform> entering = Chain(entered);
            foreach (Transform node in leaving.Except(entering))
            {
                Send<IPointerExitHandler>(node, handler => handler.OnPointerExit(pointer));
            }
            foreach (Transform node in entering.Except(leaving))
            {
                Send<IPointerEnterHandler>(node, handler => handler.OnPointerEnter(pointer));
            }
            _hovered = entered;
            EngineHost.RunFrame();
            return string.Empty;
        }

        /// <summary>
        /// Drags the object the text names by DX, DY screen units from its place: begin drag, drag and
        /// end drag go to the nearest of it and its parents that has a drag handler, as the engine
        /// sends them; then a frame runs.
        /// </summary>
        private static string Drag(string argument)
        {
            string[] words = argument.Split(' ');
            if (words.Length < 3 || !float.TryParse(words[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                || !float.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
            {
                return "drag takes TEXT DX DY, not \"" + argument + "\"";
            }
            string target = string.Join(" ", words.Take(words.Length - 2));
            Transform found = Find(target, AllActive<Transform>().Where(candidate => DragHandlerOf(candidate) != null));
            if (found == null)
            {
                return "no object to drag \"" + target + "\"";
            }
            Transform dragged = DragHandlerOf(found);
            Vector2 start = found.position;
            PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = start };
            Send<IBeginDragHandler>(dragged, handler => handler.OnBeginDrag(pointer));
            pointer.delta = new Vector2(dx, dy);
            pointer.position = start + pointer.delta;
            Send<IDragHandler>(dragged, handler => handler.OnDrag(pointer));
            Send<IEndDragHandler>(dragged, handler => handler.OnEndDrag(pointer));
            EngineHost.RunFrame();
            return string.Empty;
        }

        private static Transform DragHandlerOf(Transform node) => Chain(node).FirstOrDefault(current => current.GetComponents<IDragHandler>().Length > 0);

        /// <summary>The object and its parents, the object first; empty for none.</summary>
        private static List<Transform> Chain(Transform node)
        {
            List<Transform> chain = new List<Transform>();
            for (Transform current = node; current != null; current = current.parent)
            {
                chain.Add(current);
            }
            return chain;
        }

        /// <summary>Calls the handlers of that kind on the object's active, enabled components, as the engine's event system does.</summary>
        private static void Send<T>(Component target, Action<T> call)
        {
            foreach (T handler in target.GetComponents<T>())
            {
                if (handler is Behaviour behaviour && behaviour.isActiveAndEnabled)
                {
                    Guard(() => call(handler));
                }
            }
        }

        /// <summary>
        /// Sets the text of the active input field named by the longest leading words that match its
        /// object name or placeholder, fires onValueChanged and onEndEdit, then runs a frame. The field
        /// keeps the focus, so a following `key Return` ends the edit with Enter.
        /// </summary>
        private static string Type(string argument)
        {
            string[] words = argument.Split(' ');
            for (int count = words.Length; count >= 1; count--)
            {
                string name = string.Join(" ", words.Take(count));
                InputField field = Topmost(AllActive<InputField>().Where(candidate => candidate.enabled
                    && (Matches(candidate.name, name) || (candidate.placeholder is Text placeholder && Matches(placeholder.text, name)))));
                if (field != null)
                {
                    string value = string.Join(" ", words.Skip(count));
                    field.ActivateInputField();
                    field.SetTextWithoutNotify(value);
                    Guard(() => field.onValueChanged.Invoke(field.text));
                    Guard(() => field.onEndEdit.Invoke(field.text));
                    EngineHost.RunFrame();
                    return string.Empty;
                }
            }
            return "no input field \"" + words[0] + "\"";
        }

        private static string Key(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
            {
                return "no key \"" + name + "\"";
            }
            EngineHost.PressKey(key);
            return string.Empty;
        }

        private static string Wait(string seconds)
        {
            if (!float.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value < 0f)
            {
                return "wait takes a number of seconds, not \"" + seconds + "\"";
            }
            EngineHost.RunFor(value);
            return string.Empty;
        }

        private static bool Inside(Transform node, string name) => Chain(node.parent).Any(parent => Matches(parent.name, name));

        private static bool Matches(string value, string wanted) => string.Equals(value?.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The components of that type on active objects, in hierarchy order.</summary>
        private static List<T> AllActive<T>() where T : Component
        {
            return EngineHost.RootObjects.SelectMany(root => root.GetComponentsInChildren<T>())
                .Where(component => component.gameObject.activeInHierarchy).ToList();
        }

        /// <summary>The one drawn on top: the highest canvas sorting order, then the latest in hierarchy order.</summary>
        private static T Topmost<T>(IEnumerable<T> candidates) where T : Component
        {
            return candidates.Select((candidate, index) => (candidate, index))
                .OrderBy(entry => SortingOrder(entry.candidate.transform))
                .ThenBy(entry => entry.index)
                .Select(entry => entry.candidate)
                .LastOrDefault();
        }

        private static int SortingOrder(Transform node)
        {
            for (Transform current = node; current != null; current = current.parent)
            {
                Canvas canvas = current.GetComponent<Canvas>();
                if (canvas != null && (canvas.overrideSorting || canvas.isRootCanvas))
                {
                    return canvas.sortingOrder;
                }
            }
            return 0;
        }

        /// <summary>Runs a handler the way the engine's event system does: what it throws is logged, not passed on.</summary>
        private static void Guard(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
