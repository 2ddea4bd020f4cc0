/*
 * Builds the online panel's room-browser controls that are laid over artwork, the create-room
 * form, and the in-room lobby screen, all in code through UIFactory helpers. Browser hotspots are
 * nearly invisible buttons placed on top of artwork. A sort hotspot's click goes to
 * SetBrowserSort, which flips or resets the direction, refreshes the arrow indicators kept in
 * _browserSortIndicators, and re-renders _lastBrowserRooms. BuildCreateRoom and BuildLobby build
 * their panel, store the widgets they later update in fields, and return the panel inactive so the
 * caller decides when to show it. The create form places its option rows inside a clamped vertical
 * scroll view whose content height is fixed in advance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Restyles an existing InputField to sit over browser artwork. A null input returns at
        /// once, and each missing piece (rect, image, text, placeholder) is skipped. Text and
        /// placeholder get the same insets of 74 on the left and 62 on the right, so typed text
        /// lines up with the hint and leaves room for art at both ends.
        /// </summary>
        private static void ConfigureBrowserArtworkInput(InputField input, Vector2 position, Vector2 size)
        {
            if (input == null) return;

            var rect = input.GetComponent<RectTransform>();
            if (rect != null)
                UIFactory.SetCenteredRect(rect, position, size);

            var image = input.GetComponent<Image>();
            if (image != null)
                image.color = new Color32(2, 12, 11, 238);

            if (input.textComponent != null)
            {
                input.textComponent.fontSize = 22;
                input.textComponent.color = new Color32(235, 231, 220, 255);
                input.textComponent.alignment = TextAnchor.MiddleLeft;
                input.textComponent.rectTransform.offsetMin = new Vector2(74f, 0f);
                input.textComponent.rectTransform.offsetMax = new Vector2(-62f, 0f);
            }

            // The placeholder is typed as a Graphic, so the `as` cast gives null for any non-Text
            // placeholder, and that block is then skipped.
            var placeholder = input.placeholder as Text;
            if (placeholder != null)
            {
                placeholder.fontSize = 21;
                placeholder.color = new Color32(166, 158, 153, 205);
                placeholder.alignment = TextAnchor.MiddleLeft;
                placeholder.rectTransform.offsetMin = new Vector2(74f, 0f);
                placeholder.rectTransform.offsetMax = new Vector2(-62f, 0f);
            }
        }

        /// <summary>
        /// The label is also used in the GameObject name. Raycasts are turned off so the header
        /// text never intercepts clicks meant for hotspots under it.
        /// </summary>
        private static void CreateBrowserHeaderLabel(Transform parent, string label, Vector2 position, Vector2 size)
        {
            var text = UIFactory.CreateText(parent, label + " Header", label, 17,
                new Color32(231, 206, 148, 255), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(text.rectTransform, position, size);
            text.raycastTarget = false;
        }

        /// <summary>
        /// The Image alpha of 0.001 makes the region look empty while it stays a raycast target, so
        /// the artwork shows through and the area is still clickable. With transition and
        /// navigation both set to None, hover and press feedback come only from
        /// ShowdownArtworkHotspotFeedback, and keyboard or gamepad navigation never moves onto it.
        /// </summary>
        private Button CreateBrowserHotspot(
            Transform parent, string name, Vector2 position, Vector2 size, Action action)
        {
            var host = new GameObject(name,
                typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(ShowdownArtworkHotspotFeedback));
            var rect = host.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            UIFactory.SetCenteredRect(rect, position, size);

            var image = host.GetComponent<Image>();
            image.color = new Color(0.10f, 0.95f, 0.62f, 0.001f);
            image.raycastTarget = true;

            var button = host.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            host.GetComponent<ShowdownArtworkHotspotFeedback>().Configure(
                new Color(1f, 0.83f, 0.35f, 0.001f),
                new Color(1f, 0.83f, 0.35f, 0.055f),
                new Color(0.01f, 0.08f, 0.05f, 0.30f), 1.010f, 0.975f, new Vector2(0f, -2f));
            // Every click plays the click sound when an audio manager instance exists, then runs
            // the action. A null action gives only the sound.
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                action?.Invoke();
            });
            // Moving the button to last sibling draws it above anything created earlier under the
            // same parent, so it receives the pointer ahead of the artwork.
            button.transform.SetAsLastSibling();
            return button;
        }

        /// <summary>
        /// Unlike the hotspot, this button shows its own sprite, with aspect kept, and leaves
        /// default navigation in place. Hover response is added through ShowdownArtworkButtonHover.
        /// </summary>
        private Button CreateBrowserArtworkButton(
            Transform parent, string name, string artPath, Vector2 position, Vector2 size, Action action)
        {
            var host = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            var rect = host.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            UIFactory.SetCenteredRect(rect, position, size);

            var image = host.GetComponent<Image>();
            image.sprite = ShowdownRankedArt.Load(artPath);
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = true;

            var button = host.GetComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            host.AddComponent<ShowdownArtworkButtonHover>();
            button.onClick.AddListener(() =>
            {
                ShowdownAudioManager.Instance?.PlayClick();
                action?.Invoke();
            });
            button.transform.SetAsLastSibling();
            return button;
        }

        /// <summary>
        /// Wraps a hotspot whose click sorts by the given field, links its feedback to the column
        /// artwork, and adds a hidden arrow child. The arrow is registered under the field, so
        /// building a second hotspot for the same field replaces the earlier entry.
        /// </summary>
        private void CreateBrowserSortHotspot(
            Transform parent, string name, BrowserSortField field,
            Vector2 position, Vector2 size, Image artwork)
        {
            var button = CreateBrowserHotspot(parent, name, position, size, () => SetBrowserSort(field));
            var feedback = button.GetComponent<ShowdownArtworkHotspotFeedback>();
            if (feedback != null)
                feedback.ConfigureLinkedVisual(artwork);
            var indicator = UIFactory.CreateSpriteImage(
                button.transform, "Sort Direction", null, Color.white,
                new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, Vector2.zero, true);
            indicator.raycastTarget = false;
            // This first placement, for example 67 right of centre for a 200-wide hotspot, is
            // replaced by UpdateBrowserSortIndicators whenever the arrow is shown.
            UIFactory.SetCenteredRect(indicator.rectTransform,
                new Vector2(size.x * 0.335f, 0f), new Vector2(58f, 42f));
            var outline = indicator.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.90f);
            outline.effectDistance = new Vector2(2f, -2f);
            // Arrows start hidden; only the arrow for the current sort field is turned on later.
            indicator.gameObject.SetActive(false);
            _browserSortIndicators[field] = indicator;
        }

        /// <summary>
        /// Clicking the active field flips the direction. Picking a new field starts ascending for
        /// RoomName, Privacy and GameMode and descending for any other field, so a first click on
        /// Ping sorts descending and a second click ascending. The list is then redrawn from the
        /// cached _lastBrowserRooms; nothing here fetches new rooms.
        /// </summary>
        private void SetBrowserSort(BrowserSortField field)
        {
            if (_browserSortField == field)
                _browserSortAscending = !_browserSortAscending;
            else
            {
                _browserSortField = field;
                _browserSortAscending = field == BrowserSortField.RoomName
                    || field == BrowserSortField.Privacy
                    || field == BrowserSortField.GameMode;
            }
            UpdateBrowserSortIndicators();
            RenderRoomList(_lastBrowserRooms);
        }

        private void UpdateBrowserSortIndicators()
        {
            // Entries whose Image has been destroyed compare equal to null and are skipped, so a
            // stale dictionary entry does not throw.
            foreach (var pair in _browserSortIndicators)
            {
                if (pair.Value == null) continue;
                bool active = pair.Key == _browserSortField;
                pair.Value.gameObject.SetActive(active);
                if (!active) continue;

                // The arrow sprite follows the direction flag and is reloaded on each update.
                pair.Value.sprite = ShowdownRankedArt.Load(
                    _browserSortAscending ? "Buttons/Up Arrow" : "Buttons/Down arrow");
                pair.Value.preserveAspect = true;
                pair.Value.color = Color.white;
                var rect = pair.Value.rectTransform;
                if (rect != null)
                {
                    // The horizontal offset is 62 for Ping, 79 for RoomName (71 plus 8) and 71 for
                    // the other fields. The ascending arrow is drawn at 34×22 and the descending
                    // one at 56×40.
                    float x = pair.Key == BrowserSortField.Ping ? 62f : 71f;
                    if (pair.Key == BrowserSortField.RoomName)
                        x += 8f;
                    rect.anchoredPosition = new Vector2(x, 0f);
                    rect.sizeDelta = _browserSortAscending
                        ? new Vector2(34f, 22f) : new Vector2(56f, 40f);
                }
            }
        }

        /// <summary>
        /// Builds the 900×840 create dialog: a title, a scrolling settings area, and Cancel and
        /// Create buttons below it. Rows are spaced 68 apart from y 180 down to -432, under the
        /// name and password inputs at 335 and 265.
        /// </summary>
        private GameObject BuildCreateRoom()
        {
            var panel = CreateCentredPanel("Create Online Room", new Vector2(900f, 840f));
            var title = UIFactory.CreateText(panel.transform, "Title", "CREATE ONLINE ROOM", 36, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0f, 372f), new Vector2(780f, 54f));

            // Content is 980 tall against a 650 viewport, so the form scrolls. Content is pinned
            // to the viewport top with its pivot at the top, so row y values are measured from its
            // centre, 490 below the top. The room name at 335 therefore sits 155 below the top,
            // and the last row's lower edge at -464 stays 26 above the content's bottom.
            var viewport = CreateSettingsScrollContent(panel.transform, "Create Room Settings",
                new Vector2(-6f, -2f), new Vector2(790f, 650f), 980f);
            _createName = CreateInput(viewport, "Room Name", "Room name", new Vector2(0f, 335f), false);
            _createName.characterLimit = 40;
            _createPassword = CreateInput(viewport, "Password", "Optional room password", new Vector2(0f, 265f), true);
            BuildCreateOptionRow(viewport, "VISIBILITY", 180f, out _createVisibilityText, DecreaseVisibility, IncreaseVisibility, true);
            BuildCreateOptionRow(viewport, "GAME MODE", 112f, out _createGameModeText, DecreaseGameMode, IncreaseGameMode, true);
            BuildCreateOptionRow(viewport, "TEAM SIZE", 44f, out _createTeamSizeText, DecreaseTeamSize, IncreaseTeamSize, true);
            BuildCreateOptionRow(viewport, "TEAM SETUP", -24f, out _createTeamAssignmentText, DecreaseTeamAssignment, IncreaseTeamAssignment, true);
            // Teammate cards and spectators pass the same toggle for both arrows, so either arrow
            // flips the setting.
            BuildCreateOptionRow(viewport, "TEAMMATE CARDS", -92f, out _createTeammateCardsText, ToggleCreateTeammateCards, ToggleCreateTeammateCards, true);
            BuildCreateOptionRow(viewport, "SPECTATORS", -160f, out _createSpectatorsText, ToggleCreateSpectators, ToggleCreateSpectators, true);
            // The last four rows pass false, which gives − and + buttons in place of arrows.
            BuildCreateOptionRow(viewport, "MAX PLAYERS", -228f, out _createMaxPlayersText, DecreaseMaxPlayers, IncreaseMaxPlayers, false);
            BuildCreateOptionRow(viewport, "LIVES", -296f, out _createLivesText, DecreaseLives, IncreaseLives, false);
            BuildCreateOptionRow(viewport, "BOT DIFFICULTY", -364f, out _createDifficultyText, DecreaseDifficulty, IncreaseDifficulty, false);
            BuildCreateOptionRow(viewport, "STARTING BOTS", -432f, out _createBotCountText, DecreaseBots, IncreaseBots, false);

            var cancel = UIFactory.CreateButton(panel.transform, "CANCEL", ShowBrowserScreen, UIFactory.PanelSoft, new Vector2(250f, 56f));
            UIFactory.SetCenteredRect(cancel.GetComponent<RectTransform>(), new Vector2(-155f, -374f), new Vector2(250f, 56f));
            var create = UIFactory.CreateButton(panel.transform, "CREATE", CreateRoom, UIFactory.Accent, new Vector2(280f, 56f));
            UIFactory.SetCenteredRect(create.GetComponent<RectTransform>(), new Vector2(155f, -374f), new Vector2(280f, 56f));

            // This must run after every row is built, because BuildCreateOptionRow assigns the
            // value Text fields that RefreshCreateValues fills.
            RefreshCreateValues();
            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Returns the scroll content rect, which callers use as the parent for the scrolling
        /// widgets. The almost clear viewport keeps raycasts on, so drags and wheel input over gaps
        /// between rows still reach the ScrollRect. RectMask2D clips rows outside the viewport.
        /// </summary>
        private RectTransform CreateSettingsScrollContent(
            Transform parent, string name, Vector2 viewportPosition, Vector2 viewportSize, float contentHeight)
        {
            var viewport = UIFactory.CreatePanel(parent, name + " Viewport",
                new Color(0f, 0f, 0f, 0.012f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(viewport.rectTransform, viewportPosition, viewportSize);
            viewport.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            var scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.decelerationRate = 0.12f;
            scrollRect.scrollSensitivity = 38f;

            var content = UIFactory.CreateRect(viewport.transform, name + " Content",
                new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Content stretches across the viewport width minus 18. Its height is fixed to the
            // given value and is not derived from its children.
            content.sizeDelta = new Vector2(-18f, contentHeight);
            scrollRect.content = content;
            scrollRect.viewport = viewport.rectTransform;

            // The track is parented beside the viewport, not inside it, so the mask does not clip
            // it. Its centre sits 12 past the viewport's right edge, for example -6 + 395 + 12 =
            // 401 for the create form.
            var track = UIFactory.CreatePanel(parent, name + " Scrollbar",
                new Color32(21, 31, 42, 235), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(track.rectTransform,
                viewportPosition + new Vector2(viewportSize.x * 0.5f + 12f, 0f), new Vector2(12f, viewportSize.y));
            var scrollbar = track.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            var slidingArea = UIFactory.CreateRect(track.transform, "Sliding Area",
                Vector2.zero, Vector2.one, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            var handle = UIFactory.CreatePanel(slidingArea, "Handle",
                new Color32(64, 168, 135, 255), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            handle.raycastTarget = true;
            scrollbar.handleRect = handle.rectTransform;
            scrollbar.targetGraphic = handle;
            // Handle size is the visible fraction of the content: 650 / 980 ≈ 0.66. Content
            // shorter than the viewport yields 1, a full-length handle.
            scrollbar.size = Mathf.Clamp01(viewportSize.y / Mathf.Max(viewportSize.y, contentHeight));
            // With the BottomToTop direction, a value of 1 on the scrollbar and a normalized
            // position of 1 both start the view at the top.
            scrollbar.value = 1f;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.verticalNormalizedPosition = 1f;

            return content;
        }

        /// <summary>
        /// Each row is 780 wide and 64 tall, centred on y (offsets ±390 and y±32). It holds a
        /// label, a centred value, and two buttons anchored to the right edge. The value Text comes
        /// back through out so the caller can keep it in a field.
        /// </summary>
        private void BuildCreateOptionRow(Transform parent, string label, float y, out Text value,
            Action decrease, Action increase, bool useArrows)
        {
            var row = UIFactory.CreatePanel(parent, label + " Row", new Color(1f, 1f, 1f, 0.05f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-390f, y - 32f), new Vector2(390f, y + 32f));

            var text = UIFactory.CreateText(row.transform, "Label", label, 20, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            text.rectTransform.offsetMin = new Vector2(22f, 0f);
            // The label runs from 22 to 310 across the 780-wide row, and the value from 305 to
            // 620.
            text.rectTransform.offsetMax = new Vector2(-470f, 0f);

            value = UIFactory.CreateText(row.transform, "Value", string.Empty, 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            value.rectTransform.offsetMin = new Vector2(305f, 0f);
            value.rectTransform.offsetMax = new Vector2(-160f, 0f);
            // Overflow lets a long value run past its region instead of wrapping onto a second
            // line.
            value.horizontalOverflow = HorizontalWrapMode.Overflow;

            var left = UIFactory.CreateButton(row.transform, useArrows ? "◀" : "−", decrease, UIFactory.PanelSoft, new Vector2(54f, 44f));
            var leftRect = left.GetComponent<RectTransform>();
            leftRect.anchorMin = leftRect.anchorMax = new Vector2(1f, 0.5f);
            leftRect.pivot = new Vector2(1f, 0.5f);
            // Both buttons are right-anchored and 54 wide. This one ends 74 from the right edge
            // and spans 652–706; the other ends 12 from the edge and spans 714–768.
            leftRect.anchoredPosition = new Vector2(-74f, 0f);
            left.GetComponentInChildren<Text>().fontSize = useArrows ? 24 : 28;

            // In − / + mode the plus button takes the accent colour; arrow rows keep both buttons
            // neutral.
            var right = UIFactory.CreateButton(row.transform, useArrows ? "▶" : "+", increase, useArrows ? UIFactory.PanelSoft : UIFactory.Accent, new Vector2(54f, 44f));
            var rightRect = right.GetComponent<RectTransform>();
            rightRect.anchorMin = rightRect.anchorMax = new Vector2(1f, 0.5f);
            rightRect.pivot = new Vector2(1f, 0.5f);
            rightRect.anchoredPosition = new Vector2(-12f, 0f);
            right.GetComponentInChildren<Text>().fontSize = useArrows ? 24 : 25;
        }

        private GameObject BuildLobby()
        {
            // A fully transparent panel stretched over _root holds every lobby element.
            var panel = UIFactory.CreatePanel(_root, "Online Lobby", new Color(0f, 0f, 0f, 0f), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            var tableSprite = ShowdownVisuals.TableBackground;
            // Without a table background sprite, the image falls back to a flat dark green.
            var table = UIFactory.CreateSpriteImage(panel.transform, "Lobby Table", tableSprite,
                tableSprite != null ? Color.white : (Color)new Color32(5, 46, 34, 255),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, false);
            UIFactory.SetCenteredRect(table.rectTransform, new Vector2(0f, -25f), new Vector2(1690f, 845f));
            table.raycastTarget = false;
            var tint = UIFactory.CreatePanel(table.transform, "Lobby Tint", new Color(0.01f, 0.12f, 0.09f, 0.24f), Vector2.zero, Vector2.one, new Vector2(12f, 12f), new Vector2(-12f, -12f));
            tint.raycastTarget = false;

            _lobbyTitle = UIFactory.CreateText(panel.transform, "Title", "ROOM", 31, Color.white, TextAnchor.UpperLeft, FontStyle.Bold);
            // These text rects stretch with the panel and are inset from its edges. On a 1080-tall
            // panel, offsets of 905 and -95 leave an 80-unit band at the top.
            _lobbyTitle.rectTransform.offsetMin = new Vector2(48f, 905f);
            _lobbyTitle.rectTransform.offsetMax = new Vector2(-850f, -95f);

            _lobbyDetails = UIFactory.CreateText(panel.transform, "Details", string.Empty, 18, UIFactory.Muted, TextAnchor.UpperLeft, FontStyle.Bold);
            _lobbyDetails.rectTransform.offsetMin = new Vector2(48f, 860f);
            _lobbyDetails.rectTransform.offsetMax = new Vector2(-650f, -138f);

            _lobbyStatus = UIFactory.CreateText(panel.transform, "Status", string.Empty, 21, UIFactory.Accent, TextAnchor.UpperCenter, FontStyle.Bold);
            _lobbyStatus.rectTransform.offsetMin = new Vector2(620f, 905f);
            _lobbyStatus.rectTransform.offsetMax = new Vector2(-620f, -95f);

            _tableSettingsButton = UIFactory.CreateButton(panel.transform, "TABLE", OpenTableSettings,
                new Color32(25, 92, 72, 255), new Vector2(190f, 52f));
            var tableRect = _tableSettingsButton.GetComponent<RectTransform>();
            tableRect.anchorMin = tableRect.anchorMax = new Vector2(1f, 1f);
            tableRect.pivot = new Vector2(1f, 1f);
            tableRect.anchoredPosition = new Vector2(-175f, -105f);
            var tableText = _tableSettingsButton.GetComponentInChildren<Text>();
            tableText.fontSize = 20;
            // The 42-unit left inset on the label leaves space for the table icon drawn by
            // CreateTableIcon.
            tableText.rectTransform.offsetMin = new Vector2(42f, 0f);
            CreateTableIcon(_tableSettingsButton.transform);

            _teamButton = UIFactory.CreateButton(panel.transform, "PICK TEAM  ▶", CycleMyTeam,
                new Color32(48, 84, 130, 255), new Vector2(230f, 46f));
            var teamRect = _teamButton.GetComponent<RectTransform>();
            teamRect.anchorMin = teamRect.anchorMax = new Vector2(1f, 1f);
            teamRect.pivot = new Vector2(1f, 1f);
            teamRect.anchoredPosition = new Vector2(-175f, -163f);
            // The team button starts hidden and only appears when something else activates it.
            _teamButton.gameObject.SetActive(false);

            _lobbySpectatorText = UIFactory.CreateText(panel.transform, "Spectator Count", "◉ 0 WATCHING",
                15, UIFactory.Muted, TextAnchor.UpperRight, FontStyle.Bold);
            _lobbySpectatorText.rectTransform.offsetMin = new Vector2(1360f, 850f);
            _lobbySpectatorText.rectTransform.offsetMax = new Vector2(-185f, -140f);

            // The seat map is parented to the table image so seats stay placed on the table art.
            // Ten seats, indices 0 to 9, are built up front.
            _memberListRoot = UIFactory.CreateRect(table.transform, "Seat Map", Vector2.zero, Vector2.one, new Vector2(25f, 40f), new Vector2(-25f, -25f));
            for (int i = 0; i < 10; i++)
                BuildLobbySeat(_memberListRoot, i);

            _readyButton = UIFactory.CreateButton(panel.transform, "READY UP", ToggleReady, new Color32(52, 111, 187, 255), new Vector2(205f, 56f));
            UIFactory.SetCenteredRect(_readyButton.GetComponent<RectTransform>(), new Vector2(-390f, -455f), new Vector2(205f, 56f));
            // Keeping a reference to the label lets the ready button's text change after it is
            // built.
            _readyButtonText = _readyButton.GetComponentInChildren<Text>();

            _startButton = UIFactory.CreateButton(panel.transform, "START", StartMatch, UIFactory.Accent, new Vector2(200f, 56f));
            UIFactory.SetCenteredRect(_startButton.GetComponent<RectTransform>(), new Vector2(-145f, -455f), new Vector2(200f, 56f));

            _forceStartButton = UIFactory.CreateButton(panel.transform, "FORCE START", ForceStartMatch, UIFactory.Gold, new Vector2(225f, 56f));
            UIFactory.SetCenteredRect(_forceStartButton.GetComponent<RectTransform>(), new Vector2(100f, -455f), new Vector2(225f, 56f));

            var leave = UIFactory.CreateButton(panel.transform, "LEAVE TABLE", LeaveRoom, UIFactory.Danger, new Vector2(220f, 56f));
            UIFactory.SetCenteredRect(leave.GetComponent<RectTransform>(), new Vector2(355f, -455f), new Vector2(220f, 56f));

            // Table settings are built after all other lobby children, so anything they add
            // directly to the panel comes later in sibling order and draws above them.
            BuildTableSettings(panel.transform);

            panel.gameObject.SetActive(false);
            return panel.gameObject;
        }

        /// <summary>
        /// Draws a small table glyph from three white, non-clickable images: a 30×6 top at (-62, 5)
        /// and two 4×15 legs at x -72 and -52. On the 190-wide button this places it 33 from the
        /// left edge, inside the label's inset.
        /// </summary>
        private void CreateTableIcon(Transform parent)
        {
            var top = UIFactory.CreateFlatImage(parent, "Table Icon Top", Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(top.rectTransform, new Vector2(-62f, 5f), new Vector2(30f, 6f));
            top.raycastTarget = false;
            // The loop runs only for side -1 and side 1, one pass for each leg.
            for (int side = -1; side <= 1; side += 2)
            {
                var leg = UIFactory.CreateFlatImage(parent, side < 0 ? "Table Icon Left Leg" : "Table Icon Right Leg", Color.white, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                UIFactory.SetCenteredRect(leg.rectTransform, new Vector2(-62f + side * 10f, -5f), new Vector2(4f, 15f));
                leg.raycastTarget = false;
            }
        }
    }
}
