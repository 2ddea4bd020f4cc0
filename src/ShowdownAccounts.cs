/*
 * Wraps a JSON account web service for Unity: a config asset supplies the base address and
 * timeout, serializable classes mirror the request and response bodies, and ShowdownAccountApi
 * exposes coroutines for authentication, profile, session and stats calls. Each public coroutine
 * builds its JSON body once, then hands a request factory and a parser to SendWithRetry, which
 * sends, parses, retries transient failures and reports exactly one AccountApiResult through the
 * callback. Failed responses pass through Failure and FriendlyErrorMessage to get an error code
 * and a player-facing message. The only shared state is the config, which is read again for every
 * request built. The methods are iterators, so nothing is sent until the caller runs them as
 * coroutines.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Showdown31
{
    [CreateAssetMenu(fileName = "ShowdownAccountConfig", menuName = "31 Showdown/Account Config")]
    public sealed class ShowdownAccountConfig : ScriptableObject
    {
        [Tooltip("No trailing slash. The default expects the dedicated account subdomain.")]
        public string ApiBaseUrl = "https://api31.example/v1";

        [Min(5)]
        public int RequestTimeoutSeconds = 20;
        public bool RememberSession = true;

        /// <summary>
        /// Read on every request, so edits to ApiBaseUrl at runtime take effect on the next call.
        /// </summary>
        public string NormalizedApiBaseUrl
        {
            get
            {
                // Blank input falls back to the built-in default. Otherwise surrounding spaces and
                // every trailing slash are removed, so a value ending in "/v1//" becomes one
                // ending in "/v1".
                string value = string.IsNullOrWhiteSpace(ApiBaseUrl) ? "https://api31.example/v1" : ApiBaseUrl.Trim().TrimEnd('/');
                // Appends the version segment when it is missing: a base ending in "/api" becomes
                // "/api/v1", while a base already ending in "/V1" is kept as is because the check
                // ignores case.
                if (!value.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    value += "/v1";
                return value;
            }
        }
    }

    /// <summary>
    /// Field names are written in snake_case because JsonUtility maps JSON keys to field names
    /// exactly, so renaming a field breaks parsing for that key.
    /// </summary>
    [Serializable]
    public sealed class AccountApiErrorBody
    {
        public string code;
        public string message;
    }

    [Serializable]
    public sealed class AccountApiErrorEnvelope
    {
        public bool ok;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class ShowdownEosLink
    {
        public string product_user_id;
        public string device_label;
        public string created_at;
        public string last_seen_at;
    }

    [Serializable]
    public sealed class ShowdownAccountProfile
    {
        public string id;
        public string username;
        public string email;
        public string created_at;
        public string last_login_at;
        public int matches_played;
        public int matches_won;
        public int rounds_played;
        public int perfect_thirty_ones;
        public int knocks;
        public int successful_knocks;
        public int times_on_honor;
        public int highest_score;
        public int rank_points;
        public bool is_guest;
        public ShowdownEosLink[] eos_links;
    }

    [Serializable]
    public sealed class ShowdownAccountTokens
    {
        public string access_token;
        public string refresh_token;
        public string access_expires_at;
        public string refresh_expires_at;
    }

    [Serializable]
    public sealed class ShowdownAuthData
    {
        public ShowdownAccountProfile account;
        public ShowdownAccountTokens tokens;
    }

    [Serializable]
    public sealed class ShowdownAuthEnvelope
    {
        public bool ok;
        public ShowdownAuthData data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class ShowdownProfileEnvelope
    {
        public bool ok;
        public ShowdownAccountProfile data;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class ShowdownSimpleEnvelope
    {
        public bool ok;
        public AccountApiErrorBody error;
    }

    [Serializable]
    public sealed class GuestLoginRequest
    {
        public string requested_name;
    }

    [Serializable]
    public sealed class RegisterRequest
    {
        public string username;
        public string password;
        public string email;
    }

    [Serializable]
    public sealed class LoginRequest
    {
        public string username;
        public string password;
    }

    [Serializable]
    public sealed class RefreshRequest
    {
        public string refresh_token;
    }

    [Serializable]
    public sealed class EosLinkRequest
    {
        public string product_user_id;
        public string device_label;
    }

    [Serializable]
    public sealed class UnrankedMatchReportRequest
    {
        public string match_id;
        public int placement;
        public int player_count;
        public bool won;
        public int rounds_played;
        public int perfect_thirty_ones;
        public int knocks;
        public int successful_knocks;
        public int times_on_honor;
        public int highest_score;
    }

    /// <summary>
    /// Being a struct, a default instance has Success false and a null message, so an unset result
    /// reads as a failure.
    /// </summary>
    public readonly struct AccountApiResult<T>
    {
        public bool Success { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        public string ErrorMessage { get; }
        public long StatusCode { get; }

        public AccountApiResult(bool success, T value, string errorCode, string errorMessage, long statusCode)
        {
            Success = success;
            Value = value;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            StatusCode = statusCode;
        }
    }

    public sealed class ShowdownAccountApi
    {
        private readonly ShowdownAccountConfig _config;

        public ShowdownAccountApi(ShowdownAccountConfig config)
        {
            _config = config;
        }

        public IEnumerator Guest(Action<AccountApiResult<ShowdownAuthData>> completed)
        {
            var request = new GuestLoginRequest { requested_name = null };
            yield return SendAuth("POST", "/auth/guest", JsonUtility.ToJson(request), null, completed);
        }

        public IEnumerator Register(string username, string password, string email, Action<AccountApiResult<ShowdownAuthData>> completed)
        {
            // A blank email is sent as null rather than as an empty string; any other email is
            // trimmed first.
            var request = new RegisterRequest { username = username, password = password, email = string.IsNullOrWhiteSpace(email) ? null : email.Trim() };
            yield return SendAuth("POST", "/auth/register", JsonUtility.ToJson(request), null, completed);
        }

        public IEnumerator Login(string username, string password, Action<AccountApiResult<ShowdownAuthData>> completed)
        {
            var request = new LoginRequest { username = username, password = password };
            yield return SendAuth("POST", "/auth/login", JsonUtility.ToJson(request), null, completed);
        }

        public IEnumerator Refresh(string refreshToken, Action<AccountApiResult<ShowdownAuthData>> completed)
        {
            var request = new RefreshRequest { refresh_token = refreshToken };
            yield return SendAuth("POST", "/auth/refresh", JsonUtility.ToJson(request), null, completed);
        }

        public IEnumerator GetProfile(string accessToken, Action<AccountApiResult<ShowdownAccountProfile>> completed)
        {
            yield return SendWithRetry(() => CreateRequest("GET", "/account/me", null, accessToken), ParseProfile, completed);
        }

        public IEnumerator Logout(string accessToken, Action<AccountApiResult<bool>> completed)
        {
            // Logout sends a literal empty JSON object, so this POST carries a body and a
            // Content-Type header, unlike the body-less GET in GetProfile.
            yield return SendWithRetry(() => CreateRequest("POST", "/auth/logout", "{}", accessToken), ParseSimple, completed);
        }

        public IEnumerator LinkEos(string accessToken, string productUserId, string deviceLabel, Action<AccountApiResult<bool>> completed)
        {
            var request = new EosLinkRequest { product_user_id = productUserId, device_label = deviceLabel };
            // The body is serialized once outside the factory lambda, so every retry resends the
            // same payload.
            string json = JsonUtility.ToJson(request);
            yield return SendWithRetry(() => CreateRequest("POST", "/account/link-eos", json, accessToken), ParseSimple, completed);
        }

        public IEnumerator ReportUnranked(string accessToken, UnrankedMatchReportRequest payload, Action<AccountApiResult<bool>> completed)
        {
            string json = JsonUtility.ToJson(payload);
            yield return SendWithRetry(() => CreateRequest("POST", "/stats/report-unranked", json, accessToken), ParseSimple, completed);
        }

        private IEnumerator SendAuth(string method, string path, string json, string accessToken, Action<AccountApiResult<ShowdownAuthData>> completed)
        {
            yield return SendWithRetry(() => CreateRequest(method, path, json, accessToken), ParseAuth, completed);
        }

        /// <summary>
        /// The factory is called once per attempt, so each try gets a new request, and the using
        /// block disposes it. This also happens on the continue path after the retry wait.
        /// </summary>
        private IEnumerator SendWithRetry<T>(Func<UnityWebRequest> requestFactory, Func<UnityWebRequest, AccountApiResult<T>> parser, Action<AccountApiResult<T>> completed)
        {
            // The loop always runs at least once, so this default is always replaced before
            // completed is invoked.
            AccountApiResult<T> result = new AccountApiResult<T>();
            const int maxAttempts = 3;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                using (var request = requestFactory())
                {
                    yield return request.SendWebRequest();
                    result = parser(request);
                    // Only failures that ShouldRetry accepts are repeated, and never after the
                    // third attempt. A 200 response whose envelope has ok false fails without a
                    // retry.
                    if (!result.Success && ShouldRetry(request) && attempt < maxAttempts - 1)
                    {
                        Debug.LogWarning("31 Showdown account request retry " + (attempt + 1) + " for " + request.url + " after " + request.responseCode + " / " + request.error);
                        // Waits 0.5 s after the first attempt and 1.25 s after the second. Real
                        // time is used, so a paused Time.timeScale does not stall the retry.
                        yield return new WaitForSecondsRealtime(attempt == 0 ? 0.5f : 1.25f);
                        continue;
                    }
                    break;
                }
            }
            // Logs only the final outcome after all attempts; the callback receives that same last
            // result.
            if (!result.Success)
                Debug.LogError("31 Showdown account request failed. Status=" + result.StatusCode + ", Code=" + result.ErrorCode + ", Message=" + result.ErrorMessage);
            completed?.Invoke(result);
        }

        /// <summary>
        /// Retries transport-level failures plus 408, 425, 429 and every code of 500 or above.
        /// Other 4xx codes, such as 401 for a bad login, are returned at once.
        /// </summary>
        private static bool ShouldRetry(UnityWebRequest request)
        {
            if (request == null)
                return false;
            return request.result == UnityWebRequest.Result.ConnectionError ||
                   request.result == UnityWebRequest.Result.DataProcessingError ||
                   request.responseCode == 408 ||
                   request.responseCode == 425 ||
                   request.responseCode == 429 ||
                   request.responseCode >= 500;
        }

        private UnityWebRequest CreateRequest(string method, string path, string json, string accessToken)
        {
            var request = new UnityWebRequest(_config.NormalizedApiBaseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            // The [Min] attribute only constrains the inspector, so a lower value set from code is
            // still clamped to 5 seconds here.
            request.timeout = Mathf.Max(5, _config.RequestTimeoutSeconds);
            request.SetRequestHeader("Accept", "application/json");
            // A null or blank json, as passed by GetProfile, gets neither an upload handler nor a
            // Content-Type header.
            if (!string.IsNullOrWhiteSpace(json))
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(body);
                request.SetRequestHeader("Content-Type", "application/json");
            }
            // The auth endpoints pass a null token, so they are sent without an Authorization
            // header.
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            return request;
        }

        private static AccountApiResult<ShowdownAuthData> ParseAuth(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success)
            {
                var envelope = OnlineJson.Read<ShowdownAuthEnvelope>(raw);
                // Success needs three things: a transport-level success, an ok flag set to true,
                // and a non-null data object. Without data the call counts as a failure even when
                // the HTTP status is 200.
                if (envelope != null && envelope.ok && envelope.data != null)
                    return new AccountApiResult<ShowdownAuthData>(true, envelope.data, null, null, request.responseCode);
            }
            return Failure<ShowdownAuthData>(request, raw);
        }

        private static AccountApiResult<ShowdownAccountProfile> ParseProfile(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success)
            {
                var envelope = OnlineJson.Read<ShowdownProfileEnvelope>(raw);
                if (envelope != null && envelope.ok && envelope.data != null)
                    return new AccountApiResult<ShowdownAccountProfile>(true, envelope.data, null, null, request.responseCode);
            }
            return Failure<ShowdownAccountProfile>(request, raw);
        }

        private static AccountApiResult<bool> ParseSimple(UnityWebRequest request)
        {
            string raw = request.downloadHandler?.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success)
            {
                var envelope = OnlineJson.Read<ShowdownSimpleEnvelope>(raw);
                // Only the ok flag is checked, because these endpoints return no payload. The
                // Value true carries no further meaning.
                if (envelope != null && envelope.ok)
                    return new AccountApiResult<bool>(true, true, null, null, request.responseCode);
            }
            return Failure<bool>(request, raw);
        }

        /// <summary>
        /// Starts from "network_error" and the transport error text, or a generic message when that
        /// text is blank. A non-blank error code or message from the server's error envelope then
        /// replaces either default field by field.
        /// </summary>
        private static AccountApiResult<T> Failure<T>(UnityWebRequest request, string raw)
        {
            string code = "network_error";
            string message = string.IsNullOrWhiteSpace(request.error) ? "The server request failed." : request.error;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                // A body that is not valid JSON, such as an HTML error page, is ignored here, and
                // the defaults above are kept.
                try
                {
                    var envelope = JsonUtility.FromJson<AccountApiErrorEnvelope>(raw);
                    if (envelope?.error != null)
                    {
                        code = string.IsNullOrWhiteSpace(envelope.error.code) ? code : envelope.error.code;
                        message = string.IsNullOrWhiteSpace(envelope.error.message) ? message : envelope.error.message;
                    }
                }
                catch (Exception) { }
            }
            // This runs after the server message has been read, so for the status codes handled
            // there, the mapped text replaces whatever the server said.
            message = FriendlyErrorMessage(request, message);
            return new AccountApiResult<T>(false, default(T), code, message, request.responseCode);
        }

        /// <summary>
        /// The checks run in order, and the first match wins. So 521 to 524 get their own text
        /// before the general check for 500 and above: 503 yields "temporarily unavailable", while
        /// 522 yields "unreachable".
        /// </summary>
        private static string FriendlyErrorMessage(UnityWebRequest request, string original)
        {
            string safe = original ?? string.Empty;
            // This matches either the status code or any message containing the substring "526",
            // so a server message that happens to include those digits also gets this text.
            if (request.responseCode == 526 || safe.IndexOf("526", StringComparison.OrdinalIgnoreCase) >= 0)
                return "ONLINE SERVER SSL IS NOT READY YET. FINISH THE API31 DOMAIN/CERTIFICATE SETUP.";
            if (request.responseCode == 521 || request.responseCode == 522 || request.responseCode == 523 || request.responseCode == 524)
                return "THE ONLINE SERVER IS CURRENTLY UNREACHABLE. TRY AGAIN AFTER THE SERVER IS ONLINE.";
            if (request.responseCode == 404)
                return "ONLINE API ROUTE NOT FOUND. THE CLIENT EXPECTS THE /V1 API.";
            if (request.responseCode >= 500)
                return "THE ONLINE SERVER IS TEMPORARILY UNAVAILABLE. PLEASE TRY AGAIN.";
            // Code 0 means no HTTP response arrived, and it is grouped with connection errors.
            if (request.result == UnityWebRequest.Result.ConnectionError || request.responseCode == 0)
                return "COULD NOT REACH THE ONLINE SERVER. CHECK YOUR CONNECTION OR SERVER STATUS.";
            // Raw status-line texts that start with "HTTP/" are replaced with a generic sentence.
            // Any other non-blank message, for example a server message returned with a 401,
            // passes through unchanged.
            if (safe.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                return "THE ONLINE REQUEST COULD NOT BE COMPLETED.";
            return string.IsNullOrWhiteSpace(safe) ? "THE ONLINE REQUEST COULD NOT BE COMPLETED." : safe;
        }
    }
}
