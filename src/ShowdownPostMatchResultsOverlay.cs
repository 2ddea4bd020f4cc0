/*
 * Builds and drives the end-of-match results overlay for online play, showing final standings, the
 * local player's stats and, for ranked rooms, an animated rating bar. Build creates every UI
 * element once and leaves the overlay hidden. Update polls the panel's room state each frame and
 * calls Show once per finished match, using a key built from the room and match. Show fills the
 * standings, stats and ranked panels, then starts AnimateOpen, which fades the card in and counts
 * the bar from the before value to the after value. Dismiss records the key so the same match is
 * not shown again until the phase leaves match_over.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31
{
    /// <summary>
    /// Results report shown after an online match ends, with IRP progress
    /// presented through the rank-art loader for ranked matches.
    /// </summary>
    public sealed class ShowdownPostMatchResultsOverlay : MonoBehaviour
    {
        /// <summary>
        /// All UI references below are null until Build runs; Update returns early while _panel or
        /// _overlay is unset, so Build must be called first.
        /// </summary>
        RectTransform _root;
        ShowdownOnlinePanel _panel;
        ShowdownAccountManager _account;
        GameObject _overlay;
        CanvasGroup _canvasGroup;
        Text _headline;
        Text _subtitle;
        RectTransform _standingsRoot;
        Text _statsText;
        GameObject _rankedPanel;
        Image _rankImage;
        Text _rankLabel;
        Image _rankProgressFill;
        Text _rankProgressText;
        Text _rankDeltaText;
        Text _rankStatusText;
        Text _breakdownText;
        /// <summary>
        /// The running fade or progress coroutine, kept so Show and Dismiss can stop it before
        /// starting another or hiding the overlay.
        /// </summary>
        Coroutine _animationRoutine;
        /// <summary>
        /// Key of the match currently on screen; Update compares against it so Show runs once per
        /// match, not once per frame.
        /// </summary>
        string _shownKey = string.Empty;
        /// <summary>
        /// Key of the match the user closed; while it equals the current key, Update shows nothing.
        /// </summary>
        string _dismissedKey = string.Empty;

        public void Build(RectTransform root, ShowdownOnlinePanel panel)
        {
            _root = root;
            _panel = panel;
            // The account manager is read later by FindLocalPlayer as a fallback way to find the
            // local player.
            _account = ShowdownAccountManager.EnsureExists();

            Image overlay = UIFactory.CreatePanel(root,
                "Post Match Results Backdrop",
                new Color(0.0f, 0.0f, 0.0f, 0.84f),
                Vector2.zero,
                Vector2.one,
                Vector2.zero,
                Vector2.zero);
            // The full-screen backdrop is the object that is shown and hidden; the card and every
            // panel are its children.
            _overlay = overlay.gameObject;
            _canvasGroup = overlay.gameObject.AddComponent<CanvasGroup>();
            // Starts fully transparent; AnimateOpen raises the alpha to 1 after each Show.
            _canvasGroup.alpha = 0;
            // A raycast-target image over the whole root catches clicks, so the controls
            // underneath cannot be used while the results are open.
            overlay.raycastTarget = true;

            Image card = UIFactory.CreatePanel(overlay.transform,
                "Post Match Results",
                new Color32(11, 23, 28, 252),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(card.rectTransform, Vector2.zero, new Vector2(1580, 870));
            Outline outline = card.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(44, 224, 162, 105);
            outline.effectDistance = new Vector2(2, -2);

            Text title = UIFactory.CreateText(card.transform,
                "Title",
                "MATCH RESULTS",
                40,
                UIFactory.Gold,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 382), new Vector2(900, 58));

            _headline = UIFactory.CreateText(card.transform,
                "Headline",
                string.Empty,
                30,
                Color.white,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_headline.rectTransform, new Vector2(0, 327), new Vector2(1300, 56));

            _subtitle = UIFactory.CreateText(card.transform,
                "Subtitle",
                string.Empty,
                17,
                UIFactory.Muted,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_subtitle.rectTransform, new Vector2(0, 287), new Vector2(1300, 38));

            // The three column panels sit at x offsets -515, -15 and 505 on the 1580-wide card,
            // giving standings on the left, stats in the middle and ranked on the right.
            BuildStandings(card.transform);
            BuildStats(card.transform);
            BuildRanked(card.transform);

            Button continueButton = UIFactory.CreateButton(card.transform,
                "CONTINUE",
                Dismiss,
                UIFactory.Accent,
                new Vector2(250, 56));
            UIFactory.SetCenteredRect(continueButton.GetComponent<RectTransform>(), new Vector2(0, -392), new Vector2(250, 56));

            // Hidden until Update sees a match_over phase.
            _overlay.SetActive(false);
        }

        void BuildStandings(Transform parent)
        {
            Image panel = UIFactory.CreatePanel(parent,
                "Final Standings Panel",
                new Color(1, 1, 1, 0.045f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(-515, -38), new Vector2(470, 610));

            Text title = UIFactory.CreateText(panel.transform,
                "Standings Title",
                "FINAL STANDINGS",
                22,
                Color.white,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 270), new Vector2(420, 44));

            // Stretches over the whole panel, inset 20 on the sides, 24 at the bottom and 62 at
            // the top, so rows start below the title.
            _standingsRoot = UIFactory.CreateRect(panel.transform,
                "Standings Rows",
                Vector2.zero,
                Vector2.one,
                new Vector2(20, 24),
                new Vector2(-20, -62));
            VerticalLayoutGroup layout = _standingsRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 6;
            layout.padding = new RectOffset();
            layout.childAlignment = TextAnchor.UpperCenter;
            // The group sets each row's width but not its height; RenderStandings gives every row
            // a fixed 48 height.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandHeight = false;
        }

        void BuildStats(Transform parent)
        {
            Image panel = UIFactory.CreatePanel(parent,
                "Personal Stats Panel",
                new Color(1, 1, 1, 0.045f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(-15, -38), new Vector2(480, 610));

            Text title = UIFactory.CreateText(panel.transform,
                "Stats Title",
                "YOUR MATCH STATS",
                22,
                Color.white,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 270), new Vector2(430, 44));

            _statsText = UIFactory.CreateText(panel.transform,
                "Stats",
                string.Empty,
                19,
                new Color32(225, 236, 240, 255),
                TextAnchor.UpperLeft,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_statsText.rectTransform, new Vector2(0, -20), new Vector2(400, 510));
            // Long stat lines wrap inside the 400-wide box, and extra lines spill below it rather
            // than being cut off.
            _statsText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _statsText.verticalOverflow = VerticalWrapMode.Overflow;
            _statsText.lineSpacing = 1.14f;
        }

        void BuildRanked(Transform parent)
        {
            Image panel = UIFactory.CreatePanel(parent,
                "Ranked Result Panel",
                new Color(1, 1, 1, 0.045f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            // Kept so RenderRankedPanel can hide the whole column for unranked matches.
            _rankedPanel = panel.gameObject;
            UIFactory.SetCenteredRect(panel.rectTransform, new Vector2(505, -38), new Vector2(500, 610));

            Text title = UIFactory.CreateText(panel.transform,
                "Ranked Title",
                "RANKED / IRP",
                22,
                UIFactory.Gold,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(title.rectTransform, new Vector2(0, 270), new Vector2(440, 44));

            _rankImage = UIFactory.CreateSpriteImage(panel.transform,
                "Rank Icon",
                ShowdownRankedArt.Load("Ranks/Unranked"),
                Color.white,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero,
                preserveAspect: true);
            UIFactory.SetCenteredRect(_rankImage.rectTransform, new Vector2(-145, 172), new Vector2(122, 122));
            _rankImage.raycastTarget = false;

            _rankLabel = UIFactory.CreateText(panel.transform,
                "Rank Label",
                "UNRANKED",
                22,
                Color.white,
                TextAnchor.MiddleLeft,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankLabel.rectTransform, new Vector2(75, 190), new Vector2(280, 62));

            _rankDeltaText = UIFactory.CreateText(panel.transform,
                "IRP Delta",
                string.Empty,
                28,
                UIFactory.Accent,
                TextAnchor.MiddleLeft,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankDeltaText.rectTransform, new Vector2(75, 145), new Vector2(280, 52));

            Image progressBack = UIFactory.CreatePanel(panel.transform,
                "IRP Progress Background",
                new Color32(5, 12, 17, 245),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                Vector2.zero);
            UIFactory.SetCenteredRect(progressBack.rectTransform, new Vector2(0, 83), new Vector2(420, 34));

            // The fill is anchored to the left edge with a 3-pixel inset; SetProgress later moves
            // only its right anchor to show the fraction.
            _rankProgressFill = UIFactory.CreateFlatImage(progressBack.transform,
                "IRP Fill",
                UIFactory.Accent,
                new Vector2(0, 0),
                new Vector2(0, 1),
                new Vector2(3, 3),
                new Vector2(3, -3));
            _rankProgressFill.raycastTarget = false;

            _rankProgressText = UIFactory.CreateText(panel.transform,
                "IRP Progress Text",
                string.Empty,
                17,
                Color.white,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankProgressText.rectTransform, new Vector2(0, 45), new Vector2(430, 34));

            _rankStatusText = UIFactory.CreateText(panel.transform,
                "Rank Status",
                string.Empty,
                17,
                UIFactory.Gold,
                TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_rankStatusText.rectTransform, new Vector2(0, -5), new Vector2(440, 66));
            // Lets longer status messages wrap onto a second line within the 66-high box.
            _rankStatusText.horizontalOverflow = HorizontalWrapMode.Wrap;

            _breakdownText = UIFactory.CreateText(panel.transform,
                "IRP Breakdown",
                string.Empty,
                15,
                new Color32(192, 207, 214, 255),
                TextAnchor.UpperLeft,
                FontStyle.Bold);
            UIFactory.SetCenteredRect(_breakdownText.rectTransform, new Vector2(0, -155), new Vector2(430, 220));
            _breakdownText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _breakdownText.verticalOverflow = VerticalWrapMode.Overflow;
            _breakdownText.lineSpacing = 1.08f;
        }

        /// <summary>
        /// Polls every frame instead of reacting to events, so the overlay follows whatever room
        /// state the panel currently holds.
        /// </summary>
        void Update()
        {
            if (_panel == null || _overlay == null) return;
            OnlineRoomState room = _panel.CurrentRoomState;
            OnlineGameState game = room?.game;
            // Any phase other than match_over, or no game at all, hides the overlay and clears
            // both keys, so the next finished match can show even if it produces the same key.
            if (game == null || !string.Equals(game.phase, "match_over", System.StringComparison.OrdinalIgnoreCase))
            {
                if (_overlay.activeSelf) _overlay.SetActive(false);
                _shownKey = string.Empty;
                _dismissedKey = string.Empty;
                return;
            }

            // The key is the room code plus the match id, falling back to round and winner seat
            // when the id is blank. For example, room "ABCD" with no match id, round 7 and winner
            // seat 2 gives "ABCD|7:2".
            string key = (room.code ?? string.Empty) + "|" + (!string.IsNullOrWhiteSpace(game.match_id)
                ? game.match_id
                : game.round_number + ":" + game.winner_seat);
            if (string.Equals(_dismissedKey, key, System.StringComparison.Ordinal)) return;
            // A new key means a different finished match, so the panels are rebuilt; the same key
            // does nothing, which avoids restarting the animation every frame.
            if (!string.Equals(_shownKey, key, System.StringComparison.Ordinal))
            {
                _shownKey = key;
                Show(room, game);
            }
        }

        void Show(OnlineRoomState room, OnlineGameState game)
        {
            // An animation from a previous Show may still be running; it is stopped so two
            // coroutines never write the bar at once.
            if (_animationRoutine != null)
            {
                StopCoroutine(_animationRoutine);
                _animationRoutine = null;
            }

            _overlay.SetActive(true);
            // Moves the backdrop to the end of its parent's children so it draws over the other UI
            // under the same root.
            _overlay.transform.SetAsLastSibling();
            _canvasGroup.alpha = 0;
            // A pulse stopped midway left the rank icon enlarged; each show starts it at full size.
            if (_rankImage != null) _rankImage.rectTransform.localScale = Vector3.one;

            OnlineGamePlayer me = FindLocalPlayer(room, game);
            RankedMatchResult rankedResult = FindRankedResult(game, me);
            bool teamsMode = string.Equals(room.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase);
            // A match counts as ranked if the room flag is set or the mode string is
            // ranked_standard.
            bool ranked = room.is_ranked ||
                          string.Equals(room.game_mode, "ranked_standard", System.StringComparison.OrdinalIgnoreCase);
            // In teams mode a win needs a positive team id matching the winning team, so a player
            // with team 0 never counts as a winner. Otherwise the local seat must equal the winner
            // seat. A spectator (me null) never wins.
            bool won = teamsMode
                ? me != null && me.team_id > 0 && me.team_id == game.winner_team_id
                : me != null && me.seat == game.winner_seat;

            if (teamsMode)
            {
                string teamLabel = game.winner_team_id > 0 ? "TEAM " + TeamLabel(game.winner_team_id) : "NO TEAM";
                _headline.text = won
                    ? "YOUR TEAM WINS THE MATCH!"
                    : teamLabel + " WINS THE MATCH";
                _subtitle.text = "TEAM RESULT • HIGHEST COMBINED HAND TOTALS DECIDED EACH ROUND";
            }
            else
            {
                OnlineGamePlayer winner = game.players?.FirstOrDefault(item => item.seat == game.winner_seat);
                // When no player sits in the winner seat, the headline falls back to "PLAYER".
                _headline.text = won ? "YOU WIN THE MATCH!" : (winner?.name ?? "PLAYER") + " WINS THE MATCH";
                _subtitle.text = ranked ? "RANKED STANDARD • FINAL RESULTS" : "STANDARD • FINAL RESULTS";
            }

            RenderStandings(room, game);
            RenderStats(me, rankedResult, game);
            RenderRankedPanel(ranked, rankedResult);
            // The ranked result passes to the coroutine so the bar can animate after the panel
            // text is set.
            _animationRoutine = StartCoroutine(AnimateOpen(rankedResult));
        }

        void RenderStandings(OnlineRoomState room, OnlineGameState game)
        {
            // Old rows are removed before new ones are added; Destroy takes effect at the end of
            // the frame.
            ClearChildren(_standingsRoot);
            OnlineGamePlayer[] players = game.players ?? System.Array.Empty<OnlineGamePlayer>();
            RankedMatchResult[] results = game.ranked_results ?? System.Array.Empty<RankedMatchResult>();
            System.Collections.Generic.IEnumerable<OnlineGamePlayer> ordered;
            // Three orderings apply. With ranked results, rows sort by server placement. In teams
            // mode the winning team comes first. Otherwise the winner comes first, then by
            // descending eliminated_order.
            if (results.Length > 0)
            {
                // Results that share a user_id, or have none (several bots or guests map to the
                // empty string), give one key; the first of them keeps its placement.
                var placements = results.Where(item => item != null)
                    .GroupBy(item => item.user_id ?? string.Empty)
                    .ToDictionary(group => group.Key, group => group.First().placement);
                // In ranked rooms bots are left out. A player with no matching placement sorts as
                // 99, after every placed player, and seat number breaks ties.
                ordered = players
                    .Where(item => !item.is_bot || !room.is_ranked)
                    .OrderBy(item => placements.TryGetValue(item.user_id ?? string.Empty, out int placement) ? placement : 99)
                    .ThenBy(item => item.seat);
            }
            else if (string.Equals(room.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase))
            {
                // The winning team sorts first, then remaining teams by id, then players by seat
                // within each team.
                ordered = players
                    .OrderBy(item => item.team_id == game.winner_team_id ? 0 : 1)
                    .ThenBy(item => item.team_id)
                    .ThenBy(item => item.seat);
            }
            else
            {
                // The winner seat comes first, then higher eliminated_order values, then seat
                // number.
                ordered = players
                    .OrderBy(item => item.seat == game.winner_seat ? 0 : 1)
                    .ThenByDescending(item => item.eliminated_order)
                    .ThenBy(item => item.seat);
            }
            int nextRank = 1;
            // At most 10 rows are drawn, whatever the player count.
            foreach (OnlineGamePlayer player in ordered.Take(10))
            {
                // The running counter is the default rank. A ranked row whose user_id matches
                // exactly replaces it with the server placement, raised to at least 1.
                int rank = nextRank++;
                RankedMatchResult rankedRow = results.FirstOrDefault(item => item != null &&
                    string.Equals(item.user_id, player.user_id, System.StringComparison.Ordinal));
                if (rankedRow != null) rank = Mathf.Max(1, rankedRow.placement);
                bool won = string.Equals(room.game_mode, "teams", System.StringComparison.OrdinalIgnoreCase)
                    ? player.team_id > 0 && player.team_id == game.winner_team_id
                    : player.seat == game.winner_seat;
                string teamSuffix = player.team_id > 0 ? "  •  TEAM " + TeamLabel(player.team_id) : string.Empty;
                // With ranked results each row is numbered, for example "#2  "; otherwise winners
                // get a star and other rows get four spaces so names line up.
                string prefix = results.Length > 0 ? "#" + rank + "  " : won ? "★  " : "    ";

                // A non-interactable button with no callback is used only as a styled row, green
                // for winners and the soft panel colour for others.
                Button button = UIFactory.CreateButton(_standingsRoot,
                    prefix + player.name + teamSuffix,
                    null,
                    won ? new Color32(28, 107, 79, 245) : UIFactory.PanelSoft,
                    new Vector2(410, 48));
                button.interactable = false;
                LayoutElement element = button.GetComponent<LayoutElement>();
                // Adds a LayoutElement only when the button has none, then pins both its preferred
                // and minimum height to 48.
                if (element == null) element = button.gameObject.AddComponent<LayoutElement>();
                element.preferredHeight = 48;
                element.minHeight = 48;
                Text label = button.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.fontSize = 14;
                    label.alignment = TextAnchor.MiddleLeft;
                }
            }
        }

        void RenderStats(OnlineGamePlayer me, RankedMatchResult rankedResult, OnlineGameState game)
        {
            // With no local player found, the column shows a spectator note instead of numbers.
            if (me == null)
            {
                _statsText.text = "SPECTATING\n\nNo personal player stats for this match.";
                return;
            }

            // Each stat prefers the ranked result's value and falls back to the player's own field
            // when there is no ranked result.
            int roundWins = rankedResult?.round_wins ?? me.round_wins;
            int thirties = rankedResult?.thirties ?? me.thirties;
            int perfect = rankedResult?.perfect_thirty_ones ?? me.perfect_thirty_ones;
            int livesInflicted = rankedResult?.lives_inflicted ?? me.lives_inflicted;
            int livesLost = rankedResult?.lives_lost ?? me.lives_lost;
            int eliminations = rankedResult?.eliminations ?? me.eliminations;
            int goodKnocks = rankedResult?.successful_knocks ?? me.successful_knocks;
            int badKnocks = rankedResult?.bad_knocks ?? me.bad_knocks;
            int afkTurns = rankedResult?.afk_turns ?? me.afk_turns;
            // Ranked results show the finish as placement over player count, for example "#2 / 4".
            // Otherwise the game decides between WINNER and MATCH COMPLETE.
            string finish = rankedResult != null
                ? "#" + rankedResult.placement + " / " + rankedResult.player_count
                : game.IsWinner(me) ? "WINNER" : "MATCH COMPLETE";

            _statsText.text =
                "FINISH\n" + Highlight(finish) + "\n\n" +
                StatLine("ROUNDS WON", roundWins) +
                StatLine("30 HANDS", thirties) +
                StatLine("PERFECT 31s", perfect) +
                StatLine("LIVES TAKEN", livesInflicted) +
                StatLine("LIVES LOST", livesLost) +
                StatLine("ELIMINATIONS", eliminations) +
                StatLine("GOOD KNOCKS", goodKnocks) +
                StatLine("BAD KNOCKS", badKnocks) +
                StatLine("AFK TURNS", afkTurns) +
                StatLine("HIGHEST HAND", me.highest_score);
        }

        void RenderRankedPanel(bool ranked, RankedMatchResult result)
        {
            // The whole ranked column is hidden for unranked matches, and nothing else is set.
            _rankedPanel.SetActive(ranked);
            if (!ranked) return;

            // A ranked match with no result for this player shows the unranked art, a pending
            // message and an empty bar.
            if (result == null)
            {
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/Unranked");
                _rankLabel.text = "RANKED RESULT PENDING";
                _rankDeltaText.text = string.Empty;
                _rankStatusText.text = "THE SERVER DID NOT RETURN AN IRP RESULT FOR THIS MATCH.";
                _breakdownText.text = string.Empty;
                SetProgress(0);
                _rankProgressText.text = string.Empty;
                return;
            }

            // The before rank is drawn first; later branches or AnimateOpen may replace it with
            // the after rank. A blank key falls back to the Unranked art.
            string beforeKey = string.IsNullOrWhiteSpace(result.rank_key_before) ? "Unranked" : result.rank_key_before;
            _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + beforeKey);
            _rankLabel.text = string.IsNullOrWhiteSpace(result.rank_label_before) ? "UNRANKED" : result.rank_label_before.ToUpperInvariant();
            // A delta of zero shows "+0" in the accent colour; negative values already carry their
            // minus sign and turn the danger colour.
            string sign = result.rating_delta >= 0 ? "+" : string.Empty;
            _rankDeltaText.text = "IRP " + sign + result.rating_delta;
            _rankDeltaText.color = result.rating_delta >= 0 ? UIFactory.Accent : UIFactory.Danger;
            _breakdownText.text =
                "IRP BREAKDOWN\n" +
                Component("PLACEMENT", result.placement_points) +
                Component("MATCH WIN", result.win_points) +
                Component("ROUND WINS", result.round_points) +
                Component("LIVES", result.life_points) +
                Component("30 / 31 HANDS", result.hand_points) +
                Component("KNOCKS", result.knock_points) +
                Component("STREAK", result.streak_points) +
                Component("OPPONENT STRENGTH", result.strength_points) +
                Component("AFK", result.afk_points) +
                Component("PERFORMANCE", result.underperformance_points) +
                Component("VARIANCE", result.variance_points);

            // While placements are still in progress, the bar shows matches done out of required.
            // For example, required 5 and after 3 gives a 0.6 fill and "PLACEMENTS 3 / 5". A
            // required count of 0 is treated as 1, and completed is clamped into 0..required.
            if (result.placement_match && !result.placed)
            {
                int required = Mathf.Max(1, result.placement_matches_required);
                int completed = Mathf.Clamp(result.placement_matches_after, 0, required);
                SetProgress(completed / (float)required);
                _rankProgressText.text = "PLACEMENTS " + completed + " / " + required;
                _rankStatusText.text = "COMPLETE YOUR PLACEMENT MATCHES TO RECEIVE A RANK";
                return;
            }

            // When placements have just finished, the after rank and after IRP are shown directly
            // and no count-up follows, because AnimateOpen stops for placement results.
            if (result.placed)
            {
                string key = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + key);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                SetProgress(Mathf.Clamp01(result.irp_after / 100f));
                _rankProgressText.text = result.irp_after + " / 100 IRP";
                _rankStatusText.text = "PLACEMENTS COMPLETE • " + (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                return;
            }

            // Champion ranks show points instead of a 0–100 bar, so the bar is drawn full.
            if (string.Equals(result.rank_key_after, "Champion", System.StringComparison.OrdinalIgnoreCase))
            {
                SetProgress(1f);
                _rankProgressText.text = "CHAMPION POINTS  " + result.irp_after;
                _rankStatusText.text = result.promoted ? "PROMOTED TO CHAMPION!" : "CHAMPION • TOP 2500 LADDER";
                return;
            }

            // The normal case shows the before IRP, clamped to 0..100. AnimateOpen then counts
            // from this value to the after value, so the panel starts where the animation begins.
            SetProgress(Mathf.Clamp01(result.irp_before / 100f));
            _rankProgressText.text = Mathf.Clamp(result.irp_before, 0, 100) + " / 100 IRP";
            if (result.promoted)
                _rankStatusText.text = "PROMOTION WIN • RANKING UP...";
            else if (result.promotion_ready_after)
                _rankStatusText.text = "PROMOTION READY • WIN YOUR NEXT RANKED MATCH TO RANK UP";
            else
                _rankStatusText.text = "PROGRESS TO 100 IRP • THEN WIN A PROMOTION MATCH";
        }

        /// <summary>
        /// Uses unscaled time so the fade and count-up still run when Time.timeScale is 0.
        /// </summary>
        IEnumerator AnimateOpen(RankedMatchResult result)
        {
            float fadeDuration = 0.22f;
            float elapsed = 0.0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                _canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeDuration);
                yield return null;
            }
            // Pins the alpha at exactly 1 once the fade loop ends.
            _canvasGroup.alpha = 1;

            // No result, or any placement-match result, ends after the fade and leaves the panel
            // as RenderRankedPanel drew it.
            if (result == null || result.placement_match) yield break;
            // Champion before the match, or Champion after without promotion, has no 0–100 bar to
            // animate, so only the after art and label are shown.
            if (string.Equals(result.rank_key_before, "Champion", System.StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(result.rank_key_after, "Champion", System.StringComparison.OrdinalIgnoreCase) && !result.promoted))
            {
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + (string.IsNullOrWhiteSpace(result.rank_key_after) ? "Champion" : result.rank_key_after));
                _rankLabel.text = (result.rank_label_after ?? "CHAMPION").ToUpperInvariant();
                yield break;
            }

            int start = Mathf.Clamp(result.irp_before, 0, 100);
            // A promotion fills the bar to 100 before the rank changes. Otherwise the bar moves to
            // the clamped after value, which may be lower than the start.
            int target = result.promoted ? 100 : Mathf.Clamp(result.irp_after, 0, 100);
            float duration = 1.15f;
            elapsed = 0.0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // SmoothStep eases in and out, and rounding keeps the label to whole numbers. For
                // example, 40 to 55 passes 47 or 48 at the halfway point.
                float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                int value = Mathf.RoundToInt(Mathf.Lerp(start, target, eased));
                SetProgress(value / 100f);
                _rankProgressText.text = value + " / 100 IRP";
                yield return null;
            }
            // The final frame of the loop may stop short of the target, so the end value is set
            // explicitly.
            SetProgress(target / 100f);
            _rankProgressText.text = target + " / 100 IRP";

            if (result.promoted)
            {
                // The pulse finishes before the art swaps, so the old icon grows and shrinks, then
                // the new rank appears.
                yield return PulseRankIcon();
                string afterKey = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + afterKey);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                if (string.Equals(afterKey, "Champion", System.StringComparison.OrdinalIgnoreCase))
                {
                    SetProgress(1f);
                    _rankProgressText.text = "CHAMPION POINTS  " + result.irp_after;
                }
                else
                {
                    // A new non-Champion rank starts an empty bar at 0 / 100.
                    SetProgress(0f);
                    _rankProgressText.text = "0 / 100 IRP";
                }
                _rankStatusText.text = "PROMOTED TO " + (result.rank_label_after ?? "NEXT RANK").ToUpperInvariant() + "!";
            }
            else
            {
                // Without a promotion the after rank is still shown; the status line changes only
                // when a promotion is now ready.
                string afterKey = string.IsNullOrWhiteSpace(result.rank_key_after) ? "Unranked" : result.rank_key_after;
                _rankImage.sprite = ShowdownRankedArt.Load("Ranks/" + afterKey);
                _rankLabel.text = (result.rank_label_after ?? "RANKED").ToUpperInvariant();
                if (result.promotion_ready_after)
                    _rankStatusText.text = "100 / 100 • PROMOTION READY • WIN YOUR NEXT RANKED MATCH TO RANK UP";
            }
        }

        /// <summary>
        /// Scales the icon along one sine half-wave: it grows to 1.22 times its starting scale at
        /// the 0.24 s midpoint and returns to that scale at the end.
        /// </summary>
        IEnumerator PulseRankIcon()
        {
            if (_rankImage == null) yield break;
            RectTransform rect = _rankImage.rectTransform;
            // The starting scale is captured so the pulse is relative to it; Show resets the icon
            // to 1 first, so a stopped pulse does not compound.
            Vector3 original = rect.localScale;
            float duration = 0.48f;
            float elapsed = 0.0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float wave = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
                rect.localScale = original * (1.0f + wave * 0.22f);
                yield return null;
            }
            rect.localScale = original;
        }

        void SetProgress(float progress)
        {
            if (_rankProgressFill == null) return;
            float clamped = Mathf.Clamp01(progress);
            // Values at or below 0.001 hide the fill entirely, so an empty bar shows no sliver of
            // colour.
            _rankProgressFill.gameObject.SetActive(clamped > 0.001f);
            if (clamped <= 0.001f) return;
            RectTransform rect = _rankProgressFill.rectTransform;
            rect.anchorMin = new Vector2(0, 0);
            // The right anchor becomes the fraction, for example 0.6 spans 60% of the background.
            // The 3-pixel offsets are reapplied to keep the inset from Build.
            rect.anchorMax = new Vector2(clamped, 1);
            rect.offsetMin = new Vector2(3, 3);
            rect.offsetMax = new Vector2(-3, -3);
        }

        void Dismiss()
        {
            // Saving the shown key makes Update skip this match until the phase changes.
            _dismissedKey = _shownKey;
            // Stopping the coroutine can leave the rank icon mid-pulse at a larger scale, because
            // the scale reset sits at the end of the pulse; the next Show resets it.
            if (_animationRoutine != null)
            {
                StopCoroutine(_animationRoutine);
                _animationRoutine = null;
            }
            // The overlay is hidden directly; Update only shows it again for a new key.
            if (_overlay != null) _overlay.SetActive(false);
        }

        /// <summary>
        /// Matches by room member id first, then by the signed-in account's user id. Returns null
        /// when neither matches, which the rest of Show treats as spectating.
        /// </summary>
        OnlineGamePlayer FindLocalPlayer(OnlineRoomState room, OnlineGameState game)
        {
            if (game?.players == null) return null;
            if (!string.IsNullOrWhiteSpace(room?.my_member_id))
            {
                OnlineGamePlayer byMember = game.players.FirstOrDefault(item => item != null &&
                    string.Equals(item.member_id, room.my_member_id, System.StringComparison.Ordinal));
                if (byMember != null) return byMember;
            }
            string userId = _account?.Profile?.id;
            if (!string.IsNullOrWhiteSpace(userId))
            {
                return game.players.FirstOrDefault(item => item != null &&
                    string.Equals(item.user_id, userId, System.StringComparison.Ordinal));
            }
            return null;
        }

        /// <summary>
        /// Takes the first result whose user_id matches the player's non-blank id, or whose seat
        /// equals the player's seat, in array order.
        /// </summary>
        RankedMatchResult FindRankedResult(OnlineGameState game, OnlineGamePlayer me)
        {
            if (game?.ranked_results == null || me == null) return null;
            return game.ranked_results.FirstOrDefault(item => item != null &&
                ((!string.IsNullOrWhiteSpace(me.user_id) && string.Equals(item.user_id, me.user_id, System.StringComparison.Ordinal))
                || item.seat == me.seat));
        }

        static string StatLine(string label, int value)
        {
            // Pads the label to 18 characters and colours the value with rich-text tags; each line
            // ends with its own newline.
            return label.PadRight(18) + "<color=#43E0A4>" + value + "</color>\n";
        }

        static string Highlight(string text)
        {
            return "<size=27><color=#FFC143><b>" + text + "</b></color></size>";
        }

        static string Component(string label, int value)
        {
            // Zero-point components return an empty string, so the breakdown lists only entries
            // that changed the rating.
            if (value == 0) return string.Empty;
            string sign = value > 0 ? "+" : string.Empty;
            string color = value > 0 ? "#43E0A4" : "#EF4C5C";
            return label.PadRight(20) + "<color=" + color + "><b>" + sign + value + "</b></color>\n";
        }

        static string TeamLabel(int teamId)
        {
            if (teamId <= 0) return "?";
            // Team 1 maps to "A" and 2 to "B"; ids above 26 are clamped to "Z", and zero or
            // negative ids give "?".
            int clamped = Mathf.Clamp(teamId - 1, 0, 25);
            return ((char)('A' + clamped)).ToString();
        }

        static void ClearChildren(Transform parent)
        {
            if (parent == null) return;
            // Walks backward from the last child so indices stay valid while each child is queued
            // for destruction.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}
