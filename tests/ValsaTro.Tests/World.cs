using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Companion;
using TwoPixels.StandIn;
using UnityEngine;
using Xunit;

namespace ValsaTro.Tests;

/// <summary>
/// The game stand-in started once for all tests, with the plug-in loaded by the BepInEx stand-in
/// and Velrabex Interactive (the companion stand-in) connected through the bridge file.
/// </summary>
public sealed class World : IDisposable
{
    public readonly string Root;
    public readonly CompanionServer Velrabex;
    public readonly LogCapture Log = new LogCapture();
    /// <summary>The last state computed by State(), and the last state frame that came over the link.</summary>
    public JsonElement LastState, LinkState;
    private long _nextId = 1000;

    public World()
    {
        Root = Path.Combine(Path.GetTempPath(), "valsatro-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "appdata"));
        Console.SetOut(Log);
        Velrabex = new CompanionServer("velrabex", FreePort(), "secret-token");
        Velrabex.Start();
        // The game sits two folders below its app manifest, which holds the build id.
        var steam = Path.Combine(Root, "steamapps");
        Directory.CreateDirectory(steam);
        File.WriteAllText(Path.Combine(steam, "appmanifest_5037510.acf"), "\"AppState\"\n{\n\t\"buildid\"\t\t\"26547504\"\n}\n");
        GameHost.Boot(Path.Combine(steam, "common", "Game"), new[] { typeof(Plugin).Assembly });
        Plugin.DevOps.Value = true;
        Until(() => Plugin.Link.Connected, "the link to connect");
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs frames of 0.05 s until the condition holds (at most 20 s of real time).</summary>
    public void Until(Func<bool> done, string what, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Frames(1);
            Thread.Sleep(2);
        }
    }

    public void Frames(int n, float dt = 0.05f)
    {
        for (int i = 0; i < n; i++)
        {
            PlayerLoop.Step(dt);
            while (Velrabex.Received.TryTake(out var m)) Seen(m);
        }
    }

    private readonly ConcurrentDictionary<long, JsonElement> _acks = new ConcurrentDictionary<long, JsonElement>();

    private void Seen(string raw)
    {
        var e = JsonDocument.Parse(raw).RootElement.Clone();
        if (e.TryGetProperty("type", out var t) && t.GetString() == "state") LinkState = e;
        else if (e.TryGetProperty("t", out var a) && a.GetString() == "ack") _acks[e.GetProperty("id").GetInt64()] = e;
    }

    /// <summary>
    /// Sends a command from Velrabex Interactive and, without running frames while nothing has
    /// arrived, runs one frame for each message the plug-in's link holds until the command's ack comes.
    /// </summary>
    public JsonElement Cmd(string op, object args = null, long id = 0)
    {
        if (id == 0) id = Interlocked.Increment(ref _nextId);
        var json = JsonSerializer.Serialize(new { t = "cmd", id, op });
        if (args != null) json = json[..^1] + "," + JsonSerializer.Serialize(args)[1..];
        _acks.TryRemove(id, out _);
        Assert.True(Velrabex.SendAsync(json).Result, "companion not connected");
        JsonElement ack = default;
        bool Acked()
        {
            while (Velrabex.Received.TryTake(out var m)) Seen(m);
            return _acks.TryRemove(id, out ack);
        }
        while (true)
        {
            Wait(() => Acked() || !Plugin.Link.Inbox.IsEmpty, "the ack of " + op);
            if (ack.ValueKind == JsonValueKind.Object) return ack;
            Frames(1);
        }
    }

    private static void Wait(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Thread.Sleep(1);
        }
    }

    /// <summary>The state frame the plug-in would send now (the link sends this same object).</summary>
    public JsonElement State() =>
        LastState = JsonDocument.Parse(JsonSerializer.Serialize(Game.State())).RootElement.Clone();

    public string Phase() => State().GetProperty("phase").GetString();

    /// <summary>Brings the game into the run slot, playing, with the start conditions applied.</summary>
    public void Playing(bool fresh = false)
    {
        if (!fresh && Phase() == "playing") return;
        int mark = Log.Mark;
        var ack = Cmd("start_run", new { mode = "monsters", fresh = true });
        Assert.True(ack.GetProperty("ok").GetBoolean());
        Until(() => Game.Phase == "playing" && Log.Since(mark).Contains("starting conditions applied"), "the run to play", 60);
        Frames(12);
    }

    public void Dispose()
    {
        Velrabex.Dispose();
    }
}

/// <summary>Keeps what the game and the plug-in print, so a test can look for a line.</summary>
public sealed class LogCapture : TextWriter
{
    private readonly StringBuilder _all = new StringBuilder();
    private readonly TextWriter _out = Console.Out;
    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value) { lock (_all) _all.Append(value); }
    public override void Write(string value) { lock (_all) _all.Append(value); }
    public override void WriteLine(string value) { lock (_all) _all.Append(value).Append('\n'); }

    public int Mark { get { lock (_all) return _all.Length; } }
    public string Since(int mark) { lock (_all) return _all.ToString(mark, _all.Length - mark); }
}

[CollectionDefinition("world")]
public class WorldCollection : ICollectionFixture<World> { }
