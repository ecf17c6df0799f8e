/*
 * STAND-IN for the two companion apps, Velrabex Interactive (peer of 001's Link) and Kaiser
 * Interactive (peer of 002's KaiserBridge): a loopback WebSocket server. It refuses a hello whose
 * proof (hex SHA-256 of token:nonce:<game>) is not made with its own token, answers with its own
 * proof (hex SHA-256 of token:nonce:<app>), hands on every message it receives and sends what it
 * is given. As Velrabex Interactive it writes the bridge file the plug-in reads when it starts.
 * One game at a time; the next connection is taken when one ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Companion
{
    public sealed class CompanionServer : IDisposable
    {
        public readonly string App;
        public readonly int Port;
        public readonly string Token;
        /// <summary>Every text message received after the handshake, in order.</summary>
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        /// <summary>Handshake outcomes and connection changes, for a person or a test to read.</summary>
        public event Action<string> Note;

        private readonly HttpListener _http = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private volatile WebSocket _game;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public CompanionServer(string app, int port, string token)
        {
            if (app != "velrabex" && app != "kaiser") throw new ArgumentException("app must be velrabex or kaiser");
            App = app; Port = port; Token = token;
            _http.Prefixes.Add($"http://127.0.0.1:{port}{Path}/");
        }

        public string Path => App == "velrabex" ? "/playrooms" : "/braririo";
        public bool Connected => _game?.State == WebSocketState.Open;

        /// <summary>Where Velrabex Interactive leaves its port and token for the plug-in.</summary>
        public static string BridgeFile() =>
            System.IO.Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ??
                                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                   "VelrabexInteractive", "playrooms_bridge.json");

        public void Start()
        {
            if (App == "velrabex")
            {
                var f = BridgeFile();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                File.WriteAllText(f, JsonSerializer.Serialize(new { port = Port, token = Token }));
                Say("bridge file written: " + f);
            }
            _http.Start();
            Say($"{(App == "velrabex" ? "Velrabex" : "Kaiser")} Interactive listening on ws://127.0.0.1:{Port}{Path}");
            Task.Run(AcceptLoop);
        }

        private void Say(string s) { try { Note?.Invoke(s); } catch { } }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
                try
                {
                    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                    await Serve(ws);
                }
                catch (Exception e) { Say("connection ended: " + e.Message); }
            }
        }

        private async Task Serve(WebSocket ws)
        {
            using (ws)
            {
                var hello = await Receive(ws);
                if (hello == null) return;
                string nonce;
                using (var d = JsonDocument.Parse(hello))
                {
                    var r = d.RootElement;
                    string proof = r.TryGetProperty("proof", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                    nonce = r.TryGetProperty("nonce", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    if (!(r.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String && ty.GetString() == "hello") || nonce == null || proof != Proof(nonce, Path.Substring(1)))
                    {
                        Say("refused a hello with a wrong token: " + hello);
                        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "wrong token", CancellationToken.None);
                        return;
                    }
                }
                await SendRaw(ws, JsonSerializer.Serialize(new { type = "welcome", proof = Proof(nonce, App) }));
                _game = ws;
                Say("game connected: " + hello);
                try
                {
                    string m;
                    while ((m = await Receive(ws)) != null) Received.Add(m);
                }
                finally
                {
                    _game = null;
                    Say("game disconnected");
                }
            }
        }

        private string Proof(string nonce, string suffix) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Token + ":" + nonce + ":" + suffix))).ToLowerInvariant();

        /// <summary>Sends one text message to the connected game; false when none is connected.</summary>
        public async Task<bool> SendAsync(string text)
        {
            var ws = _game;
            if (ws == null || ws.State != WebSocketState.Open) return false;
            await SendRaw(ws, text);
            return true;
        }

        private async Task SendRaw(WebSocket ws, string text)
        {
            await _sendLock.WaitAsync();
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }

        private async Task<string> Receive(WebSocket ws)
        {
            var buf = new byte[65536];
            using var ms = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                try { r = await ws.ReceiveAsync(buf, _stop.Token); } catch { return null; }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                    return null;
                }
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            try { _game?.Abort(); } catch { }
            try { _http.Close(); } catch { }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string app = null, token = null; int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--app") app = args[i + 1];
                if (args[i] == "--port") int.TryParse(args[i + 1], out port);
                if (args[i] == "--token") token = args[i + 1];
            }
            if ((app != "velrabex" && app != "kaiser") || port <= 0 || port > 65535 || string.IsNullOrEmpty(token))
            {
                Console.Error.WriteLine("usage: Companion --app velrabex|kaiser --port N --token T");
                return 2;
            }
            using var server = new CompanionServer(app, port, token);
            server.Note += s => Console.WriteLine("# " + s);
            server.Start();
            Task.Run(() => { foreach (var m in server.Received.GetConsumingEnumerable()) Console.WriteLine(m); });
            // A plain reader on the input stream: Console.ReadLine would hold the console's lock while it
            // waits for a line and stall the printing of what the game sends.
            using var input = new StreamReader(Console.OpenStandardInput());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                if (!server.SendAsync(line).GetAwaiter().GetResult()) Console.WriteLine("# no game connected");
            }
            // Input closed (started in the background): keep serving until the process is ended.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
