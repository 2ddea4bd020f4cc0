using System.Collections;
using System.Net.Http;
using System.Text;
using System.Text.Json;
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
            var bob = Account.Register(run, "bob");
            SignIn(run, "alice");
            Assert.Contains("[FRIENDS]", run.Show());

            bob.Post("/social/friends/request", new { target_user_id = AliceId() });
            run.WaitFor("[FRIENDS (1)]");
            run.Do("click FRIENDS (1)");
            run.WaitFor("bob wants to be friends");
            run.Do("click ACCEPT bob");
            run.WaitFor("bob  •  ONLINE");

            // The open panel reloads on each beat: bob's new public room shows beside his name.
            string code = bob.Post("/rooms/create", Room("public", "")).GetProperty("code").GetString();
            run.WaitFor("bob  •  IN LOBBY  •  Bob Den (" + code + ")");
            Assert.Contains("[FRIENDS]", run.Show());
        }

        [Fact]
        public void SearchAddAcceptDeclineRemoveBlockAndUnblock()
        {
            using var run = new GameRun();
            var bob = Account.Register(run, "bob");
            var carol = Account.Register(run, "carol");
            SignIn(run, "alice");
            run.Do("click FRIENDS", "type Search Input bo", "click SEARCH");
            run.WaitFor("SEARCH RESULTS");
            run.Do("click ADD FRIEND bob");
            run.WaitFor("bob  •  REQUEST SENT");

            string request = bob.Get("/social/summary").GetProperty("incoming_requests")[0].GetProperty("request_id").GetString();
            bob.Post("/social/friends/respond", new { request_id = request, action = "accept" });
            run.WaitFor("FRIENDS (1)");
            run.Do("click REMOVE bob");
            run.WaitFor("FRIENDS (0)");
            Assert.Equal(0, bob.Get("/social/summary").GetProperty("friends").GetArrayLength());

            carol.Post("/social/friends/request", new { target_user_id = AliceId() });
            run.WaitFor("carol wants to be friends");
            run.Do("click DECLINE carol");
            run.WaitFor("REQUEST DECLINED");
            Assert.DoesNotContain("carol", run.Show());
            Assert.Equal(0, carol.Get("/social/summary").GetProperty("outgoing_requests").GetArrayLength());

            run.Do("type Search Input bob", "click SEARCH");
            run.WaitFor("SEARCH RESULTS");
            run.Do("click BLOCK bob");
            run.WaitFor("BLOCKED BOB");
            Assert.Contains("BLOCKED", run.Show());
            Assert.Equal(403, bob.Status("/social/friends/request", new { target_user_id = AliceId() }));
            run.Do("click UNBLOCK bob");
            run.WaitFor("UNBLOCKED BOB");
            Assert.Equal(200, bob.Status("/social/friends/request", new { target_user_id = AliceId() }));
        }

        [Fact]
        public void InviteAFriendFromTheCurrentRoomAndTheyJoinWithTheToken()
        {
            using var run = AliceWithFriend(out var bob);
            run.Do("click FRIENDS");
            run.WaitFor("bob  •  ONLINE");
            Assert.DoesNotContain("[INVITE]", run.Show());
            run.Do("click CLOSE", "click PLAY ONLINE");
            run.WaitFor("SERVER PING");
            run.Do("click Create Room Art", "type Password Input secret", "click CREATE");
            run.WaitFor("LOBBY CODE");
            string code = GameRun.Find<ShowdownOnlinePanel>().CurrentRoomCode;

            run.Do("click FRIENDS");
            run.WaitFor("[INVITE]");
            run.Do("click INVITE bob");
            run.WaitFor("INVITED BOB");
            var invite = bob.Get("/social/summary").GetProperty("invites")[0];
            Assert.Equal(code, invite.GetProperty("room_code").GetString());
            var answer = bob.Post("/social/invites/respond", new { invite_id = invite.GetProperty("invite_id").GetString(), action = "accept" });
            bob.Post("/rooms/join", new { code, password = "", invite_token = answer.GetProperty("invite_token").GetString() });
            run.Do("click CLOSE");
            run.WaitFor("SEAT 2 - bob");
        }

        [Fact]
        public void AcceptedRoomInviteJoinsThePrivateRoomAndADeclinedOneGoes()
        {
            using var run = AliceWithFriend(out var bob);
            string code = bob.Post("/rooms/create", Room("private", "hidden")).GetProperty("code").GetString();
            bob.Post("/social/invites", new { recipient_user_id = AliceId(), invite_type = "room", room_code = code });
            run.Do("click FRIENDS");
            run.WaitFor("bob invites you to ROOM Bob Den");
            run.Do("click DECLINE bob");
            run.WaitFor("INVITE DECLINED");
            Assert.DoesNotContain("invites you", run.Show());

            bob.Post("/social/invites", new { recipient_user_id = AliceId(), invite_type = "room", room_code = code });
            run.WaitFor("bob invites you to ROOM Bob Den");
            run.Do("click ACCEPT bob");
            run.WaitFor("LOBBY CODE");
            Assert.Equal(code, GameRun.Find<ShowdownOnlinePanel>().CurrentRoomCode);
        }

        [Fact]
        public void AcceptedPartyInviteIsSentWithRankedSearchUntilLeavingTheParty()
        {
            using var run = AliceWithFriend(out var bob);
            string party = bob.Post("/social/invites", new { recipient_user_id = AliceId(), invite_type = "party", room_code = "" })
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
            Assert.True(Run(new ShowdownRankedApi(manager.Config).Search(manager.AccessToken, value => search = value)));
            Assert.True(search.Success && search.Value.searching, search.ErrorMessage);
            var status = bob.Post("/ranked/status", new { device_hash = "", instance_id = "" });
            Assert.True(status.GetProperty("matched").GetBoolean());
            Assert.Contains("alice", status.GetProperty("room").GetProperty("members").ToString());

            run.Do("click LEAVE PARTY");
            run.WaitFor("LEFT THE PARTY");
            Assert.Equal(string.Empty, ShowdownSocialOverlay.Instance.CurrentPartyId);
            Assert.Equal(1, bob.Get("/social/summary").GetProperty("party").GetProperty("members").GetArrayLength());
        }

        [Fact]
        public void AccountPanelClosesTheFriendsPanelAndSigningOutHidesTheButton()
        {
            using var run = new GameRun();
            Assert.DoesNotContain("[FRIENDS]", run.Show());
            SignIn(run, "alice");
            run.Do("click FRIENDS");
            run.WaitFor("FRIENDS & PARTY");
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
            var bob = Account.Register(run, "bob");
            SignIn(run, "alice");
            run.Do("click FRIENDS", "click SEARCH");
            run.WaitFor("Type a name to search for.");
            run.Do("type Search Input nobody", "click SEARCH");
            run.WaitFor("NO PLAYER FOUND");

            // An invite withdrawn after the list was drawn: accepting it reports the server's reason.
            MakeFriends(bob);
            bob.Post("/social/invites", new { recipient_user_id = AliceId(), invite_type = "party", room_code = "" });
            run.WaitFor("bob invites you to PARTY");
            bob.Post("/social/block", new { target_user_id = AliceId() });
            run.Do("click ACCEPT bob");
            run.WaitFor("That invite is gone or has expired.");
            Assert.Equal(string.Empty, ShowdownSocialOverlay.Instance.CurrentPartyId);
        }

        private static object Room(string visibility, string password) => new
        {
            name = "Bob Den", visibility, password, max_players = 4, starting_lives = 5, bot_difficulty = "normal", game_mode = "casual"
        };

        private static string AliceId() => GameRun.Find<ShowdownAccountManager>().Profile.id;

        private static void SignIn(GameRun run, string name)
        {
            run.Do("click ACCOUNT / SIGN IN", "type Username " + name, "type Password secret123", "click CREATE ACCOUNT");
            run.WaitFor("ACCOUNT: " + name.ToUpperInvariant());
            run.Do("click CLOSE");
        }

        private static GameRun AliceWithFriend(out Account bob)
        {
            var run = new GameRun();
            bob = Account.Register(run, "bob");
            SignIn(run, "alice");
            MakeFriends(bob);
            return run;
        }

        /// <summary>The friendship is set up by plain calls for both sides: bob asks, alice agrees.</summary>
        private static void MakeFriends(Account bob)
        {
            var alice = new Account(bob.BaseUrl, GameRun.Find<ShowdownAccountManager>().AccessToken);
            alice.Post("/social/friends/request", new { target_user_id = bob.Get("/account/me").GetProperty("id").GetString() });
            bob.Post("/social/friends/request", new { target_user_id = AliceId() });
        }

        /// <summary>Runs one of the game's request coroutines on the engine's frames; true when it ends.</summary>
        private static bool Run(IEnumerator routine)
        {
            bool done = false;
            ShowdownSocialOverlay.Instance.StartCoroutine(Wrap(routine, () => done = true));
            for (int frame = 0; frame < 100 && !done; frame++)
            {
                EngineHost.RunFor(0.1f);
            }
            return done;
        }

        private static IEnumerator Wrap(IEnumerator routine, System.Action done)
        {
            yield return routine;
            done();
        }

        /// <summary>A second player as plain HTTP calls with its own bearer token.</summary>
        private sealed class Account
        {
            private static readonly HttpClient Client = new HttpClient();
            private readonly string _token;

            public Account(string baseUrl, string token)
            {
                BaseUrl = baseUrl;
                _token = token;
            }

            public string BaseUrl { get; }

            public static Account Register(GameRun run, string name)
            {
                var data = Send(run.Server.BaseUrl, null, HttpMethod.Post, "/auth/register", new { username = name, password = "secret123", email = "" });
                return new Account(run.Server.BaseUrl, data.RootElement.GetProperty("data").GetProperty("tokens").GetProperty("access_token").GetString());
            }

            public JsonElement Post(string path, object body) => Data(HttpMethod.Post, path, body);

            public JsonElement Get(string path) => Data(HttpMethod.Get, path, null);

            public int Status(string path, object body)
            {
                using var request = Request(BaseUrl, _token, HttpMethod.Post, path, body);
                return (int)Client.Send(request).StatusCode;
            }

            private JsonElement Data(HttpMethod method, string path, object body)
            {
                var reply = Send(BaseUrl, _token, method, path, body);
                Assert.True(reply.RootElement.GetProperty("ok").GetBoolean(), path + ": " + reply.RootElement);
                return reply.RootElement.GetProperty("data");
            }

            private static JsonDocument Send(string baseUrl, string token, HttpMethod method, string path, object body)
            {
                using var request = Request(baseUrl, token, method, path, body);
                using var response = Client.Send(request);
                return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
            }

            private static HttpRequestMessage Request(string baseUrl, string token, HttpMethod method, string path, object body)
            {
                var request = new HttpRequestMessage(method, baseUrl + path);
                if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
                if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                return request;
            }
        }
    }
}
