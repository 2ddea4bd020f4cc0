/*
 * Keeps one account session for the whole run and performs guest play, login, registration,
 * renewal, profile reload and sign-out as coroutines against ShowdownAccountApi. The login,
 * registration, guest, sign-out and profile actions return at once while IsBusy is set. Their
 * routines set IsBusy, raise StateChanged, wait for the API coroutine, which hands its result to a
 * callback, then apply it and raise StateChanged again. Successful sign-ins go through ApplyAuth,
 * which sets the profile and tokens and may store the refresh token in PlayerPrefs, so Start can
 * renew that session on the next launch. A product user id given to SetCurrentEosProductUserId is
 * linked after sign-in and followed by a profile reload.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Showdown31
{
    /// <summary>
    /// Holds the signed-in account for every screen and runs the account calls. One instance lives
    /// for the whole session; every change is announced through StateChanged.
    /// </summary>
    public sealed class ShowdownAccountManager : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys: the trimmed username from the last successful login or registration,
        /// and the refresh token of a remembered session.
        /// </summary>
        private const string LastUsernameKey = "Showdown31.Account.LastUsername";
        private const string RefreshTokenKey = "Showdown31.Account.RefreshToken";

        /// <summary>
        /// The instance that won Awake; OnDestroy clears it so EnsureExists can find or make
        /// another.
        /// </summary>
        private static ShowdownAccountManager _instance;

        private ShowdownAccountConfig _config;
        private ShowdownAccountApi _api;
        /// <summary>
        /// Held in memory for every sign-in, but written to PlayerPrefs only under the conditions
        /// in ApplyAuth.
        /// </summary>
        private string _refreshToken;
        /// <summary>
        /// Not cleared by Logout, so the next account to sign in gets the same id linked; null or
        /// blank means no link is attempted.
        /// </summary>
        private string _eosProductUserId;
        private string _eosDeviceLabel;

        public event Action StateChanged;

        public ShowdownAccountProfile Profile { get; private set; }
        public string AccessToken { get; private set; }
        public string LastMessage { get; private set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// Needs both a profile and a non-blank token: ApplyAuth can keep an older profile when a
        /// reply has no account, but always takes the reply's token.
        /// </summary>
        public bool IsSignedIn => Profile != null && !string.IsNullOrWhiteSpace(AccessToken);
        public bool IsGuest => Profile != null && Profile.is_guest;
        public string DisplayName => Profile != null && Profile.username != null ? Profile.username : string.Empty;
        public string LastUsername => PlayerPrefs.GetString(LastUsernameKey, string.Empty);

        /// <summary>
        /// Loaded on first use from the shipped settings, so it is ready as soon as EnsureExists
        /// returns. Without the settings the defaults of ShowdownAccountConfig apply.
        /// </summary>
        public ShowdownAccountConfig Config
        {
            get
            {
                if (_config == null)
                {
                    // The asset must sit in a Resources folder under exactly this name to be
                    // found.
                    _config = Resources.Load<ShowdownAccountConfig>("ShowdownAccountConfig");
                    if (_config == null) _config = ScriptableObject.CreateInstance<ShowdownAccountConfig>();
                }
                return _config;
            }
        }

        private ShowdownAccountApi Api
        {
            get
            {
                // Created on first use, after Config has been loaded.
                if (_api == null) _api = new ShowdownAccountApi(Config);
                return _api;
            }
        }

        /// <summary>
        /// Checks the kept instance, then any manager in the loaded scenes, then adds one on a new
        /// object; AddComponent runs Awake at once, so the new one claims _instance and survives
        /// scene loads.
        /// </summary>
        public static ShowdownAccountManager EnsureExists()
        {
            if (_instance != null) return _instance;
            var existing = FindAnyObjectByType<ShowdownAccountManager>();
            if (existing != null) return existing;
            var host = new GameObject("31 SHOWDOWN - Account Manager");
            return host.AddComponent<ShowdownAccountManager>();
        }

        private void Awake()
        {
            // A second manager, for example one placed in a scene after EnsureExists made one,
            // removes its whole object.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// A remembered session is renewed with its stored refresh token.
        /// </summary>
        private void Start()
        {
            string stored = PlayerPrefs.GetString(RefreshTokenKey, string.Empty);
            // restoring is true here, so a 4xx reply deletes the stored token.
            if (Config.RememberSession && !string.IsNullOrWhiteSpace(stored) && !IsSignedIn && !IsBusy)
                StartCoroutine(AuthRoutine(done => Api.Refresh(stored, done), null, true));
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        public void PlayAsGuest()
        {
            if (IsBusy) return;
            StartCoroutine(AuthRoutine(done => Api.Guest(done), null, false));
        }

        public void Login(string username, string password)
        {
            // Ignored while another account call runs, so only one sign-in is ever in flight.
            if (IsBusy) return;
            StartCoroutine(AuthRoutine(done => Api.Login(username, password, done), username, false));
        }

        public void Register(string username, string password, string email)
        {
            if (IsBusy) return;
            StartCoroutine(AuthRoutine(done => Api.Register(username, password, email, done), username, false));
        }

        public void Logout()
        {
            // Needs a signed-in session, since the server call sends the current access token.
            if (IsBusy || !IsSignedIn) return;
            StartCoroutine(LogoutRoutine());
        }

        public void RefreshProfile()
        {
            if (IsBusy || !IsSignedIn) return;
            StartCoroutine(RefreshProfileRoutine());
        }

        /// <summary>
        /// Renews the access token with the refresh token and reports whether it worked. The
        /// account stays the same, so no StateChanged is raised.
        /// </summary>
        public IEnumerator RenewSessionRoutine(Action<bool> done)
        {
            // Without a refresh token in memory it reports false and makes no call.
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                done?.Invoke(false);
                yield break;
            }
            AccountApiResult<ShowdownAuthData> result = default;
            // If the callback never fires, result stays default, whose Success is false, so it
            // counts as a failure.
            yield return Api.Refresh(_refreshToken, value => result = value);
            if (result.Success) ApplyAuth(result.Value);
            done?.Invoke(result.Success);
        }

        /// <summary>
        /// Links the product user id to the signed-in account now, or to the next account that
        /// signs in.
        /// </summary>
        public void SetCurrentEosProductUserId(string productUserId, string deviceLabel)
        {
            _eosProductUserId = productUserId;
            _eosDeviceLabel = deviceLabel;
            // While nobody is signed in the ids are only stored; AuthRoutine links them after the
            // next successful sign-in.
            if (IsSignedIn) StartCoroutine(LinkEosRoutine());
        }

        /// <summary>
        /// call gets the callback that stores the result and returns the API coroutine to wait on;
        /// username is remembered only on success, and restoring marks the start-up renewal.
        /// </summary>
        private IEnumerator AuthRoutine(Func<Action<AccountApiResult<ShowdownAuthData>>, IEnumerator> call, string username, bool restoring)
        {
            IsBusy = true;
            LastMessage = string.Empty;
            // The first StateChanged lets screens show the busy state and drop the previous
            // message.
            StateChanged?.Invoke();
            AccountApiResult<ShowdownAuthData> result = default;
            yield return call(value => result = value);
            // Cleared before ApplyAuth and the final StateChanged, so listeners see IsBusy false
            // together with the new sign-in state.
            IsBusy = false;
            if (result.Success)
            {
                ApplyAuth(result.Value);
                if (!string.IsNullOrWhiteSpace(username))
                {
                    PlayerPrefs.SetString(LastUsernameKey, username.Trim());
                    PlayerPrefs.Save();
                }
            }
            else
            {
                // A 401 or 403 falls inside 400 to 499 and clears the stored token; a 500 keeps it
                // for another try.
                LastMessage = result.ErrorMessage;
                // A refused remembered session is forgotten; an unreachable server keeps it for
                // the next start.
                if (restoring && result.StatusCode >= 400 && result.StatusCode < 500) ForgetStoredSession();
            }
            StateChanged?.Invoke();
            // Linking starts only after the new access token is in place and listeners have been
            // told.
            if (result.Success && !string.IsNullOrWhiteSpace(_eosProductUserId)) StartCoroutine(LinkEosRoutine());
        }

        private IEnumerator LogoutRoutine()
        {
            IsBusy = true;
            StateChanged?.Invoke();
            // The session ends here whatever the server answers.
            yield return Api.Logout(AccessToken, value => { });
            // The state is cleared only after the call, because the call still needs the access
            // token.
            IsBusy = false;
            Profile = null;
            AccessToken = null;
            _refreshToken = null;
            ForgetStoredSession();
            LastMessage = "Signed out.";
            StateChanged?.Invoke();
        }

        private IEnumerator RefreshProfileRoutine()
        {
            IsBusy = true;
            StateChanged?.Invoke();
            AccountApiResult<ShowdownAccountProfile> result = default;
            // A 401 for a non-guest leads to one renewal and one retry; IsBusy stays set
            // throughout and the renewal itself raises no StateChanged.
            yield return Api.GetProfile(AccessToken, value => result = value);
            if (!result.Success && result.StatusCode == 401 && !IsGuest)
            {
                bool renewed = false;
                yield return RenewSessionRoutine(value => renewed = value);
                if (renewed) yield return Api.GetProfile(AccessToken, value => result = value);
            }
            IsBusy = false;
            // On failure the previous profile is kept and only LastMessage changes.
            if (result.Success) Profile = result.Value;
            LastMessage = result.Success ? string.Empty : result.ErrorMessage;
            StateChanged?.Invoke();
        }

        private IEnumerator LinkEosRoutine()
        {
            // Copied before the wait so the warning names the id actually sent, even if
            // SetCurrentEosProductUserId replaces it meanwhile; on success RefreshProfile is
            // called, which returns at once if another account action is busy.
            string productUserId = _eosProductUserId;
            AccountApiResult<bool> result = default;
            yield return Api.LinkEos(AccessToken, productUserId, _eosDeviceLabel, value => result = value);
            // The refreshed profile carries the new link in eos_links.
            if (result.Success) RefreshProfile();
            else Debug.LogWarning("31 Showdown EOS link failed for " + productUserId + ": " + result.ErrorMessage);
        }

        private void ApplyAuth(ShowdownAuthData data)
        {
            // A reply without an account keeps the current profile, but both tokens are replaced
            // every time and become null when the reply has no tokens.
            if (data.account != null) Profile = data.account;
            AccessToken = data.tokens != null ? data.tokens.access_token : null;
            _refreshToken = data.tokens != null ? data.tokens.refresh_token : null;
            // Guest sessions are temporary and never outlive a restart.
            if (Config.RememberSession && !IsGuest && !string.IsNullOrWhiteSpace(_refreshToken))
            {
                // Saved at once rather than left for PlayerPrefs to write later.
                PlayerPrefs.SetString(RefreshTokenKey, _refreshToken);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Used after a refused restore and on sign-out; it touches only PlayerPrefs, not the
        /// in-memory tokens.
        /// </summary>
        private static void ForgetStoredSession()
        {
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.Save();
        }
    }
}
