// A stand-in for the game's server: accounts and sessions (guest, register, login, refresh,
// logout, profile, EOS links, unranked stats). Held in memory only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Showdown31.GameServer
{
    /// <summary>Public fields are the profile as the client reads it (ShowdownAccountProfile).</summary>
    internal sealed class Account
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
        public List<EosLink> eos_links = new List<EosLink>();

        internal string Password;
        internal long LastSeenMs;
        internal readonly HashSet<string> ReportedMatches = new HashSet<string>();
        internal readonly RankedRecord Ranked = new RankedRecord();
        internal readonly HashSet<string> Friends = new HashSet<string>();
        internal readonly HashSet<string> Blocked = new HashSet<string>();
        internal readonly Dictionary<string, RecentPlayer> RecentPlayers = new Dictionary<string, RecentPlayer>();
        internal string PartyId;
    }

    internal sealed class EosLink
    {
        public string product_user_id;
        public string device_label;
        public string created_at;
        public string last_seen_at;
    }

    internal sealed class Session
    {
        internal string AccountId;
        internal string AccessToken;
        internal string RefreshToken;
        internal long AccessExpiresMs;
        internal long RefreshExpiresMs;
    }

    internal sealed partial class GameServerState
    {
        private const long RefreshLifetimeMs = 30L * 24 * 3600 * 1000;
        private static readonly Regex UsernamePattern = new Regex("^[A-Za-z0-9_]{3,20}$");

        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Session> _sessionsByAccess = new Dictionary<string, Session>();
        private readonly Dictionary<string, Session> _sessionsByRefresh = new Dictionary<string, Session>();

        private void AddAccountRoutes()
        {
            _routes["POST /auth/guest"] = Guest;
            _routes["POST /auth/register"] = Register;
            _routes["POST /auth/login"] = Login;
            _routes["POST /auth/refresh"] = Refresh;
            _routes["POST /auth/logout"] = Logout;
            _routes["GET /account/me"] = request => request.Account;
            _routes["POST /account/link-eos"] = LinkEos;
            _routes["POST /stats/report-unranked"] = ReportUnranked;
        }

        internal Account Authenticate(string token)
        {
            if (token.Length == 0 || !_sessionsByAccess.TryGetValue(token, out Session session))
            {
                throw new ApiError(401, "unauthorized", "Sign in again: the access token is missing or unknown.");
            }
            if (session.AccessExpiresMs <= NowMs())
            {
                throw new ApiError(401, "token_expired", "The access token has expired; refresh the session.");
            }
            Account account = _accounts[session.AccountId];
            account.LastSeenMs = NowMs();
            return account;
        }

        private Account FindAccountByName(string username)
        {
            return _accounts.Values.FirstOrDefault(account => string.Equals(account.username, username, StringComparison.OrdinalIgnoreCase));
        }

        private Account CreateAccount(string username, string password, string email, bool guest)
        {
            long now = NowMs();
            var account = new Account
            {
                id = (guest ? "g_" : "u_") + NewToken(8),
                username = username,
                email = email,
                created_at = Iso(now),
                last_login_at = Iso(now),
                is_guest = guest,
                Password = password,
                LastSeenMs = now
            };
            _accounts[account.id] = account;
            return account;
        }

        private object SignIn(Account account)
        {
            long now = NowMs();
            var session = new Session
            {
                AccountId = account.id,
                AccessToken = NewToken(24),
                RefreshToken = NewToken(24),
                AccessExpiresMs = now + _settings.AccessTokenSeconds * 1000L,
                RefreshExpiresMs = now + RefreshLifetimeMs
            };
            _sessionsByAccess[session.AccessToken] = session;
            _sessionsByRefresh[session.RefreshToken] = session;
            account.last_login_at = Iso(now);
            account.LastSeenMs = now;
            return new
            {
                account,
                tokens = new
                {
                    access_token = session.AccessToken,
                    refresh_token = session.RefreshToken,
                    access_expires_at = Iso(session.AccessExpiresMs),
                    refresh_expires_at = Iso(session.RefreshExpiresMs)
                }
            };
        }

        private object Guest(ApiRequest request)
        {
            string name = request.Str("requested_name");
            if (!UsernamePattern.IsMatch(name) || FindAccountByName(name) != null)
            {
                do
                {
                    name = "Guest" + Random.Shared.Next(1000, 100000);
                }
                while (FindAccountByName(name) != null);
            }
            return SignIn(CreateAccount(name, null, string.Empty, true));
        }

        private object Register(ApiRequest request)
        {
            string username = request.Str("username");
            string password = request.Str("password");
            string email = request.Str("email");
            if (!UsernamePattern.IsMatch(username))
            {
                throw new ApiError(400, "invalid_username", "A username is 3 to 20 letters, digits or underscores.");
            }
            if (password.Length < 6)
            {
                throw new ApiError(400, "invalid_password", "A password needs at least 6 characters.");
            }
            if (email.Length > 0 && !email.Contains('@'))
            {
                throw new ApiError(400, "invalid_email", "That email address is not valid.");
            }
            if (FindAccountByName(username) != null)
            {
                throw new ApiError(409, "username_taken", "That username is already taken.");
            }
            return SignIn(CreateAccount(username, password, email, false));
        }

        private object Login(ApiRequest request)
        {
            Account account = FindAccountByName(request.Str("username"));
            if (account == null || account.is_guest || account.Password != request.Str("password"))
            {
                throw new ApiError(403, "invalid_credentials", "Wrong username or password.");
            }
            return SignIn(account);
        }

        private object Refresh(ApiRequest request)
        {
            string token = request.Str("refresh_token");
            if (!_sessionsByRefresh.TryGetValue(token, out Session session) || session.RefreshExpiresMs <= NowMs())
            {
                throw new ApiError(401, "invalid_refresh_token", "The session has ended; sign in again.");
            }
            EndSession(session);
            return SignIn(_accounts[session.AccountId]);
        }

        private void EndSession(Session session)
        {
            _sessionsByAccess.Remove(session.AccessToken);
            _sessionsByRefresh.Remove(session.RefreshToken);
        }

        private object Logout(ApiRequest request)
        {
            _ = request.Account;
            EndSession(_sessionsByAccess[request.BearerToken]);
            return new { signed_out = true };
        }

        private object LinkEos(ApiRequest request)
        {
            Account account = request.Account;
            string productUserId = request.Str("product_user_id");
            if (productUserId.Length == 0)
            {
                throw new ApiError(400, "invalid_product_user_id", "product_user_id is required.");
            }
            string now = Iso(NowMs());
            EosLink link = account.eos_links.FirstOrDefault(item => item.product_user_id == productUserId);
            if (link == null)
            {
                link = new EosLink { product_user_id = productUserId, created_at = now };
                account.eos_links.Add(link);
            }
            link.device_label = request.Str("device_label");
            link.last_seen_at = now;
            return new { linked = true };
        }

        private object ReportUnranked(ApiRequest request)
        {
            Account account = request.Account;
            string matchId = request.Str("match_id");
            int placement = request.Int("placement");
            int playerCount = request.Int("player_count");
            if (matchId.Length == 0 || playerCount < 1 || placement < 1 || placement > playerCount)
            {
                throw new ApiError(400, "invalid_report", "A report needs a match_id and a placement within player_count.");
            }
            if (!account.ReportedMatches.Add(matchId))
            {
                throw new ApiError(409, "already_reported", "That match was already reported.");
            }
            account.matches_played++;
            account.matches_won += request.Bool("won") ? 1 : 0;
            account.rounds_played += Math.Max(0, request.Int("rounds_played"));
            account.perfect_thirty_ones += Math.Max(0, request.Int("perfect_thirty_ones"));
            account.knocks += Math.Max(0, request.Int("knocks"));
            account.successful_knocks += Math.Max(0, request.Int("successful_knocks"));
            account.times_on_honor += Math.Max(0, request.Int("times_on_honor"));
            account.highest_score = Math.Max(account.highest_score, Math.Min(31, request.Int("highest_score")));
            return new { saved = true };
        }
    }
}
