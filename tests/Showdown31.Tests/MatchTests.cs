/*
 * Plays online matches through the Player's commands against the in-process server, checking both
 * the text dump of the screen and the client's state objects. The helpers build on one another:
 * Lobby signs in as a guest and creates a room, Start adds lobby clicks and then readies and
 * starts, MyTurn waits for an enabled [DRAW DECK], and DrawAndDiscard, FinishRound, PlayRound and
 * PlayRounds end rounds from this seat's turn. Button states come from the dump, where an enabled
 * button reads [LABEL] and a disabled one reads [LABEL] (off). Cards and Field reach the server's
 * private match by reflection under its _gate lock. Every wait runs 0.1-second frames and fails
 * the test on timeout.
 */
extern alias gameserver;

using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ServerCard = gameserver::Showdown31.Card;
using ServerRank = gameserver::Showdown31.CardRank;
using ServerSuit = gameserver::Showdown31.CardSuit;

namespace Showdown31.Tests
{
    /// <summary>
    /// The online match from the program's start: a guest creates a room with bots, readies up,
    /// starts and plays against the server stand-in. The stand-in deals at random, so tests that
    /// need a given outcome set the cards of the running match (Cards) at a moment when the next
    /// move is theirs.
    /// </summary>
    public class MatchTests
    {
        // ---- The jobs ----

        [Fact]
        public void DealShowsOwnHandOpponentsPilesTurnLineAndTimer()
        {
            using var run = new GameRun();
            // Two presses of the starting-bots + button give a table with two bots.
            Start(run, NoLobby, "click STARTING BOTS Row/+", "click STARTING BOTS Row/+");
            string screen = MyTurn(run);
            OnlineGameState game = Game();
            Assert.Equal(3, game.own_hand.Length);
            // Every token in this seat's hand has a card view under Your Hand.
            Assert.All(game.own_hand, token => Assert.NotNull(HandCard(token)));
            // The screen's best-hand figure must equal HandEvaluator's value for the same tokens.
            Assert.Contains("BEST HAND: " + Value(game.own_hand), screen);
            // Five lives show as four heart glyphs and a gold H, and the count finds that row on
            // three seats.
            string fiveLives = string.Join(" ", Enumerable.Repeat("<color=#EF4C5C>♥</color>", 4)) + "  <color=#FFC143>H</color>";
            Assert.Equal(3, Count(screen, fiveLives));
            Assert.Contains("Bot Ace  <color=#8EA4B9>BOT</color>", screen);
            Assert.Contains("Bot Blitz  <color=#8EA4B9>BOT</color>", screen);
            // The two bots hold three hidden cards each, which gives six disabled card backs.
            Assert.Equal(6, Count(screen, "[31 | SHOWDOWN] (off)"));
            Assert.Contains(game.stock_count + " CARDS", screen);
            // The face-up token is parsed by the same codec the client uses and compared with the
            // discard pile's view.
            OnlineCardCodec.TryParse(game.face_up_card, out Card faceUp);
            Assert.Equal(faceUp, Named<CardView>("Online Discard").Card);
            Assert.Contains(Me(game).name + "'S TURN", screen);
            // The timer reads forty-something seconds at the start of the turn.
            Assert.Matches(@"TURN TIMER  0:4\d", screen);
        }

        [Fact]
        public void TurnTakesOrDrawsDiscardsByClickShowsOtherMovesKnocksAndDealsTheNextRound()
        {
            using var run = new GameRun();
            Start(run, FirstSeat, "click STARTING BOTS Row/+");
            MyTurn(run);
            string taken = Game().face_up_card;
            // Clicking the discard pile takes the face-up card, so the hand grows to four.
            Click(run, "Online Discard");
            Until(run, () => Game().own_hand.Length == 4);
            // Any card other than the one just taken may be thrown.
            string drop = Game().own_hand.First(token => token != taken);
            Click(run, "Card " + drop);
            string screen = run.WaitFor("Bot Ace'S TURN");
            Assert.Contains(Me(Game()).name + " discarded " + drop + ".", screen);

            // The bot's move reaches this seat through recent_actions and the message line.
            screen = MyTurn(run);
            OnlineGameState game = Game();
            Assert.StartsWith("Bot Ace ", game.message);
            Assert.Contains(game.message, screen);
            Assert.Contains(game.recent_actions, action => action.seat != Me(game).seat && action.sequence == game.action_seq);
            // This seat gets A, K and 9 of hearts, which is 30, and the bot gets three suits whose
            // best single card is 4.
            Cards(run, "me", "AH", "KH", "9H");
            Cards(run, "Bot Ace", "2C", "3D", "4S");
            // Outside the "playing" phase this seat may not knock, so its last turn ends the round
            // by drawing and throwing the fourth card, keeping the three set hearts.
            if (game.phase == "playing")
            {
                Click(run, "KNOCK");
            }
            else
            {
                Click(run, "Online Deck");
                Until(run, () => Game().own_hand.Length == 4);
                Click(run, "Card " + Game().own_hand[3]);
            }
            screen = run.WaitFor("ROUND COMPLETE");
            Assert.Contains("YOU WIN THE ROUND!", screen);
            // The bot loses one life, 5 to 4.
            Assert.Contains("LIFE LOST:</b></color> Bot Ace: 5 → 4", screen);
            Click(run, "NEXT ROUND");
            run.WaitFor("ROUND 2  •  PLAYING");
        }

        [Fact]
        public void MatchEndShowsResultPanelPostMatchResultsAndStartsANewGame()
        {
            using var run = new GameRun();
            Start(run, FirstSeat, "click LIVES Row/−", "click LIVES Row/−", "click LIVES Row/−", "click STARTING BOTS Row/+");
            PlayRound(run, true);
            run.WaitFor("ROUND COMPLETE");
            // With one life left, the bot's row shows only the gold H.
            Assert.Equal("<color=#FFC143>H</color>", Named<Text>("Online Opponent Seat 1", "Lives").text);
            Click(run, "NEXT ROUND");
            PlayRound(run, true);
            run.WaitFor("MATCH RESULTS");
            string screen = run.WaitFor("•  MATCH OVER");
            Assert.Contains("<size=42><color=#FFC143><b>YOU WIN THE MATCH!", screen);
            run.WaitFor("[START NEW GAME]");
            // An eliminated bot shows "-" for lives and the status SPECTATING.
            Assert.Equal("-", Named<Text>("Online Opponent Seat 1", "Lives").text);
            Assert.Equal("SPECTATING", Named<Text>("Online Opponent Seat 1", "Status").text);
            Assert.Contains("FINAL STANDINGS", screen);
            Assert.Contains("YOUR MATCH STATS", screen);
            // Both rounds this seat won are counted.
            Assert.Contains("ROUNDS WON        <color=#43E0A4>2</color>", screen);
            // CONTINUE closes the results panel, but the ended match still offers START NEW GAME.
            Click(run, "CONTINUE");
            run.WaitFor("[START NEW GAME]");
            Assert.DoesNotContain("MATCH RESULTS", run.Show());
            Click(run, "START NEW GAME");
            // A new game brings back the lobby's READY UP.
            screen = run.WaitFor("A fresh game is ready.");
            Assert.Contains("[READY UP]", screen);
        }

        [Fact]
        public void TeamPlayShowsTeammateCardsSwapsOnceAndTheTeamWins()
        {
            using var run = new GameRun();
            // Team A picked in the lobby, in the second seat: Bot Ace (first seat) fills team A, so the
            // server's winner_seat is the teammate's.
            Start(run, new[] { "Lobby Seat 2", "PICK TEAM  ▶" }, "click GAME MODE Row/▶", "click TEAM SETUP Row/▶",
                "click LIVES Row/−", "click LIVES Row/−", "click LIVES Row/−",
                "click STARTING BOTS Row/+", "click STARTING BOTS Row/+", "click STARTING BOTS Row/+");
            MyTurn(run);
            OnlineGameState game = Game();
            OnlineGamePlayer mate = Mate(game);
            Assert.Equal("Bot Ace", mate.name);
            // The teammate's cards show in the first opponent panel.
            int matePanel = 1;
            // Teammate hands arrive in the game state, with a single entry in this setup.
            Until(run, () => Game().teammate_hands?.Length == 1);
            string[] mateHand = Game().teammate_hands[0].hand;
            Assert.Contains("★ YOUR TEAMMATE", run.Show());
            // Each of the teammate's cards appears face up on that panel's Back 1, Back 2 and Back
            // 3 views.
            for (int c = 0; c < mateHand.Length; c++)
            {
                OnlineCardCodec.TryParse(mateHand[c], out Card card);
                Assert.Equal(card, Named<CardView>("Online Opponent Seat " + matePanel, "Back " + (c + 1)).Card);
            }
            // Team play stays disabled until this seat has drawn.
            Expect(run, "TEAM PLAY", "TEAM PLAY (off)");

            Click(run, "DRAW DECK");
            Until(run, () => Game().own_hand.Length == 4);
            // This seat offers its first card for the teammate's second card, the one shown on
            // Back 2.
            string give = Game().own_hand[0];
            string wanted = Game().teammate_hands[0].hand[1];
            // The order is: enter team play, pick the teammate's card, then pick one's own card.
            Click(run, "TEAM PLAY");
            Click(run, "Online Opponent Seat " + matePanel + "/Back 2");
            Click(run, "Card " + give);
            string screen = run.WaitFor("swapped a card with " + mate.name);
            // The server moves both cards: the wanted card reaches this seat and the given one
            // reaches the teammate.
            Until(run, () => Game().own_hand.Contains(wanted) && Game().teammate_hands[0].hand.Contains(give));
            // After one swap, the button is disabled again.
            Expect(run, "TEAM PLAY", "TEAM PLAY (off)");

            // The rest is dealt so that this team wins both rounds.
            OnlineGamePlayer[] others = Game().players.Where(player => player.team_id != Me(game).team_id).ToArray();
            // The teammate gets 30 in spades and each opponent gets three mixed low cards, so team
            // A holds the top hand.
            Action deal = () =>
            {
                Cards(run, mate.name, "AS", "KS", "9S");
                Cards(run, others[0].name, "2C", "3D", "4S");
                Cards(run, others[1].name, "2D", "3C", "4H");
            };
            // This seat holds four cards, with the 2 of clubs as the spare to throw.
            Cards(run, "me", "AH", "KH", "9H", "2C");
            deal();
            // The spare can be dragged only once its button is enabled.
            Until(run, () => HandCard("2C")?.GetComponent<Button>().interactable == true);
            // A drag shorter than the card's minimum distance discards nothing; one up by 200 discards.
            run.Do("drag Card 2C 0 5", "wait 0.5");
            Assert.Contains("2C", Game().own_hand);
            run.Do("drag Card 2C 0 200");
            // Later rounds also reset this seat to its three hearts.
            deal += () => Cards(run, "me", "AH", "KH", "9H");
            // Rounds are played until the first round's result offers NEXT ROUND.
            PlayRounds(run, deal, "[NEXT ROUND]");
            screen = run.WaitFor("ROUND COMPLETE");
            Assert.Contains("TEAM A WINS THE ROUND!", screen);
            Assert.Matches(@"TEAM TOTALS:</b> TEAM A: \d+  •  TEAM B: \d+", screen);
            // The log is captured so the match-end sound line can be checked.
            var sounds = GameRun.LogOf(() =>
            {
                Assert.Contains("YOUR TEAM WINS THE MATCH!", PlayRounds(run, deal, "MATCH RESULTS"));
                screen = run.WaitFor("•  MATCH OVER");
            });
            Assert.Contains(sounds, line => line.StartsWith("Sound: Won The Game"));
            // The match's winner_seat is the teammate's seat.
            Assert.Equal(mate.seat, Game().winner_seat);
            Assert.Contains("<b>YOU WIN THE MATCH!", screen);
        }

        [Fact]
        public void CardZoomButtonTogglesInspectionForEveryCard()
        {
            using var run = new GameRun();
            Start(run, NoLobby, "click STARTING BOTS Row/+");
            Click(run, "CARD ZOOM: OFF  •  HOLD ALT");
            // The toggle sets the static GlobalInspectEnabled flag, and the button label follows
            // it.
            Assert.True(CardView.GlobalInspectEnabled);
            Assert.Contains("[CARD ZOOM: ON  •  HOLD ALT]", run.Show());
            Click(run, "CARD ZOOM: ON  •  HOLD ALT");
            Assert.False(CardView.GlobalInspectEnabled);
        }

        [Fact]
        public void ChatSendsWithEnterShowsServerLinesTeamChannelAndItsWidgetControls()
        {
            using var run = new GameRun();
            // Team mode is chosen so that a team chat channel exists.
            Lobby(run, "click GAME MODE Row/▶", "click TEAM SETUP Row/▶");
            run.WaitFor("created the room.");
            // The room's creation shows as a bold green system line.
            Assert.Contains("<color=#43E0A4><b>" + Name(run) + " created the room.</b></color>", run.Show());
            // The Return key sends the line, and the input box is then empty.
            run.Do("type Chat Input hello table", "key Return");
            run.WaitFor("<b>" + Name(run) + ":</b> hello table");
            Assert.Contains("{Chat Input: }", run.Show());

            // A team is picked first; clicking the ALL CHAT toggle then moves the input to the
            // team channel, whose lines are blue and tagged [TEAM].
            Click(run, "PICK TEAM  ▶");
            Click(run, "ALL CHAT");
            run.Do("type Chat Input team plan", "key Return");
            run.WaitFor("<color=#5DB7FF><b>[TEAM] " + Name(run) + ":</b></color> team plan");

            // × hides the input and CHAT brings it back; the "-" button collapses the widget and a
            // second press restores it.
            Click(run, "×");
            Assert.DoesNotContain("{Chat Input:", run.Show());
            Click(run, "CHAT");
            Assert.Contains("{Chat Input:", run.Show());
            Click(run, "Online Chat/-");
            Assert.DoesNotContain("{Chat Input:", run.Show());
            Click(run, "Online Chat/-");
            // "+" scales the widget to 1.1, and "−", a different character from "-", scales it
            // back to 1.
            Click(run, "Online Chat/+");
            Assert.Equal(1.1f, Named<Image>("Online Chat").rectTransform.localScale.x, 3);
            Click(run, "Online Chat/−");
            Assert.Equal(1f, ShowdownChatOverlay.ChatWidgetScale, 3);
            // SFX sets the static ChatSoundMuted flag, and the label becomes MUTE.
            Click(run, "SFX");
            Assert.True(ShowdownChatOverlay.ChatSoundMuted);
            Assert.Contains("[MUTE]", run.Show());
        }

        [Fact]
        public void ReportNeedsAPlayerAndAReasonThenReachesTheServer()
        {
            using var run = new GameRun();
            Lobby(run, "click STARTING BOTS Row/+");
            // A second client joins as a guest by room code over HTTP, with an empty requested
            // name, and its display name is read from the member whose id matches my_member_id.
            string token = run.Call("POST", "/auth/guest", null, "{\"requested_name\":\"\"}").GetProperty("tokens").GetProperty("access_token").GetString();
            JsonElement joined = run.Call("POST", "/rooms/join", token, "{\"code\":\"" + Room().code + "\"}");
            string otherName = joined.GetProperty("members").EnumerateArray().First(member => member.GetProperty("member_id").GetString() == joined.GetProperty("my_member_id").GetString()).GetProperty("display_name").GetString();

            // The P key opens the players and report panel.
            run.Do("key P");
            string screen = run.WaitFor("PLAYERS & REPORT");
            // This seat's own row is listed but disabled, and marked (YOU).
            Assert.Contains("  (YOU)] (off)", screen);
            // Bots are not listed for reporting: the section before SUBMIT REPORT has no Bot Ace.
            Assert.DoesNotContain("Bot Ace", screen.Substring(screen.IndexOf("PLAYERS & REPORT", StringComparison.Ordinal)).Split("[SUBMIT REPORT]")[0]);
            // Submitting is checked step by step: first a player is required, then a reason.
            Click(run, "SUBMIT REPORT");
            Assert.Contains("SELECT A PLAYER FIRST", run.Show());
            Click(run, "SEAT 3  •  GUEST: " + otherName);
            Assert.Contains("REPORT: GUEST: " + otherName, run.Show());
            Click(run, "SUBMIT REPORT");
            Assert.Contains("SELECT A REASON", run.Show());
            Click(run, "HARASSMENT");
            Assert.Contains("[✓ HARASSMENT]", run.Show());
            // Another reason chosen instead: the first one's accent outline goes with its glow.
            Click(run, "OFFENSIVE CHAT");
            // The first reason button, HARASSMENT, loses its outline once OFFENSIVE CHAT is chosen
            // instead.
            Assert.False(Named<Button>("Report Reason 1").GetComponent<Outline>().enabled);
            Click(run, "HARASSMENT");
            // The details are typed with spaces around them, and the stored report shows them
            // trimmed.
            run.Do("type Report Details Background   rude in chat  ");
            Click(run, "SUBMIT REPORT");
            run.WaitFor("REPORT SUBMITTED. THANK YOU.");
            // The first stored report is read from the server's private _playerReports list
            // through its _state field.
            object report = ((IList)Field(Field(run.Server, "_state"), "_playerReports"))[0];
            Assert.Contains("reason = harassment, details = rude in chat", report.ToString());
            // The panel closes by itself after the report is sent.
            Until(run, () => !run.Show().Contains("PLAYERS & REPORT"));
            Click(run, "PLAYERS / REPORT");
            // On reopening, the player choice is cleared and HARASSMENT shows without its check
            // mark, so the reason is cleared too.
            screen = run.WaitFor("PLAYERS & REPORT");
            Assert.Contains("SELECT A PLAYER", screen);
            Assert.Contains("[HARASSMENT]", screen);
        }

        // ---- Rules and branches ----

        [Fact]
        public void ActionButtonsFollowTheTurnTheStageThePhaseAndTheFaceUpCard()
        {
            using var run = new GameRun();
            Start(run, FirstSeat, "click STARTING BOTS Row/+");
            MyTurn(run);
            // At the start of the turn, all three actions are enabled, team play is absent in this
            // mode, and hand cards cannot be clicked.
            Assert.Equal(("DRAW DECK", "TAKE DISCARD", "KNOCK"), Buttons(run));
            Assert.DoesNotContain("TEAM PLAY", run.Show());
            Assert.False(HandCard(Game().own_hand[0]).GetComponent<Button>().interactable);

            // With the discard pile emptied, TAKE DISCARD is disabled and face_up_card is an empty
            // string.
            Cards(run, "face up");
            Until(run, () => Buttons(run) == ("DRAW DECK", "TAKE DISCARD (off)", "KNOCK"));
            Assert.Equal("", Game().face_up_card);

            // After a draw, all three actions turn off and the hand cards become clickable, ready
            // for the discard.
            Click(run, "DRAW DECK");
            Until(run, () => Game().own_hand.Length == 4 && Buttons(run).Item1 == "DRAW DECK (off)");
            Assert.Equal(("DRAW DECK (off)", "TAKE DISCARD (off)", "KNOCK (off)"), Buttons(run));
            Assert.True(HandCard(Game().own_hand[0]).GetComponent<Button>().interactable);

            // The bot is given a hand it knocks with: this seat's last turn may draw but not knock.
            Cards(run, "Bot Ace", "AS", "KS", "9S");
            // Discarding ends the turn, so every action stays off while the bot moves.
            Click(run, "Card " + Game().own_hand[3]);
            Until(run, () => Buttons(run) == ("DRAW DECK (off)", "TAKE DISCARD (off)", "KNOCK (off)"));
            string screen = MyTurn(run);
            // In the final turns this seat may draw or take, but may not knock.
            Assert.Contains("FINAL TURNS", screen);
            Assert.Equal(("DRAW DECK", "TAKE DISCARD", "KNOCK (off)"), Buttons(run));
            // Since KNOCK is off, FinishRound draws and discards instead.
            FinishRound(run);
            screen = run.WaitFor("[NEXT ROUND]");
            // Once the round is over, the draw and knock buttons are gone.
            Assert.DoesNotContain("[DRAW DECK", screen);
            Assert.DoesNotContain("[KNOCK", screen);
        }

        [Fact]
        public void RoundAndMatchOutcomeAsThisSeatSeesThem()
        {
            using var run = new GameRun();
            // Three presses of LIVES − leave two lives per seat, as the bot's 2 → 1 below shows.
            Start(run, FirstSeat, "click LIVES Row/−", "click LIVES Row/−", "click LIVES Row/−", "click STARTING BOTS Row/+");
            string name = Me(Game()).name;

            // A 31 ends the round at once.
            MyTurn(run);
            Cards(run, "Bot Ace", "2S", "3D", "4S");
            // Ace, king and queen of hearts make 31, and the 2 of clubs is the card thrown.
            DrawAndDiscard(run, "AH", "KH", "QH", "2C");
            string screen = run.WaitFor("ROUND COMPLETE");
            Assert.Contains("PERFECT 31 - YOU WIN!", screen);
            // During the round result, this seat's status reads READY.
            Assert.Equal("READY", Named<Text>("Online Your Info", "Status").text);
            Assert.Contains("Bot Ace: 2 → 1", screen);
            Assert.True(Named<Outline>("Your Hand").enabled);
            // The hand's outline turns green on a win here, and red on the loss below.
            Assert.Equal(new Color32(55, 231, 158, 245), (Color32)Named<Outline>("Your Hand").effectColor);
            Click(run, "NEXT ROUND");

            // Another seat's best hand takes a life from this one.
            PlayRound(run, false);
            screen = run.WaitFor("ROUND COMPLETE");
            Assert.Contains("Bot Ace WINS THE ROUND", screen);
            // This seat goes from 2 lives to 1.
            Assert.Contains("LIFE LOST:</b></color> " + name + ": 2 → 1", screen);
            Assert.Equal(new Color32(239, 76, 92, 245), (Color32)Named<Outline>("Your Hand").effectColor);
            Click(run, "NEXT ROUND");

            // Equal hands: every top hand wins and nobody loses a life.
            MyTurn(run);
            // The bot gets 30 in spades, and this seat first passes a turn by drawing and throwing
            // without set cards.
            Cards(run, "Bot Ace", "AS", "KS", "9S");
            DrawAndDiscard(run);
            MyTurn(run);
            // This seat then holds 30 in hearts, equal to the bot's hand.
            DrawAndDiscard(run, "AH", "KH", "9H", "2C");
            screen = run.WaitFor("ROUND COMPLETE");
            Assert.Contains("NO LIFE LOST THIS ROUND", screen);
            Click(run, "NEXT ROUND");

            // Losing the last life: out of the match, which the bot wins.
            PlayRound(run, false);
            // This seat, on one life, loses again and is out, so the bot wins the match.
            screen = run.WaitFor("MATCH OVER</b>");
            Assert.Contains("MATCH OVER</b></color></size> | <size=23><color=#FFC143>Bot Ace WINS THE MATCH", screen);
            Assert.Equal("SPECTATING", Named<Text>("Online Your Info", "Status").text);
            Assert.Contains("[START NEW GAME]", screen);
        }

        [Fact]
        public void TeamPlayNeedsTheDrawnCardAndALiveTeammateAndCanBeCancelled()
        {
            using var run = new GameRun();
            // The teammate-cards row is switched, after which teammate hands are not sent, yet
            // team play still works.
            Start(run, NoLobby, "click GAME MODE Row/▶", "click TEAMMATE CARDS Row/▶",
                "click STARTING BOTS Row/+", "click STARTING BOTS Row/+", "click STARTING BOTS Row/+");
            MyTurn(run);
            Assert.Null(Game().teammate_hands);
            Expect(run, "TEAM PLAY", "TEAM PLAY (off)");
            Click(run, "DRAW DECK");
            Until(run, () => Game().own_hand.Length == 4);
            Expect(run, "TEAM PLAY", "TEAM PLAY");
            // While team play is active, the hand cards cannot be clicked until it is cancelled.
            Click(run, "TEAM PLAY");
            Expect(run, "CANCEL TEAM PLAY", "CANCEL TEAM PLAY");
            Assert.False(HandCard(Game().own_hand[0]).GetComponent<Button>().interactable);
            Click(run, "CANCEL TEAM PLAY");
            Assert.True(HandCard(Game().own_hand[0]).GetComponent<Button>().interactable);

            // With the teammate out, there is nobody to trade with.
            OnlineGamePlayer mate = Mate(Game());
            // Marking the teammate out removes the only partner, so team play turns off.
            Cards(run, "out " + mate.name);
            Until(run, () => Game().players.First(player => player.member_id == mate.member_id).eliminated);
            Expect(run, "TEAM PLAY", "TEAM PLAY (off)");
        }

        // ---- Helpers ----

        /// <summary>Signs in as a guest and creates a room with the create-screen clicks given.</summary>
        private static void Lobby(GameRun run, params string[] create)
        {
            // The guest sign-in happens from the online panel, and then the room-creation art is
            // clicked.
            run.Do("click PLAY ONLINE");
            Click(run, "PLAY AS GUEST");
            Click(run, "Create Room Art");
            run.Do(create);
            // CREATE is ignored while the browser's refresh is still out, so it is pressed until the lobby shows.
            Until(run, () => run.Show().Contains("[READY UP]") || run.Player.Execute("click CREATE") == "" && false);
        }

        /// <summary>
        /// No lobby clicks at all, so this seat takes whichever seat it is given.
        /// </summary>
        private static readonly string[] NoLobby = { };

        /// <summary>The second seat, with a bot in the first: this seat plays first in round 1.</summary>
        private static readonly string[] FirstSeat = { "Lobby Seat 2" };

        /// <summary>Creates the room, clicks the lobby's buttons given, readies up and starts.</summary>
        private static void Start(GameRun run, string[] lobby, params string[] create)
        {
            // The room is created first, then the lobby buttons are clicked in order, then the
            // seat readies up and starts.
            Lobby(run, create);
            foreach (string button in lobby)
            {
                Click(run, button);
            }
            Click(run, "READY UP");
            Click(run, "START");
            // ROUND 1 shows once the match is under way.
            run.WaitFor("ROUND 1");
        }

        /// <summary>Waits until this seat may draw.</summary>
        private static string MyTurn(GameRun run)
        {
            // Multiline lets $ match each line end, so only an enabled [DRAW DECK], with no "
            // (off)" after it, matches; the 30-second limit covers the bots' turns.
            return Until(run, () => Regex.IsMatch(run.Show(), @"\[DRAW DECK\]$", RegexOptions.Multiline), 30f);
        }

        /// <summary>Ends the round from this seat's turn: a knock when it may, else its last draw and discard.</summary>
        private static void FinishRound(GameRun run)
        {
            // KNOCK with nothing after it means knocking is enabled.
            if (Buttons(run).Item3 == "KNOCK")
            {
                Click(run, "KNOCK");
                return;
            }
            DrawAndDiscard(run);
        }

        /// <summary>Draws and discards; given four cards, this seat holds those after the draw and discards the last.</summary>
        private static void DrawAndDiscard(GameRun run, params string[] four)
        {
            Click(run, "DRAW DECK");
            Until(run, () => Game().own_hand.Length == 4);
            if (four.Length == 4)
            {
                // Cards rewrites this seat's hand on the server, and the wait holds until the
                // client shows the same four tokens in order.
                Cards(run, "me", four);
                Until(run, () => Game().own_hand.SequenceEqual(four));
            }
            // The fourth card is thrown, so the first three remain.
            Click(run, "Card " + Game().own_hand[3]);
        }

        /// <summary>
        /// Until the screen shows the text: on each turn of this seat, deals the cards and ends the
        /// round; deals each next round.
        /// </summary>
        private static string PlayRounds(GameRun run, Action deal, string text)
        {
            // Each poll either clicks NEXT ROUND or, on this seat's turn, deals and ends the
            // round, and it stops once the text appears; clicks go straight to Execute, so one
            // that finds nothing does not stall the loop.
            return Until(run, () =>
            {
                string screen = run.Show();
                if (!screen.Contains(text) && Regex.IsMatch(screen, @"\[NEXT ROUND\]$", RegexOptions.Multiline))
                {
                    run.Player.Execute("click NEXT ROUND");
                }
                else if (!screen.Contains(text) && Regex.IsMatch(screen, @"\[DRAW DECK\]$", RegexOptions.Multiline))
                {
                    deal();
                    FinishRound(run);
                }
                return screen.Contains(text);
            }, 60f);
        }

        /// <summary>On this seat's turn, deals it and the bot hands that settle who wins the round, and ends it.</summary>
        private static void PlayRound(GameRun run, bool win)
        {
            // Thirty in hearts against a best single card of 4 settles the round.
            string[] best = { "AH", "KH", "9H" };
            string[] worst = { "2C", "3D", "4S" };
            MyTurn(run);
            Cards(run, "me", win ? best : worst);
            Cards(run, "Bot Ace", win ? worst : best);
            FinishRound(run);
        }

        /// <summary>Clicks once the button is there and enabled (animations hold buttons back for a moment).</summary>
        private static void Click(GameRun run, string target)
        {
            // The click is retried every frame until the command no longer answers "no ...", then
            // it is logged once.
            Until(run, () => !run.Player.Execute("click " + target).StartsWith("no "));
            run.Transcript.Append("> click ").AppendLine(target);
        }

        private static string Until(GameRun run, Func<bool> done, float seconds = 15f)
        {
            // Returns the screen at the moment the condition first holds, after at most the
            // default 15 seconds.
            for (float waited = 0f; waited < seconds; waited += 0.1f)
            {
                if (done())
                {
                    return run.Show();
                }
                EngineHost.RunFor(0.1f);
            }
            Assert.Fail("gave up waiting:\n" + run.Show());
            return null;
        }

        private static void Expect(GameRun run, string label, string state)
        {
            // Waits until the label reads the given state, for example "TEAM PLAY (off)".
            Until(run, () => State(run, label) == state);
        }

        private static (string, string, string) Buttons(GameRun run)
        {
            // Each entry is null when its button is not on screen.
            return (State(run, "DRAW DECK"), State(run, "TAKE DISCARD"), State(run, "KNOCK"));
        }

        private static string State(GameRun run, string label)
        {
            // "[KNOCK] (off)" matches, Trim('[') removes the leading bracket and Replace removes
            // the other one, giving "KNOCK (off)".
            Match match = Regex.Match(run.Show(), @"\[" + Regex.Escape(label) + @"\]( \(off\))?");
            return match.Success ? match.Value.Trim('[').Replace("]", "") : null;
        }

        /// <summary>
        /// The room state comes from the first active online panel.
        /// </summary>
        private static OnlineRoomState Room() => GameRun.Find<ShowdownOnlinePanel>().CurrentRoomState;

        private static OnlineGameState Game() => Room().game;

        private static string Name(GameRun run) => GameRun.Find<ShowdownAccountManager>().DisplayName;

        /// <summary>
        /// This seat is the player whose member id equals the room's my_member_id.
        /// </summary>
        private static OnlineGamePlayer Me(OnlineGameState game) => game.players.First(player => player.member_id == Room().my_member_id);

        /// <summary>
        /// Me returns an element of the same array, so != is a reference check that leaves only the
        /// other team member.
        /// </summary>
        private static OnlineGamePlayer Mate(OnlineGameState game) => game.players.First(player => player.team_id == Me(game).team_id && player != Me(game));

        private static int Value(string[] tokens)
        {
            // A token that fails to parse adds a default Card.
            return HandEvaluator.Evaluate(tokens.Select(token => { OnlineCardCodec.TryParse(token, out Card card); return card; }).ToList()).Value;
        }

        /// <summary>
        /// The text's length shrinks by one part length for each match: "abab" with "ab" gives (4 −
        /// 0) / 2 = 2.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        private static CardView HandCard(string token) => Named<CardView>("Your Hand", "Card " + token);

        /// <summary>The active component on the object of that name, under the named parent when two names are given; null when there is none.</summary>
        private static T Named<T>(params string[] path) where T : Component
        {
            // Inactive objects are skipped; the last path entry is the object's name, and the
            // first, when two are given, is an ancestor at any depth.
            return UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .FirstOrDefault(item => item.name == path.Last() && (path.Length == 1 || Under(item.transform, path[0])));
        }

        private static bool Under(Transform node, string name)
        {
            // The walk starts at the parent, so the node's own name never counts.
            for (Transform current = node.parent; current != null; current = current.parent)
            {
                if (current.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets cards in the match the in-process server stand-in runs, under its lock: a hand ("me"
        /// or a player's name), the face-up pile emptied ("face up"), or a player put out ("out NAME").
        /// </summary>
        private static void Cards(GameRun run, string who, params string[] tokens)
        {
            // Holding the server's own _gate object keeps its request handling from seeing a
            // half-changed match.
            object state = Field(run.Server, "_state");
            lock (Field(state, "_gate"))
            {
                // Single requires exactly one room on the server.
                object match = Field(((IDictionary)Field(state, "_rooms")).Values.Cast<object>().Single(), "Game");
                if (who == "face up")
                {
                    ((IList)Field(match, "Discard")).Clear();
                    return;
                }
                string name = who.StartsWith("out ") ? who.Substring(4) : who;
                object player = ((IList)Field(match, "Players")).Cast<object>()
                    .First(item => name == "me" ? !(bool)Field(item, "IsBot") : (string)Field(item, "Name") == name);
                if (who.StartsWith("out "))
                {
                    // Eliminated and Lives are set directly, without a game move.
                    player.GetType().GetField("Eliminated", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, true);
                    player.GetType().GetField("Lives", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, 0);
                    return;
                }
                IList hand = (IList)Field(player, "Hand");
                hand.Clear();
                foreach (string token in tokens)
                {
                    OnlineCardCodec.TryParse(token, out Card card);
                    // The client's suit and rank numbers are cast straight to the server's enums.
                    hand.Add(new ServerCard((ServerSuit)(int)card.Suit, (ServerRank)(int)card.Rank));
                }
                // TakenCard is cleared, so no card of the new hand counts as just taken.
                match.GetType().GetField("TakenCard", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(match, null);
            }
        }

        internal static object Field(object target, string name)
        {
            // Only non-public instance fields are found; any other name makes GetField return
            // null, and the GetValue call then throws.
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }
}
