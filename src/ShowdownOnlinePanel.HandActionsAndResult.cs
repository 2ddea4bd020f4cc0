using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the card views for the local player's hand. It first takes the deal-masked
        /// hand. After a round or the match ends, it swaps in the hand from this player's result
        /// entry when one exists. It skips the rebuild when nothing that affects the views has
        /// changed.
        /// </summary>
        private void RenderOwnHand(OnlineGameState game)
        {
            // The masked list hides cards that have not yet finished their deal animation, so the
            // hand grows as cards land.
            string[] tokens = GetVisibleOwnHandTokens(game);
            // At round or match end, the result's copy of this seat's hand wins. If the seat or
            // its result entry cannot be found, the masked tokens stay.
            if (game.phase == "round_over" || game.phase == "match_over")
            {
                var me = FindMatchMe(game);
                var ownResult = me == null
                    ? null
                    : game.result?.players?.FirstOrDefault(player => player.seat == me.seat);
                if (ownResult?.hand != null)
                    tokens = ownResult.hand;
            }
            bool canSelectTeamCard = CanSelectTeamOwnCard(game);
            // Discarding needs all of these: no request in flight, no action animation running,
            // this player's turn, and the discard stage. Arming team play turns discarding off so
            // that card clicks go to team selection instead.
            bool canDiscard = !_busy && !_matchActionAnimating && IsMyTurn(game) && game.stage == "discard" && !_teamPlayArmed;
            // The signature joins every input that shapes the built views: tokens, both
            // interactivity flags, team mode and selection, phase and stage. For tokens x and y
            // with discard enabled in stage discard of phase playing, it reads
            // "x|y::True::TEAM=False::MODE=::SELECTED=::playing::discard".
            string signature = string.Join("|", tokens)
                + "::" + canDiscard.ToString()
                + "::TEAM=" + canSelectTeamCard.ToString()
                + "::MODE=" + (_teamPlayMode ?? string.Empty)
                + "::SELECTED=" + (_teamPlaySelectedOwnCard ?? string.Empty)
                + "::" + game.phase + "::" + game.stage;
            // A matching signature alone is not enough. The child count must also equal the token
            // count, so the views are rebuilt if the root lost or gained children since the last
            // render.
            if (string.Equals(signature, _lastOwnHandRenderSignature, StringComparison.Ordinal)
                && _matchHandRoot.childCount == tokens.Length)
                return;

            // The signature is stored before clearing, so the next call with the same state
            // returns early.
            _lastOwnHandRenderSignature = signature;
            ClearChildren(_matchHandRoot);

            foreach (string token in tokens)
            {
                // The click and drag lambdas below capture this per-card copy of the token.
                string capturedToken = token;
                CardView view = CardView.Create(_matchHandRoot, new Vector2(126f, 174f), "Card " + token);
                view.SetHoverZoom(true, 1.11f);
                view.SetInspectable(true, 1.62f);

                // A token that fails to parse still gets a view, shown empty. This keeps one child
                // per token, which the early-return check above counts on.
                if (OnlineCardCodec.TryParse(token, out Card card))
                {
                    // The second argument is true whenever the card can be used now, either for a
                    // discard or for team selection.
                    view.ShowCard(card, canDiscard || canSelectTeamCard);
                    if (canSelectTeamCard)
                    {
                        // In team selection, both a click and an upward drag of 55 units select
                        // this card, rather than discarding it.
                        view.SetClickAction(true, () => SelectTeamOwnCard(capturedToken));
                        view.ConfigureDrag(() => SelectTeamOwnCard(capturedToken), Vector2.up, 55f);
                        ApplyTeamCardSelection(view, false);
                    }
                    else
                    {
                        // A click or an upward drag of 70 units sends the discard with this card's
                        // token and view. The click action is set in both cases, with its flag off
                        // when discarding is not allowed.
                        view.SetClickAction(canDiscard, () => StartCoroutine(SendAnimatedAction("discard", capturedToken, view)));
                        if (canDiscard)
                            view.ConfigureDrag(() => StartCoroutine(SendAnimatedAction("discard", capturedToken, view)), Vector2.up, 70f);
                    }
                }
                else
                {
                    view.ShowEmpty();
                }
            }
        }

        /// <summary>
        /// Returns the full own hand unless a deal mask is active for this same round in an active
        /// phase. Under the mask it returns only the first N cards, where N is the shown count for
        /// this seat. For a 4-card hand with N of 2 it returns 2 tokens. An N of 7 is clamped to 4,
        /// and a seat with no entry gets 0, so nothing is shown.
        /// </summary>
        private string[] GetVisibleOwnHandTokens(OnlineGameState game)
        {
            // A null game or a null hand both become an empty array, so callers never get null.
            string[] fullHand = game?.own_hand ?? Array.Empty<string>();
            if (!_dealVisualMaskActive
                || game == null
                || _dealVisualRound != game.round_number
                || !IsActiveMatchPhase(game.phase))
            {
                return fullHand;
            }

            // Under the mask, if this player's seat cannot be found, nothing is shown rather than
            // the full hand.
            var me = FindMatchMe(game);
            if (me == null)
                return Array.Empty<string>();

            _dealShownCardsBySeat.TryGetValue(me.seat, out int shownCount);
            return fullHand
                .Take(Mathf.Clamp(shownCount, 0, fullHand.Length))
                .ToArray();
        }

        /// <summary>
        /// Parses each token into a card and evaluates the parsed cards. Tokens that fail to parse
        /// are dropped, and a null sequence is evaluated as an empty list.
        /// </summary>
        private static int CalculateBestHandValue(IEnumerable<string> tokens)
        {
            var cards = new List<Card>();
            if (tokens != null)
            {
                foreach (string token in tokens)
                {
                    if (OnlineCardCodec.TryParse(token, out Card card))
                        cards.Add(card);
                }
            }
            return HandEvaluator.Evaluate(cards).Value;
        }

        /// <summary>
        /// Sets visibility, interactivity and colours for the draw, take, knock, team, next-round
        /// and post-match controls, and wires the deck and discard pile to the draw and take
        /// actions. It runs from the current game state, the room settings and the local busy and
        /// animation flags.
        /// </summary>
        private void RenderMatchActions(OnlineGameState game)
        {
            bool myTurn = IsMyTurn(game);
            // Drawing needs the draw stage of an active phase, on this player's turn, with nothing
            // busy or animating.
            bool canDraw = !_busy && !_matchActionAnimating && myTurn && game.stage == "draw" && (game.phase == "playing" || game.phase == "final_turns");
            // The three main buttons stay visible in both active phases even when greyed out.
            bool canAct = game.phase == "playing" || game.phase == "final_turns";
            _drawButton.gameObject.SetActive(canAct);
            _takeButton.gameObject.SetActive(canAct);
            _knockButton.gameObject.SetActive(canAct);

            var me = FindMatchMe(game);
            bool isTeams = string.Equals(_room?.game_mode, "teams", StringComparison.OrdinalIgnoreCase);
            // Team play from one's own hand also needs the discard stage, with exactly 4 cards
            // held.
            bool canUseTeamOwn = !_busy
                && !_matchActionAnimating
                && myTurn
                && game.stage == "discard"
                && (game.own_hand?.Length ?? 0) == 4;
            // Team trade further needs teams mode, this player's trade not yet used, and at least
            // one available target.
            bool canTradeTeam = isTeams
                && canUseTeamOwn
                && me != null
                && !me.team_trade_used
                && ActiveTeamPlayTargets(game).Length > 0;
            if (_teamTradeButton != null)
            {
                _teamTradeButton.gameObject.SetActive(canAct && isTeams);
                // An armed team play keeps the button clickable even when trade conditions fail,
                // so the player can always cancel it. The label and colour switch to the cancel
                // look.
                bool interactable = canTradeTeam || _teamPlayArmed;
                SetActionButtonState(_teamTradeButton, interactable, _teamPlayArmed ? UIFactory.Danger : (Color)new Color32(52, 111, 187, 255));
                Text teamText = _teamTradeButton.GetComponentInChildren<Text>();
                if (teamText != null)
                    teamText.text = _teamPlayArmed ? "CANCEL TEAM PLAY" : "TEAM PLAY";
            }
            bool drawEnabled = canDraw;
            // Taking needs everything drawing needs, plus a face-up card on the discard pile.
            bool takeEnabled = drawEnabled && !string.IsNullOrWhiteSpace(game.face_up_card);
            // Knocking is allowed only in the playing phase, not in final_turns, and not while
            // team play is armed.
            bool knockEnabled = canDraw && !_teamPlayArmed && game.phase == "playing";
            SetActionButtonState(_drawButton, drawEnabled, UIFactory.Accent);
            SetActionButtonState(_takeButton, takeEnabled, new Color32(48, 122, 205, 255));
            SetActionButtonState(_knockButton, knockEnabled, UIFactory.Danger);

            // The deck and the discard pile accept either a click or a downward drag of 55 units.
            // When the action is disabled, the drag is cleared in the matching else branch.
            _matchDeck.SetClickAction(drawEnabled, () => StartCoroutine(SendAnimatedAction("draw_stock")));
            if (drawEnabled)
                _matchDeck.ConfigureDrag(() => StartCoroutine(SendAnimatedAction("draw_stock")), Vector2.down, 55f);
            else
                _matchDeck.ClearDrag();
            _matchDiscard.SetClickAction(takeEnabled, () => StartCoroutine(SendAnimatedAction("take_discard")));
            if (takeEnabled)
                _matchDiscard.ConfigureDrag(() => StartCoroutine(SendAnimatedAction("take_discard")), Vector2.down, 55f);
            else
                _matchDiscard.ClearDrag();
            // Only the host sees the next-round button, and only at round_over.
            bool showNextRound = game.phase == "round_over" && _room != null && _room.is_host;
            _nextRoundButton.gameObject.SetActive(showNextRound);
            SetActionButtonState(_nextRoundButton, showNextRound, UIFactory.Gold);

            bool matchOver = game.phase == "match_over";
            // A room counts as ranked if its flag is set or its mode is ranked_standard.
            // Non-ranked hosts get the new-game button, while every player in a ranked match gets
            // search-again and main-menu.
            bool ranked = _room != null && (_room.is_ranked || string.Equals(_room.game_mode, "ranked_standard", StringComparison.OrdinalIgnoreCase));
            bool showHostActions = matchOver && !ranked && _room != null && _room.is_host;
            bool showRankedActions = matchOver && ranked;
            if (_postMatchActionsRoot != null)
                _postMatchActionsRoot.SetActive(showHostActions || showRankedActions);
            if (_newGameButton != null)
            {
                _newGameButton.gameObject.SetActive(showHostActions);
                _newGameButton.interactable = showHostActions && !_busy;
            }
            if (_searchAgainButton != null)
            {
                _searchAgainButton.gameObject.SetActive(showRankedActions);
                _searchAgainButton.interactable = showRankedActions && !_busy;
            }
            if (_mainMenuButton != null)
            {
                _mainMenuButton.gameObject.SetActive(showRankedActions);
                _mainMenuButton.interactable = showRankedActions && !_busy;
            }
        }
        /// <summary>
        /// Disabled buttons get fixed grey fill and label colours, and their hover effect is turned
        /// off. Enabled buttons are reconfigured with the active colour, and a hover colour 30% of
        /// the way toward the accent. A disabled button's outline is switched off, and this method
        /// never switches it back on.
        /// </summary>
        private static void SetActionButtonState(Button button, bool enabled, Color activeColor)
        {
            if (button == null)
                return;
            button.interactable = enabled;
            Image image = button.GetComponent<Image>();
            if (image != null)
                image.color = enabled ? activeColor : (Color)new Color32(58, 65, 73, 235);
            Text label = button.GetComponentInChildren<Text>();
            if (label != null)
                label.color = enabled ? Color.white : (Color)new Color32(162, 170, 178, 255);

            ButtonHoverEffect hover = button.GetComponent<ButtonHoverEffect>();
            if (hover != null)
            {
                hover.enabled = enabled;
                if (enabled)
                    hover.Configure(activeColor, Color.Lerp(activeColor, UIFactory.Accent, 0.30f));
            }

            Outline outline = button.GetComponent<Outline>();
            if (!enabled && outline != null)
                outline.enabled = false;
        }


        /// <summary>
        /// Flips the shared inspect setting, then redraws the button so its label and colour match
        /// the new value.
        /// </summary>
        private void ToggleCardInspect()
        {
            CardView.ToggleGlobalInspect();
            RefreshInspectButton();
        }

        private void RefreshInspectButton()
        {
            if (_inspectButton == null)
                return;
            bool enabled = CardView.GlobalInspectEnabled;
            if (_inspectButtonText != null)
                _inspectButtonText.text = enabled ? "CARD ZOOM: ON  •  HOLD ALT" : "CARD ZOOM: OFF  •  HOLD ALT";
            Image image = _inspectButton.GetComponent<Image>();
            if (image != null)
                image.color = enabled ? (Color)new Color32(27, 109, 82, 255) : UIFactory.PanelSoft;
        }

        /// <summary>
        /// Finds the local player by account id. A player who is eliminated never has the turn,
        /// even if their seat is the current one.
        /// </summary>
        private bool IsMyTurn(OnlineGameState game)
        {
            string userId = _account.Profile?.id;
            OnlineGamePlayer me = game.players?.FirstOrDefault(player => player.user_id == userId);
            return me != null && !me.eliminated && me.seat == game.current_seat;
        }

        /// <summary>
        /// Hides and blanks the result panel on every call, then shows it again only for round_over
        /// with result players, or for match_over. In final_turns and all other phases, the panel
        /// stays hidden.
        /// </summary>
        private void RenderResult(OnlineGameState game)
        {
            if (_resultText == null || _resultPanel == null)
                return;

            _resultPanel.SetActive(false);
            _resultText.text = string.Empty;
            if (_resultPanelImage != null)
                _resultPanelImage.color = new Color32(13, 21, 29, 242);

            // Leaving match_over clears the confetti key, so a later match end can trigger
            // confetti again.
            if (game.phase != "match_over" && !string.IsNullOrEmpty(_lastConfettiKey))
            {
                _lastConfettiKey = null;
                StopMatchConfetti();
            }

            if (game.phase == "final_turns")
            {
                return;
            }

            var me = FindMatchMe(game);
            if (game.phase == "round_over" && game.result?.players != null)
            {
                // The team layout needs teams mode and a non-empty team total list. Otherwise the
                // individual layout is used.
                bool teamRound = string.Equals(_room?.game_mode, "teams", StringComparison.OrdinalIgnoreCase)
                    && game.result.team_totals != null
                    && game.result.team_totals.Length > 0;
                // The result's player list must be non-empty here, because Max throws on an empty
                // sequence.
                int bestScore = game.result.players.Max(item => item.score);
                var winnerSeats = game.result.winner_seats;
                // If the server gives no winner seats, every seat tied at the best score wins.
                // Scores 28, 31 and 31 make both 31 seats winners.
                if (winnerSeats == null || winnerSeats.Length == 0)
                    winnerSeats = game.result.players.Where(item => item.score == bestScore).Select(item => item.seat).ToArray();
                // Only players whose lives fell are listed, each as name followed by lives before
                // → after.
                string lives = string.Join("  •  ", game.result.players
                    .Where(item => item.lives_after < item.lives_before)
                    .Select(item => $"{item.name}: {item.lives_before} → {item.lives_after}"));

                bool meWonRound;
                string headline;
                string scoreLine;
                if (teamRound)
                {
                    int highestTeamTotal = game.result.team_totals.Max(item => item.total_score);
                    // Winning teams use the same fallback: with no ids given, every team tied at
                    // the highest total wins.
                    int[] winnerTeams = game.result.winner_team_ids?.Length > 0
                        ? game.result.winner_team_ids
                        : game.result.team_totals.Where(item => item.total_score == highestTeamTotal).Select(item => item.team_id).ToArray();
                    var meForTeam = FindMatchMe(game);
                    meWonRound = meForTeam != null && winnerTeams.Contains(meForTeam.team_id);
                    string winners = string.Join(" / ", winnerTeams.Select(teamId => "TEAM " + TeamLabel(teamId)));
                    string totals = string.Join("  •  ", game.result.team_totals
                        .OrderBy(item => item.team_id)
                        .Select(item => $"TEAM {TeamLabel(item.team_id)}: {item.total_score}"));
                    headline = meWonRound
                        ? $"<size=36><color=#43E0A4><b>{winners} WINS THE ROUND!</b></color></size>"
                        : $"<size=32><color=#FFC143><b>{winners} WINS THE ROUND</b></color></size>";
                    scoreLine = $"<size=19><b>TEAM TOTALS:</b> {totals}</size>";
                }
                else
                {
                    meWonRound = me != null && winnerSeats.Contains(me.seat);
                    string winners = string.Join(", ", game.result.players
                        .Where(item => winnerSeats.Contains(item.seat))
                        .Select(item => item.name));
                    // The perfect-31 headline appears only when this player is among the winners
                    // and the best score is exactly 31.
                    headline = meWonRound
                        ? (bestScore == 31
                            ? "<size=38><color=#FFC143><b>PERFECT 31 - YOU WIN!</b></color></size>"
                            : "<size=36><color=#43E0A4><b>YOU WIN THE ROUND!</b></color></size>")
                        : $"<size=30><color=#FFC143><b>{winners} WINS THE ROUND</b></color></size>";
                    scoreLine = $"<size=19>BEST HAND: {bestScore}</size>";
                }

                _resultText.text = headline
                    + "\n" + scoreLine
                    + "\n" + (string.IsNullOrWhiteSpace(lives)
                        ? "NO LIFE LOST THIS ROUND"
                        : $"<color=#EF4C5C><b>LIFE LOST:</b></color> {lives}");

                if (_resultPanelImage != null)
                    _resultPanelImage.color = meWonRound ? new Color32(12, 67, 51, 247) : new Color32(36, 27, 31, 247);
                _resultPanel.SetActive(true);
            }
            else if (game.phase == "match_over")
            {
                // A missing winner seat leaves the name null, which is shown as "NO PLAYER".
                var winner = game.players?.FirstOrDefault(player => player.seat == game.winner_seat);
                bool meWon = game.IsWinner(me);
                _resultText.text = meWon
                    ? "<size=42><color=#FFC143><b>YOU WIN THE MATCH!</b></color></size>\n<size=22><color=#43E0A4><b>CONGRATULATIONS!</b></color></size>\n<size=18>CHAMPION OF 31 SHOWDOWN</size>"
                    : $"<size=34><color=#EF4C5C><b>MATCH OVER</b></color></size>\n<size=23><color=#FFC143>{winner?.name ?? "NO PLAYER"} WINS THE MATCH</color></size>\n<size=18>CONGRATULATIONS!</size>";
                // The rating line checks only the room's ranked flag, not the mode string used by
                // the action buttons. It also needs ranked results and a loaded profile.
                if (_room != null && _room.is_ranked && game.ranked_results != null && _account.Profile != null)
                {
                    RankedMatchResult rankedResult = game.ranked_results.FirstOrDefault(item => item != null && item.user_id == _account.Profile.id);
                    if (rankedResult != null)
                    {
                        // Zero and positive deltas get a "+" and the green colour, so 0 shows as
                        // "+0". A delta of -12 already prints its own minus sign.
                        string deltaPrefix = rankedResult.rating_delta >= 0 ? "+" : string.Empty;
                        string color = rankedResult.rating_delta >= 0 ? "#43E0A4" : "#EF4C5C";
                        _resultText.text += $"\n<size=21><color={color}><b>IRP {deltaPrefix}{rankedResult.rating_delta}</b></color>  •  {rankedResult.rating_after} IRP  •  PLACE #{rankedResult.placement}</size>";
                    }
                }
                if (_resultPanelImage != null)
                    _resultPanelImage.color = meWon ? new Color32(77, 58, 12, 250) : new Color32(58, 22, 28, 248);
                _resultPanel.SetActive(true);
                // This runs on every render during match_over. The key check inside keeps the
                // confetti from restarting each time.
                TriggerMatchConfetti(game);
            }
        }

        /// <summary>
        /// Starts a scale pulse on the winners' seats after a round (2 pulses) or a match (14
        /// pulses). A key built from room, round, phase and winner seats makes repeated calls for
        /// the same outcome do nothing. The local winner's HUD and hand container are pulsed, and
        /// other winners use their seat targets.
        /// </summary>
        private void TryStartOutcomePulse(OnlineGameState game)
        {
            if (game == null || (game.phase != "round_over" && game.phase != "match_over"))
                return;

            int[] winnerSeats;
            int pulseCount;
            if (game.phase == "match_over")
            {
                winnerSeats = new[] { game.winner_seat };
                pulseCount = 14;
            }
            else
            {
                // Round winners fall back to the tied best scores. With no result players, the
                // list stays empty and no pulse starts.
                winnerSeats = game.result?.winner_seats ?? Array.Empty<int>();
                if (winnerSeats.Length == 0 && game.result?.players != null)
                {
                    int best = game.result.players.Max(item => item.score);
                    winnerSeats = game.result.players.Where(item => item.score == best).Select(item => item.seat).ToArray();
                }
                pulseCount = 2;
            }

            // Room code, round 3, round_over and winner seats 0 and 2 give
            // "code:3:round_over:0,2".
            string key = (_room?.code ?? string.Empty) + ":" + game.round_number + ":" + game.phase + ":" + string.Join(",", winnerSeats);
            if (string.Equals(_lastOutcomePulseKey, key, StringComparison.Ordinal))
                return;
            _lastOutcomePulseKey = key;
            // Any running pulse is stopped and its targets reset before the new target list is
            // built.
            StopOutcomePulse();
            _outcomePulseTargets.Clear();

            string userId = _account.Profile?.id;
            OnlineGamePlayer me = game.players?.FirstOrDefault(player => player.user_id == userId);
            foreach (int seat in winnerSeats)
            {
                if (me != null && me.seat == seat)
                {
                    if (_matchOwnHud != null)
                        _outcomePulseTargets.Add(_matchOwnHud.rectTransform);
                    // For the local player, the hand's parent is pulsed, not the card root itself.
                    var ownHand = _matchHandRoot != null ? _matchHandRoot.parent as RectTransform : null;
                    if (ownHand != null)
                        _outcomePulseTargets.Add(ownHand);
                }
                else if (_matchTargetsBySeat.TryGetValue(seat, out RectTransform target) && target != null)
                {
                    _outcomePulseTargets.Add(target);
                }
            }

            if (_outcomePulseTargets.Count > 0)
                _outcomePulseRoutine = StartCoroutine(PulseOutcomeTargets(pulseCount));
        }

        /// <summary>
        /// Records each distinct target's starting scale once, so duplicate entries are skipped.
        /// Each pulse grows to 1.055 times that scale over 0.12 s, shrinks back over 0.12 s, then
        /// pauses 0.05 s, about 0.29 s per pulse. Fourteen pulses take roughly 4.06 s. Real time is
        /// used, so a paused time scale does not stall it.
        /// </summary>
        private IEnumerator PulseOutcomeTargets(int pulseCount)
        {
            var baseScales = new Dictionary<RectTransform, Vector3>();
            foreach (RectTransform target in _outcomePulseTargets)
            {
                if (target != null && !baseScales.ContainsKey(target))
                    baseScales[target] = target.localScale;
            }

            for (int pulse = 0; pulse < pulseCount; pulse++)
            {
                yield return AnimateOutcomeScale(baseScales, 1.055f, 0.12f);
                yield return AnimateOutcomeScale(baseScales, 1f, 0.12f);
                yield return new WaitForSecondsRealtime(0.05f);
            }

            // The recorded scales are restored exactly at the end, clearing any rounding left by
            // the easing.
            foreach (KeyValuePair<RectTransform, Vector3> pair in baseScales)
            {
                if (pair.Key != null)
                    pair.Key.localScale = pair.Value;
            }
            _outcomePulseRoutine = null;
            _outcomePulseTargets.Clear();
        }

        /// <summary>
        /// Eases each live target from its current scale to its base scale times the multiplier,
        /// using SmoothStep on unscaled time. The 0.01 floor prevents division by zero for a zero
        /// duration. Clamping makes the last frame land exactly on the target.
        /// </summary>
        private static IEnumerator AnimateOutcomeScale(Dictionary<RectTransform, Vector3> baseScales, float multiplier, float duration)
        {
            float elapsed = 0f;
            // Targets already destroyed keep their recorded base as the start value, and the loop
            // below skips them.
            var starts = baseScales.ToDictionary(pair => pair.Key, pair => pair.Key != null ? pair.Key.localScale : pair.Value);
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, duration)));
                foreach (KeyValuePair<RectTransform, Vector3> pair in baseScales)
                {
                    if (pair.Key == null)
                        continue;
                    Vector3 target = pair.Value * multiplier;
                    pair.Key.localScale = Vector3.Lerp(starts[pair.Key], target, t);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Interrupts a pulse mid-way and sets every current target to unit scale, not to its
        /// recorded base scale.
        /// </summary>
        private void StopOutcomePulse()
        {
            if (_outcomePulseRoutine != null)
            {
                StopCoroutine(_outcomePulseRoutine);
                _outcomePulseRoutine = null;
            }
            foreach (RectTransform target in _outcomePulseTargets)
            {
                if (target != null)
                    target.localScale = Vector3.one;
            }
            _outcomePulseTargets.Clear();
        }

        /// <summary>
        /// Plays match confetti once per room, round and winner seat. A repeat call with the same
        /// key returns early. A new key stops any confetti still playing before starting again.
        /// </summary>
        private void TriggerMatchConfetti(OnlineGameState game)
        {
            if (_confettiLayer == null || game == null)
                return;
            string key = (_room?.code ?? string.Empty) + ":" + game.round_number + ":" + game.winner_seat;
            if (string.Equals(_lastConfettiKey, key, StringComparison.Ordinal))
                return;
            _lastConfettiKey = key;
            StopMatchConfetti();
            _confettiRoutine = StartCoroutine(PlayMatchConfetti());
        }
    }
}
