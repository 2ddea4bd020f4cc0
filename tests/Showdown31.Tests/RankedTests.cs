/*
 * Drives ranked play end to end: searching, cancelling, voting to start, playing a match to its
 * end and reading the ranked profile. Each test starts a GameRun and clicks through the UI by
 * label. Other players and the local player's own moves are sent as HTTP calls with bearer tokens
 * to the run's server, and the tests check what the screen shows. The helpers depend on order:
 * Register must come before any ranked click, and StartRankedMatch leaves a started match in the
 * room that PlayToMatchEnd then plays.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// Ranked play: the search from the online panel, the start vote, the match's end and the ranked
    /// profile. Other players are driven with plain HTTP calls to the server stand-in.
    /// </summary>
    public class RankedTests
    {
        /// <summary>Creates an account through the account overlay and comes back to the room browser.</summary>
        private static void Register(GameRun run, string name)
        {
            // The account flow begins at the online panel, and each WaitFor runs frames until its
            // text shows, so the next click finds its button.
            run.Do("click PLAY ONLINE");
            run.WaitFor("OPEN ACCOUNT");
            run.Do("click OPEN ACCOUNT", "type Username Input " + name, "type Password Input secret123", "click CREATE ACCOUNT");
            run.WaitFor("ACCOUNT CONNECTED");
            run.Do("click CLOSE");
            run.WaitFor("SERVER PING");
        }

        /// <summary>A run whose server's bots act without a pause, so a whole match takes moments.</summary>
        private static GameRun QuickBotsRun()
        {
            return new GameRun(botDelayMs: 0);
        }

        /// <summary>
        /// This reads the token of whichever account is signed in when it is evaluated, so it is
        /// valid only after Register.
        /// </summary>
        private static string Token => ShowdownAccountManager.EnsureExists().AccessToken;

        private static string RoomCode => GameRun.Find<ShowdownOnlinePanel>().CurrentRoomCode;

        /// <summary>A registered player alone at a ranked table (with three bots), the match started.</summary>
        private static void StartRankedMatch(GameRun run, string name)
        {
            Register(run, name);
            run.Do("click Ranked Art");
            run.WaitFor("0 / 1 VOTES TO START");
            run.Do("click VOTE TO START");
            // With only bots at the table, the one human vote reaches the count of 1 and the match
            // starts right away.
            run.WaitFor("ROUND 1");
        }

        /// <summary>
        /// Plays the local player's turns over HTTP with its own token (a knock at once, draw and
        /// discard in the final turns) and starts each next round as host, until the match is over.
        /// Without frames the game sees none of it until the test runs frames again.
        /// </summary>
        private static JsonElement PlayToMatchEnd(GameRun run, bool frames = true)
        {
            string code = RoomCode;
            // With frames the game keeps polling as the test plays; without them the loop only
            // sleeps 5 ms, and the client falls behind the server.
            Action next = frames ? () => EngineHost.RunFrame() : () => Thread.Sleep(5);
            for (DateTime until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; next())
            {
                // Each pass polls the room again, so one action is sent per pass and the next
                // choice sees the server's updated state.
                JsonElement room = run.Call("GET", "/rooms/state?code=" + code, Token);
                JsonElement game = room.GetProperty("game");
                string phase = game.GetProperty("phase").GetString();
                if (phase == "match_over")
                {
                    // Single requires exactly one ranked result carrying this account's profile
                    // id; zero or several would throw.
                    return game.GetProperty("ranked_results").EnumerateArray().Single(result => result.GetProperty("user_id").GetString() == ShowdownAccountManager.EnsureExists().Profile.id);
                }
                JsonElement me = game.GetProperty("players").EnumerateArray().First(player => player.GetProperty("member_id").GetString() == room.GetProperty("my_member_id").GetString());
                // Each pass makes one choice: start the next round when a round ends; wait if it
                // is another seat's turn or this player is out; discard when the stage asks for
                // it; knock while the phase is "playing"; otherwise draw from stock. In other
                // phases this gives draw_stock, and the following pass sees stage "discard" and
                // discards.
                string action = phase == "round_over" ? "next_round"
                    : me.GetProperty("seat").GetInt32() != game.GetProperty("current_seat").GetInt32() || me.GetProperty("eliminated").GetBoolean() ? null
                    : game.GetProperty("stage").GetString() == "discard" ? "discard"
                    : phase == "playing" ? "knock" : "draw_stock";
                if (action != null)
                {
                    // The last card in the player's own hand is discarded; every other action
                    // sends an empty card.
                    string card = action == "discard" ? game.GetProperty("own_hand").EnumerateArray().Last().GetString() : string.Empty;
                    run.Call("POST", "/rooms/action", Token, new { code, action, card });
                }
            }
            Assert.Fail("the ranked match did not end");
            return default;
        }

        /// <summary>
        /// Adds entries with no user id to the ended match's ranked results in the in-process server
        /// stand-in, the way a server that also lists bots or guests sends them.
        /// </summary>
        private static void AddResultsWithoutUserId(GameRun run, params int[] placements)
        {
            // Reaches the in-process server's private state by reflection and holds its own _gate
            // lock, so the change cannot race the server's request handling.
            object state = MatchTests.Field(run.Server, "_state");
            lock (MatchTests.Field(state, "_gate"))
            {
                // Single assumes the server holds exactly one room, which is true for a run with
                // only one player at one table.
                object match = MatchTests.Field(((IDictionary)MatchTests.Field(state, "_rooms")).Values.Cast<object>().Single(), "Game");
                FieldInfo field = match.GetType().GetField("RankedResults", BindingFlags.Instance | BindingFlags.NonPublic);
                Array results = (Array)field.GetValue(match);
                Type type = results.GetType().GetElementType();
                // The array is replaced rather than resized: with 4 results and placements 2 and
                // 3, a 6-slot array gets the original 4 copied in, with the new entries at indexes
                // 4 and 5.
                Array extended = Array.CreateInstance(type, results.Length + placements.Length);
                results.CopyTo(extended, 0);
                for (int i = 0; i < placements.Length; i++)
                {
                    // The true argument allows a non-public constructor. Only placement is set, so
                    // the user id keeps its default and the entry matches no account.
                    object entry = Activator.CreateInstance(type, true);
                    type.GetField("placement").SetValue(entry, placements[i]);
                    extended.SetValue(entry, results.Length + i);
                }
                field.SetValue(match, extended);
            }
        }

        [Fact]
        public void RankedTurnsGuestsAwayAndSearchesCancelsAndFindsAMatch()
        {
            using (var guest = new GameRun())
            {
                guest.Do("click PLAY ONLINE");
                guest.WaitFor("PLAY AS GUEST");
                guest.Do("click PLAY AS GUEST");
                guest.WaitFor("SERVER PING");
                guest.Do("click Ranked Art");
                // A guest is refused, and no search starts, so no cancel button appears.
                Assert.Contains("RANKED REQUIRES AN ACCOUNT", guest.Show());
                Assert.DoesNotContain("CANCEL SEARCH", guest.Show());
            }

            using var run = new GameRun();
            Register(run, "ranked_one");
            run.Do("click Ranked Art");
            Assert.Contains("SEARCHING FOR A RANKED TABLE...", run.Show());
            run.WaitFor("0s  •  1 IN QUEUE");
            run.Do("click CANCEL SEARCH");
            Assert.DoesNotContain("CANCEL SEARCH", run.Show());
            // Cancelling on the client reaches the server through later requests, so the test runs
            // engine time in 0.1 s steps, up to 50 of them, until the server stops reporting a
            // search.
            for (int i = 0; i < 50 && run.Call("POST", "/ranked/status", Token, new { }).GetProperty("searching").GetBoolean(); i++)
            {
                EngineHost.RunFor(0.1f);
            }
            Assert.False(run.Call("POST", "/ranked/status", Token, new { }).GetProperty("searching").GetBoolean());
            Assert.False(GameRun.Find<ShowdownOnlinePanel>().HasActiveRoom);

            run.Do("click Ranked Art");
            string lobby = run.WaitFor("VOTE TO START");
            // A lone registered player is filled to four with bots, and one human means one vote
            // is needed.
            Assert.Contains("RANKED STANDARD  •  4 / 4 PLAYERS", lobby);
            Assert.Contains("0 / 1 VOTES TO START", lobby);
            Assert.DoesNotContain("CANCEL SEARCH", lobby);
        }

        [Fact]
        public void VoteToStartStartsTheMatchOnceTheVotesReachTheCount()
        {
            using var run = new GameRun();
            // A second account is made over HTTP and queued first, so the local player joins its
            // table and the vote count becomes 2.
            string other = run.Call("POST", "/auth/register", null, new { username = "ranked_two", password = "secret123", email = "" })
                .GetProperty("tokens").GetProperty("access_token").GetString();
            run.Call("POST", "/ranked/search", other, new { mode = "standard" });

            Register(run, "ranked_three");
            run.Do("click Ranked Art");
            run.WaitFor("0 / 2 VOTES TO START");
            run.Do("click VOTE TO START");
            string voted = run.WaitFor("1 / 2 VOTES TO START");
            Assert.Contains("[REMOVE VOTE]", voted);
            Assert.Contains("VOTED TO START", voted);

            // The other player's vote brings the count to 2 of 2, and that starts the match with
            // no further click.
            run.Call("POST", "/ranked/vote", other, new { code = RoomCode, vote = true });
            run.WaitFor("ROUND 1");
        }

        [Fact]
        public void RankedMatchEndShowsTheIrpResultAndSearchAgainFindsANewTable()
        {
            using var run = QuickBotsRun();
            // The using also disposes the server when the test ends.
            using var server = run.Server;
            StartRankedMatch(run, "ranked_four");
            string firstRoom = RoomCode;
            // Played without frames, so the extra results below are in place before the client
            // ever sees the match end.
            JsonElement result = PlayToMatchEnd(run, false);
            AddResultsWithoutUserId(run, 2, 3);

            string end = run.WaitFor("MATCH RESULTS");
            int placement = result.GetProperty("placement").GetInt32();
            // The screen must show the local player's own rating and place, and the entries with
            // no user id must not change "/ 4" or the "PLACEMENTS 1 / 3" line.
            Assert.Contains(result.GetProperty("rating_after").GetInt32() + " IRP  •  PLACE #" + placement, end);
            Assert.Contains("#" + placement + " / 4", end);
            Assert.Contains("PLACEMENTS 1 / 3", end);

            run.Do("click CONTINUE", "click SEARCH AGAIN");
            run.WaitFor("0 / 1 VOTES TO START");
            // A second search must give a new room, not reuse the one that ended.
            Assert.NotEqual(firstRoom, RoomCode);
        }

        [Fact]
        public void RankedProfileShowsTheMatchAfterGoingToTheMainMenu()
        {
            using var run = QuickBotsRun();
            using var server = run.Server;
            StartRankedMatch(run, "ranked_five");
            PlayToMatchEnd(run);
            run.WaitFor("MATCH RESULTS");
            run.Do("click CONTINUE", "click GO TO MAIN MENU");
            run.WaitFor("[PLAY ONLINE]");
            // The panel may not exist once back on the main menu, so a missing panel counts as no
            // active room.
            Assert.False(GameRun.Find<ShowdownOnlinePanel>()?.HasActiveRoom ?? false);

            JsonElement profile = run.Call("GET", "/ranked/profile", Token);
            run.Do("click ACCOUNT: RANKED_FIVE  ▼");
            // The overlay reads the ranked profile the server has after the match, so its IRP must
            // equal the value fetched over HTTP.
            string overlay = run.WaitFor("PLACEMENTS  1 / 3");
            Assert.Contains(profile.GetProperty("irp").GetInt32() + " IRP", overlay);
            Assert.Contains("MATCHES  1", overlay);
        }

        [Fact]
        public void SearchStopsWhenTheServerDropsItOrFails()
        {
            using var run = QuickBotsRun();
            Register(run, "ranked_six");
            run.Do("click Ranked Art");
            run.WaitFor("1 IN QUEUE");
            // Cancelled elsewhere: the next status is neither searching nor matched.
            run.Call("POST", "/ranked/cancel", Token, new { });
            run.WaitFor("RANKED SEARCH ENDED");

            // With the server gone, the next search fails to connect, and the panel must show the
            // error and then drop its search state within 30 steps of 0.1 s.
            run.Server.Dispose();
            run.WaitFor("SERVER PING");
            run.Do("click Ranked Art");
            string failed = run.WaitFor("CANNOT CONNECT TO DESTINATION HOST");
            Assert.Contains("[CANCEL SEARCH]", failed);
            for (int i = 0; i < 30 && run.Show().Contains("CANCEL SEARCH"); i++)
            {
                EngineHost.RunFor(0.1f);
            }
            Assert.DoesNotContain("CANCEL SEARCH", run.Show());
            Assert.False(GameRun.Find<ShowdownOnlinePanel>().HasActiveRoom);
        }
    }
}
