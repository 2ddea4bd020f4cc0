/*
 * Checks the online room screens: the browser with its sorting and refresh, quick play, the create
 * form, joining, the lobby, bots, table settings, teams, leaving, and the room code row. Each test
 * starts a fresh GameRun. Rooms for other players are set up by direct HTTP calls through
 * run.Call, using tokens from Guest. The test then drives the game with run.Do clicks and typing,
 * and reads the rendered text with run.WaitFor or run.Show. Results are checked both on screen and
 * against the server, through the browse list from Rooms or the panel's CurrentRoomState. InOrder
 * reads row order from a single screen dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    public class RoomTests
    {
        // ---- The room jobs, each from the program's start ----

        [Fact]
        public void TheBrowserListsThePublicRoomsSortsThemAndRefreshes()
        {
            using var run = new GameRun();
            run.Do("click PLAY ONLINE");
            // The ping shows as a whole number of milliseconds after the ready label, so the
            // pattern accepts any digits.
            Assert.Matches("SERVER READY  •  [0-9]+ MS", run.WaitFor("SERVER READY"));
            // Each room comes from a new guest account, so every room has exactly one member, its
            // creator. The private room must be missing from the public count and list.
            CreateRoom(run, Guest(run).Token, "Bravo Table", new { starting_lives = 3, bot_difficulty = "hard" });
            CreateRoom(run, Guest(run).Token, "Alpha Table");
            CreateRoom(run, Guest(run).Token, "Hidden Table", new { visibility = "private" });

            run.Do("click PLAY AS GUEST");
            // The guest sign-in opens the browser, and the wait lasts until the room rows have
            // loaded.
            string browser = run.WaitFor("Alpha Table");
            Assert.Contains("2 PUBLIC LOBBY/LOBBIES", browser);
            Assert.DoesNotContain("Hidden Table", browser);
            // One browser row spans several text lines. The line holding the room name and the
            // next four are joined so that one pattern can match the row's cells in screen order.
            string row = string.Join(" ", browser.Split('\n').SkipWhile(line => !line.Contains("Bravo Table")).Take(5));
            // The expected row reflects Bravo's create options. One of four seats is taken by its
            // creator, the lives and hard-bot settings show in the mode cell, and spectators are
            // on, it is public and it is open.
            Assert.Matches("1 / 4.*CUSTOM  •  2♥ \\+ H.*HARD  •  SPECTATORS.*PUBLIC.*OPEN.*[0-9]+ MS.*CLICK TO JOIN", row);

            run.Do("click Sort Room Name");
            // The first click on the name header sorts ascending, so Alpha is drawn before Bravo.
            InOrder(run.Show(), "SORT: ROOM NAME", "Alpha Table", "Bravo Table");
            run.Do("click Sort Room Name");
            // A second click on the same header reverses the order.
            InOrder(run.Show(), "Bravo Table", "Alpha Table");
            // For the other headers, only the label in the sort line is checked here. Their orders
            // are covered by EachHeaderSortsItsOwnWayAndASecondClickReverses.
            foreach ((string header, string label) in new[] { ("Sort Players", "PLAYERS"), ("Sort Game Mode", "GAME MODE"), ("Sort Privacy", "PRIVACY"), ("Sort Ping", "PING") })
            {
                run.Do("click " + header);
                Assert.Contains("SORT: " + label + "  •", run.Show());
            }

            // This room is created after the list was drawn. The test waits for it and for the
            // count of three after the refresh click.
            CreateRoom(run, Guest(run).Token, "Charlie Table");
            run.Do("click Refresh Browser Hotspot");
            Assert.Contains("3 PUBLIC LOBBY/LOBBIES", run.WaitFor("Charlie Table"));
        }

        [Fact]
        public void QuickPlayCancelStopsTheSearchAndASearchWithNoRoomCreatesOne()
        {
            using var run = new GameRun();
            AccountTests.SignInAsGuest(run);
            run.Do("click Quick Play Art");
            run.WaitFor("SEARCHING FOR A CASUAL TABLE");
            run.Do("click CANCEL SEARCH");
            run.WaitFor("QUICK PLAY CANCELLED");
            // Four seconds of engine time pass, so a search that kept running would have had time
            // to create a room. The browse list must still be empty.
            EngineHost.RunFor(4f);
            Assert.Equal(0, Rooms(run).GetArrayLength());

            run.Do("click Quick Play Art");
            // Quick play names the room it creates after the signed-in player's display name.
            string name = ShowdownAccountManager.EnsureExists().DisplayName + "'s Quick Play";
            // This wait is longer than the default because the search first finds no room and only
            // then creates one.
            run.WaitFor("SEAT 1 - YOU", 8f);
            Assert.Contains(name, run.Show());
            // The server held no rooms before this search, so the room quick play created is the
            // first in the browse list.
            JsonElement room = Rooms(run)[0];
            Assert.Equal(name, room.GetProperty("name").GetString());
            Assert.Equal("casual", room.GetProperty("game_mode").GetString());
            Assert.Equal(8, room.GetProperty("max_players").GetInt32());
        }

        [Fact]
        public void CreateRoomRefusesAnEmptyNameGoesBackOnCancelAndSendsEveryOption()
        {
            using var run = new GameRun();
            AccountTests.SignInAsGuest(run);
            // The name field is typed with no text, so CREATE is refused with the name prompt and
            // no room is made.
            run.Do("click Create Room Art", "type Room Name Input", "click CREATE");
            run.WaitFor("ENTER A ROOM NAME");
            run.Do("click CANCEL");
            run.WaitFor("PUBLIC LOBBY");

            // Each arrow or plus/minus click steps one option away from the form's starting value.
            // The join response read below shows where each option ended up.
            run.Do("click Create Room Art", "type Room Name Input Team Night", "type Optional room password pw123",
                "click VISIBILITY Row/▶", "click GAME MODE Row/▶", "click TEAM SIZE Row/▶", "click TEAM SETUP Row/▶",
                "click TEAMMATE CARDS Row/▶", "click SPECTATORS Row/▶", "click MAX PLAYERS Row/+", "click LIVES Row/−",
                "click LIVES Row/−", "click BOT DIFFICULTY Row/+", "click STARTING BOTS Row/+", "click STARTING BOTS Row/+", "click CREATE");
            // Two STARTING BOTS clicks seat bots after the host, so the second bot fills seat 3.
            run.WaitFor("SEAT 3 - Bot");

            // A private room is not in the browse list, so its code comes from the panel. Another
            // guest joins with the password, and the join response carries the room's stored
            // settings.
            string code = GameRun.Find<ShowdownOnlinePanel>().CurrentRoomState.code;
            JsonElement room = run.Call("POST", "/rooms/join", Guest(run).Token,
                "{\"code\":\"" + code + "\",\"password\":\"pw123\"}");
            Assert.Equal("Team Night", room.GetProperty("name").GetString());
            Assert.Equal("private", room.GetProperty("visibility").GetString());
            Assert.Equal("teams", room.GetProperty("game_mode").GetString());
            Assert.Equal(3, room.GetProperty("team_size").GetInt32());
            Assert.Equal("pick", room.GetProperty("team_assignment").GetString());
            Assert.False(room.GetProperty("show_teammate_cards").GetBoolean());
            Assert.False(room.GetProperty("allow_spectators").GetBoolean());
            Assert.Equal(9, room.GetProperty("max_players").GetInt32());
            Assert.Equal(3, room.GetProperty("starting_lives").GetInt32());
            Assert.Equal("hard", room.GetProperty("bot_difficulty").GetString());
            // Two bot members are expected, one for each STARTING BOTS click.
            Assert.Equal(2, room.GetProperty("members").EnumerateArray().Count(member => member.GetProperty("is_bot").GetBoolean()));
        }

        [Fact]
        public void RoomsAreJoinedByRowOrByCodeAndPasswordAndAFullRoomIsRefused()
        {
            using var run = new GameRun();
            string open = CreateRoom(run, Guest(run).Token, "Open Table");
            string locked = CreateRoom(run, Guest(run).Token, "Locked Table", new { visibility = "private", password = "sesame" });
            string hostToken = Guest(run).Token;
            // With two seats, the host plus one added bot fill the room. Spectators are off, so
            // the full room cannot be entered at all.
            string full = CreateRoom(run, hostToken, "Full Table", new { max_players = 2, allow_spectators = false });
            run.Call("POST", "/rooms/add-bot", hostToken, "{\"code\":\"" + full + "\"}");
            AccountTests.SignInAsGuest(run);

            // The full room's row button is drawn but not interactable, which Names marks with
            // "(off)".
            Assert.Contains("[Room " + full + "] (off)", Names(run));
            // Row buttons are named "Room " plus the room code, so a row is clicked by its code.
            run.Do("click Room " + open);
            // The host holds seat 1, so the joining player gets seat 2.
            Assert.Contains("Open Table", run.WaitFor("SEAT 2 - YOU"));
            run.Do("click BACK");
            run.WaitFor("PUBLIC LOBBY");

            // A wrong password is tried first, so the error has to appear before the right
            // password is given.
            run.Do("type Room Code Input " + locked, "type Room Password Input nope", "click Artwork Join Room");
            run.WaitFor("WRONG ROOM PASSWORD.");
            run.Do("type Room Password Input sesame", "click Artwork Join Room");
            Assert.Contains("Locked Table", run.WaitFor("SEAT 2 - YOU"));
            run.Do("click BACK");
            run.WaitFor("PUBLIC LOBBY");

            // The password field is typed empty, so the join fails on the seat count alone.
            run.Do("type Room Code Input " + full, "type Room Password Input", "click Artwork Join Room");
            run.WaitFor("THE ROOM IS FULL.");
        }

        [Fact]
        public void TheLobbyShowsTheSecondPlayerMovesSeatsReadiesAndStartsWhenAllAreReady()
        {
            using var run = new GameRun();
            string code = CreateFromTheScreen(run);
            (string token, string name) = Guest(run);
            // A second guest joins by direct call. The lobby shows that guest in seat 2 once it
            // reloads the room.
            run.Call("POST", "/rooms/join", token, "{\"code\":\"" + code + "\"}");
            run.WaitFor("[SEAT 2 - " + name + "]");

            run.Do("click READY UP");
            // Only the game's own player is ready, so one of the two players counts.
            Assert.Contains("1 / 2 PLAYERS READY", run.WaitFor("[UNREADY]"));
            run.Do("click UNREADY");
            Assert.Contains("0 / 2 PLAYERS READY", run.WaitFor("[READY UP]"));
            // Clicking an open seat moves the player there, leaving seat 1 empty.
            run.Do("click SEAT 4 - OPEN");
            run.WaitFor("SEAT 4 - YOU");
            run.Do("click READY UP");
            run.WaitFor("[UNREADY]");
            // START stays disabled while the other player is not ready.
            Assert.Contains("[START] (off)", run.Show());
            // The second player is readied on the server, giving two of two ready, and START
            // becomes usable.
            run.Call("POST", "/rooms/ready", token, "{\"code\":\"" + code + "\",\"ready\":true}");
            run.WaitFor("EVERYONE IS READY");
            run.Do("click START");
            run.WaitFor("ROUND 1");
        }

        [Fact]
        public void TheHostAddsAndRemovesBotsAndAppliesTableSettings()
        {
            using var run = new GameRun();
            CreateFromTheScreen(run);
            // TABLE opens the host's table panel, and "+ BOT" there adds one bot to the room.
            run.Do("click TABLE", "click + BOT");
            run.WaitFor("1 BOT");
            run.Do("click + BOT");
            // Bots take the seats after the host, so the second bot lands in seat 3.
            Assert.Contains("SEAT 3 - Bot", run.WaitFor("2 BOTS"));
            run.Do("click − BOT");
            // Removing a bot empties seat 3, leaving the count at one.
            Assert.DoesNotContain("SEAT 3 - Bot", run.WaitFor("1 BOT"));

            // The settings are only sent on APPLY CHANGES. The lobby line below shows them once
            // the room has been reloaded.
            run.Do("type Table Name Input Late Table", "click ROOM PRIVACY Row/▶", "click MAX PLAYERS Row/−",
                "click STARTING LIVES Row/◀", "click BOT DIFFICULTY Row/▶", "click APPLY CHANGES");
            // The status line's "TABLE SETTINGS UPDATED" lasts until the next poll: the lobby line stays.
            run.WaitFor("CUSTOM  •  PRIVATE  •  2 / 7 PLAYERS");
            run.Do("click CLOSE");
            string lobby = run.Show();
            // The count 2 covers the host and the one remaining bot. The 7 is the lowered seat
            // limit.
            Assert.Contains("CUSTOM  •  PRIVATE  •  2 / 7 PLAYERS", lobby);
            Assert.Contains("STARTING LIVES: 3♥ + H  •  BOTS: HARD", lobby);
            // The new name reaches the panel's room state, not just the input field.
            Assert.Equal("Late Table", GameRun.Find<ShowdownOnlinePanel>().CurrentRoomState.name);
        }

        [Fact]
        public void PickTeamMovesThePlayerThroughTheTeamsOfATeamRoom()
        {
            using var run = new GameRun();
            // The room uses picked teams, so the joining player can choose a side.
            string code = CreateRoom(run, Guest(run).Token, "Team Room", new { game_mode = "teams", team_assignment = "pick" });
            AccountTests.SignInAsGuest(run);
            run.Do("click Room " + code);
            run.WaitFor("SEAT 2 - YOU");
            // The first click puts the player on team A. The second click, on the button object
            // named "PICK TEAM  ▶ Button", steps on to team B.
            run.Do("click PICK TEAM  ▶");
            run.WaitFor("TEAM A</color>]");
            run.Do("click PICK TEAM  ▶ Button");
            Assert.Contains("[PICK TEAM: B  ▶]", run.WaitFor("TEAM B</color>]"));
        }

        [Fact]
        public void ForceStartLeaveTableAndBackLeaveTheRoom()
        {
            using var run = new GameRun();
            CreateFromTheScreen(run);
            run.Do("click TABLE", "click + BOT");
            run.WaitFor("1 BOT");
            // FORCE START begins the match even though nobody pressed ready.
            run.Do("click CLOSE", "click FORCE START");
            run.WaitFor("ROUND 1");
            run.Do("click LEAVE TABLE");
            run.WaitFor("PUBLIC LOBBY");

            // A second room is made by the same player. The sign-in step in CreateFromTheScreen is
            // skipped because the player is still signed in.
            string code = CreateFromTheScreen(run);
            Assert.Contains(code, Rooms(run).ToString());
            // BACK from the lobby leaves the room, and the server no longer lists it once its only
            // human member is gone.
            run.Do("click BACK");
            run.WaitFor("PUBLIC LOBBY/LOBBIES");
            Assert.DoesNotContain(code, Rooms(run).ToString());
        }

        [Fact]
        public void TheRoomCodeRowShowsHidesAndCopiesTheCode()
        {
            using var run = new GameRun();
            string code = CreateFromTheScreen(run);
            // The code is hidden behind bullets until the eye control is clicked.
            Assert.Contains("LOBBY CODE\n        ••••••", run.Show());
            run.Do("click Lobby Code Visibility");
            Assert.Contains("LOBBY CODE\n        " + code, run.Show());
            run.Do("click Lobby Code Visibility");
            // A second click hides the code again.
            Assert.DoesNotContain(code, run.Show());
            // Copying works while the code is hidden: the real code goes to the system clipboard.
            run.Do("click COPY CODE");
            Assert.Contains("COPIED!", run.Show());
            Assert.Equal(code, GUIUtility.systemCopyBuffer);
            // The "COPIED!" label is temporary, and the row returns to the bullets.
            run.WaitFor("••••••");
        }

        // ---- The rules the jobs rest on ----

        [Fact]
        public void QuickPlayJoinsTheFirstWaitingPublicCasualRoomWithoutPasswordThatHasASeat()
        {
            using var run = new GameRun();
            // These rooms each fail one quick-play rule in turn: a password, team mode, no free
            // seat, and a match already running. Only the last two rooms qualify.
            CreateRoom(run, Guest(run).Token, "Locked Casual", new { password = "x" });
            CreateRoom(run, Guest(run).Token, "Team Table", new { game_mode = "teams" });
            string hostToken = Guest(run).Token;
            string full = CreateRoom(run, hostToken, "Full Casual", new { max_players = 2 });
            run.Call("POST", "/rooms/add-bot", hostToken, "{\"code\":\"" + full + "\"}");
            string playingToken = Guest(run).Token;
            string playing = CreateRoom(run, playingToken, "Playing Casual");
            run.Call("POST", "/rooms/add-bot", playingToken, "{\"code\":\"" + playing + "\"}");
            // A forced start puts this room into a match, so it is no longer waiting.
            run.Call("POST", "/rooms/start", playingToken, "{\"code\":\"" + playing + "\",\"force\":true}");
            CreateRoom(run, Guest(run).Token, "Open Casual");
            CreateRoom(run, Guest(run).Token, "Second Open Casual");

            AccountTests.SignInAsGuest(run);
            run.Do("click Quick Play Art");
            run.WaitFor("SEAT 2 - YOU", 8f);
            // Of the two rooms that meet every rule, the one created first is joined.
            Assert.Equal("Open Casual", GameRun.Find<ShowdownOnlinePanel>().CurrentRoomState.name);
        }

        [Fact]
        public void EachHeaderSortsItsOwnWayAndASecondClickReverses()
        {
            using var run = new GameRun();
            // Each room holds only its creator, so the fill ratios are 1/2, 1/4 and 1/8. The rooms
            // also differ in mode and password.
            CreateRoom(run, Guest(run).Token, "Half", new { max_players = 2 });
            CreateRoom(run, Guest(run).Token, "Quarter", new { password = "x", max_players = 4 });
            CreateRoom(run, Guest(run).Token, "Eighth", new { game_mode = "teams", max_players = 8 });
            AccountTests.SignInAsGuest(run);

            // Players starts ascending (emptiest first); the same header again reverses it.
            InOrder(run.WaitFor("Half"), "SORT: PLAYERS", "Eighth", "Quarter", "Half");
            run.Do("click Sort Players");
            // Reversed, the order runs fullest first: Half (1/2), Quarter (1/4), Eighth (1/8).
            InOrder(run.Show(), "Half", "Quarter", "Eighth");
            run.Do("click Sort Game Mode");
            // The first mode click puts the two casual rooms ahead of the teams room.
            InOrder(run.Show(), "Half", "Quarter", "Eighth");
            run.Do("click Sort Game Mode");
            InOrder(run.Show(), "Eighth", "Half", "Quarter");
            run.Do("click Sort Privacy");
            // Sorting by privacy puts the password room, Quarter, first.
            InOrder(run.Show(), "Quarter", "Eighth", "Half");
            run.Do("click Sort Room Name");
            // By name the order is alphabetical: Eighth, Half, Quarter.
            InOrder(run.Show(), "Eighth", "Half", "Quarter");
        }

        [Fact]
        public void AFailedBrowseRetriesAfterAGrowingBackOffAndRecovers()
        {
            using var run = new GameRun();
            AccountTests.SignInAsGuest(run);
            // The responder answers every route with a 400 and an error body. The game shows that
            // error's message in capitals, followed by the retry countdown.
            using var responder = new AccountTests.Responder(route => (400, "{\"ok\":false,\"error\":{\"code\":\"down\",\"message\":\"Browse is down.\"}}"));
            // PointAt moves the game's server address to the failing responder.
            AccountTests.PointAt(responder.BaseUrl);
            run.Do("click Refresh Browser Hotspot");
            run.WaitFor("BROWSE IS DOWN.  RETRYING IN 2S");
            // The countdown for the second retry is longer than the first, from 2 to 3 seconds.
            run.WaitFor("BROWSE IS DOWN.  RETRYING IN 3S");
            // The address is pointed back at the real server before the 3-second retry fires, so
            // that retry succeeds.
            AccountTests.PointAt(run.Server.BaseUrl);
            run.WaitFor("PUBLIC LOBBY/LOBBIES", 5f);

            var sent = responder.Requests;
            // Only the first request and the first retry reached the responder. The gap between
            // them, about the 2-second wait, is checked with some slack for frame timing.
            Assert.Equal(2, sent.Count);
            Assert.InRange((sent[1].At - sent[0].At).TotalSeconds, 1.4, 2.5);
        }

        // ---- Helpers ----

        private static (string Token, string Name) Guest(GameRun run)
        {
            // Each call registers a new guest account on the server and returns its bearer token
            // and username.
            JsonElement data = run.Call("POST", "/auth/guest", null, "{}");
            return (data.GetProperty("tokens").GetProperty("access_token").GetString(), data.GetProperty("account").GetProperty("username").GetString());
        }

        /// <summary>Another client's room: public casual, 4 seats, 5 lives, unless the changes say otherwise.</summary>
        private static string CreateRoom(GameRun run, string token, string name, object changes = null)
        {
            // These defaults describe a public casual room with 4 seats, 5 lives and normal bots.
            var body = new Dictionary<string, object>
            {
                ["name"] = name, ["visibility"] = "public", ["password"] = "", ["max_players"] = 4, ["starting_lives"] = 5,
                ["bot_difficulty"] = "normal", ["game_mode"] = "casual", ["allow_spectators"] = true, ["team_size"] = 2,
                ["team_assignment"] = "random", ["show_teammate_cards"] = false
            };
            // Each property of the anonymous changes object replaces the body key of the same
            // name. Keys must therefore be written in the server's snake_case, such as
            // max_players. A null changes object keeps all the defaults.
            foreach (var property in changes?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
            {
                body[property.Name] = property.GetValue(changes);
            }
            // The create response holds the new room's code, which the tests use to join, add bots
            // or find the row.
            return run.Call("POST", "/rooms/create", token, body).GetProperty("code").GetString();
        }

        /// <summary>Signs in as a guest the first time, then creates a default room through the create screen; returns its code.</summary>
        private static string CreateFromTheScreen(GameRun run)
        {
            // The check lets a second call within one test, as in
            // ForceStartLeaveTableAndBackLeaveTheRoom, skip signing in again.
            if (!ShowdownAccountManager.EnsureExists().IsSignedIn)
            {
                AccountTests.SignInAsGuest(run);
            }
            // CREATE is pressed with the create form's starting values, and the game's player
            // becomes the host in seat 1.
            run.Do("click Create Room Art", "click CREATE");
            run.WaitFor("SEAT 1 - YOU");
            return GameRun.Find<ShowdownOnlinePanel>().CurrentRoomState.code;
        }

        private static JsonElement Rooms(GameRun run)
        {
            // The list is read as a new guest each time, so it does not depend on who is signed in
            // to the game.
            return run.Call("GET", "/rooms/browse", Guest(run).Token).GetProperty("rooms");
        }

        /// <summary>The browser's rows by their object names.</summary>
        private static string Names(GameRun run)
        {
            var panel = GameRun.Find<ShowdownOnlinePanel>();
            // Only active buttons named "Room ..." count. A row that is drawn but not interactable
            // gets " (off)" after its name.
            return string.Join(" ", panel.gameObject.GetComponentsInChildren<UnityEngine.UI.Button>()
                .Where(button => button.name.StartsWith("Room ") && button.gameObject.activeInHierarchy)
                .Select(button => "[" + button.name + "]" + (button.IsInteractable() ? string.Empty : " (off)")));
        }

        private static void InOrder(string screen, params string[] texts)
        {
            // The position starts at -1, so the first text is searched from the start of the
            // screen.
            int at = -1;
            foreach (string text in texts)
            {
                // Each search starts just past the previous match. For example, if "Alpha Table"
                // is at 40, "Bravo Table" is searched from 41.
                int next = screen.IndexOf(text, at + 1, StringComparison.Ordinal);
                // A missing text gives -1, which is never greater than the previous position, so
                // the same check fails for both a missing text and one in the wrong order.
                Assert.True(next > at, "\"" + text + "\" is not after the text before it:\n" + screen);
                at = next;
            }
        }
    }
}
