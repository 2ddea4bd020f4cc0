/*
 * Runs an in-room chat widget for an online room. Build creates a draggable panel with header
 * buttons, a scrolling message list, a transparency slider and a text input, plus a separate
 * restore button that stands in for the panel while chat is hidden. Once built and enabled, a
 * coroutine polls the room's chat endpoint every 0.4 real seconds and redraws the whole list
 * whenever the rendered text changes. Settings are stored in PlayerPrefs and shared by every
 * overlay through a static instance list, so the static cycle methods save a value and then call
 * RefreshAll to reapply it everywhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed class ShowdownChatOverlay : MonoBehaviour
    {
        /// <summary>
        /// These PlayerPrefs keys are shared by every overlay instance, so a value saved through
        /// one overlay reaches the others on RefreshAll or on their next ApplyPreferences.
        /// </summary>
        private const string HideKey = "Showdown31.ChatHidden";
        private const string CollapseKey = "Showdown31.ChatCollapsed";
        private const string FadeKey = "Showdown31.ChatFade";
        private const string SizeKey = "Showdown31.ChatSize";
        private const string AlphaKey = "Showdown31.ChatAlpha";
        private const string ScaleKey = "Showdown31.ChatWidgetScale";
        private const string PositionKey = "Showdown31.ChatPosition";
        private const string SoundMutedKey = "Showdown31.ChatSoundMuted";

        /// <summary>
        /// Holds each overlay whose Build has run, so the static settings methods can reach it.
        /// OnDestroy removes entries, and RefreshAll also prunes any entry that Unity's null check
        /// reports as destroyed.
        /// </summary>
        private static readonly List<ShowdownChatOverlay> Instances = new List<ShowdownChatOverlay>();

        private ShowdownOnlinePanel _owner;
        private ShowdownAccountManager _account;
        private GameObject _panel;
        private RectTransform _panelRect;
        private GameObject _content;
        private Button _restoreButton;
        private Button _soundButton;
        private Image _soundIcon;
        private Button _channelButton;
        private Text _channelButtonText;
        private bool _teamChannel;
        private Text _messages;
        private ScrollRect _messageScroll;
        private Scrollbar _messageScrollbar;
        private InputField _input;
        private Slider _transparencySlider;
        private Text _transparencyValue;
        private Coroutine _poll;
        /// <summary>
        /// Holds the full text last written to _messages. RenderMessages compares against it so an
        /// unchanged poll does not reset the fade or the scroll position. Empty means nothing has
        /// been rendered for the current room, and in that case Update skips fading.
        /// </summary>
        private string _lastRendered = string.Empty;
        /// <summary>
        /// Holds the highest message id seen in the current room. Together with _hasMessageBaseline
        /// it lets RenderMessages tell new messages from ones already shown.
        /// </summary>
        private long _lastSeenMessageId;
        private bool _hasMessageBaseline;
        /// <summary>
        /// Holds the unscaled time of the last text change or send. Update fades the messages
        /// FadeSeconds after this time.
        /// </summary>
        private float _lastMessageActivity;
        /// <summary>
        /// Names the room the tracking fields belong to. It is empty while there is no usable room.
        /// </summary>
        private string _lastRoomCode = string.Empty;
        private bool _built;

        /// <summary>
        /// Zero means the messages never fade. CycleFadeSetting steps through 0, 4, 8, 15 and back
        /// to 0.
        /// </summary>
        public static int FadeSeconds { get { return PlayerPrefs.GetInt(FadeKey, 0); } }
        public static int ChatFontSize { get { return Mathf.Clamp(PlayerPrefs.GetInt(SizeKey, 16), 13, 22); } }
        /// <summary>
        /// Opacity of the panel background, from 0 to 1. The UI shows transparency instead, which
        /// is 1 minus this value.
        /// </summary>
        public static float ChatOpacity { get { return Mathf.Clamp01(PlayerPrefs.GetFloat(AlphaKey, 0.86f)); } }
        public static float ChatWidgetScale { get { return Mathf.Clamp(PlayerPrefs.GetFloat(ScaleKey, 1.0f), 0.75f, 1.45f); } }
        public static bool ChatSoundMuted { get { return PlayerPrefs.GetInt(SoundMutedKey, 0) != 0; } }
        public static string FadeSettingLabel { get { return FadeSeconds > 0 ? "FADE: " + FadeSeconds + " SEC" : "FADE: NEVER"; } }
        public static string SizeSettingLabel { get { return "TEXT SIZE: " + ChatFontSize; } }
        /// <summary>
        /// With the default opacity of 0.86, this label reads "TRANSPARENCY: 14%".
        /// </summary>
        public static string OpacitySettingLabel { get { return "TRANSPARENCY: " + Mathf.RoundToInt((1.0f - ChatOpacity) * 100.0f) + "%"; } }
        public static void CycleFadeSetting() { int current = FadeSeconds; int next = current == 0 ? 4 : current == 4 ? 8 : current == 8 ? 15 : 0; PlayerPrefs.SetInt(FadeKey, next); PlayerPrefs.Save(); RefreshAll(); }
        /// <summary>
        /// Steps the size up by 2 and wraps to 14 once the clamped size reaches 22. From the
        /// default: 16, 18, 20, 22, then 14.
        /// </summary>
        public static void CycleSizeSetting() { int current = ChatFontSize; int next = current >= 22 ? 14 : current + 2; PlayerPrefs.SetInt(SizeKey, next); PlayerPrefs.Save(); RefreshAll(); }
        /// <summary>
        /// Steps transparency up by 0.25, capped at 1, and wraps to 0 once it reaches 0.99. From
        /// the default opacity of 0.86, transparency goes 0.14, 0.39, 0.64, 0.89, 1.0, then 0.
        /// </summary>
        public static void CycleOpacitySetting()
        {
            float transparency = 1.0f - ChatOpacity;
            float next = transparency >= 0.99f ? 0.0f : Mathf.Min(1.0f, transparency + 0.25f);
            PlayerPrefs.SetFloat(AlphaKey, 1.0f - next);
            PlayerPrefs.Save();
            RefreshAll();
        }
        /// <summary>
        /// Clears both the hidden flag and the collapsed flag, so the full panel returns rather
        /// than just its header.
        /// </summary>
        public static void ShowChatFromSettings() { PlayerPrefs.SetInt(HideKey, 0); PlayerPrefs.SetInt(CollapseKey, 0); PlayerPrefs.Save(); RefreshAll(); }
        /// <summary>
        /// Walks the list backwards so that removing a destroyed entry does not skip the next one.
        /// </summary>
        public static void RefreshAll() { for (int i = Instances.Count - 1; i >= 0; i--) { ShowdownChatOverlay overlay = Instances[i]; if (overlay == null) { Instances.RemoveAt(i); continue; } overlay.ApplyPreferences(); overlay.RefreshVisibility(); } }

        /// <summary>
        /// Creates every UI object under root and registers this instance. It ends by applying
        /// stored preferences, button states and visibility, because each of those returns early
        /// until _built is true.
        /// </summary>
        public void Build(RectTransform root, ShowdownOnlinePanel owner)
        {
            _owner = owner;
            _account = ShowdownAccountManager.EnsureExists();
            // The restore button takes the panel's place while chat is hidden. It uses the same
            // PositionKey drag handle as the panel, and ShowChat and SyncRestorePosition copy
            // positions between the two.
            _restoreButton = UIFactory.CreateButton(root, "CHAT", ShowChat, new Color32(20, 39, 51, 250), new Vector2(92, 40));
            RectTransform restoreRt = _restoreButton.GetComponent<RectTransform>();
            restoreRt.anchorMin = new Vector2(0, 0);
            restoreRt.anchorMax = new Vector2(0, 0);
            restoreRt.pivot = new Vector2(0, 0);
            restoreRt.anchoredPosition = new Vector2(24, 220);
            _restoreButton.GetComponentInChildren<Text>().fontSize = 17;
            restoreRt.gameObject.AddComponent<ShowdownWidgetDragHandle>().Configure(restoreRt, PositionKey);

            // The panel is anchored and pivoted at its bottom-left corner, so scaling from
            // ChatWidgetScale grows it up and to the right from that corner. ApplyPreferences
            // later overwrites its size with 470x310, or 470x48 when collapsed.
            Image panelImg = UIFactory.CreatePanel(root, "Online Chat", new Color32(10, 17, 24, 220), new Vector2(0, 0), new Vector2(0, 0), new Vector2(24, 220), new Vector2(494, 530));
            _panel = panelImg.gameObject;
            _panelRect = panelImg.rectTransform;
            _panelRect.anchorMin = new Vector2(0, 0);
            _panelRect.anchorMax = new Vector2(0, 0);
            _panelRect.pivot = new Vector2(0, 0);
            _panelRect.anchoredPosition = new Vector2(24, 220);
            _panelRect.sizeDelta = new Vector2(470, 310);

            // A near-transparent strip covering the top 48 units, the same height as the collapsed
            // panel, serves as the drag area. The panel can therefore be moved whether or not it
            // is collapsed.
            GameObject moveHandle = UIFactory.CreateFlatImage(panelImg.transform, "Chat Move Handle", new Color(1, 1, 1, 0.001f), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -48f), Vector2.zero).gameObject;
            moveHandle.AddComponent<ShowdownWidgetDragHandle>().Configure(_panelRect, PositionKey);

            Text title = UIFactory.CreateText(panelImg.transform, "Title", "CHAT", 16, Color.white, TextAnchor.MiddleLeft, FontStyle.Bold);
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.offsetMin = new Vector2(14, -42);
            // The right offset of -330 keeps the title clear of the header buttons.
            title.rectTransform.offsetMax = new Vector2(-330, -8);
            title.raycastTarget = false;
            // Header buttons are anchored top-right and placed by their x offset from the right
            // edge, from the channel button at -232 to the close button at -8.
            _channelButton = UIFactory.CreateButton(panelImg.transform, "ALL CHAT", ToggleChannel, new Color32(35, 58, 75, 255), new Vector2(94, 38));
            SetHeaderButton(_channelButton, -232, 11);
            _channelButtonText = _channelButton.GetComponentInChildren<Text>();
            // The label is a single space. RefreshSoundButton fills in text only when no speaker
            // sprite is available.
            _soundButton = UIFactory.CreateButton(panelImg.transform, " ", ToggleSound, UIFactory.PanelSoft, new Vector2(54, 38));
            SetHeaderButton(_soundButton, -174, 16);
            _soundIcon = UIFactory.CreateSpriteImage(_soundButton.transform, "Speaker Icon", null, Color.white, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
            _soundIcon.raycastTarget = false;
            _soundIcon.rectTransform.localScale = new Vector3(1.55f, 1.55f, 1f);
            // The two scale buttons change ChatWidgetScale by 0.1 within 0.75 to 1.45. The "−"
            // here is a minus sign, not the hyphen used by the collapse button.
            SetHeaderButton(UIFactory.CreateButton(panelImg.transform, "−", () => AdjustWidgetScale(-0.1f), UIFactory.PanelSoft, new Vector2(36, 34)), -116, 18);
            SetHeaderButton(UIFactory.CreateButton(panelImg.transform, "+", () => AdjustWidgetScale(0.1f), UIFactory.PanelSoft, new Vector2(36, 34)), -78, 18);
            SetHeaderButton(UIFactory.CreateButton(panelImg.transform, "-", ToggleCollapsed, UIFactory.PanelSoft, new Vector2(36, 34)), -42, 18);
            SetHeaderButton(UIFactory.CreateButton(panelImg.transform, "×", HideChat, UIFactory.PanelSoft, new Vector2(36, 34)), -8, 20);

            // This container holds everything that disappears when the panel is collapsed. The
            // header stays directly on the panel.
            _content = new GameObject("Chat Content", typeof(RectTransform));
            RectTransform content = _content.GetComponent<RectTransform>();
            content.SetParent(panelImg.transform, false);
            content.anchorMin = Vector2.zero;
            content.anchorMax = Vector2.one;
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            BuildMessageScroller(content.transform);
            BuildTransparencyControl(content.transform);

            _input = CreateInput(content.transform);
            // onEndEdit also fires when the field loses focus, so HandleInputEndEdit checks which
            // key was pressed before sending.
            _input.onEndEdit.AddListener(HandleInputEndEdit);
            Button send = UIFactory.CreateButton(content.transform, "➤", Send, UIFactory.Accent, new Vector2(54, 42));
            RectTransform sendRt = send.GetComponent<RectTransform>();
            sendRt.anchorMin = new Vector2(1, 0); sendRt.anchorMax = new Vector2(1, 0); sendRt.pivot = new Vector2(1, 0); sendRt.anchoredPosition = new Vector2(-12, 12);
            send.GetComponentInChildren<Text>().fontSize = 18;
            _built = true;
            if (!Instances.Contains(this)) Instances.Add(this);
            ApplyPreferences(); RefreshSoundButton(); RefreshChannelButton(); RefreshVisibility();
        }

        private static void SetHeaderButton(Button button, float x, int fontSize)
        {
            RectTransform rt = button.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1,1); rt.anchorMax = new Vector2(1,1); rt.pivot = new Vector2(1,1);
            rt.anchoredPosition = new Vector2(x, -8);
            button.GetComponentInChildren<Text>().fontSize = fontSize;
        }

        /// <summary>
        /// The message Text is anchored to the top of the viewport and grows downward as lines are
        /// added. The ScrollRect moves it inside the viewport's mask.
        /// </summary>
        private void BuildMessageScroller(Transform parent)
        {
            // The viewport leaves 108 units at the bottom for the transparency row and input, 54
            // at the top for the header, and a margin on the right for the scrollbar.
            RectTransform viewport = UIFactory.CreateFlatImage(parent, "Message Viewport", new Color(1f, 1f, 1f, 0.001f), Vector2.zero, Vector2.one, new Vector2(16, 108), new Vector2(-34, -54)).rectTransform;
            viewport.gameObject.AddComponent<RectMask2D>();
            _messages = UIFactory.CreateText(viewport, "Messages", "No messages yet.", ChatFontSize, new Color32(225, 232, 237, 255), TextAnchor.UpperLeft, FontStyle.Normal);
            RectTransform messagesRect = _messages.rectTransform;
            messagesRect.anchorMin = new Vector2(0, 1);
            messagesRect.anchorMax = new Vector2(1, 1);
            messagesRect.pivot = new Vector2(0.5f, 1f);
            messagesRect.anchoredPosition = Vector2.zero;
            messagesRect.sizeDelta = new Vector2(-8, 0);
            _messages.horizontalOverflow = HorizontalWrapMode.Wrap;
            _messages.verticalOverflow = VerticalWrapMode.Overflow;
            // The fitter sets the Text height to its wrapped preferred height, which gives the
            // ScrollRect content taller than the viewport to scroll. Width still comes from the
            // anchors.
            ContentSizeFitter fitter = _messages.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _messageScroll = viewport.gameObject.AddComponent<ScrollRect>();
            _messageScroll.content = messagesRect;
            _messageScroll.viewport = viewport;
            _messageScroll.horizontal = false;
            _messageScroll.vertical = true;
            _messageScroll.movementType = ScrollRect.MovementType.Clamped;
            _messageScroll.inertia = true;
            _messageScroll.decelerationRate = 0.12f;
            _messageScroll.scrollSensitivity = 28f;

            Image track = UIFactory.CreatePanel(parent, "Message Scrollbar", new Color32(31, 45, 58, 225), new Vector2(1, 0), new Vector2(1, 1), new Vector2(-27, 108), new Vector2(-13, -54));
            Image handle = UIFactory.CreatePanel(track.transform, "Handle", UIFactory.Accent, Vector2.zero, Vector2.one, new Vector2(2, 2), new Vector2(-2, -2));
            _messageScrollbar = track.gameObject.AddComponent<Scrollbar>();
            _messageScrollbar.handleRect = handle.rectTransform;
            _messageScrollbar.targetGraphic = handle;
            // With BottomToTop, a value of 0 means the bottom of the content, which matches
            // verticalNormalizedPosition 0 in ScrollToBottomNextFrame.
            _messageScrollbar.direction = Scrollbar.Direction.BottomToTop;
            _messageScrollbar.size = 0.28f;
            _messageScroll.verticalScrollbar = _messageScrollbar;
            _messageScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        /// <summary>
        /// The slider's value is transparency, meaning 1 minus the stored opacity. ApplyPreferences
        /// sets it without notifying listeners, so applying a value does not write it back again.
        /// </summary>
        private void BuildTransparencyControl(Transform parent)
        {
            Text label = UIFactory.CreateText(parent, "Transparency Label", "TRANSPARENCY", 12, UIFactory.Muted, TextAnchor.MiddleLeft, FontStyle.Bold);
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.zero; label.rectTransform.pivot = Vector2.zero;
            label.rectTransform.anchoredPosition = new Vector2(16, 64); label.rectTransform.sizeDelta = new Vector2(118, 28);
            Image track = UIFactory.CreatePanel(parent, "Transparency Slider", new Color32(29, 42, 54, 255), Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            track.rectTransform.pivot = Vector2.zero; track.rectTransform.anchoredPosition = new Vector2(140, 71); track.rectTransform.sizeDelta = new Vector2(178, 14);
            Image fill = UIFactory.CreateFlatImage(track.transform, "Fill", UIFactory.Accent, Vector2.zero, Vector2.one, new Vector2(3, 3), new Vector2(-3, -3));
            Image handle = UIFactory.CreatePanel(track.transform, "Handle", Color.white, new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, Vector2.zero);
            handle.rectTransform.sizeDelta = new Vector2(16, 24);
            _transparencySlider = track.gameObject.AddComponent<Slider>();
            _transparencySlider.minValue = 0f; _transparencySlider.maxValue = 1f;
            _transparencySlider.fillRect = fill.rectTransform; _transparencySlider.handleRect = handle.rectTransform;
            _transparencySlider.targetGraphic = handle; _transparencySlider.direction = Slider.Direction.LeftToRight;
            _transparencySlider.onValueChanged.AddListener(SetTransparencyFromSlider);
            _transparencyValue = UIFactory.CreateText(parent, "Transparency Value", string.Empty, 12, Color.white, TextAnchor.MiddleRight, FontStyle.Bold);
            _transparencyValue.rectTransform.anchorMin = Vector2.zero; _transparencyValue.rectTransform.anchorMax = Vector2.zero; _transparencyValue.rectTransform.pivot = Vector2.zero;
            _transparencyValue.rectTransform.anchoredPosition = new Vector2(326, 64); _transparencyValue.rectTransform.sizeDelta = new Vector2(72, 28);
        }

        private InputField CreateInput(Transform parent)
        {
            // The input spans the bottom strip and leaves 72 units on the right for the send
            // button.
            GameObject go = UIFactory.CreatePanel(parent, "Chat Input", new Color32(4, 12, 17, 245), new Vector2(0, 0), new Vector2(1, 0), new Vector2(12, 12), new Vector2(-72, 54)).gameObject;
            InputField field = go.AddComponent<InputField>();
            Text text = UIFactory.CreateText(go.transform, "Text", string.Empty, 16, Color.white, TextAnchor.MiddleLeft);
            text.rectTransform.offsetMin = new Vector2(12, 3); text.rectTransform.offsetMax = new Vector2(-12, -3);
            Text placeholder = UIFactory.CreateText(go.transform, "Placeholder", "Type a message...", 16, UIFactory.Muted, TextAnchor.MiddleLeft);
            placeholder.rectTransform.offsetMin = text.rectTransform.offsetMin; placeholder.rectTransform.offsetMax = text.rectTransform.offsetMax;
            // A single line of at most 180 characters.
            field.textComponent = text; field.placeholder = placeholder; field.characterLimit = 180; field.lineType = InputField.LineType.SingleLine;
            field.customCaretColor = true; field.caretColor = Color.white; field.caretWidth = 3; field.caretBlinkRate = 0.85f; field.selectionColor = new Color(0.25f, 0.88f, 0.64f, 0.35f);
            return field;
        }

        /// <summary>
        /// Polling starts here only if Build has already run. OnDisable stops polling and hides
        /// both the panel and the restore button.
        /// </summary>
        private void OnEnable() { if (_built && _poll == null) _poll = StartCoroutine(Poll()); RefreshVisibility(); }
        private void OnDisable() { if (_poll != null) StopCoroutine(_poll); _poll = null; if (_panel != null) _panel.SetActive(false); if (_restoreButton != null) _restoreButton.gameObject.SetActive(false); }
        private void OnDestroy() { Instances.Remove(this); }

        private void Update()
        {
            // Runs every frame, so team availability, room changes and the settings screen opening
            // or closing take effect without any event wiring.
            if (!_built) return; RefreshChannelButton(); RefreshVisibility();
            int fade = FadeSeconds; if (fade <= 0 || _messages == null || string.IsNullOrWhiteSpace(_lastRendered)) return;
            // Once the fade time has passed, the fade call repeats every frame. RenderMessages
            // snaps alpha back to 1 when the text changes. For example, with a 4-second fade and a
            // message at t=10, the text fades out over 0.25 s starting at t=14.
            if (Time.unscaledTime - _lastMessageActivity >= fade) _messages.CrossFadeAlpha(0, 0.25f, true);
        }

        private void HandleInputEndEdit(string value)
        {
            // Only a Return or keypad Enter pressed this frame sends, so clicking away from the
            // field does not.
            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)) return;

            Send();
            // Refocusing waits a frame because the field has only just ended editing. It happens
            // only if the panel is still showing.
            StartCoroutine(RefocusInputNextFrame());
        }

        private IEnumerator RefocusInputNextFrame()
        {
            yield return null;

            if (_input != null && _panel != null && _panel.activeInHierarchy)
            {
                _input.ActivateInputField();
                _input.Select();
            }
        }

        /// <summary>
        /// Each loop waits 0.4 real seconds and then waits for its request to finish before the
        /// next delay, so poll requests never overlap.
        /// </summary>
        private IEnumerator Poll()
        {
            WaitForSecondsRealtime delay = new WaitForSecondsRealtime(0.40f);
            while (true)
            {
                yield return delay;
                // Without an owner, an active room, a room code or an access token, tracking is
                // cleared. ResetMessageTracking returns early once the code is already empty, so
                // this clears only once.
                if (_owner == null || !_owner.HasActiveRoom || string.IsNullOrWhiteSpace(_owner.CurrentRoomCode) || string.IsNullOrWhiteSpace(_account.AccessToken)) { ResetMessageTracking(string.Empty); continue; }
                string code = _owner.CurrentRoomCode;
                // On a room change, old ids and text are dropped before the first fetch for the
                // new room.
                if (!string.Equals(_lastRoomCode, code, StringComparison.Ordinal)) ResetMessageTracking(code);
                string path = "/rooms/chat?code=" + UnityWebRequest.EscapeURL(code);
                yield return Request("GET", path, null, RenderMessages);
            }
        }

        /// <summary>
        /// Rebuilds the full display text from the returned list on every poll, in the order the
        /// server sent it.
        /// </summary>
        private void RenderMessages(string raw)
        {
            OnlineChatEnvelope envelope = OnlineJson.Read<OnlineChatEnvelope>(raw);
            // An unparsable response or one without a message list leaves the display and tracking
            // unchanged.
            if (envelope?.data?.messages == null) return;
            StringBuilder sb = new StringBuilder();
            long highestMessageId = _lastSeenMessageId;
            bool newMessageFromSomeoneElse = false;
            string localName = _account?.DisplayName ?? string.Empty;
            foreach (OnlineChatMessage message in envelope.data.messages)
            {
                if (message == null) continue;
                // The highest id includes the local player's own messages, so those never count as
                // new on a later poll.
                highestMessageId = Math.Max(highestMessageId, message.id);
                bool isSystem = string.Equals(message.sender, "SYSTEM", StringComparison.OrdinalIgnoreCase);
                bool isTeamMessage = string.Equals(message.channel, "team", StringComparison.OrdinalIgnoreCase);
                // A message counts as new only when a baseline exists, its id is above the last
                // seen id, and it is either a system message or from a sender whose name differs
                // case-insensitively from the local display name.
                if (_hasMessageBaseline && message.id > _lastSeenMessageId && (isSystem || !string.Equals(message.sender, localName, StringComparison.OrdinalIgnoreCase)))
                    newMessageFromSomeoneElse = true;
                // Sender and body are escaped before being placed inside the rich-text wrappers.
                string sender = SafeRichText(message.sender);
                string body = SafeRichText(message.message);
                if (isSystem) sb.Append("<color=#43E0A4><b>").Append(body).Append("</b></color>\n");
                else if (isTeamMessage) sb.Append("<color=#5DB7FF><b>[TEAM] ").Append(sender).Append(":</b></color> ").Append(body).Append('\n');
                else sb.Append("<b>").Append(sender).Append(":</b> ").Append(body).Append('\n');
            }
            // An empty list shows the same placeholder text as a fresh room.
            string text = sb.Length == 0 ? "No messages yet." : sb.ToString();
            bool hadBaseline = _hasMessageBaseline;
            _hasMessageBaseline = true;
            _lastSeenMessageId = highestMessageId;
            // Only changed text resets the alpha, the fade timer and the scroll position.
            if (text != _lastRendered)
            {
                _lastRendered = text; _messages.text = text; _messages.CrossFadeAlpha(1f, 0f, true); _lastMessageActivity = Time.unscaledTime;
                QueueScrollToBottom();
            }
            // hadBaseline was read before the flag was set, so the first response in a room only
            // sets the baseline and never plays the sound.
            if (hadBaseline && newMessageFromSomeoneElse && !ChatSoundMuted) ShowdownAudioManager.EnsureExists().PlayChatNotification();
        }

        /// <summary>
        /// Does nothing if the room is unchanged. Otherwise it forgets ids and text, so the next
        /// successful poll sets a silent baseline.
        /// </summary>
        private void ResetMessageTracking(string roomCode)
        {
            if (string.Equals(_lastRoomCode, roomCode, StringComparison.Ordinal)) return;
            _lastRoomCode = roomCode ?? string.Empty;
            _lastSeenMessageId = 0; _hasMessageBaseline = false; _lastRendered = string.Empty;
            if (_messages != null) { _messages.text = "No messages yet."; QueueScrollToBottom(); }
        }

        private void QueueScrollToBottom()
        {
            // Coroutines cannot be started while this behaviour is inactive, so the scroll request
            // is skipped in that case.
            if (_messageScroll != null && isActiveAndEnabled) StartCoroutine(ScrollToBottomNextFrame());
        }

        /// <summary>
        /// Waits a frame and forces a canvas update so the fitter's new height is known before
        /// jumping to position 0, the bottom.
        /// </summary>
        private IEnumerator ScrollToBottomNextFrame()
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            if (_messageScroll != null) _messageScroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// Angle brackets become look-alike characters, so names and messages cannot open or close
        /// rich-text tags inside the wrappers.
        /// </summary>
        private static string SafeRichText(string value)
        {
            return (value ?? string.Empty).Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// Send is fire-and-forget with an empty callback, and the message appears once a later
        /// poll returns it. The input is cleared right away, whatever the request's outcome.
        /// </summary>
        private void Send()
        {
            if (_input == null) return;
            string text = _input.text.Trim();
            if (text.Length == 0 || _owner == null || string.IsNullOrWhiteSpace(_owner.CurrentRoomCode)) return;
            // The team channel is used only if it is selected and team chat is still available at
            // send time.
            OnlineChatSendRequest request = new OnlineChatSendRequest { code = _owner.CurrentRoomCode, message = text, channel = _teamChannel && TeamChatAvailable() ? "team" : "all" };
            StartCoroutine(Request("POST", "/rooms/chat", JsonUtility.ToJson(request), raw => {}));
            _input.text = string.Empty;
            _lastMessageActivity = Time.unscaledTime;
        }

        /// <summary>
        /// Builds the URL from the account's configured base URL and sends the access token as a
        /// bearer token. A JSON body is attached only when json is non-blank. The callback runs
        /// only on success, and failures are dropped; for polling, the next cycle simply tries
        /// again.
        /// </summary>
        private IEnumerator Request(string method, string path, string json, Action<string> done)
        {
            string url = _account.Config.NormalizedApiBaseUrl + path;
            using (UnityWebRequest request = new UnityWebRequest(url, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + _account.AccessToken);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) done(request.downloadHandler.text);
            }
        }

        /// <summary>
        /// Team chat needs a room in "teams" mode in which the local member is found by
        /// my_member_id, is not a spectator, and has a team_id above 0.
        /// </summary>
        private bool TeamChatAvailable()
        {
            OnlineRoomState room = _owner?.CurrentRoomState;
            if (room == null || !string.Equals(room.game_mode, "teams", StringComparison.OrdinalIgnoreCase)) return false;
            OnlineRoomMember member = room.members?.FirstOrDefault(item => item != null && item.member_id == room.my_member_id);
            return member != null && !member.is_spectator && member.team_id > 0;
        }

        private void ToggleChannel()
        {
            // If team chat is unavailable, the click falls back to all-chat instead of toggling.
            if (!TeamChatAvailable()) { _teamChannel = false; RefreshChannelButton(); return; }
            _teamChannel = !_teamChannel; ShowdownAudioManager.Instance?.PlayClick(); RefreshChannelButton();
        }

        private void RefreshChannelButton()
        {
            if (_channelButton == null) return;
            // Because Update calls this every frame, losing team availability (for example,
            // becoming a spectator) switches the selection back to all-chat.
            bool available = TeamChatAvailable(); if (!available) _teamChannel = false;
            if (_channelButtonText != null) _channelButtonText.text = _teamChannel ? "TEAM CHAT" : "ALL CHAT";
            _channelButton.interactable = available;
            Image image = _channelButton.GetComponent<Image>();
            // Colors mean: team chat selected, all-chat selected and available, or unavailable.
            if (image != null) image.color = _teamChannel ? new Color32(42, 105, 150, 255) : available ? new Color32(35, 58, 75, 255) : new Color32(31, 41, 54, 210);
        }
        /// <summary>
        /// The mute flag is read on every render, so it affects notifications in all overlays. Only
        /// this overlay's button is redrawn here.
        /// </summary>
        private void ToggleSound() { PlayerPrefs.SetInt(SoundMutedKey, ChatSoundMuted ? 0 : 1); PlayerPrefs.Save(); RefreshSoundButton(); }
        private void RefreshSoundButton()
        {
            // Speaker sprites come from the audio manager. When a sprite is present the text is
            // emptied and shrunk to size 1; without one, the button shows "MUTE" or "SFX" as text.
            if (_soundButton == null) return; ShowdownAudioManager audio = ShowdownAudioManager.EnsureExists(); Sprite icon = ChatSoundMuted ? audio.SpeakerMutedIcon : audio.SpeakerIcon;
            if (_soundIcon != null) { _soundIcon.sprite = icon; _soundIcon.gameObject.SetActive(icon != null); }
            Text text = _soundButton.GetComponentInChildren<Text>(); if (text != null) { text.text = icon == null ? (ChatSoundMuted ? "MUTE" : "SFX") : string.Empty; text.fontSize = icon == null ? 11 : 1; }
            Image image = _soundButton.GetComponent<Image>(); if (image != null) image.color = ChatSoundMuted ? new Color32(79, 43, 49, 255) : UIFactory.PanelSoft;
        }
        /// <summary>
        /// The next RefreshVisibility, which also runs every frame, swaps the panel for the restore
        /// button.
        /// </summary>
        private void HideChat() { PlayerPrefs.SetInt(HideKey, 1); PlayerPrefs.Save(); RefreshVisibility(); }
        /// <summary>
        /// The panel first moves to wherever the restore button was dragged, then the hidden and
        /// collapsed flags are cleared.
        /// </summary>
        private void ShowChat() { SyncPanelPositionFromRestore(); PlayerPrefs.SetInt(HideKey, 0); PlayerPrefs.SetInt(CollapseKey, 0); PlayerPrefs.Save(); ApplyPreferences(); RefreshVisibility(); }
        private void SyncPanelPositionFromRestore()
        {
            if (_restoreButton == null || _panelRect == null) return;
            RectTransform restoreRt = _restoreButton.GetComponent<RectTransform>();
            _panelRect.anchoredPosition = restoreRt.anchoredPosition;
        }
        /// <summary>
        /// Only size and content change, so visibility does not need refreshing.
        /// </summary>
        private void ToggleCollapsed() { bool collapsed = PlayerPrefs.GetInt(CollapseKey, 0) != 0; PlayerPrefs.SetInt(CollapseKey, collapsed ? 0 : 1); PlayerPrefs.Save(); ApplyPreferences(); }
        private void AdjustWidgetScale(float amount) { float next = Mathf.Clamp(ChatWidgetScale + amount, 0.75f, 1.45f); PlayerPrefs.SetFloat(ScaleKey, next); PlayerPrefs.Save(); ApplyPreferences(); }

        /// <summary>
        /// The slider reports transparency. For example, 0.3 is stored as opacity 0.7.
        /// </summary>
        private void SetTransparencyFromSlider(float transparency)
        {
            float opacity = Mathf.Clamp01(1.0f - transparency);
            PlayerPrefs.SetFloat(AlphaKey, opacity);
            PlayerPrefs.Save();
            ApplyPreferences();
        }

        /// <summary>
        /// Reads every preference from PlayerPrefs on each call. Collapsing hides the content and
        /// shrinks the panel to header height. It ends by copying the panel's position and scale
        /// onto the restore button so both stay in the same spot.
        /// </summary>
        private void ApplyPreferences()
        {
            if (!_built) return;
            if (_messages != null) _messages.fontSize = ChatFontSize;
            if (_panelRect != null) { float scale = ChatWidgetScale; _panelRect.localScale = new Vector3(scale, scale, 1f); }
            Image panelImage = _panel != null ? _panel.GetComponent<Image>() : null;
            if (panelImage != null) { Color color = panelImage.color; color.a = ChatOpacity; panelImage.color = color; }
            // Setting the value without notifying avoids calling SetTransparencyFromSlider, and
            // through it ApplyPreferences, again.
            if (_transparencySlider != null) { float transparency = 1.0f - ChatOpacity; _transparencySlider.SetValueWithoutNotify(transparency); }
            if (_transparencyValue != null) _transparencyValue.text = Mathf.RoundToInt((1.0f - ChatOpacity) * 100.0f) + "%";
            bool collapsed = PlayerPrefs.GetInt(CollapseKey, 0) != 0;
            if (_content != null) _content.SetActive(!collapsed);
            if (_panelRect != null) _panelRect.sizeDelta = collapsed ? new Vector2(470, 48) : new Vector2(470, 310);
            SyncRestorePosition();
        }

        private void SyncRestorePosition()
        {
            if (_restoreButton == null || _panelRect == null) return;
            RectTransform restoreRt = _restoreButton.GetComponent<RectTransform>();
            restoreRt.anchoredPosition = _panelRect.anchoredPosition;
            restoreRt.localScale = _panelRect.localScale;
        }

        /// <summary>
        /// The panel and restore button are never both shown. Both are hidden when there is no
        /// active room, the settings screen is open, or this behaviour is disabled. Moving the
        /// shown one to last sibling draws it above the other children of root on every call.
        /// </summary>
        private void RefreshVisibility()
        {
            if (!_built || _owner == null) return;
            bool active = _owner.HasActiveRoom;
            bool hidden = PlayerPrefs.GetInt(HideKey, 0) != 0;
            bool settingsOpen = ShowdownApp.IsSettingsOpen;
            if (_panel != null) { bool showChat = active && !hidden && !settingsOpen && isActiveAndEnabled; _panel.SetActive(showChat); if (showChat) _panel.transform.SetAsLastSibling(); }
            if (_restoreButton != null) { bool showRestore = active && hidden && !settingsOpen && isActiveAndEnabled; _restoreButton.gameObject.SetActive(showRestore); if (showRestore) _restoreButton.transform.SetAsLastSibling(); }
        }
    }
}
