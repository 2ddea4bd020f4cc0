// A stand-in for the game's server: a plain in-memory HTTP server on 127.0.0.1 that answers the
// client's /v1 API (../shared/server-contract.md). This file holds the start, the host and the
// routing; Accounts.cs, Rooms.cs, Match.cs, Ranked.cs and Social.cs hold the areas.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Showdown31.GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = ServerSettings.EnvInt("SHOWDOWN31_SERVER_PORT", 8031);
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
            }

            using (ServerHost host = ServerHost.Start(port))
            {
                Console.WriteLine("GameServer listening on " + host.BaseUrl);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }

    /// <summary>
    /// Runs the server on a loopback port; port 0 picks a free one. Settings come from the
    /// environment when it starts.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly GameServerState _state;
        private readonly Timer _tick;

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/v1";

        private ServerHost(int port)
        {
            Port = port;
            _state = new GameServerState(ServerSettings.FromEnvironment());
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _tick = new Timer(_ => _state.Tick(), null, 25, 25);
            Task.Run(AcceptLoop);
        }

        public static ServerHost Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new ServerHost(port);
        }

        public void Dispose()
        {
            _tick.Dispose();
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var (status, json) = _state.Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                    context.Request.QueryString, context.Request.Headers["Authorization"], body);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }

    internal sealed class ServerSettings
    {
        internal int TurnTimeoutSeconds;
        internal int BotDelayMs;
        internal int AccessTokenSeconds;

        internal static ServerSettings FromEnvironment()
        {
            return new ServerSettings
            {
                TurnTimeoutSeconds = EnvInt("SHOWDOWN31_TURN_TIMEOUT", 45),
                BotDelayMs = EnvInt("SHOWDOWN31_BOT_DELAY_MS", 700),
                AccessTokenSeconds = EnvInt("SHOWDOWN31_ACCESS_TOKEN_SECONDS", 3600)
            };
        }

        internal static int EnvInt(string name, int fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return int.TryParse(value, out int parsed) ? parsed : fallback;
        }
    }

    /// <summary>A refusal sent back as {"ok":false,"error":{code,message}} with its HTTP status.</summary>
    internal sealed class ApiError : Exception
    {
        internal readonly int Status;
        internal readonly string Code;

        internal ApiError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    internal sealed class ApiRequest
    {
        private readonly GameServerState _state;
        private readonly JsonElement _body;
        private readonly NameValueCollection _query;
        private readonly string _authorization;
        private Account _account;

        internal ApiRequest(GameServerState state, NameValueCollection query, string authorization, string body)
        {
            _state = state;
            _query = query;
            _authorization = authorization;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    _body = JsonDocument.Parse(body).RootElement;
                }
                catch (JsonException)
                {
                    throw new ApiError(400, "invalid_json", "The request body is not valid JSON.");
                }
            }
        }

        /// <summary>The signed-in account of the Bearer token; an unknown or expired token gives 401.</summary>
        internal Account Account => _account ??= _state.Authenticate(BearerToken);

        internal string BearerToken => _authorization != null && _authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? _authorization.Substring(7).Trim()
            : string.Empty;

        internal string Query(string name) => (_query[name] ?? string.Empty).Trim();

        internal string Str(string name)
        {
            return _body.ValueKind == JsonValueKind.Object && _body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString().Trim()
                : string.Empty;
        }

        internal int Int(string name, int fallback = 0)
        {
            return _body.ValueKind == JsonValueKind.Object && _body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)
                ? number
                : fallback;
        }

        internal bool Bool(string name)
        {
            return _body.ValueKind == JsonValueKind.Object && _body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        }
    }

    /// <summary>
    /// All the server's state. Every request and every tick runs under one lock, so the areas
    /// (partial files) never see each other half-done.
    /// </summary>
    internal sealed partial class GameServerState
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private readonly object _gate = new object();
        private readonly ServerSettings _settings;
        private readonly Dictionary<string, Func<ApiRequest, object>> _routes = new Dictionary<string, Func<ApiRequest, object>>();

        internal GameServerState(ServerSettings settings)
        {
            _settings = settings;
            _routes["GET /health"] = request => new { status = "ok", server_unix_time = NowSeconds() };
            AddAccountRoutes();
            AddRoomRoutes();
            AddRankedRoutes();
            AddSocialRoutes();
        }

        internal static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        internal static long NowSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        internal static string Iso(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToString("yyyy-MM-ddTHH:mm:ssZ");

        internal static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        internal (int, string) Handle(string method, string path, NameValueCollection query, string authorization, string body)
        {
            lock (_gate)
            {
                try
                {
                    TickLocked();
                    string route = path.StartsWith("/v1/", StringComparison.Ordinal) ? path.Substring(3).TrimEnd('/') : string.Empty;
                    if (!_routes.TryGetValue(method + " " + route, out Func<ApiRequest, object> handler))
                    {
                        throw new ApiError(404, "route_not_found", "No such route: " + method + " " + path);
                    }
                    object data = handler(new ApiRequest(this, query, authorization, body));
                    return (200, JsonSerializer.Serialize(new { ok = true, data }, JsonOptions));
                }
                catch (ApiError error)
                {
                    return (error.Status, JsonSerializer.Serialize(new { ok = false, error = new { code = error.Code, message = error.Message } }, JsonOptions));
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                    return (500, JsonSerializer.Serialize(new { ok = false, error = new { code = "server_error", message = exception.Message } }, JsonOptions));
                }
            }
        }

        /// <summary>Lets bots act and turn timers expire.</summary>
        internal void Tick()
        {
            lock (_gate)
            {
                try
                {
                    TickLocked();
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                }
            }
        }

        private void TickLocked()
        {
            long now = NowMs();
            foreach (Room room in new List<Room>(_rooms.Values))
            {
                AdvanceMatch(room, now);
            }
        }
    }
}
