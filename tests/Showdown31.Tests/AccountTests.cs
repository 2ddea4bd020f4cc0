/*
 * Drives the game through the Player's typed commands against an in-process server to check the
 * account flows: guest sign-in, creating an account and signing in again, the profile overlay,
 * session renewal after a 401, remembered sessions across a restart, and EOS product user id
 * links. The error-path tests repoint the configured API base URL at a loopback Responder, which
 * answers every request with one fixed status and body and records each route with its arrival
 * time. That record lets the tests check the client's retries, its back-off gaps and the message
 * it picks for each failure. PointAt, SignInAsGuest, WaitUntil and Responder are internal, so
 * other test classes in the assembly can use them.
 */
extern alias gameserver;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using ServerHost = gameserver::Showdown31.GameServer.ServerHost;

namespace Showdown31.Tests
{
    public class AccountTests
    {
        // ---- The account jobs, each from the program's start ----

        [Fact]
        public void PlayAsGuestSignsInAndMovesTheOnlinePanelToTheRoomBrowser()
        {
            // Each test owns its GameRun, and disposing it resets the engine world and stops any
            // server the run started itself.
            using var run = new GameRun();
            run.Do("click PLAY ONLINE");
            // The guest button is pressed only after the panel reports the server ready.
            run.WaitFor("SERVER READY");
            run.Do("click PLAY AS GUEST");
            string browser = run.WaitFor("PUBLIC LOBBY");
            var manager = ShowdownAccountManager.EnsureExists();
            Assert.True(manager.IsGuest);
            // The browser header shows the guest's display name upper-cased inside the account
            // dropdown label.
            Assert.Contains("[GUEST: " + manager.DisplayName.ToUpperInvariant() + "  ▼]", browser);

            // Both commands go in one Do: the dropdown opens and then its log-out entry is
            // clicked, and Do fails the test if either click finds nothing.
            run.Do("click ACCOUNT Button", "click LOG OUT / SWITCH ACCOUNT");
            run.WaitFor("Signed out.");
            run.Do("click PLAY AS GUEST");
            // Signing in as a guest again after signing out shows the warning that guest progress
            // is not kept.
            Assert.Contains("TEMPORARY GUEST — PROGRESS IS NOT SAVED", run.WaitFor("GUEST:"));
        }

        [Fact]
        public void CreateAccountSignOutAndSignInAgainWithTheServersRefusalsInTheStatus()
        {
            using var run = new GameRun();
            // Only a password is typed, so the first refusal concerns the username.
            run.Do("click ACCOUNT / SIGN IN", "type Password secret1", "click CREATE ACCOUNT");
            run.WaitFor("A username is 3 to 20 letters, digits or underscores.");
            // With the username now given, the next refusal concerns the password, which the
            // following step types again.
            run.Do("type Username alice_1", "click CREATE ACCOUNT");
            run.WaitFor("A password needs at least 6 characters.");
            run.Do("type Password secret1", "type Email Input alice@example.test", "click CREATE ACCOUNT");
            run.WaitFor("ACCOUNT: ALICE_1");
            // The email typed at creation comes back in the signed-in profile.
            Assert.Equal("alice@example.test", ShowdownAccountManager.EnsureExists().Profile.email);

            run.Do("click LOG OUT");
            // After logging out, the username field keeps the last name, so signing in needs only
            // the password retyped.
            Assert.Contains("{Username Input: alice_1}", run.WaitFor("Signed out."));
            run.Do("type Password wrong_password", "click SIGN IN");
            run.WaitFor("Wrong username or password.");
            run.Do("type Password secret1", "click SIGN IN");
            // A correct retry after a refusal signs in normally.
            Assert.Contains("ACCOUNT CONNECTED", run.WaitFor("ACCOUNT: ALICE_1"));
        }

        [Fact]
        public void TheOverlayShowsTheProfileRefreshesItAndShowsTheRankedProfile()
        {
            using var run = new GameRun();
            Register(run, "stats_user");
            // A fresh account starts at zero of three placement matches, with no rank.
            string overlay = run.WaitFor("PLACEMENTS  0 / 3");
            Assert.Contains("MATCHES       0", overlay);
            Assert.Contains("UNRANKED", overlay);

            var manager = ShowdownAccountManager.EnsureExists();
            // The match report goes straight to the server over HTTP with this user's token, as
            // another client would send it, so the overlay learns of it only through REFRESH.
            run.Call("POST", "/stats/report-unranked", manager.AccessToken,
                "{\"match_id\":\"m1\",\"placement\":1,\"player_count\":3,\"won\":true,\"rounds_played\":4,\"perfect_thirty_ones\":1,\"knocks\":2,\"successful_knocks\":1}");
            run.Do("click REFRESH");
            string refreshed = run.WaitFor("MATCHES       1");
            // Each counter matches a field of the posted report: one win, 4 rounds, 1 perfect 31,
            // 2 knocks and 1 successful knock.
            Assert.Contains("WINS          1 | ROUNDS        4 | PERFECT 31s   1 | KNOCKS        2 | SUCCESSFUL    1", refreshed);
        }

        [Fact]
        public void ARoomCallAnswered401RenewsTheSessionAndGoesOn()
        {
            // The variable is set only around Start, so this test's server issues two-second
            // access tokens and the servers started later are unaffected.
            Environment.SetEnvironmentVariable("SHOWDOWN31_ACCESS_TOKEN_SECONDS", "2");
            using var server = ServerHost.Start(0);
            Environment.SetEnvironmentVariable("SHOWDOWN31_ACCESS_TOKEN_SECONDS", null);
            // The run is given this server, so it neither starts its own nor disposes this one.
            using var run = new GameRun(null, server);
            Register(run, "renewing_user");
            run.Do("click CLOSE", "click PLAY ONLINE");
            run.WaitFor("PUBLIC LOBBY");
            var manager = ShowdownAccountManager.EnsureExists();
            string expired = manager.AccessToken;
            // 2.2 seconds of frames outlast the two-second token, so the next room call is refused
            // with 401.
            EngineHost.RunFor(2.2f);

            // A second client, signed in as a guest, creates a public room, so the browser refresh
            // has something new to show.
            string guestToken = run.Call("POST", "/auth/guest", null, "{}").GetProperty("tokens").GetProperty("access_token").GetString();
            run.Call("POST", "/rooms/create", guestToken,
                "{\"name\":\"Renewal Table\",\"visibility\":\"public\",\"max_players\":4,\"starting_lives\":5,\"bot_difficulty\":\"normal\",\"game_mode\":\"casual\",\"team_size\":2,\"team_assignment\":\"random\"}");
            run.Do("click Refresh Browser Hotspot");
            run.WaitFor("Renewal Table");
            // Seeing the new room proves the list was fetched after the 401, and the changed token
            // shows the session was renewed before the call was repeated.
            Assert.NotEqual(expired, manager.AccessToken);
            Assert.True(manager.IsSignedIn);

            // The account overlay's REFRESH and the friends panel renew an expired token the same way.
            expired = manager.AccessToken;
            // A second expiry, this time met by the overlay's REFRESH.
            EngineHost.RunFor(2.2f);
            // "wait 1" gives the renewed request time to finish before the screen is read.
            run.Do("click ACCOUNT Button", "click REFRESH", "wait 1");
            Assert.DoesNotContain("expired", run.Show());
            Assert.NotEqual(expired, manager.AccessToken);
            // SocialTests.Register supplies a second user's token, and that user sends this one a
            // friend request, which the friends panel must then fetch after a third expiry.
            run.Call("POST", "/social/friends/request", SocialTests.Register(run, "renewal_friend"), new { target_user_id = manager.Profile.id });
            EngineHost.RunFor(2.2f);
            run.Do("click CLOSE", "click FRIENDS Button");
            run.WaitFor("renewal_friend wants to be friends");
        }

        [Fact]
        public void ARegisteredUserIsSignedInAgainAfterARestart()
        {
            // Both runs share this server, so the session stored by the first run stays known to
            // the server the second run meets.
            using var server = ServerHost.Start(0);
            string folder;
            using (var run = new GameRun(null, server))
            {
                // The data folder outlives the first run and is passed to the second, which then
                // acts as the same install.
                folder = run.DataFolder;
                Register(run, "returning_user");
            }
            using (var restarted = new GameRun(folder, server))
            {
                // With no clicks at all, the restarted game signs in again from what it stored.
                restarted.WaitFor("[ACCOUNT: RETURNING_USER  ▼]");
                Assert.Equal("returning_user", ShowdownAccountManager.EnsureExists().LastUsername);
            }
        }

        [Fact]
        public void PublishingTheEosProductUserIdWhileSignedInAddsTheLinkToTheProfile()
        {
            using var run = new GameRun();
            SignInAsGuest(run);
            var manager = ShowdownAccountManager.EnsureExists();

            // The bridge is added to a fresh object and publishes the id while the user is already
            // signed in.
            new GameObject("EOS").AddComponent<ShowdownEosIdentityBridge>().PublishProductUserId("pu-0001");
            // Linking needs a server round trip, so frames run until the profile lists the id.
            WaitUntil(() => manager.Profile.eos_links != null && manager.Profile.eos_links.Any(link => link.product_user_id == "pu-0001"));
            // Exactly one link exists, and it is labelled with this machine's device name.
            Assert.Equal(SystemInfo.deviceName, manager.Profile.eos_links.Single().device_label);
        }

        // ---- The rules and error paths the jobs rest on ----

        [Fact]
        public void A5xxIsSentThreeTimesWithTheBackOffThenTheFriendlyMessageShows()
        {
            using var run = new GameRun();
            // Every request gets a 503 with an error body, which the client treats as worth
            // retrying.
            using var responder = new Responder(request => (503, "{\"ok\":false,\"error\":{\"code\":\"busy\",\"message\":\"Database restarting\"}}"));
            PointAt(responder.BaseUrl);
            run.Do("click ACCOUNT / SIGN IN", "click PLAY AS GUEST");
            // The eight-second limit leaves room for three attempts and the waits between them.
            run.WaitFor("THE ONLINE SERVER IS TEMPORARILY UNAVAILABLE. PLEASE TRY AGAIN.", 8f);

            List<(string Route, DateTime At)> sent = responder.Requests;
            // The guest route is tried exactly three times, each time with the /v1 prefix that
            // BaseUrl carries.
            Assert.Equal(new[] { "POST /v1/auth/guest", "POST /v1/auth/guest", "POST /v1/auth/guest" }, sent.Select(request => request.Route));
            // The gaps grow from about half a second to between 1.2 and 2 seconds, and the ranges
            // leave slack for frame timing.
            Assert.InRange((sent[1].At - sent[0].At).TotalSeconds, 0.45, 1.2);
            Assert.InRange((sent[2].At - sent[1].At).TotalSeconds, 1.2, 2.0);
            Assert.False(ShowdownAccountManager.EnsureExists().IsSignedIn);
        }

        [Fact]
        public void A4xxIsSentOnceAndTheServersMessageShows()
        {
            using var run = new GameRun();
            // A 401 on login is a refusal, and the server's own message is shown as sent, without
            // upper-casing.
            using var responder = new Responder(request => (401, "{\"ok\":false,\"error\":{\"code\":\"invalid_credentials\",\"message\":\"No such player here.\"}}"));
            PointAt(responder.BaseUrl);
            run.Do("click ACCOUNT / SIGN IN", "type Username someone", "type Password secret1", "click SIGN IN");
            run.WaitFor("No such player here.");
            // 0.7 seconds more is longer than the first 5xx back-off gap, so any retry would have
            // arrived by now.
            EngineHost.RunFor(0.7f);
            Assert.Equal(new[] { "POST /v1/auth/login" }, responder.Requests.Select(request => request.Route));
        }

        /// <summary>
        /// Each status gets a fixed friendly message, and a 200 reply whose body is HTML rather
        /// than the expected JSON fails with the generic request message.
        /// </summary>
        [Theory]
        [InlineData(404, "{\"ok\":false,\"error\":{\"code\":\"not_found\",\"message\":\"No route.\"}}", "ONLINE API ROUTE NOT FOUND. THE CLIENT EXPECTS THE /V1 API.")]
        [InlineData(526, "", "ONLINE SERVER SSL IS NOT READY YET. FINISH THE API31 DOMAIN/CERTIFICATE SETUP.")]
        [InlineData(522, "", "THE ONLINE SERVER IS CURRENTLY UNREACHABLE. TRY AGAIN AFTER THE SERVER IS ONLINE.")]
        [InlineData(400, "", "THE ONLINE REQUEST COULD NOT BE COMPLETED.")]
        [InlineData(0, "", "COULD NOT REACH THE ONLINE SERVER. CHECK YOUR CONNECTION OR SERVER STATUS.")]
        [InlineData(200, "<html><body>Sign in to the hotel Wi-Fi</body></html>", "The server request failed.")]
        public void AFailedSignInShowsTheFriendlyMessageForItsStatus(int status, string body, string message)
        {
            using var run = new GameRun();
            // The responder runs even in the status-0 case, but nothing points at it there.
            using var responder = new Responder(request => (status, body));
            // Status 0: no server answers on the port at all.
            PointAt(status == 0 ? "http://127.0.0.1:" + FreePort() + "/v1" : responder.BaseUrl);
            run.Do("click ACCOUNT / SIGN IN", "click PLAY AS GUEST");
            run.WaitFor(message, 8f);
        }

        /// <summary>
        /// A registered user's 401 leads to one refresh attempt; a guest makes none, so only the
        /// browse request is sent.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { "GET /v1/rooms/browse", "POST /v1/auth/refresh" })]
        [InlineData(true, new[] { "GET /v1/rooms/browse" })]
        public void A401WhoseSessionCannotBeRenewedShowsTheRefusalAndIsNotSentAgain(bool guest, string[] expected)
        {
            using var run = new GameRun();
            if (guest)
            {
                SignInAsGuest(run);
            }
            else
            {
                Register(run, "ended_session");
                run.Do("click CLOSE", "click PLAY ONLINE");
                run.WaitFor("PUBLIC LOBBY");
            }
            // Every route, refresh included, answers 401, so renewal cannot succeed.
            using var responder = new Responder(request => (401, "{\"ok\":false,\"error\":{\"code\":\"token_expired\",\"message\":\"The session is over.\"}}"));
            PointAt(responder.BaseUrl);
            run.Do("click Refresh Browser Hotspot");
            // The server's message is upper-cased, and a retry countdown is appended.
            run.WaitFor("THE SESSION IS OVER.  RETRYING IN 2S");
            Assert.Equal(expected, responder.Requests.Select(request => request.Route));
            // A renewal that fails leaves the client signed in.
            Assert.True(ShowdownAccountManager.EnsureExists().IsSignedIn);
        }

        [Fact]
        public void ARememberedSessionTheServerRefusesIsForgotten()
        {
            string folder;
            using (var run = new GameRun())
            {
                folder = run.DataFolder;
                // Registering stores a refresh token in the first run's data folder.
                Register(run, "forgotten_user");
            }
            // A new server knows nothing of the stored session.
            using (var restarted = new GameRun(folder))
            {
                restarted.Do("click ACCOUNT / SIGN IN");
                // The stored refresh token is sent to a server that does not know it, and the
                // refusal is shown as a request to sign in again.
                restarted.WaitFor("The session has ended; sign in again.");
                // An empty string under the refresh-token key means the stored session was
                // dropped.
                Assert.Equal(string.Empty, PlayerPrefs.GetString("Showdown31.Account.RefreshToken", string.Empty));
            }
        }

        [Fact]
        public void AnEosIdPublishedBeforeSignInIsLinkedOnceOneSignsIn()
        {
            using var run = new GameRun();
            // The id is published before anyone signs in, and the link is made only once a session
            // exists.
            new GameObject("EOS").AddComponent<ShowdownEosIdentityBridge>().PublishProductUserId("pu-early");
            SignInAsGuest(run);
            var manager = ShowdownAccountManager.EnsureExists();
            WaitUntil(() => manager.Profile.eos_links != null && manager.Profile.eos_links.Any(link => link.product_user_id == "pu-early"));
        }

        // ---- Helpers ----

        private static void Register(GameRun run, string username)
        {
            // Creates an account with the password secret1, then waits until the upper-cased name
            // shows in the account label.
            run.Do("click ACCOUNT / SIGN IN", "type Username " + username, "type Password secret1", "click CREATE ACCOUNT");
            run.WaitFor("ACCOUNT: " + username.ToUpperInvariant());
        }

        internal static void SignInAsGuest(GameRun run)
        {
            // The same sign-in steps as the first test, ending in the room browser.
            run.Do("click PLAY ONLINE");
            run.WaitFor("SERVER READY");
            run.Do("click PLAY AS GUEST");
            run.WaitFor("PUBLIC LOBBY");
        }

        internal static void PointAt(string baseUrl)
        {
            // Changes ApiBaseUrl on the loaded config asset, which the client uses for the
            // requests that follow; GameRun sets the same field to the server's URL at start.
            Resources.Load<ShowdownAccountConfig>("ShowdownAccountConfig").ApiBaseUrl = baseUrl;
        }

        internal static void WaitUntil(Func<bool> condition, float seconds = 10f)
        {
            // The condition is checked before every 0.1-second frame, so a condition that already
            // holds returns without running a frame.
            for (float waited = 0f; !condition(); waited += 0.1f)
            {
                // After the default ten seconds of frames, the test fails.
                Assert.True(waited < seconds, "the condition never held");
                EngineHost.RunFor(0.1f);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, and the probe is stopped so the
            // caller can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A loopback HTTP responder answering every request with the status and body chosen for it, noting each one.</summary>
        internal sealed class Responder : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly List<(string Route, DateTime At)> _requests = new List<(string Route, DateTime At)>();

            public Responder(Func<string, (int Status, string Body)> answer)
            {
                // The base URL ends in /v1, like the one the client expects.
                BaseUrl = "http://127.0.0.1:" + FreePort() + "/v1";
                _listener.Prefixes.Add(BaseUrl.Substring(0, BaseUrl.Length - 2));
                _listener.Start();
                // One background loop serves requests one at a time, in order of arrival.
                Task.Run(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            // GetContext blocks until a request comes, and it throws once Dispose
                            // closes the listener, which ends the loop.
                            context = _listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        // A route is the method and path, such as "POST /v1/auth/guest", which is
                        // the form the tests compare.
                        string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                        // The lock is needed because tests read Requests from their own thread
                        // while this loop adds to the list.
                        lock (_requests)
                        {
                            // The time is taken on arrival, before the answer, so the back-off
                            // gaps measure the client's waits.
                            _requests.Add((route, DateTime.UtcNow));
                        }
                        (int status, string body) = answer(route);
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        // Setting the length lets an empty body go out as a complete zero-length
                        // reply.
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public string BaseUrl { get; }

            public List<(string Route, DateTime At)> Requests
            {
                get
                {
                    lock (_requests)
                    {
                        // The copy is made under the lock, so callers iterate a snapshot the loop
                        // cannot change.
                        return _requests.ToList();
                    }
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
