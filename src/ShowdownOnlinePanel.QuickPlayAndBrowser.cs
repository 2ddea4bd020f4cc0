/*
 * Drives the online panel's quick-play search, its public room browser and its switching between
 * screens. Quick play browses rooms and picks the first open public casual table that is not
 * ranked. It keeps the search overlay up for at least three seconds, then joins that table or, if
 * the join fails or no table matches, creates a new table. The browser runs one browse coroutine
 * at a time, holding later requests as a queued flag and spacing retries by backoff. It renders at
 * most six sorted rows, and clicking a row joins that room. A room state from either path goes
 * through ShowRoomState, which chooses the lobby or match screen through SetScreen.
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
        private IEnumerator QuickPlayRoutine()
        {
            // This timestamp anchors the three-second minimum wait below, so time spent browsing,
            // renewing the session and rendering counts toward it.
            float searchStartedAt = Time.realtimeSinceStartup;
            _quickPlayCancelRequested = false;
            SetBusy(true, "QUICK PLAY • SEARCHING...");
            _quickPlaySearchOverlay?.Show("SEARCHING FOR A CASUAL TABLE...");

            OnlineApiResult<OnlineRoomSummary[]> browse = default;
            float browseStarted = Time.realtimeSinceStartup;
            // The API call reports through a callback, so browse stays default until the coroutine
            // finishes. After each yield the routine stops if QuickPlayWasCancelled reports true.
            yield return _api.Browse(_account.AccessToken, result => browse = result);
            if (QuickPlayWasCancelled()) yield break;

            // A 401 for a non-guest account triggers one session renewal and, only if renewal
            // succeeds, one more browse. Guests and other failures go straight to the failure
            // branch.
            if (!browse.Success && browse.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                _quickPlaySearchOverlay?.SetStatus("RECONNECTING YOUR ACCOUNT...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (QuickPlayWasCancelled()) yield break;
                if (renewed)
                    yield return _api.Browse(_account.AccessToken, result => browse = result);
            }

            // The measured time begins before the first browse, so it includes any renewal and the
            // second browse. Max keeps it at least 1: a 0.4 ms round trip rounds to 0 and is
            // stored as 1.
            _lastServerPingMs = Mathf.Max(1, Mathf.RoundToInt((Time.realtimeSinceStartup - browseStarted) * 1000f));

            if (!browse.Success)
            {
                string failure = string.IsNullOrWhiteSpace(browse.ErrorMessage)
                    ? "QUICK PLAY COULD NOT REACH THE SERVER"
                    : browse.ErrorMessage.ToUpperInvariant();
                _quickPlaySearchOverlay?.SetStatus(failure);
                SetBusy(false, failure);
                if (_browserSummary != null) _browserSummary.text = failure;
                // The failure text stays on the overlay for 1.25 s before the overlay closes. This
                // path stops the routine and never creates a table.
                yield return new WaitForSecondsRealtime(1.25f);
                _quickPlaySearchOverlay?.Hide();
                yield break;
            }

            OnlineRoomSummary[] rooms = browse.Value ?? Array.Empty<OnlineRoomSummary>();
            // The fetched list is rendered into the browser too, so the room list behind the
            // overlay matches what quick play searched.
            RenderRoomList(rooms);

            // A room is picked only if it is not ranked, is casual and public, has no password and
            // has a free seat. Its status must also be empty or "waiting". FirstOrDefault takes
            // the first match in server order, not the sorted browser order, and null entries are
            // skipped.
            OnlineRoomSummary target = rooms.FirstOrDefault(room =>
                room != null &&
                !room.is_ranked &&
                string.Equals(room.game_mode, "casual", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(room.visibility, "public", StringComparison.OrdinalIgnoreCase) &&
                !room.password_required &&
                room.player_count < room.max_players &&
                (string.IsNullOrWhiteSpace(room.status) ||
                 string.Equals(room.status, "waiting", StringComparison.OrdinalIgnoreCase)));

            // The search overlay stays up until at least 3 s have passed since searchStartedAt,
            // even when the browse came back at once.
            yield return WaitForQuickPlayMinimum(searchStartedAt, 3.00f);
            if (QuickPlayWasCancelled()) yield break;

            if (target != null)
            {
                _quickPlaySearchOverlay?.SetStatus("MATCH FOUND!\nJOINING TABLE...");
                SetGlobalStatus("QUICK PLAY • MATCH FOUND");
                yield return new WaitForSecondsRealtime(0.80f);
                if (QuickPlayWasCancelled()) yield break;

                OnlineApiResult<OnlineRoomState> join = default;
                // The password is empty because the filter above only accepts rooms that need no
                // password.
                OnlineJoinRoomRequest joinRequest = new OnlineJoinRoomRequest { code = target.code, password = string.Empty, card_back_key = ShowdownVisuals.SelectedCardBackKey };
                yield return _api.JoinRoom(_account.AccessToken, joinRequest, result => join = result);
                if (QuickPlayWasCancelled()) yield break;

                if (join.Success)
                {
                    // The joined room state becomes the panel's current room before ShowRoomState
                    // reads it, and polling starts only after that.
                    _room = join.Value;
                    _quickPlaySearchOverlay?.Hide();
                    SetBusy(false, "MATCH FOUND");
                    ShowRoomState();
                    StartPolling();
                    yield break;
                }

                // A failed join is not reported as an error. Control falls through to table
                // creation after a short pause.
                _quickPlaySearchOverlay?.SetStatus("THAT TABLE FILLED UP.\nCREATING A NEW TABLE...");
                yield return new WaitForSecondsRealtime(0.80f);
            }
            else
            {
                _quickPlaySearchOverlay?.SetStatus("NO OPEN LOBBIES FOUND.\nCREATING YOUR TABLE...");
                SetGlobalStatus("QUICK PLAY • CREATING A TABLE");
                yield return new WaitForSecondsRealtime(0.90f);
            }
            // The join-failure path and the no-match path both reach this check, and both then
            // create a table.
            if (QuickPlayWasCancelled()) yield break;

            // Quick-play tables are public and casual, with 8 seats, 5 lives, normal bots, random
            // teams of 2 and spectators allowed. Their name is the account display name followed
            // by "'s Quick Play".
            OnlineCreateRoomRequest create = new OnlineCreateRoomRequest
            {
                name = _account.DisplayName + "'s Quick Play",
                visibility = "public",
                password = string.Empty,
                max_players = 8,
                starting_lives = 5,
                bot_difficulty = "normal",
                game_mode = "casual",
                team_size = 2,
                team_assignment = "random",
                allow_spectators = true,
                show_teammate_cards = false,
                card_back_key = ShowdownVisuals.SelectedCardBackKey
            };
            OnlineApiResult<OnlineRoomState> created = default;
            yield return _api.CreateRoom(_account.AccessToken, create, result => created = result);
            if (QuickPlayWasCancelled()) yield break;

            if (created.Success)
            {
                _room = created.Value;
                _quickPlaySearchOverlay?.SetStatus("TABLE READY!\nJOINING...");
                yield return new WaitForSecondsRealtime(0.50f);
                _quickPlaySearchOverlay?.Hide();
                SetBusy(false, "QUICK PLAY TABLE CREATED");
                ShowRoomState();
                StartPolling();
            }
            else
            {
                // The server's message is kept in its own case for SetBusy and is shown
                // upper-cased on the overlay. The overlay closes after 1.2 s.
                string createError = string.IsNullOrWhiteSpace(created.ErrorMessage)
                    ? "COULD NOT CREATE A QUICK PLAY TABLE"
                    : created.ErrorMessage;
                _quickPlaySearchOverlay?.SetStatus(createError.ToUpperInvariant());
                SetBusy(false, createError);
                yield return new WaitForSecondsRealtime(1.20f);
                _quickPlaySearchOverlay?.Hide();
            }
        }

        /// <summary>
        /// Public entry point for a room matched elsewhere. A null room is ignored. Otherwise it
        /// follows the same steps as a successful join: store the room, clear the busy state, show
        /// it and start polling.
        /// </summary>
        public void EnterMatchedRoom(OnlineRoomState room)
        {
            if (room == null)
                return;

            _room = room;
            SetBusy(false, "RANKED MATCH FOUND");
            ShowRoomState();
            StartPolling();
        }

        private void ShowCreateScreen()
        {
            // Without a signed-in account the create form is not shown; control goes to
            // ShowCorrectInitialScreen instead.
            if (!_account.IsSignedIn)
                ShowCorrectInitialScreen();
            else
            {
                _createName.text = _account.DisplayName + "'s Room";
                SetScreen(_createRoot);
                SetGlobalStatus("CREATE A PUBLIC OR PRIVATE ROOM");
            }
        }

        /// <summary>
        /// With no current room this falls back to the browser. Status "waiting", in any case,
        /// opens the lobby. Every other status, including null or empty, opens the match screen.
        /// </summary>
        private void ShowRoomState()
        {
            if (_room == null)
            {
                ShowBrowserScreen();
                return;
            }

            if (string.Equals(_room.status, "waiting", StringComparison.OrdinalIgnoreCase))
            {
                SetScreen(_lobbyRoot);
                RefreshLobby();
            }
            else
            {
                SetScreen(_matchRoot);
                RefreshMatch();
            }

            // The global status shows the room name, or "ROOM" when the name is blank.
            SetGlobalStatus(string.IsNullOrWhiteSpace(_room.name) ? "ROOM" : _room.name);
        }

        /// <summary>
        /// Activates exactly one of the five screen roots and leaves the others off; null roots are
        /// skipped. It also fits the header to the target screen. SetActive is only called when the
        /// state actually changes.
        /// </summary>
        private void SetScreen(GameObject screen)
        {
            if (_rankedGuestPopup != null && _rankedGuestPopup.activeSelf) _rankedGuestPopup.SetActive(false);
            GameObject[] screens = { _signedOutRoot, _browserRoot, _createRoot, _lobbyRoot, _matchRoot };
            // The deal animation is stopped only when a different screen was active. Calling again
            // with the screen already shown leaves it running.
            bool showedAnotherScreen = screens.Any(item => item != null && item.activeSelf && item != screen);
            if (showedAnotherScreen)
                StopDealAnimation();

            foreach (GameObject item in screens)
            {
                if (item == null)
                    continue;

                bool shouldSelect = item == screen;
                if (item.activeSelf != shouldSelect)
                    item.SetActive(shouldSelect);
            }

            bool inBrowser = screen == _browserRoot;
            // The header is hidden on the browser screen and shown on every other screen.
            if (_headerRoot != null && _headerRoot.activeSelf == inBrowser)
                _headerRoot.SetActive(!inBrowser);

            if (_headerSettingsButton != null)
            {
                bool settingsVisible = screen == _lobbyRoot || screen == _matchRoot;
                if (_headerSettingsButton.gameObject.activeSelf != settingsVisible)
                    _headerSettingsButton.gameObject.SetActive(settingsVisible);
                _headerSettingsButton.interactable = settingsVisible;

                RectTransform settingsRect = _headerSettingsButton.GetComponent<RectTransform>();
                if (settingsRect != null)
                    settingsRect.anchoredPosition = screen == _matchRoot ? new Vector2(-208f, 0f) : new Vector2(-170f, 0f);
            }

            if (_headerBackButton != null)
            {
                bool inMatch = screen == _matchRoot;
                RectTransform backRect = _headerBackButton.GetComponent<RectTransform>();
                if (backRect != null)
                {
                    // In a match the back button turns into a wider, danger-coloured "LEAVE TABLE"
                    // button with a smaller font; elsewhere it reads "BACK".
                    backRect.sizeDelta = inMatch ? new Vector2(178f, 48f) : new Vector2(140f, 48f);
                    backRect.anchoredPosition = new Vector2(-18f, 0f);
                }

                if (_headerBackButtonText != null)
                {
                    _headerBackButtonText.text = inMatch ? "LEAVE TABLE" : "BACK";
                    _headerBackButtonText.fontSize = inMatch ? 17 : 20;
                }

                Image backImage = _headerBackButton.GetComponent<Image>();
                if (backImage != null)
                    backImage.color = inMatch ? UIFactory.Danger : UIFactory.PanelSoft;
            }

            // The account overlay button shows only for a signed-in account and never on the
            // signed-out or match screens.
            bool accountVisible = _account != null && _account.IsSignedIn && screen != _signedOutRoot && screen != _matchRoot;
            ShowdownAccountOverlay.Instance?.SetButtonVisible(accountVisible);

            // After a switch, the new screen and then the header are moved to the end of the
            // sibling order. Unity draws later siblings on top, so the header stays above the
            // screen.
            if (showedAnotherScreen && screen != null)
                screen.transform.SetAsLastSibling();
            if (showedAnotherScreen && _headerRoot != null && _headerRoot.activeSelf)
                _headerRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Forced refresh: it skips the rate limit but still waits behind a running browse or a
        /// busy panel.
        /// </summary>
        private void RefreshBrowser()
        {
            QueueBrowserRefresh(true);
        }

        /// <summary>
        /// Nothing happens while signed out or inactive. If a browse is running or the panel is
        /// busy, or if an unforced call comes before _nextBrowseAllowedRealtime, the request is
        /// only recorded in _browseRefreshQueued. FinishBrowseRoutine replays that flag later.
        /// </summary>
        private void QueueBrowserRefresh(bool force)
        {
            if (!_account.IsSignedIn || !isActiveAndEnabled)
                return;

            if (_browseRoutine != null || _busy)
            {
                _browseRefreshQueued = true;
                return;
            }

            if (!force && Time.realtimeSinceStartup < _nextBrowseAllowedRealtime)
            {
                _browseRefreshQueued = true;
                return;
            }

            _browseRoutine = StartCoroutine(BrowseRoutine());
        }

        private IEnumerator BrowseRoutine()
        {
            // The queued flag is cleared at the start, so any refresh requested while this run is
            // in flight sets it again and causes one more run afterwards.
            _browseRefreshQueued = false;

            // The routine waits up to 5 s for the account to stop being busy, then goes on
            // regardless. If the account signs out meanwhile, the wait ends early.
            float accountWaitDeadline = Time.realtimeSinceStartup + 5f;
            while (_account.IsBusy && _account.IsSignedIn && Time.realtimeSinceStartup < accountWaitDeadline)
                yield return null;

            if (!_account.IsSignedIn || string.IsNullOrWhiteSpace(_account.AccessToken))
            {
                FinishBrowseRoutine(false);
                yield break;
            }

            if (_browserSummary != null)
                _browserSummary.text = "CONNECTING TO ONLINE SERVER...";

            SetBusy(true, "LOADING PUBLIC ROOMS...");
            float requestStarted = Time.realtimeSinceStartup;
            // One frame passes before the request; that frame is counted in the measured ping.
            yield return null;

            OnlineApiResult<OnlineRoomSummary[]> result = default;
            yield return _api.Browse(_account.AccessToken, value => result = value);

            if (!result.Success && result.StatusCode == 401 && !_account.IsGuest)
            {
                bool renewed = false;
                SetGlobalStatus("RECONNECTING ACCOUNT SESSION...");
                yield return _account.RenewSessionRoutine(value => renewed = value);
                if (renewed)
                    yield return _api.Browse(_account.AccessToken, value => result = value);
            }

            // As in quick play, the ping covers any session renewal and has a floor of 1 ms.
            _lastServerPingMs = Mathf.Max(
                1,
                Mathf.RoundToInt((Time.realtimeSinceStartup - requestStarted) * 1000f));

            if (result.Success)
            {
                OnlineRoomSummary[] rooms = result.Value ?? Array.Empty<OnlineRoomSummary>();
                _hasSuccessfulBrowse = true;
                _browseFailureCount = 0;
                _lastBrowseAccessToken = _account.AccessToken ?? string.Empty;
                // After a success, unforced refreshes are held off for 0.75 s.
                _nextBrowseAllowedRealtime = Time.realtimeSinceStartup + 0.75f;
                RenderRoomList(rooms);

                string pingLabel = _lastServerPingMs > 0
                    ? _lastServerPingMs + " MS"
                    : "-- MS";
                SetBusy(false, rooms.Length == 0
                    ? "NO PUBLIC ROOMS  •  " + pingLabel
                    : rooms.Length + " PUBLIC ROOM(S)  •  " + pingLabel);
            }
            else
            {
                _hasSuccessfulBrowse = false;
                // The failure count is capped at 6, and the delay is 1.5 × 1.75^(count−1) seconds
                // with a ceiling of 15. Counts 1 to 5 give about 1.5, 2.6, 4.6, 8.0 and 14.1 s;
                // count 6 would give 24.6 and is cut to 15. The label rounds up, so 1.5 s shows
                // "2S".
                _browseFailureCount = Mathf.Min(_browseFailureCount + 1, 6);
                float retryDelay = Mathf.Min(
                    15f,
                    1.5f * Mathf.Pow(1.75f, _browseFailureCount - 1));
                _nextBrowseAllowedRealtime = Time.realtimeSinceStartup + retryDelay;

                // Rendering the empty list first sets the summary to its normal text; the next
                // lines then overwrite it with the failure and countdown. This order has to stay.
                RenderRoomList(Array.Empty<OnlineRoomSummary>());
                string failure = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "COULD NOT LOAD ONLINE ROOMS."
                    : result.ErrorMessage.ToUpperInvariant();
                if (_browserSummary != null)
                    _browserSummary.text = failure + "  RETRYING IN " + Mathf.CeilToInt(retryDelay) + "S";
                SetBusy(false, failure);
                // Setting the flag on failure makes FinishBrowseRoutine schedule an automatic
                // retry once the backoff delay has passed.
                _browseRefreshQueued = true;
            }

            FinishBrowseRoutine(result.Success);
        }

        /// <summary>
        /// This clears _busy and the routine handle before anything else, so QueueBrowserRefresh
        /// can start a new browse. If the panel is inactive or signed out, pending requests are
        /// dropped instead of replayed.
        /// </summary>
        private void FinishBrowseRoutine(bool successful)
        {
            _busy = false;
            _browseRoutine = null;

            if (!isActiveAndEnabled || !_account.IsSignedIn)
            {
                _browseRefreshQueued = false;
                return;
            }

            if (_browseRefreshQueued)
                StartCoroutine(DelayedBrowserRefresh());
        }

        private IEnumerator DelayedBrowserRefresh()
        {
            // The coroutine polls each frame until the backoff or throttle time is reached. It
            // gives up quietly if the panel is disabled or the account signs out during the wait.
            while (isActiveAndEnabled && _account.IsSignedIn && Time.realtimeSinceStartup < _nextBrowseAllowedRealtime)
                yield return null;

            if (!isActiveAndEnabled || !_account.IsSignedIn)
                yield break;

            _browseRefreshQueued = false;
            QueueBrowserRefresh(true);
        }

        /// <summary>
        /// The full list is kept in _lastBrowserRooms, and the summary reports its full length.
        /// Only the first six rooms after sorting get rows, so the sort order decides which six are
        /// visible.
        /// </summary>
        private void RenderRoomList(OnlineRoomSummary[] rooms)
        {
            ClearChildren(_roomListRoot);
            _lastBrowserRooms = rooms ?? Array.Empty<OnlineRoomSummary>();

            if (_browserSummary != null)
            {
                string pingLabel = _lastServerPingMs > 0 ? _lastServerPingMs + " MS" : "-- MS";
                _browserSummary.text = string.Format("{0} PUBLIC LOBBY/LOBBIES  •  ", _lastBrowserRooms.Length) +
                                       "SERVER PING " + pingLabel + "  •  SORT: " + GetBrowserSortLabel() +
                                       "  •  PRIVATE ROOMS: JOIN BY CODE";
            }

            UpdateBrowserSortIndicators();
            OnlineRoomSummary[] displayedRooms = SortBrowserRooms(_lastBrowserRooms).Take(6).ToArray();

            if (displayedRooms.Length == 0)
            {
                Text empty = UIFactory.CreateText(
                    _roomListRoot,
                    "Empty",
                    "NO PUBLIC LOBBIES ARE WAITING\n<size=17>Create one, or use a private room code on the right.</size>",
                    21,
                    UIFactory.Muted,
                    TextAnchor.MiddleCenter,
                    FontStyle.Bold);
                empty.gameObject.AddComponent<LayoutElement>().preferredHeight = 150f;
                return;
            }

            foreach (OnlineRoomSummary room in displayedRooms)
                BuildBrowserRoomRow(room);

            // The layout is rebuilt at once so the new rows have their final sizes in this frame,
            // not in the next one.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_roomListRoot);
        }

        /// <summary>
        /// Null rooms are dropped. Every sort field except room name falls back to the display
        /// name, ignoring case, as a tiebreak, and a blank name sorts as "UNNAMED LOBBY".
        /// </summary>
        private IEnumerable<OnlineRoomSummary> SortBrowserRooms(IEnumerable<OnlineRoomSummary> rooms)
        {
            IEnumerable<OnlineRoomSummary> source = (rooms ?? Array.Empty<OnlineRoomSummary>()).Where(room => room != null);
            switch (_browserSortField)
            {
                case BrowserSortField.Players:
                    // Descending players sort fullest first, then by raw player count; a 3/8 room
                    // (0.375) ranks above a 2/8 room (0.25). Ascending sorts break fill-ratio ties
                    // by seat count instead.
                    if (!_browserSortAscending)
                        return source.OrderByDescending(GetRoomFillRatio)
                            .ThenByDescending(room => room.player_count)
                            .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                    return source.OrderBy(GetRoomFillRatio)
                        .ThenBy(room => room.max_players)
                        .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);

                case BrowserSortField.GameMode:
                    if (!_browserSortAscending)
                        return source.OrderByDescending(GetRoomGameModeSortKey, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                    return source.OrderBy(GetRoomGameModeSortKey, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);

                case BrowserSortField.Privacy:
                    if (!_browserSortAscending)
                        return source.OrderByDescending(GetRoomPrivacyKey, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                    return source.OrderBy(GetRoomPrivacyKey, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);

                // Rooms without their own ping share the last server ping. If that is also unset
                // they get int.MaxValue, which puts them last in ascending order.
                case BrowserSortField.Ping:
                    if (!_browserSortAscending)
                        return source.OrderByDescending(GetRoomPing)
                            .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                    return source.OrderBy(GetRoomPing)
                        .ThenBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);

                default:
                    if (!_browserSortAscending)
                        return source.OrderByDescending(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
                    return source.OrderBy(room => SafeRoomText(room.name, "UNNAMED LOBBY"), StringComparer.OrdinalIgnoreCase);
            }
        }

        private void BuildBrowserRoomRow(OnlineRoomSummary room)
        {
            Image row = UIFactory.CreatePanel(
                _roomListRoot,
                "Room " + room.code,
                new Color(1f, 1f, 1f, 0.045f),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            RectTransform rowRect = row.rectTransform;
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(0f, 76f);
            LayoutElement rowLayout = row.gameObject.AddComponent<LayoutElement>();
            rowLayout.minHeight = 76f;
            rowLayout.preferredHeight = 76f;
            rowLayout.flexibleHeight = 0f;

            // A room is full only if it has a positive seat limit, every seat is taken, and it
            // allows neither joining in progress nor spectators. An 8/8 room that allows
            // spectators stays clickable.
            bool full = room.max_players > 0 &&
                        room.player_count >= room.max_players &&
                        !room.joinable_in_progress && !room.allow_spectators;
            // The whole row is the button. The text columns turn raycastTarget off so clicks pass
            // through them to the row.
            Button button = row.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.interactable = !full;
            row.gameObject.AddComponent<ShowdownArtworkHotspotFeedback>().Configure(
                new Color(1f, 1f, 1f, 0.045f),
                new Color(0.10f, 0.95f, 0.62f, 0.16f),
                new Color(0.01f, 0.08f, 0.05f, 0.42f),
                1.008f,
                0.992f,
                new Vector2(0f, -2f));
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                // The room is captured by the closure, so each row joins its own code with an
                // empty password.
                JoinRoom(room.code, string.Empty);
            });

            string privacy = string.IsNullOrWhiteSpace(room.visibility) ? "PUBLIC" : room.visibility.ToUpperInvariant();
            string gameMode = GetRoomGameMode(room);
            int rowPing = GetRoomPing(room);
            string pingText = rowPing > 0 ? rowPing + " MS" : "-- MS";

            CreateRoomColumn(row.transform, "Room Name",
                "<b>" + SafeRoomText(room.name, "UNNAMED LOBBY") + "</b>\n<size=14><color=#96A8B8>HOST: " +
                SafeRoomText(room.host_name, "Guest") + "</color></size>", 0f, 0.355f, TextAnchor.MiddleLeft, 18);
            CreateRoomColumn(row.transform, "Players",
                "<b>" + room.player_count + " / " + room.max_players +
                "</b>  <size=13><color=#96A8B8>◉ " + room.spectator_count +
                "</color></size>\n<size=13><color=#96A8B8>" + BuildShortPlayerPreview(room) +
                "</color></size>", 0.355f, 0.522f, TextAnchor.MiddleCenter, 17);
            CreateRoomColumn(row.transform, "Game Mode", gameMode, 0.522f, 0.690f, TextAnchor.MiddleCenter, 16);
            CreateRoomColumn(row.transform, "Privacy",
                privacy + (room.password_required ? "\n<size=13>LOCKED</size>" : "\n<size=13>OPEN</size>"),
                0.690f, 0.890f, TextAnchor.MiddleCenter, 16);
            // The hint reads FULL for rooms blocked above. A seated-out room that allows
            // spectators reads "CLICK TO WATCH", and every other room reads "CLICK TO JOIN".
            CreateRoomColumn(row.transform, "Ping",
                pingText + "\n<size=13>" + (full ? "FULL" : room.player_count >= room.max_players && room.allow_spectators ? "CLICK TO WATCH" : "CLICK TO JOIN") + "</size>",
                0.890f, 1f, TextAnchor.MiddleCenter, 15);
        }

        /// <summary>
        /// The column spans a horizontal fraction of the row, minimumX to maximumX, and the full
        /// height, inset 9 px at the sides and 4 px at the top and bottom. The row's five columns
        /// use the bounds 0, 0.355, 0.522, 0.690, 0.890 and 1.
        /// </summary>
        private static void CreateRoomColumn(
            Transform parent,
            string name,
            string value,
            float minimumX,
            float maximumX,
            TextAnchor alignment,
            int fontSize)
        {
            Text text = UIFactory.CreateText(
                parent,
                name,
                value,
                fontSize,
                Color.white,
                alignment,
                FontStyle.Bold);
            text.raycastTarget = false;
            text.rectTransform.anchorMin = new Vector2(minimumX, 0f);
            text.rectTransform.anchorMax = new Vector2(maximumX, 1f);
            text.rectTransform.offsetMin = new Vector2(9f, 4f);
            text.rectTransform.offsetMax = new Vector2(-9f, -4f);
        }

        private string GetBrowserSortLabel()
        {
            switch (_browserSortField)
            {
                case BrowserSortField.Players:
                    return "PLAYERS";
                case BrowserSortField.GameMode:
                    return "GAME MODE";
                case BrowserSortField.Privacy:
                    return "PRIVACY";
                case BrowserSortField.Ping:
                    return "PING";
                default:
                    return "ROOM NAME";
            }
        }

        /// <summary>
        /// A null room or one without a positive seat limit counts as empty (0), which avoids
        /// division by zero. A 3-of-8 room gives 0.375.
        /// </summary>
        private static float GetRoomFillRatio(OnlineRoomSummary room)
        {
            if (room == null || room.max_players <= 0)
                return 0f;
            return (float)room.player_count / room.max_players;
        }

        /// <summary>
        /// The key joins mode, bot difficulty, lives and status with "|" and fills in casual and
        /// normal for blanks. A room might give "casual|normal|05|waiting". Lives are padded to two
        /// digits so that 5 sorts before 10 as a string.
        /// </summary>
        private static string GetRoomGameModeSortKey(OnlineRoomSummary room)
        {
            if (room == null)
                return string.Empty;
            string mode = string.IsNullOrWhiteSpace(room.game_mode) ? "casual" : room.game_mode;
            string bot = string.IsNullOrWhiteSpace(room.bot_difficulty) ? "normal" : room.bot_difficulty;
            return mode + "|" + bot + "|" + room.starting_lives.ToString("D2") + "|" + (room.status ?? string.Empty);
        }

        /// <summary>
        /// A positive ping reported by the room wins. Otherwise the last measured server ping is
        /// used, or int.MaxValue when none has been measured.
        /// </summary>
        private int GetRoomPing(OnlineRoomSummary room)
        {
            if (room != null && room.ping_ms > 0)
                return room.ping_ms;
            return _lastServerPingMs <= 0 ? int.MaxValue : _lastServerPingMs;
        }
    }
}
