/*
 * Wraps a social HTTP API (friends, search, blocking, invites, party, heartbeat) as Unity
 * coroutines that report through callbacks. Each public method builds a request with Create,
 * yields until it finishes, parses the body into a typed OnlineApiResult and passes that to its
 * done callback before the request is disposed. Responses share one envelope shape of ok, data and
 * error, and a parser reports success only when the transport succeeded, the status is 2xx, and
 * the envelope reads with ok true and non-null data. Anything else goes through Failure, which
 * prefers the server's error code and message over the defaults. The only shared state is the
 * config, which supplies the base URL and timeout.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    /// <summary>
    /// JsonUtility matches JSON keys to public field names exactly, so these snake_case names are
    /// the wire format, and renaming a field makes that value silently stay at its default.
    /// Timestamps such as last_played_at stay as strings and are not parsed here.
    /// </summary>
    [Serializable]
    public sealed class SocialUser
    {
        public string user_id;
        public string username;
        public bool online;
        public string presence;
        public string room_code;
        public string room_name;
        public string room_visibility;
        public bool is_friend;
        public bool is_blocked;
        public string last_played_at;
        public int matches_together;
    }

    [Serializable]
    public sealed class SocialFriendRequest
    {
        public string request_id;
        public string user_id;
        public string username;
        public string direction;
        public string created_at;
    }

    [Serializable]
    public sealed class SocialInvite
    {
        public string invite_id;
        public string invite_type;
        public string sender_user_id;
        public string sender_name;
        public string room_code;
        public string room_name;
        public string party_id;
        public string expires_at;
    }

    [Serializable]
    public sealed class SocialParty
    {
        public string party_id;
        public string leader_user_id;
        public string status;
        public SocialUser[] members;
    }

    /// <summary>
    /// Aggregate returned by the summary call, with each list carried as an array of the types
    /// above plus the current party and a notification count.
    /// </summary>
    [Serializable]
    public sealed class SocialSummary
    {
        public SocialUser[] friends;
        public SocialFriendRequest[] incoming_requests;
        public SocialFriendRequest[] outgoing_requests;
        public SocialUser[] recent_players;
        public SocialUser[] blocked;
        public SocialInvite[] invites;
        public SocialParty party;
        public int notification_count;
    }

    [Serializable]
    public sealed class SocialSearchData
    {
        public SocialUser[] users;
    }

    [Serializable]
    public sealed class SocialActionData
    {
        public bool saved;
        public string request_id;
        public string invite_id;
        public SocialParty party;
    }

    [Serializable]
    public sealed class SocialInviteResponseData
    {
        public bool accepted;
        public string invite_type;
        public string room_code;
        public string invite_token;
        public SocialParty party;
    }

    [Serializable]
    public sealed class SocialHeartbeatData
    {
        public int notification_count;
        public SocialParty party;
    }

    /// <summary>
    /// The five envelopes differ only in the type of data, so each response kind needs its own
    /// class for JsonUtility to read the nested object.
    /// </summary>
    [Serializable]
    public sealed class SocialSummaryEnvelope
    {
        public bool ok;
        public SocialSummary data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class SocialSearchEnvelope
    {
        public bool ok;
        public SocialSearchData data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class SocialActionEnvelope
    {
        public bool ok;
        public SocialActionData data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class SocialInviteResponseEnvelope
    {
        public bool ok;
        public SocialInviteResponseData data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class SocialHeartbeatEnvelope
    {
        public bool ok;
        public SocialHeartbeatData data;
        public AccountApiErrorBody error;
    }

    /// <summary>
    /// Request bodies are serialized with JsonUtility.ToJson. This one is shared by RequestFriend,
    /// Block and Unblock, which all send only a target_user_id.
    /// </summary>
    [Serializable]
    public sealed class SocialFriendTargetRequest
    {
        public string target_user_id;
    }

    [Serializable]
    public sealed class SocialFriendResponseRequest
    {
        public string request_id;
        public string action;
    }

    [Serializable]
    public sealed class SocialFriendRemoveRequest
    {
        public string friend_user_id;
    }

    [Serializable]
    public sealed class SocialInviteCreateRequest
    {
        public string recipient_user_id;
        public string invite_type;
        public string room_code;
    }

    [Serializable]
    public sealed class SocialInviteResponseRequest
    {
        public string invite_id;
        public string action;
    }

    /// <summary>
    /// Stateless apart from the config, so one instance can run several coroutines at once, each
    /// with its own request.
    /// </summary>
    public sealed class ShowdownSocialApi
    {
        /// <summary>
        /// Read on every Create call, not cached, so each request uses the config's current base
        /// URL and timeout.
        /// </summary>
        private readonly ShowdownAccountConfig _config;

        public ShowdownSocialApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Must be driven by StartCoroutine or yielded from another coroutine, otherwise no request
        /// is sent. done is optional and is invoked once, inside the using block, so the request is
        /// disposed only after the callback returns.
        /// </summary>
        public IEnumerator Summary(string token, Action<OnlineApiResult<SocialSummary>> done)
        {
            using (var request = Create("GET", "/social/summary", null, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSummary(request));
            }
        }

        /// <summary>
        /// Posts the literal "{}" so the body is non-blank, which makes Create attach an upload
        /// handler and the JSON Content-Type header.
        /// </summary>
        public IEnumerator Heartbeat(string token, Action<OnlineApiResult<SocialHeartbeatData>> done)
        {
            using (var request = Create("POST", "/social/heartbeat", "{}", token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseHeartbeat(request));
            }
        }

        public IEnumerator Search(string token, string query, Action<OnlineApiResult<SocialSearchData>> done)
        {
            // EscapeURL keeps characters such as spaces, '&' or '#' from breaking the query
            // string. A null query becomes empty and yields "?q=" with no value.
            string safeQuery = UnityWebRequest.EscapeURL(query ?? string.Empty);
            using (var request = Create("GET", "/social/search?q=" + safeQuery, null, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSearch(request));
            }
        }

        /// <summary>
        /// Yielding SendAction's IEnumerator makes Unity run that nested coroutine to completion
        /// before this one ends, so done fires from inside SendAction.
        /// </summary>
        public IEnumerator RequestFriend(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            var body = new SocialFriendTargetRequest { target_user_id = targetUserId };
            yield return SendAction("/social/friends/request", body, token, done);
        }

        /// <summary>
        /// The action string is forwarded to the server as given, with no validation here.
        /// </summary>
        public IEnumerator RespondFriend(string token, string requestId, string action, Action<OnlineApiResult<SocialActionData>> done)
        {
            var body = new SocialFriendResponseRequest { request_id = requestId, action = action };
            yield return SendAction("/social/friends/respond", body, token, done);
        }

        public IEnumerator RemoveFriend(string token, string friendUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            var body = new SocialFriendRemoveRequest { friend_user_id = friendUserId };
            yield return SendAction("/social/friends/remove", body, token, done);
        }

        public IEnumerator Block(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            var body = new SocialFriendTargetRequest { target_user_id = targetUserId };
            yield return SendAction("/social/block", body, token, done);
        }

        public IEnumerator Unblock(string token, string targetUserId, Action<OnlineApiResult<SocialActionData>> done)
        {
            var body = new SocialFriendTargetRequest { target_user_id = targetUserId };
            yield return SendAction("/social/unblock", body, token, done);
        }

        public IEnumerator Invite(string token, string recipientUserId, string inviteType, string roomCode, Action<OnlineApiResult<SocialActionData>> done)
        {
            // A null room code is replaced with an empty string, so the body always carries
            // room_code as a string.
            var body = new SocialInviteCreateRequest { recipient_user_id = recipientUserId, invite_type = inviteType, room_code = roomCode ?? string.Empty };
            yield return SendAction("/social/invites", body, token, done);
        }

        /// <summary>
        /// Cannot reuse SendAction, because the reply carries invite-specific data and must be
        /// parsed with ParseInviteResponse rather than ParseAction.
        /// </summary>
        public IEnumerator RespondInvite(string token, string inviteId, string action, Action<OnlineApiResult<SocialInviteResponseData>> done)
        {
            var body = new SocialInviteResponseRequest { invite_id = inviteId, action = action };
            using (var request = Create("POST", "/social/invites/respond", JsonUtility.ToJson(body), token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseInviteResponse(request));
            }
        }

        /// <summary>
        /// Sends "{}" like Heartbeat and reads the reply as a generic action result.
        /// </summary>
        public IEnumerator LeaveParty(string token, Action<OnlineApiResult<SocialActionData>> done)
        {
            using (var request = Create("POST", "/social/party/leave", "{}", token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseAction(request));
            }
        }

        /// <summary>
        /// T must be a serializable class instance for JsonUtility.ToJson to produce its fields.
        /// Every body-carrying action except RespondInvite funnels through here.
        /// </summary>
        private IEnumerator SendAction<T>(string path, T body, string token, Action<OnlineApiResult<SocialActionData>> done)
        {
            using (var request = Create("POST", path, JsonUtility.ToJson(body), token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseAction(request));
            }
        }

        private UnityWebRequest Create(string method, string path, string json, string token)
        {
            // The path is appended directly, so callers pass paths beginning with '/', and Search
            // embeds its query string in the path.
            var request = new UnityWebRequest(_config.NormalizedApiBaseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            // Enforces a floor of 8 seconds: a configured 3 becomes 8 and 20 stays 20. A
            // configured 0, which UnityWebRequest treats as no timeout, also becomes 8.
            request.timeout = Mathf.Max(8, _config.RequestTimeoutSeconds);
            request.SetRequestHeader("Accept", "application/json");
            // GET calls pass null, so they get neither an upload handler nor a Content-Type
            // header.
            if (!string.IsNullOrWhiteSpace(json))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }

            // A blank token sends the request without an Authorization header rather than failing
            // locally.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }

            return request;
        }

        /// <summary>
        /// result is Success only when the transfer completed without a protocol or connection
        /// error, and the status range check additionally rejects anything outside 2xx. For example
        /// 204 passes, while a 304 or a 404 falls through to Failure.
        /// </summary>
        private static bool Success(UnityWebRequest request)
        {
            return request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300;
        }

        /// <summary>
        /// Every parser follows the same shape: envelope reading happens only after a successful
        /// transfer, and a 2xx reply whose envelope is null, has ok false, or lacks data is still
        /// turned into a failure.
        /// </summary>
        private static OnlineApiResult<SocialSummary> ParseSummary(UnityWebRequest request)
        {
            if (Success(request))
            {
                var envelope = OnlineJson.Read<SocialSummaryEnvelope>(request.downloadHandler.text);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<SocialSummary>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<SocialSummary>(request);
        }

        private static OnlineApiResult<SocialHeartbeatData> ParseHeartbeat(UnityWebRequest request)
        {
            if (Success(request))
            {
                var envelope = OnlineJson.Read<SocialHeartbeatEnvelope>(request.downloadHandler.text);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<SocialHeartbeatData>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<SocialHeartbeatData>(request);
        }

        private static OnlineApiResult<SocialSearchData> ParseSearch(UnityWebRequest request)
        {
            if (Success(request))
            {
                var envelope = OnlineJson.Read<SocialSearchEnvelope>(request.downloadHandler.text);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<SocialSearchData>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<SocialSearchData>(request);
        }

        private static OnlineApiResult<SocialActionData> ParseAction(UnityWebRequest request)
        {
            if (Success(request))
            {
                var envelope = OnlineJson.Read<SocialActionEnvelope>(request.downloadHandler.text);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<SocialActionData>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<SocialActionData>(request);
        }

        private static OnlineApiResult<SocialInviteResponseData> ParseInviteResponse(UnityWebRequest request)
        {
            if (Success(request))
            {
                var envelope = OnlineJson.Read<SocialInviteResponseEnvelope>(request.downloadHandler.text);
                if (envelope != null && envelope.ok && envelope.data != null)
                {
                    return new OnlineApiResult<SocialInviteResponseData>(true, envelope.data, null, null, request.responseCode);
                }
            }

            return Failure<SocialInviteResponseData>(request);
        }

        /// <summary>
        /// Builds the failure result in layers. It starts from the fixed code
        /// "social_request_failed" and either Unity's error text or a generic message, then
        /// overrides each with the server's error body when present. For example, a 404 whose body
        /// is {"error":{"code":"not_found","message":"No such user"}} yields code "not_found" with
        /// that message. A 200 reply with ok false has no Unity error, so it shows "Social request
        /// failed." unless the body supplies one.
        /// </summary>
        private static OnlineApiResult<T> Failure<T>(UnityWebRequest request)
        {
            string code = "social_request_failed";
            string message = string.IsNullOrWhiteSpace(request.error) ? "Social request failed." : request.error;
            // The null-conditional covers a request with no download handler, and the empty
            // fallback skips body parsing entirely.
            string text = request.downloadHandler?.text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    // Reads with JsonUtility directly, unlike the success parsers, and any
                    // exception from malformed or non-JSON text, such as an HTML error page, is
                    // swallowed so the defaults remain.
                    var error = JsonUtility.FromJson<AccountApiErrorEnvelope>(text);
                    if (error?.error != null)
                    {
                        // Code and message are overridden independently, so a body carrying only a
                        // code keeps Unity's message text.
                        if (!string.IsNullOrWhiteSpace(error.error.code))
                        {
                            code = error.error.code;
                        }

                        if (!string.IsNullOrWhiteSpace(error.error.message))
                        {
                            message = error.error.message;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // data is default for T, null for these reference types, so callers should check the
            // success flag before reading it. The response code is passed through so callers can
            // tell, for example, 401 from 500.
            return new OnlineApiResult<T>(false, default, code, message, request.responseCode);
        }
    }
}
