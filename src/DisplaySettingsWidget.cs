/*
 * Builds a display-settings panel with mode, monitor and resolution pickers plus typed width and
 * height fields, and holds every choice in fields until ApplyAndSave is called. Build lays out the
 * rows and then reads the connected displays, which picks a monitor index and, from that, rebuilds
 * the resolution list and the text fields. The arrow buttons move the mode, display and resolution
 * indices, and changing display rebuilds the resolution list. ApplyAndSave reads the text fields,
 * clamps them, writes the choices to PlayerPrefs and runs a coroutine that moves the window to the
 * chosen monitor before calling Screen.SetResolution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Compact display controls embedded inside the options page. Changes are stored and
    /// applied only when SAVE SETTINGS is pressed.
    /// </summary>
    public sealed class DisplaySettingsWidget : MonoBehaviour
    {
        private enum DisplayModeChoice { Fullscreen, Borderless, Windowed }

        /// <summary>
        /// Monitors reported by Screen.GetDisplayLayout, and _displayIndex points into it; the list
        /// stays empty in the editor only if the layout call throws.
        /// </summary>
        private readonly List<DisplayInfo> _displays = new List<DisplayInfo>();
        /// <summary>
        /// Distinct, sorted sizes for the selected display; _resolutionIndex points into it and is
        /// clamped each time CurrentResolution is read.
        /// </summary>
        private readonly List<Vector2Int> _resolutions = new List<Vector2Int>();
        private Action<string> _notify;
        private Text _modeValue;
        private Text _displayValue;
        private Text _resolutionValue;
        private Text _displayNote;
        private InputField _widthInput;
        private InputField _heightInput;
        private DisplayModeChoice _mode;
        private int _displayIndex;
        private int _resolutionIndex;

        public static DisplaySettingsWidget Create(Transform parent, Action<string> notify)
        {
            // Stretches over the whole parent with a 22 px side inset and a 12 px top and bottom
            // inset.
            var root = UIFactory.CreateRect(parent, "Display Settings Widget", Vector2.zero, Vector2.one, new Vector2(22f, 12f), new Vector2(-22f, -12f));
            var widget = root.gameObject.AddComponent<DisplaySettingsWidget>();
            widget.Build(notify);
            return widget;
        }

        private void Build(Action<string> notify)
        {
            _notify = notify;
            // Starts from the window's current mode, so an unchanged save keeps it;
            // MaximizedWindow maps to Borderless through FromUnityMode.
            _mode = FromUnityMode(Screen.fullScreenMode);
            UIFactory.SetCenteredRect(UIFactory.CreateText(transform, "Display Title", "DISPLAY", 18, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, new Vector2(-440f, 116f), new Vector2(150f, 28f));

            CreateCycleRow("SCREEN MODE", 73f, PreviousMode, NextMode, out _modeValue);
            CreateCycleRow("DISPLAY", 28f, PreviousDisplay, NextDisplay, out _displayValue);
            CreateCycleRow("RESOLUTION", -17f, PreviousResolution, NextResolution, out _resolutionValue);
            BuildCustomResolutionRow(-62f);

            // The note must exist before RefreshDisplays runs below, because that method writes to
            // it without a null check.
            _displayNote = UIFactory.CreateText(transform, "Display Note", "Press SAVE SETTINGS below to apply display changes.", 13, new Color(1f, 1f, 1f, 0.5f), TextAnchor.MiddleLeft, FontStyle.Normal);
            UIFactory.SetCenteredRect(_displayNote.rectTransform, new Vector2(-185f, -111f), new Vector2(520f, 34f));
            UIFactory.SetCenteredRect(UIFactory.CreateButton(transform, "USE NATIVE", UseNativeResolution, UIFactory.PanelSoft, new Vector2(210f, 42f)).GetComponent<RectTransform>(), new Vector2(350f, -111f), new Vector2(210f, 42f));

            // Display detection comes after all rows are built, since it fills the width and
            // height inputs through SetManualFields.
            RefreshDisplays();
            RefreshAllLabels();
        }

        private void CreateCycleRow(string label, float y, Action previous, Action next, out Text valueText)
        {
            UIFactory.SetCenteredRect(UIFactory.CreateText(transform, label + " Label", label, 16, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, new Vector2(-395f, y), new Vector2(210f, 34f));
            UIFactory.SetCenteredRect(UIFactory.CreateButton(transform, "‹", previous, UIFactory.PanelSoft, new Vector2(42f, 36f)).GetComponent<RectTransform>(), new Vector2(-140f, y), new Vector2(42f, 36f));

            // The value box spans from x −108 to x 388 and from 18 px below to 18 px above the
            // row, sitting between the two arrow buttons.
            var valueBox = UIFactory.CreatePanel(transform, label + " Value Box", new Color(0f, 0f, 0f, 0.28f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-108f, y - 18f), new Vector2(388f, y + 18f));
            valueText = UIFactory.CreateText(valueBox.transform, "Value", string.Empty, 16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            valueText.rectTransform.offsetMin = new Vector2(10f, 0f);
            valueText.rectTransform.offsetMax = new Vector2(-10f, 0f);
            // Best fit shrinks long monitor names from 16 down to 12 points instead of clipping
            // them.
            valueText.resizeTextForBestFit = true;
            valueText.resizeTextMinSize = 12;
            valueText.resizeTextMaxSize = 16;

            UIFactory.SetCenteredRect(UIFactory.CreateButton(transform, "›", next, UIFactory.PanelSoft, new Vector2(42f, 36f)).GetComponent<RectTransform>(), new Vector2(430f, y), new Vector2(42f, 36f));
        }

        private void BuildCustomResolutionRow(float y)
        {
            UIFactory.SetCenteredRect(UIFactory.CreateText(transform, "Custom Resolution Label", "CUSTOM SIZE", 16, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, new Vector2(-395f, y), new Vector2(210f, 34f));
            _widthInput = CreateNumberInput("Width Input", new Vector2(5f, y), "WIDTH");
            UIFactory.SetCenteredRect(UIFactory.CreateText(transform, "Resolution Separator", "×", 20, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, new Vector2(122f, y), new Vector2(32f, 34f));
            _heightInput = CreateNumberInput("Height Input", new Vector2(238f, y), "HEIGHT");
            UIFactory.SetCenteredRect(UIFactory.CreateText(transform, "Custom Hint", "PX", 14, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold).rectTransform, new Vector2(376f, y), new Vector2(60f, 34f));
        }

        private InputField CreateNumberInput(string name, Vector2 position, string placeholderText)
        {
            // A 164 × 36 box centred on the given position; the input's text and placeholder are
            // its children.
            var field = UIFactory.CreatePanel(transform, name + " Background", new Color32(5, 12, 18, 255), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position + new Vector2(-82f, -18f), position + new Vector2(82f, 18f));
            var textComponent = UIFactory.CreateText(field.transform, "Text", string.Empty, 16, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            textComponent.rectTransform.offsetMin = new Vector2(8f, 0f);
            textComponent.rectTransform.offsetMax = new Vector2(-8f, 0f);
            var placeholder = UIFactory.CreateText(field.transform, "Placeholder", placeholderText, 14, new Color(1f, 1f, 1f, 0.28f), TextAnchor.MiddleCenter, FontStyle.Bold);
            placeholder.rectTransform.offsetMin = new Vector2(8f, 0f);
            placeholder.rectTransform.offsetMax = new Vector2(-8f, 0f);
            var input = field.gameObject.AddComponent<InputField>();
            input.textComponent = textComponent;
            input.placeholder = placeholder;
            input.targetGraphic = field;
            input.contentType = InputField.ContentType.IntegerNumber;
            // Five digits allow at most 99999, which ApplyDisplaySettings clamps further.
            input.characterLimit = 5;
            return input;
        }

        private void RefreshDisplays()
        {
            _displays.Clear();
            // A failing layout call only logs, leaving the list empty so every later lookup falls
            // back to the single-screen values.
            try { Screen.GetDisplayLayout(_displays); }
            catch (Exception exception) { Debug.LogWarning("Could not read the connected-display layout: " + exception.Message); }
            _displayIndex = FindCurrentDisplayIndex();
            RebuildResolutionList();
            _displayNote.text = Application.isEditor
                ? "Editor preview. Press SAVE SETTINGS; monitor movement is tested in the Windows EXE."
                : string.Format("{0} display(s). Press SAVE SETTINGS to apply.", Mathf.Max(1, _displays.Count));
        }

        /// <summary>
        /// Finds the window's monitor by matching name, width and height against the layout, and
        /// returns 0 in the editor, with no displays, on a throw or when nothing matches.
        /// </summary>
        private int FindCurrentDisplayIndex()
        {
            if (_displays.Count == 0 || Application.isEditor)
            {
                return 0;
            }

            try
            {
                var current = Screen.mainWindowDisplayInfo;
                for (int i = 0; i < _displays.Count; i++)
                {
                    var display = _displays[i];
                    if (display.name == current.name && display.width == current.width && display.height == current.height)
                    {
                        return i;
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Could not identify the current display: " + exception.Message);
            }

            return 0;
        }

        private void RebuildResolutionList()
        {
            _resolutions.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts empty so the Any() check below falls through to Screen.resolutions when the
            // display has no list or cannot be read.
            IEnumerable<Resolution> resolutions = Enumerable.Empty<Resolution>();

            // Per-display resolution data is preferred when available; otherwise fall back
            // to the current screen list.
            if (!Application.isEditor && _displayIndex >= 0 && _displayIndex < _displays.Count)
            {
                try
                {
                    var displayResolutions = _displays[_displayIndex].resolutions;
                    if (displayResolutions != null)
                    {
                        resolutions = displayResolutions;
                    }
                }
                catch (NotSupportedException)
                {
                    // Keep the fallback below; the display API is unavailable on this target.
                }
            }

            if (!resolutions.Any())
            {
                // Reached in the editor, with an out-of-range index, or when the display gave no
                // sizes.
                try { resolutions = Screen.resolutions ?? Array.Empty<Resolution>(); }
                catch (NotSupportedException) { resolutions = Enumerable.Empty<Resolution>(); }
            }

            foreach (var resolution in resolutions)
            {
                // The "WxH" key drops duplicate sizes that differ only in refresh rate, e.g.
                // 1920×1080 at 60 Hz and 144 Hz become one entry.
                string key = resolution.width + "x" + resolution.height;
                if (resolution.width > 0 && resolution.height > 0 && seen.Add(key))
                {
                    _resolutions.Add(new Vector2Int(resolution.width, resolution.height));
                }
            }

            // With nothing usable from the platform, a fixed list of common sizes is offered;
            // otherwise the native size and the current window size are added so both are always
            // choosable.
            if (_resolutions.Count == 0)
            {
                AddFallbackResolution(3840, 2160, seen);
                AddFallbackResolution(3440, 1440, seen);
                AddFallbackResolution(2560, 1440, seen);
                AddFallbackResolution(2560, 1080, seen);
                AddFallbackResolution(1920, 1080, seen);
                AddFallbackResolution(1600, 900, seen);
                AddFallbackResolution(1366, 768, seen);
                AddFallbackResolution(1280, 720, seen);
            }
            else
            {
                var native = GetNativeResolution();
                AddFallbackResolution(native.x, native.y, seen);
                AddFallbackResolution(Screen.width, Screen.height, seen);
            }

            // Largest area first; equal areas put the wider one first, e.g. 2560×1080 comes before
            // 1920×1440 (both 2,764,800).
            _resolutions.Sort((left, right) =>
            {
                int area = (right.x * right.y).CompareTo(left.x * left.y);
                return area == 0 ? right.x.CompareTo(left.x) : area;
            });

            // Selects the entry equal to the current window size, or index 0 (the largest area
            // after sorting) when none matches.
            int current = _resolutions.FindIndex(value => value.x == Screen.width && value.y == Screen.height);
            _resolutionIndex = current >= 0 ? current : 0;
            // Overwrites whatever was typed, so switching display discards a custom width and
            // height.
            SetManualFields(CurrentResolution);
        }

        private void AddFallbackResolution(int width, int height, HashSet<string> seen)
        {
            string key = width + "x" + height;
            if (seen.Add(key))
            {
                _resolutions.Add(new Vector2Int(width, height));
            }
        }

        /// <summary>
        /// Reading this also clamps _resolutionIndex back into range; with an empty list it reports
        /// the live window size.
        /// </summary>
        private Vector2Int CurrentResolution
        {
            get
            {
                if (_resolutions.Count == 0)
                {
                    return new Vector2Int(Screen.width, Screen.height);
                }

                _resolutionIndex = Mathf.Clamp(_resolutionIndex, 0, _resolutions.Count - 1);
                return _resolutions[_resolutionIndex];
            }
        }

        /// <summary>
        /// Adding 2 modulo 3 steps back one without a negative remainder, e.g. Fullscreen (0) goes
        /// to 2, Windowed.
        /// </summary>
        private void PreviousMode() { _mode = (DisplayModeChoice)(((int)_mode + 2) % 3); RefreshModeLabel(); }
        private void NextMode() { _mode = (DisplayModeChoice)(((int)_mode + 1) % 3); RefreshModeLabel(); }

        private void PreviousDisplay()
        {
            // Treating an empty list as one display keeps the modulo away from zero, so the index
            // stays 0.
            int count = Mathf.Max(1, _displays.Count);
            _displayIndex = (_displayIndex - 1 + count) % count;
            RebuildResolutionList();
            RefreshDisplayLabel();
            RefreshResolutionLabel();
        }

        private void NextDisplay()
        {
            int count = Mathf.Max(1, _displays.Count);
            _displayIndex = (_displayIndex + 1) % count;
            RebuildResolutionList();
            RefreshDisplayLabel();
            RefreshResolutionLabel();
        }

        private void PreviousResolution()
        {
            if (_resolutions.Count == 0) { return; }
            _resolutionIndex = (_resolutionIndex - 1 + _resolutions.Count) % _resolutions.Count;
            SetManualFields(CurrentResolution);
            RefreshResolutionLabel();
        }

        private void NextResolution()
        {
            if (_resolutions.Count == 0) { return; }
            _resolutionIndex = (_resolutionIndex + 1) % _resolutions.Count;
            SetManualFields(CurrentResolution);
            RefreshResolutionLabel();
        }

        /// <summary>
        /// The fields always take the native size, but the list index only moves when that size is
        /// in the list; otherwise the label keeps showing the previous entry.
        /// </summary>
        private void UseNativeResolution()
        {
            var native = GetNativeResolution();
            SetManualFields(native);
            int index = _resolutions.FindIndex(value => value.x == native.x && value.y == native.y);
            if (index >= 0) { _resolutionIndex = index; }
            RefreshResolutionLabel();
            _notify?.Invoke(string.Format("Native display size selected: {0} × {1}.", native.x, native.y));
        }

        /// <summary>
        /// Uses the selected monitor's reported width and height, falling back to
        /// Screen.currentResolution when no display entry is selected.
        /// </summary>
        private Vector2Int GetNativeResolution()
        {
            if (_displayIndex >= 0 && _displayIndex < _displays.Count)
            {
                var display = _displays[_displayIndex];
                return new Vector2Int(display.width, display.height);
            }

            var current = Screen.currentResolution;
            return new Vector2Int(current.width, current.height);
        }

        /// <summary>
        /// Public entry point for the SAVE SETTINGS action; nothing is applied or stored before
        /// this call.
        /// </summary>
        public void ApplyAndSave()
        {
            ApplyDisplaySettings();
        }

        private void ApplyDisplaySettings()
        {
            var fallback = CurrentResolution;
            // Blank or unparsable text falls back to the selected list entry, e.g. an empty width
            // with 2560×1440 selected gives 2560.
            int width = ParseDimension(_widthInput.text, fallback.x);
            int height = ParseDimension(_heightInput.text, fallback.y);
            // Limits the size to between 640×360 and 16384×8640, e.g. a typed 500 × 300 becomes
            // 640 × 360.
            width = Mathf.Clamp(width, 640, 16384);
            height = Mathf.Clamp(height, 360, 8640);

            // Mode is stored as the enum's integer (0 Fullscreen, 1 Borderless, 2 Windowed), and
            // the display index is stored as its position in the layout list.
            PlayerPrefs.SetInt("showdown_display_mode", (int)_mode);
            PlayerPrefs.SetInt("showdown_display_index", _displayIndex);
            PlayerPrefs.SetInt("showdown_display_width", width);
            PlayerPrefs.SetInt("showdown_display_height", height);
            PlayerPrefs.Save();
            // Applying runs as a coroutine because moving the window is asynchronous and must
            // finish before the resolution is set.
            StartCoroutine(ApplyRoutine(width, height, ToUnityMode(_mode)));
        }

        private IEnumerator ApplyRoutine(int width, int height, FullScreenMode mode)
        {
            if (!Application.isEditor && _displayIndex >= 0 && _displayIndex < _displays.Count)
            {
                var display = _displays[_displayIndex];
                // Places the window at the target monitor's origin; when the move returns an
                // operation, the coroutine waits for it before resizing.
                var move = Screen.MoveMainWindowTo(ref display, Vector2Int.zero);
                if (move != null)
                {
                    yield return move;
                }
            }

            Screen.SetResolution(width, height, mode);
            // Waits one frame after SetResolution before reporting, so the message follows the
            // change request.
            yield return null;
            string suffix = Application.isEditor
                ? " Display movement is tested in the Windows build."
                : string.Empty;
            _notify?.Invoke("Display applied: " + ModeLabel(_mode) + ", " + string.Format("{0} × {1}.{2}", width, height, suffix));
        }

        private int ParseDimension(string text, int fallback)
        {
            // Invariant culture with NumberStyles.Integer accepts a leading sign and surrounding
            // whitespace but no group separators.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : fallback;
        }

        private void SetManualFields(Vector2Int resolution)
        {
            // Sets the text without raising change events, so filling the fields from the list
            // fires no listeners on the inputs.
            _widthInput?.SetTextWithoutNotify(resolution.x.ToString(CultureInfo.InvariantCulture));
            _heightInput?.SetTextWithoutNotify(resolution.y.ToString(CultureInfo.InvariantCulture));
        }

        private void RefreshAllLabels() { RefreshModeLabel(); RefreshDisplayLabel(); RefreshResolutionLabel(); }

        private void RefreshModeLabel()
        {
            if (_modeValue != null) { _modeValue.text = ModeLabel(_mode); }
        }

        private void RefreshDisplayLabel()
        {
            if (_displayValue == null) { return; }
            // The editor always shows a fixed label because FindCurrentDisplayIndex forces index 0
            // there.
            if (Application.isEditor)
            {
                _displayValue.text = "DISPLAY 1 — EDITOR PREVIEW";
                return;
            }

            if (_displayIndex >= 0 && _displayIndex < _displays.Count)
            {
                var display = _displays[_displayIndex];
                // An empty or whitespace monitor name shows as "MONITOR", and the number shown is
                // the index plus one.
                string name = string.IsNullOrWhiteSpace(display.name) ? "MONITOR" : display.name.ToUpperInvariant();
                _displayValue.text = string.Format("DISPLAY {0} — {1} ", _displayIndex + 1, name)
                    + string.Format("({0} × {1})", display.width, display.height);
            }
            else
            {
                _displayValue.text = "DISPLAY 1 — CURRENT";
            }
        }

        private void RefreshResolutionLabel()
        {
            if (_resolutionValue == null) { return; }
            var resolution = CurrentResolution;
            _resolutionValue.text = string.Format("{0} × {1}", resolution.x, resolution.y);
        }

        private static string ModeLabel(DisplayModeChoice mode)
        {
            switch (mode)
            {
                case DisplayModeChoice.Fullscreen: return "FULLSCREEN";
                case DisplayModeChoice.Borderless: return "BORDERLESS";
                default: return "WINDOWED";
            }
        }

        private static FullScreenMode ToUnityMode(DisplayModeChoice mode)
        {
            switch (mode)
            {
                case DisplayModeChoice.Fullscreen: return FullScreenMode.ExclusiveFullScreen;
                case DisplayModeChoice.Borderless: return FullScreenMode.FullScreenWindow;
                default: return FullScreenMode.Windowed;
            }
        }

        private static DisplayModeChoice FromUnityMode(FullScreenMode mode)
        {
            switch (mode)
            {
                // Maximized windows fold into Borderless, so a save without changes reapplies them
                // as FullScreenWindow.
                case FullScreenMode.ExclusiveFullScreen: return DisplayModeChoice.Fullscreen;
                case FullScreenMode.FullScreenWindow:
                case FullScreenMode.MaximizedWindow:
                    return DisplayModeChoice.Borderless;
                default: return DisplayModeChoice.Windowed;
            }
        }
    }
}
