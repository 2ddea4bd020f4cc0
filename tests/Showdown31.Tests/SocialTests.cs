/*
 * Checks the friends overlay: the friends count, presence, search, friend requests, blocking, room
 * and party invites, recent players, and failure messages. Changes made by another account's
 * direct call are waited for on screen, which relies on the overlay reloading while it is open.
 * Register, SignIn, MakeFriends and AliceWithFriend build the accounts and the friendship. AliceId
 * only works once SignIn has run. Run and Wrap let a test take one of the game's API coroutines to
 * its end on engine frames.
 */
using System.Collections;
using UnityEngine;
using Xunit;

namespace Showdown31.Tests
{
    /// <summary>
    /// The friends overlay as the program joins it: the game signs in as alice through the account
    /// panel; bob and carol are second accounts driven by plain HTTP calls to the same server.
    /// </summary>
    public class SocialTests
    {
        [Fact]
        public void HeartbeatCountsARequestAndTheSummaryShowsFriendsWithPresenceAndRoom()
        {
            using var run = new GameRun();
            string bob = Register(run, "bob");
            SignIn(run, "alice");
            Assert.Contains("[FRIENDS]", run.Show());

            // bob's pending request raises the count shown on the friends button to one.
            run.Call("POST", "/social/friends/request", bob, new { target_user_id = AliceId() });
            run.WaitFor("[FRIENDS (1)]");
            run.Do("click FRIENDS (1)");
            run.WaitFor("bob wants to be friends");
            run.Do("click ACCEPT bob");
            // Once accepted, bob is listed with his presence.
            run.WaitFor("bob  •  ONLINE");

            // The open panel reloads on each beat: bob's new public room shows beside his name.
            string code = run.Call("POST", "/rooms/create", bob, Room("public", "")).GetProperty("code").GetString();
            // The room code is shown beside his presence once the open panel reloads.
            run.WaitFor("bob  •  IN LOBBY  •  Bob Den (" + code + ")");
            // The request has been answered, so the button no longer shows a count.
            Assert.Contains("[FRIENDS]", run.Show());
        }

        [Fact]
        public void SearchAddAcceptDeclineRemoveBlockAndUnblock()
        {
            using var run = new GameRun();
            string bob = Register(run, "bob");
            string carol = Register(run, "carol");
            SignIn(run, "alice");
            // The partial name "bo" is enough to find bob.
            run.Do("click FRIENDS", "type Search Input bo", "click SEARCH");
            run.WaitFor("SEARCH RESULTS");
            run.Do("click ADD FRIEND bob");
            run.WaitFor("bob  •  REQUEST SENT");

            // bob reads the request id from his own summary and accepts it by direct call.
            string request = run.Call("GET", "/social/summary", bob).GetProperty("incoming_requests")[0].GetProperty("request_id").GetString();
            run.Call("POST", "/social/friends/respond", bob, new { request_id = request, action = "accept" });
            run.WaitFor("FRIENDS (1)");
            run.Do("click REMOVE bob");
            run.WaitFor("FRIENDS (0)");
            // Removing bob also empties bob's friend list on the server.
            Assert.Equal(0, run.Call("GET", "/social/summary", bob).GetProperty("friends").GetArrayLength());

            run.Call("POST", "/social/friends/request", carol, new { target_user_id = AliceId() });
            run.WaitFor("carol wants to be friends");
            run.Do("click DECLINE carol");
            run.WaitFor("REQUEST DECLINED");
            Assert.DoesNotContain("carol", run.Show());
            // Declining removes carol's request from her outgoing list as well.
            Assert.Equal(0, run.Call("GET", "/social/summary", carol).GetProperty("outgoing_requests").GetArrayLength());

            run.Do("type Search Input bob", "click SEARCH");
            run.WaitFor("SEARCH RESULTS");
            run.Do("click BLOCK bob");
            run.WaitFor("BLOCKED BOB");
            Assert.Contains("BLOCKED", run.Show());
            // While alice blocks him, bob's friend request is refused with 403. After the unblock
            // below, the same call succeeds.
            Assert.Equal(403, run.Status("POST", "/social/friends/request", bob, new { target_user_id = AliceId() }));
            run.Do("click UNBLOCK bob");
            run.WaitFor("UNBLOCKED BOB");
            Assert.Equal(200, run.Status("POST", "/social/friends/request", bob, new { target_user_id = AliceId() }));
        }

        [Fact]
        public void InviteAFriendFromTheCurrentRoomAndTheyJoinWithTheToken()
        {
            using var run = AliceWithFriend(out string bob);
            run.Do("click FRIENDS");
            run.WaitFor("bob  •  ONLINE");
            // The invite button only appears while alice is in a room.
            Assert.DoesNotContain("[INVITE]", run.Show());
            run.Do("click CLOSE", "click PLAY ONLINE");
            run.WaitFor("SERVER PING");
            // The room has a password, so bob can only enter through the invite token.
            run.Do("click Create Room Art", "type Password Input secret", "click CREATE");
            run.WaitFor("LOBBY CODE");
            string code = GameRun.Find<ShowdownOnlinePanel>().CurrentRoomCode;

            run.Do("click FRIENDS");
            run.WaitFor("[INVITE]");
            run.Do("click INVITE bob");
            run.WaitFor("INVITED BOB");
            var invite = run.Call("GET", "/social/summary", bob).GetProperty("invites")[0];
            Assert.Equal(code, invite.GetProperty("room_code").GetString());
            var answer = run.Call("POST", "/social/invites/respond", bob, new { invite_id = invite.GetProperty("invite_id").GetString(), action = "accept" });
            // The invite token from bob's acceptance lets him join with an empty password.
            run.Call("POST", "/rooms/join", bob, new { code, password = "", invite_token = answer.GetProperty("invite_token").GetString() });
            run.Do("click CLOSE");
            run.WaitFor("SEAT 2 - bob");

            // A match played together lists bob among the recent players.
            run.Do("click FORCE START");
            run.WaitFor("ROUND 1");
            run.Do("click LEAVE TABLE");
            run.WaitFor("SERVER PING");
            run.Do("click FRIENDS");
            run.WaitFor("RECENT PLAYERS");
            // The match just played together counts once for bob in the recent players list.
            run.WaitFor("bob  •  1 MATCHES TOGETHER");
        }

        [Fact]
        public void AcceptedRoomInviteJoinsThePrivateRoomAndADeclinedOneGoes()
        {
            using var run = AliceWithFriend(out string bob);
            // bob's room is private with a password, so alice can only reach it through an
            // accepted invite.
            string code = run.Call("POST", "/rooms/create", bob, Room("private", "hidden")).GetProperty("code").GetString();
            run.Call("POST", "/social/invites", bob, new { recipient_user_id = AliceId(), invite_type = "room", room_code = code });
            run.Do("click FRIENDS");
            run.WaitFor("bob invites you to ROOM Bob Den");
            run.Do("click DECLINE bob");
            run.WaitFor("INVITE DECLINED");
            // Declining removes the invite from the list.
            Assert.DoesNotContain("invites you", run.Show());

            run.Call("POST", "/social/invites", bob, new { recipient_user_id = AliceId(), invite_type = "room", room_code = code });
            run.WaitFor("bob invites you to ROOM Bob Den");
            // Accepting a room invite joins the room without a code or password typed by alice.
            run.Do("click ACCEPT bob");
            run.WaitFor("LOBBY CODE");
            Assert.Equal(code, GameRun.Find<ShowdownOnlinePanel>().CurrentRoomCode);
        }

        [Fact]
        public void AcceptedPartyInviteIsSentWithRankedSearchUntilLeavingTheParty()
        {
            using var run = AliceWithFriend(out string bob);
            // The invite response carries the party bob created, whose id alice must hold after
            // accepting.
            string party = run.Call("POST", "/social/invites", bob, new { recipient_user_id = AliceId(), invite_type = "party", room_code = "" })
                .GetProperty("party").GetProperty("party_id").GetString();
            run.Do("click FRIENDS");
            run.WaitFor("bob invites you to PARTY");
            run.Do("click ACCEPT bob");
            run.WaitFor("JOINED BOB'S PARTY");
            Assert.Contains("bob, alice", run.Show());
            Assert.Equal(party, ShowdownSocialOverlay.Instance.CurrentPartyId);

            // alice's search queues her party: bob's next status call finds them a table together.
            var manager = GameRun.Find<ShowdownAccountManager>();
            OnlineApiResult<RankedSearchData> search = default;
            // Run drives the search coroutine, and the callback stores its result for the checks
            // below.
            Assert.True(Run(new ShowdownRankedApi(manager.Config).Search(manager.AccessToken, value => search = value)));
            Assert.True(search.Success && search.Value.searching, search.ErrorMessage);
            // bob's status call finds a table with alice in it, which shows her search was queued
            // with the party.
            var status = run.Call("POST", "/ranked/status", bob, new { device_hash = "", instance_id = "" });
            Assert.True(status.GetProperty("matched").GetBoolean());
            Assert.Contains("alice", status.GetProperty("room").GetProperty("members").ToString());

            run.Do("click LEAVE PARTY");
            run.WaitFor("LEFT THE PARTY");
            Assert.Equal(string.Empty, ShowdownSocialOverlay.Instance.CurrentPartyId);
            // After alice leaves, only bob is left in his party.
            Assert.Equal(1, run.Call("GET", "/social/summary", bob).GetProperty("party").GetProperty("members").GetArrayLength());
        }

        [Fact]
        public void AccountPanelClosesTheFriendsPanelAndSigningOutHidesTheButton()
        {
            using var run = new GameRun();
            // Signed out, the friends button is not drawn.
            Assert.DoesNotContain("[FRIENDS]", run.Show());
            SignIn(run, "alice");
            run.Do("click FRIENDS");
            run.WaitFor("FRIENDS & PARTY");
            // Opening the account panel closes the friends panel.
            run.Do("click ACCOUNT Button");
            string screen = run.Show();
            Assert.Contains("31 SHOWDOWN ACCOUNT", screen);
            Assert.DoesNotContain("FRIENDS & PARTY", screen);

            run.Do("click LOG OUT");
            run.WaitFor("ACCOUNT / SIGN IN");
            Assert.DoesNotContain("FRIENDS", run.Show());
        }

        [Fact]
        public void FailuresAndEmptyResultsShowInTheStatusLine()
        {
            using var run = new GameRun();
            string bob = Register(run, "bob");
            SignIn(run, "alice");
            // Searching with an empty field is refused with a prompt and sends no search.
            run.Do("click FRIENDS", "click SEARCH");
            run.WaitFor("Type a name to search for.");
            run.Do("type Search Input nobody", "click SEARCH");
            run.WaitFor("NO PLAYER FOUND");

            // An invite withdrawn after the list was drawn: accepting it reports the server's reason.
            MakeFriends(run, bob);
            run.Call("POST", "/social/invites", bob, new { recipient_user_id = AliceId(), invite_type = "party", room_code = "" });
            run.WaitFor("bob invites you to PARTY");
            // bob blocks alice after the invite is shown, so the invite is gone on the server
            // while it is still listed on screen.
            run.Call("POST", "/social/block", bob, new { target_user_id = AliceId() });
            run.Do("click ACCEPT bob");
            run.WaitFor("That invite is gone or has expired.");
            // The failed accept leaves alice with no party.
            Assert.Equal(string.Empty, ShowdownSocialOverlay.Instance.CurrentPartyId);

            // A portal's page answers in place of the API: the search reports the failure.
            using var portal = new AccountTests.Responder(route => (200, "<html><body>Sign in to the hotel Wi-Fi</body></html>"));
            // Every route now answers 200 with an HTML page. The search cannot read that as a
            // social response and shows the failure message.
            AccountTests.PointAt(portal.BaseUrl);
            run.Do("type Search Input bob", "click SEARCH");
            run.WaitFor("Social request failed.");
        }

        /// <summary>
        /// The property names are the server's JSON keys for a room create body.
        /// </summary>
        private static object Room(string visibility, string password) => new
        {
            name = "Bob Den", visibility, password, max_players = 4, starting_lives = 5, bot_difficulty = "normal", game_mode = "casual"
        };

        /// <summary>
        /// The id comes from the profile of the account the game is signed in as, so it is only
        /// available after SignIn.
        /// </summary>
        private static string AliceId() => GameRun.Find<ShowdownAccountManager>().Profile.id;

        private static void SignIn(GameRun run, string name)
        {
            // CREATE ACCOUNT registers a new account under that name. The wait checks that the
            // panel shows it signed in.
            run.Do("click ACCOUNT / SIGN IN", "type Username " + name, "type Password secret123", "click CREATE ACCOUNT");
            run.WaitFor("ACCOUNT: " + name.ToUpperInvariant());
            run.Do("click CLOSE");
        }

        /// <summary>A second player's account, made by a plain call; returns its bearer token.</summary>
        internal static string Register(GameRun run, string name)
        {
            // Each call registers a new account with the same password as SignIn, and returns its
            // access token.
            return run.Call("POST", "/auth/register", null, new { username = name, password = "secret123", email = "" }).GetProperty("tokens").GetProperty("access_token").GetString();
        }

        private static GameRun AliceWithFriend(out string bob)
        {
            // The caller disposes of the returned GameRun, as the tests do with using.
            var run = new GameRun();
            bob = Register(run, "bob");
            SignIn(run, "alice");
            MakeFriends(run, bob);
            return run;
        }

        /// <summary>The friendship is set up by plain calls for both sides: bob asks, alice agrees.</summary>
        private static void MakeFriends(GameRun run, string bob)
        {
            // Each side sends a friend request to the other. The tests that follow treat the two
            // as friends after these two calls.
            string alice = GameRun.Find<ShowdownAccountManager>().AccessToken;
            run.Call("POST", "/social/friends/request", alice, new { target_user_id = run.Call("GET", "/account/me", bob).GetProperty("id").GetString() });
            run.Call("POST", "/social/friends/request", bob, new { target_user_id = AliceId() });
        }

        /// <summary>Runs one of the game's request coroutines on the engine's frames; true when it ends.</summary>
        private static bool Run(IEnumerator routine)
        {
            // Wrap sets the flag once the routine finishes.
            bool done = false;
            // The overlay instance hosts the coroutine, so it runs on the engine's frames.
            ShowdownSocialOverlay.Instance.StartCoroutine(Wrap(routine, () => done = true));
            // The loop allows up to 100 steps of 0.1 seconds of engine time. If the routine is not
            // done by then, the method returns false.
            for (int frame = 0; frame < 100 && !done; frame++)
            {
                EngineHost.RunFor(0.1f);
            }
            return done;
        }

        private static IEnumerator Wrap(IEnumerator routine, System.Action done)
        {
            // Yielding an IEnumerator runs it as a nested coroutine to its end before the next
            // line runs.
            yield return routine;
            done();
        }
    }
}
