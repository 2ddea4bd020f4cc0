/*
 * Two Unity components: a bootstrap that creates one persistent object before the first scene
 * loads, and an overlay for listing the human players at the current online table and reporting
 * one of them. The overlay is built once through Build, which takes the canvas root and the online
 * panel. After that, Update drives it each frame from the panel's HasActiveRoom and
 * CurrentRoomState. Selection lives in _selected and _reason, is reset on every open, and is read
 * by Submit, which runs SubmitRoutine as a coroutine against the online API. _busy and _openCount
 * keep that coroutine in step with the user closing and reopening the overlay.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The very low execution order places this script's lifecycle callbacks ahead of default-order
    /// scripts in the same phase.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class ShowdownOnlineRuntimeBootstrap : MonoBehaviour
    {
        private const string ProductionApiUrl = "https://api.gameserver.example/v1";

        /// <summary>
        /// BeforeSceneLoad makes Unity call this once at startup, before the first scene's objects
        /// are awake, so the bootstrap exists from the very start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Guards against a second instance, for example when one was already placed in a scene
            // or created earlier in the session.
            if (FindAnyObjectByType<ShowdownOnlineRuntimeBootstrap>() != null)
            {
                return;
            }

            GameObject bootstrap = new GameObject("31 SHOWDOWN - Online Runtime Bootstrap");
            // DontDestroyOnLoad keeps the object and its component alive across scene changes, so
            // it is created only once per run.
            DontDestroyOnLoad(bootstrap);
            bootstrap.AddComponent<ShowdownOnlineRuntimeBootstrap>();
        }

        private void Awake()
        {
            // Keeps the game updating while the window is unfocused, so an online session keeps
            // running when the player switches away.
            Application.runInBackground = true;

            Debug.Log("31 Showdown online runtime ready. Platform="
                + Application.platform
                + ", Version=" + Application.version
                + ", API=" + ProductionApiUrl);
        }
    }

    public sealed class ShowdownPlayerReportOverlay : MonoBehaviour
    {
        /// <summary>
        /// The order here fixes each reason button's index and grid position. Each text is also
        /// what NormalizeReason turns into the value sent to the server.
        /// </summary>
        private static readonly string[] Reasons =
        {
            "CHEATING / BOOSTING",
            "HARASSMENT",
            "OFFENSIVE CHAT",
            "AFK / GRIEFING",
            "EXPLOIT ABUSE",
            "OTHER"
        };

        private RectTransform _rootCanvas;
        private ShowdownOnlinePanel _panel;
        private ShowdownAccountManager _account;
        private ShowdownOnlineApi _api;
        private Button _openButton;
        private GameObject _overlay;
        private RectTransform _playerList;
        private Text _selectedName;
        private Text _status;
        private InputField _details;
        private Button[] _reasonButtons;
        /// <summary>
        /// Refers to the member object captured from the last player list. Matching in
        /// RefreshPlayers goes by member_id, so the highlight follows the player across list
        /// rebuilds.
        /// </summary>
        private OnlineRoomMember _selected;
        private string _reason = string.Empty;
        /// <summary>
        /// Unscaled-time moment after which Update may rebuild the player list again. This limits
        /// refreshes to one per second while the overlay is open.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// True while a report request is running. Submit ignores clicks during that time, so the
        /// same report can't be sent twice.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Counts how many times the overlay has been opened. SubmitRoutine compares it to decide
        /// whether it may still auto-close the overlay.
        /// </summary>
        private int _openCount;

        /// <summary>
        /// Must run before anything else. Update returns early until _panel and _openButton are set
        /// here. The API client is built from the account manager's config, and that same manager
        /// later supplies the access token.
        /// </summary>
        public void Build(RectTransform root, ShowdownOnlinePanel panel)
        {
            _rootCanvas = root;
            _panel = panel;
            _account = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownOnlineApi(_account.Config);

            _openButton = UIFactory.CreateButton(root, "PLAYERS / REPORT", Toggle, UIFactory.PanelSoft, new Vector2(190, 42));
            RectTransform buttonRect = _openButton.GetComponent<RectTransform>();
            // Anchors and pivots the button at the bottom-right corner of the root. The position
            // then places it 28 units in from the right and 78 up from the bottom.
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(1, 0);
            buttonRect.pivot = new Vector2(1, 0);
            buttonRect.anchoredPosition = new Vector2(-28, 78);
            _openButton.interactable = true;
            Text label = _openButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = 14;
            }

            BuildOverlay();
            // Starts hidden. Update shows it only while the panel reports an active room.
            _openButton.gameObject.SetActive(false);
        }

        private void BuildOverlay()
        {
            // Full-screen, semi-transparent backdrop stretched over the root. It is the object
            // shown and hidden as "the overlay", so the modal and everything inside it toggle with
            // it.
            Image backdrop = UIFactory.CreatePanel(_rootCanvas, "Player Report Backdrop",
                new Color(0f, 0f, 0f, 0.78f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = backdrop.gameObject;

            Image modal = UIFactory.CreatePanel(backdrop.transform, "Player Report Modal",
                new Color32(12, 25, 29, 252), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                Vector2.zero, Vector2.zero);
            // The modal is a 980 by 690 box centered on screen. The list and report panels below
            // are placed relative to its center.
            UIFactory.SetCenteredRect(modal.rectTransform, Vector2.zero, new Vector2(980, 690));

            Text title = UIFactory.CreateText(modal.transform, "Title", "PLAYERS & REPORT", 32, UIFactory.Gold,
                TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(26, 620);
            title.rectTransform.offsetMax = new Vector2(-26, -20);

            Text help = UIFactory.CreateText(modal.transform, "Help",
                "Select a player, choose a reason, add details if needed, then submit.", 15,
                UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Normal);
            help.rectTransform.offsetMin = new Vector2(26, 580);
            help.rectTransform.offsetMax = new Vector2(-26, -65);

            Image listPanel = UIFactory.CreatePanel(modal.transform, "Player List Panel",
                new Color(1, 1, 1, 0.04f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Left column: shifted 290 units left of center. Paired with the report panel, which
            // is shifted 205 right.
            UIFactory.SetCenteredRect(listPanel.rectTransform, new Vector2(-290, -5), new Vector2(330, 490));

            Text listTitle = UIFactory.CreateText(listPanel.transform, "List Title", "PLAYERS", 20,
                Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            listTitle.rectTransform.offsetMin = new Vector2(12, 438);
            listTitle.rectTransform.offsetMax = new Vector2(-12, -14);

            // The container that RefreshPlayers empties and refills. Its vertical layout stacks
            // the buttons top-down at their own preferred heights, while stretching them to the
            // full width.
            _playerList = UIFactory.CreateRect(listPanel.transform, "Player Buttons",
                Vector2.zero, Vector2.one, new Vector2(14, 18), new Vector2(-14, -60));
            VerticalLayoutGroup playerLayout = _playerList.gameObject.AddComponent<VerticalLayoutGroup>();
            playerLayout.spacing = 8;
            playerLayout.padding = new RectOffset(4, 4, 4, 4);
            playerLayout.childAlignment = TextAnchor.UpperCenter;
            playerLayout.childControlWidth = true;
            playerLayout.childForceExpandWidth = true;
            playerLayout.childControlHeight = false;
            playerLayout.childForceExpandHeight = false;

            Image reportPanel = UIFactory.CreatePanel(modal.transform, "Report Details Panel",
                new Color(1, 1, 1, 0.04f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(reportPanel.rectTransform, new Vector2(205, -5), new Vector2(600, 490));

            _selectedName = UIFactory.CreateText(reportPanel.transform, "Selected Player",
                "SELECT A PLAYER", 23, UIFactory.Accent, TextAnchor.UpperCenter, FontStyle.Bold);
            _selectedName.rectTransform.offsetMin = new Vector2(18, 432);
            _selectedName.rectTransform.offsetMax = new Vector2(-18, -15);

            _reasonButtons = new Button[Reasons.Length];
            Text reasonLabel = UIFactory.CreateText(reportPanel.transform, "Reason Label", "REPORT REASON", 15,
                UIFactory.Muted, TextAnchor.UpperLeft, FontStyle.Bold);
            reasonLabel.rectTransform.offsetMin = new Vector2(24, 386);
            reasonLabel.rectTransform.offsetMax = new Vector2(-24, -58);

            // Lays out six buttons in a two-column grid. Even indices go left (x = -135) and odd
            // ones go right (x = 135). Integer division i / 2 gives the row, so y is 135 for i = 0
            // and 1, 83 for 2 and 3, and 31 for 4 and 5.
            for (int i = 0; i < Reasons.Length; i++)
            {
                // Copies the loop index so each lambda keeps its own value. Without the copy,
                // every button would select the index the loop ended on.
                int captured = i;
                Button button = UIFactory.CreateButton(reportPanel.transform, Reasons[i],
                    () => SelectReason(captured), UIFactory.PanelSoft, new Vector2(250, 42));
                float x = i % 2 == 0 ? -135f : 135f;
                float y = 135f - (i / 2) * 52f;
                UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(),
                    new Vector2(x, y), new Vector2(250, 42));
                Text buttonLabel = button.GetComponentInChildren<Text>();
                if (buttonLabel != null)
                {
                    buttonLabel.fontSize = 13;
                }
                button.name = "Report Reason " + i;
                _reasonButtons[i] = button;
            }

            _details = CreateMultilineInput(reportPanel.transform, "Report Details",
                "Optional details. What happened?", new Vector2(0, -92), new Vector2(540, 120));
            // Caps the optional free text at 500 characters before it is trimmed and sent.
            _details.characterLimit = 500;

            _status = UIFactory.CreateText(reportPanel.transform, "Status", string.Empty, 14, UIFactory.Muted,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_status.rectTransform, new Vector2(0, -174), new Vector2(540, 40));

            Button submit = UIFactory.CreateButton(reportPanel.transform, "SUBMIT REPORT", Submit,
                UIFactory.Accent, new Vector2(230, 48));
            UIFactory.SetCenteredRect(submit.GetComponent<RectTransform>(), new Vector2(0, -216), new Vector2(230, 48));

            Button close = UIFactory.CreateButton(modal.transform, "CLOSE", Close,
                UIFactory.PanelSoft, new Vector2(220, 48));
            UIFactory.SetCenteredRect(close.GetComponent<RectTransform>(), new Vector2(0, -306), new Vector2(220, 48));

            // Everything is built hidden. Toggle is the only path that shows the overlay.
            _overlay.SetActive(false);
        }

        private void Update()
        {
            if (_panel == null || _openButton == null)
            {
                return;
            }

            // Whether the player is seated at a table controls the button's visibility, the P
            // shortcut, and whether an open overlay is allowed to stay open.
            bool inTable = _panel.HasActiveRoom;
            if (_openButton.gameObject.activeSelf != inTable)
            {
                _openButton.gameObject.SetActive(inTable);
            }
            if (inTable)
            {
                _openButton.interactable = true;
                // Moves the button to the end of its siblings each frame, so it is drawn above UI
                // created after it.
                _openButton.transform.SetAsLastSibling();
            }

            // Leaving the table closes the overlay automatically, so no report can target a room
            // the player has left.
            if (!inTable && _overlay != null && _overlay.activeSelf)
            {
                Close();
            }

            // The P shortcut is skipped while an input field has focus. Otherwise typing a "p"
            // into the details box would close the overlay.
            if (Input.GetKeyDown(KeyCode.P) && inTable && !IsTypingIntoInputField())
            {
                Toggle();
            }

            // While open, the list is rebuilt at most once per second in unscaled time, so it
            // tracks players joining or leaving even when timeScale is zero.
            if (_overlay != null && _overlay.activeSelf && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                RefreshPlayers();
            }
        }

        /// <summary>
        /// Returns true only when the event system's selected object carries an InputField. With no
        /// event system there is nothing to type into, so it returns false.
        /// </summary>
        private static bool IsTypingIntoInputField()
        {
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                return false;
            }

            GameObject selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            return selected != null && selected.GetComponent<InputField>() != null;
        }

        /// <summary>
        /// Opens the overlay only if it is closed. Unlike Toggle, calling it on an open overlay
        /// does nothing.
        /// </summary>
        public void OpenReport()
        {
            if (_overlay != null && !_overlay.activeSelf)
            {
                Toggle();
            }
        }

        private void Toggle()
        {
            if (_overlay == null)
            {
                return;
            }

            if (_overlay.activeSelf)
            {
                Close();
                return;
            }

            // Each open starts from a clean form. Previous selection, reason, details and status
            // are discarded before the overlay is shown.
            _selected = null;
            _reason = string.Empty;
            if (_selectedName != null) _selectedName.text = "SELECT A PLAYER";
            if (_details != null) _details.text = string.Empty;
            if (_status != null) _status.text = string.Empty;
            // Incremented before the overlay becomes visible. A request started during an earlier
            // opening then sees a different count and won't close this one.
            _openCount++;
            _overlay.SetActive(true);
            RefreshReasonButtons();
            RefreshPlayers();
            // Moves the backdrop to the end of its siblings so it is drawn above the rest of the
            // canvas, including the open button.
            _overlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Close leaves the busy flag to the request in flight, which clears it when it ends, so a
        /// reopened overlay can't send the same report again meanwhile.
        /// </summary>
        private void Close()
        {
            if (_overlay != null) _overlay.SetActive(false);
        }

        private void OnDisable()
        {
            // The request's coroutine stops with this object, so no request is in flight any more.
            _busy = false;
        }

        /// <summary>
        /// Rebuilds the list from scratch from the panel's current room state. Rows are one button
        /// per human, seated player in seat order, or a single message when there are none.
        /// </summary>
        private void RefreshPlayers()
        {
            if (_playerList == null)
            {
                return;
            }

            for (int i = _playerList.childCount - 1; i >= 0; i--)
            {
                // Iterates backwards over the children. Unity's Destroy takes effect at the end of
                // the frame, so the new rows are created beside the old ones until then.
                Destroy(_playerList.GetChild(i).gameObject);
            }

            OnlineRoomState state = _panel.CurrentRoomState;
            var members = (state != null && state.members != null)
                ? state.members
                : Array.Empty<OnlineRoomMember>();
            // Drops null entries, bots and spectators, then sorts by seat_index. For example,
            // members at seats 3, 0 (a bot) and 1 become the rows for seats 1 and 3 in that order.
            OnlineRoomMember[] players = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(
                        members,
                        member => member != null && !member.is_bot && !member.is_spectator),
                    member => member.seat_index));

            if (players.Length == 0)
            {
                Text empty = UIFactory.CreateText(_playerList, "No Players", "No human players at this table.", 15,
                    UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Normal);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 58;
                return;
            }

            foreach (OnlineRoomMember member in players)
            {
                OnlineRoomMember captured = member;
                // Ordinal comparison with the room's my_member_id marks the local player's own
                // row. If the state is null, nothing matches.
                bool isSelf = string.Equals(member.member_id, state != null ? state.my_member_id : null,
                    StringComparison.Ordinal);
                bool guest = IsGuestMember(member);
                bool currentlySelected = _selected != null && _selected.member_id == member.member_id;
                string shownName = guest ? "GUEST: " + member.display_name : member.display_name;
                // Seats are shown 1-based. For example, seat_index 0 with the name "Ana" gives
                // "SEAT 1  •  Ana", with the selected prefix added when this row is the current
                // target.
                string label = (currentlySelected ? "✓ SELECTED  •  " : string.Empty)
                    + "SEAT " + (member.seat_index + 1)
                    + "  •  " + shownName + (isSelf ? "  (YOU)" : string.Empty);
                // The local player's row gets no click action and is later made non-interactable,
                // so players can't select themselves as a report target.
                Button button = UIFactory.CreateButton(_playerList, label,
                    isSelf ? null : (Action)(() => SelectPlayer(captured)),
                    currentlySelected ? new Color32(36, 112, 91, 255) : (isSelf ? new Color32(26, 34, 44, 245) : (Color32)UIFactory.PanelSoft),
                    new Vector2(280, 50));
                LayoutElement element = button.GetComponent<LayoutElement>();
                element.preferredHeight = 50;
                element.minHeight = 50;
                Text labelText = button.GetComponentInChildren<Text>();
                if (labelText != null)
                {
                    labelText.fontSize = 13;
                    labelText.color = isSelf ? UIFactory.Muted : Color.white;
                }

                if (isSelf)
                {
                    button.interactable = false;
                }
                else if (currentlySelected)
                {
                    // The selected row swaps the hover effect for a selection glow. Since rows are
                    // recreated on every refresh, this only has to be applied once per new button.
                    ButtonHoverEffect hover = button.GetComponent<ButtonHoverEffect>();
                    if (hover != null) hover.enabled = false;
                    if (button.GetComponent<ShowdownSelectionGlow>() == null)
                    {
                        button.gameObject.AddComponent<ShowdownSelectionGlow>();
                    }
                }
            }
        }

        /// <summary>
        /// Treats a member as a guest when it has no user_id, or when its display name starts with
        /// "Guest" in any letter case. A null member is not a guest.
        /// </summary>
        private static bool IsGuestMember(OnlineRoomMember member)
        {
            if (member == null)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(member.user_id)
                || (member.display_name ?? string.Empty).StartsWith("Guest", StringComparison.OrdinalIgnoreCase);
        }

        private void SelectPlayer(OnlineRoomMember member)
        {
            _selected = member;
            if (_selectedName != null)
            {
                string playerLabel = member == null
                    ? "PLAYER"
                    : IsGuestMember(member) ? "GUEST: " + member.display_name : member.display_name;
                _selectedName.text = "REPORT: " + playerLabel;
            }
            // Rebuilds the list at once so the checkmark and highlight move to the new target
            // without waiting for the next timed refresh.
            RefreshPlayers();
        }

        /// <summary>
        /// Indices outside the six reasons are ignored, so the current reason is kept.
        /// </summary>
        private void SelectReason(int index)
        {
            if (index < 0 || index >= Reasons.Length)
            {
                return;
            }
            _reason = Reasons[index];
            RefreshReasonButtons();
        }

        /// <summary>
        /// Restyles every reason button from _reason. When _reason is empty or whitespace, all six
        /// buttons show as unselected.
        /// </summary>
        private void RefreshReasonButtons()
        {
            if (_reasonButtons == null)
            {
                return;
            }

            for (int i = 0; i < _reasonButtons.Length; i++)
            {
                Button button = _reasonButtons[i];
                if (button == null)
                {
                    continue;
                }

                bool selected = !string.IsNullOrWhiteSpace(_reason) && Reasons[i] == _reason;
                Color selectedColor = new Color32(36, 112, 91, 255);
                Text label = button.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.text = selected ? "✓ " + Reasons[i] : Reasons[i];
                    label.color = Color.white;
                }

                Image background = button.GetComponent<Image>();
                if (background != null)
                {
                    background.color = selected ? selectedColor : UIFactory.PanelSoft;
                }

                ButtonHoverEffect hover = button.GetComponent<ButtonHoverEffect>();
                ShowdownSelectionGlow glow = button.GetComponent<ShowdownSelectionGlow>();
                if (selected)
                {
                    if (hover != null) hover.enabled = false;
                    if (glow == null) button.gameObject.AddComponent<ShowdownSelectionGlow>();
                }
                else
                {
                    // Removes the glow and restores the hover colors that were turned off while
                    // the button was selected.
                    if (glow != null) UnityEngine.Object.Destroy(glow);
                    if (hover != null)
                    {
                        hover.enabled = true;
                        // The hover target is the panel color blended 30% toward the accent color.
                        hover.Configure(UIFactory.PanelSoft,
                            Color.Lerp(UIFactory.PanelSoft, UIFactory.Accent, 0.30f));
                    }
                }
            }
        }

        /// <summary>
        /// Checks in order: a request already running, a missing player, a missing reason, then a
        /// missing room. Only when all pass does a request start, and each failure leaves the form
        /// as it is.
        /// </summary>
        private void Submit()
        {
            if (_busy)
            {
                return;
            }
            if (_selected == null)
            {
                if (_status != null)
                {
                    _status.color = UIFactory.Danger;
                    _status.text = "SELECT A PLAYER FIRST";
                }
                return;
            }
            if (string.IsNullOrWhiteSpace(_reason))
            {
                if (_status != null)
                {
                    _status.color = UIFactory.Danger;
                    _status.text = "SELECT A REASON";
                }
                return;
            }

            OnlineRoomState room = _panel.CurrentRoomState;
            if (room == null)
            {
                if (_status != null) _status.text = "YOU ARE NO LONGER IN A TABLE";
                return;
            }
            StartCoroutine(SubmitRoutine(room));
        }

        /// <summary>
        /// Takes the room at submit time, so the report carries that room's code even if the
        /// panel's state changes while waiting.
        /// </summary>
        private System.Collections.IEnumerator SubmitRoutine(OnlineRoomState room)
        {
            _busy = true;
            // Remembers which opening this request belongs to. The auto-close at the end is
            // skipped if the overlay was reopened meanwhile. For example, opening (count 1),
            // submitting, closing and reopening (count 2) leaves the new overlay open when the
            // success arrives.
            int openCount = _openCount;
            if (_status != null)
            {
                _status.color = UIFactory.Muted;
                _status.text = "SUBMITTING REPORT...";
            }

            OnlinePlayerReportRequest request = new OnlinePlayerReportRequest
            {
                code = room.code,
                target_member_id = _selected.member_id,
                reason = NormalizeReason(_reason),
                details = _details != null ? _details.text.Trim() : string.Empty
            };

            // Starts as the default value and is overwritten only through the callback. If no
            // value arrives, the request is reported as failed.
            OnlineApiResult<bool> result = default(OnlineApiResult<bool>);
            // Yields to the API call's enumerator, so this coroutine resumes only after that call
            // has finished.
            yield return _api.ReportPlayer(_account.AccessToken, request, value => result = value);

            _busy = false;
            if (_status != null)
            {
                _status.color = result.Success ? UIFactory.Accent : UIFactory.Danger;
                // On failure, the server's message is shown, or "REPORT FAILED" when there is
                // none.
                _status.text = result.Success ? "REPORT SUBMITTED. THANK YOU." : result.ErrorMessage ?? "REPORT FAILED";
            }

            if (result.Success)
            {
                _details.text = string.Empty;
                // After a successful send, the confirmation stays visible for 1.1 real-time
                // seconds before the overlay closes, unless it was closed and opened again
                // meanwhile. Realtime waiting ignores timeScale.
                yield return new WaitForSecondsRealtime(1.1f);
                if (openCount == _openCount) Close();
            }
        }

        /// <summary>
        /// Lowercases the reason, then replaces " / " and the remaining spaces with underscores.
        /// For example, "CHEATING / BOOSTING" becomes "cheating_boosting" and "OFFENSIVE CHAT"
        /// becomes "offensive_chat". Replacing the slash form first avoids "cheating_/_boosting".
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            return (reason ?? string.Empty)
                .ToLowerInvariant()
                .Replace(" / ", "_")
                .Replace(" ", "_");
        }

        /// <summary>
        /// Builds a multi-line input field on a dark panel. Its text and placeholder share the same
        /// 14 by 10 inset, so the hint sits exactly where typed text will start.
        /// </summary>
        private static InputField CreateMultilineInput(Transform parent, string name,
            string placeholderText, Vector2 position, Vector2 size)
        {
            Image background = UIFactory.CreatePanel(parent, name + " Background",
                new Color32(4, 13, 18, 255), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(background.rectTransform, position, size);

            InputField input = background.gameObject.AddComponent<InputField>();
            // MultiLineNewline lets Enter insert a line break instead of ending the edit.
            input.lineType = InputField.LineType.MultiLineNewline;

            Text text = UIFactory.CreateText(background.transform, "Text", string.Empty, 15,
                Color.white, TextAnchor.UpperLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(14, 10);
            text.rectTransform.offsetMax = new Vector2(-14, -10);

            Text placeholder = UIFactory.CreateText(background.transform, "Placeholder", placeholderText,
                15, new Color32(120, 134, 147, 255), TextAnchor.UpperLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(14, 10);
            placeholder.rectTransform.offsetMax = new Vector2(-14, -10);

            // Wiring the text, placeholder and background graphic tells the InputField what to
            // draw into and what to tint on hover and focus.
            input.textComponent = text;
            input.placeholder = placeholder;
            input.targetGraphic = background;
            return input;
        }
    }
}
