/*
 * Covers plugin start-up and the companion link: the config and build report, token refusal, the
 * message size limit, repeated command ids and error answers. Tests use the shared World, its log
 * and its companion peer, and two of them change shared things (the bridge file, the session) and
 * put them back or wait for the link to reconnect before finishing.
 */
using System;
using System.IO;
using System.Text.Json;
using Companion;
using Xunit;

namespace ValsaTro.Tests;

[Collection("world")]
public class StartAndLinkTests
{
    private readonly World w;
    public StartAndLinkTests(World world) { w = world; }

    [Fact]
    public void Load_writes_the_config_reads_the_build_and_reports_it()
    {
        var cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.velrabex.playrooms.cfg"));
        Assert.Contains("[General]", cfg);
        Assert.Contains("Enabled = true", cfg);
        Assert.Equal("26547504", Compat.BuildId);
        // Compat.Problem is passed as the assertion message, so a failure shows why the build was
        // judged incompatible.
        Assert.True(Compat.Ok, Compat.Problem);
        Assert.NotNull(Runner.Instance);
        Assert.Contains("ValsaTro Interactive 1.0.0 loaded (game build 26547504, Unity 6000.0.40f1, compatible=True)", w.Log.Since(0));
        // State frames come over the link at least once a second.
        w.LinkState = default;
        w.Until(() => w.LinkState.ValueKind == JsonValueKind.Object, "a state frame");
        Assert.True(w.LinkState.GetProperty("compatPins").GetBoolean());
        Assert.Equal("26547504", w.LinkState.GetProperty("build").GetString());
    }

    [Fact]
    public void A_peer_with_another_token_is_never_connected()
    {
        // The bridge file's text is kept and written back in the finally block, because the shared
        // link reads the same file.
        var bridge = CompanionServer.BridgeFile();
        var kept = File.ReadAllText(bridge);
        using var other = new CompanionServer("velrabex", World.FreePort(), "the-real-token");
        other.Start();
        // The link reads the bridge file; point it at the peer with a token the peer does not hold.
        File.WriteAllText(bridge, JsonSerializer.Serialize(new { port = other.Port, token = "a-guess" }));
        string refused = null;
        // The peer's notes are watched for its "wrong token" refusal.
        other.Note += n => { if (n.Contains("wrong token")) refused = n; };
        try
        {
            var link = new Link("1.0.0");
            link.Start();
            // The new link must report "not connected" after the peer refuses it, and Connected
            // stays false.
            w.Until(() => refused != null && link.Status.StartsWith("not connected"), "the refusal");
            Assert.False(link.Connected);
            // The hello proves the token without handing it to whoever listens on the port.
            Assert.DoesNotContain("a-guess", refused);
            link.Stop();
        }
        finally { File.WriteAllText(bridge, kept); }
    }

    [Fact]
    public void A_message_over_the_limit_ends_the_session_and_the_link_connects_again()
    {
        // mark is the log position before the test, so only lines written afterwards are searched.
        int hellos = 0, mark = w.Log.Mark;
        Action<string> seen = n => { if (n.StartsWith("game connected")) hellos++; };
        w.Velrabex.Note += seen;
        try
        {
            // The text field alone is Link.MaxMessage characters, so with the JSON around it the
            // message is over the limit.
            Assert.True(w.Velrabex.SendAsync(JsonSerializer.Serialize(new { t = "cmd", id = 1, op = "notify_preview", text = new string('x', Link.MaxMessage) })).Result);
            // Waits until exactly one new hello has reached the peer and the plugin's link is
            // connected again.
            w.Until(() => hellos == 1 && Plugin.Link.Connected, "a new hello");
        }
        finally { w.Velrabex.Note -= seen; }
        Assert.Contains("not connected: message too large", w.Log.Since(mark));
        // A ping after the reconnect shows commands work on the new session.
        Assert.True(w.Cmd("ping").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Ping_is_answered_and_a_repeated_id_gets_the_cached_ack_without_running_again()
    {
        var pong = w.Cmd("ping");
        Assert.True(pong.GetProperty("ok").GetBoolean());
        // The reply text "pong" arrives in the "error" field even though ok is true.
        Assert.Equal("pong", pong.GetProperty("error").GetString());

        w.Playing();
        // Balls still pending are counted with those on the map, so the total does not depend on
        // whether placement has finished.
        long before = w.State().GetProperty("totalOnMap").GetInt64() + w.LastState.GetProperty("pendingAdd").GetInt32();
        var first = w.Cmd("add_balls", new { n = 40, show = false }, id: 77001);
        // Sending id 77001 a second time returns the identical ack text, and after five frames the
        // total has risen by 40, not 80.
        var again = w.Cmd("add_balls", new { n = 40, show = false }, id: 77001);
        Assert.Equal(first.ToString(), again.ToString());
        w.Frames(5);
        var s = w.State();
        Assert.Equal(before + 40, s.GetProperty("totalOnMap").GetInt64() + s.GetProperty("pendingAdd").GetInt32());
    }

    [Fact]
    public void Unknown_and_invalid_commands_get_the_answers_the_code_gives()
    {
        var unknown = w.Cmd("fly");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("unknown op", unknown.GetProperty("error").GetString());
        // 1.5 is not a whole number and is refused as a bad amount; 100001 is above the allowed
        // range.
        Assert.Equal("error: bad amount", w.Cmd("add_balls", new { n = 1.5 }).GetProperty("error").GetString());
        Assert.Equal("error: amount out of range", w.Cmd("remove_balls", new { n = 100001 }).GetProperty("error").GetString());
        Assert.Equal("error: bad mode", w.Cmd("start_run", new { mode = "easy" }).GetProperty("error").GetString());
        // With only text given, notify_preview fails on a missing dictionary key, and the
        // exception message comes back as the error.
        Assert.Equal("error: The given key was not present in the dictionary.", w.Cmd("notify_preview", new { text = "x" }).GetProperty("error").GetString());
    }
}
