/*
 * Runs the online room actions: creating, joining, readying, seating, teams, bots, match start and
 * host table settings. It also formats room summaries into display text. Each action checks
 * `_busy`, then starts a coroutine that calls the room API. On a 401 for a non-guest account, the
 * coroutine renews the session once and retries. A successful reply replaces `_room` with the
 * server's state, then calls `ShowRoomState`; create, join and ranked vote also start polling.
 * Table settings are edited in local `_table*` fields: `OpenTableSettings` fills them, the cycle
 * and adjust methods change them and redraw, and `ApplyTableSettings` sends them in one request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Joins visibility and lock state into one key. A null room or blank visibility counts as
        /// "public", so a private room with a password gives "private-locked" and a null room gives
        /// "public-open".
        /// </summary>
        private static string GetRoomPrivacyKey(OnlineRoomSummary room)
        {
            return (room == null || string.IsNullOrWhiteSpace(room.visibility) ? "public" : room.visibility) +
                   (room != null && room.password_required ? "-locked" : "-open");
        }

        /// <summary>
        /// Builds the rich-text mode label. The title is TEAMS in teams mode whatever the lives;
        /// otherwise it is STANDARD only at exactly 5 lives. Lives show as lives minus one hearts
        /// plus H. Example: teams mode, team_size 0, lives 3, blank difficulty gives "TEAMS  •  2v2
        /// •  2♥ + H" and a small "NORMAL" line.
        /// </summary>
        private static string GetRoomGameMode(OnlineRoomSummary room)
        {
            if (room == null) return "CASUAL";
            string mode = string.IsNullOrWhiteSpace(room.game_mode) ? "casual" : room.game_mode;
            string difficulty = string.IsNullOrWhiteSpace(room.bot_difficulty) ? "normal" : room.bot_difficulty;
            // The floor of 2 keeps the hearts figure at 1 or more, even when the room reports 0
            // lives.
            int lives = Mathf.Max(2, room.starting_lives);
            // Only the exact lowercase status "playing" adds the in-progress line; this check is
            // case-sensitive, unlike the mode checks.
            string progress = room.status == "playing" ? "\n<size=13><color=#FFC143>ROUND 1 IN PROGRESS</color></size>" : string.Empty;
            string title = string.Equals(mode, "teams", StringComparison.OrdinalIgnoreCase)
                ? "TEAMS"
                : lives == 5 ? "STANDARD" : "CUSTOM";
            string teamSize = string.Equals(mode, "teams", StringComparison.OrdinalIgnoreCase)
                ? "  •  " + Mathf.Max(2, room.team_size) + "v" + Mathf.Max(2, room.team_size)
                : string.Empty;
            return title + teamSize + "  •  " + (lives - 1) + "♥ + H\n<size=13>" + difficulty.ToUpperInvariant() +
                   (room.allow_spectators ? "  •  SPECTATORS" : string.Empty) + "</size>" + progress;
        }

        /// <summary>
        /// Returns, as a string, the first non-null value among the named public instance fields or
        /// properties, matched case-insensitively. For each name a field is tried before a
        /// property. Indexed properties are skipped, since GetValue with no index arguments throws
        /// for them. Returns an empty string when room or names are null or every match is null.
        /// </summary>
        private static string GetOptionalRoomValue(OnlineRoomSummary room, params string[] memberNames)
        {
            object source = room;
            if (source == null || memberNames == null) return string.Empty;
            Type type = source.GetType();
            const BindingFlags bindings = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
            foreach (string memberName in memberNames)
            {
                FieldInfo field = type.GetField(memberName, bindings);
                if (field != null)
                {
                    object value = field.GetValue(source);
                    if (value != null) return value.ToString();
                }
                PropertyInfo property = type.GetProperty(memberName, bindings);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    object value = property.GetValue(source, null);
                    if (value != null) return value.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Picks the first non-blank player name, else the host name, else "Guest". The chosen text
        /// goes through SafeRoomText.
        /// </summary>
        private static string BuildShortPlayerPreview(OnlineRoomSummary room)
        {
            if (room != null && room.player_names != null)
            {
                string firstName = room.player_names.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
                if (!string.IsNullOrWhiteSpace(firstName))
                {
                    return SafeRoomText(firstName, "Guest");
                }
            }
            return SafeRoomText(room != null ? room.host_name : null, "Guest");
        }

        /// <summary>
        /// Blank values take the fallback before the replacement, so the fallback is escaped too.
        /// Swapping angle brackets for single guillemets stops user text from opening rich-text
        /// tags in the UI.
        /// </summary>
        private static string SafeRoomText(string value, string fallback)
        {
            return (string.IsNullOrWhiteSpace(value) ? fallback : value)
                .Replace("<", "‹")
                .Replace(">", "›");
        }

        /// <summary>
        /// Dereferences room directly, so callers must pass a non-null room. Example: player_count
        /// 3 with no usable names gives "Players: Host + 2 more".
        /// </summary>
        private static string BuildRoomPlayerPreview(OnlineRoomSummary room)
        {
            // If the array holds only blank names, nameList ends up empty and control falls
            // through to the host form.
            if (room.player_names != null && room.player_names.Length > 0)
            {
                IEnumerable<string> names = room.player_names
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Take(4);
                // At most four names are listed; any further names are dropped without a count.
                string nameList = string.Join(", ", names);
                if (!string.IsNullOrWhiteSpace(nameList))
                {
                    return "Players: " + nameList;
                }
            }

            string host = SafeRoomText(room.host_name, "Guest");
            // The floor of zero stops a player_count of 0 from giving -1; both 0 and 1 show only
            // the host.
            int otherPlayerCount = Mathf.Max(0, room.player_count - 1);
            if (otherPlayerCount <= 0)
            {
                return "Players: " + host;
            }
            return string.Format("Players: {0} + {1} more", host, otherPlayerCount);
        }

        /// <summary>
        /// Guards run in order: busy, signed in (which opens the account overlay when it fails),
        /// then room name. The name is trimmed, but the password is sent as typed.
        /// </summary>
        private void CreateRoom()
        {
            if (_busy) return;
            if (!_account.IsSignedIn)
            {
                SetGlobalStatus("SIGN IN OR PLAY AS GUEST BEFORE CREATING A ROOM");
                ShowdownAccountOverlay.Instance?.OpenAccount();
                return;
            }
            if (string.IsNullOrWhiteSpace(_createName.text))
            {
                SetGlobalStatus("ENTER A ROOM NAME");
                return;
            }

            OnlineCreateRoomRequest request = new OnlineCreateRoomRequest
            {
                name = _createName.text.Trim(),
                visibility = _createVisibility,
                password = _createPassword.text,
                max_players = _createMaxPlayers,
                starting_lives = _createLives,
                bot_difficulty = _createDifficulty,
                game_mode = _createGameMode,
                team_size = _createTeamSize,
                team_assignment = _createTeamAssignment,
                allow_spectators = _createAllowSpectators,
                show_teammate_cards = _createShowTeammateCards,
                card_back_key = ShowdownVisuals.SelectedCardBackKey
            };
            StartCoroutine(CreateRoomRoutine(request));
        }

        /// <summary>
        /// Creates the room, retrying once after session renewal. It then adds `_createBotCount`
        /// bots one at a time, each using the code from the latest room state. The room is shown
        /// and polling started only after all bot requests finish. `_busy` stays set throughout, so
        /// other actions are blocked.
        /// </summary>
        private IEnumerator CreateRoomRoutine(OnlineCreateRoomRequest request)
        {
            SetBusy(true, "CREATING ROOM...");
            OnlineApiResult<OnlineRoomState> result = default;
            yield return _api.CreateRoom(_account.AccessToken, request, value => result = value);

            // The retry happens only for non-guest accounts and only once. If renewal fails,
            // result keeps the 401 failure and its error message is shown.
            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                {
                    yield return _api.CreateRoom(_account.AccessToken, request, value => result = value);
                }
            }

            if (result.Success)
            {
                _room = result.Value;

                for (int index = 0; index < _createBotCount; index++)
                {
                    OnlineApiResult<OnlineRoomState> botResult = default;
                    // A failed bot add is skipped without a message, and `_room` keeps the
                    // previous state; the loop still makes every remaining attempt.
                    yield return _api.AddBot(_account.AccessToken, _room.code, value => botResult = value);
                    if (botResult.Success)
                    {
                        _room = botResult.Value;
                    }
                }

                SetBusy(false, "ROOM CREATED");
                ShowRoomState();
                StartPolling();
            }
            else
            {
                SetBusy(false, result.ErrorMessage);
            }
        }

        /// <summary>
        /// The text fields go through unchanged, without trimming or blank checks; the server
        /// decides whether the code is valid.
        /// </summary>
        private void JoinByCode()
        {
            JoinRoom(_joinCode.text, _joinPassword.text);
        }

        private void JoinRoom(string code, string password)
        {
            if (_busy) return;
            StartCoroutine(JoinRoomRoutine(code, password, string.Empty));
        }

        /// <summary>
        /// The invite path sends an empty password and the invite token; JoinRoom sends the
        /// password with an empty token.
        /// </summary>
        public void JoinRoomFromSocial(string code, string inviteToken)
        {
            if (_busy) return;
            StartCoroutine(JoinRoomRoutine(code, string.Empty, inviteToken));
        }

        private IEnumerator JoinRoomRoutine(string code, string password, string inviteToken)
        {
            SetBusy(true, "JOINING ROOM...");
            OnlineApiResult<OnlineRoomState> result = default;
            OnlineJoinRoomRequest joinRequest = new OnlineJoinRoomRequest
            {
                code = code,
                password = password,
                invite_token = inviteToken,
                card_back_key = ShowdownVisuals.SelectedCardBackKey
            };
            yield return _api.JoinRoom(_account.AccessToken, joinRequest, value => result = value);

            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                {
                    yield return _api.JoinRoom(_account.AccessToken, joinRequest, value => result = value);
                }
            }

            if (result.Success)
            {
                _room = result.Value;
                SetBusy(false, "JOINED ROOM " + _room.code);
                ShowRoomState();
                StartPolling();
            }
            else
            {
                SetBusy(false, result.ErrorMessage);
                // The error is also written in upper case into the browser summary, with a null
                // message treated as empty.
                if (_browserSummary != null) _browserSummary.text = (result.ErrorMessage ?? string.Empty).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Bots and spectators cannot ready. In ranked rooms this button toggles the start vote
        /// instead. The status text is chosen from the state before the toggle, so a member who is
        /// not yet ready sees "READY".
        /// </summary>
        private void ToggleReady()
        {
            OnlineRoomMember me = FindMyMember();
            if (me == null || me.is_bot || me.is_spectator || _busy) return;
            if (_room != null && _room.is_ranked)
            {
                StartCoroutine(ToggleRankedVoteRoutine(me));
                return;
            }
            StartCoroutine(RoomRequestRoutine(callback => _api.SetReady(_account.AccessToken, _room.code, !me.ready, callback), me.ready ? "NOT READY" : "READY"));
        }

        /// <summary>
        /// Sends the inverse of the member's current vote in a single request, with no
        /// session-renewal step. On success it shows the room and restarts polling.
        /// </summary>
        private IEnumerator ToggleRankedVoteRoutine(OnlineRoomMember me)
        {
            SetBusy(true, me.ranked_start_vote ? "REMOVING START VOTE..." : "VOTING TO START...");
            OnlineApiResult<OnlineRoomState> result = default;
            yield return _rankedApi.Vote(_account.AccessToken, _room.code, !me.ranked_start_vote, value => result = value);
            if (result.Success)
            {
                _room = result.Value;
                SetBusy(false, "RANKED VOTE UPDATED");
                ShowRoomState();
                StartPolling();
            }
            else
            {
                SetBusy(false, result.ErrorMessage);
            }
        }

        private void AddBot()
        {
            if (_busy || _room == null) return;
            StartCoroutine(RoomRequestRoutine(callback => _api.AddBot(_account.AccessToken, _room.code, callback), "BOT ADDED"));
        }

        /// <summary>
        /// RemoveBot and KickMember only pass the member id through RoomRequestRoutine; the server
        /// decides whether the caller may do this.
        /// </summary>
        private void RemoveBot(string memberId)
        {
            if (_busy || _room == null) return;
            StartCoroutine(RoomRequestRoutine(callback => _api.RemoveBot(_account.AccessToken, _room.code, memberId, callback), "BOT REMOVED"));
        }

        private void KickMember(string memberId)
        {
            if (_busy || _room == null) return;
            StartCoroutine(RoomRequestRoutine(callback => _api.Kick(_account.AccessToken, _room.code, memberId, callback), "PLAYER REMOVED"));
        }

        private void StartMatch()
        {
            StartMatchInternal(false);
        }

        private void ForceStartMatch()
        {
            StartMatchInternal(true);
        }

        /// <summary>
        /// The force flag is passed to the server unchanged and only affects the success text here.
        /// </summary>
        private void StartMatchInternal(bool force)
        {
            if (_busy || _room == null) return;
            StartCoroutine(RoomRequestRoutine(
                callback => _api.StartMatch(_account.AccessToken, _room.code, force, callback),
                force ? "MATCH FORCE STARTED" : "MATCH STARTED"));
        }

        /// <summary>
        /// The local checks are: room waiting, index within 0 to max_players minus one, and caller
        /// a seated human not already in that seat.
        /// </summary>
        private void MoveToSeat(int seatIndex)
        {
            if (_busy || _room == null || _room.status != "waiting" || seatIndex < 0 || seatIndex >= _room.max_players) return;

            OnlineRoomMember me = FindMyMember();
            if (me == null || me.is_bot || me.is_spectator || me.seat_index == seatIndex) return;

            // A null members list leaves target null, which is treated as an empty seat.
            OnlineRoomMember target = _room.members?.FirstOrDefault(member => !member.is_spectator && member.seat_index == seatIndex);
            // Only a human occupant blocks the move here; a seat held by a bot still sends the
            // request.
            if (target != null && !target.is_bot)
            {
                SetGlobalStatus("THAT SEAT IS ALREADY TAKEN");
                return;
            }

            StartCoroutine(RoomRequestRoutine(callback => _api.SetSeat(_account.AccessToken, _room.code, seatIndex, callback), "SEAT CHANGED"));
        }

        /// <summary>
        /// Opens only for the host of a waiting, non-ranked room. It copies room state into the
        /// `_table*` working fields and normalizes it: any mode but teams becomes casual, any team
        /// size but 3 becomes 2, any assignment but pick becomes random, any visibility but private
        /// becomes public, and a blank difficulty becomes normal. Edits stay local until
        /// ApplyTableSettings.
        /// </summary>
        private void OpenTableSettings()
        {
            if (_room == null || !_room.is_host || !string.Equals(_room.status, "waiting", StringComparison.OrdinalIgnoreCase) || _room.is_ranked) return;

            _tableGameMode = string.Equals(_room.game_mode, "teams", StringComparison.OrdinalIgnoreCase) ? "teams" : "casual";
            _tableTeamSize = _room.team_size == 3 ? 3 : 2;
            _tableTeamAssignment = string.Equals(_room.team_assignment, "pick", StringComparison.OrdinalIgnoreCase) ? "pick" : "random";
            _tableAllowSpectators = _room.allow_spectators;
            _tableShowTeammateCards = _room.show_teammate_cards;
            _tableVisibility = string.Equals(_room.visibility, "private", StringComparison.OrdinalIgnoreCase) ? "private" : "public";
            _tableMaxPlayers = _room.max_players;
            _tableLives = _room.starting_lives;
            _tableDifficulty = string.IsNullOrWhiteSpace(_room.bot_difficulty) ? "normal" : _room.bot_difficulty.ToLowerInvariant();

            // A blank room name is prefilled with the account display name plus "'s Room".
            if (_tableRoomNameInput != null) _tableRoomNameInput.text = string.IsNullOrWhiteSpace(_room.name) ? _account.DisplayName + "'s Room" : _room.name;
            RefreshTableSettingsValues();
            _tableSettingsRoot?.SetActive(true);
        }

        private void CloseTableSettings()
        {
            _tableSettingsRoot?.SetActive(false);
        }

        private void CycleTableVisibility()
        {
            _tableVisibility = _tableVisibility == "private" ? "public" : "private";
            RefreshTableSettingsValues();
        }

        /// <summary>
        /// Toggles between the two modes. Entering teams resets to 2 per team and 4 seats; leaving
        /// it clamps the seat count into 2 to 8.
        /// </summary>
        private void CycleTableGameMode(int direction)
        {
            _tableGameMode = _tableGameMode == "teams" ? "casual" : "teams";
            if (_tableGameMode == "teams")
            {
                _tableTeamSize = 2;
                _tableMaxPlayers = 4;
            }
            else
            {
                _tableMaxPlayers = Mathf.Clamp(_tableMaxPlayers, 2, 8);
            }
            RefreshTableSettingsValues();
        }

        private void CycleTableTeamSize(int direction)
        {
            if (_tableGameMode != "teams") return;
            _tableTeamSize = _tableTeamSize == 2 ? 3 : 2;
            // Seat count follows team size for two teams: size 3 gives 6 seats, size 2 gives 4.
            _tableMaxPlayers = _tableTeamSize == 3 ? 6 : 4;
            RefreshTableSettingsValues();
        }

        private void CycleTableTeamAssignment()
        {
            if (_tableGameMode != "teams") return;
            _tableTeamAssignment = _tableTeamAssignment == "random" ? "pick" : "random";
            RefreshTableSettingsValues();
        }

        private void ToggleTableSpectators()
        {
            _tableAllowSpectators = !_tableAllowSpectators;
            RefreshTableSettingsValues();
        }

        private void ToggleTableTeammateCards()
        {
            if (_tableGameMode != "teams") return;
            _tableShowTeammateCards = !_tableShowTeammateCards;
            RefreshTableSettingsValues();
        }

        /// <summary>
        /// Steps the seat limit. In teams mode it moves through a fixed list by the sign of amount;
        /// a current value not in the list restarts at the first entry. A step below the occupied
        /// seats is ignored. Example: size 2, limit 6, a player in seat 5, amount -1 gives a next
        /// value of 4, which is below 6, so the limit stays 6.
        /// </summary>
        private void AdjustTableMaxPlayers(int amount)
        {
            if (_room == null) return;

            OnlineRoomMember[] players = _room.members?.Where(member => !member.is_spectator).ToArray() ?? Array.Empty<OnlineRoomMember>();
            // Based on the highest seat index, not the head count, so players in seats 0 and 4
            // give 5. With no players it gives 1.
            int occupiedSeats = players.Length == 0 ? 1 : players.Max(member => member.seat_index) + 1;
            if (_tableGameMode == "teams")
            {
                int[] teamLimits = _tableTeamSize == 3 ? new[] { 6, 9 } : new[] { 4, 6, 8, 10 };
                int currentIndex = Array.IndexOf(teamLimits, _tableMaxPlayers);
                if (currentIndex < 0) currentIndex = 0;
                int nextIndex = Mathf.Clamp(currentIndex + Math.Sign(amount), 0, teamLimits.Length - 1);
                int nextLimit = teamLimits[nextIndex];
                if (nextLimit >= occupiedSeats)
                {
                    _tableMaxPlayers = nextLimit;
                }
            }
            else
            {
                // In casual mode the floor is the occupied seats, at least 2 and at most 8.
                // Example: limit 4, occupied 5, amount -1 clamps to 5.
                int playerFloor = Mathf.Clamp(Mathf.Max(2, occupiedSeats), 2, 8);
                _tableMaxPlayers = Mathf.Clamp(_tableMaxPlayers + amount, playerFloor, 8);
            }
            RefreshTableSettingsValues();
        }

        private void AdjustTableLives(int amount)
        {
            // The range 2 to 5 makes the heart display run from 1 to 4.
            _tableLives = Mathf.Clamp(_tableLives + amount, 2, 5);
            RefreshTableSettingsValues();
        }

        /// <summary>
        /// Cycles easy, normal, hard with wraparound. A negative direction adds length minus one,
        /// which steps back modulo 3: from easy, (0 + 2) % 3 = 2, which is hard. An unknown value
        /// starts from normal.
        /// </summary>
        private void CycleTableDifficulty(int direction)
        {
            string[] options = { "easy", "normal", "hard" };
            int index = Array.IndexOf(options, _tableDifficulty);
            if (index < 0) index = 1;
            index = (index + (direction < 0 ? options.Length - 1 : 1)) % options.Length;
            _tableDifficulty = options[index];
            RefreshTableSettingsValues();
        }

        /// <summary>
        /// Writes the working values into whichever labels exist. Team-only options read DEFAULT
        /// outside teams mode. The bot count comes from the live room members, not from a working
        /// field.
        /// </summary>
        private void RefreshTableSettingsValues()
        {
            if (_tableGameModeText != null) _tableGameModeText.text = _tableGameMode == "teams" ? (_tableLives == 5 ? "TEAMS" : "CUSTOM") : (_tableLives == 5 ? "STANDARD" : "CUSTOM");
            if (_tableTeamSizeText != null) _tableTeamSizeText.text = _tableGameMode == "teams" ? _tableTeamSize + " PER TEAM" : "DEFAULT";
            if (_tableTeamAssignmentText != null) _tableTeamAssignmentText.text = _tableGameMode == "teams" ? _tableTeamAssignment.ToUpperInvariant() : "DEFAULT";
            if (_tableTeammateCardsText != null) _tableTeammateCardsText.text = _tableGameMode == "teams" ? (_tableShowTeammateCards ? "ON" : "OFF") : "DEFAULT";
            if (_tableSpectatorsText != null) _tableSpectatorsText.text = _tableAllowSpectators ? "ALLOWED" : "OFF";
            if (_tableVisibilityText != null) _tableVisibilityText.text = _tableVisibility == "private" ? "PRIVATE" : "PUBLIC";
            if (_tableMaxPlayersText != null) _tableMaxPlayersText.text = _tableMaxPlayers + " PLAYERS";
            if (_tableLivesText != null) _tableLivesText.text = (_tableLives - 1) + "♥ + H";
            if (_tableDifficultyText != null) _tableDifficultyText.text = (_tableDifficulty ?? "normal").ToUpperInvariant();
            if (_tableBotCountText != null)
            {
                int botCount = _room?.members?.Count(member => member.is_bot && !member.is_spectator) ?? 0;
                _tableBotCountText.text = botCount == 1 ? "1 BOT" : botCount + " BOTS";
            }
        }

        /// <summary>
        /// Repeats the host and non-ranked guard from OpenTableSettings. When there is no name
        /// input, the room's current name is used.
        /// </summary>
        private void ApplyTableSettings()
        {
            if (_busy || _room == null || !_room.is_host || _room.is_ranked) return;

            string tableName = _tableRoomNameInput != null ? (_tableRoomNameInput.text ?? string.Empty).Trim() : _room.name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(tableName))
            {
                SetGlobalStatus("ENTER A TABLE NAME");
                return;
            }

            StartCoroutine(ApplyTableSettingsRoutine(tableName));
        }

        /// <summary>
        /// Sets `_busy` directly and refreshes the lobby so controls show the busy state. Both the
        /// first call and the retry read the `_table*` fields at the moment of the call. `_busy` is
        /// cleared before the failure redraw, so the lobby is drawn enabled again.
        /// </summary>
        private IEnumerator ApplyTableSettingsRoutine(string tableName)
        {
            _busy = true;
            RefreshLobby();
            OnlineApiResult<OnlineRoomState> result = default;
            yield return _api.UpdateSettings(
                _account.AccessToken,
                _room.code,
                tableName,
                _tableVisibility,
                _tableMaxPlayers,
                _tableLives,
                _tableDifficulty,
                _tableGameMode,
                _tableTeamSize,
                _tableTeamAssignment,
                _tableAllowSpectators,
                _tableShowTeammateCards,
                value => result = value);

            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                {
                    yield return _api.UpdateSettings(
                        _account.AccessToken,
                        _room.code,
                        tableName,
                        _tableVisibility,
                        _tableMaxPlayers,
                        _tableLives,
                        _tableDifficulty,
                        _tableGameMode,
                        _tableTeamSize,
                        _tableTeamAssignment,
                        _tableAllowSpectators,
                        _tableShowTeammateCards,
                        value => result = value);
                }
            }

            _busy = false;
            if (!result.Success)
            {
                SetGlobalStatus(result.ErrorMessage);
                RefreshLobby();
                yield break;
            }

            _room = result.Value;
            ShowRoomState();
            SetGlobalStatus("TABLE SETTINGS UPDATED");
        }

        /// <summary>
        /// Team picking works only in teams mode with "pick" assignment. The number of teams is
        /// enough to hold every active player at teamSize, at least 2, and capped at max_players
        /// divided by teamSize (minimum 2). An unassigned member (team 0 or less) moves to team 1;
        /// others move to the next team, wrapping around.
        /// </summary>
        private void CycleMyTeam()
        {
            if (_busy || _room == null || !string.Equals(_room.game_mode, "teams", StringComparison.OrdinalIgnoreCase)) return;
            if (!string.Equals(_room.team_assignment, "pick", StringComparison.OrdinalIgnoreCase))
            {
                SetGlobalStatus("TEAMS WILL RANDOMIZE WHEN THE MATCH STARTS");
                return;
            }

            OnlineRoomMember me = FindMyMember();
            if (me == null || me.is_spectator) return;
            int teamSize = _room.team_size == 3 ? 3 : 2;
            OnlineRoomMember[] members = _room.members ?? Array.Empty<OnlineRoomMember>();
            int activePlayers = members.Count(member => member != null && !member.is_spectator);
            int maxTeams = Mathf.Max(2, _room.max_players / teamSize);
            // Example: teamSize 2, max_players 8, 5 active players: max(4, 5) / 2 = 2.5, rounded
            // up to 3, clamped to 2 through 4, gives 3 teams. A member on team 3 then tries team
            // (3 % 3) + 1 = 1.
            int teamCount = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(teamSize * 2, activePlayers) / (float)teamSize), 2, maxTeams);
            int nextTeam = me.team_id <= 0 ? 1 : (me.team_id % teamCount) + 1;
            for (int attempts = 0; attempts < teamCount; attempts++)
            {
                // The full-team check leaves out the caller, so the caller's own slot never makes
                // a team count as full.
                bool teamIsFull = members.Count(member => member != null && !member.is_spectator && member.member_id != me.member_id && member.team_id == nextTeam) >= teamSize;
                if (!teamIsFull) break;
                // If every team is full, teamCount advances bring the candidate back to where it
                // started, and that team is still requested.
                nextTeam = (nextTeam % teamCount) + 1;
            }
            StartCoroutine(RoomRequestRoutine(callback => _api.SetTeam(_account.AccessToken, _room.code, nextTeam, callback), "TEAM CHANGED"));
        }

        /// <summary>
        /// Host only. Removes the non-spectator bot with the highest seat index, so repeated
        /// presses clear bots from the last seat backward.
        /// </summary>
        private void RemoveLastBot()
        {
            if (_busy || _room == null || !_room.is_host) return;
            OnlineRoomMember lastBot = _room.members?
                .Where(member => member.is_bot && !member.is_spectator)
                .OrderByDescending(member => member.seat_index)
                .FirstOrDefault();
            if (lastBot == null)
            {
                SetGlobalStatus("NO BOT TO REMOVE");
                return;
            }
            RemoveBot(lastBot.member_id);
        }

        /// <summary>
        /// Shared wrapper for room requests. It sets `_busy` and redraws either the lobby (room
        /// waiting) or the match actions (game present), so controls show the busy state. It then
        /// runs the call, with one retry after session renewal on 401 for non-guests. `_busy` is
        /// cleared before the closing redraw.
        /// </summary>
        private IEnumerator RoomRequestRoutine(RoomApiCall call, string successMessage)
        {
            _busy = true;
            if (_room?.status == "waiting")
            {
                RefreshLobby();
            }
            else if (_room?.game != null)
            {
                RenderMatchActions(_room.game);
            }

            OnlineApiResult<OnlineRoomState> result = default;
            // The delegate is invoked again on retry, so fields the lambda captures, such as
            // `_room.code`, are read afresh at that point.
            yield return call(value => result = value);

            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                {
                    yield return call(value => result = value);
                }
            }

            _busy = false;
            if (result.Success)
            {
                _room = result.Value;
                ShowRoomState();
                SetGlobalStatus(successMessage);
            }
            else
            {
                // On failure `_room` is left unchanged, and the same view is redrawn from it so
                // its controls re-enable.
                SetGlobalStatus(result.ErrorMessage);
                if (_room?.status == "waiting") RefreshLobby();
                else if (_room?.game != null) RenderMatchActions(_room.game);
            }
        }
    }
}
