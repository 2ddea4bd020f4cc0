/*
 * Polls the online panel's current room state every frame and shows a lobby code row only for
 * waiting casual or teams rooms. The code starts masked. A show/hide button switches between the
 * real code and a fixed mask, and a copy button puts the real code on the system clipboard
 * whatever is currently shown. Build creates the row hidden and must run before Update does
 * anything. Whenever the room code changes, the mask is reapplied, so a new lobby never opens
 * already revealed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Casual/teams room-code display and clipboard copy affordance.
    ///
    /// The overlay stays hidden for ranked tables and while table settings are open.
    /// </summary>
    public sealed class ShowdownRoomCodeOverlay : MonoBehaviour
    {
        /// <summary>
        /// Source of the room state and the settings-panel state, both read every frame.
        /// </summary>
        private ShowdownOnlinePanel _panel;
        private GameObject _root;
        private Text _code;
        private Button _visibilityButton;
        private Image _visibilityImage;
        /// <summary>
        /// Whether the real code or the mask is shown; it is reset to false for every new code.
        /// </summary>
        private bool _revealed;
        /// <summary>
        /// Last code seen from the room, compared each frame to detect a lobby change; a null code
        /// is stored as empty.
        /// </summary>
        private string _lastCode = string.Empty;

        public void Build(RectTransform parent, ShowdownOnlinePanel panel)
        {
            _panel = panel;
            var row = UIFactory.CreateRect(parent, "Casual Room Code Row",
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            _root = row.gameObject;
            UIFactory.SetCenteredRect(row, new Vector2(120f, 408f), new Vector2(560f, 40f));

            var label = UIFactory.CreateText(row, "Label", "LOBBY CODE", 15, UIFactory.Muted,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            label.rectTransform.offsetMin = new Vector2(0f, 0f);
            label.rectTransform.offsetMax = new Vector2(-405f, 0f);
            _code = UIFactory.CreateText(row, "Code", string.Empty, 22, UIFactory.Gold,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            _code.rectTransform.offsetMin = new Vector2(138f, 0f);
            _code.rectTransform.offsetMax = new Vector2(-180f, 0f);

            var visibilityObject = new GameObject(
                "Lobby Code Visibility",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(ShowdownArtworkButtonHover));
            var visibilityRect = visibilityObject.GetComponent<RectTransform>();
            visibilityRect.SetParent(row, false);
            UIFactory.SetCenteredRect(visibilityRect, new Vector2(128f, 0f),
                new Vector2(42f, 42f));
            _visibilityImage = visibilityObject.GetComponent<Image>();
            _visibilityImage.sprite = ShowdownRankedArt.Load(
                "Buttons/Show Button 1");
            _visibilityImage.color = Color.white;
            _visibilityImage.preserveAspect = true;
            _visibilityImage.raycastTarget = true;
            _visibilityButton = visibilityObject.GetComponent<Button>();
            _visibilityButton.targetGraphic = _visibilityImage;
            // With Transition.None the Button applies no tint, so the white image color set above
            // stays fixed and only the sprite changes.
            _visibilityButton.transition = Selectable.Transition.None;
            _visibilityButton.onClick.AddListener(ToggleVisibility);

            var copy = UIFactory.CreateButton(row, "COPY CODE", CopyCode,
                UIFactory.Accent, new Vector2(108f, 32f));
            UIFactory.SetCenteredRect(copy.GetComponent<RectTransform>(), new Vector2(230f, 0f),
                new Vector2(108f, 32f));
            var text = copy.GetComponentInChildren<Text>();
            if (text != null)
                text.fontSize = 12;
            // Starts hidden; Update decides visibility from the room each frame.
            _root.SetActive(false);
        }

        private void Update()
        {
            if (_panel == null || _root == null)
                return;
            var room = _panel.CurrentRoomState;
            // Every condition must hold. For example, a casual room in "waiting" status shows the
            // row, but the same room after its status changes, or any ranked room, hides it. Mode
            // and status are compared case-insensitively.
            var visible = room != null &&
                !_panel.IsTableSettingsOpen &&
                !room.is_ranked &&
                (string.Equals(room.game_mode, "casual", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(room.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase)) &&
                string.Equals(room.status, "waiting", System.StringComparison.OrdinalIgnoreCase);
            // SetActive is called only when the state actually changes.
            if (_root.activeSelf != visible)
                _root.SetActive(visible);
            if (!visible)
                return;
            // Raised to the top on every visible frame so panels added later under the same parent
            // do not cover it.
            _root.transform.SetAsLastSibling();
            // The comparison is ordinal, so a code that differs only in letter case counts as new
            // and is masked again.
            if (!string.Equals(_lastCode, room.code, System.StringComparison.Ordinal))
            {
                _lastCode = room.code ?? string.Empty;
                _revealed = false;
                Refresh();
            }
        }

        private void ToggleVisibility()
        {
            ShowdownAudioManager.Instance?.PlayClick();
            _revealed = !_revealed;
            Refresh();
        }

        private void Refresh()
        {
            // The mask is always six bullets, so it does not reveal the length of the code.
            if (_code != null)
                _code.text = _revealed ? _lastCode ?? string.Empty : "••••••";
            if (_visibilityImage != null)
            {
                // The icon shows the hide artwork while the code is revealed and the show artwork
                // while it is masked.
                _visibilityImage.sprite = ShowdownRankedArt.Load(
                    _revealed ? "Buttons/Hide Button 1" : "Buttons/Show Button 1");
            }
        }

        private void CopyCode()
        {
            // Nothing is copied or announced while no code is known.
            if (string.IsNullOrWhiteSpace(_lastCode))
                return;
            // Copies the real code even when the display is masked.
            GUIUtility.systemCopyBuffer = _lastCode;
            if (_code != null)
            {
                _code.text = "COPIED!";
                // Each press starts its own restore coroutine, and each one ends in Refresh, so
                // overlapping presses still settle on the current masked or revealed text.
                StartCoroutine(RestoreCodeText());
            }
        }

        private IEnumerator RestoreCodeText()
        {
            // The wait uses real time, so the confirmation clears after 0.75 seconds even if
            // Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(0.75f);
            Refresh();
        }
    }
}
