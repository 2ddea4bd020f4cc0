/*
 * Builds the online match screen, places opponent seats around the table and draws a turn
 * countdown as a gold frame around the active player's area. BuildMatch creates the whole
 * hierarchy once and returns it inactive. It stores the texts, card views, buttons and panels in
 * fields so other methods can update them. CaptureTurnTimer turns the server's turn deadline into
 * a local realtime deadline. UpdateTurnTimerVisuals then counts down from that deadline and drains
 * whichever bar set is held in _activeTurnTimerBars. HideAllTurnTimerFrames empties every frame
 * and clears that field, so the frame stays hidden until a bar set is assigned again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Creates the panel and every child in a fixed order. Later siblings draw on top, so the
        /// result panel and post-match actions cover the table contents, and the confetti layer
        /// covers everything else. The panel is returned inactive.
        /// </summary>
        GameObject BuildMatch()
        {
            var panel = UIFactory.CreatePanel(_root, "Online Match", Color.clear, Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            // The table is a fixed 1740 by 710 rectangle offset from the screen centre. Seat
            // positions from GetMatchSeatPosition are relative to this table's centre.
            var table = UIFactory.CreatePanel(panel.transform, "Table Border",
                new Color(.01f, .11f, .08f, .92f), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(-870f, -395f), new Vector2(870f, 315f));
            // The art is optional and is skipped when no background sprite is loaded. The art and
            // the tint below are inset 16 units so the border colour shows around them. Neither
            // takes raycasts, so clicks reach the cards and seats on top.
            if (ShowdownVisuals.TableBackground != null)
                UIFactory.CreateSpriteImage(table.transform, "In Game Table Art", ShowdownVisuals.TableBackground,
                    Color.white, Vector2.zero, Vector2.one, new Vector2(16f, 16f), new Vector2(-16f, -16f)).raycastTarget = false;
            UIFactory.CreatePanel(table.transform, "Table Tint", new Color(.02f, .28f, .21f, .46f),
                Vector2.zero, Vector2.one, new Vector2(16f, 16f), new Vector2(-16f, -16f)).raycastTarget = false;

            _matchTitle = UIFactory.CreateText(panel.transform, "Round", "ROUND 1", 20, UIFactory.Muted,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTitle.rectTransform, new Vector2(-620f, 410f), new Vector2(500f, 42f));
            _matchTurn = UIFactory.CreateText(panel.transform, "Turn", string.Empty, 22,
                UIFactory.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTurn.rectTransform, new Vector2(0f, 428f), new Vector2(760f, 42f));
            _matchTimerText = UIFactory.CreateText(panel.transform, "Turn Timer", string.Empty, 17, UIFactory.Gold,
                TextAnchor.MiddleRight, FontStyle.Bold);
            UIFactory.SetCenteredRect(_matchTimerText.rectTransform, new Vector2(535f, 428f), new Vector2(210f, 38f));
            // The timer label starts hidden. UpdateTurnTimerVisuals shows it only while a
            // countdown is running.
            _matchTimerText.gameObject.SetActive(false);
            _inspectButton = UIFactory.CreateButton(panel.transform, "CARD ZOOM: OFF  •  HOLD ALT",
                ToggleCardInspect, UIFactory.PanelSoft, new Vector2(245f, 38f));
            var inspectRect = _inspectButton.GetComponent<RectTransform>();
            // The button is re-anchored to the bottom-right corner after creation, with a pivot at
            // that corner. It sits 26 units from the right edge and 24 units from the bottom,
            // whatever the screen size.
            inspectRect.anchorMin = inspectRect.anchorMax = new Vector2(1f, 0f);
            inspectRect.pivot = new Vector2(1f, 0f);
            inspectRect.anchoredPosition = new Vector2(-26f, 24f);
            inspectRect.sizeDelta = new Vector2(255f, 38f);
            _inspectButtonText = _inspectButton.GetComponentInChildren<Text>();
            if (_inspectButtonText != null) _inspectButtonText.fontSize = 13;
            // Sets the button's initial label from the current inspect state, replacing the
            // placeholder text passed to CreateButton.
            RefreshInspectButton();
            var eventBar = UIFactory.CreatePanel(panel.transform, "Event Log Bar", new Color32(13, 21, 29, 238),
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(eventBar.rectTransform, new Vector2(0f, 380f), new Vector2(1120f, 44f));
            _matchMessage = UIFactory.CreateText(eventBar.transform, "Latest Event", string.Empty, 20,
                new Color32(225, 232, 237, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            _matchMessage.rectTransform.offsetMin = new Vector2(16f, 2f);
            _matchMessage.rectTransform.offsetMax = new Vector2(-16f, -2f);
            // Long event messages wrap onto more lines, and text past the bar's 44-unit height is
            // cut off rather than spilling over the table.
            _matchMessage.horizontalOverflow = HorizontalWrapMode.Wrap;
            _matchMessage.verticalOverflow = VerticalWrapMode.Truncate;
            BuildOnlineMatchSeats(table.transform);

            var pileRoot = UIFactory.CreateRect(table.transform, "Piles", new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(pileRoot, new Vector2(0f, 55f), new Vector2(365f, 230f));
            // Layout children keep their own size because child width and height control are off.
            // This lets the two 126 by 178 card views stay at their set size while the group only
            // centres them 32 units apart.
            var pileLayout = pileRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            pileLayout.spacing = 32f;
            pileLayout.childAlignment = TextAnchor.MiddleCenter;
            pileLayout.childControlWidth = false;
            pileLayout.childControlHeight = false;

            // The deck column's count label is kept in _deckCount. The face-up column's count
            // label is discarded.
            var deckArea = CreatePileColumn(pileRoot, "DECK", out _deckCount);
            _matchDeck = CardView.Create(deckArea, new Vector2(126f, 178f), "Online Deck");
            // The deck always shows a card back. The discard starts empty until a state update
            // supplies its top card.
            _matchDeck.ShowBack();
            _matchDeck.SetInspectable(true);
            var discardArea = CreatePileColumn(pileRoot, "FACE UP", out _);
            _matchDiscard = CardView.Create(discardArea, new Vector2(126f, 178f), "Online Discard");
            _matchDiscard.ShowEmpty();
            _matchDiscard.SetInspectable(true);
            BuildOnlineOwnHud(panel.transform);
            _matchSpectatorText = UIFactory.CreateText(panel.transform, "Match Spectator Count", "◉ 0 WATCHING", 15,
                UIFactory.Muted, TextAnchor.UpperRight, FontStyle.Bold);
            // These offsets are measured from the panel's full-size anchors. The left offset of
            // 1450 pushes the text toward the right edge, and the label is right-aligned.
            _matchSpectatorText.rectTransform.offsetMin = new Vector2(1450f, 835f);
            _matchSpectatorText.rectTransform.offsetMax = new Vector2(-35f, -155f);

            var hand = UIFactory.CreatePanel(panel.transform, "Your Hand",
                new Color32(13, 21, 29, 248), new Vector2(.5f, 0f), new Vector2(.5f, 0f),
                new Vector2(-380f, 18f), new Vector2(380f, 245f));
            // The outline around the hand panel is created disabled. It is a result highlight that
            // can be switched on without rebuilding the hand.
            _matchHandResultGlow = hand.gameObject.AddComponent<Outline>();
            _matchHandResultGlow.effectColor = new Color32(55, 231, 158, 245);
            _matchHandResultGlow.effectDistance = new Vector2(5f, -5f);
            _matchHandResultGlow.useGraphicAlpha = false;
            _matchHandResultGlow.enabled = false;
            var handLabel = UIFactory.CreateText(hand.transform, "Label", "YOUR HAND - CLICK OR DRAG A CARD UP TO DISCARD",
                16, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            handLabel.rectTransform.offsetMin = new Vector2(10f, 190f);
            handLabel.rectTransform.offsetMax = new Vector2(-10f, -8f);
            _matchHandRoot = UIFactory.CreateRect(hand.transform, "Cards", new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Hand cards are parented under this 710-unit-wide row. A horizontal layout with size
            // control off centres them with 12 units between them.
            UIFactory.SetCenteredRect(_matchHandRoot, new Vector2(0f, -8f), new Vector2(710f, 182f));
            var handLayout = _matchHandRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            handLayout.spacing = 12f;
            handLayout.childAlignment = TextAnchor.MiddleCenter;
            handLayout.childControlWidth = false;
            handLayout.childControlHeight = false;
            var actionRoot = UIFactory.CreateRect(panel.transform, "Actions", new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(actionRoot, new Vector2(0f, -270f), new Vector2(850f, 52f));
            var actionLayout = actionRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
            actionLayout.spacing = 8f;
            actionLayout.childAlignment = TextAnchor.MiddleCenter;
            actionLayout.childControlWidth = false;
            actionLayout.childControlHeight = false;
            // Drawing from the deck and taking the discard run as coroutines through
            // SendAnimatedAction. Next round, new match and the other buttons call their handlers
            // directly.
            _drawButton = UIFactory.CreateButton(actionRoot, "DRAW DECK", () =>
                StartCoroutine(SendAnimatedAction("draw_stock")), UIFactory.Accent, new Vector2(170f, 46f));
            _takeButton = UIFactory.CreateButton(actionRoot, "TAKE DISCARD", () =>
                StartCoroutine(SendAnimatedAction("take_discard")), new Color32(48, 122, 205, 255),
                new Vector2(182f, 46f));
            _knockButton = UIFactory.CreateButton(actionRoot, "KNOCK", KnockPressed, UIFactory.Danger,
                new Vector2(138f, 46f));
            _teamTradeButton = UIFactory.CreateButton(actionRoot, "TEAM PLAY", ToggleTeamPlay,
                new Color32(52, 111, 187, 255), new Vector2(150f, 46f));
            // The team play button starts hidden. Its panel is built on the table so it is drawn
            // over the table art.
            _teamTradeButton.gameObject.SetActive(false);
            BuildTeamPlayPanel(table.transform);
            _nextRoundButton = UIFactory.CreateButton(actionRoot, "NEXT ROUND",
                () => SendAction("next_round"), UIFactory.Gold, new Vector2(182f, 46f));

            var result = UIFactory.CreatePanel(table.transform, "Result Panel",
                new Color32(13, 21, 29, 235), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(-450f, -140f), new Vector2(450f, 80f));
            // The result panel is kept both as a GameObject for showing and hiding, and as an
            // Image so its colour can be changed.
            _resultPanel = result.gameObject;
            _resultPanelImage = result;
            _resultText = UIFactory.CreateText(result.transform, "Result", string.Empty, 20,
                new Color32(225, 232, 237, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            _resultText.rectTransform.offsetMin = new Vector2(16f, 10f);
            _resultText.rectTransform.offsetMax = new Vector2(-16f, -10f);
            // Result text may overflow vertically, so long summaries still show in full beyond the
            // 220-unit panel height.
            _resultText.verticalOverflow = VerticalWrapMode.Overflow;
            _resultPanel.SetActive(false);
            var postMatchActions = UIFactory.CreateRect(table.transform, "Post Match Actions",
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(postMatchActions, new Vector2(0f, -180f), new Vector2(720f, 54f));
            var postActionsLayout = postMatchActions.gameObject.AddComponent<HorizontalLayoutGroup>();
            postActionsLayout.spacing = 12f;
            postActionsLayout.childAlignment = TextAnchor.MiddleCenter;
            postActionsLayout.childControlWidth = false;
            postActionsLayout.childControlHeight = false;
            // The three post-match buttons sit under one root, so a single SetActive shows or
            // hides them together. The root starts hidden.
            _postMatchActionsRoot = postMatchActions.gameObject;
            _newGameButton = UIFactory.CreateButton(postMatchActions, "START NEW GAME",
                () => SendAction("new_match"), UIFactory.Accent, new Vector2(230f, 48f));
            _searchAgainButton = UIFactory.CreateButton(postMatchActions, "SEARCH AGAIN", SearchAgainPressed,
                new Color32(48, 122, 205, 255), new Vector2(210f, 48f));
            _mainMenuButton = UIFactory.CreateButton(postMatchActions, "GO TO MAIN MENU", GoToMainMenuPressed,
                UIFactory.PanelSoft, new Vector2(230f, 48f));
            _postMatchActionsRoot.SetActive(false);
            _confettiLayer = UIFactory.CreateRect(panel.transform, "Match Celebration Confetti",
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The confetti layer stretches over the whole match panel. It is kept as the panel's
            // last child so it draws above the table, hand and buttons.
            _confettiLayer.SetAsLastSibling();
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Returns a table-relative position for one opponent seat. The layout is picked by how
        /// many opponents there are.
        /// </summary>
        static Vector2 GetMatchSeatPosition(int opponentIndex, int opponentCount)
        {
            // The count is clamped to 1 through 9 and the index to a valid slot, so the lookup
            // below cannot go out of range. For example, 12 opponents uses the 9-seat layout, and
            // index 5 of 3 opponents becomes index 2. The null entry at index 0 is therefore never
            // read.
            opponentCount = Mathf.Clamp(opponentCount, 1, 9);
            opponentIndex = Mathf.Clamp(opponentIndex, 0, opponentCount - 1);
            var positions = new[]
            {
                null,
                new[] { new Vector2(0f, 292f) },
                new[] { new Vector2(-710f, 145f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 145f), new Vector2(0f, 292f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 145f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 145f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(0f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f) },
                new[] { new Vector2(-710f, 65f), new Vector2(-710f, 245f), new Vector2(-260f, 292f), new Vector2(260f, 292f), new Vector2(710f, 245f), new Vector2(710f, 65f), new Vector2(555f, -255f) },
                new[] { new Vector2(-555f, -255f), new Vector2(-710f, 45f), new Vector2(-710f, 235f), new Vector2(-250f, 292f), new Vector2(250f, 292f), new Vector2(710f, 235f), new Vector2(710f, 45f), new Vector2(555f, -255f) },
                new[] { new Vector2(-555f, -255f), new Vector2(-710f, 20f), new Vector2(-710f, 205f), new Vector2(-420f, 292f), new Vector2(0f, 292f), new Vector2(420f, 292f), new Vector2(710f, 205f), new Vector2(710f, 20f), new Vector2(555f, -255f) },
            };
            // With 3 opponents, index 0 is the left side (-710, 145), index 1 is top centre (0,
            // 292) and index 2 is the right side (710, 145). Layouts with 7 or more opponents also
            // use the lower corners at y -255.
            return positions[opponentCount][opponentIndex];
        }

        /// <summary>
        /// Makes four gold edge bars, named Top, Right, Bottom and Left, under the given parent.
        /// The array order matches the edge numbers used by SetTurnTimerBar. None of the bars takes
        /// raycasts.
        /// </summary>
        static Image[] CreateTurnTimerFrame(Transform parent)
        {
            var bars = new Image[4];
            string[] names = { "Top", "Right", "Bottom", "Left" };
            for (int edge = 0; edge < bars.Length; edge++)
            {
                var go = new GameObject("Turn Timer " + names[edge],
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.transform.SetParent(parent, false);
                var image = go.GetComponent<Image>();
                image.color = UIFactory.Gold;
                image.raycastTarget = false;
                bars[edge] = image;
            }
            // The frame starts at progress 0, so every bar is hidden until a countdown drives it.
            SetTurnTimerFrameProgress(bars, 0f);
            return bars;
        }

        /// <summary>
        /// Splits progress from 0 to 1 across the four edges in quarters. Left fills first, then
        /// bottom, then right, then top. As time runs out, the top empties first and the left
        /// empties last. For example, progress 0.6 gives t = 2.4: left and bottom are full, right
        /// is 0.4 and top is 0.
        /// </summary>
        static void SetTurnTimerFrameProgress(Image[] bars, float progress)
        {
            // Arrays that are null or have fewer than four bars are ignored, which keeps the fixed
            // indexes 0 to 3 valid.
            if (bars == null || bars.Length < 4) return;
            progress = Mathf.Clamp01(progress);
            float t = progress * 4f;
            float leftFill = Mathf.Clamp01(t);
            float bottomFill = Mathf.Clamp01(t - 1f);
            float rightFill = Mathf.Clamp01(t - 2f);
            float topFill = Mathf.Clamp01(t - 3f);
            SetTurnTimerBar(bars[0], 0, topFill);
            SetTurnTimerBar(bars[1], 1, rightFill);
            SetTurnTimerBar(bars[2], 2, bottomFill);
            SetTurnTimerBar(bars[3], 3, leftFill);
        }

        /// <summary>
        /// Sizes one 5-unit-thick bar along its edge by moving one anchor by the fill amount. Each
        /// edge grows from the corner named in its case comment.
        /// </summary>
        static void SetTurnTimerBar(Image image, int edge, float amount)
        {
            if (image == null) return;
            amount = Mathf.Clamp01(amount);
            // Fills at or below 0.001 hide the bar, so an empty edge leaves no sliver. Hidden bars
            // return before any layout work.
            image.gameObject.SetActive(amount > .001f);
            if (!image.gameObject.activeSelf) return;
            var rect = image.rectTransform;
            switch (edge)
            {
                case 0: // Top: left -> right
                    rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(amount, 1f);
                    rect.offsetMin = new Vector2(0f, -5f); rect.offsetMax = new Vector2(0f, 0f);
                    break;
                case 1: // Right: top -> bottom
                    rect.anchorMin = new Vector2(1f, 1f - amount); rect.anchorMax = new Vector2(1f, 1f);
                    rect.offsetMin = new Vector2(-5f, 0f); rect.offsetMax = new Vector2(0f, 0f);
                    break;
                case 2: // Bottom: right -> left
                    rect.anchorMin = new Vector2(1f - amount, 0f); rect.anchorMax = new Vector2(1f, 0f);
                    rect.offsetMin = new Vector2(0f, 0f); rect.offsetMax = new Vector2(0f, 5f);
                    break;
                default: // Left: bottom -> top
                    rect.anchorMin = new Vector2(0f, 0f); rect.anchorMax = new Vector2(0f, amount);
                    rect.offsetMin = new Vector2(0f, 0f); rect.offsetMax = new Vector2(5f, 0f);
                    break;
            }
            // Moving the bar to the end of its siblings keeps the frame drawn above the seat or
            // HUD content it surrounds.
            image.transform.SetAsLastSibling();
        }

        void HideAllTurnTimerFrames()
        {
            // Empties the player's own frame and every seat frame. Clearing _activeTurnTimerBars
            // then makes UpdateTurnTimerVisuals hide the timer text until a frame is assigned
            // again.
            SetTurnTimerFrameProgress(_matchOwnTurnTimerBars, 0f);
            for (int i = 0; i < _matchSeatTurnTimerBars.Length; i++)
                SetTurnTimerFrameProgress(_matchSeatTurnTimerBars[i], 0f);
            _activeTurnTimerBars = null;
        }

        /// <summary>
        /// Reads the turn deadline from a state snapshot. A null game, a deadline of 0 or less, or
        /// a timeout of 0 or less clears all timer fields and stops the countdown.
        /// </summary>
        void CaptureTurnTimer(OnlineGameState game)
        {
            if (game == null || game.turn_deadline_at <= 0L || game.turn_timeout_seconds <= 0)
            {
                _turnDeadlineUnix = 0L; _turnTimeoutSeconds = 0; _turnTimerSeat = -1;
                _turnLocalDeadlineRealtime = 0f;
                _capturedTurnDeadlineUnix = 0L; _capturedTurnTimeoutSeconds = 0;
                return;
            }
            // A new countdown starts only when the deadline, timeout or current seat changes, or
            // when no local deadline exists yet. Repeated snapshots with the same values keep the
            // running local countdown instead of moving its start.
            bool started = _capturedTurnDeadlineUnix != game.turn_deadline_at ||
                _capturedTurnTimeoutSeconds != game.turn_timeout_seconds || _turnTimerSeat != game.current_seat ||
                _turnLocalDeadlineRealtime <= 0f;
            // The current values are stored on every call, even when the countdown is not
            // restarted.
            _turnDeadlineUnix = game.turn_deadline_at; _turnTimeoutSeconds = game.turn_timeout_seconds;
            _turnTimerSeat = game.current_seat;
            if (!started) return;
            _capturedTurnDeadlineUnix = game.turn_deadline_at;
            _capturedTurnTimeoutSeconds = game.turn_timeout_seconds;
            // When the snapshot has no server time (0 or less), the device's UTC clock is used as
            // the server time at receipt.
            _serverUnixAtReceipt = game.server_unix_time > 0L
                ? game.server_unix_time
                : System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _timerReceiptRealtime = Time.realtimeSinceStartup;
            // Remaining time is the deadline minus the server time, limited to between 0 and the
            // timeout (at least 1). For example, deadline 1000, server time 970 and timeout 20
            // give 30, which is clamped to 20 seconds.
            float initialRemaining = Mathf.Clamp(
                (float)(game.turn_deadline_at - _serverUnixAtReceipt),
                0f,
                Mathf.Max(1f, game.turn_timeout_seconds));
            // The deadline is converted to Unity's realtime clock, so later frames count down
            // without needing new server snapshots.
            _turnLocalDeadlineRealtime = Time.realtimeSinceStartup + initialRemaining;
        }

        void UpdateTurnTimerVisuals()
        {
            // The timer text is hidden when the match root is missing or inactive, when no frame
            // is active, or when there is no captured countdown or timeout.
            if (_matchRoot == null || !_matchRoot.activeInHierarchy ||
                _activeTurnTimerBars == null || _turnLocalDeadlineRealtime <= 0f ||
                _turnTimeoutSeconds <= 0)
            {
                if (_matchTimerText != null) _matchTimerText.gameObject.SetActive(false);
                return;
            }

            // The client counts down on its own realtime clock from the last
            // captured deadline.
            float remaining = Mathf.Max(0f, _turnLocalDeadlineRealtime - Time.realtimeSinceStartup);
            // Progress is the share of the turn that remains, using a divisor of at least 1. For
            // example, 5 seconds left of 20 gives 0.25, which leaves only the left bar showing,
            // full.
            float visualProgress = Mathf.Clamp01(remaining / Mathf.Max(1f, _turnTimeoutSeconds));
            SetTurnTimerFrameProgress(_activeTurnTimerBars, visualProgress);
            if (_matchTimerText != null)
            {
                // Seconds are rounded up, so the label reads 0:00 only once time has fully run
                // out. For example, 74.2 seconds left shows as 1:15. The text turns the danger
                // colour at 15 seconds or less.
                var shownSeconds = Mathf.CeilToInt(remaining);
                _matchTimerText.text = "TURN TIMER  " + (shownSeconds / 60).ToString("0") + ":" + (shownSeconds % 60).ToString("00");
                _matchTimerText.color = shownSeconds <= 15 ? UIFactory.Danger : UIFactory.Gold;
                _matchTimerText.gameObject.SetActive(true);
            }
        }
    }
}
