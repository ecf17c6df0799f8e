/*
 * Runs a background thread that finds a port and token, connects a WebSocket on the loopback
 * address, proves the token to the peer without sending it, and requires the peer to return its own
 * SHA-256 proof built from the token and a fresh nonce.
 * After that proof, incoming JSON messages are parsed into Inbox for another thread to drain, and
 * Send queues serialized objects that a sender task writes out. Connected and Status are the
 * shared flags other threads read. Start is called once, and after any failure or close the loop
 * reconnects with a growing delay until Stop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaTro
{
    /// <summary>
    /// Talks to Velrabex Interactive. The user launches both with one double click
    /// (the launcher passes a port + token), or starts Velrabex Interactive while
    /// the game is already running (the bridge file written at startup is read).
    /// Connecting requires proving possession of the token - a browser tab or a
    /// guessing local process cannot get in. Then: messages from Velrabex (control
    /// commands) and Velrabex state out.
    /// </summary>
    public sealed class Link
    {
        /// <summary>
        /// Byte limit for one incoming message, enforced by Receive while fragments are joined; a
        /// larger message aborts the session and leads to a reconnect.
        /// </summary>
        public const int MaxMessage = 262144; // 256 KiB

        /// <summary>
        /// True only after the handshake proof matched and cleared whenever a session ends; Send
        /// checks it, so nothing is queued without a proven peer.
        /// </summary>
        public volatile bool Connected;
        public volatile string Status = "waiting for Velrabex Interactive";
        /// <summary>
        /// Invoked on the link thread, not on the game's main thread, after each successful
        /// handshake; exceptions from it are swallowed.
        /// </summary>
        public Action OnConnected;

        /// <summary>
        /// Elements are clones, so they stay valid after their JsonDocument is disposed.
        /// </summary>
        public readonly ConcurrentQueue<JsonElement> Inbox = new ConcurrentQueue<JsonElement>();
        /// <summary>
        /// Bounded to 2000 strings; when full, TryAdd in Send fails at once and the message is
        /// dropped instead of blocking the caller.
        /// </summary>
        private readonly BlockingCollection<string> _outbox =
            new BlockingCollection<string>(new ConcurrentQueue<string>(), 2000);

        private readonly string _version;
        private Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Key of the last logged condition, shared by ReadBridge and RunLoop so an identical
        /// failure on every retry is logged once; cleared when a session connects.
        /// </summary>
        private string _lastLogged;
        /// <summary>
        /// Key of the last logged step (waiting, or connecting to a port), kept apart from
        /// _lastLogged so that a step and the failure after it are not both logged on every retry.
        /// </summary>
        private string _lastStep;
        private int _ticks;

        public Link(string version) { _version = version; }

        public static string BridgeFile()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ??
                                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                "VelrabexInteractive", "playrooms_bridge.json");
        }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "VelrabexLink" };
            _thread.Start();
        }

        public void Stop() { _stop = true; }

        public void Send(object msg)
        {
            // Messages sent while disconnected are discarded, not kept for the next session.
            if (!Connected) return;
            try { _outbox.TryAdd(JsonSerializer.Serialize(msg)); } catch { }
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Port+token: command line first (launcher), then the bridge file (Velrabex restart).</summary>
        private (int port, string token) ReadBridge()
        {
            var args = Environment.GetCommandLineArgs();
            int p = 0; string t = null;
            // The bound i + 1 < args.Length means a flag counts only when a value follows it; a
            // repeated flag takes the last value, and a non-numeric port leaves p at 0.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-velrabex-port") int.TryParse(args[i + 1], out p);
                if (args[i] == "-velrabex-token") t = args[i + 1];
            }
            // Both values must come from the command line; with only -velrabex-port given, the file
            // is read instead.
            if (p > 0 && !string.IsNullOrEmpty(t)) return (p, t);

            try
            {
                string f = BridgeFile();
                if (!File.Exists(f)) f = Path.Combine(BepInEx.Paths.ConfigPath, "valsatro_bridge.json");
                if (!File.Exists(f)) return (0, null);
                // A missing port or token property or a wrong JSON type throws into the catch
                // below and yields (0, null), the same as no file.
                using (var d = JsonDocument.Parse(File.ReadAllText(f)))
                    return (d.RootElement.GetProperty("port").GetInt32(),
                            d.RootElement.GetProperty("token").GetString());
            }
            catch (Exception e)
            {
                // The "rb" prefix keeps these keys apart from RunLoop's, so the same message is
                // logged again only after a different condition was logged in between.
                if (_lastLogged != "rb" + e.Message)
                {
                    Plugin.Log.LogWarning("Velrabex link: bridge file unreadable: " + e.Message);
                    _lastLogged = "rb" + e.Message;
                }
                return (0, null);
            }
        }

        private void Run()
        {
            // An exception escaping the loop ends the thread for good; nothing restarts it.
            try { RunLoop(); }
            catch (Exception e) { Plugin.Log.LogError("Velrabex link thread died: " + e); }
        }

        private void RunLoop()
        {
            int delayMs = 1000;
            while (!_stop)
            {
                var (port, token) = ReadBridge();
                // Ports outside 1..65535 count as no bridge, the same as a missing token.
                if (port <= 0 || port > 65535 || string.IsNullOrEmpty(token))
                {
                    Status = "waiting for Velrabex Interactive";
                    if (_lastStep != "wait") { Plugin.Log.LogInfo("Velrabex link: waiting for " + BridgeFile()); _lastStep = "wait"; }
                    Thread.Sleep(2000);
                    continue;
                }

                if (_lastStep != "try" + port) { Plugin.Log.LogInfo("Velrabex link: connecting to 127.0.0.1:" + port); _lastStep = "try" + port; }
                try
                {
                    Session(port, token).GetAwaiter().GetResult();
                    delayMs = 1000; // the session ended somehow - try again soon
                }
                catch (Exception e)
                {
                    string why = "not connected: " + (e.InnerException ?? e).Message;
                    if (why != _lastLogged) { Plugin.Log.LogInfo("Velrabex link: " + why); _lastLogged = why; }
                    Status = why;
                }
                Connected = false;
                Thread.Sleep(delayMs);
                // Backoff: consecutive failures sleep 1000, 2000, 4000, then 5000 ms each; a
                // session that ends normally resets to 1000 before sleeping, so a failure right
                // after it waits 2000.
                delayMs = Math.Min(delayMs * 2, 5000);
            }
        }

        private async Task Session(int port, string token)
        {
            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // The 5-second source limits only the connect; the welcome wait below has its
                    // own timeout.
                    await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/playrooms"), cts.Token);

                    // Handshake. The token itself never leaves the game, so a process that merely
                    // listens on the port learns nothing it could prove with; a connection without
                    // the right token is closed.
                    string nonce = Hex(RandomNumberGenerator.GetBytes(16));
                    await SendRaw(ws, JsonSerializer.Serialize(new
                    {
                        type = "hello", game = "playrooms",
                        proof = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token + ":" + nonce + ":playrooms"))), nonce,
                        pluginVersion = _version, pid = Environment.ProcessId,
                        buildId = Compat.BuildId, unity = Compat.UnityVersion
                    }));
                    string first = await Receive(ws, TimeSpan.FromSeconds(5));
                    if (first == null) throw new Exception("no welcome");
                    using (var welcome = JsonDocument.Parse(first))
                    {
                        // The peer must answer with the hex SHA-256 of token, nonce and a fixed
                        // suffix joined by colons; a missing or different proof throws and ends
                        // the session before Connected is set.
                        string want = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token + ":" + nonce + ":velrabex")));
                        if (!welcome.RootElement.TryGetProperty("proof", out var proof) || proof.GetString() != want)
                            throw new Exception("Velrabex did not prove the session token");
                    }

                    // Leftovers from an earlier session are discarded before Connected turns true,
                    // so the new peer only sees fresh messages.
                    while (_outbox.TryTake(out _)) { }
                    Connected = true;
                    Status = "connected";
                    _lastLogged = null;
                    Plugin.Log.LogInfo($"Connected to Velrabex Interactive on 127.0.0.1:{port}");
                    try { OnConnected?.Invoke(); } catch { }

                    // The 200 ms take timeout lets the sender notice _stop, the session's end (Connected
                    // cleared) or a closed socket even when nothing is queued.
                    var sender = Task.Run(async () =>
                    {
                        while (!_stop && Connected && ws.State == WebSocketState.Open)
                        {
                            string m;
                            if (_outbox.TryTake(out m, 200)) await SendRaw(ws, m);
                        }
                        // Once Stop is seen, a close frame follows what was sent; the peer's answer ends the receive.
                        if (_stop) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None);
                    });

                    try
                    {
                        while (!_stop && ws.State == WebSocketState.Open)
                        {
                            string raw = await Receive(ws, Timeout.InfiniteTimeSpan);
                            if (raw == null) break;
                            // Text that is not valid JSON is skipped without ending the session.
                            try { using (var doc = JsonDocument.Parse(raw)) Inbox.Enqueue(doc.RootElement.Clone()); }
                            catch (JsonException) { }
                        }
                    }
                    finally
                    {
                        // Clearing Connected first stops Send from queueing and ends the sender, which is
                        // then awaited; its exceptions are ignored because the session is over anyway.
                        Connected = false;
                        Status = "disconnected";
                        Plugin.Log.LogWarning("Velrabex Interactive link closed");
                        try { await sender; } catch { }
                    }
                }
            }
        }

        private static async Task SendRaw(ClientWebSocket ws, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task<string> Receive(ClientWebSocket ws, TimeSpan timeout)
        {
            var buf = new byte[16384];
            using (var ms = new MemoryStream())
            using (var cts = timeout == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(timeout))
            {
                while (true)
                {
                    var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                    // A close frame yields null, which both callers treat as the end of the
                    // session.
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                    // Checked after each 16 KiB piece: 16 full pieces make exactly 262144 bytes
                    // and pass, a 17th makes 278528 and throws.
                    if (ms.Length > MaxMessage) throw new Exception("message too large");
                    if (r.EndOfMessage) break;
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
