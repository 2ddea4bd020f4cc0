/*
 * Builds parts of the online panel's interface and handles moving between its screens. The build
 * methods create the team play bar, nine opponent seat panels, the player's own HUD, pile columns,
 * text inputs and a ranked-guest popup, and most of them leave their result hidden for other code
 * to show. ShowCorrectInitialScreen picks the screen from the account and room state. While signed
 * out it can start a retrying server health check. The ranked and quick play entry points respect
 * the shared _busy flag, and quick play cancellation is passed to running routines through
 * _quickPlayCancelRequested, which they poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Creates the team play bar 185 units below centre and stores it in _teamPlayPanel. The
        /// arrow buttons call CycleTeamPlayTarget with -1 or +1 to step backwards or forwards
        /// through targets.
        /// </summary>
        private void BuildTeamPlayPanel(Transform parent)
        {
            Image panel = UIFactory.CreatePanel(parent, "Team Play Panel", new Color32(10, 24, 31, 250), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            _teamPlayPanel = panel.gameObject;
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(0f, -185f), new Vector2(820f, 128f));
            Outline panelOutline = panel.gameObject.AddComponent<Outline>();
            panelOutline.effectColor = new Color32(70, 190, 255, 220);
            panelOutline.effectDistance = new Vector2(3f, -3f);
            // With useGraphicAlpha off, the outline keeps its own alpha instead of having it
            // multiplied by the panel colour's alpha.
            panelOutline.useGraphicAlpha = false;

            Text title = UIFactory.CreateText(panel.transform, "Title", "TEAM PLAY", 18, new Color32(93, 183, 255, 255), TextAnchor.UpperLeft, FontStyle.Bold);
            // Offsets inset the title from the panel edges. If the text fills the 128-unit-tall
            // panel, 128 - 82 - 8 leaves a strip 38 units high at the top-left.
            title.rectTransform.offsetMin = new Vector2(18f, 82f);
            title.rectTransform.offsetMax = new Vector2(-650f, -8f);

            _teamPlayPrevTargetButton = UIFactory.CreateButton(panel.transform, "◀", () => CycleTeamPlayTarget(-1), UIFactory.PanelSoft, new Vector2(46f, 38f));
            UIFactory.SetCenteredRect(_teamPlayPrevTargetButton.GetComponent<RectTransform>(), new Vector2(-238f, 18f), new Vector2(46f, 38f));
            _teamPlayTargetText = UIFactory.CreateText(panel.transform, "Target", "CHOOSE TEAMMATE", 17, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_teamPlayTargetText.rectTransform, new Vector2(-105f, 18f), new Vector2(210f, 38f));
            _teamPlayNextTargetButton = UIFactory.CreateButton(panel.transform, "▶", () => CycleTeamPlayTarget(1), UIFactory.PanelSoft, new Vector2(46f, 38f));
            UIFactory.SetCenteredRect(_teamPlayNextTargetButton.GetComponent<RectTransform>(), new Vector2(28f, 18f), new Vector2(46f, 38f));

            // GIVE and SWAP pass a mode string to SetTeamPlayMode. Both start hidden, so some
            // other code must activate them before they can be pressed.
            _teamPlayGiveButton = UIFactory.CreateButton(panel.transform, "GIVE", () => SetTeamPlayMode("give"), UIFactory.PanelSoft, new Vector2(116f, 40f));
            UIFactory.SetCenteredRect(_teamPlayGiveButton.GetComponent<RectTransform>(), new Vector2(114f, 18f), new Vector2(116f, 40f));
            _teamPlayGiveButton.gameObject.SetActive(false);
            _teamPlaySwapButton = UIFactory.CreateButton(panel.transform, "SWAP", () => SetTeamPlayMode("swap"), UIFactory.PanelSoft, new Vector2(116f, 40f));
            UIFactory.SetCenteredRect(_teamPlaySwapButton.GetComponent<RectTransform>(), new Vector2(234f, 18f), new Vector2(116f, 40f));
            _teamPlaySwapButton.gameObject.SetActive(false);
            Button cancel = UIFactory.CreateButton(panel.transform, "CANCEL", CancelTeamPlay, UIFactory.Danger, new Vector2(112f, 40f));
            UIFactory.SetCenteredRect(cancel.GetComponent<RectTransform>(), new Vector2(352f, 18f), new Vector2(112f, 40f));

            // Bottom offsets of 8 and -78 keep the instruction in the lower band, under the row of
            // buttons centred 18 units above the middle.
            _teamPlayInstructionText = UIFactory.CreateText(panel.transform, "Instruction", "Choose one of your teammate's cards, then choose one of yours to give them.", 14, UIFactory.Muted, TextAnchor.LowerCenter, FontStyle.Bold);
            _teamPlayInstructionText.rectTransform.offsetMin = new Vector2(18f, 8f);
            _teamPlayInstructionText.rectTransform.offsetMax = new Vector2(-18f, -78f);
            // The whole bar is built inactive and only appears when other code enables
            // _teamPlayPanel.
            _teamPlayPanel.SetActive(false);
        }

        /// <summary>
        /// Fills seat indexes 1 to 9 of each seat array, one panel per opponent. This loop never
        /// writes index 0 of those arrays.
        /// </summary>
        private void BuildOnlineMatchSeats(Transform parent)
        {
            for (int seatView = 1; seatView < 10; seatView++)
            {
                Image panel = UIFactory.CreatePanel(parent, "Online Opponent Seat " + seatView, new Color32(18, 27, 37, 247), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                // seatView - 1 turns the 1-based seat into a 0-based position out of 9 for
                // GetMatchSeatPosition, so seat 1 asks for position 0.
                UIFactory.SetCenteredRect(panel.rectTransform, GetMatchSeatPosition(seatView - 1, 9), new Vector2(278f, 166f));
                _matchSeatPanels[seatView] = panel;
                // Two separate Outline components sit on the same panel: a gold one with offset 4
                // for whose turn it is and a blue one with offset 7 for teammates. Because they
                // are independent, both can be enabled at once, with the teammate glow drawn
                // further out. Both start disabled.
                Outline outline = panel.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color32(255, 193, 67, 245);
                outline.effectDistance = new Vector2(4f, -4f);
                outline.useGraphicAlpha = false;
                outline.enabled = false;
                _matchSeatTurnGlows[seatView] = outline;
                Outline teammate = panel.gameObject.AddComponent<Outline>();
                teammate.effectColor = new Color32(70, 190, 255, 235);
                teammate.effectDistance = new Vector2(7f, -7f);
                teammate.useGraphicAlpha = false;
                teammate.enabled = false;
                _matchSeatTeammateGlows[seatView] = teammate;
                // Each seat gets its own turn timer frame, stored by the same seat index as the
                // other seat parts.
                _matchSeatTurnTimerBars[seatView] = CreateTurnTimerFrame(panel.transform);
                _matchSeatNames[seatView] = UIFactory.CreateText(panel.transform, "Name", "EMPTY", 19, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatNames[seatView].rectTransform.offsetMin = new Vector2(10f, 123f);
                _matchSeatNames[seatView].rectTransform.offsetMax = new Vector2(-10f, -8f);
                _matchSeatLives[seatView] = UIFactory.CreateText(panel.transform, "Lives", string.Empty, 17, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatLives[seatView].rectTransform.offsetMin = new Vector2(10f, 93f);
                _matchSeatLives[seatView].rectTransform.offsetMax = new Vector2(-10f, -38f);
                _matchSeatStatus[seatView] = UIFactory.CreateText(panel.transform, "Status", string.Empty, 13, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
                _matchSeatStatus[seatView].rectTransform.offsetMin = new Vector2(10f, 69f);
                _matchSeatStatus[seatView].rectTransform.offsetMax = new Vector2(-10f, -69f);
                // Four card backs are anchored and pivoted at bottom-centre. x = -93 + slot * 62
                // places slot 0 at -93 and slot 3 at 93, which is symmetric about the centre. The
                // 62-unit step with 60-unit cards leaves a 2-unit gap.
                for (int slot = 0; slot < 4; slot++)
                {
                    CardView card = CardView.Create(panel.transform, new Vector2(60f, 84f), "Back " + (slot + 1));
                    RectTransform rect = card.RectTransform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0f);
                    rect.anchoredPosition = new Vector2(-93f + slot * 62f, 8f);
                    _matchSeatCards[seatView, slot] = card;
                }
                // Seats start hidden so unused seats stay invisible until match state fills them.
                panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the local player's info box anchored to the bottom-left corner. Unlike the
        /// opponent seats, it gets only a turn glow and no teammate glow.
        /// </summary>
        private void BuildOnlineOwnHud(Transform parent)
        {
            Image own = UIFactory.CreatePanel(parent, "Online Your Info", new Color32(13, 21, 29, 250), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(28f, 24f), new Vector2(345f, 215f));
            _matchOwnHud = own;
            _matchOwnTurnGlow = own.gameObject.AddComponent<Outline>();
            _matchOwnTurnGlow.effectColor = new Color32(255, 193, 67, 245);
            _matchOwnTurnGlow.effectDistance = new Vector2(4f, -4f);
            _matchOwnTurnGlow.useGraphicAlpha = false;
            _matchOwnTurnGlow.enabled = false;
            // Uses the same timer frame helper as the seats, so turn timer code can treat the own
            // HUD and the seats alike.
            _matchOwnTurnTimerBars = CreateTurnTimerFrame(own.transform);
            _matchOwnName = UIFactory.CreateText(own.transform, "Name", "YOU", 23, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _matchOwnName.rectTransform.offsetMin = new Vector2(22f, 122f);
            _matchOwnName.rectTransform.offsetMax = new Vector2(-22f, -18f);
            _matchOwnLives = UIFactory.CreateText(own.transform, "Lives", string.Empty, 21, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            _matchOwnLives.rectTransform.offsetMin = new Vector2(22f, 72f);
            _matchOwnLives.rectTransform.offsetMax = new Vector2(-22f, -67f);
            // Name, lives, score and status are stacked by their bottom offsets (122, 72, 40, 14),
            // from the top of the box down to the bottom.
            _matchOwnScore = UIFactory.CreateText(own.transform, "Score", string.Empty, 18, UIFactory.Accent, TextAnchor.MiddleLeft, FontStyle.Bold);
            _matchOwnScore.rectTransform.offsetMin = new Vector2(22f, 40f);
            _matchOwnScore.rectTransform.offsetMax = new Vector2(-22f, -100f);
            _matchOwnStatus = UIFactory.CreateText(own.transform, "Status", string.Empty, 15, UIFactory.Muted, TextAnchor.LowerLeft, FontStyle.Bold);
            _matchOwnStatus.rectTransform.offsetMin = new Vector2(22f, 14f);
            _matchOwnStatus.rectTransform.offsetMax = new Vector2(-22f, -142f);
        }

        /// <summary>
        /// Creates a layout column that prefers 155 by 220. Its VerticalLayoutGroup positions
        /// children but does not resize them. The header and footer are added first, so anything
        /// added to the column later is laid out below the footer unless its sibling index is
        /// changed. The footer is returned through the out parameter so the caller can update its
        /// text.
        /// </summary>
        private RectTransform CreatePileColumn(Transform parent, string label, out Text footer)
        {
            RectTransform column = UIFactory.CreateRect(parent, label + " Column", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            LayoutElement columnLayout = column.gameObject.AddComponent<LayoutElement>();
            columnLayout.preferredWidth = 155f; columnLayout.preferredHeight = 220f;
            VerticalLayoutGroup group = column.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 5f; group.childAlignment = TextAnchor.MiddleCenter; group.childControlWidth = false; group.childControlHeight = false;
            Text header = UIFactory.CreateText(column, "Header", label, 16, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            header.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
            footer = UIFactory.CreateText(column, "Footer", string.Empty, 15, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            footer.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
            return column;
        }

        /// <summary>
        /// Builds the popup once and returns its backdrop inactive. Hiding or showing that one
        /// object toggles the dimmed backdrop and the popup together.
        /// </summary>
        private GameObject BuildRankedGuestPopup()
        {
            Image backdrop = UIFactory.CreatePanel(_root, "Ranked Guest Popup Backdrop", new Color(0f, 0f, 0f, 0.68f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Setting raycastTarget on the full-screen backdrop makes it catch clicks, so controls
            // underneath cannot be pressed while the popup is open.
            backdrop.raycastTarget = true;

            Image popup = UIFactory.CreatePanel(backdrop.transform, "Ranked Guest Popup", UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(popup.rectTransform, Vector2.zero, new Vector2(650f, 285f));

            Text title = UIFactory.CreateText(popup.transform, "Title", "RANKED REQUIRES AN ACCOUNT", 31, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 78f), new Vector2(590f, 48f));
            Text message = UIFactory.CreateText(popup.transform, "Message", "Guests can't play Ranked.\nCreate or sign into a registered account, then try again.\nUse ACCOUNT / SIGN IN at the top of the screen.", 20, Color.white, TextAnchor.MiddleCenter, FontStyle.Normal);
            UIFactory.SetCenteredRect(message.rectTransform, new Vector2(0f, 8f), new Vector2(570f, 100f));

            Button ok = UIFactory.CreateButton(popup.transform, "OK", HideRankedGuestPopup, UIFactory.Accent, new Vector2(210f, 52f));
            UIFactory.SetCenteredRect(ok.GetComponent<RectTransform>(), new Vector2(0f, -92f), new Vector2(210f, 52f));

            backdrop.gameObject.SetActive(false);
            return backdrop.gameObject;
        }

        /// <summary>
        /// Does nothing if the popup was never built.
        /// </summary>
        private void ShowRankedGuestPopup()
        {
            if (_rankedGuestPopup == null)
            {
                return;
            }

            _rankedGuestPopup.SetActive(true);
            // Moving it to last sibling makes it draw over, and receive input ahead of, the other
            // children of the same parent, including ones created after it.
            _rankedGuestPopup.transform.SetAsLastSibling();
        }

        private void HideRankedGuestPopup()
        {
            if (_rankedGuestPopup != null)
            {
                _rankedGuestPopup.SetActive(false);
            }
        }

        /// <summary>
        /// Makes a panel on _root centred 10 units below the middle, with the given size.
        /// </summary>
        private Image CreateCentredPanel(string name, Vector2 size)
        {
            Image panel = UIFactory.CreatePanel(_root, name, UIFactory.Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(0f, -10f), size);
            return panel;
        }

        /// <summary>
        /// Builds a 650 by 58 single-line text field at the given position. The background panel
        /// carries the InputField component, and the typed text and placeholder share the same
        /// 18-unit side insets.
        /// </summary>
        private InputField CreateInput(Transform parent, string name, string placeholderText, Vector2 position, bool password)
        {
            Image background = UIFactory.CreatePanel(parent, name + " Input", new Color32(5, 12, 17, 255), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(background.rectTransform, position, new Vector2(650f, 58f));
            Text text = UIFactory.CreateText(background.transform, "Text", string.Empty, 21, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(18f, 0f);
            text.rectTransform.offsetMax = new Vector2(-18f, 0f);
            Text placeholder = UIFactory.CreateText(background.transform, "Placeholder", placeholderText, 21, new Color(1f, 1f, 1f, 0.34f), TextAnchor.MiddleLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(18f, 0f);
            placeholder.rectTransform.offsetMax = new Vector2(-18f, 0f);
            // The InputField is added after its child Text objects exist so they can be assigned
            // right away. When password is true, ContentType.Password masks the shown characters.
            InputField input = background.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = InputField.LineType.SingleLine;
            input.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
            return input;
        }

        /// <summary>
        /// Chooses among three states: signed out, signed in with a current room, or signed in with
        /// no room.
        /// </summary>
        private void ShowCorrectInitialScreen()
        {
            if (!_account.IsSignedIn)
            {
                // When signed out, polling is stopped and the room is dropped before the
                // signed-out screen is shown.
                StopPolling();
                _room = null;
                SetScreen(_signedOutRoot);
                // Status priority runs in this order. A busy account shows the guest creation
                // message. Otherwise any last message except "Signed out." is shown, and a health
                // check starts only when that message reads like a network problem. With no usable
                // message, the status reads "checking" and a health check starts.
                if (_account.IsBusy)
                {
                    SetGlobalStatus("CREATING TEMPORARY GUEST...");
                }
                else if (!string.IsNullOrWhiteSpace(_account.LastMessage) && !_account.LastMessage.Equals("Signed out.", StringComparison.OrdinalIgnoreCase))
                {
                    SetGlobalStatus(_account.LastMessage.ToUpperInvariant());
                    if (IsNetworkStatusMessage(_account.LastMessage))
                    {
                        StartHealthCheck();
                    }
                }
                else
                {
                    SetGlobalStatus("CHECKING ONLINE SERVER...");
                    StartHealthCheck();
                }
                return;
            }

            // A signed-in player who still has a room goes back to the room view, and polling
            // resumes.
            if (_room != null)
            {
                ShowRoomState();
                StartPolling();
                return;
            }

            // Visibility is read before ShowBrowserScreen, because after that call the browser
            // would be the active screen and the check would always pass.
            bool browserWasVisible = _browserRoot != null && _browserRoot.activeSelf;
            ShowBrowserScreen();
            // A null token counts as empty, and the comparison is ordinal.
            bool accountChanged = !string.Equals(_account.AccessToken ?? string.Empty, _lastBrowseAccessToken, StringComparison.Ordinal);
            // A refresh is requested with true when the browser was not already showing, the token
            // differs from the last browse, or no browse has succeeded yet. Example: returning to
            // a visible browser with the same token after a successful browse passes false.
            QueueBrowserRefresh(!browserWasVisible || accountChanged || !_hasSuccessfulBrowse);
        }

        /// <summary>
        /// Matches keywords case-insensitively after uppercasing. For example, "Request timed out"
        /// matches both "REQUEST" and "TIMED OUT", while a null or blank message returns false.
        /// </summary>
        private static bool IsNetworkStatusMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            string normalised = message.ToUpperInvariant();
            return normalised.Contains("SERVER") ||
                normalised.Contains("NETWORK") ||
                normalised.Contains("CONNECTION") ||
                normalised.Contains("REACH") ||
                normalised.Contains("TIMED OUT") ||
                normalised.Contains("REQUEST");
        }

        private void StartHealthCheck()
        {
            // Only one health routine runs at a time. It is started only while signed out and
            // while this component is active and enabled, because StartCoroutine needs an active
            // behaviour.
            if (_healthRoutine != null || _account.IsSignedIn || !isActiveAndEnabled)
            {
                return;
            }

            _healthRoutine = StartCoroutine(HealthCheckRoutine());
        }

        /// <summary>
        /// Repeats the health request until it succeeds, the player signs in, the account becomes
        /// busy, or the component is disabled.
        /// </summary>
        private IEnumerator HealthCheckRoutine()
        {
            while (isActiveAndEnabled && !_account.IsSignedIn && !_account.IsBusy)
            {
                float started = Time.realtimeSinceStartup;
                OnlineApiResult<bool> result = default(OnlineApiResult<bool>);
                yield return _api.Health(delegate(OnlineApiResult<bool> value) { result = value; });
                // Ping is the real elapsed time around the request, rounded to milliseconds and at
                // least 1. For example, 0.0834 s becomes 83, and 0.0004 s rounds to 0 and is
                // raised to 1.
                int pingMs = Mathf.Max(1, Mathf.RoundToInt((Time.realtimeSinceStartup - started) * 1000f));
                // The account state is checked again after the request, because a sign-in or guest
                // creation may have begun while it was in flight, and its status must not be
                // overwritten.
                if (_account.IsSignedIn || _account.IsBusy)
                {
                    break;
                }

                if (result.Success)
                {
                    _lastServerPingMs = pingMs;
                    SetGlobalStatus("SERVER READY  •  " + pingMs + " MS  •  SIGN IN OR PLAY AS GUEST");
                    break;
                }

                // On failure, the server's error is shown and the loop waits 4 real-time seconds,
                // which ignores timeScale, before retrying.
                SetGlobalStatus(result.ErrorMessage + "  RETRYING...");
                yield return new WaitForSecondsRealtime(4f);
            }
            // Clearing the handle lets StartHealthCheck launch a new routine later.
            _healthRoutine = null;
        }

        /// <summary>
        /// Escape closes table settings first if they are open. Otherwise it opens settings during
        /// a room, and outside a room it acts as the back button.
        /// </summary>
        public void HandleEscape()
        {
            if (_tableSettingsRoot != null && _tableSettingsRoot.activeSelf)
            {
                CloseTableSettings();
            }
            else if (_room != null)
            {
                OpenSettings();
            }
            else
            {
                BackPressed();
            }
        }

        private void OpenSettings()
        {
            // The deal animation is stopped before the settings callback runs, even when no
            // callback is set.
            StopDealAnimation();
            if (_openSettings != null)
            {
                _openSettings();
            }
        }

        /// <summary>
        /// Leaving for the browser clears the room and every per-match tracker. The -1 round
        /// markers and zeroed sequence and timer values mean the next match starts with no sounds,
        /// animations or deadlines treated as already handled.
        /// </summary>
        private void ShowBrowserScreen()
        {
            _room = null;
            _hasMatchSnapshot = false;
            _snapshotRoomCode = null;
            _lastKnockSoundRound = -1;
            _lastDealAnimationRound = -1;
            _lastRoundResultSoundRound = -1;
            _lastMatchResultSoundRound = -1;
            _previousRoundNumber = 0;
            _previousGameMessage = string.Empty;
            _lastOwnHandRenderSignature = string.Empty;
            _actionSequenceRoomCode = null;
            _lastAnimatedActionSequence = 0;
            _turnDeadlineUnix = 0L;
            _turnTimeoutSeconds = 0;
            _turnTimerSeat = -1;
            _turnLocalDeadlineRealtime = 0f;
            _capturedTurnDeadlineUnix = 0L;
            _capturedTurnTimeoutSeconds = 0;
            // Timer frames are hidden and the outcome pulse and polling are stopped, so no match
            // visuals or requests carry over into the browser.
            HideAllTurnTimerFrames();
            StopOutcomePulse();
            StopPolling();
            SetScreen(_browserRoot);
            SetGlobalStatus(_account.IsSignedIn ? "SIGNED IN AS " + _account.DisplayName : "SIGN IN REQUIRED");
        }

        private void OpenRanked()
        {
            if (_busy)
            {
                return;
            }

            // Players who are not signed in, and guests, get the popup instead. The ranked
            // callback is invoked only for registered accounts, and nothing happens if it is null.
            if (!_account.IsSignedIn || _account.IsGuest)
            {
                SetGlobalStatus("GUESTS CAN'T PLAY RANKED");
                ShowRankedGuestPopup();
                return;
            }

            if (_openRanked != null)
            {
                _openRanked();
            }
        }

        /// <summary>
        /// Ignored while another operation holds _busy. A signed-out player is sent to the account
        /// overlay, which does nothing if no overlay instance exists.
        /// </summary>
        private void QuickPlay()
        {
            if (_busy)
            {
                return;
            }

            if (!_account.IsSignedIn)
            {
                ShowdownAccountOverlay.Instance?.OpenAccount();
                return;
            }

            StartCoroutine(QuickPlayRoutine());
        }

        private void CancelQuickPlaySearch()
        {
            // Cancelling only applies while the search overlay is visible, so a stray call has no
            // effect.
            if (_quickPlaySearchOverlay == null || !_quickPlaySearchOverlay.IsVisible)
            {
                return;
            }

            // The flag is left set for the running quick play routine to see. _busy is cleared
            // immediately so the browser's buttons work again without waiting for that routine.
            _quickPlayCancelRequested = true;
            _busy = false;
            _quickPlaySearchOverlay.Hide();
            SetGlobalStatus("QUICK PLAY CANCELLED");
            if (_browserSummary != null)
            {
                _browserSummary.text = "QUICK PLAY CANCELLED";
            }
        }

        /// <summary>
        /// Called by quick play code at checkpoints. On cancellation it clears _busy again and
        /// hides the overlay, but it does not reset the flag itself.
        /// </summary>
        private bool QuickPlayWasCancelled()
        {
            if (!_quickPlayCancelRequested)
            {
                return false;
            }

            _busy = false;
            _quickPlaySearchOverlay?.Hide();
            return true;
        }

        /// <summary>
        /// Holds the search overlay open until minimumSeconds have passed since startedAt, and
        /// stops early if cancellation is requested. If the time has already passed, it returns
        /// without updating the status.
        /// </summary>
        private IEnumerator WaitForQuickPlayMinimum(float startedAt, float minimumSeconds)
        {
            int dotFrame = 0;
            while (Time.realtimeSinceStartup - startedAt < minimumSeconds)
            {
                if (_quickPlayCancelRequested)
                {
                    yield break;
                }
                // dotFrame runs 1, 2, 3, 0, so the status shows one, two, three and then no dots,
                // changing every 0.12 s for a full cycle of 0.48 s.
                dotFrame = (dotFrame + 1) % 4;
                string dots = dotFrame == 0 ? string.Empty : new string('.', dotFrame);
                _quickPlaySearchOverlay?.SetStatus("SEARCHING FOR A CASUAL TABLE" + dots);
                yield return new WaitForSecondsRealtime(0.12f);
            }
        }
    }
}
