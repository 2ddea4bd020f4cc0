/*
 * Builds and runs a persistent account UI: a screen-space canvas under a host that survives scene
 * loads, a top-right button, and a modal overlay that shows either a sign-in, register and guest
 * form or the signed-in casual and ranked stats. Create makes the host after the first scene
 * loads, and Awake keeps a single instance. Start takes the account manager, subscribes Refresh to
 * its StateChanged event and builds the widgets. Refresh repaints everything from manager state
 * and drops cached ranked data when the signed-in account id changes. Ranked data is fetched by
 * one coroutine at a time and cached together with the account id it belongs to.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Order 100 makes this component's event functions run after those of components left at the
    /// default order 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class ShowdownAccountOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake, and cleared only when that same instance is
        /// destroyed.
        /// </summary>
        public static ShowdownAccountOverlay Instance { get; private set; }

        private ShowdownAccountManager _manager;
        private ShowdownRankedApi _rankedApi;
        private RectTransform _canvasRoot;
        private GameObject _overlay;
        private Button _accountButton;
        private Text _accountButtonText;
        private Text _status;
        private Text _profileText;
        private Text _signOutButtonText;
        private GameObject _rankedStatsRoot;
        private Image _rankedIcon;
        private Text _rankedRankText;
        private Text _rankedStatsText;
        private Image _rankedProgressFill;
        private Text _rankedProgressText;
        /// <summary>
        /// Cached ranked reply. RenderRankedStats draws from it, and Refresh clears it when the
        /// account changes.
        /// </summary>
        private RankedProfile _rankedProfile;
        /// <summary>
        /// Id of the account that _rankedProfile belongs to, or empty when nothing is cached. It is
        /// compared ordinally against the current profile id.
        /// </summary>
        private string _rankedProfileAccountId = string.Empty;
        /// <summary>
        /// Blocks overlapping fetches. A request made while one is running is dropped rather than
        /// queued.
        /// </summary>
        private bool _rankedRefreshInFlight;
        private InputField _username;
        private InputField _password;
        private InputField _email;
        private GameObject _signedOutContent;
        private GameObject _signedInContent;
        /// <summary>
        /// Holds the requested button state so that a SetButtonVisible call made before BuildButton
        /// runs is still applied when the button is created.
        /// </summary>
        private bool _buttonRequestedVisible = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Skips creation when any overlay already exists, for example one placed in a scene.
            // AddComponent then runs Awake at once.
            if (FindAnyObjectByType<ShowdownAccountOverlay>() != null) return;
            var host = new GameObject("31 SHOWDOWN - Account UI");
            DontDestroyOnLoad(host);
            host.AddComponent<ShowdownAccountOverlay>();
        }

        private void Awake()
        {
            // A second overlay destroys its whole GameObject and returns before touching Instance.
            // Its OnDestroy then changes nothing, because it has no manager and is not Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Also covers an instance placed in a scene rather than made by Create.
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            // Refresh is subscribed before any widget exists. Its guard on _accountButtonText
            // makes state events that arrive before the build a no-op.
            _manager = ShowdownAccountManager.EnsureExists();
            _rankedApi = new ShowdownRankedApi(_manager.Config);
            _manager.StateChanged += Refresh;
            StartCoroutine(BuildWhenCanvasReady());
        }

        private void OnDestroy()
        {
            // Unsubscribes so the manager does not call Refresh on a destroyed component.
            if (_manager != null) _manager.StateChanged -= Refresh;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Mirrors the state onto the social overlay's button, so both corner buttons show or hide
        /// together. An overlay that is already open stays open.
        /// </summary>
        public void SetButtonVisible(bool visible)
        {
            _buttonRequestedVisible = visible;
            if (_accountButton != null) _accountButton.gameObject.SetActive(visible);

            var social = ShowdownSocialOverlay.Instance;
            if (social != null) social.SetButtonVisible(visible);
        }

        /// <summary>
        /// False until BuildOverlay has created _overlay.
        /// </summary>
        public bool IsOpen => _overlay != null && _overlay.activeSelf;

        public void OpenAccount()
        {
            var social = ShowdownSocialOverlay.Instance;
            // Closes the social overlay first so the two panels never stack on screen.
            if (social != null) social.Close();
            Open();
        }

        public void CloseAccount()
        {
            Close();
        }

        /// <summary>
        /// Everything is built in the coroutine's first step, inside the StartCoroutine call, with
        /// no wait. The canvas must come first because the button and overlay parent to
        /// _canvasRoot. The overlay is created after the button so it sits above it. Refresh runs
        /// last, once every field it writes exists.
        /// </summary>
        private IEnumerator BuildWhenCanvasReady()
        {
            BuildPersistentCanvas();
            BuildButton();
            BuildOverlay();
            Refresh();
            yield break;
        }

        // The account service belongs to the root persistent canvas so it
        // remains visible on non-game scenes and during scene transitions.
        private void BuildPersistentCanvas()
        {
            // Keeps the method idempotent, so a second call reuses the existing canvas.
            if (_canvasRoot != null) return;
            var canvasHost = new GameObject("31 SHOWDOWN - Persistent Account Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parenting to the persistent host makes the canvas share its lifetime.
            canvasHost.transform.SetParent(transform, false);
            var canvas = canvasHost.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that have a lower sorting order.
            canvas.sortingOrder = 500;
            canvas.pixelPerfect = false;
            var scaler = canvasHost.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 0.5 blends width and height on a log scale. At 2560x1080 the width ratio
            // is 1.333 and the height ratio is 1, giving a scale of about sqrt(1.333), or 1.155.
            scaler.matchWidthOrHeight = 0.5f;
            _canvasRoot = canvasHost.GetComponent<RectTransform>();
        }

        private void BuildButton()
        {
            _accountButton = UIFactory.CreateButton(_canvasRoot, "ACCOUNT", OpenAccount, UIFactory.PanelSoft, new Vector2(286f, 44f));
            var rect = _accountButton.GetComponent<RectTransform>();
            // The top-right anchor and pivot, with the (-330, -56) position, put the button's
            // right edge 330 reference units from the right and its top 56 units below the top.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-330f, -56f);
            _accountButtonText = _accountButton.GetComponentInChildren<Text>();
            _accountButtonText.fontSize = 16;
            // Draws above earlier canvas children. The overlay, built afterwards, still ends up
            // above the button.
            _accountButton.transform.SetAsLastSibling();
            _accountButton.gameObject.SetActive(_buttonRequestedVisible);
        }

        private void BuildOverlay()
        {
            // A full-canvas backdrop, 84% opaque black, that serves as the root toggled by Open
            // and Close.
            var back = UIFactory.CreatePanel(_canvasRoot, "Account Backdrop", new Color(0f, 0f, 0f, .84f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = back.gameObject;
            // Offsets of ±455 and ±375 around a centred anchor give a 910x750 panel.
            var panel = UIFactory.CreatePanel(back.transform, "Account Panel", UIFactory.Panel, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-455f, -375f), new Vector2(455f, 375f));
            var title = UIFactory.CreateText(panel.transform, "Title", "31 SHOWDOWN ACCOUNT", 43, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 642f);
            title.rectTransform.offsetMax = new Vector2(-30f, -26f);
            _status = UIFactory.CreateText(panel.transform, "Status", "", 18, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            _status.rectTransform.offsetMin = new Vector2(45f, 598f);
            _status.rectTransform.offsetMax = new Vector2(-45f, -76f);

            // Both content panels share the same 750x450 rect. Refresh activates exactly one of
            // them.
            _signedOutContent = BuildSignedOut(panel.transform);
            _signedInContent = BuildSignedIn(panel.transform);

            var close = UIFactory.CreateButton(panel.transform, "CLOSE", Close, UIFactory.PanelSoft, new Vector2(250f, 54f));
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(.5f, 0f);
            closeRect.pivot = new Vector2(.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0f, 20f);
            // The overlay starts hidden until OpenAccount is called.
            _overlay.SetActive(false);
        }

        private GameObject BuildSignedOut(Transform parent)
        {
            var content = UIFactory.CreatePanel(parent, "Signed Out Content", new Color(1, 1, 1, .035f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-375f, -225f), new Vector2(375f, 225f));
            // The inputs sit 70 units apart at y 145, 75 and 5. With a height of 54, that leaves a
            // 16-unit gap between them.
            _username = CreateInput(content.transform, "Username", "Username", new Vector2(0f, 145f), false);
            _password = CreateInput(content.transform, "Password", "Password", new Vector2(0f, 75f), true);
            _email = CreateInput(content.transform, "Email", "Recovery email (optional)", new Vector2(0f, 5f), false);

            UIFactory.CreateButton(content.transform, "SIGN IN", SignIn, UIFactory.Accent, new Vector2(292f, 56f));
            // The lookup depends on CreateButton naming the object as its label plus " Button".
            // The two 292-wide buttons centred at x ±157 leave a 22-unit gap between them.
            UIFactory.SetCenteredRect(content.transform.Find("SIGN IN Button").GetComponent<RectTransform>(), new Vector2(-157f, -80f), new Vector2(292f, 56f));
            UIFactory.CreateButton(content.transform, "CREATE ACCOUNT", Register, new Color32(46, 112, 184, 255), new Vector2(292f, 56f));
            UIFactory.SetCenteredRect(content.transform.Find("CREATE ACCOUNT Button").GetComponent<RectTransform>(), new Vector2(157f, -80f), new Vector2(292f, 56f));
            // A width of 606 (292 + 22 + 292) spans exactly under both buttons above.
            var guestButton = UIFactory.CreateButton(content.transform, "PLAY AS GUEST", PlayAsGuest, UIFactory.PanelSoft, new Vector2(606f, 52f));
            UIFactory.SetCenteredRect(guestButton.GetComponent<RectTransform>(), new Vector2(0f, -145f), new Vector2(606f, 52f));
            var note = UIFactory.CreateText(content.transform, "Guest Note", "Guest names are generated automatically. Guest stats, rewards and progress are not saved.",
                16, UIFactory.Muted, TextAnchor.LowerCenter, FontStyle.Normal);
            note.rectTransform.offsetMin = new Vector2(35f, 12f);
            note.rectTransform.offsetMax = new Vector2(-35f, -397f);
            return content.gameObject;
        }

        private GameObject BuildSignedIn(Transform parent)
        {
            var content = UIFactory.CreatePanel(parent, "Signed In Content", new Color(1, 1, 1, .035f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-375f, -225f), new Vector2(375f, 225f));
            // Keep two fixed grid boxes: CASUAL STATS on the left and RANKED STATS
            // on the right. Rank text must not push this layout out of place.
            var casualStats = UIFactory.CreatePanel(content.transform, "Casual Stats", new Color(1, 1, 1, .035f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Two 350x330 boxes centred at x ±185 leave a 20-unit gap. Their fixed sizes keep the
            // grid in place regardless of how long the text is.
            UIFactory.SetCenteredRect(casualStats.rectTransform, new Vector2(-185f, 28f), new Vector2(350f, 330f));
            var casualTitle = UIFactory.CreateText(casualStats.transform, "Casual Title", "ACCOUNT / CASUAL STATS", 17, UIFactory.Muted,
                TextAnchor.UpperCenter, FontStyle.Bold);
            casualTitle.rectTransform.offsetMin = new Vector2(14f, 292f);
            casualTitle.rectTransform.offsetMax = new Vector2(-14f, -12f);
            _profileText = UIFactory.CreateText(casualStats.transform, "Profile", "", 18, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            _profileText.rectTransform.offsetMin = new Vector2(22f, 18f);
            _profileText.rectTransform.offsetMax = new Vector2(-22f, -48f);

            var rankedStats = UIFactory.CreatePanel(content.transform, "Ranked Stats", new Color(1, 1, 1, .035f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            _rankedStatsRoot = rankedStats.gameObject;
            UIFactory.SetCenteredRect(rankedStats.rectTransform, new Vector2(185f, 28f), new Vector2(350f, 330f));
            var rankedTitle = UIFactory.CreateText(rankedStats.transform, "Ranked Title", "RANKED STATS", 17, UIFactory.Muted,
                TextAnchor.UpperCenter, FontStyle.Bold);
            rankedTitle.rectTransform.offsetMin = new Vector2(14f, 292f);
            rankedTitle.rectTransform.offsetMax = new Vector2(-14f, -12f);

            // Shows the Unranked art until a ranked reply arrives.
            _rankedIcon = UIFactory.CreateSpriteImage(
                rankedStats.transform,
                "Rank Icon",
                ShowdownRankedArt.Load("Ranks/Unranked"),
                Color.white,
                new Vector2(.5f, .5f),
                new Vector2(.5f, .5f),
                Vector2.zero,
                Vector2.zero,
                true);
            UIFactory.SetCenteredRect(_rankedIcon.rectTransform, new Vector2(-95f, 75f), new Vector2(112f, 112f));
            // Clicks pass through the decorative icon.
            _rankedIcon.raycastTarget = false;
            _rankedRankText = UIFactory.CreateText(rankedStats.transform, "Rank Label", "LOADING RANK...", 19, UIFactory.Gold,
                TextAnchor.UpperLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankedRankText.rectTransform, new Vector2(72f, 102f), new Vector2(190f, 56f));
            _rankedStatsText = UIFactory.CreateText(rankedStats.transform, "Ranked Numbers", string.Empty, 15, Color.white,
                TextAnchor.UpperLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankedStatsText.rectTransform, new Vector2(72f, 15f), new Vector2(190f, 118f));

            // Compact progress meter centered under the ranked rank/stat area.
            var rankBar = UIFactory.CreatePanel(rankedStats.transform, "Rank Progress Back", new Color32(7, 14, 18, 255),
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // A 304-wide track. The fill is inset 3 units on each side, so the drawable width is
            // 298, the constant used by SetRankProgress.
            UIFactory.SetCenteredRect(rankBar.rectTransform, new Vector2(0f, -102f), new Vector2(304f, 24f));
            _rankedProgressFill = UIFactory.CreateFlatImage(rankBar.transform, "Rank Progress Fill", UIFactory.Accent,
                new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            // Both anchors sit on the left edge, so the fill's width comes only from its offsets.
            // With both x offsets at 3, it starts empty.
            _rankedProgressFill.rectTransform.pivot = new Vector2(0f, .5f);
            _rankedProgressFill.rectTransform.anchorMin = new Vector2(0f, 0f);
            _rankedProgressFill.rectTransform.anchorMax = new Vector2(0f, 1f);
            _rankedProgressFill.rectTransform.offsetMin = new Vector2(3f, 3f);
            _rankedProgressFill.rectTransform.offsetMax = new Vector2(3f, -3f);
            _rankedProgressFill.raycastTarget = false;
            _rankedProgressText = UIFactory.CreateText(rankedStats.transform, "Rank Progress Label", "RANK PROGRESS", 13, UIFactory.Muted,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankedProgressText.rectTransform, new Vector2(0f, -137f), new Vector2(318f, 34f));

            var refresh = UIFactory.CreateButton(content.transform, "REFRESH", RefreshAllStats, UIFactory.PanelSoft, new Vector2(270f, 54f));
            UIFactory.SetCenteredRect(refresh.GetComponent<RectTransform>(), new Vector2(-185f, -174f), new Vector2(270f, 54f));
            // The lambda reads _manager when clicked, not when built.
            var signOut = UIFactory.CreateButton(content.transform, "LOG OUT", () => _manager.Logout(), UIFactory.Danger, new Vector2(330f, 54f));
            _signOutButtonText = signOut.GetComponentInChildren<Text>();
            _signOutButtonText.fontSize = 17;
            UIFactory.SetCenteredRect(signOut.GetComponent<RectTransform>(), new Vector2(170f, -174f), new Vector2(330f, 54f));
            return content.gameObject;
        }

        private void RefreshAllStats()
        {
            // Re-requests the casual profile and forces a ranked fetch, bypassing the cache.
            _manager.RefreshProfile();
            RefreshRankedProfile(true);
        }

        private void RefreshRankedProfile(bool force = false)
        {
            // Guests, signed-out users, a missing API and an already running fetch all get
            // nothing.
            if (_manager == null || !_manager.IsSignedIn || _manager.IsGuest || _rankedApi == null || _rankedRefreshInFlight)
            {
                return;
            }
            // Without force, a cached reply is only redrawn and no request is made.
            if (!force && _rankedProfile != null)
            {
                RenderRankedStats();
                return;
            }
            StartCoroutine(RefreshRankedProfileRoutine());
        }

        private IEnumerator RefreshRankedProfileRoutine()
        {
            _rankedRefreshInFlight = true;
            // Records which account the ranked data is fetched for. Refresh compares this id to
            // detect an account switch, and a missing profile or id is stored as empty rather
            // than null.
            string accountId = _manager.Profile == null ? string.Empty : _manager.Profile.id ?? string.Empty;
            OnlineApiResult<RankedProfile> result = default(OnlineApiResult<RankedProfile>);
            // The API call's enumerator is yielded, and the callback stores its reply in result.
            yield return _rankedApi.Profile(_manager.AccessToken, r => result = r);
            // The flag is cleared before the id check so that the Refresh call below can start a
            // fresh fetch for the new account instead of being blocked.
            _rankedRefreshInFlight = false;
            // A reply for an account that has signed out meanwhile is dropped; Refresh fetches the
            // signed-in account's own.
            if (accountId != (_manager.Profile == null ? string.Empty : _manager.Profile.id ?? string.Empty))
            {
                Refresh();
                yield break;
            }
            if (result.Success)
            {
                // Storing the id together with the reply stops Refresh from treating this data as
                // belonging to another account.
                _rankedProfile = result.Value;
                _rankedProfileAccountId = accountId;
                RenderRankedStats();
            }
            else
            {
                // On failure any cached profile is left as it is, and the manager's error text is
                // shown when one is present.
                if (_rankedRankText != null) _rankedRankText.text = "RANKED UNAVAILABLE";
                if (_rankedStatsText != null) _rankedStatsText.text = result.ErrorMessage ?? "Unable to load ranked stats.";
                SetRankProgress(0f, "RANK PROGRESS UNAVAILABLE");
            }
        }

        private void RenderRankedStats()
        {
            if (_rankedProfile == null) return;

            if (_rankedIcon != null)
            {
                _rankedIcon.sprite = ShowdownRankedArt.Rank(_rankedProfile)
                    ?? ShowdownRankedArt.Load("Ranks/Unranked");
            }

            // Label precedence is rank_label, then rank_name, then "UNRANKED". A champion position
            // is appended to it, so "gold ii" at position 7 becomes "GOLD II  #7".
            var rankName = string.IsNullOrWhiteSpace(_rankedProfile.rank_label)
                ? (string.IsNullOrWhiteSpace(_rankedProfile.rank_name) ? "UNRANKED" : _rankedProfile.rank_name.ToUpperInvariant())
                : _rankedProfile.rank_label.ToUpperInvariant();
            if (_rankedProfile.champion_position > 0) rankName += "  #" + _rankedProfile.champion_position;

            if (_rankedRankText != null)
            {
                _rankedRankText.text = rankName + "\n<size=16><color=#28E09A>" + _rankedProfile.irp + " IRP</color></size>";
            }
            if (_rankedStatsText != null)
            {
                _rankedStatsText.text =
                    "MATCHES  " + _rankedProfile.ranked_matches +
                    "\nWINS     " + _rankedProfile.ranked_wins +
                    "\nTOP 3    " + _rankedProfile.ranked_top_three +
                    "\nROUND W  " + _rankedProfile.ranked_round_wins +
                    "\n30 / 31  " + _rankedProfile.ranked_thirties + " / " + _rankedProfile.ranked_perfect_31s +
                    "\nSTREAK   " + _rankedProfile.win_streak + "  (BEST " + _rankedProfile.best_win_streak + ")";
            }

            // The bar mode is chosen in this order: placements, promotion, champion, next rank,
            // then a plain points line. For example, required 5 and remaining 2 give done 3, a
            // fill of 0.6 and "PLACEMENTS  3 / 5". The clamp gives done 0 when remaining exceeds
            // required.
            if (_rankedProfile.placement_matches_required > 0 && _rankedProfile.placements_remaining > 0)
            {
                var done = Mathf.Clamp(_rankedProfile.placement_matches_required - _rankedProfile.placements_remaining,
                    0, _rankedProfile.placement_matches_required);
                var progress = (float)done / _rankedProfile.placement_matches_required;
                SetRankProgress(progress, "PLACEMENTS  " + done + " / " + _rankedProfile.placement_matches_required);
            }
            else if (_rankedProfile.promotion_ready && _rankedProfile.champion_position <= 0)
            {
                SetRankProgress(1f, "100 / 100 IRP  •  PROMOTION READY  •  WIN TO RANK UP");
            }
            else if (_rankedProfile.champion_position > 0)
            {
                // The field size falls back to 2500 when it is missing. Position 1 fills the bar
                // and the last position empties it. Position 251 of 1001 gives 1 - 250/1000 =
                // 0.75.
                var champSize = Mathf.Max(1, _rankedProfile.champion_size > 0 ? _rankedProfile.champion_size : 2500);
                var champProgress = 1f - Mathf.Clamp01((_rankedProfile.champion_position - 1f) / Mathf.Max(1f, champSize - 1f));
                SetRankProgress(champProgress, "CHAMPION #" + _rankedProfile.champion_position + " / TOP " + champSize);
            }
            else if (_rankedProfile.next_rank_irp > 0 && _rankedProfile.next_rank_irp > _rankedProfile.irp)
            {
                // With a floor of 1200, a next rank of 1300 and irp of 1250, the span is 100 and
                // the fill is 0.5. Remaining uses irp_to_next_rank when it is positive and
                // otherwise the difference, 50. The float cast avoids integer division.
                var floor = Mathf.Max(0, _rankedProfile.rank_floor_irp);
                var span = Mathf.Max(1, _rankedProfile.next_rank_irp - floor);
                var progress = Mathf.Clamp01((float)(_rankedProfile.irp - floor) / span);
                var remaining = _rankedProfile.irp_to_next_rank > 0
                    ? _rankedProfile.irp_to_next_rank
                    : _rankedProfile.next_rank_irp - _rankedProfile.irp;
                var nextLabel = string.IsNullOrWhiteSpace(_rankedProfile.next_rank_label)
                    ? "NEXT RANK"
                    : _rankedProfile.next_rank_label.ToUpperInvariant();
                SetRankProgress(progress, remaining + " IRP TO " + nextLabel);
            }
            else
            {
                // Used when no target is known, such as at the top rank: an empty bar with the raw
                // points.
                SetRankProgress(0f, _rankedProfile.irp + " IRP  •  " + _rankedProfile.rank_points + " RANK PTS");
            }
        }

        private void SetRankProgress(float progress, string label)
        {
            if (_rankedProgressFill != null)
            {
                var rect = _rankedProgressFill.rectTransform;
                // The fill is clamped to the 298-unit track. A progress of 0.5 sets offsetMax x to
                // 152, which gives a fill 149 units wide starting 3 units in.
                var width = 298f * Mathf.Clamp01(progress);
                rect.offsetMin = new Vector2(3f, 3f);
                rect.offsetMax = new Vector2(3f + width, -3f);
            }
            // A null label becomes empty text.
            if (_rankedProgressText != null) _rankedProgressText.text = label ?? string.Empty;
        }

        private InputField CreateInput(Transform parent, string name, string placeholderText, Vector2 position, bool password)
        {
            var background = UIFactory.CreatePanel(parent, name + " Input", new Color32(5, 12, 17, 255), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(background.rectTransform, position, new Vector2(620f, 54f));
            var text = UIFactory.CreateText(background.transform, "Text", "", 21, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(18f, 0f); text.rectTransform.offsetMax = new Vector2(-18f, 0f);
            var placeholder = UIFactory.CreateText(background.transform, "Placeholder", placeholderText, 21, new Color(1, 1, 1, .35f), TextAnchor.MiddleLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(18f, 0f); placeholder.rectTransform.offsetMax = new Vector2(-18f, 0f);
            // The InputField lives on the background panel, whose Text children are wired in as
            // the display and the placeholder.
            var input = background.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = InputField.LineType.SingleLine;
            input.contentType = password ? InputField.ContentType.Password : InputField.ContentType.Standard;
            // Passwords are masked and limited to 128 characters, while other fields allow 254.
            input.characterLimit = password ? 128 : 254;
            return input;
        }

        /// <summary>
        /// The password is cleared right after it is handed to the manager, whatever the outcome.
        /// The username stays in the field.
        /// </summary>
        private void SignIn() { _manager.Login(_username.text, _password.text); _password.text = string.Empty; }
        /// <summary>
        /// Same clearing as SignIn. The username and email are kept for another attempt.
        /// </summary>
        private void Register() { _manager.Register(_username.text, _password.text, _email.text); _password.text = string.Empty; }
        private void PlayAsGuest() { _manager.PlayAsGuest(); }
        /// <summary>
        /// Open and Close dereference _overlay, so they are valid only after the build has run.
        /// </summary>
        private void Open()
        {
            _overlay.SetActive(true);
            // Lifts the overlay above every other child of the canvas.
            _overlay.transform.SetAsLastSibling();
            Refresh();
            // The Refresh call above already asks for an uncached ranked profile while the overlay
            // is open. If that fetch is still waiting, this forced call hits the in-flight guard,
            // so opening starts at most one request.
            RefreshRankedProfile(true);
        }
        private void Close() { _overlay.SetActive(false); }

        private void Refresh()
        {
            // Does nothing until the build has run.
            if (_manager == null || _accountButtonText == null) return;
            _accountButtonText.text = !_manager.IsSignedIn ? "ACCOUNT / SIGN IN" :
                _manager.IsGuest ? "GUEST: " + _manager.DisplayName.ToUpperInvariant() + "  ▼" :
                "ACCOUNT: " + _manager.DisplayName.ToUpperInvariant() + "  ▼";
            if (_signOutButtonText != null) _signOutButtonText.text = _manager.IsGuest ? "LOG OUT / SWITCH ACCOUNT" : "LOG OUT";
            // Status precedence is busy, then the manager's last message, then a default line for
            // the current state.
            _status.text = _manager.IsBusy ? "PLEASE WAIT..." :
                string.IsNullOrWhiteSpace(_manager.LastMessage)
                    ? (_manager.IsSignedIn
                        ? (_manager.IsGuest ? "TEMPORARY GUEST — PROGRESS IS NOT SAVED" : "ACCOUNT CONNECTED")
                        : "SIGN IN, CREATE AN ACCOUNT, OR PLAY AS GUEST")
                    : _manager.LastMessage;
            _signedOutContent.SetActive(!_manager.IsSignedIn);
            _signedInContent.SetActive(_manager.IsSignedIn);
            if (!_manager.IsSignedIn)
            {
                // Prefills the username only when the field is empty, so typed text is never
                // overwritten.
                if (string.IsNullOrWhiteSpace(_username.text)) _username.text = _manager.LastUsername;
                return;
            }
            var profile = _manager.Profile;
            // An account switch discards the cached ranked data and shows loading placeholders
            // until a reply for the new id arrives.
            if (profile != null && !string.Equals(_rankedProfileAccountId, profile.id ?? string.Empty, StringComparison.Ordinal))
            {
                _rankedProfile = null;
                _rankedProfileAccountId = string.Empty;
                if (_rankedRankText != null) _rankedRankText.text = "LOADING RANK...";
                if (_rankedStatsText != null) _rankedStatsText.text = string.Empty;
                SetRankProgress(0f, "LOADING RANK PROGRESS...");
            }
            // Guests hide the ranked box entirely. This branch and the one below expect a profile
            // to be present while signed in.
            if (_manager.IsGuest)
            {
                if (_rankedStatsRoot != null) _rankedStatsRoot.SetActive(false);
                _profileText.text = "<size=28><color=#28E09A>" + profile.username + "</color></size>\n\n" +
                    "TEMPORARY GUEST SESSION\n\n" +
                    "You can browse rooms and play online.\n" +
                    "Stats, challenges and rewards are not saved.\n" +
                    "Ranked requires a registered account.";
                return;
            }
            if (_rankedStatsRoot != null) _rankedStatsRoot.SetActive(true);
            _profileText.text = "<size=26><color=#28E09A>" + profile.username + "</color></size>\n\n" +
                $"MATCHES       {profile.matches_played}\n" +
                $"WINS          {profile.matches_won}\n" +
                $"ROUNDS        {profile.rounds_played}\n" +
                $"PERFECT 31s   {profile.perfect_thirty_ones}\n" +
                $"KNOCKS        {profile.knocks}\n" +
                $"SUCCESSFUL    {profile.successful_knocks}";
            // Draws from the cache when it belongs to this account. After the switch above it
            // draws nothing, leaving the placeholders.
            RenderRankedStats();
            // Fetches only while the overlay is visible, so state changes with the overlay closed
            // make no ranked request.
            if (_overlay != null && _overlay.activeSelf) RefreshRankedProfile();
        }
    }
}
