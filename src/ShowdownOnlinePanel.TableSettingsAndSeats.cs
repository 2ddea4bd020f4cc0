/*
 * Builds the host's table-settings modal and the lobby seat widgets, and works out where each seat
 * sits for a given seat count. The settings modal is a full-screen dim overlay whose GameObject is
 * kept in _tableSettingsRoot. Each setting row wires its two buttons to cycle, toggle or adjust
 * handlers and hands its value label back through an out parameter into a field. Each seat panel
 * is a button that calls MoveToSeat with its own index, and its parts are stored in four parallel
 * arrays. Both the modal and the seats are built hidden.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Showdown31
{
    public sealed partial class ShowdownOnlinePanel : MonoBehaviour
    {
        private void BuildTableSettings(Transform parent)
        {
            // Anchors 0..1 with zero offsets stretch the overlay over the whole parent. Because
            // the modal is its child, switching _tableSettingsRoot on or off shows or hides both
            // at once.
            Image overlay = UIFactory.CreatePanel(parent, "Casual Table Settings Overlay", new Color(0f, 0f, 0f, 0.72f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _tableSettingsRoot = overlay.gameObject;
            Image modal = UIFactory.CreatePanel(overlay.transform, "Casual Table Settings", new Color32(10, 24, 27, 252),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(modal.rectTransform, new Vector2(0, -5), new Vector2(720, 820));

            var title = UIFactory.CreateText(modal.transform, "Title", "TABLE SETTINGS", 29, UIFactory.Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 360), new Vector2(650, 46));
            var help = UIFactory.CreateText(modal.transform, "Help", "HOST ONLY • STANDARD / TEAMS • CHANGES BEFORE MATCH START",
                13, UIFactory.Muted, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIFactory.SetCenteredRect(help.rectTransform, new Vector2(0, 326), new Vector2(650, 30));

            // The rows below are placed in this scrolling content's coordinates, from y 340 for
            // the name row down to -320 for the bots row.
            RectTransform content = CreateSettingsScrollContent(modal.transform, "Table Settings",
                new Vector2(-5, -5), new Vector2(640, 590), 950f);

            Image nameRow = UIFactory.CreatePanel(content, "TABLE NAME Row", new Color(1, 1, 1, 0.055f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(nameRow.rectTransform, new Vector2(0, 340), new Vector2(610, 62));
            Text nameLabel = UIFactory.CreateText(nameRow.transform, "Label", "TABLE NAME", 18, UIFactory.Muted,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            // The offsets inset the label 20 units from the row's left edge and 430 from its right
            // edge. This leaves the right part of the row free for the input.
            nameLabel.rectTransform.offsetMin = new Vector2(20, 0);
            nameLabel.rectTransform.offsetMax = new Vector2(-430, 0);
            _tableRoomNameInput = CreateInput(nameRow.transform, "Table Name", "Table name", new Vector2(100, 0), false);
            // Typed table names are capped at 40 characters.
            _tableRoomNameInput.characterLimit = 40;
            UIFactory.SetCenteredRect(_tableRoomNameInput.GetComponent<RectTransform>(), new Vector2(95, 0), new Vector2(365, 44));
            _tableRoomNameInput.textComponent.fontSize = 18;
            // The placeholder is only resized when it really is a legacy Text. The as-cast returns
            // null for any other graphic type, and the guard skips that case.
            Text nameInputPlaceholder = _tableRoomNameInput.placeholder as Text;
            if (nameInputPlaceholder != null) nameInputPlaceholder.fontSize = 18;

            // Rows sit 66 units apart from y 274 down to -254. For the two-state and cycling
            // settings, both buttons get the same handler, so either arrow advances the value the
            // same way.
            BuildTableSettingRow(content, "GAME MODE", 274f, out _tableGameModeText,
                () => CycleTableGameMode(-1), () => CycleTableGameMode(1), true);
            BuildTableSettingRow(content, "TEAM SIZE", 208f, out _tableTeamSizeText,
                () => CycleTableTeamSize(-1), () => CycleTableTeamSize(1), true);
            BuildTableSettingRow(content, "TEAM SETUP", 142f, out _tableTeamAssignmentText,
                CycleTableTeamAssignment, CycleTableTeamAssignment, true);
            BuildTableSettingRow(content, "TEAMMATE CARDS", 76f, out _tableTeammateCardsText,
                ToggleTableTeammateCards, ToggleTableTeammateCards, true);
            BuildTableSettingRow(content, "SPECTATORS", 10f, out _tableSpectatorsText,
                ToggleTableSpectators, ToggleTableSpectators, true);
            BuildTableSettingRow(content, "ROOM PRIVACY", -56f, out _tableVisibilityText,
                CycleTableVisibility, CycleTableVisibility, true);
            // MAX PLAYERS passes useArrows false, so its buttons show − and + instead of arrows.
            BuildTableSettingRow(content, "MAX PLAYERS", -122f, out _tableMaxPlayersText,
                () => AdjustTableMaxPlayers(-1), () => AdjustTableMaxPlayers(1), false);
            BuildTableSettingRow(content, "STARTING LIVES", -188f, out _tableLivesText,
                () => AdjustTableLives(-1), () => AdjustTableLives(1), true);
            BuildTableSettingRow(content, "BOT DIFFICULTY", -254f, out _tableDifficultyText,
                () => CycleTableDifficulty(-1), () => CycleTableDifficulty(1), true);

            // The bots row is built by hand rather than through BuildTableSettingRow because it
            // needs two wide labelled buttons instead of two arrow buttons.
            Image botsRow = UIFactory.CreatePanel(content, "Bots Row", new Color(1, 1, 1, 0.055f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(botsRow.rectTransform, new Vector2(0, -320), new Vector2(610, 62));
            Text botsLabel = UIFactory.CreateText(botsRow.transform, "Label", "BOTS", 19, UIFactory.Muted,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            botsLabel.rectTransform.offsetMin = new Vector2(20, 0);
            botsLabel.rectTransform.offsetMax = new Vector2(-410, 0);
            _tableBotCountText = UIFactory.CreateText(botsRow.transform, "Value", "0 BOTS", 20, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            // The count label is inset 145 from the left and 275 from the right. This keeps it
            // clear of the label text and of the two bot buttons.
            _tableBotCountText.rectTransform.offsetMin = new Vector2(145, 0);
            _tableBotCountText.rectTransform.offsetMax = new Vector2(-275, 0);
            _removeBotButton = UIFactory.CreateButton(botsRow.transform, "− BOT", RemoveLastBot, UIFactory.PanelSoft, new Vector2(112, 42));
            RectTransform removeRect = _removeBotButton.GetComponent<RectTransform>();
            // With anchors and pivot at the row's right-middle, x is measured from the right edge.
            // The 112-wide add button spans -14 to -126, and the remove button at -134 spans -134
            // to -246, leaving an 8-unit gap.
            removeRect.anchorMin = removeRect.anchorMax = removeRect.pivot = new Vector2(1f, 0.5f);
            removeRect.anchoredPosition = new Vector2(-134, 0);
            _removeBotButton.GetComponentInChildren<Text>().fontSize = 16;
            _addBotButton = UIFactory.CreateButton(botsRow.transform, "+ BOT", AddBot, UIFactory.PanelSoft, new Vector2(112, 42));
            RectTransform addRect = _addBotButton.GetComponent<RectTransform>();
            addRect.anchorMin = addRect.anchorMax = addRect.pivot = new Vector2(1f, 0.5f);
            addRect.anchoredPosition = new Vector2(-14, 0);
            _addBotButton.GetComponentInChildren<Text>().fontSize = 16;

            // Apply and Close are children of the modal, not of the scroll content, so they stay
            // in place while the settings scroll.
            Button apply = UIFactory.CreateButton(modal.transform, "APPLY CHANGES", ApplyTableSettings, UIFactory.Accent, new Vector2(240, 54));
            UIFactory.SetCenteredRect(apply.GetComponent<RectTransform>(), new Vector2(-135, -365), new Vector2(240, 54));
            Button close = UIFactory.CreateButton(modal.transform, "CLOSE", CloseTableSettings, UIFactory.PanelSoft, new Vector2(205, 54));
            UIFactory.SetCenteredRect(close.GetComponent<RectTransform>(), new Vector2(135, -365), new Vector2(205, 54));
            // The modal is built hidden and stays inactive until something activates
            // _tableSettingsRoot.
            _tableSettingsRoot.SetActive(false);
        }

        /// <summary>
        /// Builds a 620x66 row centred at height y, with the label on the left, a value label and a
        /// button on each side of it. The value label is returned through the out parameter so the
        /// caller can keep it in a field.
        /// </summary>
        private void BuildTableSettingRow(Transform parent, string label, float y, out Text value,
            Action decrease, Action increase, bool useArrows)
        {
            Image row = UIFactory.CreatePanel(parent, label + " Row", new Color(1, 1, 1, 0.055f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(row.rectTransform, new Vector2(0, y), new Vector2(620, 66));
            Text labelText = UIFactory.CreateText(row.transform, "Label", label, 19, UIFactory.Muted,
                TextAnchor.MiddleLeft, FontStyle.Bold);
            labelText.rectTransform.offsetMin = new Vector2(20, 0);
            labelText.rectTransform.offsetMax = new Vector2(-390, 0);
            Button left = UIFactory.CreateButton(row.transform, useArrows ? "◀" : "−", decrease, UIFactory.PanelSoft, new Vector2(50, 44));
            RectTransform leftRect = left.GetComponent<RectTransform>();
            // Both buttons are anchored to the row's right edge. The 50-wide left button spans
            // -210 to -260 and the right one spans -15 to -65. The value label's offsets (420 from
            // the left of a 620 row, i.e. -200, up to -75) place it between them.
            leftRect.anchorMin = leftRect.anchorMax = leftRect.pivot = new Vector2(1f, 0.5f);
            leftRect.anchoredPosition = new Vector2(-210, 0);
            left.GetComponentInChildren<Text>().fontSize = 24;
            value = UIFactory.CreateText(row.transform, "Value", string.Empty, 20, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            value.rectTransform.offsetMin = new Vector2(420, 0);
            value.rectTransform.offsetMax = new Vector2(-75, 0);
            Button right = UIFactory.CreateButton(row.transform, useArrows ? "▶" : "+", increase, UIFactory.PanelSoft, new Vector2(50, 44));
            RectTransform rightRect = right.GetComponent<RectTransform>();
            rightRect.anchorMin = rightRect.anchorMax = rightRect.pivot = new Vector2(1f, 0.5f);
            rightRect.anchoredPosition = new Vector2(-15, 0);
            right.GetComponentInChildren<Text>().fontSize = 24;
        }

        /// <summary>
        /// Creates one 250x112 seat panel for seatIndex and makes the panel itself clickable. The
        /// panel is not positioned here, only sized.
        /// </summary>
        private void BuildLobbySeat(Transform parent, int seatIndex)
        {
            Image panel = UIFactory.CreatePanel(parent, "Lobby Seat " + (seatIndex + 1),
                new Color32(18, 27, 37, 247), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, Vector2.zero, new Vector2(250, 112));
            // The panel image serves as the button's target graphic, so the ColorTint colours
            // below tint the whole seat on hover, press and disable.
            Button button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel;
            button.transition = Selectable.Transition.ColorTint;
            button.colors = new ColorBlock
            {
                normalColor = Color.white,
                highlightedColor = new Color(0.72f, 1f, 0.88f, 1f),
                pressedColor = new Color(0.54f, 0.84f, 0.71f, 1f),
                selectedColor = Color.white,
                disabledColor = new Color(0.7f, 0.7f, 0.7f, 0.82f),
                colorMultiplier = 1f,
                fadeDuration = 0.08f
            };
            // The lambda keeps this seat's own index, so a click on each panel moves the player to
            // that seat.
            int capturedSeat = seatIndex;
            button.onClick.AddListener(() => MoveToSeat(capturedSeat));
            Text name = UIFactory.CreateText(panel.transform, "Name", "OPEN SEAT", 19, Color.white, TextAnchor.UpperCenter, FontStyle.Bold);
            // On the 112-high panel, the name fills y 55 to 104 from the bottom and the status
            // fills 10 to 60. This puts the name at the top and the status at the bottom.
            name.rectTransform.offsetMin = new Vector2(10, 55);
            name.rectTransform.offsetMax = new Vector2(-10, -8);
            // The name text is excluded from raycasts, so it is never the hit target over the
            // panel image.
            name.raycastTarget = false;
            Text status = UIFactory.CreateText(panel.transform, "Status", "CLICK TO SIT", 14, UIFactory.Muted,
                TextAnchor.LowerCenter, FontStyle.Bold);
            status.rectTransform.offsetMin = new Vector2(10, 10);
            status.rectTransform.offsetMax = new Vector2(-10, -52);
            status.raycastTarget = false;

            // The four arrays are indexed by seatIndex. They must already exist and be long
            // enough, or these assignments throw IndexOutOfRangeException.
            _lobbySeatPanels[seatIndex] = panel;
            _lobbySeatButtons[seatIndex] = button;
            _lobbySeatNames[seatIndex] = name;
            _lobbySeatStatus[seatIndex] = status;
            // Seats start hidden and stay inactive until something shows them.
            panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Both inputs are clamped first, so the null entries for counts 0 and 1 are never read and
        /// the index always fits the chosen layout. For example, seatCount 12 with seatIndex 11
        /// becomes 10 and 9, which returns (655, -145). A seatCount of 1 uses the two-seat layout.
        /// </summary>
        private static Vector2 GetLobbySeatPosition(int seatIndex, int seatCount)
        {
            seatCount = Mathf.Clamp(seatCount, 2, 10);
            seatIndex = Mathf.Clamp(seatIndex, 0, seatCount - 1);
            // Entry k holds exactly k positions and is rebuilt on every call. Layouts place seats
            // along the bottom, the left and right sides at x ±655, and the top. For counts 8 and
            // 10 the bottom holds two seats, offset left and right, instead of one centred seat.
            Vector2[][] positions =
            {
                null, null,
                new[] { new Vector2(0, -300), new Vector2(0, 290) },
                new[] { new Vector2(0, -300), new Vector2(-655, 80), new Vector2(655, 80) },
                new[] { new Vector2(0, -300), new Vector2(-655, 80), new Vector2(0, 290), new Vector2(655, 80) },
                new[] { new Vector2(0, -300), new Vector2(-655, -55), new Vector2(-655, 180), new Vector2(655, 180), new Vector2(655, -55) },
                new[] { new Vector2(0, -300), new Vector2(-655, -55), new Vector2(-655, 180), new Vector2(0, 290), new Vector2(655, 180), new Vector2(655, -55) },
                new[] { new Vector2(0, -300), new Vector2(-655, -55), new Vector2(-655, 180), new Vector2(-260, 290), new Vector2(260, 290), new Vector2(655, 180), new Vector2(655, -55) },
                new[] { new Vector2(-230, -300), new Vector2(-655, -55), new Vector2(-655, 180), new Vector2(-260, 290), new Vector2(260, 290), new Vector2(655, 180), new Vector2(655, -55), new Vector2(230, -300) },
                new[] { new Vector2(0, -300), new Vector2(-655, -145), new Vector2(-655, 70), new Vector2(-655, 250), new Vector2(-260, 290), new Vector2(260, 290), new Vector2(655, 250), new Vector2(655, 70), new Vector2(655, -145) },
                new[] { new Vector2(-250, -300), new Vector2(250, -300), new Vector2(-655, -145), new Vector2(-655, 70), new Vector2(-655, 250), new Vector2(-260, 290), new Vector2(260, 290), new Vector2(655, 250), new Vector2(655, 70), new Vector2(655, -145) }
            };
            return positions[seatCount][seatIndex];
        }
    }
}
