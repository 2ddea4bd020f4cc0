/*
 * Runs the friends and party UI on its own persistent canvas. A top-right FRIENDS button, shown
 * only while signed in, opens a full-screen panel listing data from a server summary. A heartbeat
 * every five seconds while signed in updates the party id and the button's notification count, and
 * reloads the lists if the panel is open. Server calls go through Call, which sends the account
 * manager's current token and, after a 401, renews and retries once for non-guests. Row actions
 * run through Act or their own routines and report in a status line, and Render rebuilds every row
 * from the stored summary and search results.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The FRIENDS top-bar button beside ACCOUNT and the full-screen friends panel it opens. Like
    /// the account overlay it creates itself at start-up and lives across scene loads.
    /// </summary>
    public sealed class ShowdownSocialOverlay : MonoBehaviour
    {
        public static ShowdownSocialOverlay Instance { get; private set; }

        /// <summary>
        /// Wait between beats, counted from the end of each beat's calls.
        /// </summary>
        private const float HeartbeatSeconds = 5f;

        private ShowdownAccountManager _manager;
        private ShowdownSocialApi _api;
        private RectTransform _canvasRoot;
        private GameObject _overlay;
        private RectTransform _content;
        private Button _friendsButton;
        private Text _friendsButtonText;
        private Text _status;
        private InputField _search;
        private RectTransform _list;
        /// <summary>
        /// Last summary from the server; null before the first load and after sign-out, when Render
        /// draws only search results.
        /// </summary>
        private SocialSummary _summary;
        /// <summary>
        /// Null means no search is shown; an empty array means a search found no one, so the
        /// section stays hidden and the status says so.
        /// </summary>
        private SocialUser[] _searchResults;
        /// <summary>
        /// Centre height of the next row, measured down from the list's top; Render resets it and
        /// each header or row lowers it.
        /// </summary>
        private float _rowY;
        /// <summary>
        /// What the app last asked for; the button shows only when this is true and the player is
        /// signed in.
        /// </summary>
        private bool _buttonRequestedVisible = true;

        /// <summary>
        /// The party the player is in; empty while in none.
        /// </summary>
        public string CurrentPartyId { get; private set; } = string.Empty;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // A scene that already holds an overlay gets no second one.
            if (FindAnyObjectByType<ShowdownSocialOverlay>() != null) return;
            var host = new GameObject("31 SHOWDOWN - Social UI");
            DontDestroyOnLoad(host);
            host.AddComponent<ShowdownSocialOverlay>();
        }

        private void Awake()
        {
            // A duplicate removes its whole object, keeping the first instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            _manager = ShowdownAccountManager.EnsureExists();
            _api = new ShowdownSocialApi(_manager.Config);
            // Subscribed before anything is built; Close, ApplyButtonVisible and
            // SetNotificationCount each skip objects not yet made.
            _manager.StateChanged += HandleAccountChanged;
            StartCoroutine(BuildWhenCanvasReady());
            // Runs for this object's lifetime and checks the sign-in itself on each beat.
            StartCoroutine(HeartbeatLoop());
        }

        private void OnDestroy()
        {
            // Unsubscribes so the manager, which outlives scene loads, does not call a destroyed
            // overlay.
            if (_manager != null) _manager.StateChanged -= HandleAccountChanged;
            if (Instance == this) Instance = null;
        }

        public void SetButtonVisible(bool visible)
        {
            // Kept so a button built later starts in the requested state.
            _buttonRequestedVisible = visible;
            ApplyButtonVisible();
        }

        /// <summary>
        /// The button shows only while signed in; signing out closes the panel and forgets the
        /// previous account's lists and party.
        /// </summary>
        private void HandleAccountChanged()
        {
            if (!_manager.IsSignedIn)
            {
                Close();
                _summary = null;
                _searchResults = null;
                CurrentPartyId = string.Empty;
                // Puts the button text back to plain FRIENDS.
                SetNotificationCount(0);
            }
            ApplyButtonVisible();
        }

        private void ApplyButtonVisible()
        {
            if (_friendsButton != null) _friendsButton.gameObject.SetActive(_buttonRequestedVisible && _manager != null && _manager.IsSignedIn);
        }

        public void Close()
        {
            if (_overlay != null) _overlay.SetActive(false);
        }

        private IEnumerator BuildWhenCanvasReady()
        {
            // Same order as the account canvas, so the two top-bar buttons sit on one layer.
            _canvasRoot = UIFactory.CreateCanvas(transform, "31 SHOWDOWN - Persistent Social Canvas", 500);
            // The button is built before the backdrop, so the backdrop, a later sibling, draws
            // over it while open.
            BuildButton();
            BuildOverlay();
            yield break;
        }

        /// <summary>
        /// Placed at the top right, to the right of the ACCOUNT button (which ends 330 pixels in
        /// from the edge).
        /// </summary>
        private void BuildButton()
        {
            _friendsButton = UIFactory.CreateButton(_canvasRoot, "FRIENDS", Open, UIFactory.PanelSoft, new Vector2(250f, 44f));
            var rect = _friendsButton.GetComponent<RectTransform>();
            // Anchored and pivoted at the top-right corner, so -56, -56 puts the button's corner
            // 56 pixels in from each edge, and its 250 width reaches 306 pixels in.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-56f, -56f);
            _friendsButtonText = _friendsButton.GetComponentInChildren<Text>();
            // Smaller than the default text so the label with a count fits.
            _friendsButtonText.fontSize = 16;
            _friendsButton.transform.SetAsLastSibling();
            ApplyButtonVisible();
        }

        /// <summary>
        /// The backdrop blocks clicks to the screens below. The content area is left empty for
        /// the friends, requests, invites and party lists.
        /// </summary>
        private void BuildOverlay()
        {
            // An 84% black backdrop across the whole canvas; the panel on it is 910 by 750.
            var back = UIFactory.CreatePanel(_canvasRoot, "Social Backdrop", new Color(0f, 0f, 0f, .84f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _overlay = back.gameObject;
            var panel = UIFactory.CreatePanel(back.transform, "Social Panel", UIFactory.Panel, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-455f, -375f), new Vector2(455f, 375f));
            var title = UIFactory.CreateText(panel.transform, "Title", "FRIENDS & PARTY", 43, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 642f);
            title.rectTransform.offsetMax = new Vector2(-30f, -26f);
            // Insets of 45 at each side, 95 below and 120 above leave an 820 by 535 area, the
            // width every list row uses.
            _content = UIFactory.CreateRect(panel.transform, "Social Content", Vector2.zero, Vector2.one, new Vector2(45f, 95f), new Vector2(-45f, -120f));
            _status = UIFactory.CreateText(_content, "Status", "", 18, UIFactory.Muted, TextAnchor.UpperCenter, FontStyle.Bold);
            _status.rectTransform.offsetMin = new Vector2(0f, 505f);
            _search = CreateSearchInput(_content);
            var search = UIFactory.CreateButton(_content, "SEARCH", () => StartCoroutine(SearchRoutine()), UIFactory.Accent, new Vector2(200f, 46f));
            // Input and button share one row: the 600-wide input centred at -100 spans -400 to
            // 200, and the 200-wide button centred at 310 spans 210 to 410, inside the content's
            // half-width of 410.
            PlaceRow(search.GetComponent<RectTransform>(), 310f, -62f, 200f, 46f);
            // The lists fill the content below its top 95 pixels, under the search row.
            _list = UIFactory.CreateRect(_content, "Social Lists", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0f, -95f));

            var close = UIFactory.CreateButton(panel.transform, "CLOSE", Close, UIFactory.PanelSoft, new Vector2(250f, 54f));
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(.5f, 0f);
            closeRect.pivot = new Vector2(.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0f, 20f);
            _overlay.SetActive(false);
        }

        private void Open()
        {
            // Closes the account overlay first so the two full-screen panels never stack.
            ShowdownAccountOverlay.Instance?.CloseAccount();
            _overlay.SetActive(true);
            _overlay.transform.SetAsLastSibling();
            // SummaryRoutine clears this text only if it is still showing when the load succeeds.
            _status.text = "LOADING...";
            StartCoroutine(SummaryRoutine());
        }

        private InputField CreateSearchInput(Transform parent)
        {
            var background = UIFactory.CreatePanel(parent, "Search Input", new Color32(5, 12, 17, 255), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            PlaceRow(background.rectTransform, -100f, -62f, 600f, 46f);
            var text = UIFactory.CreateText(background.transform, "Text", "", 20, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            text.rectTransform.offsetMin = new Vector2(16f, 0f); text.rectTransform.offsetMax = new Vector2(-16f, 0f);
            var placeholder = UIFactory.CreateText(background.transform, "Placeholder", "Find a player by name", 20, new Color(1, 1, 1, .35f), TextAnchor.MiddleLeft, FontStyle.Normal);
            placeholder.rectTransform.offsetMin = new Vector2(16f, 0f); placeholder.rectTransform.offsetMax = new Vector2(-16f, 0f);
            // The InputField goes on the background panel, with the child text and placeholder
            // wired to it.
            var input = background.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholder;
            // Single line, so the field keeps one line of text.
            input.lineType = InputField.LineType.SingleLine;
            return input;
        }

        /// <summary>
        /// Places a rect by its centre, measured from the top centre of its parent.
        /// </summary>
        private static void PlaceRow(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchored at the parent's top centre, so y is negative going down and x is measured
            // from the centre.
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private void SetNotificationCount(int count)
        {
            // A count of 3 shows "FRIENDS (3)"; zero or less shows the plain label.
            if (_friendsButtonText != null) _friendsButtonText.text = count > 0 ? "FRIENDS (" + count + ")" : "FRIENDS";
        }

        private void SetParty(SocialParty party)
        {
            // A reply without a party, or with an empty one, means the player is in none.
            CurrentPartyId = party != null && !string.IsNullOrWhiteSpace(party.party_id) ? party.party_id : string.Empty;
        }

        /// <summary>
        /// While signed in, tells the server the player is online and picks up the notification
        /// count and party; an open panel reloads its lists on each beat.
        /// </summary>
        private IEnumerator HeartbeatLoop()
        {
            // Ends only when this object is destroyed.
            while (true)
            {
                if (_manager.IsSignedIn)
                {
                    OnlineApiResult<SocialHeartbeatData> result = default;
                    yield return Call<SocialHeartbeatData>((token, done) => _api.Heartbeat(token, done), value => result = value);
                    // Sign-in is checked again because the player may have signed out during the
                    // call, and a late reply then leaves the cleared party and count alone.
                    if (result.Success && _manager.IsSignedIn)
                    {
                        SetParty(result.Value.party);
                        SetNotificationCount(result.Value.notification_count);
                        // The reload finishes before the five-second wait starts.
                        if (_overlay != null && _overlay.activeSelf) yield return SummaryRoutine();
                    }
                }
                // Uses scaled time, so while the time scale is 0 the next beat does not come.
                yield return new WaitForSeconds(HeartbeatSeconds);
            }
        }

        private IEnumerator SummaryRoutine()
        {
            if (!_manager.IsSignedIn) yield break;
            OnlineApiResult<SocialSummary> result = default;
            yield return Call<SocialSummary>((token, done) => _api.Summary(token, done), value => result = value);
            if (!result.Success)
            {
                // On error the previous lists stay on screen.
                _status.text = result.ErrorMessage;
                yield break;
            }
            _summary = result.Value;
            SetParty(_summary.party);
            SetNotificationCount(_summary.notification_count);
            // Only the loading text is cleared, so any other status message stays.
            if (_status.text == "LOADING...") _status.text = string.Empty;
            Render();
        }

        private IEnumerator SearchRoutine()
        {
            OnlineApiResult<SocialSearchData> result = default;
            // The text is trimmed before sending; an empty box sends an empty query.
            yield return Call<SocialSearchData>((token, done) => _api.Search(token, _search.text.Trim(), done), value => result = value);
            // A success without a users array counts as no match; a failure sets null, so the
            // results section disappears.
            _searchResults = result.Success ? result.Value.users ?? Array.Empty<SocialUser>() : null;
            _status.text = !result.Success ? result.ErrorMessage : _searchResults.Length == 0 ? "NO PLAYER FOUND" : string.Empty;
            Render();
        }

        /// <summary>
        /// Runs one friend, block or invite call, reports it and reloads the lists.
        /// </summary>
        private void Act(Func<string, Action<OnlineApiResult<SocialActionData>>, IEnumerator> call, string done)
        {
            // Run on this object, so it stops if the overlay is destroyed.
            StartCoroutine(ActRoutine(call, done));
        }

        private IEnumerator ActRoutine(Func<string, Action<OnlineApiResult<SocialActionData>>, IEnumerator> call, string done)
        {
            OnlineApiResult<SocialActionData> result = default;
            yield return Call(call, value => result = value);
            if (result.Success)
            {
                // Old search results go so their buttons do not outlive the action; SummaryRoutine
                // redraws the lists.
                _searchResults = null;
                yield return SummaryRoutine();
            }
            // Set after the reload so SummaryRoutine's loading check cannot clear it.
            _status.text = result.Success ? done : result.ErrorMessage;
        }

        /// <summary>
        /// Runs one call with the current access token. On 401 a signed-in, non-guest account
        /// renews its session once and retries with the new token; guests just report the error.
        /// </summary>
        private IEnumerator Call<T>(Func<string, Action<OnlineApiResult<T>>, IEnumerator> call, Action<OnlineApiResult<T>> done)
        {
            OnlineApiResult<T> result = default;
            // call may run twice, each time with the token current at that moment; done is always
            // called once with the last result.
            yield return call(_manager.AccessToken, value => result = value);
            if (!result.Success && result.StatusCode == 401 && !_manager.IsGuest)
            {
                bool renewed = false;
                yield return _manager.RenewSessionRoutine(value => renewed = value);
                if (renewed) yield return call(_manager.AccessToken, value => result = value);
            }
            done(result);
        }

        private IEnumerator RespondInviteRoutine(SocialInvite invite, string action)
        {
            OnlineApiResult<SocialInviteResponseData> result = default;
            yield return Call<SocialInviteResponseData>((token, done) => _api.RespondInvite(token, invite.invite_id, action, done), value => result = value);
            if (!result.Success)
            {
                _status.text = result.ErrorMessage;
                yield break;
            }
            // The party is taken from the reply whether the invite was accepted or declined.
            SetParty(result.Value.party);
            // Only an accepted invite of type room leaves this panel; party invites stay here and
            // reload.
            if (result.Value.accepted && result.Value.invite_type == "room")
            {
                // The invite token lets the player into the room, private or not. A panel just
                // brought up is loading its room list first, and takes no join until it is done.
                Close();
                var online = ShowdownApp.OpenOnline();
                if (online == null) yield break;
                // The wait is capped at ten seconds of real time, after which the join goes ahead
                // anyway.
                float deadline = Time.realtimeSinceStartup + 10f;
                while (online.IsBusy && Time.realtimeSinceStartup < deadline) yield return null;
                online.JoinRoomFromSocial(result.Value.room_code, result.Value.invite_token);
                yield break;
            }
            yield return SummaryRoutine();
            // A sender named host1 gives "JOINED HOST1'S PARTY".
            _status.text = !result.Value.accepted ? "INVITE DECLINED" : "JOINED " + invite.sender_name.ToUpperInvariant() + "'S PARTY";
        }

        private IEnumerator LeavePartyRoutine()
        {
            OnlineApiResult<SocialActionData> result = default;
            yield return Call<SocialActionData>((token, done) => _api.LeaveParty(token, done), value => result = value);
            // The lists reload whether or not leaving worked.
            yield return SummaryRoutine();
            _status.text = result.Success ? "LEFT THE PARTY" : result.ErrorMessage;
        }

        /// <summary>
        /// Rebuilds the lists: search results, invites, requests, friends, party, recent players
        /// and blocked players, one line each with its buttons, sections left out when empty.
        /// </summary>
        private void Render()
        {
            foreach (Transform child in _list) Destroy(child.gameObject);
            // Old rows are removed and layout restarts 20 pixels below the list's top.
            _rowY = -20f;
            if (_searchResults != null && _searchResults.Length > 0)
            {
                Header("SEARCH RESULTS");
                foreach (var user in _searchResults) UserRow(user, user.username + (user.is_friend ? "  •  FRIEND" : string.Empty));
            }
            // Without a summary only search results are drawn.
            if (_summary == null) return;
            var invites = _summary.invites ?? Array.Empty<SocialInvite>();
            if (invites.Length > 0) Header("INVITES");
            foreach (var invite in invites)
            {
                var item = invite;
                // Room invites name the room, or its code when the name is blank.
                string what = item.invite_type == "room" ? "ROOM " + (string.IsNullOrWhiteSpace(item.room_name) ? item.room_code : item.room_name) : "PARTY";
                Row(item.sender_name + " invites you to " + what, item.sender_name,
                    ("ACCEPT", () => StartCoroutine(RespondInviteRoutine(item, "accept"))),
                    ("DECLINE", () => StartCoroutine(RespondInviteRoutine(item, "decline"))));
            }
            var incoming = _summary.incoming_requests ?? Array.Empty<SocialFriendRequest>();
            var outgoing = _summary.outgoing_requests ?? Array.Empty<SocialFriendRequest>();
            // One header covers both the incoming and the outgoing requests.
            if (incoming.Length + outgoing.Length > 0) Header("FRIEND REQUESTS");
            foreach (var request in incoming)
            {
                var item = request;
                Row(item.username + " wants to be friends", item.username,
                    ("ACCEPT", () => Act((token, done) => _api.RespondFriend(token, item.request_id, "accept", done), "YOU ARE NOW FRIENDS WITH " + item.username.ToUpperInvariant())),
                    ("DECLINE", () => Act((token, done) => _api.RespondFriend(token, item.request_id, "decline", done), "REQUEST DECLINED")));
            }
            // Sent requests are shown without buttons.
            foreach (var request in outgoing) Row(request.username + "  •  REQUEST SENT", request.username);
            var friends = _summary.friends ?? Array.Empty<SocialUser>();
            // The friends header always shows, even with a count of 0.
            Header("FRIENDS (" + friends.Length + ")");
            var online = FindAnyObjectByType<ShowdownOnlinePanel>();
            // The online panel's current room code; when it is empty the INVITE button is left
            // out.
            string roomCode = online != null ? online.CurrentRoomCode : string.Empty;
            foreach (var friend in friends)
            {
                var item = friend;
                string where = string.IsNullOrWhiteSpace(item.room_code) ? string.Empty : "  •  " + item.room_name + " (" + item.room_code + ")";
                // Presence has underscores turned to spaces and is upper-cased, and a null
                // presence reads OFFLINE.
                Row(item.username + "  •  " + (item.presence ?? "offline").Replace('_', ' ').ToUpperInvariant() + where, item.username,
                    ("INVITE", string.IsNullOrEmpty(roomCode) ? null : (Action)(() => Act((token, done) => _api.Invite(token, item.user_id, "room", roomCode, done), "INVITED " + item.username.ToUpperInvariant()))),
                    ("PARTY INVITE", () => Act((token, done) => _api.Invite(token, item.user_id, "party", string.Empty, done), "PARTY INVITE SENT TO " + item.username.ToUpperInvariant())),
                    ("REMOVE", () => Act((token, done) => _api.RemoveFriend(token, item.user_id, done), "REMOVED " + item.username.ToUpperInvariant())),
                    ("BLOCK", () => Act((token, done) => _api.Block(token, item.user_id, done), "BLOCKED " + item.username.ToUpperInvariant())));
            }
            var party = _summary.party;
            // A party with a blank id counts as none and gets no section.
            if (party != null && !string.IsNullOrWhiteSpace(party.party_id))
            {
                Header("PARTY");
                var names = Array.ConvertAll(party.members ?? Array.Empty<SocialUser>(), member => member.username);
                // Passing "Party" as who names the button "LEAVE PARTY Party".
                Row(string.Join(", ", names), "Party", ("LEAVE PARTY", () => StartCoroutine(LeavePartyRoutine())));
            }
            var recent = _summary.recent_players ?? Array.Empty<SocialUser>();
            if (recent.Length > 0) Header("RECENT PLAYERS");
            // Recent players get the same ADD FRIEND and BLOCK buttons as search results.
            foreach (var user in recent) UserRow(user, user.username + "  •  " + user.matches_together + " MATCHES TOGETHER");
            var blocked = _summary.blocked ?? Array.Empty<SocialUser>();
            if (blocked.Length > 0) Header("BLOCKED");
            foreach (var user in blocked)
            {
                var item = user;
                Row(item.username, item.username, ("UNBLOCK", () => Act((token, done) => _api.Unblock(token, item.user_id, done), "UNBLOCKED " + item.username.ToUpperInvariant())));
            }
        }

        /// <summary>
        /// A searched or recent player: ADD FRIEND unless already one, and BLOCK.
        /// </summary>
        private void UserRow(SocialUser user, string line)
        {
            Row(line, user.username,
                ("ADD FRIEND", user.is_friend ? null : (Action)(() => Act((token, done) => _api.RequestFriend(token, user.user_id, done), "FRIEND REQUEST SENT TO " + user.username.ToUpperInvariant()))),
                ("BLOCK", () => Act((token, done) => _api.Block(token, user.user_id, done), "BLOCKED " + user.username.ToUpperInvariant())));
        }

        private void Header(string title)
        {
            // A header takes 32 pixels of height, a row 36.
            var text = UIFactory.CreateText(_list, title, title, 17, UIFactory.Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            PlaceRow(text.rectTransform, 0f, _rowY, 820f, 30f);
            _rowY -= 32f;
        }

        /// <summary>
        /// One line of text with its buttons on the right; a button without an action is left
        /// out. Each button is named after its label and the player, so two ACCEPTs stay apart.
        /// </summary>
        private void Row(string line, string who, params (string label, Action action)[] buttons)
        {
            var text = UIFactory.CreateText(_list, "Row", line, 17, Color.white, TextAnchor.MiddleLeft, FontStyle.Normal);
            PlaceRow(text.rectTransform, 0f, _rowY, 820f, 34f);
            // Starts at 410, the right edge of the 820-wide row, and steps left by each shown
            // button plus a 6-pixel gap; ACCEPT and DECLINE (110 each) give 410 - 116 - 116 = 178.
            float x = 410f;
            foreach (var entry in buttons) if (entry.action != null) x -= Width(entry.label) + 6f;
            foreach (var entry in buttons)
            {
                if (entry.action == null) continue;
                float width = Width(entry.label);
                // BLOCK and REMOVE get the danger colour; every other button uses the soft panel
                // colour.
                var button = UIFactory.CreateButton(_list, entry.label, entry.action, entry.label == "BLOCK" || entry.label == "REMOVE" ? UIFactory.Danger : UIFactory.PanelSoft, new Vector2(width, 32f));
                button.name = entry.label + " " + who;
                button.GetComponentInChildren<Text>().fontSize = 14;
                // From x = 178 the first button centres at 178 + 6 + 55 = 239 and spans 184 to
                // 294; x becomes 294, so the second spans 300 to 410 and ends at the right edge.
                PlaceRow(button.GetComponent<RectTransform>(), x + 6f + width / 2f, _rowY, width, 32f);
                x += width + 6f;
            }
            _rowY -= 36f;
        }

        /// <summary>
        /// Labels over eight characters get 150 pixels: ADD FRIEND, PARTY INVITE and LEAVE PARTY
        /// are wide, while ACCEPT, DECLINE, INVITE, REMOVE, BLOCK and UNBLOCK get 110.
        /// </summary>
        private static float Width(string label) => label.Length > 8 ? 150f : 110f;
    }
}
