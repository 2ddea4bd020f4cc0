/*
 * Client for the game's online room HTTP API, meant to be driven as Unity coroutines. Each public
 * method serializes a request payload and hands SendWithRetry a factory that builds a fresh
 * UnityWebRequest, plus a parser for the reply envelope it expects. The outcome reaches the caller
 * through the completed callback, not a return value. SendWithRetry makes up to three attempts,
 * retries only transient failures after short real-time waits, and logs a final failure. Failure
 * takes the server's error code and message from the body where it can, and FriendlyErrorMessage
 * then swaps some of them for fixed texts. The serializable classes mirror the JSON keys, and
 * OnlineCardCodec turns card tokens into Card values.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// Holds no state besides the config, so every call builds its own requests from the base URL
    /// and timeout read at that moment.
    /// </summary>
    public sealed class ShowdownOnlineApi
    {
        private readonly ShowdownAccountConfig _config;

        public ShowdownOnlineApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        public IEnumerator Health(Action<OnlineApiResult<bool>> completed)
        {
            // Sends no token, so the request carries no Authorization header. ParseHealth ignores
            // the body on success.
            yield return SendWithRetry(() => CreateRequest("GET", "/health", null, null), ParseHealth, completed);
        }

        public IEnumerator Browse(string accessToken, Action<OnlineApiResult<OnlineRoomSummary[]>> completed)
        {
            // An empty room list comes back as an empty array rather than null; see ParseBrowse.
            yield return SendWithRetry(() => CreateRequest("GET", "/rooms/browse", null, accessToken), ParseBrowse, completed);
        }

        public IEnumerator CreateRoom(string accessToken, OnlineCreateRoomRequest payload, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // The JSON is built once here, so every retry resends the same body even if the caller
            // changes payload meanwhile.
            yield return SendRoom("POST", "/rooms/create", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator JoinRoom(string accessToken, OnlineJoinRoomRequest payload, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            yield return SendRoom("POST", "/rooms/join", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator GetState(string accessToken, string code, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // A null code becomes an empty string, and escaping keeps characters such as '&' or
            // spaces from breaking the query string.
            string encoded = UnityWebRequest.EscapeURL(code ?? string.Empty);
            yield return SendRoom("GET", "/rooms/state?code=" + encoded, null, accessToken, completed);
        }

        public IEnumerator SetReady(string accessToken, string code, bool ready, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // The card back is read from ShowdownVisuals at call time, so each ready request
            // carries whatever back is selected now.
            var payload = new OnlineReadyRequest { code = code, ready = ready, card_back_key = ShowdownVisuals.SelectedCardBackKey };
            yield return SendRoom("POST", "/rooms/ready", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator SetSeat(string accessToken, string code, int seatIndex, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineSeatRequest { code = code, seat_index = seatIndex };
            yield return SendRoom("POST", "/rooms/seat", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator SetTeam(string accessToken, string code, int teamId, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineTeamRequest { code = code, team_id = teamId };
            yield return SendRoom("POST", "/rooms/team", JsonUtility.ToJson(payload), accessToken, completed);
        }

        /// <summary>
        /// All eleven fields are serialized on every call, and no parameter can be left out. A
        /// caller changing one setting still passes a value for each of the others.
        /// </summary>
        public IEnumerator UpdateSettings(string accessToken, string code, string name, string visibility, int maxPlayers, int startingLives, string botDifficulty, string gameMode, int teamSize, string teamAssignment, bool allowSpectators, bool showTeammateCards, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineRoomSettingsRequest
            {
                code = code,
                name = name,
                visibility = visibility,
                max_players = maxPlayers,
                starting_lives = startingLives,
                bot_difficulty = botDifficulty,
                game_mode = gameMode,
                team_size = teamSize,
                team_assignment = teamAssignment,
                allow_spectators = allowSpectators,
                show_teammate_cards = showTeammateCards
            };
            yield return SendRoom("POST", "/rooms/settings", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator AddBot(string accessToken, string code, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineCodeRequest { code = code };
            yield return SendRoom("POST", "/rooms/add-bot", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator RemoveBot(string accessToken, string code, string memberId, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineMemberRequest { code = code, member_id = memberId };
            yield return SendRoom("POST", "/rooms/remove-bot", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator StartMatch(string accessToken, string code, bool force, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineStartRequest { code = code, force = force };
            yield return SendRoom("POST", "/rooms/start", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator Action(
            string accessToken,
            string code,
            string action,
            string card,
            Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // team_mode and target_member_id stay unset, and target_card_index keeps its -1
            // initializer, so a plain action sends no card target.
            var payload = new OnlineActionRequest { code = code, action = action, card = card };
            yield return SendRoom("POST", "/rooms/action", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator TeamExchange(
            string accessToken,
            string code,
            string mode,
            string card,
            string targetMemberId,
            int targetCardIndex,
            Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // Team exchanges share the /rooms/action route and are told apart only by the fixed
            // action name.
            var payload = new OnlineActionRequest
            {
                code = code,
                action = "team_exchange",
                card = card,
                team_mode = mode,
                target_member_id = targetMemberId,
                target_card_index = targetCardIndex
            };
            yield return SendRoom("POST", "/rooms/action", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator Kick(string accessToken, string code, string memberId, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            var payload = new OnlineMemberRequest { code = code, member_id = memberId };
            yield return SendRoom("POST", "/rooms/kick", JsonUtility.ToJson(payload), accessToken, completed);
        }

        public IEnumerator Leave(string accessToken, string code, Action<OnlineApiResult<bool>> completed)
        {
            var payload = new OnlineCodeRequest { code = code };
            string json = JsonUtility.ToJson(payload);
            // ParseSimple checks only the ok flag, so success here does not depend on data.left.
            yield return SendWithRetry(() => CreateRequest("POST", "/rooms/leave", json, accessToken), ParseSimple, completed);
        }

        public IEnumerator ReportPlayer(string accessToken, OnlinePlayerReportRequest payload, Action<OnlineApiResult<bool>> completed)
        {
            // Unlike the room calls, ToJson runs inside the factory, so each attempt serializes
            // payload again as it stands at that moment.
            yield return SendWithRetry(() => CreateRequest("POST", "/reports/player", JsonUtility.ToJson(payload), accessToken), ParseSimple, completed);
        }

        private IEnumerator SendRoom(string method, string path, string json, string accessToken, Action<OnlineApiResult<OnlineRoomState>> completed)
        {
            // Every room-changing or room-reading call funnels through here, so they all share
            // ParseRoom and the same retry rules.
            yield return SendWithRetry(() => CreateRequest(method, path, json, accessToken), ParseRoom, completed);
        }

        /// <summary>
        /// A factory is needed because a UnityWebRequest is sent once and disposed by the using
        /// block after each attempt. The parser runs inside that block so it can still read the
        /// download buffer. Example: 503, wait 0.5 s, 503, wait 1.25 s, 503, stop. That is three
        /// attempts and 1.75 s of waiting before the failure is logged and reported.
        /// </summary>
        private IEnumerator SendWithRetry<T>(Func<UnityWebRequest> requestFactory, Func<UnityWebRequest, OnlineApiResult<T>> parser, Action<OnlineApiResult<T>> completed)
        {
            // The loop always runs at least once, so this default never reaches the callback.
            OnlineApiResult<T> result = default;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using (UnityWebRequest request = requestFactory())
                {
                    yield return request.SendWebRequest();
                    result = parser(request);
                    if (result.Success)
                    {
                        break;
                    }
                    // A failure ShouldRetry rejects, such as 401 or 404, stops after the first
                    // attempt. The attempt check ends the loop on the third failure without a
                    // pointless final wait.
                    if (!ShouldRetry(request) || attempt >= 2)
                    {
                        break;
                    }

                    Debug.LogWarning("31 Showdown online request retry " + (attempt + 1) + " for " + request.url + " after " + request.responseCode + " / " + request.error);
                    // WaitForSecondsRealtime ignores Time.timeScale, so a paused game (timeScale
                    // 0) does not stall the retry.
                    yield return new WaitForSecondsRealtime(attempt == 0 ? 0.5f : 1.25f);
                }
            }

            if (!result.Success)
            {
                Debug.LogError("31 Showdown online request failed. Status=" + result.StatusCode + ", Code=" + result.ErrorCode + ", Message=" + result.ErrorMessage);
            }
            // Invoked once per run, with success or the last failure. If the coroutine is stopped
            // before this point, the callback never fires.
            completed?.Invoke(result);
        }

        /// <summary>
        /// Retries transport failures and the status codes that usually mean "try again": 408
        /// Request Timeout, 425 Too Early, 429 Too Many Requests and any 5xx. A 200 whose envelope
        /// says ok false is not retried, since neither its result nor its code matches.
        /// </summary>
        private static bool ShouldRetry(UnityWebRequest request)
        {
            if (request == null) return false;
            return request.result == UnityWebRequest.Result.ConnectionError ||
                   request.result == UnityWebRequest.Result.DataProcessingError ||
                   request.responseCode == 408 ||
                   request.responseCode == 425 ||
                   request.responseCode == 429 ||
                   request.responseCode >= 500;
        }

        private static OnlineApiResult<bool> ParseHealth(UnityWebRequest request)
        {
            // The body is read before the status check so Failure can pull an error envelope out
            // of it.
            string raw = request.downloadHandler?.text ?? string.Empty;
            // Only an exact 200 counts; a 204 or other 2xx is reported as a failure.
            if (request.result == UnityWebRequest.Result.Success && request.responseCode == 200)
            {
                return new OnlineApiResult<bool>(true, true, null, null, request.responseCode);
            }
            return Failure<bool>(request, raw);
        }

        private static OnlineApiResult<OnlineRoomSummary[]> ParseBrowse(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            // Only a transport-level success is parsed here. Bodies of 4xx and 5xx replies go to
            // Failure, which reads them as error envelopes.
            if (request.result == UnityWebRequest.Result.Success)
            {
                OnlineRoomListEnvelope envelope = OnlineJson.Read<OnlineRoomListEnvelope>(raw);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    // A reply missing the rooms array still succeeds, with an empty array, so
                    // callers need no null check on Value.
                    var rooms = envelope.data.rooms ?? Array.Empty<OnlineRoomSummary>();
                    return new OnlineApiResult<OnlineRoomSummary[]>(true, rooms, null, null, request.responseCode);
                }
            }

            return Failure<OnlineRoomSummary[]>(request, raw);
        }

        private static OnlineApiResult<OnlineRoomState> ParseRoom(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success)
            {
                OnlineRoomEnvelope envelope = OnlineJson.Read<OnlineRoomEnvelope>(raw);
                // A 2xx reply with ok false or without data falls through to Failure, which takes
                // the server's error code from the same body.
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<OnlineRoomState>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<OnlineRoomState>(request, raw);
        }

        private static OnlineApiResult<bool> ParseSimple(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success)
            {
                OnlineSimpleEnvelope envelope = OnlineJson.Read<OnlineSimpleEnvelope>(raw);
                // Unlike the room parsers, no data object is required; ok alone decides.
                if (envelope != null && envelope.ok)
                {
                    return new OnlineApiResult<bool>(true, true, null, null, request.responseCode);
                }
            }

            return Failure<bool>(request, raw);
        }

        private UnityWebRequest CreateRequest(string method, string path, string json, string accessToken)
        {
            // The path is appended as-is and may carry a query string, as in GetState, so it must
            // start with '/'.
            var request = new UnityWebRequest(_config.NormalizedApiBaseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            // Clamped to at least 5 seconds, so a configured 0 or 2 becomes 5. This also keeps a
            // 0, which UnityWebRequest treats as no timeout, from being used.
            request.timeout = Mathf.Max(5, _config.RequestTimeoutSeconds);
            request.SetRequestHeader("Accept", "application/json");

            // GET calls pass null JSON, so they get neither an upload handler nor a Content-Type
            // header.
            if (!string.IsNullOrWhiteSpace(json))
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(body);
                request.SetRequestHeader("Content-Type", "application/json");
            }

            // A null or whitespace-only token means the request goes out unauthenticated.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }

            return request;
        }

        private static OnlineApiResult<T> Failure<T>(UnityWebRequest request, string raw)
        {
            // These defaults stand when the body is empty, unreadable or has no error object.
            // Example: a connection error gives "network_error" with Unity's error text or the
            // generic message.
            string code = "network_error";
            string message = string.IsNullOrWhiteSpace(request.error) ? "The online request failed." : request.error;

            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // Parsed with JsonUtility directly rather than OnlineJson. The catch below
                    // swallows any exception, so an HTML error page leaves the defaults untouched.
                    AccountApiErrorEnvelope envelope = JsonUtility.FromJson<AccountApiErrorEnvelope>(raw);
                    if (envelope?.error != null)
                    {
                        // Each part is taken separately, so a body with only a code keeps the
                        // transport message, and the reverse.
                        if (!string.IsNullOrWhiteSpace(envelope.error.code))
                        {
                            code = envelope.error.code;
                        }
                        if (!string.IsNullOrWhiteSpace(envelope.error.message))
                        {
                            message = envelope.error.message;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The error code is never changed, but the message can still be replaced. A 503
            // carrying a server message ends up as the "temporarily unavailable" text.
            message = FriendlyErrorMessage(request, message);
            return new OnlineApiResult<T>(false, default, code, message, request.responseCode);
        }

        private static string FriendlyErrorMessage(UnityWebRequest request, string original)
        {
            string value = original ?? string.Empty;
            // Checked first. A 526 status, or any message containing the digits 526 anywhere,
            // yields the SSL text before the other rules are tried.
            if (request.responseCode == 526 || value.IndexOf("526", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "ONLINE SERVER SSL IS NOT READY YET. FINISH THE API31 DOMAIN/CERTIFICATE SETUP.";
            }
            // A 404 replaces even a server-supplied message, because the code treats it as a wrong
            // route rather than a missing room.
            if (request.responseCode == 404)
            {
                return "ONLINE API ROUTE NOT FOUND. THE CLIENT EXPECTS THE /V1 API.";
            }
            if (request.responseCode >= 500)
            {
                return "THE ONLINE SERVER IS TEMPORARILY UNAVAILABLE.";
            }
            // A responseCode of 0 means no HTTP response arrived at all, even when the result is
            // not marked as a connection error.
            if (request.result == UnityWebRequest.Result.ConnectionError || request.responseCode == 0)
            {
                return "COULD NOT REACH THE ONLINE SERVER.";
            }
            // Bare transport texts such as "HTTP/1.1 400 Bad Request" are hidden behind the
            // generic message. A readable server message is passed through unchanged.
            if (value.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            {
                return "THE ONLINE REQUEST COULD NOT BE COMPLETED.";
            }
            return string.IsNullOrWhiteSpace(value) ? "THE ONLINE REQUEST COULD NOT BE COMPLETED." : value;
        }
    }

    /// <summary>
    /// Field names stay snake_case because JsonUtility maps public fields to JSON keys by exact
    /// name.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoomSummary
    {
        public string code;
        public string name;
        public string host_name;
        public string visibility;
        public bool password_required;
        public int max_players;
        public int player_count;
        public int starting_lives;
        public string bot_difficulty;
        public string game_mode;
        public bool allow_spectators;
        public int spectator_count;
        public int team_size;
        public string team_assignment;
        public bool show_teammate_cards;
        public bool is_ranked;
        public string ranked_match_id;
        public int ranked_vote_yes;
        public int ranked_vote_required;
        public string status;
        public bool joinable_in_progress;
        public string[] player_names;
        public int ping_ms;
    }

    [Serializable]
    public sealed class OnlineRoomListData { public OnlineRoomSummary[] rooms; }

    /// <summary>
    /// Wire shape shared by the reply envelopes: an ok flag with either data or an error object.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoomListEnvelope
    {
        public bool ok;
        public OnlineRoomListData data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// One entry in a room's member list. Bots and spectators appear here too, told apart by is_bot
    /// and is_spectator.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoomMember
    {
        public string member_id;
        public string user_id;
        public string display_name;
        public int seat_index;
        public bool is_host;
        public bool is_bot;
        public bool ready;
        public bool is_spectator;
        public int team_id;
        public string card_back_key;
        public bool ranked_start_vote;
        public int ranked_rating_before;
    }

    /// <summary>
    /// Per-player standing and match statistics as reported in the game state.
    /// </summary>
    [Serializable]
    public sealed class OnlineGamePlayer
    {
        public string member_id;
        public string user_id;
        public string name;
        public int seat;
        public bool is_bot;
        public int lives;
        public bool left;
        public bool eliminated;
        public int hand_count;
        public int score;
        public string card_back_key;
        public int team_id;
        public bool team_trade_used;
        public int round_wins;
        public int thirties;
        public int perfect_thirty_ones;
        public int lives_inflicted;
        public int lives_lost;
        public int eliminations;
        public int eliminated_order;
        public int successful_knocks;
        public int bad_knocks;
        public int afk_turns;
        public int highest_score;
    }

    /// <summary>
    /// A teammate's cards, sent only as part of teammate_hands.
    /// </summary>
    [Serializable]
    public sealed class OnlineVisibleHand
    {
        public string member_id;
        public int seat;
        public string[] hand;
    }

    [Serializable]
    public sealed class OnlineResultPlayer
    {
        public int seat;
        public string name;
        public bool is_bot;
        public int team_id;
        public string[] hand;
        public int score;
        public string best_suit;
        public int lives_before;
        public int lives_after;
    }

    [Serializable]
    public sealed class OnlineTeamRoundTotal
    {
        public int team_id;
        public int total_score;
    }

    /// <summary>
    /// Outcome of one round. Seats are listed in winner_seats and life_loser_seats as plain seat
    /// numbers.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoundResult
    {
        public string reason;
        public int round_number;
        public int knocker_seat;
        public int[] winner_seats;
        public int[] winner_team_ids;
        public OnlineTeamRoundTotal[] team_totals;
        public int[] life_loser_seats;
        public OnlineResultPlayer[] players;
    }

    [Serializable]
    public sealed class OnlineGameAction
    {
        public int sequence;
        public int round_number;
        public int seat;
        public string member_id;
        public string name;
        public bool is_bot;
        public string action;
        public string card;
        public string card_back_key;
        public bool automatic;
    }

    /// <summary>
    /// Live match snapshot inside a room state. The turn times are longs next to server_unix_time,
    /// all in the same unit the server chose.
    /// </summary>
    [Serializable]
    public sealed class OnlineGameState
    {
        public string match_id;
        public string phase;
        public string stage;
        public int round_number;
        public int dealer_seat;
        public int current_seat;
        public int knocker_seat;
        public int final_turns_remaining;
        public long turn_started_at;
        public long turn_deadline_at;
        public int turn_timeout_seconds;
        public long server_unix_time;
        public int stock_count;
        public string face_up_card;
        public string message;
        public int action_seq;
        public OnlineGameAction[] recent_actions;
        public int winner_seat;
        public int winner_team_id;
        public OnlineGamePlayer[] players;
        public string[] own_hand;
        public OnlineVisibleHand[] teammate_hands;
        public OnlineRoundResult result;
        public RankedMatchResult[] ranked_results;

        /// <summary>
        /// A team match (winner_team_id above 0) is won by every seat of the winning team, any
        /// other by winner_seat alone; a null player never wins.
        /// </summary>
        public bool IsWinner(OnlineGamePlayer player)
        {
            // Example: winner_team_id 2 makes a player on team 2 a winner whatever their seat.
            // With winner_team_id 0, only the player whose seat equals winner_seat wins.
            return player != null && (winner_team_id > 0 ? player.team_id == winner_team_id : player.seat == winner_seat);
        }
    }

    /// <summary>
    /// Full room snapshot returned by every room call. my_member_id and is_host describe the
    /// caller, and members lists everyone in the room.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoomState
    {
        public string code;
        public string name;
        public string host_user_id;
        public string host_name;
        public string visibility;
        public bool password_required;
        public int max_players;
        public int starting_lives;
        public string bot_difficulty;
        public string game_mode;
        public bool allow_spectators;
        public int spectator_count;
        public int team_size;
        public string team_assignment;
        public bool show_teammate_cards;
        public bool is_ranked;
        public string ranked_match_id;
        public int ranked_vote_yes;
        public int ranked_vote_required;
        public string status;
        public int version;
        public bool is_host;
        public string my_member_id;
        public OnlineRoomMember[] members;
        public OnlineGameState game;
    }

    [Serializable]
    public sealed class OnlineRoomEnvelope
    {
        public bool ok;
        public OnlineRoomState data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// Payload of the simple envelope; its left flag is not checked by ParseSimple.
    /// </summary>
    [Serializable]
    public sealed class OnlineSimpleData { public bool left; }

    [Serializable]
    public sealed class OnlineSimpleEnvelope
    {
        public bool ok;
        public OnlineSimpleData data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// Serialized once by CreateRoom. All fields go out, so unused ones are sent with their default
    /// values.
    /// </summary>
    [Serializable]
    public sealed class OnlineCreateRoomRequest
    {
        public string name;
        public string visibility;
        public string password;
        public int max_players;
        public int starting_lives;
        public string bot_difficulty;
        public string game_mode;
        public bool allow_spectators;
        public int team_size;
        public string team_assignment;
        public bool show_teammate_cards;
        public string card_back_key;
    }

    [Serializable]
    public sealed class OnlineJoinRoomRequest
    {
        public string code;
        public string password;
        public string invite_token;
        public string card_back_key;
    }

    [Serializable]
    public sealed class OnlineCodeRequest { public string code; }

    [Serializable]
    public sealed class OnlineReadyRequest
    {
        public string code;
        public bool ready;
        public string card_back_key;
    }

    [Serializable]
    public sealed class OnlineSeatRequest
    {
        public string code;
        public int seat_index;
    }

    /// <summary>
    /// Mirrors the UpdateSettings parameters field for field.
    /// </summary>
    [Serializable]
    public sealed class OnlineRoomSettingsRequest
    {
        public string code;
        public string name;
        public string visibility;
        public int max_players;
        public int starting_lives;
        public string bot_difficulty;
        public string game_mode;
        public bool allow_spectators;
        public int team_size;
        public string team_assignment;
        public bool show_teammate_cards;
    }

    [Serializable]
    public sealed class OnlineTeamRequest
    {
        public string code;
        public int team_id;
    }

    [Serializable]
    public sealed class OnlineStartRequest
    {
        public string code;
        public bool force;
    }

    [Serializable]
    public sealed class OnlineMemberRequest
    {
        public string code;
        public string member_id;
    }

    [Serializable]
    public sealed class OnlinePlayerReportRequest
    {
        public string code;
        public string target_member_id;
        public string reason;
        public string details;
    }

    /// <summary>
    /// Serves both plain actions and team exchanges; the team_* and target_* fields matter only for
    /// the latter.
    /// </summary>
    [Serializable]
    public sealed class OnlineActionRequest
    {
        public string code;
        public string action;
        public string card;
        public string team_mode;
        public string target_member_id;
        /// <summary>
        /// Starts at -1 so a request that sets no target does not send 0, which would name the
        /// first card.
        /// </summary>
        public int target_card_index = -1;
    }

    /// <summary>
    /// On failure Value is default(T) and ErrorCode and ErrorMessage are set, so callers check
    /// Success first. A default instance also reads as a failure. StatusCode is 0 when no HTTP
    /// response arrived.
    /// </summary>
    public readonly struct OnlineApiResult<T>
    {
        public bool Success { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public long StatusCode { get; }

        public OnlineApiResult(bool success, T value, string errorCode, string errorMessage, long statusCode)
        {
            Success = success;
            Value = value;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Reads a reply's JSON envelope. A 2xx body that is not JSON, such as a proxy's or a portal's
    /// HTML page, reads as no envelope, so the call reports a failure instead of throwing.
    /// </summary>
    public static class OnlineJson
    {
        public static T Read<T>(string raw) where T : class
        {
            try
            {
                // Only ArgumentException is caught; any other exception type still reaches the
                // caller.
                return JsonUtility.FromJson<T>(raw);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Reads card tokens made of a rank followed by one suit letter, ignoring case and surrounding
    /// spaces.
    /// </summary>
    public static class OnlineCardCodec
    {
        public static bool TryParse(string token, out Card card)
        {
            // card is left as default on every failing path, so its value matters only when true
            // is returned.
            card = default;
            // The length check runs before trimming. " H" passes here but trims to "H", leaving an
            // empty rank text that fails at int.TryParse.
            if (string.IsNullOrWhiteSpace(token) || token.Length < 2)
            {
                return false;
            }

            string normalized = token.Trim().ToUpperInvariant();
            // The suit is always the last character, which lets the two-character rank "10" work.
            // "10h" normalizes to "10H", giving rank text "10" and suit 'H'.
            char suitChar = normalized[normalized.Length - 1];
            string rankText = normalized.Substring(0, normalized.Length - 1);
            CardSuit suit;
            switch (suitChar)
            {
                case 'C': suit = CardSuit.Clubs; break;
                case 'D': suit = CardSuit.Diamonds; break;
                case 'H': suit = CardSuit.Hearts; break;
                case 'S': suit = CardSuit.Spades; break;
                default: return false;
            }

            CardRank rank;
            switch (rankText)
            {
                case "A": rank = CardRank.Ace; break;
                case "J": rank = CardRank.Jack; break;
                case "Q": rank = CardRank.Queen; break;
                case "K": rank = CardRank.King; break;
                default:
                    // Number ranks must be 2 to 10. "1S" and "11S" both return false, as do "+5S"
                    // or other text int.TryParse rejects.
                    if (!int.TryParse(rankText, out int numeric) || numeric < 2 || numeric > 10)
                    {
                        return false;
                    }
                    // Casts the number straight to CardRank, so "7D" becomes (CardRank)7 of
                    // Diamonds.
                    rank = (CardRank)numeric;
                    break;
            }

            card = new Card(suit, rank);
            return true;
        }
    }
}
