/*
 * Tests the link between the game and its Kaiser Interactive companion, using a booted game whose
 * link is served by a test-side companion. The Kaiser helpers play the companion's part: they
 * number and send JSON commands, wait for the game's acks or other outbound messages while frames
 * run, step game time in 0.05 s frames against a budget, and read the point at the end of a dev
 * answer. The tests check connecting, heartbeats, oversized messages, argument checks, held
 * commands, level moves, fades, dev commands and a finished run from the companion's side.
 * Time.timeScale and Application's quit flag are process-wide, so the tests that change them set
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRARIRIO;
using Companion;
using UnityEngine;
using Xunit;

/// <summary>Kaiser Interactive's side of the link, for the bridge tests.</summary>
static class Kaiser
{
    /// <summary>
    /// Every command id comes from this one counter, raised with Interlocked.Increment, so each
    /// command in the run gets a new id; the game answers a reused id with "duplicate".
    /// </summary>
    static long _id = 5000;

    /// <summary>
    /// The command is built by plain concatenation: args is spliced in raw after the op, so it must
    /// be empty or start with a comma, and neither op nor args is escaped. For example, id 5001, op
    /// up and args ,"n":2 give {"t":"cmd","id":5001,"op":"up","n":2}.
    /// </summary>
    static string Json(long id, string op, string args) => "{\"t\":\"cmd\",\"id\":" + id + ",\"op\":\"" + op + "\"" + args + "}";

    /// <summary>Boots with the companion, waits for the link and, unless told not to, presses Play.</summary>
    public static Booted Linked(bool dev = false, bool play = true)
    {
        var g = new Booted(dev: dev, link: true);
        g.Until(() => g.director.bridge.Connected, "the link");
        g.Frames(2);
        if (play) g.Click("Play");
        return g;
    }

    /// <summary>Sends a command and returns its ack (args: further JSON members, each led by a comma).</summary>
    public static BridgeMsg Do(this Booted g, string op, string args = "") => g.Cmd(Json(Interlocked.Increment(ref _id), op, args));

    /// <summary>Sends a command without waiting for its ack; returns its id.</summary>
    public static long Send(this Booted g, string op, string args = "")
    {
        long id = Interlocked.Increment(ref _id);
        // Result blocks until the send completes, and the assert fails the test if the companion
        // could not send the command.
        Assert.True(g.kaiser.SendAsync(Json(id, op, args)).Result);
        return id;
    }

    /// <summary>Runs frames until the game sends a message that matches; the others are passed over.</summary>
    public static BridgeMsg Next(this Booted g, Func<BridgeMsg, bool> match, string what, double seconds = 30)
    {
        BridgeMsg hit = null;
        // The inner loop stops taking messages once one matches, so messages after the hit stay
        // queued for the next call, while each non-matching message taken before it is dropped.
        g.Until(() => { while (hit == null && g.fromGame.TryTake(out var m)) if (match(m)) hit = m; return hit != null; }, what, seconds);
        return hit;
    }

    /// <summary>Runs frames until the acks of all these ids have come, and returns them in that order; other messages are passed over.</summary>
    public static BridgeMsg[] Acks(this Booted g, params long[] ids)
    {
        var got = new Dictionary<long, BridgeMsg>();
        // Unlike Next, this drains the whole queue each frame, so every message that is not a
        // wanted ack, states included, is lost; acks are kept by id and returned in the order of
        // ids, whatever order they arrived in.
        g.Until(() => { while (g.fromGame.TryTake(out var m)) if (m.t == "ack" && ids.Contains(m.id)) got[m.id] = m; return got.Count == ids.Length; }, "the acks");
        return ids.Select(i => got[i]).ToArray();
    }

    /// <summary>Runs frames of 1/20 s until done, within a budget of game time.</summary>
    public static void Play(this Booted g, Func<bool> done, string what, float seconds = 40f)
    {
        for (int i = 0; !done(); i++)
        {
            // done is checked before each frame, so no frame runs if it already holds; with the
            // default 40 s the throw comes at i = 801, after 801 frames or 40.05 s of game time.
            if (i > seconds * 20) throw new TimeoutException("played on for " + what);
            g.Frames(1, 0.05f);
        }
    }

    /// <summary>The "(x, y, z)" at the end of a dev answer.</summary>
    public static Vector3 Point(string msg)
    {
        // Takes the text after the last '(', drops the trailing ')', splits on commas and parses
        // with the invariant culture, so "wake at (1.5, 0, -2)" gives (1.5, 0, -2); float.Parse
        // accepts the leading spaces.
        var v = msg.Substring(msg.LastIndexOf('(') + 1).TrimEnd(')').Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(v[0], v[1], v[2]);
    }
}

public class BridgeTests
{
    // ---------- connection and outbound messages ----------

    [Fact]
    public void Connecting_is_announced_state_is_pushed_and_the_link_comes_back_after_a_drop()
    {
        // link: true boots the game with a companion on the other end, and the toast appears once
        // the link is up.
        using var g = new Booted(link: true);
        g.Until(() => g.director.ui.DescribeHud().Contains("toast='Kaiser Interactive connected'"), "the toast");
        var first = g.Next(m => m.t == "state", "the state on connecting");
        // The first state is pushed on connecting and carries the menu phase, level 1, the game
        // version and level 1's name.
        Assert.Equal(("menu", 1, "2.1.0", LevelLibrary.Get(1).name), (first.phase, first.level, first.version, first.levelName));
        Assert.Contains("Kaiser Interactive connected", g.Texts("Menu"));

        // nothing changes in the menu: the same state again only as the 5 s heartbeat
        g.Frames(10);
        // Draining the queue and then waiting for one heartbeat lines the clock up on a heartbeat,
        // so the gap to the next one measures the 5 s period to within 0.4 s either way.
        while (g.fromGame.TryTake(out _)) { }
        g.Next(m => m.t == "state", "a heartbeat");
        float t0 = Time.unscaledTime;
        Assert.Equal("menu", g.Next(m => m.t == "state", "the next heartbeat").phase);
        Assert.InRange(Time.unscaledTime - t0, 4.6f, 5.4f);
        // a phase change is pushed at once
        float t1 = Time.unscaledTime;
        g.Click("Play");
        Assert.Equal("playing", g.Next(m => m.t == "state", "the playing state").phase);
        // The playing state must arrive within half a second of the click.
        Assert.True(Time.unscaledTime - t1 < 0.5f);

        var pong = g.Do("ping");
        Assert.Equal((true, "pong", 1, false), (pong.ok, pong.msg, pong.level, pong.completed));
        // Resending the ping under the id it was just acked with gets "duplicate" instead of a
        // second pong.
        Assert.Equal("duplicate", g.Cmd("{\"t\":\"cmd\",\"id\":" + pong.id + ",\"op\":\"ping\"}").msg);

        g.kaiser.Dispose();
        g.Until(() => g.director.ui.DescribeHud().Contains("toast='Kaiser Interactive disconnected - reconnecting...'"), "the drop");
        Assert.False(g.director.bridge.Connected);
        // A new companion server on the dropped server's port plays the companion coming back, and
        // the game gets 15 s to reconnect.
        using var back = new CompanionServer("kaiser", g.kaiser.Port, "kaiser-secret");
        back.Start();
        g.Until(() => g.director.ui.DescribeHud().Contains("toast='Kaiser Interactive connected'"), "the reconnection", 15);
        Assert.True(g.director.bridge.Connected);
        // The first message the new server gets is a state that still says playing, so the phase
        // survived the drop.
        Assert.True(back.Received.TryTake(out var raw, 5000));
        var again = JsonUtility.FromJson<BridgeMsg>(raw);
        Assert.Equal(("state", "playing"), (again.t, again.phase));
    }

    [Fact]
    public void A_message_over_the_limit_ends_the_session_and_the_link_connects_again()
    {
        using var g = Kaiser.Linked(play: false);
        // The image alone is MaxMessage characters long, so together with the other members the
        // message is over the limit.
        g.Send("saveme_start", ",\"total\":30,\"image\":\"" + new string('A', KaiserBridge.MaxMessage) + "\"");
        // A second "game connected" note shows that the game ended the session and said hello
        // again.
        g.Until(() => { lock (g.notes) return g.notes.Count(n => n.StartsWith("game connected")) == 2; }, "a new hello", 15);
        g.Until(() => g.director.bridge.Connected, "the link");
        Assert.True(g.Do("ping").ok);
    }

    // ---------- bridge commands ----------

    [Fact]
    public void Kaiser_window_and_settings_answer_at_once_and_bad_arguments_are_refused_with_reasons()
    {
        using var g = Kaiser.Linked(play: false);
        // The three saveme commands are answered "kaiser window" at once, even in the menu; a
        // 400,000-character image is accepted, while one more character is refused below.
        Assert.Equal("kaiser window", g.Do("saveme_start", ",\"total\":30,\"remaining\":12.5,\"image\":\"" + new string('A', 400000) + "\"").msg);
        Assert.Equal("kaiser window", g.Do("saveme_sync", ",\"remaining\":8").msg);
        Assert.Equal("kaiser window", g.Do("saveme_end", ",\"result\":\"saved\"").msg);
        var settings = g.Do("settings", ",\"force\":1");
        Assert.Equal((true, ""), (settings.ok, settings.msg));
        Assert.Equal(Phase.Menu, g.director.phase);

        // Each case gives the op, its extra members and the reason the game must answer with: 0
        // and 101 are out of range for n, 3.5 for the punch force, 0.5 s for total and 601 s for
        // remaining, an empty op is "no op", and dev ops fail because this game booted without
        // dev.
        foreach (var (op, args, why) in new[]
        {
            ("up", ",\"n\":0", "n out of range"), ("down", ",\"n\":101", "n out of range"),
            ("goto", ",\"n\":0", "level out of range"), ("punch", ",\"force\":3.5", "force out of range"),
            ("saveme_start", ",\"total\":0.5", "time out of range"), ("saveme_start", ",\"total\":30,\"remaining\":601", "time out of range"),
            ("saveme_start", ",\"total\":30,\"image\":\"" + new string('A', 400001) + "\"", "image too large"),
            ("saveme_end", ",\"result\":\"maybe\"", "bad result"), ("", "", "no op"), ("dev_state", "", "dev commands are off"),
        })
        {
            var ack = g.Do(op, args);
            Assert.False(ack.ok, op);
            Assert.Equal(why, ack.msg);
        }
    }

    [Fact]
    public void Commands_wait_in_the_menu_and_while_paused_and_apply_once_playing()
    {
        using var g = Kaiser.Linked(dev: true, play: false);
        // A punch sent in the menu is held: ten frames later the game still has not acked it.
        long punch = g.Send("punch", ",\"force\":1");
        g.Frames(10);
        Assert.DoesNotContain(g.fromGame, m => m.t == "ack" && m.id == punch);
        // Once dev_menu play starts the game, the held punch is applied and acked after it,
        // launching one crow.
        var acks = g.Acks(g.Send("dev_menu", ",\"text\":\"play\""), punch);
        Assert.Equal(("Playing", "crow"), (acks[0].msg, acks[1].msg));
        Assert.Equal(1, g.director.crows.InFlight);

        Assert.Equal("Paused", g.Do("dev_menu", ",\"text\":\"pause\"").msg);
        // While paused, the up command is held and the shown level stays 1; resume then applies
        // it, taking level 1 up two levels to 3.
        long up = g.Send("up", ",\"n\":2");
        g.Frames(10);
        Assert.DoesNotContain(g.fromGame, m => m.t == "ack" && m.id == up);
        Assert.Equal(1, g.director.ShownLevel);
        acks = g.Acks(g.Send("dev_menu", ",\"text\":\"resume\""), up);
        Assert.Equal(("Playing", "level 3", 3), (acks[0].msg, acks[1].msg, acks[1].level));
    }

    [Fact]
    public void Up_and_down_go_through_penalty_levels_and_the_hub_to_the_cap()
    {
        using var g = Kaiser.Linked();
        // Going down from level 1 skips 0, so two steps give -2 (1 to -1 to -2), and the move
        // starts a fade instead of a jump.
        var down = g.Do("down", ",\"n\":2");
        Assert.Equal(("level -2", -2), (down.msg, down.level));
        Assert.Equal(Phase.Transition, g.director.phase);
        Assert.Equal("level -1", g.Do("up", ",\"n\":1").msg);          // while the fade is still running
        g.Play(() => g.director.phase == Phase.Playing, "the penalty level");
        // After the fade, Level is still 1 while ShownLevel is -1, so the penalty level leaves
        // Level where it was.
        Assert.Equal((1, -1), (g.director.Level, g.director.ShownLevel));
        Assert.Contains("level='LEVEL -1'", g.director.ui.DescribeHud());

        Assert.Equal("level 0", g.Do("up", ",\"n\":1").msg);           // onto the hub where the player stands
        Assert.Equal(Phase.Playing, g.director.phase);
        Assert.Contains("level='HUB'", g.director.ui.DescribeHud());
        Assert.Equal("level 0", g.Do("reset_level1").msg);             // at the hub it stays there
        Assert.Equal("level 2", g.Do("up", ",\"n\":1").msg);           // the hub jumps to 2
        // From 2, up 100 would pass 100 and stops at the cap; one more step is answered at_limit
        // with level 100.
        Assert.Equal("level 100", g.Do("up", ",\"n\":100").msg);
        var limit = g.Do("up", ",\"n\":1");
        Assert.Equal(("at_limit", 100), (limit.msg, limit.level));
        var reset = g.Do("reset_level1");
        Assert.Equal(("level 1", 1), (reset.msg, reset.level));
        var unknown = g.Do("fly");
        Assert.Equal((false, "unknown op"), (unknown.ok, unknown.msg));
    }

    [Theory]
    [InlineData(-1, true, 3, 3)]      // -1 -> hub 0 -> 2 -> 3
    [InlineData(97, true, 5, 100)]
    [InlineData(2, false, 3, -2)]     // 2 -> 1 -> -1 -> -2
    [InlineData(-997, false, 5, -999)]
    public void GiftTarget_climbs_through_the_hub_and_stops_at_100_and_minus_999(int shown, bool up, int n, int target)
    {
        // GiftTarget needs no booted game: moving up from below 1 passes the hub 0 and then goes
        // on to 2, moving down from 1 skips 0 and goes to -1, and the result stops at 100 and
        // -999.
        Assert.Equal(target, GameDirector.GiftTarget(shown, up, n));
    }

    [Fact]
    public void Goto_fades_to_black_over_12_s_loads_the_level_there_and_fades_back()
    {
        using var g = Kaiser.Linked();
        // Waits until the menu's fade has cleared, so the goto's fade is measured from zero.
        g.Play(() => g.director.ui.FadeAlpha == 0f, "the menu fade");
        long id = g.Send("goto", ",\"n\":7");
        g.Until(() => g.director.phase == Phase.Transition, "the goto");
        float t0 = Time.unscaledTime;
        var state = g.Next(m => m.t == "state" && m.phase == "transition", "the transition state");   // sent before the ack
        Assert.Equal(7, state.level);
        // Next stopped at the state and left the ack queued, so Acks still finds it.
        var ack = g.Acks(id)[0];
        Assert.Equal((true, "level 7", 7, false), (ack.ok, ack.msg, ack.level, ack.completed));
        // Right after the ack the target shows as ShownLevel 7, but Level stays 1 until the load
        // at the black point.
        Assert.Equal((Phase.Transition, 1, 7), (g.director.phase, g.director.Level, g.director.ShownLevel));

        g.Play(() => g.director.Level == 7, "the load");
        Assert.InRange(Time.unscaledTime - t0, 11.6f, 12f);   // black (0.999 of the eased fade) just short of 12 s
        Assert.True(g.director.ui.FadeAlpha >= 0.999f);
        Assert.Equal(Phase.Transition, g.director.phase);
        g.Play(() => g.director.phase == Phase.Playing, "the fade back");
        // Play resumes before the fade has fully lifted: alpha is already under 0.35 when the
        // phase turns to Playing.
        Assert.True(g.director.ui.FadeAlpha < 0.35f);
        state = g.Next(m => m.t == "state" && m.phase == "playing", "the new level's state");
        Assert.Equal((7, LevelLibrary.Get(7).name), (state.level, state.levelName));

        // a new run while a transition is pending drops it and lifts the fade
        g.Do("goto", ",\"n\":3");
        // Twenty 0.05 s frames put the new goto 1 s into its fade, well before its load.
        g.Frames(20, 0.05f);
        Assert.Equal(("level 1", 1), (g.Do("new_run").msg, g.director.ShownLevel));
        // The fade must lift within 3 s of game time, and the dropped goto never loads level 3.
        g.Play(() => g.director.ui.FadeAlpha == 0f, "the fade lifted", 3f);
        Assert.Equal((Phase.Playing, 1), (g.director.phase, g.director.Level));
    }

    // ---------- dev commands ----------

    [Fact]
    public void Dev_ops_that_place_the_player_the_view_the_monster_and_effects()
    {
        using var g = Kaiser.Linked(dev: true);
        var d = g.director;
        var cam = d.cam.transform;
        var plat = d.level.def.platforms[3];
        // n indexes level.def.platforms, and the player must end up within 0.5 m of that
        // platform's top.
        Assert.Equal("on platform 3", g.Do("dev_teleport", ",\"n\":3").msg);
        Assert.True(Vector3.Distance(d.player.transform.position, plat.top) < 0.5f);
        Assert.True(g.Do("dev_look", ",\"value\":30,\"force\":5").ok);
        Assert.Equal((30f, 5f), (d.player.yaw, d.player.pitch));

        Assert.StartsWith("face at", g.Do("dev_monster", ",\"value\":4").msg);
        Assert.Equal(MonsterAI.State.Hidden, d.monster.state);
        // value 4 puts the monster's face about 4 m from the camera, within 0.2 m, in the Hidden
        // state; dev_monster_off then returns it to Lurk.
        Assert.InRange(Vector3.Distance(d.monster.FacePoint, cam.position), 3.8f, 4.2f);
        Assert.True(g.Do("dev_monster_off").ok);
        Assert.Equal(MonsterAI.State.Lurk, d.monster.state);

        var wake = g.Do("dev_fx", ",\"text\":\"wake\",\"value\":5");
        Assert.StartsWith("wake at", wake.msg);
        // The wake point is compared with the camera's position flattened onto y = 0, so value 5
        // is a horizontal distance of 5 m, give or take 0.1.
        Assert.InRange(Vector3.Distance(Kaiser.Point(wake.msg), new Vector3(cam.position.x, 0, cam.position.z)), 4.9f, 5.1f);
        Assert.StartsWith("feathers at", g.Do("dev_fx", ",\"text\":\"feathers\",\"value\":3").msg);

        // A unique file name in the temp folder keeps runs apart; the answer must echo the path,
        // and the file must exist.
        string shot = Path.Combine(Path.GetTempPath(), "braririo-shot-" + Guid.NewGuid().ToString("N") + ".png");
        Assert.Equal(shot, g.Do("dev_screenshot", ",\"text\":\"" + shot + "\"").msg);
        Assert.True(File.Exists(shot));
        File.Delete(shot);
        try
        {
            // The requested 20 is clamped to 8, the top of the range; the finally block restores
            // the scale because Time is shared by every test.
            Assert.True(g.Do("dev_timescale", ",\"value\":20").ok);
            Assert.Equal(8f, Time.timeScale);                          // 0.1 to 8 times
        }
        finally { Time.timeScale = 1f; }

        Assert.Equal("falling", g.Do("dev_fall").msg);
        // dev_fall must land the player in the water within 3 s of game time and count one fall in
        // the save.
        g.Play(() => d.player.inWater, "the water", 3);
        Assert.Equal(1, Store.Save.falls);
        var escape = g.Do("dev_escape_test").msg;
        Assert.StartsWith("in the water next to the raft at", escape);
        // The point in the answer must match the top of a floating platform to within 1 cm, and
        // the player is given an EscapeIntent.
        Assert.Contains(d.level.def.platforms, pd => pd.Floats && Vector3.Distance(pd.top, Kaiser.Point(escape)) < 0.01f);
        Assert.IsType<EscapeIntent>(d.player.intent);
    }

    [Fact]
    public void Dev_reports_describe_the_game_hud_bones_hands_and_voice()
    {
        using var g = Kaiser.Linked(dev: true);
        // On level 1, dev_state reports Playing, with level, shown and low all 1 and pending -1,
        // before the monster's part.
        Assert.StartsWith("phase=Playing level=1 shown=1 low=1 pending=-1 monster=", g.Do("dev_state").msg);
        Assert.Contains($"level='LEVEL 1' name='{LevelLibrary.Get(1).name.ToUpperInvariant()}'", g.Do("dev_hud").msg);
        Assert.StartsWith("jawLocal=", g.Do("dev_bones").msg);   // the blank creature model's bones
        // Level 1 has neither hands nor a piston, so those reports fail with reasons, while the
        // skyline report succeeds with a zero offset.
        Assert.Equal((false, "no hands on this level"), Pair(g.Do("dev_hands")));
        Assert.Equal((false, "no piston on this level"), Pair(g.Do("dev_hands", ",\"text\":\"piston\"")));
        Assert.Equal((true, "skyline-camera offset 0.000 m"), Pair(g.Do("dev_hands", ",\"text\":\"skyline\"")));
        Assert.Equal((true, ""), Pair(g.Do("dev_hands", ",\"text\":\"victory\"")));   // no victory screen up

        // The director asks the voice for a call, the monster speaks it, and stop cuts it off
        Assert.StartsWith("idle, next in 0.5s (call) calls=0", g.Do("dev_voice", ",\"text\":\"soon\"").msg);
        // soon schedules a call 0.5 s ahead; frames run until the monster's voice reports speaking
        // it, and stop then counts one interrupt.
        g.Until(() => g.director.monster.voice.Describe().StartsWith("speaking call"), "the monster to speak");
        var stop = g.Do("dev_voice", ",\"text\":\"stop\"");
        Assert.True(stop.ok);
        Assert.EndsWith("interrupts=1 last=interrupted", stop.msg);
    }

    static (bool, string) Pair(BridgeMsg m) => (m.ok, m.msg);

    [Fact]
    public void Dev_setting_changes_and_saves_a_setting_and_dev_quit_quits()
    {
        using var g = Kaiser.Linked(dev: true);
        Assert.Equal((false, "bad setting"), Pair(g.Do("dev_setting", ",\"text\":\"nosuch=1\"")));
        var set = g.Do("dev_setting", ",\"text\":\"background=5\"");
        // The value 5 is past the last background, so 1 is stored.
        Assert.Contains("\"background\":1,", set.msg);                // clamped to the last background
        // 0.6 s of game time lets the settings reach the file in the data folder given by
        // -braririo-data.
        g.Frames(12, 0.05f);
        string file = Path.Combine(CommandLine.Get("-braririo-data"), Store.SettingsFile);
        Assert.Equal(1, JsonUtility.FromJson<GameSettings>(File.ReadAllText(file)).background);
        var park = g.Do("dev_hands", ",\"text\":\"waterpark\"");
        Assert.True(park.ok && Waterpark.Count > 0);
        Assert.StartsWith($"count={Waterpark.Count} ", park.msg);

        // QuitRequested is a non-public static field of Application, read and reset here by
        // reflection; it must go back to false because PlayerLoop.Run stops looping while it is
        // set.
        var quit = typeof(Application).GetField("QuitRequested", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            Assert.True(g.Do("dev_quit").ok);
            Assert.True((bool)quit.GetValue(null));
        }
        finally { quit.SetValue(null, false); }
    }

    [Fact]
    public void Dev_autopilot_plays_level_1_to_level_complete()
    {
        using var g = Kaiser.Linked(dev: true);
        Assert.Equal("on", g.Do("dev_autopilot", ",\"value\":1").msg);
        // The level_complete event must report level 1; Level then moves to 2, and the save lists
        // 1 as completed.
        Assert.Equal(1, g.Event("level_complete", 60).level);
        Assert.Equal(2, g.director.Level);
        Assert.Contains(1, Store.Save.completedLevels);
        Assert.Contains("autopilot=target=", g.Do("dev_state").msg);
        Assert.Equal("off", g.Do("dev_autopilot", ",\"value\":0").msg);
    }

    [Fact]
    public void After_dev_finish_wins_level_100_gifts_get_run_complete_and_new_run_starts_over()
    {
        using var g = Kaiser.Linked(dev: true);
        g.Do("goto", ",\"n\":100");
        g.Play(() => g.director.phase == Phase.Playing, "level 100");
        Assert.Equal("on finish", g.Do("dev_finish").msg);
        Assert.Equal(100, g.Event("victory").level);
        g.Frames(24, 0.05f);                                           // the victory screen is up after 1 s
        Assert.Equal("100 LEVELS | ", g.Do("dev_hands", ",\"text\":\"victory\"").msg);

        // Once level 100 is won, up, goto and reset_level1 are all refused as run_complete, with
        // completed set.
        Assert.Equal(("run_complete", true), Done(g.Do("up", ",\"n\":1")));
        Assert.Equal(("run_complete", true), Done(g.Do("goto", ",\"n\":3")));
        Assert.Equal(("run_complete", true), Done(g.Do("reset_level1")));
        // A punch is answered "victory" and launches no crow, and the phase stays Victory.
        Assert.Equal(("victory", true), Done(g.Do("punch")));
        Assert.Equal(0, g.director.crows.InFlight);
        Assert.Equal(Phase.Victory, g.director.phase);
        // new_run clears completed, starts at level 1 and empties the saved list of completed
        // levels.
        Assert.Equal(("level 1", false), Done(g.Do("new_run")));
        Assert.Equal((Phase.Playing, 1, 0), (g.director.phase, g.director.Level, Store.Save.completedLevels.Count));
    }

    static (string, bool) Done(BridgeMsg m) => (m.msg, m.completed);
}
