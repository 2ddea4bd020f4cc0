/*
 * Builds and runs the persistent front end. Create adds one host kept across scene loads, and
 * Start builds a canvas holding the main menu, the online panel, the ranked search overlay, the
 * hidden settings screen and a jukebox widget, then shows the menu. The online panel gets
 * callbacks to return to the menu, open settings and start ranked search. Each frame Update keeps
 * the music matched to whether a room is active and routes Escape. Settings rows are refreshed
 * when the screen opens and after each of its buttons acts; the ranked search runs as one
 * coroutine whose handle marks that a search is running.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// The program's start: one canvas holding the main menu, the online panel, the settings
    /// screen and ranked search. It creates itself at start-up, as the overlays do.
    /// </summary>
    public sealed class ShowdownApp : MonoBehaviour
    {
        /// <summary>
        /// True while the settings screen is shown; the chat hides meanwhile.
        /// </summary>
        public static bool IsSettingsOpen { get; private set; }

        private RectTransform _root;
        private GameObject _mainMenu;
        private ShowdownOnlinePanel _online;
        private GameObject _settings;
        private RectTransform _settingsContent;
        private ShowdownAudioManager _audio;
        /// <summary>
        /// Nullable so the first check always starts music: null never equals Menu or Game.
        /// </summary>
        private MusicContext? _music;
        private DisplaySettingsWidget _display;
        /// <summary>
        /// Receives the display widget's messages; cleared each time settings open.
        /// </summary>
        private Text _settingsMessage;
        private Text _musicVolume;
        private Text _sfxVolume;
        private Text _chatFade;
        private Text _chatSize;
        private Text _chatOpacity;
        /// <summary>
        /// The LEAVE TABLE button, shown only while the online panel has an active room.
        /// </summary>
        private GameObject _leaveTable;
        private ShowdownQuickPlaySearchOverlay _rankedSearch;
        /// <summary>
        /// Handle of the running ranked search; null while none runs, which lets OpenRanked start
        /// at most one.
        /// </summary>
        private Coroutine _rankedRoutine;

        /// <summary>
        /// Runs after the first scene has loaded; an app already in the scene means none is added.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            if (FindAnyObjectByType<ShowdownApp>() != null) return;
            var host = new GameObject("31 SHOWDOWN - App");
            DontDestroyOnLoad(host);
            host.AddComponent<ShowdownApp>();
        }

        /// <summary>
        /// The event system is made a child of this host, which is kept across scene loads, so it
        /// survives loads too.
        /// </summary>
        private void Start()
        {
            // No scene supplies an event system, and UI input needs one.
            if (EventSystem.current == null)
                new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(transform, false);
            _audio = ShowdownAudioManager.EnsureExists();
            // Sort order 0 puts this canvas beneath the social canvas, which uses 500.
            _root = UIFactory.CreateCanvas(transform, "31 SHOWDOWN - Canvas", 0);
            _mainMenu = BuildMainMenu();
            var onlineRoot = UIFactory.CreateRect(_root, "Online", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _online = onlineRoot.gameObject.AddComponent<ShowdownOnlinePanel>();
            // The three callbacks let the panel go back to the menu, open settings and start
            // ranked search.
            _online.Build(onlineRoot, ShowMainMenu, OpenSettings, OpenRanked);
            _rankedSearch = gameObject.AddComponent<ShowdownQuickPlaySearchOverlay>();
            // The overlay's cancel action is CancelRanked, which also tells the server to stop.
            _rankedSearch.Build(_root, CancelRanked);
            // Built hidden; when shown it covers the whole canvas.
            _settings = BuildSettings();
            ShowdownJukeboxWidget.Create(_root);
            ShowMainMenu();
        }

        private void OnDestroy()
        {
            // Clears the static flag so the chat does not stay hidden after the app is gone.
            IsSettingsOpen = false;
        }

        /// <summary>
        /// Escape closes the settings screen or ranked search first, and otherwise goes to the
        /// online panel while it shows.
        /// </summary>
        private void Update()
        {
            // Nothing is built until Start has run.
            if (_online == null) return;
            // Checked every frame, before the Escape test, so the music follows room changes made
            // from any screen.
            FollowScreenMusic();
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            // Only one target per key press: settings take priority over ranked search, which
            // takes priority over the online panel.
            if (IsSettingsOpen) CloseSettings();
            else if (_rankedSearch.IsVisible) CancelRanked();
            else if (_online.gameObject.activeSelf) _online.HandleEscape();
        }

        private GameObject BuildMainMenu()
        {
            var menu = UIFactory.CreatePanel(_root, "Main Menu", new Color32(6, 14, 20, 255), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var title = UIFactory.CreateText(menu.transform, "Title", "31 SHOWDOWN", 84, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 250f), new Vector2(1000f, 120f));
            // The three menu buttons are centred at heights 60, -30 and -112, each 420 wide.
            var play = UIFactory.CreateButton(menu.transform, "PLAY ONLINE", ShowOnline, UIFactory.Accent, new Vector2(420f, 70f));
            UIFactory.SetCenteredRect(play.GetComponent<RectTransform>(), new Vector2(0f, 60f), new Vector2(420f, 70f));
            var settings = UIFactory.CreateButton(menu.transform, "SETTINGS", OpenSettings, UIFactory.PanelSoft, new Vector2(420f, 62f));
            UIFactory.SetCenteredRect(settings.GetComponent<RectTransform>(), new Vector2(0f, -30f), new Vector2(420f, 62f));
            var quit = UIFactory.CreateButton(menu.transform, "QUIT", Application.Quit, UIFactory.Danger, new Vector2(420f, 62f));
            UIFactory.SetCenteredRect(quit.GetComponent<RectTransform>(), new Vector2(0f, -112f), new Vector2(420f, 62f));
            return menu.gameObject;
        }

        /// <summary>
        /// Shown above whatever screen opened it, so BACK returns there. Its options go into the
        /// content area.
        /// </summary>
        private GameObject BuildSettings()
        {
            // A 90% opaque backdrop across the whole canvas blocks the screens below; the panel on
            // it spans -600 to 600 by -420 to 420, so it is 1200 by 840.
            var back = UIFactory.CreatePanel(_root, "Settings", new Color(0f, 0f, 0f, .9f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var panel = UIFactory.CreatePanel(back.transform, "Settings Panel", UIFactory.Panel, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-600f, -420f), new Vector2(600f, 420f));
            var title = UIFactory.CreateText(panel.transform, "Title", "SETTINGS", 46, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            title.rectTransform.offsetMin = new Vector2(30f, 760f);
            title.rectTransform.offsetMax = new Vector2(-30f, -26f);
            // Inset 40 on each side, 100 at the bottom and 96 at the top, which leaves a 1120 by
            // 644 area inside the panel and room below for the bottom buttons.
            _settingsContent = UIFactory.CreateRect(panel.transform, "Settings Content", Vector2.zero, Vector2.one, new Vector2(40f, 100f), new Vector2(-40f, -96f));
            var displayArea = UIFactory.CreateRect(_settingsContent, "Display Area", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -270f), Vector2.zero);
            // The lambda reads the _settingsMessage field when a message arrives, not when the
            // widget is made.
            _display = DisplaySettingsWidget.Create(displayArea, message => _settingsMessage.text = message);
            // The lambdas read _audio at press time; each press steps the volume by a tenth.
            _musicVolume = BuildVolumeRow("MUSIC", 10f, value => _audio.SetMusicVolume(value), () => _audio.MusicVolume);
            _sfxVolume = BuildVolumeRow("EFFECTS", -35f, value => _audio.SetSfxVolume(value), () => _audio.SfxVolume);
            SettingsText("CHAT", new Vector2(-395f, -80f), new Vector2(210f, 34f), UIFactory.Muted);
            // The chat buttons call static settings on ShowdownChatOverlay; the refresh after each
            // press shows the new value on the button.
            _chatFade = SettingsButton(_settingsContent, "CHAT FADE", ShowdownChatOverlay.CycleFadeSetting, new Vector2(0f, -80f), UIFactory.PanelSoft);
            _chatSize = SettingsButton(_settingsContent, "CHAT TEXT SIZE", ShowdownChatOverlay.CycleSizeSetting, new Vector2(260f, -80f), UIFactory.PanelSoft);
            _chatOpacity = SettingsButton(_settingsContent, "CHAT TRANSPARENCY", ShowdownChatOverlay.CycleOpacitySetting, new Vector2(0f, -125f), UIFactory.PanelSoft);
            SettingsButton(_settingsContent, "SHOW CHAT", ShowdownChatOverlay.ShowChatFromSettings, new Vector2(260f, -125f), UIFactory.PanelSoft);
            _settingsMessage = SettingsText(string.Empty, new Vector2(0f, -190f), new Vector2(1000f, 34f), Color.white);
            // Display changes are applied and saved only through this button, while the volume and
            // chat buttons take effect on press.
            SettingsButton(panel.transform, "SAVE SETTINGS", _display.ApplyAndSave, new Vector2(-300f, -366f), UIFactory.Accent);
            // SettingsButton returns the label, whose parent is the button object, so that object
            // is what gets hidden; settings close before the table is left.
            _leaveTable = SettingsButton(panel.transform, "LEAVE TABLE", () => { CloseSettings(); _online.LeaveActiveRoomFromSettings(); }, new Vector2(300f, -366f), UIFactory.Danger).transform.parent.gameObject;
            var close = UIFactory.CreateButton(panel.transform, "BACK", CloseSettings, UIFactory.PanelSoft, new Vector2(250f, 56f));
            var closeRect = close.GetComponent<RectTransform>();
            closeRect.anchorMin = closeRect.anchorMax = new Vector2(.5f, 0f);
            closeRect.pivot = new Vector2(.5f, 0f);
            closeRect.anchoredPosition = new Vector2(0f, 24f);
            // Stays hidden until OpenSettings.
            back.gameObject.SetActive(false);
            return back.gameObject;
        }

        /// <summary>
        /// A volume row: the name, a step down, the value in percent and a step up (tenths).
        /// </summary>
        private Text BuildVolumeRow(string name, float y, Action<float> set, Func<float> get)
        {
            SettingsText(name + " VOLUME", new Vector2(-395f, y), new Vector2(210f, 34f), UIFactory.Muted);
            // Rounds after stepping so float drift does not build up: a volume of 0.7 gives 7 - 1
            // = 6, so 0.6, and 0.6999 also gives 6, so 0.6.
            SettingsButton(_settingsContent, name + " −", () => set(Mathf.RoundToInt(get() * 10f - 1f) / 10f), new Vector2(-60f, y), UIFactory.PanelSoft);
            var value = SettingsText(string.Empty, new Vector2(140f, y), new Vector2(180f, 34f), Color.white);
            SettingsButton(_settingsContent, name + " +", () => set(Mathf.RoundToInt(get() * 10f + 1f) / 10f), new Vector2(340f, y), UIFactory.PanelSoft);
            return value;
        }

        private Text SettingsText(string text, Vector2 position, Vector2 size, Color color)
        {
            // Labels are named after their text; the empty value fields are all named Value.
            var label = UIFactory.CreateText(_settingsContent, text.Length > 0 ? text + " Label" : "Value", text, 18, color, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIFactory.SetCenteredRect(label.rectTransform, position, size);
            return label;
        }

        /// <summary>
        /// A settings button (the object keeps its first label); any press refreshes the screen's
        /// values. Returns the label.
        /// </summary>
        private Text SettingsButton(Transform parent, string label, Action onClick, Vector2 position, Color color)
        {
            // The wrapper refreshes every displayed value after the action, so a cycled setting
            // shows its new label at once.
            var button = UIFactory.CreateButton(parent, label, () => { onClick(); RefreshSettings(); }, color, new Vector2(240f, 40f));
            UIFactory.SetCenteredRect(button.GetComponent<RectTransform>(), position, new Vector2(240f, 40f));
            return button.GetComponentInChildren<Text>();
        }

        private void RefreshSettings()
        {
            // A volume of 0.6 shows as 60%.
            _musicVolume.text = Mathf.RoundToInt(_audio.MusicVolume * 100f) + "%";
            _sfxVolume.text = Mathf.RoundToInt(_audio.SfxVolume * 100f) + "%";
            _chatFade.text = ShowdownChatOverlay.FadeSettingLabel;
            _chatSize.text = ShowdownChatOverlay.SizeSettingLabel;
            _chatOpacity.text = ShowdownChatOverlay.OpacitySettingLabel;
            // Rechecked on each refresh, so the button follows joins and leaves.
            _leaveTable.SetActive(_online.HasActiveRoom);
        }

        /// <summary>
        /// The main menu and the browser play the menu music, a room the table music.
        /// </summary>
        private void FollowScreenMusic()
        {
            // Compared with the last context played, so PlayMusic runs only on a change rather
            // than every frame.
            var music = _online.HasActiveRoom ? MusicContext.Game : MusicContext.Menu;
            if (_music == music) return;
            _music = music;
            _audio.PlayMusic(music);
        }

        /// <summary>
        /// The online panel hides the top-bar buttons on some of its screens; the main menu shows
        /// them again.
        /// </summary>
        private void ShowMainMenu()
        {
            _online.gameObject.SetActive(false);
            _mainMenu.SetActive(true);
            // The account overlay may be absent, in which case nothing is shown again.
            ShowdownAccountOverlay.Instance?.SetButtonVisible(true);
        }

        /// <summary>
        /// Brings up the online panel from outside the menu: an accepted room invite joins there.
        /// </summary>
        public static ShowdownOnlinePanel OpenOnline()
        {
            // Returns null when no app exists, and callers then stop.
            var app = FindAnyObjectByType<ShowdownApp>();
            if (app == null) return null;
            app.ShowOnline();
            return app._online;
        }

        private void ShowOnline()
        {
            _mainMenu.SetActive(false);
            _online.gameObject.SetActive(true);
        }

        private void OpenSettings()
        {
            // The flag is set before RefreshAll so the chat overlays read it and hide.
            IsSettingsOpen = true;
            _settingsMessage.text = string.Empty;
            RefreshSettings();
            _settings.SetActive(true);
            // Moved last among the canvas children so it draws above the online panel and the
            // ranked overlay, whichever opened it.
            _settings.transform.SetAsLastSibling();
            ShowdownChatOverlay.RefreshAll();
        }

        private void CloseSettings()
        {
            IsSettingsOpen = false;
            _settings.SetActive(false);
            ShowdownChatOverlay.RefreshAll();
        }

        private void OpenRanked()
        {
            // A second request while a search runs does nothing.
            if (_rankedRoutine == null) _rankedRoutine = StartCoroutine(RankedSearchRoutine());
        }

        /// <summary>
        /// Ranked search: Search, then Status every 1.5 s while the server still searches; a
        /// match enters the online panel's room.
        /// </summary>
        private IEnumerator RankedSearchRoutine()
        {
            var account = ShowdownAccountManager.EnsureExists();
            // Built from the shared account config; every request sends the account's current
            // access token.
            var api = new ShowdownRankedApi(account.Config);
            _rankedSearch.Show("SEARCHING FOR A RANKED TABLE...");
            OnlineApiResult<RankedSearchData> result = default;
            // Search and Status fill result through the callback; a failed first call skips the
            // loop.
            yield return api.Search(account.AccessToken, value => result = value);
            // Polls only while the last reply says searching and not matched; a wait of 12 with 3
            // queued shows "12s  •  3 IN QUEUE".
            while (result.Success && !result.Value.matched && result.Value.searching)
            {
                _rankedSearch.SetStatus(string.Format("SEARCHING FOR A RANKED TABLE...\n{0}s  •  {1} IN QUEUE", result.Value.wait_seconds, result.Value.queue_players));
                // Real time, so the polling goes on even when the time scale is 0.
                yield return new WaitForSecondsRealtime(1.5f);
                yield return api.Status(account.AccessToken, value => result = value);
            }
            // Cleared before the result is shown, so a new search can start during the closing
            // message.
            _rankedRoutine = null;
            if (result.Success && result.Value.matched)
            {
                _rankedSearch.Hide();
                _online.EnterMatchedRoom(result.Value.room);
                yield break;
            }
            // A failed call shows its error in upper case; a successful reply that stopped
            // searching without a match shows RANKED SEARCH ENDED.
            _rankedSearch.SetStatus(result.Success ? "RANKED SEARCH ENDED" : result.ErrorMessage.ToUpperInvariant());
            yield return new WaitForSecondsRealtime(1.25f);
            // A search started meanwhile keeps the overlay.
            if (_rankedRoutine == null) _rankedSearch.Hide();
        }

        private void CancelRanked()
        {
            // Stops the local polling, then asks the server to cancel with null as the callback.
            if (_rankedRoutine != null) StopCoroutine(_rankedRoutine);
            _rankedRoutine = null;
            _rankedSearch.Hide();
            var account = ShowdownAccountManager.EnsureExists();
            StartCoroutine(new ShowdownRankedApi(account.Config).Cancel(account.AccessToken, null));
        }
    }
}
