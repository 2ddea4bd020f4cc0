/*
 * Builds and runs the online multiplayer panel. Build stores the navigation callbacks, gets the
 * account manager, creates the online and ranked API clients from its config, and builds every
 * screen root and overlay. It then marks the panel built and picks the first screen to show. Until
 * then the Unity callbacks (OnEnable, Update, account-change handling) do nothing. After that,
 * OnEnable and account changes re-pick the screen, Update refreshes the turn-timer visuals each
 * frame, and OnDisable stops every running routine and clears transient flags. The room browser is
 * a full-screen artwork image with invisible hotspots and input fields laid over it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        RectTransform _root;
        Action _backToMain;
        Action _openSettings;
        Action _openRanked;
        ShowdownAccountManager _account;
        ShowdownOnlineApi _api;
        ShowdownRankedApi _rankedApi;
        /// <summary>
        /// Set only at the end of Build. It guards OnEnable, Update and HandleAccountChanged so
        /// they never touch screen roots that are still null.
        /// </summary>
        bool _built;
        /// <summary>
        /// Exposed through IsBusy and forced back to false in OnDisable, so a panel that is
        /// disabled mid-request does not come back stuck busy.
        /// </summary>
        bool _busy;
        Coroutine _pollRoutine;
        Coroutine _healthRoutine;
        OnlineRoomState _room;
        /// <summary>
        /// Default sort column for the room browser. BuildBrowser draws the sort indicators from
        /// this value right after creating the headers.
        /// </summary>
        BrowserSortField _browserSortField = BrowserSortField.Players;

        GameObject _headerRoot;
        Button _headerSettingsButton;
        Button _headerBackButton;
        Text _headerBackButtonText;
        GameObject _signedOutRoot;
        GameObject _browserRoot;
        GameObject _createRoot;
        GameObject _lobbyRoot;
        GameObject _matchRoot;

        Text _globalStatus;
        Text _browserSummary;
        RectTransform _roomListRoot;
        InputField _joinCode;
        InputField _joinPassword;
        GameObject _rankedGuestPopup;
        ShowdownQuickPlaySearchOverlay _quickPlaySearchOverlay;
        /// <summary>
        /// OnDisable sets this to true together with hiding the search overlay.
        /// </summary>
        bool _quickPlayCancelRequested;

        InputField _createName;
        InputField _createPassword;
        Text _createVisibilityText;
        Text _createMaxPlayersText;
        Text _createLivesText;
        Text _createDifficultyText;
        Text _createGameModeText;
        Text _createTeamSizeText;
        Text _createTeamAssignmentText;
        Text _createSpectatorsText;
        Text _createTeammateCardsText;

        int _createBotCount;
        Text _createBotCountText;

        Text _lobbyTitle;
        Text _lobbyDetails;
        Text _lobbyStatus;
        RectTransform _memberListRoot;
        Button _readyButton;
        Text _readyButtonText;
        Button _addBotButton;
        Button _removeBotButton;
        Button _startButton;
        Button _forceStartButton;
        Button _tableSettingsButton;
        Button _teamButton;
        Text _lobbySpectatorText;
        Text _matchSpectatorText;

        GameObject _tableSettingsRoot;
        InputField _tableRoomNameInput;
        Text _tableGameModeText;
        Text _tableTeamSizeText;
        Text _tableTeamAssignmentText;
        Text _tableSpectatorsText;
        Text _tableTeammateCardsText;
        Text _tableVisibilityText;
        Text _tableMaxPlayersText;
        Text _tableLivesText;
        Text _tableDifficultyText;
        Text _tableBotCountText;
        bool _tableShowTeammateCards;

        Text _matchTitle;
        Text _matchTurn;
        Text _matchMessage;
        RectTransform _matchPlayersRoot;
        Image _matchOwnHud;
        Outline _matchOwnTurnGlow;
        Image[] _matchOwnTurnTimerBars;
        Image[] _activeTurnTimerBars;
        Text _matchTimerText;
        /// <summary>
        /// Turn-timer state. Update refreshes the timer visuals every frame once the panel is
        /// built.
        /// </summary>
        long _turnDeadlineUnix;
        int _turnTimeoutSeconds;
        double _serverUnixAtReceipt;
        float _timerReceiptRealtime;
        float _turnLocalDeadlineRealtime;
        long _capturedTurnDeadlineUnix;
        int _capturedTurnTimeoutSeconds;
        Text _matchOwnName;
        Text _matchOwnLives;
        Text _matchOwnScore;
        Text _matchOwnStatus;
        RectTransform _matchHandRoot;
        Outline _matchHandResultGlow;
        RectTransform _confettiLayer;
        Coroutine _confettiRoutine;
        string _lastConfettiKey;
        Coroutine _outcomePulseRoutine;
        string _lastOutcomePulseKey;
        CardView _matchDeck;
        CardView _matchDiscard;
        Text _deckCount;
        Button _drawButton;
        Button _takeButton;
        Button _knockButton;
        Button _teamTradeButton;
        GameObject _teamPlayPanel;
        Text _teamPlayTargetText;
        Text _teamPlayInstructionText;
        Button _teamPlayGiveButton;
        Button _teamPlaySwapButton;
        Button _teamPlayPrevTargetButton;
        Button _teamPlayNextTargetButton;
        bool _teamPlayArmed;
        Button _nextRoundButton;
        Button _newGameButton;
        Button _searchAgainButton;
        Button _mainMenuButton;
        GameObject _postMatchActionsRoot;
        Button _inspectButton;
        Text _inspectButtonText;
        Button _leaveTableButton;
        GameObject _resultPanel;
        Image _resultPanelImage;
        Text _resultText;

        bool _matchActionAnimating;
        bool _remoteTransitionAnimating;
        Coroutine _remoteTransitionRoutine;
        bool _hasMatchSnapshot;
        string _snapshotRoomCode;
        int _previousStockCount;
        string _previousFaceUpCard;
        int _previousCurrentSeat;
        string _previousPhase;
        int _previousRoundNumber;
        Coroutine _dealAnimationRoutine;
        bool _dealVisualMaskActive;
        string _actionSequenceRoomCode;
        int _lastAnimatedActionSequence;

        /// <summary>
        /// Handle of the running browse coroutine. OnDisable stops it and sets it to null, so a
        /// null handle means no browse is running.
        /// </summary>
        Coroutine _browseRoutine;
        bool _browseRefreshQueued;
        bool _hasSuccessfulBrowse;
        int _browseFailureCount;
        float _nextBrowseAllowedRealtime;
        /// <summary>
        /// Starts as an empty string rather than null. Sign-out resets it to empty, so the browse
        /// state of the previous account is not reused.
        /// </summary>
        string _lastBrowseAccessToken = string.Empty;

        /// <summary>
        /// Returns an empty string, never null, when there is no room, so callers can compare or
        /// display it without a null check.
        /// </summary>
        public string CurrentRoomCode => _room != null ? _room.code : string.Empty;
        public bool HasActiveRoom => _room != null;
        public bool IsBusy => _busy;
        public OnlineRoomState CurrentRoomState => _room;
        /// <summary>
        /// False before Build has created the table-settings root, because the null check runs
        /// before activeSelf.
        /// </summary>
        public bool IsTableSettingsOpen => _tableSettingsRoot != null && _tableSettingsRoot.activeSelf;

        /// <summary>
        /// Does nothing when there is no room, so the settings screen can call it at any time.
        /// </summary>
        public void LeaveActiveRoomFromSettings()
        {
            if (_room != null)
                LeaveRoom();
        }

        /// <summary>
        /// Call this once, before the panel is used. It assigns _root before any Build* helper
        /// runs, because every helper parents its UI under _root. The order of the screen builds
        /// sets their sibling order under the root. Later-built screens and the overlays added
        /// afterwards draw on top.
        /// </summary>
        public void Build(
            RectTransform root,
            Action backToMain,
            Action openSettings,
            Action openRanked)
        {
            _root = root;
            _backToMain = backToMain;
            _openSettings = openSettings;
            _openRanked = openRanked;
            // _account must exist before either API client is created, because both read its
            // Config. The StateChanged subscription made here is removed in OnDestroy.
            _account = ShowdownAccountManager.EnsureExists(); _api = new ShowdownOnlineApi(_account.Config); _rankedApi = new ShowdownRankedApi(_account.Config); _account.StateChanged += HandleAccountChanged; BuildHeader();

            _signedOutRoot = BuildSignedOut();
            _browserRoot = BuildBrowser();
            _createRoot = BuildCreateRoom();
            _lobbyRoot = BuildLobby();
            _matchRoot = BuildMatch();
            _rankedGuestPopup = BuildRankedGuestPopup();
            // Kept in a field, unlike the other overlays, because OnDisable hides it and
            // CancelQuickPlaySearch is passed in as its cancel action.
            _quickPlaySearchOverlay = gameObject.AddComponent<ShowdownQuickPlaySearchOverlay>();
            _quickPlaySearchOverlay.Build(_root, CancelQuickPlaySearch);
            // These overlays get this panel as a reference and are not stored. They stay attached
            // as components of the same GameObject.
            gameObject.AddComponent<ShowdownRoomCodeOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownPlayerReportOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownChatOverlay>().Build(_root, this);
            gameObject.AddComponent<ShowdownPostMatchResultsOverlay>().Build(_root, this);

            // _built is set only after every root and overlay exists, so the first
            // ShowCorrectInitialScreen sees a complete set of screens.
            _built = true;
            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// Each time the panel is re-enabled after Build, the screen is chosen again, because the
        /// account or room may have changed while it was hidden.
        /// </summary>
        void OnEnable()
        {
            if (!_built) return;
            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// Runs every frame, but only after Build, so the timer code never sees unbuilt match
        /// widgets.
        /// </summary>
        void Update()
        {
            if (!_built) return;
            UpdateTurnTimerVisuals();
        }

        /// <summary>
        /// Stops polling, animations and browse and health coroutines, and clears the
        /// queued-refresh and busy flags. Re-enabling therefore starts from a quiet state, and
        /// OnEnable re-picks the screen.
        /// </summary>
        void OnDisable()
        {
            StopPolling();
            StopDealAnimation();
            StopMatchConfetti();
            StopOutcomePulse();
            // The handle is set to null after stopping, so a null handle keeps meaning no browse
            // is running.
            if (_browseRoutine != null)
            {
                StopCoroutine(_browseRoutine);
                _browseRoutine = null;
            }
            _browseRefreshQueued = false;
            _busy = false;
            _quickPlayCancelRequested = true;
            _quickPlaySearchOverlay?.Hide();

            // Same stop-then-null pattern for the health coroutine handle.
            if (_healthRoutine != null)
            {
                StopCoroutine(_healthRoutine);
                _healthRoutine = null;
            }
        }

        /// <summary>
        /// Removes the handler added in Build, so the account manager does not keep calling
        /// HandleAccountChanged on a destroyed panel.
        /// </summary>
        void OnDestroy()
        {
            if (_account != null) _account.StateChanged -= HandleAccountChanged;
        }

        /// <summary>
        /// Ignored while the panel is inactive or not yet built. The next OnEnable calls
        /// ShowCorrectInitialScreen anyway, so no change is lost.
        /// </summary>
        void HandleAccountChanged()
        {
            if (!isActiveAndEnabled || !_built) return;

            // After sign-out, forget the previous account's browse state.
            if (!_account.IsSignedIn)
            {
                _hasSuccessfulBrowse = false;
                _lastBrowseAccessToken = string.Empty;
                _browseRefreshQueued = false;
            }

            ShowCorrectInitialScreen();
        }

        /// <summary>
        /// The header stretches across the top of the root. With anchors (0,1)-(1,1) and offsets y
        /// -88 to -16, it is a 72-pixel strip inset 22 pixels on each side.
        /// </summary>
        void BuildHeader()
        {
            Image header = UIFactory.CreatePanel(
                _root,
                "Online Header",
                new Color32(13, 20, 29, 250),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(22f, -88f),
                new Vector2(-22f, -16f));
            _headerRoot = header.gameObject;

            RectTransform titleText = UIFactory.CreateText(
                header.transform,
                "Title",
                "ONLINE MULTIPLAYER",
                31,
                Color.white,
                TextAnchor.MiddleLeft,
                FontStyle.Bold).rectTransform;
            // The title keeps its left edge and stops 1250 pixels short of the right edge. This
            // keeps it clear of the centred status text and the right-hand buttons.
            titleText.offsetMin = new Vector2(24f, 0f);
            titleText.offsetMax = new Vector2(-1250f, 0f);

            _globalStatus = UIFactory.CreateText(
                header.transform,
                "Status",
                "",
                18,
                UIFactory.Muted,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            // The status text is inset 450 pixels from both edges, so it stays centred between the
            // title and the buttons.
            _globalStatus.rectTransform.offsetMin = new Vector2(450f, 0f);
            _globalStatus.rectTransform.offsetMax = new Vector2(-450f, 0f);

            _headerSettingsButton = UIFactory.CreateButton(
                header.transform,
                "⚙",
                OpenSettings,
                UIFactory.PanelSoft,
                new Vector2(54f, 48f));
            // Both header buttons are anchored and pivoted on the right edge. The back button (140
            // wide at -18) spans -158 to -18. The settings button (54 wide at -170) spans -224 to
            // -170, which leaves a 12-pixel gap between them.
            RectTransform settingsRect = _headerSettingsButton.GetComponent<RectTransform>();
            settingsRect.anchorMin = new Vector2(1f, 0.5f);
            settingsRect.anchorMax = new Vector2(1f, 0.5f);
            settingsRect.pivot = new Vector2(1f, 0.5f);
            settingsRect.anchoredPosition = new Vector2(-170f, 0f);
            Text settingsText =
                _headerSettingsButton.GetComponentInChildren<Text>();
            // The gear glyph gets a larger font when the button has a Text child. When it has
            // none, the factory default size is kept.
            if (settingsText != null) settingsText.fontSize = 27;

            _headerBackButton = UIFactory.CreateButton(
                header.transform,
                "BACK",
                BackPressed,
                UIFactory.PanelSoft,
                new Vector2(140f, 48f));
            _headerBackButtonText =
                _headerBackButton.GetComponentInChildren<Text>();
            RectTransform backRect = _headerBackButton.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(1f, 0.5f);
            backRect.anchorMax = new Vector2(1f, 0.5f);
            backRect.pivot = new Vector2(1f, 0.5f);
            backRect.anchoredPosition = new Vector2(-18f, 0f);

        }

        /// <summary>
        /// Builds the centred prompt that is shown when no account is signed in. It offers opening
        /// the account overlay or continuing as a temporary guest.
        /// </summary>
        GameObject BuildSignedOut()
        {
            RectTransform panelRect = CreateCentredPanel(
                "Online Sign In Required",
                new Vector2(860f, 500f)).rectTransform;
            RectTransform title = UIFactory.CreateText(
                    panelRect.transform,
                    "Title",
                    "PLAY ONLINE",
                    46,
                    Color.white,
                    TextAnchor.UpperCenter,
                    FontStyle.Bold).rectTransform;
            title.offsetMin = new Vector2(30f, 375f);
            title.offsetMax = new Vector2(-30f, -34f);

            RectTransform body = UIFactory.CreateText(
                panelRect.transform,
                "Body",
                "Sign in for saved stats and rewards, or create a temporary guest name to test public and private rooms immediately.",
                23,
                new Color32(220, 229, 235, 255),
                TextAnchor.MiddleCenter,
                FontStyle.Normal).rectTransform;
            body.offsetMin = new Vector2(70f, 205f);
            body.offsetMax = new Vector2(-70f, -110f);

            Button accountButton = UIFactory.CreateButton(
                panelRect.transform,
                "OPEN ACCOUNT",
                () =>
                {
                    // The null-conditional means the button silently does nothing when no account
                    // overlay instance exists.
                    ShowdownAccountOverlay.Instance?.OpenAccount();
                },
                UIFactory.Accent,
                new Vector2(330f, 58f));
            UIFactory.SetCenteredRect(
                accountButton.GetComponent<RectTransform>(),
                new Vector2(0f, -75f),
                new Vector2(330f, 58f));

            Button guestButton = UIFactory.CreateButton(
                panelRect.transform,
                "PLAY AS GUEST",
                () =>
                {
                    // The status is set before the guest request, so the message shows while it is
                    // pending. The resulting account change then calls ShowCorrectInitialScreen
                    // through HandleAccountChanged.
                    SetGlobalStatus("CREATING TEMPORARY GUEST...");
                    _account.PlayAsGuest();
                },
                UIFactory.PanelSoft,
                new Vector2(330f, 54f));
            UIFactory.SetCenteredRect(
                guestButton.GetComponent<RectTransform>(),
                new Vector2(0f, -145f),
                new Vector2(330f, 54f));

            RectTransform guestNote = UIFactory.CreateText(
                panelRect.transform,
                "Guest Note",
                "Guest progress, challenges and rewards are not saved.",
                16,
                UIFactory.Muted,
                TextAnchor.LowerCenter,
                FontStyle.Normal).rectTransform;
            guestNote.offsetMin = new Vector2(40f, 20f);
            guestNote.offsetMax = new Vector2(-40f, -450f);

            return panelRect.gameObject;
        }

        /// <summary>
        /// Builds the room browser as one full-screen artwork image. Column header images, sort
        /// hotspots, the room-row list, the join-by-code inputs with show/hide toggles, and the
        /// action buttons are all positioned in pixel coordinates over the art. The root is
        /// returned inactive.
        /// </summary>
        GameObject BuildBrowser()
        {
            // This screen borrows the Ranked artwork and layout.
            Sprite lobbyArt = ShowdownRankedArt.Load("Lobby Background 1") ?? ShowdownVisuals.LobbyBackground;
            Image rankedShell = UIFactory.CreateSpriteImage(
                _root,
                "Room Browser Artwork",
                lobbyArt,
                lobbyArt != null ? Color.white : new Color32(4, 18, 13, 255),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero,
                false);
            // The full-screen image takes raycasts, so clicks on empty art areas stop here instead
            // of reaching UI beneath the browser.
            rankedShell.raycastTarget = true;

            // Placeholder summary text. The raycast target is turned off below so it never blocks
            // clicks near the top of the art.
            _browserSummary = UIFactory.CreateText(
                rankedShell.transform,
                "Browser Summary",
                "0 PUBLIC ROOMS  •  SERVER PING -- MS",
                14,
                new Color32(139, 213, 151, 255),
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(
                _browserSummary.rectTransform,
                new Vector2(0f, 461f),
                new Vector2(610f, 34f));
            _browserSummary.raycastTarget = false;

            Image roomNameHeader = CreateBrowserArtworkImage(rankedShell.transform,
                "Room Name Header Art", "Buttons/Room Name 1",
                new Vector2(-762f, 216f), new Vector2(226f, 76f));
            Image playersHeader = CreateBrowserArtworkImage(rankedShell.transform,
                "Players Header Art", "Buttons/Players 1",
                new Vector2(-551f, 216f), new Vector2(226f, 76f));
            Image gameModeHeader = CreateBrowserArtworkImage(rankedShell.transform,
                "Game Mode Header Art", "Buttons/Game Mode 1",
                new Vector2(-332f, 216f), new Vector2(226f, 76f));
            Image privacyHeader = CreateBrowserArtworkImage(rankedShell.transform,
                "Privacy Header Art", "Buttons/Privacy 1",
                new Vector2(-113f, 216f), new Vector2(226f, 76f));
            Image pingHeader = CreateBrowserArtworkImage(rankedShell.transform,
                "Ping Header Art", "Buttons/Ping 1",
                new Vector2(96f, 216f), new Vector2(204f, 76f));
            // Each sort hotspot shares its header image's centre but is slightly smaller (220x52
            // against 226x76). The image is passed in so the hotspot's feedback scales and tints it too.
            CreateBrowserSortHotspot(rankedShell.transform, "Sort Room Name",
                BrowserSortField.RoomName, new Vector2(-762f, 216f),
                new Vector2(220f, 52f), roomNameHeader);
            CreateBrowserSortHotspot(rankedShell.transform, "Sort Players",
                BrowserSortField.Players, new Vector2(-551f, 216f),
                new Vector2(220f, 52f), playersHeader);
            CreateBrowserSortHotspot(rankedShell.transform, "Sort Game Mode",
                BrowserSortField.GameMode, new Vector2(-332f, 216f),
                new Vector2(220f, 52f), gameModeHeader);
            CreateBrowserSortHotspot(rankedShell.transform, "Sort Privacy",
                BrowserSortField.Privacy, new Vector2(-113f, 216f),
                new Vector2(220f, 52f), privacyHeader);
            CreateBrowserSortHotspot(rankedShell.transform, "Sort Ping",
                BrowserSortField.Ping, new Vector2(96f, 216f),
                new Vector2(198f, 52f), pingHeader);

            // The artwork owns the five-column room table. This invisible
            // rect is only the list anchor laid over it.
            _roomListRoot = UIFactory.CreateRect(
                rankedShell.transform,
                "Artwork Room Rows",
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(
                _roomListRoot,
                new Vector2(-350f, -64f),
                new Vector2(1115f, 500f));
            // Rows are stacked top-down with 7-pixel spacing and 8-pixel padding. Width is forced
            // to fill the list, but heights are not expanded, so each row keeps its own height
            // instead of stretching to fill the 500-pixel area.
            VerticalLayoutGroup rows = _roomListRoot.gameObject
                .AddComponent<VerticalLayoutGroup>();
            rows.padding = new RectOffset(8, 8, 8, 8);
            rows.spacing = 7f;
            rows.childAlignment = TextAnchor.UpperCenter;
            rows.childControlWidth = true;
            rows.childForceExpandWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandHeight = false;

            // Join by Code: ordinary Unity inputs laid over the artwork.
            Sprite joinPanel = ShowdownRankedArt.Load("Join by Code Window");
            Image joinArtwork = UIFactory.CreateSpriteImage(rankedShell.transform,
                "Join By Code Artwork", joinPanel,
                Color.white, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero,
                Vector2.zero, true);
            UIFactory.SetCenteredRect(
                joinArtwork.rectTransform,
                new Vector2(576f, 150f),
                new Vector2(705f, 659f));
            joinArtwork.preserveAspect = false;
            joinArtwork.raycastTarget = false;
            _joinCode = CreateInput(
                rankedShell.transform,
                "Room Code",
                "Enter room code...",
                new Vector2(615f, 225f),
                false);
            // Room codes are limited to six characters and masked by default. ForceLabelUpdate
            // redraws the field right away, so the masking shows before any typing.
            _joinCode.characterLimit = 6;
            _joinCode.contentType = InputField.ContentType.Password;
            _joinCode.ForceLabelUpdate();
            ConfigureBrowserArtworkInput(
                _joinCode,
                new Vector2(615f, 225f),
                new Vector2(402f, 60f));
            // A hand-built image button holding the eye icon, placed just to the right of the
            // room-code field.
            GameObject roomVisibility = new GameObject(
                "Room Code Visibility",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            RectTransform roomVisibilityRect =
                roomVisibility.GetComponent<RectTransform>();
            roomVisibilityRect.SetParent(rankedShell.transform, false);
            UIFactory.SetCenteredRect(
                roomVisibilityRect,
                new Vector2(815f, 225f),
                new Vector2(54f, 54f));
            Image roomCodeEyeImage = roomVisibility.GetComponent<Image>();
            roomCodeEyeImage.sprite =
                ShowdownRankedArt.Load("Buttons/Show Button 1");
            roomCodeEyeImage.color = Color.white;
            roomCodeEyeImage.preserveAspect = true;
            roomCodeEyeImage.raycastTarget = true;
            Button roomVisibilityButton =
                roomVisibility.GetComponent<Button>();
            roomVisibilityButton.targetGraphic = roomCodeEyeImage;
            // The value of show is true when the field is currently masked. A click then switches
            // it to plain text and loads the hide icon, and the next click reverses both changes.
            // ForceLabelUpdate makes the new content type redraw the existing text at once.
            roomVisibilityButton.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                bool show =
                    _joinCode.contentType ==
                    InputField.ContentType.Password;
                _joinCode.contentType = show
                    ? InputField.ContentType.Standard
                    : InputField.ContentType.Password;
                _joinCode.ForceLabelUpdate();
                roomCodeEyeImage.sprite =
                    ShowdownRankedArt.Load(show
                        ? "Buttons/Hide Button 1"
                        : "Buttons/Show Button 1");
            });
            _joinPassword = CreateInput(
                rankedShell.transform,
                "Room Password",
                "Enter password (optional)...",
                new Vector2(615f, 107f),
                true);
            ConfigureBrowserArtworkInput(
                _joinPassword,
                new Vector2(615f, 107f),
                new Vector2(402f, 60f));
            // Same eye-toggle construction for the password field, about two pixels further right
            // than the code toggle.
            GameObject passwordVisibility = new GameObject(
                "Password Visibility",
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            RectTransform passwordVisibilityRect =
                passwordVisibility.GetComponent<RectTransform>();
            passwordVisibilityRect.SetParent(rankedShell.transform,
                false);
            UIFactory.SetCenteredRect(
                passwordVisibilityRect,
                new Vector2(817f, 107f),
                new Vector2(54f, 54f));
            Image eyeImage =
                passwordVisibility.GetComponent<Image>();
            eyeImage.sprite =
                ShowdownRankedArt.Load("Buttons/Show Button 1");
            eyeImage.color = Color.white;
            eyeImage.preserveAspect = true;
            eyeImage.raycastTarget = true;
            Button passwordVisibilityButton =
                passwordVisibility.GetComponent<Button>();
            passwordVisibilityButton.targetGraphic = eyeImage;
            // Same masked/plain toggle logic as the room-code eye, applied to the password field
            // and its own icon.
            passwordVisibilityButton.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                bool show =
                    _joinPassword.contentType ==
                    InputField.ContentType.Password;
                _joinPassword.contentType = show
                    ? InputField.ContentType.Standard
                    : InputField.ContentType.Password;
                _joinPassword.ForceLabelUpdate();
                eyeImage.sprite =
                    ShowdownRankedArt.Load(show
                        ? "Buttons/Hide Button 1"
                        : "Buttons/Show Button 1");
            });
            // Invisible hotspot over the join button drawn in the window art. Clicking it runs
            // JoinByCode with the values of the two inputs above.
            CreateBrowserHotspot(
                rankedShell.transform,
                "Artwork Join Room",
                new Vector2(576f, 5f),
                new Vector2(585f, 92f),
                JoinByCode);
            CreateBrowserArtworkButton(rankedShell.transform,
                "Quick Play Art", "Buttons/Quick Play Button 1",
                new Vector2(419f, -156f), new Vector2(322f, 193f),
                QuickPlay);

            CreateBrowserArtworkButton(rankedShell.transform,
                "Create Room Art", "Buttons/Create Room Button 1",
                new Vector2(733f, -156f), new Vector2(321f, 192f),
                ShowCreateScreen);

            CreateBrowserArtworkButton(rankedShell.transform,
                "Ranked Art", "Buttons/Ranked Button 1",
                new Vector2(576f, -279f), new Vector2(368f, 184f),
                OpenRanked);
            // The back button is kept in a local, because it is moved to the top of the draw order
            // at the end.
            Button backButton = CreateBrowserArtworkButton(
                rankedShell.transform,
                "Browser Back Art",
                "Buttons/Back Button 1",
                new Vector2(797f, 456f),
                new Vector2(220f, 106f),
                BackPressed);
            // Invisible hotspot over the refresh area of the artwork.
            CreateBrowserHotspot(
                rankedShell.transform,
                "Refresh Browser Hotspot",
                new Vector2(-430f, 327f),
                new Vector2(400f, 70f),
                RefreshBrowser);
            // Run once after the headers exist, so the default Players sort is marked before the
            // browser is first shown.
            UpdateBrowserSortIndicators();
            // Moves the listed hotspots and buttons to the end of the sibling list, so they draw
            // above the artwork and receive clicks. Find searches only direct children by exact
            // name, so a renamed object is silently skipped and stays below the art.
            foreach (string artName in new[]
            {
                "Quick Play Art", "Create Room Art", "Ranked Art",
                "Room Code Visibility", "Password Visibility", "Artwork Join Room",
                "Refresh Browser Hotspot",
                "Sort Room Name", "Sort Players", "Sort Game Mode",
                "Sort Privacy", "Sort Ping"
            })
            {
                Transform artPiece =
                    rankedShell.transform.Find(artName);
                if (artPiece != null)
                    artPiece.SetAsLastSibling();
            }
            // These are moved after the loop, so the inputs, eye toggles and back button end up on
            // top of everything else, including the hotspots.
            _joinCode.transform.SetAsLastSibling();
            _joinPassword.transform.SetAsLastSibling();
            roomVisibility.transform.SetAsLastSibling();
            passwordVisibility.transform.SetAsLastSibling();
            backButton.transform.SetAsLastSibling();

            // The browser starts hidden. ShowCorrectInitialScreen decides whether it becomes
            // visible.
            rankedShell.gameObject.SetActive(false);
            return rankedShell.gameObject;
        }

        /// <summary>
        /// Places a header artwork image centred at the given pixel position and size. Its raycasts
        /// are turned off, so only the matching sort hotspot responds to clicks.
        /// </summary>
        static Image CreateBrowserArtworkImage(Transform parent, string name,
            string artPath, Vector2 position, Vector2 size)
        {
            Image image = UIFactory.CreateSpriteImage(parent, name,
                ShowdownRankedArt.Load(artPath), Color.white,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero, true);
            UIFactory.SetCenteredRect(image.rectTransform, position, size);
            image.raycastTarget = false;
            return image;
        }
    }
}
