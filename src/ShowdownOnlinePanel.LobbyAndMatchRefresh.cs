/*
 * Rebuilds the online panel's lobby and in-match widgets from the room snapshot held in `_room`.
 * `RefreshLobby` works out the ranked and teams flags from room fields, then fills in the title,
 * details and status text, the ten seat panels, and the visibility and clickability of every
 * button. While `_busy` is set, actions are disabled. `RefreshMatch` reads `_room.game` and,
 * unless a remote transition animation is running or starts, redraws headers, deck, discard,
 * players, own hand, actions and result, then saves a snapshot, in a fixed order.
 * `RenderMatchPlayers` puts the local player in the hand area and opponents in panels 1 to 9. It
 * uses `GetSeatOutcome` and `ApplyPlayerOutline` to colour each seat for win, loss or current
 * turn.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Returns without touching any widget when no room is loaded. Players are the
        /// non-spectator members sorted by `seat_index`, which the seat loop below looks up by
        /// index.
        /// </summary>
        private void RefreshLobby()
        {
            if (_room == null) return;
            // A null member list becomes empty, so every count below yields zero instead of
            // throwing.
            OnlineRoomMember[] members = _room.members ?? new OnlineRoomMember[0];
            OnlineRoomMember[] players = members.Where(member => !member.is_spectator)
                .OrderBy(member => member.seat_index)
                .ToArray();
            OnlineRoomMember me = FindMyMember();
            // Ranked is on either from the flag or from a case-insensitive `game_mode` of
            // `ranked_standard`, so either source switches to the ranked layout.
            bool ranked = _room.is_ranked || string.Equals(_room.game_mode, "ranked_standard", System.StringComparison.OrdinalIgnoreCase);
            bool teams = string.Equals(_room.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase);
            // Teams takes precedence; otherwise exactly 5 starting lives reads STANDARD and any
            // other value CUSTOM.
            string modeName = teams ? "TEAMS" : _room.starting_lives == 5 ? "STANDARD" : "CUSTOM";
            _lobbyTitle.text = ranked ? "RANKED STANDARD  •  " + players.Length + " / " + _room.max_players + " PLAYERS" : modeName + "  •  " + _room.visibility.ToUpperInvariant() + "  •  " + players.Length + " / " + _room.max_players + " PLAYERS";
            // Shows starting lives minus one as hearts plus H, so 5 starting lives prints "4♥ +
            // H", the same as the fixed ranked text; a null `team_assignment` prints RANDOM.
            _lobbyDetails.text = ranked ? "4♥ + H  •  NO BOTS  •  SERVER MATCHMAKING  •  IRP RANKED" : "STARTING LIVES: " + (_room.starting_lives - 1) + "♥ + H  •  BOTS: " + _room.bot_difficulty.ToUpperInvariant() + (teams ? "  •  " + _room.team_size + " PER TEAM  •  " + (_room.team_assignment ?? "random").ToUpperInvariant() : string.Empty);
            int humanCount = players.Count(player => !player.is_bot);
            int readyCount = players.Count(player => !player.is_bot && player.ready);
            // Bots are left out of both counts, and at least one human is required, so a room
            // holding only bots is never all ready.
            bool allReady = humanCount > 0 && readyCount == humanCount;
            // Team rooms need at least four players, or two full teams when `team_size` is larger:
            // `team_size` 3 needs 6, `team_size` 2 needs 4.
            int requiredPlayers = teams ? Mathf.Max(4, _room.team_size * 2) : 2;
            // `&&` binds tighter than `||`, so non-team rooms always pass. With `team_size` 3 and
            // 7 players, 7 ≥ 6 but 7 % 3 = 1, so the groups are not ready.
            bool groupsReady = !teams || players.Length >= requiredPlayers && players.Length % Mathf.Max(2, _room.team_size) == 0;
            // True only in pick-assignment team rooms where the seated local member has no team
            // yet (`team_id` 0 or less).
            bool pickingTeam = teams && string.Equals(_room.team_assignment, "pick", System.StringComparison.OrdinalIgnoreCase) && me != null && !me.is_spectator && me.team_id <= 0;
            // Status priority is ranked vote count, then team picking, then complete groups, then
            // the two-player minimum, then readiness.
            _lobbyStatus.text = ranked
                ? (players.Length < 2 ? "WAITING FOR AT LEAST 2 PLAYERS" : _room.ranked_vote_yes + " / " + _room.ranked_vote_required + " VOTES TO START")
                : pickingTeam ? "PICK YOUR TEAM BEFORE STARTING"
                : !groupsReady ? "TEAMS NEED " + requiredPlayers + "+ PLAYERS IN COMPLETE GROUPS OF " + Mathf.Max(2, _room.team_size)
                : players.Length < 2 ? "WAITING FOR AT LEAST 2 PLAYERS" : allReady ? "EVERYONE IS READY" : readyCount + " / " + humanCount + " PLAYERS READY";
            // Counts from the full member list because `players` excludes spectators; null entries
            // are skipped.
            int spectatorCount = (_room?.members ?? new OnlineRoomMember[0]).Count(member => member != null && member.is_spectator);
            if (_lobbySpectatorText != null)
            {
                _lobbySpectatorText.text = "◉ " + spectatorCount + " WATCHING";
                // The watcher count is hidden in ranked rooms.
                _lobbySpectatorText.gameObject.SetActive(!ranked);
            }
            if (_teamButton != null)
            {
                // The team button only appears for a seated local member in a team room.
                bool showTeamButton = teams && me != null && !me.is_spectator;
                _teamButton.gameObject.SetActive(showTeamButton);
                if (showTeamButton)
                {
                    bool pickMode = string.Equals(_room.team_assignment, "pick", System.StringComparison.OrdinalIgnoreCase);
                    // Clickable only in pick mode; under random assignment the button is just a
                    // label.
                    _teamButton.interactable = pickMode && !_busy;
                    _teamButton.GetComponentInChildren<Text>().text = pickMode ? (me.team_id > 0 ? "PICK TEAM: " + TeamLabel(me.team_id) + "  ▶" : "PICK TEAM  ▶") : "TEAMS RANDOMIZE AT START";
                }
            }
            // Ten fixed seat slots, so every lobby seat array must hold at least ten entries;
            // slots at or past `max_players` are hidden and skipped.
            for (int seatIndex = 0; seatIndex < 10; seatIndex++)
            {
                Image panel = _lobbySeatPanels[seatIndex];
                if (panel == null) continue;
                bool visible = seatIndex < _room.max_players;
                panel.gameObject.SetActive(visible);
                if (!visible) continue;
                panel.rectTransform.anchoredPosition = GetLobbySeatPosition(seatIndex, _room.max_players);
                // If two players report the same `seat_index`, the first in seat order is the one
                // shown.
                OnlineRoomMember member = players.FirstOrDefault(item => item.seat_index == seatIndex);
                Button button = _lobbySeatButtons[seatIndex];
                if (member == null)
                {
                    panel.color = new Color32(18, 27, 37, 225);
                    _lobbySeatNames[seatIndex].text = "SEAT " + (seatIndex + 1) + " - OPEN";
                    _lobbySeatStatus[seatIndex].text = "CLICK TO MOVE HERE";
                    _lobbySeatStatus[seatIndex].color = UIFactory.Accent;
                    // An open seat is clickable only for a seated human member who is not already
                    // in that seat.
                    button.interactable = me != null && !me.is_bot && !me.is_spectator && me.seat_index != seatIndex;
                }
                else
                {
                    // Ownership compares `member_id`; own seats are drawn green, bot seats
                    // slightly lighter than other humans.
                    bool own = me != null && member.member_id == me.member_id;
                    panel.color = own ? new Color32(31, 106, 81, 255) : member.is_bot ? new Color32(34, 48, 61, 247) : new Color32(18, 27, 37, 247);
                    // The team tag appears only in pick mode once a team is assigned; the HOST tag
                    // takes precedence over the BOT tag.
                    _lobbySeatNames[seatIndex].text = "SEAT " + (seatIndex + 1) + " - " + (own ? "YOU • " : string.Empty) + member.display_name + (teams && string.Equals(_room.team_assignment, "pick", System.StringComparison.OrdinalIgnoreCase) && member.team_id > 0 ? "  <color=#5DB7FF>TEAM " + TeamLabel(member.team_id) + "</color>" : string.Empty) + (member.is_host ? "  <color=#FFC143>HOST</color>" : member.is_bot ? "  <color=#8EA4B9>BOT</color>" : string.Empty);
                    // A human may take a bot's seat, which swaps them. Ranked rooms disable this
                    // below even when the status text allows it.
                    bool canSwapWithBot = member.is_bot && me != null && !me.is_bot && !me.is_spectator && me.seat_index != seatIndex;
                    // Ranked rooms show vote state; otherwise a swap hint comes first, and bots
                    // always read as ready.
                    _lobbySeatStatus[seatIndex].text = ranked ? (member.ranked_start_vote ? "VOTED TO START" : "WAITING FOR VOTE") : canSwapWithBot ? "CLICK TO SWAP WITH BOT" : (member.is_bot || member.ready ? "READY" : "NOT READY");
                    _lobbySeatStatus[seatIndex].color = ranked ? (member.ranked_start_vote ? UIFactory.Gold : UIFactory.Muted) : canSwapWithBot ? UIFactory.Gold : (member.is_bot || member.ready ? UIFactory.Accent : UIFactory.Danger);
                    button.interactable = !ranked && canSwapWithBot && !_busy;
                }
            }
            // Hidden when the local member is missing, a bot or a spectator; in ranked rooms the
            // same button toggles the start vote.
            _readyButton.gameObject.SetActive(me != null && !me.is_bot && !me.is_spectator);
            _readyButton.interactable = me != null && !me.is_bot && !me.is_spectator && !_busy;
            if (_readyButtonText != null && me != null && !me.is_bot && !me.is_spectator)
            {
                // The label reflects the current state, so each click offers the opposite action.
                _readyButtonText.text = ranked ? (me.ranked_start_vote ? "REMOVE VOTE" : "VOTE TO START") : (me.ready ? "UNREADY" : "READY UP");
            }
            // Host status comes from the room flag, not from the member record.
            bool isHost = _room.is_host;
            bool hasBot = players.Any(member => member.is_bot);
            bool roomHasOpenSeat = players.Length < _room.max_players;
            // Host controls are hidden in ranked rooms, and the table settings are closed whenever
            // those controls are not shown.
            bool showHostControls = isHost && !ranked;
            if (_tableSettingsButton != null)
            {
                _tableSettingsButton.gameObject.SetActive(showHostControls);
                _tableSettingsButton.interactable = showHostControls && !_busy;
            }
            if (!showHostControls) CloseTableSettings();

            _addBotButton.gameObject.SetActive(showHostControls);
            // Adding a bot needs an open seat; removing one needs at least one bot among the
            // players.
            _addBotButton.interactable = showHostControls && roomHasOpenSeat && !_busy;
            _removeBotButton.gameObject.SetActive(showHostControls);
            _removeBotButton.interactable = showHostControls && hasBot && !_busy;
            RefreshTableSettingsValues();
            _startButton.gameObject.SetActive(isHost && !ranked);
            // Recomputes the same team-group rule as `groupsReady` above.
            bool canStart = !teams || players.Length >= requiredPlayers && players.Length % Mathf.Max(2, _room.team_size) == 0;
            // Start also needs every human ready; force start skips readiness but keeps the
            // two-player minimum and the complete-group rule.
            _startButton.interactable = isHost && canStart && players.Length >= 2 && allReady && !_busy;
            _forceStartButton.gameObject.SetActive(isHost && !ranked);
            _forceStartButton.interactable = isHost && canStart && players.Length >= 2 && !_busy;
        }

        /// <summary>
        /// Returns null when there is no room, no member list, or no member whose id equals
        /// `my_member_id`.
        /// </summary>
        private OnlineRoomMember FindMyMember()
        {
            if (_room?.members == null) return null;
            return _room.members.FirstOrDefault(member => member.member_id == _room.my_member_id);
        }

        /// <summary>
        /// Redraws the match view from `_room.game`, leaving the screen unchanged while there is no
        /// game.
        /// </summary>
        private void RefreshMatch()
        {
            OnlineGameState game = _room?.game;
            // Nothing redraws while a remote transition animation is playing.
            if (game == null || _remoteTransitionAnimating) return;
            // `_profileRefreshVersion` stores the room version already handled, so the profile is
            // refreshed once per match-over snapshot rather than on every redraw.
            if (game.phase == "match_over" && _profileRefreshVersion != _room.version)
            {
                _profileRefreshVersion = _room.version;
                _account.RefreshProfile();
            }
            // When `TryAnimateRemoteTransition` reports true, the rest of this pass is skipped.
            if (TryAnimateRemoteTransition(game)) return;
            // The timer is captured and all timer frames are hidden before players render;
            // `RenderMatchPlayers` then picks `_activeTurnTimerBars` for the seat whose turn it
            // is.
            CaptureTurnTimer(game);
            HideAllTurnTimerFrames();
            RefreshTeamPlayState(game);
            // A null phase shows WAITING, and underscores become spaces, so `round_over` prints
            // ROUND OVER.
            _matchTitle.text = "ROUND " + game.round_number + "  •  " + (game.phase ?? "WAITING").Replace('_', ' ').ToUpperInvariant();
            OnlineGamePlayer current = game.players?.FirstOrDefault(player => player.seat == game.current_seat);
            // Round and match completion override the current player's name.
            _matchTurn.text = game.phase == "round_over" ? "ROUND COMPLETE" : game.phase == "match_over" ? "MATCH COMPLETE" : current == null ? "WAITING" : current.name + "'S TURN";
            _matchTurn.color = IsActiveMatchPhase(game.phase) ? UIFactory.Gold : UIFactory.Accent;
            _matchMessage.text = game.message ?? string.Empty;
            int spectatorCount = (_room?.members ?? new OnlineRoomMember[0]).Count(member => member != null && member.is_spectator);
            if (_matchSpectatorText != null)
            {
                _matchSpectatorText.text = "◉ " + spectatorCount + " WATCHING";
                _matchSpectatorText.gameObject.SetActive(_room != null && !_room.is_ranked);
            }
            _deckCount.text = game.stock_count + " CARDS";
            _matchDeck.ShowBack(null, false);
            // The discard slot shows the face-up card when its code parses, and is empty
            // otherwise.
            if (OnlineCardCodec.TryParse(game.face_up_card, out Card discardCard)) _matchDiscard.ShowCard(discardCard, false);
            else _matchDiscard.ShowEmpty();
            // Deal animation starts before players render, because the per-seat card count below
            // reads the deal mask.
            TryStartDealAnimation(game);
            RenderMatchPlayers(game);
            RenderOwnHand(game);
            RenderMatchActions(game);
            RenderResult(game);
            TryStartOutcomePulse(game);
            TryPlayMatchTransitionSounds(game);
            SaveMatchSnapshot(game);
            RefreshInspectButton();
        }

        /// <summary>
        /// At `match_over`, a positive `winner_team_id` decides wins by the seat's team, otherwise
        /// `winner_seat` does, and every other seat counts as lost. At `round_over`, winners come
        /// from `winner_seats`, and `lost` means the seat's lives went down. In other phases both
        /// stay false.
        /// </summary>
        private static void GetSeatOutcome(OnlineGameState game, int seat, out bool won, out bool lost)
        {
            won = false; lost = false;
            if (game == null) return;
            if (game.phase == "match_over")
            {
                if (game.winner_team_id > 0 && game.players != null)
                {
                    var winner = game.players.FirstOrDefault(item => item.seat == seat);
                    won = winner != null && winner.team_id == game.winner_team_id;
                }
                else won = seat == game.winner_seat;
                lost = !won;
                return;
            }
            if (game.phase != "round_over" || game.result?.players == null) return;
            int[] winners = game.result.winner_seats ?? new int[0];
            // When no winner seats are sent, every seat tied on the highest score wins: scores 28,
            // 31, 31 make both 31 seats winners.
            if (winners.Length == 0 && game.result.players.Length > 0)
            {
                int best = game.result.players.Max(player => player.score);
                winners = game.result.players.Where(player => player.score == best).Select(player => player.seat).ToArray();
            }
            won = winners.Contains(seat);
            var playerResult = game.result.players.FirstOrDefault(player => player.seat == seat);
            // `lost` is set independently of `won`, so in a round both can be true, and
            // `ApplyPlayerOutline` then shows the loss.
            lost = playerResult != null && playerResult.lives_after < playerResult.lives_before;
        }

        /// <summary>
        /// Loss (red) takes precedence over win (green), which takes precedence over the gold turn
        /// outline. Result outlines are offset 5 units, the turn outline 4, and the turn outline is
        /// enabled only on the current turn.
        /// </summary>
        private static void ApplyPlayerOutline(Outline outline, bool currentTurn, bool won, bool lost)
        {
            if (outline == null) return;
            if (lost)
            {
                outline.enabled = true;
                outline.effectColor = new Color32(239, 76, 92, 245);
                outline.effectDistance = new Vector2(5f, -5f);
            }
            else if (won)
            {
                outline.enabled = true;
                outline.effectColor = new Color32(55, 231, 158, 245);
                outline.effectDistance = new Vector2(5f, -5f);
            }
            else
            {
                outline.enabled = currentTurn;
                outline.effectColor = new Color32(255, 193, 67, 245);
                outline.effectDistance = new Vector2(4f, -4f);
            }
        }

        /// <summary>
        /// Lays out the local player and up to nine opponents, and rebuilds `_matchTargetsBySeat`,
        /// which maps each seat to the transform that represents it.
        /// </summary>
        private void RenderMatchPlayers(OnlineGameState game)
        {
            if (game.players == null) return;
            _matchTargetsBySeat.Clear();
            // Panels 1 to 9 are hidden first and re-shown per opponent; panel 0 is never used,
            // because opponent panels start at index 1.
            for (int i = 1; i < 10; i++)
            {
                if (_matchSeatPanels[i] != null) _matchSeatPanels[i].gameObject.SetActive(false);
            }
            OnlineGamePlayer me = FindMatchMe(game);
            // A null local player means spectating, handled in the else branch.
            if (me != null)
            {
                // The local seat targets the hand root rather than a seat panel.
                _matchTargetsBySeat[me.seat] = _matchHandRoot;
                _matchOwnName.text = me.name + (me.team_id > 0 ? "  <color=#5DB7FF>TEAM " + TeamLabel(me.team_id) + "</color>" : string.Empty);
                _matchOwnLives.text = FormatLives(me.lives);
                _matchOwnLives.color = me.lives == 1 ? UIFactory.Gold : Color.white;
                int visibleValue = CalculateBestHandValue(GetVisibleOwnHandTokens(game));
                _matchOwnScore.text = "BEST HAND: " + visibleValue;
                // Own turn requires not being eliminated, holding the current seat and being in an
                // active phase.
                bool ownTurn = !me.eliminated && me.seat == game.current_seat && IsActiveMatchPhase(game.phase);
                GetSeatOutcome(game, me.seat, out bool ownWon, out bool ownLost);
                ApplyPlayerOutline(_matchOwnTurnGlow, ownTurn, ownWon, ownLost);
                ApplyPlayerOutline(_matchHandResultGlow, false, ownWon, ownLost);
                // Timer bars are switched only when the captured timer seat matches this seat.
                if (ownTurn && _turnTimerSeat == me.seat) _activeTurnTimerBars = _matchOwnTurnTimerBars;
                _matchOwnStatus.text = me.eliminated ? "SPECTATING" : ownTurn ? "YOUR TURN" : me.seat == game.dealer_seat ? "DEALER" : "READY";
                // Gold on the last life or when holding the current seat, muted otherwise.
                _matchOwnStatus.color = me.lives == 1 ? UIFactory.Gold : me.seat == game.current_seat ? UIFactory.Gold : UIFactory.Muted;
            }
            else
            {
                if (_matchOwnTurnGlow != null) _matchOwnTurnGlow.enabled = false;
                if (_matchHandResultGlow != null) _matchHandResultGlow.enabled = false;
                _matchOwnName.text = _account.DisplayName + " - SPECTATOR";
                _matchOwnLives.text = string.Empty;
                _matchOwnScore.text = "WAITING FOR THE NEXT MATCH";
                _matchOwnStatus.text = "SPECTATING";
                _matchOwnStatus.color = UIFactory.Gold;
            }

            // Every player except the local one, ordered by seat and capped at nine panels; when
            // spectating, all players are included.
            OnlineGamePlayer[] opponents = game.players.Where(player => me == null || player.member_id != me.member_id).OrderBy(player => player.seat).Take(9).ToArray();
            for (int i = 0; i < opponents.Length; i++)
            {
                int panelIndex = i + 1;
                OnlineGamePlayer player = opponents[i];
                Image panel = _matchSeatPanels[panelIndex];
                panel.gameObject.SetActive(true);
                // Position depends on the index among opponents and their count, not on the seat
                // number.
                panel.rectTransform.anchoredPosition = GetMatchSeatPosition(i, opponents.Length);
                _matchTargetsBySeat[player.seat] = panel.rectTransform;
                bool turn = player.seat == game.current_seat && !player.eliminated && IsActiveMatchPhase(game.phase);
                Outline turnGlow = _matchSeatTurnGlows[panelIndex];
                GetSeatOutcome(game, player.seat, out bool playerWon, out bool playerLost);
                ApplyPlayerOutline(turnGlow, turn, playerWon, playerLost);
                if (turn && _turnTimerSeat == player.seat) _activeTurnTimerBars = _matchSeatTurnTimerBars[panelIndex];
                panel.color = turn ? new Color32(104, 77, 24, 255) : player.eliminated ? new Color32(35, 38, 44, 225) : new Color32(18, 27, 37, 247);
                // Teammates are marked only in teams mode when the local player has a team id
                // above zero.
                bool teammate = me != null && me.team_id > 0 && player.team_id == me.team_id && string.Equals(_room?.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase);
                // The armed team-play target gets a wider green glow instead of the blue teammate
                // glow.
                bool target = _teamPlayArmed && player.member_id == _teamPlayTargetMemberId;
                Outline teammateGlow = _matchSeatTeammateGlows[panelIndex];
                if (teammateGlow != null)
                {
                    teammateGlow.enabled = teammate;
                    teammateGlow.effectColor = target ? new Color32(55, 231, 158, 250) : new Color32(70, 190, 255, 235);
                    teammateGlow.effectDistance = target ? new Vector2(9f, -9f) : new Vector2(7f, -7f);
                }
                _matchSeatNames[panelIndex].text = (teammate ? "★ " : string.Empty) + player.name + (player.team_id > 0 ? "  <color=#5DB7FF>TEAM " + TeamLabel(player.team_id) + "</color>" : string.Empty) + (player.is_bot ? "  <color=#8EA4B9>BOT</color>" : string.Empty);
                _matchSeatLives[panelIndex].text = FormatLives(player.lives);
                _matchSeatLives[panelIndex].color = player.lives == 1 ? UIFactory.Gold : Color.white;
                string status = player.eliminated ? "SPECTATING" : turn ? "TAKING TURN" : player.seat == game.dealer_seat ? "DEALER" : "READY";
                _matchSeatStatus[panelIndex].text = teammate ? "★ YOUR TEAMMATE  •  " + status : status;
                _matchSeatStatus[panelIndex].color = turn ? UIFactory.Gold : player.lives == 1 ? UIFactory.Gold : UIFactory.Muted;
                // Result hands are looked up only in the `round_over` and `match_over` phases.
                OnlineResultPlayer result = (game.phase == "round_over" || game.phase == "match_over") ? game.result?.players?.FirstOrDefault(item => item.seat == player.seat) : null;
                // Teammate hands are shown only during an active phase.
                OnlineVisibleHand visible = IsActiveMatchPhase(game.phase) ? game.teammate_hands?.FirstOrDefault(item => item != null && item.member_id == player.member_id) : null;
                for (int c = 0; c < 4; c++)
                {
                    CardView card = _matchSeatCards[panelIndex, c];
                    Card resultCard = default(Card);
                    Card visibleCard = default(Card);
                    // A result card takes precedence; the visible teammate hand is tried only when
                    // there is no result card.
                    bool hasResult = result?.hand != null && c < result.hand.Length && OnlineCardCodec.TryParse(result.hand[c], out resultCard);
                    bool hasVisible = !hasResult && visible?.hand != null && c < visible.hand.Length && OnlineCardCodec.TryParse(visible.hand[c], out visibleCard);
                    int playerHandCount = player.hand_count;
                    // During this round's deal animation, the count is capped at the cards shown
                    // so far, so cards appear as they are dealt; seats missing from the dictionary
                    // show none.
                    if (_dealVisualMaskActive && _dealVisualRound == game.round_number && IsActiveMatchPhase(game.phase))
                    {
                        _dealShownCardsBySeat.TryGetValue(player.seat, out int shownCards);
                        playerHandCount = Mathf.Min(playerHandCount, shownCards);
                    }
                    // A slot exists when it holds a result card, or when the player is still in
                    // and the slot index is below their hand count.
                    bool exists = hasResult || (!player.eliminated && c < playerHandCount);
                    card.gameObject.SetActive(exists);
                    card.SetInspectable(exists, _teamPlayArmed && teammate ? 3.25f : 2.7f);
                    RectTransform cardRect = card.RectTransform;
                    // The default layout spaces four slots 62 apart from -93, giving -93, -31, 31
                    // and 93.
                    cardRect.anchoredPosition = new Vector2(-93f + c * 62f, 8f);
                    if (hasResult)
                    {
                        card.ShowCard(resultCard);
                        int resultCardCount = Mathf.Max(1, result.hand != null ? result.hand.Length : 3);
                        float resultCardSpacing = 72f;
                        // Result cards are centred: three cards at spacing 72 give x = -72, 0 and
                        // 72.
                        float resultCardX = -((resultCardCount - 1) * resultCardSpacing) * 0.5f + c * resultCardSpacing;
                        cardRect.anchoredPosition = new Vector2(resultCardX, 5f);
                        card.SetBaseScale(1.34f);
                    }
                    else if (hasVisible && exists)
                    {
                        card.ShowCard(visibleCard);
                        card.SetBaseScale(_teamPlayArmed && teammate ? 1.28f : 1.12f);
                    }
                    else if (exists)
                    {
                        card.SetMiniBackVisual(player.card_back_key);
                        card.SetBaseScale(1f);
                    }
                    // The loop variable is shared across iterations, so the lambdas capture this
                    // copy instead and keep this slot's index.
                    int capturedCardIndex = c;
                    bool selectable = CanSelectTeamTargetCard(game, player, c, exists);
                    // A click and a 45-unit downward drag both select the same target card.
                    card.SetClickAction(selectable, selectable ? new System.Action(() => SelectTeamTargetCard(player.member_id, capturedCardIndex)) : null);
                    if (selectable) card.ConfigureDrag(() => SelectTeamTargetCard(player.member_id, capturedCardIndex), Vector2.down, 45f);
                    else card.ClearDrag();
                    // Highlights the card only when it is the armed target member's selected card
                    // index.
                    bool selectedTarget = _teamPlayArmed && player.member_id == _teamPlayTargetMemberId && c == _teamPlaySelectedTargetCardIndex;
                    ApplyTeamCardSelection(card, selectedTarget);
                }
            }
        }
    }
}
