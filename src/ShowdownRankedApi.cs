/*
 * Wraps the ranked matchmaking HTTP endpoints: profile lookup, starting a search, polling its
 * status, cancelling it and voting in a ranked room. Each public method is a coroutine the caller
 * must run with StartCoroutine. It builds a request through Create, waits for it, passes one
 * result to the callback, and disposes the request when the using block ends. Results go through
 * IsSuccess and a typed parser, and every non-success path goes through Failure, which prefers the
 * server's error code and message over generic defaults. Search and Status share ParseSearch and
 * return the same data shape.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    public sealed class ShowdownRankedApi
    {
        /// <summary>
        /// Supplies the base URL and the timeout for every request.
        /// </summary>
        private readonly ShowdownAccountConfig _config;

        public ShowdownRankedApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        public IEnumerator Profile(string token, Action<OnlineApiResult<RankedProfile>> done)
        {
            // Sent as a GET with a null body, so Create attaches no upload handler and no
            // Content-Type header.
            using (var request = Create("GET", "/ranked/profile", null, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseProfile(request));
            }
        }

        public IEnumerator Search(string token, Action<OnlineApiResult<RankedSearchData>> done)
        {
            // party_id falls back to an empty string when there is no social overlay instance or
            // no current party, so the field is always sent.
            var body = UnityEngine.JsonUtility.ToJson(new RankedSearchRequest
            {
                mode = "standard",
                party_id = ShowdownSocialOverlay.Instance?.CurrentPartyId ?? string.Empty,
                device_hash = ShowdownRankedIdentity.DeviceHash,
                instance_id = ShowdownRankedIdentity.InstanceId,
                card_back_key = ShowdownVisuals.SelectedCardBackKey,
            });
            using (var request = Create("POST", "/ranked/search", body, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSearch(request));
            }
        }

        public IEnumerator Status(string token, Action<OnlineApiResult<RankedSearchData>> done)
        {
            // Status and Cancel identify the search only by device hash and instance id, the same
            // pair that Search sends.
            var body = UnityEngine.JsonUtility.ToJson(new RankedStatusRequest
            {
                device_hash = ShowdownRankedIdentity.DeviceHash,
                instance_id = ShowdownRankedIdentity.InstanceId,
            });
            using (var request = Create("POST", "/ranked/status", body, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseSearch(request));
            }
        }

        public IEnumerator Cancel(string token, Action<OnlineApiResult<bool>> done)
        {
            var body = UnityEngine.JsonUtility.ToJson(new RankedStatusRequest
            {
                device_hash = ShowdownRankedIdentity.DeviceHash,
                instance_id = ShowdownRankedIdentity.InstanceId,
            });
            using (var request = Create("POST", "/ranked/cancel", body, token))
            {
                yield return request.SendWebRequest();
                // Cancel counts any transport success with a 2xx code as done and does not read
                // the response body.
                if (IsSuccess(request))
                    done?.Invoke(new OnlineApiResult<bool>(true, true, null, null,
                        request.responseCode));
                else
                    done?.Invoke(Failure<bool>(request));
            }
        }

        public IEnumerator Vote(string token, string code, bool vote,
            Action<OnlineApiResult<OnlineRoomState>> done)
        {
            var body = UnityEngine.JsonUtility.ToJson(new RankedVoteRequest
            {
                code = code,
                vote = vote,
            });
            using (var request = Create("POST", "/ranked/vote", body, token))
            {
                yield return request.SendWebRequest();
                done?.Invoke(ParseRoom(request));
            }
        }

        private UnityWebRequest Create(string method, string path, string json, string token)
        {
            // The path is appended directly to the normalized base URL, and each caller's path
            // starts with a slash.
            var request = new UnityWebRequest(_config.NormalizedApiBaseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            // The timeout is never below ten seconds: a configured 5 becomes 10, while 30 stays
            // 30.
            request.timeout = Mathf.Max(10, _config.RequestTimeoutSeconds);
            request.SetRequestHeader("Accept", "application/json");
            // Blank JSON leaves the request without a body or a Content-Type header.
            if (!string.IsNullOrWhiteSpace(json))
            {
                request.uploadHandler = new UploadHandlerRaw(
                    Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            // A blank token sends the request without an Authorization header rather than with an
            // empty bearer value.
            if (!string.IsNullOrWhiteSpace(token))
                request.SetRequestHeader("Authorization", "Bearer " + token);
            return request;
        }

        private static OnlineApiResult<RankedProfile> ParseProfile(
            UnityWebRequest request)
        {
            if (IsSuccess(request))
            {
                var parsed = OnlineJson.Read<RankedProfileEnvelope>(
                    request.downloadHandler.text);
                // A 2xx reply still fails unless the envelope parses, reports ok and carries data;
                // otherwise Failure builds the error from the same response.
                if (parsed != null && parsed.ok && parsed.data != null)
                    return new OnlineApiResult<RankedProfile>(true, parsed.data,
                        null, null, request.responseCode);
            }
            return Failure<RankedProfile>(request);
        }

        private static OnlineApiResult<RankedSearchData> ParseSearch(
            UnityWebRequest request)
        {
            if (IsSuccess(request))
            {
                var parsed = OnlineJson.Read<RankedSearchEnvelope>(
                    request.downloadHandler.text);
                if (parsed != null && parsed.ok && parsed.data != null)
                    return new OnlineApiResult<RankedSearchData>(true, parsed.data,
                        null, null, request.responseCode);
            }
            return Failure<RankedSearchData>(request);
        }

        private static OnlineApiResult<OnlineRoomState> ParseRoom(
            UnityWebRequest request)
        {
            if (IsSuccess(request))
            {
                var parsed = OnlineJson.Read<OnlineRoomEnvelope>(
                    request.downloadHandler.text);
                if (parsed != null && parsed.ok && parsed.data != null)
                    return new OnlineApiResult<OnlineRoomState>(true, parsed.data,
                        null, null, request.responseCode);
            }
            return Failure<OnlineRoomState>(request);
        }

        private static bool IsSuccess(UnityWebRequest request)
        {
            // Requires both a completed transport and a status from 200 to 299; for example, 204
            // passes and 404 does not.
            return request.result == UnityWebRequest.Result.Success &&
                request.responseCode >= 200 && request.responseCode < 300;
        }

        private static OnlineApiResult<T> Failure<T>(UnityWebRequest request)
        {
            // These defaults stand unless the transport error or the response body supplies
            // something more specific.
            var code = "ranked_request_failed";
            var message = string.IsNullOrWhiteSpace(request.error)
                ? "Ranked request failed."
                : request.error;
            // The body is read even on HTTP errors because the server's error envelope can carry a
            // more specific code and message than request.error.
            var text = request.downloadHandler?.text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // A body that is not JSON, such as an HTML error page, can make parsing throw; the
                // exception is swallowed so the defaults survive.
                try
                {
                    var parsed = UnityEngine.JsonUtility.FromJson<AccountApiErrorEnvelope>(
                        text);
                    if (parsed?.error != null)
                    {
                        if (!string.IsNullOrWhiteSpace(parsed.error.code))
                            code = parsed.error.code;
                        if (!string.IsNullOrWhiteSpace(parsed.error.message))
                            message = parsed.error.message;
                    }
                }
                catch (Exception)
                {
                }
            }
            // The failure keeps the HTTP status code, so callers can tell a rejected request such
            // as a 401 apart from a network failure.
            return new OnlineApiResult<T>(false, default(T), code, message,
                request.responseCode);
        }
    }
}
