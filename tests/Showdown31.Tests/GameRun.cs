extern alias gameserver;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.Json;
using Showdown31.Player;
using UnityEngine;
using Xunit;
using ServerHost = gameserver::Showdown31.GameServer.ServerHost;

// The engine stand-in is one static world: tests that boot the game run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Showdown31.Tests
{
    /// <summary>
    /// One run of the program as the start command joins it: the server stand-in on a free loopback
    /// port, the game booted by the Player with the shipped settings pointed at that server, and
    /// the Player's typed commands.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly bool _ownsServer;

        static GameRun()
        {
            // The server, the responders and the engine's web requests share the thread pool with
            // the tests' blocking calls; enough threads from the start keep timed waits on time.
            ThreadPool.SetMinThreads(32, 32);
        }

        public GameRun(string dataFolder = null, ServerHost server = null, int botDelayMs = 30)
        {
            Environment.SetEnvironmentVariable("SHOWDOWN31_BOT_DELAY_MS", botDelayMs.ToString());
            Server = server ?? ServerHost.Start(0);
            _ownsServer = server == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "showdown31-run-" + Guid.NewGuid().ToString("N"));
            Player = new PlayerSession(DataFolder);
            Player.Start(() => Resources.Load<ShowdownAccountConfig>("ShowdownAccountConfig").ApiBaseUrl = Server.BaseUrl);
        }

        public ServerHost Server { get; }
        public string DataFolder { get; }
        public PlayerSession Player { get; }
        public StringBuilder Transcript { get; } = new StringBuilder();

        /// <summary>Carries out the commands in turn; a command that finds nothing fails the test.</summary>
        public string Do(params string[] commands)
        {
            string output = string.Empty;
            foreach (string command in commands)
            {
                output = Player.Execute(command);
                Transcript.Append("> ").AppendLine(command).AppendLine(output);
                Assert.False(output.StartsWith("no "), command + ": " + output);
            }
            return output;
        }

        public string Show() => Player.Execute("show");

        /// <summary>Runs frames until the screen shows the text; fails after the timeout.</summary>
        public string WaitFor(string text, float seconds = 10f)
        {
            for (float waited = 0f; waited < seconds; waited += 0.1f)
            {
                string screen = Show();
                if (screen.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    return screen;
                }
                EngineHost.RunFor(0.1f);
            }
            Assert.Fail("the screen never showed \"" + text + "\":\n" + Show());
            return null;
        }

        /// <summary>Another client's plain HTTP call to the server stand-in; asserts ok and returns the reply's data.</summary>
        public JsonElement Call(string method, string path, string token, object body = null)
        {
            using HttpResponseMessage response = Send(method, path, token, body);
            JsonElement root = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
            Assert.True(root.GetProperty("ok").GetBoolean(), path + ": " + root);
            return root.GetProperty("data");
        }

        /// <summary>The same call when only the reply's HTTP status matters.</summary>
        public int Status(string method, string path, string token, object body = null)
        {
            using HttpResponseMessage response = Send(method, path, token, body);
            return (int)response.StatusCode;
        }

        /// <summary>The body goes as it is when it is already a string of JSON.</summary>
        private HttpResponseMessage Send(string method, string path, string token, object body)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Server.BaseUrl + path);
            if (body != null)
            {
                request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }
            return Http.Send(request);
        }

        /// <summary>The log lines written while the action runs (the silent audio device logs each sound).</summary>
        public static List<string> LogOf(Action action)
        {
            var lines = new List<string>();
            Action<string> sink = Debug.Sink;
            Debug.Sink = line => { lock (lines) lines.Add(line); };
            try
            {
                action();
            }
            finally
            {
                Debug.Sink = sink;
            }
            return lines;
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();

        public void Dispose()
        {
            EngineHost.Reset();
            if (_ownsServer)
            {
                Server.Dispose();
            }
        }
    }
}
