using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// Talks to Kaiser Interactive. Its launcher passes -kaiser-port N -kaiser-token T; without them
    /// the game runs alone and the menu shows that it waits. A background thread connects a WebSocket on
    /// the loopback address, proves the token without sending it and requires Kaiser Interactive to return
    /// its own SHA-256 proof built from the token and a fresh nonce. After that proof, commands come in:
    /// parsed into Inbox as BridgeMsg for the main thread to drain, next to the link's own "_connected",
    /// "_disconnected" and "_invalid" entries; acks, events and state go out: Send queues them for a
    /// sender task to write. After any failure or close the loop reconnects with a growing delay until Stop.
    /// </summary>
    public sealed class KaiserBridge
    {
        /// <summary>
        /// Byte limit for one incoming message; large enough that a saveme_start image over its
        /// 400,000-character limit still arrives and is refused by the game, not by the link.
        /// </summary>
        public const int MaxMessage = 1 << 20;

        /// <summary>True only after the handshake proof matched; cleared whenever a session ends.</summary>
        public volatile bool Connected;
        public volatile string Status = "waiting for Kaiser Interactive";

        public readonly ConcurrentQueue<BridgeMsg> Inbox = new ConcurrentQueue<BridgeMsg>();
        private readonly BlockingCollection<string> _outbox =
            new BlockingCollection<string>(new ConcurrentQueue<string>(), 2000);

        private Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Keys of the last logged condition and of the last logged step (waiting, connecting), kept
        /// apart so that a step and the failure after it are not both logged on every retry.
        /// </summary>
        private string _lastLogged, _lastStep;

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "KaiserBridge" };
            _thread.Start();
        }

        public void Stop() { _stop = true; }

        public void Send(BridgeMsg m)
        {
            // Messages sent while disconnected are discarded, not kept for the next session.
            if (!Connected) return;
            try { _outbox.TryAdd(JsonUtility.ToJson(m)); } catch { }
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private void Log(string key, string text, bool step = false)
        {
            ref string last = ref step ? ref _lastStep : ref _lastLogged;
            if (last == key) return;
            last = key;
            Debug.Log("[BRARIRIO] Kaiser link: " + text);
        }

        private void Run()
        {
            try { RunLoop(); }
            catch (Exception e) { Debug.LogError("[BRARIRIO] Kaiser link thread died: " + e); }
        }

        private void RunLoop()
        {
            int delayMs = 1000;
            while (!_stop)
            {
                int.TryParse(CommandLine.Get("-kaiser-port"), out int port);
                string token = CommandLine.Get("-kaiser-token");
                if (port <= 0 || port > 65535 || string.IsNullOrEmpty(token))
                {
                    Status = "waiting for Kaiser Interactive";
                    Log("wait", "no -kaiser-port/-kaiser-token on the command line; waiting", step: true);
                    Thread.Sleep(2000);
                    continue;
                }

                Log("try" + port, "connecting to 127.0.0.1:" + port, step: true);
                try
                {
                    Session(port, token).GetAwaiter().GetResult();
                    delayMs = 1000;
                }
                catch (Exception e)
                {
                    string why = "not connected: " + (e.InnerException ?? e).Message;
                    Log(why, why);
                    Status = why;
                }
                Connected = false;
                Thread.Sleep(delayMs);
                // Backoff: 1000, 2000, 4000, then 5000 ms.
                delayMs = Math.Min(delayMs * 2, 5000);
            }
        }

        private async Task Session(int port, string token)
        {
            using (var ws = new ClientWebSocket())
            {
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/braririo"), cts.Token);

                // The hello proves the token without sending it, so a process that merely listens on the
                // port learns nothing it could prove with.
                string nonce = Hex(RandomNumberGenerator.GetBytes(16));
                await SendRaw(ws, JsonSerializer.Serialize(new
                {
                    type = "hello", game = "braririo",
                    proof = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token + ":" + nonce + ":braririo"))), nonce
                }));
                string first = await Receive(ws, TimeSpan.FromSeconds(5));
                if (first == null) throw new Exception("no welcome");
                using (var welcome = JsonDocument.Parse(first))
                {
                    string want = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(token + ":" + nonce + ":kaiser")));
                    if (!welcome.RootElement.TryGetProperty("proof", out var proof) || proof.ValueKind != JsonValueKind.String || proof.GetString() != want)
                        throw new Exception("Kaiser Interactive did not prove the session token");
                }

                while (_outbox.TryTake(out _)) { }
                Connected = true;
                Status = "Kaiser Interactive connected";
                Log("up" + port, "connected on 127.0.0.1:" + port);
                Inbox.Enqueue(new BridgeMsg { t = "_connected" });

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
                        BridgeMsg m = null;
                        try { m = JsonUtility.FromJson<BridgeMsg>(raw); } catch { }
                        Inbox.Enqueue(m ?? new BridgeMsg { t = "_invalid" });
                    }
                }
                finally
                {
                    Connected = false;
                    Status = "Kaiser Interactive disconnected";
                    Inbox.Enqueue(new BridgeMsg { t = "_disconnected" });
                    Debug.LogWarning("[BRARIRIO] Kaiser Interactive link closed");
                    try { await sender; } catch { }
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
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buf, 0, r.Count);
                    if (ms.Length > MaxMessage) throw new Exception("message too large");
                    if (r.EndOfMessage) break;
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
