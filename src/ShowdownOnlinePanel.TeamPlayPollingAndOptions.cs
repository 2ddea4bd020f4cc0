/*
 * Runs the team-play card exchange during a teams match, the room leave and polling flow, and the
 * create-room option steppers. Each game refresh, RefreshTeamPlayState checks the armed exchange
 * against the latest state and clears every selection field if any condition fails. Picking a
 * teammate card and then one of your own cards sends a swap request through RoomRequestRoutine and
 * redraws the table. Polling waits half a second of real time between state requests while the
 * component is active and a room is held. Every create-room stepper changes a _create field and
 * ends in RefreshCreateValues, which clamps the bot count and rewrites the labels.
 */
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
        private int _profileRefreshVersion = -1;
        private int _lastServerPingMs = -1;
        private bool _browserSortAscending = true;
        private OnlineRoomSummary[] _lastBrowserRooms = Array.Empty<OnlineRoomSummary>();
        private readonly Dictionary<BrowserSortField, Image> _browserSortIndicators = new Dictionary<BrowserSortField, Image>();
        /// <summary>
        /// Create-room settings. The string values are lowercase tokens that the steppers below
        /// compare against, and RefreshCreateValues upper-cases them for display.
        /// </summary>
        private string _createVisibility = "public";
        private int _createMaxPlayers = 8;
        private int _createLives = 5;
        private string _createDifficulty = "normal";
        private string _createGameMode = "casual";
        private int _createTeamSize = 2;
        private string _createTeamAssignment = "random";
        private bool _createAllowSpectators = true;
        private bool _createShowTeammateCards = true;
        /// <summary>
        /// Ten slots cover the largest player limit that NextTeamPlayerLimit offers, which is 10.
        /// </summary>
        private readonly Image[] _lobbySeatPanels = new Image[10];
        private readonly Button[] _lobbySeatButtons = new Button[10];
        private readonly Text[] _lobbySeatNames = new Text[10];
        private readonly Text[] _lobbySeatStatus = new Text[10];
        private string _tableGameMode = "casual";
        private int _tableTeamSize = 2;
        private string _tableTeamAssignment = "random";
        private bool _tableAllowSpectators = true;
        private string _tableVisibility = "public";
        private int _tableMaxPlayers = 8;
        private int _tableLives = 5;
        private string _tableDifficulty = "normal";
        private readonly Image[] _matchSeatPanels = new Image[10];
        private readonly Text[] _matchSeatNames = new Text[10];
        private readonly Text[] _matchSeatLives = new Text[10];
        private readonly Text[] _matchSeatStatus = new Text[10];
        /// <summary>
        /// Four card views per seat, matching the four-card hand that team play requires of the
        /// local player.
        /// </summary>
        private readonly CardView[,] _matchSeatCards = new CardView[10, 4];
        private readonly Outline[] _matchSeatTurnGlows = new Outline[10];
        private readonly Outline[] _matchSeatTeammateGlows = new Outline[10];
        /// <summary>
        /// Jagged array: each seat's inner array stays null until it is assigned.
        /// </summary>
        private readonly Image[][] _matchSeatTurnTimerBars = new Image[10][];
        private int _turnTimerSeat = -1;
        private readonly List<RectTransform> _outcomePulseTargets = new List<RectTransform>();
        /// <summary>
        /// Team-play selection state. Empty strings and -1 mean nothing is chosen, and
        /// RefreshTeamPlayState resets all six fields together when the exchange stops being
        /// usable.
        /// </summary>
        private string _teamPlayTargetMemberId = string.Empty;
        private string _teamPlayMode = string.Empty;
        private string _teamPlaySelectedOwnCard = string.Empty;
        private int _teamPlaySelectedTargetCardIndex = -1;
        /// <summary>
        /// Compared with the game's round_number and current_seat on each refresh, so a new round
        /// or a change of turn cancels an armed exchange.
        /// </summary>
        private int _teamPlayRound = -1;
        private int _teamPlayTurnSeat = -1;
        private readonly Dictionary<int, RectTransform> _matchTargetsBySeat = new Dictionary<int, RectTransform>();
        /// <summary>
        /// Round numbers, -1 before any. KnockPressed stores the round it played the knock sound
        /// in.
        /// </summary>
        private int _lastKnockSoundRound = -1;
        private int _lastDealAnimationRound = -1;
        private int _lastRoundResultSoundRound = -1;
        private int _lastMatchResultSoundRound = -1;
        private int _dealVisualRound = -1;
        private readonly Dictionary<int, int> _dealShownCardsBySeat = new Dictionary<int, int>();
        private string _previousGameMessage = string.Empty;
        /// <summary>
        /// Per-piece animation state for a confetti effect: its transform and image, velocity,
        /// spin, wobble, and age measured against lifetime.
        /// </summary>
        private sealed class ConfettiPiece
        {
            public RectTransform Rect;
            public Image Image;
            public Vector2 Velocity;
            public float Spin;
            public float WobbleSpeed;
            public float WobbleAmount;
            public float Age;
            public float Lifetime;
        }
        /// <summary>
        /// Seven fixed anchored offsets. Negative x places a seat on the left, positive x on the
        /// right.
        /// </summary>
        private static readonly Vector2[] MatchSeatPositions =
        {
            new Vector2(-710f, -175f), new Vector2(-710f, 175f), new Vector2(-360f, 292f), new Vector2(360f, 292f), new Vector2(710f, 175f), new Vector2(710f, -175f), new Vector2(565f, -305f)
        };

        private enum BrowserSortField
        {
            RoomName,
            Players,
            GameMode,
            Privacy,
            Ping,
        }

        /// <summary>
        /// Shape of a coroutine-based API call that reports a room state through a callback.
        /// </summary>
        private delegate IEnumerator RoomApiCall(Action<OnlineApiResult<OnlineRoomState>> callback);
        /// <summary>
        /// Set to null before RenderOwnHand throughout this file so the next render cannot match
        /// the previous signature and the hand is redrawn, highlights included.
        /// </summary>
        private string _lastOwnHandRenderSignature = string.Empty;

        /// <summary>
        /// Called with each new game state. It either drops the armed exchange entirely or keeps it
        /// and makes sure a valid teammate is targeted before redrawing the panel.
        /// </summary>
        private void RefreshTeamPlayState(OnlineGameState game)
        {
            // When team play is not armed, the only job is hiding a panel that may still be
            // showing.
            if (!_teamPlayArmed)
            {
                if (_teamPlayPanel != null && _teamPlayPanel.activeSelf) _teamPlayPanel.SetActive(false);
                return;
            }

            OnlineGamePlayer me = FindMatchMe(game);
            // Every condition must hold: teams mode, an active phase, my turn in the discard
            // stage, a full four-card hand, the same round and seat the exchange was armed for, my
            // trade not yet used, and at least one eligible teammate.
            bool stillUsable = game != null &&
                               string.Equals(_room?.game_mode, "teams", StringComparison.OrdinalIgnoreCase) &&
                               IsActiveMatchPhase(game.phase) &&
                               IsMyTurn(game) &&
                               game.stage == "discard" &&
                               (game.own_hand?.Length ?? 0) == 4 &&
                               game.round_number == _teamPlayRound &&
                               game.current_seat == _teamPlayTurnSeat &&
                               me != null &&
                               !me.team_trade_used &&
                               ActiveTeamPlayTargets(game).Length > 0;

            if (!stillUsable)
            {
                _teamPlayArmed = false;
                _teamPlayTargetMemberId = string.Empty;
                _teamPlayMode = string.Empty;
                _teamPlaySelectedOwnCard = string.Empty;
                _teamPlaySelectedTargetCardIndex = -1;
                _teamPlayRound = -1;
                _teamPlayTurnSeat = -1;
                if (_teamPlayPanel != null) _teamPlayPanel.SetActive(false);
                // Clear stale card highlights whenever team play is cancelled
                _lastOwnHandRenderSignature = null;
                return;
            }

            var targets = ActiveTeamPlayTargets(game);
            // Keeps the current target if it is still eligible, otherwise falls back to the first
            // one. targets is never empty here because stillUsable required a length above zero.
            // The chosen card index belonged to the old target, so it is reset.
            if (!targets.Any(player => player.member_id == _teamPlayTargetMemberId))
            {
                _teamPlayTargetMemberId = targets[0].member_id;
                _teamPlaySelectedTargetCardIndex = -1;
            }

            RefreshTeamPlayPanel(game);
        }

        /// <summary>
        /// Redraws only the panel's labels and buttons from the current selection. Callers handle
        /// card rendering.
        /// </summary>
        private void RefreshTeamPlayPanel(OnlineGameState game)
        {
            if (_teamPlayPanel == null || !_teamPlayArmed || game == null) return;

            var targets = ActiveTeamPlayTargets(game);
            OnlineGamePlayer target = targets.FirstOrDefault(player => player.member_id == _teamPlayTargetMemberId);

            if (_teamPlayTargetText != null)
                _teamPlayTargetText.text = target == null ? "CHOOSE TEAMMATE" : "★ " + target.name;

            // Prev/next cycling only makes sense with two or more eligible teammates.
            bool canCycleTargets = targets.Length > 1;
            if (_teamPlayPrevTargetButton != null) _teamPlayPrevTargetButton.interactable = canCycleTargets;
            if (_teamPlayNextTargetButton != null) _teamPlayNextTargetButton.interactable = canCycleTargets;

            // Manual buttons are no longer used; completing the exchange is automatic.
            if (_teamPlayGiveButton != null) _teamPlayGiveButton.gameObject.SetActive(false);
            if (_teamPlaySwapButton != null) _teamPlaySwapButton.gameObject.SetActive(false);

            if (_teamPlayInstructionText == null) return;

            // The instruction switches from step 1 to step 2 once a teammate card index has been
            // chosen.
            if (_teamPlaySelectedTargetCardIndex < 0)
                _teamPlayInstructionText.text = "STEP 1: Click or drag the card you WANT from ★ " + (target?.name ?? "your teammate") + ".";
            else
                _teamPlayInstructionText.text = "STEP 2: Click or drag one of YOUR cards to GIVE them. The cards swap, then discard one of your 4 cards normally.";
        }

        private bool CanSelectTeamTargetCard(OnlineGameState game, OnlineGamePlayer player, int cardIndex, bool visible)
        {
            if (!_teamPlayArmed || game == null || game.stage != "discard" || !visible || player == null) return false;
            if (cardIndex < 0 || cardIndex >= player.hand_count) return false;

            OnlineGamePlayer me = FindMatchMe(game);
            return IsMyTurn(game) &&
                   me != null &&
                   me.team_id > 0 &&
                   player.member_id != me.member_id &&
                   player.team_id == me.team_id &&
                   !player.eliminated &&
                   !player.left &&
                   !me.team_trade_used &&
                   (game.own_hand?.Length ?? 0) == 4;
        }

        /// <summary>
        /// Step 1 of the exchange. It looks the player up by member id in the current room game and
        /// passes visible as true, so only the remaining rules in CanSelectTeamTargetCard apply.
        /// </summary>
        private void SelectTeamTargetCard(string targetMemberId, int targetCardIndex)
        {
            OnlineGameState game = _room?.game;
            OnlineGamePlayer player = game?.players?.FirstOrDefault(p => p != null && p.member_id == targetMemberId);
            if (!CanSelectTeamTargetCard(game, player, targetCardIndex, true)) return;

            _teamPlayTargetMemberId = targetMemberId;
            _teamPlaySelectedTargetCardIndex = targetCardIndex;
            // Choosing a new teammate card discards any own-card choice, so step 2 always follows
            // the latest step 1.
            _teamPlaySelectedOwnCard = string.Empty;

            string name = player?.name ?? "TEAMMATE";
            SetGlobalStatus("TEAM PLAY: " + name.ToUpperInvariant() + " CARD SELECTED — CLICK A CARD FROM YOUR HAND TO GIVE");
            RefreshTeamPlayPanel(game);
            RenderMatchPlayers(game);
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
        }

        /// <summary>
        /// Step 2 is only open after step 1 has stored both a target member and a card index.
        /// </summary>
        private bool CanSelectTeamOwnCard(OnlineGameState game)
        {
            if (!_teamPlayArmed || game == null || game.stage != "discard") return false;
            if (string.IsNullOrWhiteSpace(_teamPlayTargetMemberId) || _teamPlaySelectedTargetCardIndex < 0) return false;

            OnlineGamePlayer me = FindMatchMe(game);
            return IsMyTurn(game) &&
                   me != null &&
                   !me.team_trade_used &&
                   (game.own_hand?.Length ?? 0) == 4;
        }

        /// <summary>
        /// Stores the card to give, redraws the hand and panel so the selection shows, then starts
        /// the swap immediately. No confirm button is involved.
        /// </summary>
        private void SelectTeamOwnCard(string card)
        {
            OnlineGameState game = _room?.game;
            if (!CanSelectTeamOwnCard(game) || string.IsNullOrWhiteSpace(card)) return;
            _teamPlaySelectedOwnCard = card;
            _lastOwnHandRenderSignature = null;
            RenderOwnHand(game);
            RefreshTeamPlayPanel(game);
            CompleteTeamExchange(_teamPlayTargetMemberId, _teamPlaySelectedTargetCardIndex);
        }

        /// <summary>
        /// _busy blocks a second request while one is in flight. A missing own card, target or
        /// index also stops the request.
        /// </summary>
        private void CompleteTeamExchange(string targetMemberId, int targetCardIndex)
        {
            if (_busy || !_teamPlayArmed || string.IsNullOrWhiteSpace(_teamPlaySelectedOwnCard) || string.IsNullOrWhiteSpace(targetMemberId) || targetCardIndex < 0) return;
            StartCoroutine(CompleteTeamExchangeRoutine(targetMemberId, targetCardIndex));
        }

        /// <summary>
        /// Sends the swap and then redraws everything from the resulting room state.
        /// </summary>
        private IEnumerator CompleteTeamExchangeRoutine(string targetMemberId, int targetCardIndex)
        {
            // The selected card is copied before the yield, so a later change to the field cannot
            // alter this request.
            string selectedCard = _teamPlaySelectedOwnCard;
            yield return RoomRequestRoutine((callback) => _api.TeamExchange(_account.AccessToken, _room.code, "swap", selectedCard, targetMemberId, targetCardIndex, callback), "TEAM CARDS SWAPPED — DISCARD ONE CARD");

            // If the returned state marks my trade as used, RefreshTeamPlayState disarms team play
            // here, before players, hand and actions are redrawn.
            if (_room?.game != null)
            {
                RefreshTeamPlayState(_room.game);
                RenderMatchPlayers(_room.game);
                _lastOwnHandRenderSignature = null;
                RenderOwnHand(_room.game);
                RenderMatchActions(_room.game);
            }
        }

        /// <summary>
        /// Adds the highlight component the first time a card view is highlighted and reuses it
        /// afterwards.
        /// </summary>
        private static void ApplyTeamCardSelection(CardView view, bool selected)
        {
            if (view == null) return;
            var highlight = view.GetComponent<ShowdownTeamCardHighlight>();
            if (highlight == null) highlight = view.gameObject.AddComponent<ShowdownTeamCardHighlight>();
            highlight.SetHighlighted(selected);
        }

        private void KnockPressed()
        {
            if (_busy || _room?.game == null) return;
            // The round is recorded before the request is sent, alongside playing the sound
            // locally.
            _lastKnockSoundRound = _room.game.round_number;
            ShowdownAudioManager.EnsureExists().PlayKnock();
            SendAction("knock", null);
        }

        private void SendAction(string action, string card = null)
        {
            if (_busy || _room == null) return;
            // The status text depends on the action: "next_round" and "new_match" get their own
            // messages, and every other action shows a generic one.
            StartCoroutine(RoomRequestRoutine((callback) => _api.Action(_account.AccessToken, _room.code, action, card, callback), action == "next_round" ? "NEXT ROUND STARTED" : action == "new_match" ? "FRESH GAME READY" : "ACTION SENT"));
        }

        /// <summary>
        /// Ranked tables leave and reopen the ranked search. Other rooms leave back to the browser.
        /// </summary>
        private void SearchAgainPressed()
        {
            if (_room != null && _room.is_ranked)
            {
                if (!_busy) StartCoroutine(LeaveRankedAndSearchAgainRoutine());
                return;
            }

            LeaveRoom();
        }

        /// <summary>
        /// Like the other leave routines, this clears _room and stops polling whether or not the
        /// leave succeeded. Only the status message reflects the result.
        /// </summary>
        private IEnumerator LeaveRankedAndSearchAgainRoutine()
        {
            SetBusy(true, "LEAVING RANKED TABLE...");
            OnlineApiResult<bool> result = default;
            // _room.code is read when the call starts. _room is only cleared after the request
            // finishes.
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            _room = null;
            StopPolling();
            SetBusy(false, result.Success ? "SEARCHING AGAIN" : result.ErrorMessage);
            _openRanked?.Invoke();
        }

        private void GoToMainMenuPressed()
        {
            if (_busy || _room == null) return;
            StartCoroutine(LeaveRoomToMainRoutine());
        }

        private IEnumerator LeaveRoomToMainRoutine()
        {
            SetBusy(true, "LEAVING TABLE...");
            OnlineApiResult<bool> result = default;
            // Same leave sequence as the ranked variant, but it ends by returning to the main
            // menu.
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            _room = null;
            StopPolling();
            SetBusy(false, result.Success ? "LEFT TABLE" : result.ErrorMessage);
            _backToMain?.Invoke();
        }

        private void LeaveRoom()
        {
            if (_busy || _room == null) return;
            StartCoroutine(LeaveRoomRoutine());
        }

        private IEnumerator LeaveRoomRoutine()
        {
            SetBusy(true, "LEAVING ROOM...");
            OnlineApiResult<bool> result = default;
            yield return _api.Leave(_account.AccessToken, _room.code, value => result = value);
            _room = null;
            StopPolling();
            // The browser screen is shown before busy is cleared, then the room list is requested
            // again.
            ShowBrowserScreen();
            SetBusy(false, result.Success ? "LEFT ROOM" : result.ErrorMessage);
            RefreshBrowser();
        }

        /// <summary>
        /// Stops any existing loop first so two polls never run at once. Polling only starts with a
        /// room and an active component.
        /// </summary>
        private void StartPolling()
        {
            StopPolling();
            if (_room != null && isActiveAndEnabled) _pollRoutine = StartCoroutine(PollRoutine());
        }

        private void StopPolling()
        {
            if (_pollRoutine != null)
            {
                StopCoroutine(_pollRoutine);
                _pollRoutine = null;
            }
        }

        private IEnumerator PollRoutine()
        {
            WaitForSecondsRealtime delay = new WaitForSecondsRealtime(0.5f);
            // The loop ends by itself once the component is disabled or _room becomes null, for
            // example after a leave routine clears it.
            while (isActiveAndEnabled && _room != null)
            {
                yield return delay;
                // Skipped while another request is busy, so a poll cannot overwrite state
                // mid-request. Also skipped while signed out.
                if (_busy || !_account.IsSignedIn) continue;
                OnlineApiResult<OnlineRoomState> result = default;
                yield return _api.GetState(_account.AccessToken, _room.code, value => result = value);
                // A 401 for a non-guest triggers one session renewal and one retry. If the retry
                // also fails, the failure is reported below as usual.
                if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
                {
                    bool renewed = false;
                    yield return _account.RenewSessionRoutine(value => renewed = value);
                    if (renewed) yield return _api.GetState(_account.AccessToken, _room.code, value => result = value);
                }
                if (result.Success)
                {
                    // The whole room state is replaced, then ShowRoomState redraws from it.
                    _room = result.Value;
                    ShowRoomState();
                }
                else
                {
                    // These two error codes mean the room is gone for this player, so polling ends
                    // and the browser is shown. Other errors are only reported and polling
                    // continues.
                    if (result.ErrorCode == "not_room_member" ||
                        result.ErrorCode == "room_not_found")
                    {
                        _room = null;
                        ShowBrowserScreen();
                        SetGlobalStatus(result.ErrorMessage);
                        yield break;
                    }
                    SetGlobalStatus(result.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Back closes the innermost context first: table settings, then the room, then the create
        /// screen, and otherwise returns to the main menu.
        /// </summary>
        private void BackPressed()
        {
            if (_tableSettingsRoot != null && _tableSettingsRoot.activeSelf)
            {
                CloseTableSettings();
                return;
            }
            if (_room != null)
            {
                LeaveRoom();
                return;
            }
            if (_createRoot.activeSelf)
            {
                ShowBrowserScreen();
                return;
            }
            StopPolling();
            _backToMain?.Invoke();
        }

        /// <summary>
        /// An empty or whitespace message leaves the current status text unchanged.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            if (!string.IsNullOrWhiteSpace(message)) SetGlobalStatus(message.ToUpperInvariant());
        }

        private void SetGlobalStatus(string message)
        {
            if (_globalStatus == null) return;
            string next = message ?? string.Empty;
            // The assignment is skipped when the text is already the same.
            if (!string.Equals(_globalStatus.text, next, StringComparison.Ordinal)) _globalStatus.text = next;
        }

        /// <summary>
        /// Visibility has two values, so cycle, increase and decrease all toggle public and
        /// private.
        /// </summary>
        private void CycleVisibility()
        {
            IncreaseVisibility();
        }

        private void DecreaseVisibility()
        {
            _createVisibility = _createVisibility == "public" ? "private" : "public";
            RefreshCreateValues();
        }

        private void IncreaseVisibility()
        {
            DecreaseVisibility();
        }

        /// <summary>
        /// Switching to teams forces two per team and a four-player limit. Switching back clamps
        /// the limit to the casual range of 2 to 8, so a teams limit of 10 becomes 8.
        /// </summary>
        private void DecreaseGameMode()
        {
            _createGameMode = _createGameMode == "teams" ? "casual" : "teams";
            if (_createGameMode == "teams")
            {
                _createTeamSize = 2;
                _createMaxPlayers = 4;
            }
            else
            {
                _createMaxPlayers = Mathf.Clamp(_createMaxPlayers, 2, 8);
            }
            RefreshCreateValues();
        }

        private void IncreaseGameMode()
        {
            DecreaseGameMode();
        }

        /// <summary>
        /// Ignored outside teams mode. Toggling between 2 and 3 per team resets the limit to 4 or
        /// 6.
        /// </summary>
        private void DecreaseTeamSize()
        {
            if (_createGameMode != "teams") return;
            _createTeamSize = _createTeamSize == 2 ? 3 : 2;
            _createMaxPlayers = _createTeamSize == 3 ? 6 : 4;
            RefreshCreateValues();
        }

        private void IncreaseTeamSize()
        {
            DecreaseTeamSize();
        }

        private void DecreaseTeamAssignment()
        {
            if (_createGameMode != "teams") return;
            // Only two assignment values exist, random and pick, so both directions toggle.
            _createTeamAssignment = _createTeamAssignment == "random" ? "pick" : "random";
            RefreshCreateValues();
        }

        private void IncreaseTeamAssignment()
        {
            DecreaseTeamAssignment();
        }

        private void ToggleCreateSpectators()
        {
            _createAllowSpectators = !_createAllowSpectators;
            RefreshCreateValues();
        }

        /// <summary>
        /// Only meaningful in teams mode, like the other team options.
        /// </summary>
        private void ToggleCreateTeammateCards()
        {
            if (_createGameMode != "teams") return;
            _createShowTeammateCards = !_createShowTeammateCards;
            RefreshCreateValues();
        }

        /// <summary>
        /// Steps through the allowed team limits and clamps at both ends. With teamSize 2 and
        /// current 6, direction +1 moves index 1 to 2 and returns 8. An unlisted current such as 5
        /// counts as index 0, so +1 gives 6. With teamSize 3 the options are only 6 and 9.
        /// </summary>
        private int NextTeamPlayerLimit(int current, int direction, int teamSize)
        {
            int[] options = teamSize == 3 ? new[] { 6, 9 } : new[] { 4, 6, 8, 10 };
            int index = Array.IndexOf(options, current);
            if (index < 0) index = 0;
            index = Mathf.Clamp(index + direction, 0, options.Length - 1);
            return options[index];
        }

        private void CycleMaxPlayers()
        {
            IncreaseMaxPlayers();
        }

        private void DecreaseMaxPlayers()
        {
            // Casual limits bottom out at 2, and bots are trimmed so at least one seat is left for
            // a player.
            if (_createGameMode == "teams") _createMaxPlayers = NextTeamPlayerLimit(_createMaxPlayers, -1, _createTeamSize);
            else _createMaxPlayers = Mathf.Max(2, _createMaxPlayers - 1);
            _createBotCount = Mathf.Clamp(_createBotCount, 0, _createMaxPlayers - 1);
            RefreshCreateValues();
        }

        private void IncreaseMaxPlayers()
        {
            // Casual limits top out at 8.
            if (_createGameMode == "teams") _createMaxPlayers = NextTeamPlayerLimit(_createMaxPlayers, 1, _createTeamSize);
            else _createMaxPlayers = Mathf.Min(8, _createMaxPlayers + 1);
            RefreshCreateValues();
        }

        private void CycleLives()
        {
            IncreaseLives();
        }

        private void DecreaseLives()
        {
            // Lives stay within 2 to 5.
            _createLives = Mathf.Max(2, _createLives - 1);
            RefreshCreateValues();
        }

        private void IncreaseLives()
        {
            _createLives = Mathf.Min(5, _createLives + 1);
            RefreshCreateValues();
        }

        private void CycleDifficulty()
        {
            IncreaseDifficulty();
        }

        private void DecreaseDifficulty()
        {
            // Wraps around: decrease goes hard to normal to easy to hard, and increase goes the
            // opposite way.
            _createDifficulty = _createDifficulty == "hard" ? "normal" : _createDifficulty == "normal" ? "easy" : "hard";
            RefreshCreateValues();
        }

        private void IncreaseDifficulty()
        {
            _createDifficulty = _createDifficulty == "easy" ? "normal" : _createDifficulty == "normal" ? "hard" : "easy";
            RefreshCreateValues();
        }

        private void CycleBots()
        {
            IncreaseBots();
        }

        private void DecreaseBots()
        {
            _createBotCount = Mathf.Max(0, _createBotCount - 1);
            RefreshCreateValues();
        }

        private void IncreaseBots()
        {
            // Bots are capped at one fewer than the player limit.
            _createBotCount = Mathf.Min(_createMaxPlayers - 1, _createBotCount + 1);
            RefreshCreateValues();
        }

        /// <summary>
        /// Called after every option change. The bot clamp uses Max(0, …) so a limit below one
        /// cannot produce a negative upper bound.
        /// </summary>
        private void RefreshCreateValues()
        {
            _createBotCount = Mathf.Clamp(_createBotCount, 0, Mathf.Max(0, _createMaxPlayers - 1));

            if (_createVisibilityText != null) _createVisibilityText.text = _createVisibility.ToUpperInvariant();
            // The mode label reads CUSTOM whenever lives differ from the default of 5.
            if (_createGameModeText != null) { string modeLabel = _createGameMode == "teams" ? "TEAMS" : "STANDARD"; _createGameModeText.text = _createLives == 5 ? modeLabel : "CUSTOM"; }
            if (_createTeamSizeText != null) _createTeamSizeText.text = _createGameMode == "teams" ? _createTeamSize + " PER TEAM" : "DEFAULT";
            if (_createTeamAssignmentText != null) _createTeamAssignmentText.text = _createGameMode == "teams" ? _createTeamAssignment.ToUpperInvariant() : "DEFAULT";
            if (_createTeammateCardsText != null) _createTeammateCardsText.text = _createGameMode == "teams" ? (_createShowTeammateCards ? "ON" : "OFF") : "DEFAULT";
            if (_createSpectatorsText != null) _createSpectatorsText.text = _createAllowSpectators ? "ALLOWED" : "OFF";
            if (_createMaxPlayersText != null) _createMaxPlayersText.text = _createMaxPlayers.ToString();
            // Shows one heart fewer than the lives value, plus H. For example, 5 lives display as
            // "4♥ + H".
            if (_createLivesText != null) _createLivesText.text = (_createLives - 1) + "♥ + H";
            if (_createDifficultyText != null) _createDifficultyText.text = _createDifficulty.ToUpperInvariant();
            if (_createBotCountText != null) _createBotCountText.text = _createBotCount == 0 ? "NO BOTS" : _createBotCount == 1 ? "1 BOT" : _createBotCount + " BOTS";
        }

        /// <summary>
        /// Iterates from the last child down. Destroy is deferred until the end of the frame, so
        /// childCount still includes these children immediately after this call.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--) Destroy(parent.GetChild(i).gameObject);
        }
    }
}
