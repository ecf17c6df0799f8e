using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BRARIRIO;
using Companion;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The game as a player starts it: a GameRoot whose assets are blank placeholders, the command
/// line passed through, frames run by the stand-in loop; optionally Kaiser Interactive on loopback.</summary>
sealed class Booted : IDisposable
{
    public readonly GameObject go;
    public readonly GameRoot root;
    public readonly CompanionServer kaiser;
    public readonly BlockingCollection<BridgeMsg> fromGame = new BlockingCollection<BridgeMsg>();
    public readonly List<string> notes = new List<string>();

    public GameDirector director => root.director;

    /// <summary>CommandLine's copy of the process arguments, set as the player's command line would be.</summary>
    static readonly FieldInfo Args = typeof(CommandLine).GetField("_args", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>The player example, whose Do takes a typed line and whose Keys is the keyboard it presses.</summary>
    static readonly System.Type Player = System.Type.GetType("Player, BRARIRIO.Player", true);

    public Booted(bool dev = false, bool link = false, string token = "kaiser-secret")
        : this(Path.Combine(Path.GetTempPath(), "braririo-game-" + Guid.NewGuid().ToString("N")), link, token, dev ? new[] { "-braririo-dev" } : new string[0]) { }

    /// <summary>Boots on a given data folder with further command-line flags, optionally with Kaiser Interactive.</summary>
    public Booted(string data, bool link, params string[] flags) : this(data, link, "kaiser-secret", flags) { }

    Booted(string data, bool link, string token, string[] flags)
    {
        var args = new List<string> { "BRARIRIO", "-braririo-data", data };
        args.AddRange(flags);
        if (link)
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            kaiser = new CompanionServer("kaiser", port, "kaiser-secret");
            kaiser.Note += n => { lock (notes) notes.Add(n); };
            kaiser.Start();
            args.AddRange(new[] { "-kaiser-port", port.ToString(), "-kaiser-token", token });
        }
        Args.SetValue(null, args.ToArray());
        go = new GameObject("GameRoot");
        go.SetActive(false);
        root = go.AddComponent<GameRoot>();
        var assets = ScriptableObject.CreateInstance<GameAssets>();
        assets.monsterModel = Blank("CreatureModel", "head", "jaw");
        assets.crowModel = Blank("CrowModel", "head");
        root.assets = assets;
        go.SetActive(true);
    }

    /// <summary>A blank model, as the player example makes it: an inactive template with nested bones.</summary>
    static GameObject Blank(string name, params string[] bones)
    {
        var model = new GameObject(name);
        var at = model.transform;
        foreach (var b in bones) { var t = new GameObject(b).transform; t.SetParent(at, false); at = t; }
        model.SetActive(false);
        return model;
    }

    public void Frames(int n, float dt = 1f / 30f)
    {
        for (int i = 0; i < n; i++)
        {
            PlayerLoop.Step(dt);
            while (kaiser != null && kaiser.Received.TryTake(out var raw)) fromGame.Add(JsonUtility.FromJson<BridgeMsg>(raw));
        }
    }

    public void Until(Func<bool> done, string what, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Frames(1);
            Thread.Sleep(1);
        }
    }

    /// <summary>Types a line into the player example: its keyboard made current, the line posted as its input thread posts it.</summary>
    public void Type(string line)
    {
        UnityEngine.InputSystem.Keyboard.MakeCurrent((UnityEngine.InputSystem.Keyboard)Player.GetField("Keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        PlayerLoop.Post(() => Player.GetMethod("Do", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { line }));
    }

    public void Click(string label)
    {
        var b = Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<UnityEngine.UI.Button>(), false)
            .Select(o => o.TryCast<UnityEngine.UI.Button>()).First(x => x.name == "Btn " + label);
        b.onClick.Invoke();
    }

    /// <summary>Sends a command from Kaiser Interactive and, without running frames while nothing has
    /// arrived, runs one frame for each message the game's link holds until the command's ack comes.</summary>
    public BridgeMsg Cmd(string json)
    {
        long id = JsonUtility.FromJson<BridgeMsg>(json).id;
        Assert.True(kaiser.SendAsync(json).Result);
        BridgeMsg ack = null;
        bool Acked()
        {
            while (kaiser.Received.TryTake(out var raw)) fromGame.Add(JsonUtility.FromJson<BridgeMsg>(raw));
            var all = new List<BridgeMsg>();
            while (fromGame.TryTake(out var m)) if (m.t == "ack" && m.id == id) ack = m; else all.Add(m);
            foreach (var m in all) fromGame.Add(m);
            return ack != null;
        }
        while (true)
        {
            Wait(() => Acked() || !director.bridge.Inbox.IsEmpty, "the ack");
            if (ack != null) return ack;
            Frames(1);
        }
    }

    static void Wait(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Thread.Sleep(1);
        }
    }

    /// <summary>A keyboard plugged in and made current, as the input system has one.</summary>
    public UnityEngine.InputSystem.Keyboard Keys()
    {
        var kb = new UnityEngine.InputSystem.Keyboard();
        UnityEngine.InputSystem.Keyboard.MakeCurrent(kb);
        return kb;
    }

    /// <summary>The texts the UI shows now, optionally on one screen (Menu, HUD, Pause, Victory, SettingsHost).</summary>
    public string[] Texts(string screen = null)
    {
        var t = director.ui.transform.Find("Canvas");
        if (screen != null) t = t.Find(screen);
        return t.GetComponentsInChildren<UnityEngine.UI.Text>(false).Select(x => x.text).ToArray();
    }

    /// <summary>Drags the named settings slider to a value (what the slider reports while it is dragged).</summary>
    public void Slide(string label, float value)
    {
        var row = director.ui.GetComponentsInChildren<UnityEngine.UI.LayoutElement>(false).First(e => e.name == "Slider " + label);
        row.GetComponentInChildren<UnityEngine.UI.Slider>().onValueChanged.Invoke(value);
    }

    /// <summary>Runs frames until Kaiser Interactive has received the named event.</summary>
    public BridgeMsg Event(string msg, double seconds = 30)
    {
        BridgeMsg ev = null;
        Until(() => { while (ev == null && fromGame.TryTake(out var m)) if (m.t == "event" && m.msg == msg) ev = m; return ev != null; }, "the event " + msg, seconds);
        return ev;
    }

    public void Dispose()
    {
        director.bridge.Stop();
        Object.DestroyImmediate(go);
        kaiser?.Dispose();
        Args.SetValue(null, null);
    }
}

public class GameTests
{
    [Fact]
    public void Menu_Play_starts_level_1()
    {
        using var g = new Booted();
        g.Frames(5);
        Assert.Equal(Phase.Menu, g.director.phase);
        g.Click("Play");
        g.Frames(2);
        Assert.Equal(Phase.Playing, g.director.phase);
        Assert.Equal(1, g.director.Level);
        Assert.True(Store.Save.hasRun);
    }

    [Fact]
    public void A_wrong_token_is_refused()
    {
        using var g = new Booted(link: true, token: "a-guess");
        g.Until(() => g.director.bridge.Status.StartsWith("not connected"), "the refusal");
        Assert.False(g.director.bridge.Connected);
        // The refused hello proves the token without handing it to whoever listens on the port.
        lock (g.notes) Assert.DoesNotContain("a-guess", g.notes.First(n => n.Contains("wrong token")));
    }
}
