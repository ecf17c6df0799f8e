/*
 * Boots the whole game once per test through Booted and drives it as a player or the companion
 * link would: clicks, typed lines, held keys, mouse deltas and JSON commands. Time advances only
 * through Frames or Until, which is why each assertion follows a counted number of frames. Saved
 * progress goes in through a save.json written into a fresh temp folder that is passed as the data
 * folder. Results are read back from the director's state, the visible UI texts, the save and
 * settings files, and the link's acks and events. Commands that start with dev_ work only when a
 * boot passes the dev flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BRARIRIO;
using UnityEngine;
using Xunit;

/// <summary>One short test per job of the game, each through the game booted from GameRoot
/// with frames run by the stand-in loop, observed as a player or Kaiser Interactive would.</summary>
public class PlayTests
{
    /// <summary>
    /// A 20 fps step, used where time must pass quickly: 20 frames of Dt make one second.
    /// </summary>
    const float Dt = 1f / 20f;

    /// <summary>A data folder holding a save.json from an earlier session.</summary>
    static string DataWith(string saveJson)
    {
        // A fresh folder per call keeps one test's save from leaking into another's.
        var dir = Path.Combine(Path.GetTempPath(), "braririo-play-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, Store.SaveFile), saveJson);
        return dir;
    }

    /// <summary>
    /// A version 2 save with hasRun set and the current and best level both at level. Any extra
    /// fields in more must start with a comma, because they are spliced in before the closing
    /// brace.
    /// </summary>
    static string SavedAt(int level, string more = "") =>
        "{\"version\":2,\"hasRun\":true,\"currentLevel\":" + level + ",\"bestLevel\":" + level + more + "}";

    /// <summary>
    /// Reads the save back from disk, showing what the game wrote rather than what it holds in
    /// memory.
    /// </summary>
    static SaveData SaveFile(string dir) => JsonUtility.FromJson<SaveData>(File.ReadAllText(Path.Combine(dir, Store.SaveFile)));

    static void Connected(Booted g)
    {
        // Waits in real time, running frames, until the bridge reports it is connected, then runs
        // two more frames before the test goes on.
        g.Until(() => g.director.bridge.Connected, "the link");
        g.Frames(2);
    }

    /// <summary>
    /// Horizontal distance only, so spawn checks hold whatever height the body rests at.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void Boot_ShowsTheMenuAndLinkStatus_OverTheBuiltCourse_WithTheMonsterWadingOutOfView()
    {
        using var g = new Booted(link: true);
        var d = g.director;
        Assert.Equal(Phase.Menu, d.phase);
        Assert.Contains("PLAY", g.Texts("Menu"));
        Assert.Empty(g.Texts("HUD"));
        Assert.Equal(1f, d.ui.FadeAlpha);                         // the first spawn happens behind the black
        // The monster's position is projected at water level. It counts as out of view if it is
        // behind the camera (z <= 0) or left or right of the viewport.
        var seen = d.cam.WorldToViewportPoint(new Vector3(d.monster.transform.position.x, 0f, d.monster.transform.position.z));
        Assert.True(seen.z <= 0f || seen.x < 0f || seen.x > 1f, $"the monster is in view at {seen}");
        Connected(g);
        g.Frames(32, Dt);                                         // 1.6 s: the fade lifts over 1.5 s
        Assert.Contains("Kaiser Interactive connected", g.Texts("Menu"));
        Assert.Equal(0f, d.ui.FadeAlpha);

        foreach (var n in new[] { 1, 2, 3 })                      // the course around level 1 stands
        {
            var top = LevelLibrary.Get(n).Start.top;
            // A ray cast from one metre above each start pad, reaching two metres down, must hit
            // that pad's collider, and the pad's tag must carry its level number.
            Assert.True(Physics.Raycast(top + Vector3.up, Vector3.down, out var hit, 2f));
            Assert.Equal(n, hit.collider.GetComponent<PlatformTag>().checkpoint);
        }
        Assert.True(Flat(d.player.transform.position, LevelLibrary.Get(1).SpawnPoint) < 0.01f);
        var m = d.monster.transform.position;
        // The lurking monster stands sunk to the wading depth.
        Assert.Equal(-MonsterAI.WadeDepth, m.y, 2);
        Assert.InRange(Flat(m, d.player.transform.position), 4f, 60f);
        Assert.Equal(MonsterAI.State.Lurk, d.monster.state);
    }

    [Fact]
    public void Menu_ShowsTheSavedRun_AndNewRunStartsItOverAtLevel1()
    {
        // A run saved at level 7 with stats and six completed levels. New run must clear the
        // current level, falls, deaths and completions, while bestLevel keeps 7.
        var dir = DataWith(SavedAt(7, ",\"falls\":3,\"deaths\":2,\"completedLevels\":[1,2,3,4,5,6]"));
        using var g = new Booted(dir, false);
        g.Frames(2);
        Assert.Contains("RUN IN PROGRESS  -  LEVEL 7", g.Texts("Menu"));
        Assert.Contains("CONTINUE", g.Texts("Menu"));
        g.Click("New run");
        g.Frames(12, Dt);
        Assert.Equal((Phase.Playing, 1), (g.director.phase, g.director.Level));
        Assert.Contains("LEVEL 1", g.Texts("HUD"));
        var s = SaveFile(dir);
        Assert.Equal((true, 1, 0, 0, 0), (s.hasRun, s.currentLevel, s.falls, s.deaths, s.completedLevels.Count));
        Assert.Equal(7, s.bestLevel);
    }

    [Fact]
    public void Menu_Quit_SavesWhatChanged_AndEndsTheLoop()
    {
        using var g = new Booted();
        g.Frames(2);
        // The settings file goes in the data folder that the boot set for AtomicFile.
        var file = Path.Combine(AtomicFile.Dir, Store.SettingsFile);
        g.Click("Settings");
        g.Slide("MASTER", 0.4f);
        g.Click("Back");
        // Leaving the settings with Back does not write the file yet.
        Assert.False(File.Exists(file));
        g.Click("Quit");                                          // no frame in between: the quit writes it
        Assert.Equal(0.4f, JsonUtility.FromJson<GameSettings>(File.ReadAllText(file)).masterVolume, 3);
        bool watchdog = false;
        var requested = typeof(Application).GetField("QuitRequested", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            // The timer calls Application.Quit after 5 s, so a Run that ignored the game's quit
            // request would still return rather than hang the test run.
            using (new Timer(_ => { watchdog = true; Application.Quit(); }, null, 5000, Timeout.Infinite))
                PlayerLoop.Run();                                 // returns at once: the game asked to quit
            // The watchdog stays false only if Run returned because the game itself had asked to
            // quit.
            Assert.False(watchdog);
        }
        finally { requested.SetValue(null, false); }              // this process goes on to other tests
    }

    [Fact]
    public void Keys_WalkStrafeSprintAndJump_AsThePlayerHoldsThem()
    {
        using var g = new Booted();
        var kb = g.Keys();
        g.Frames(2);
        g.Click("Play");
        g.Frames(10, Dt);
        var p = g.director.player;
        var fwd = Quaternion.Euler(0, p.yaw, 0) * Vector3.forward;
        var right = Quaternion.Euler(0, p.yaw, 0) * Vector3.right;

        // Presses the keys and runs 3 frames to reach speed. It then measures displacement over 4
        // frames (0.2 s), releases, and lets 4 frames settle before the next measurement.
        Vector3 Velocity(params UnityEngine.InputSystem.Controls.KeyControl[] keys)
        {
            foreach (var k in keys) k.Press();
            g.Frames(3, Dt);
            var a = p.transform.position;
            g.Frames(4, Dt);
            var v = (p.transform.position - a) / (4 * Dt);
            foreach (var k in keys) k.Release();
            g.Frames(4, Dt);
            return v;
        }

        var back = Velocity(kb.sKey);
        // Velocity is split along the player's own forward and right axes, so the yaw the level
        // starts with does not matter.
        Assert.Equal(-PlayerMotor.WalkSpeed, Vector3.Dot(back, fwd), 1);
        Assert.Equal(0f, Vector3.Dot(back, right), 1);
        var sprint = Velocity(kb.wKey, kb.leftShiftKey);
        Assert.Equal(PlayerMotor.SprintSpeed, Vector3.Dot(sprint, fwd), 1);
        var strafe = Velocity(kb.aKey);
        Assert.Equal(-PlayerMotor.WalkSpeed, Vector3.Dot(strafe, right), 1);
        Assert.True(p.grounded);

        var mouse = new UnityEngine.InputSystem.Mouse();          // look: 0.08 degrees per count at sensitivity 1
        UnityEngine.InputSystem.Mouse.MakeCurrent(mouse);
        float yaw = p.yaw, pitch = p.pitch;
        mouse.delta.Set(new Vector2(50f, 25f));
        g.Frames(1, Dt);
        UnityEngine.InputSystem.Mouse.MakeCurrent(null);
        // At 0.08 degrees per count, 50 counts across give +4 degrees of yaw and 25 counts up give
        // -2 degrees of pitch.
        Assert.Equal((yaw + 4f, pitch - 2f), (p.yaw, p.pitch));

        float floor = p.transform.position.y, top = floor;
        kb.spaceKey.Press();
        // Space is held for one second of 60 fps frames while the highest point is tracked.
        // Landing again shows that holding the key does not jump a second time.
        for (int i = 0; i < 60; i++) { g.Frames(1, 1f / 60f); top = Mathf.Max(top, p.transform.position.y); }
        kb.spaceKey.Release();
        Assert.Equal(PlayerMotor.JumpHeight, top - floor, 0.08);   // 60 fps steps land a little short
        Assert.True(p.grounded);                                  // one press, one jump: back on the pad
        Assert.Equal(floor, p.transform.position.y, 2);
    }

    // The zone's atmosphere follows the level too
    [Fact]
    public void NextStartPad_CompletesTheLevel_IntoTheNextZone_AndPenaltyLevelsClimbBackThroughTheHub()
    {
        var dir = DataWith(SavedAt(12));
        // The dev flag lets dev_finish complete the level at once.
        using var g = new Booted(dir, true, "-braririo-dev");
        var d = g.director;
        Connected(g);
        g.Click("Continue");
        g.Frames(20, Dt);
        var docksFog = RenderSettings.fogColor;
        g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"dev_finish\"}");
        // The level_complete event carries the level just finished, here 12, while the HUD and the
        // save move on to 13.
        Assert.Equal(12, g.Event("level_complete").level);
        var hud = g.Texts("HUD");
        Assert.Contains("LEVEL 13", hud);
        Assert.Contains(LevelLibrary.Get(13).name.ToUpperInvariant(), hud);
        Assert.Contains("Concrete Ruins", hud);
        Assert.Equal(13, SaveFile(dir).currentLevel);
        g.Frames(100, Dt);                                        // Docks fog (.64,.69,.68) eases to Ruins fog (.70,.67,.60)
        var ruinsFog = RenderSettings.fogColor;
        // The fog must have warmed: more red and less blue than the Docks colour.
        Assert.True(ruinsFog.r > docksFog.r + 0.02f && ruinsFog.b < docksFog.b - 0.03f, $"{docksFog} -> {ruinsFog}");

        var ack = g.Cmd("{\"t\":\"cmd\",\"id\":2,\"op\":\"down\",\"n\":13}");  // 13 steps down from 13: 12 to level 1, then -1
        Assert.Equal("level -1", ack.msg);
        // Moving to the penalty level can take up to a minute of real time.
        g.Until(() => d.phase == Phase.Playing, "the penalty level", 60);
        Assert.Contains("LEVEL -1", g.Texts("HUD"));
        Assert.True(Flat(d.player.transform.position, LevelLibrary.Get(1).SpawnPoint) < 0.01f);

        g.Cmd("{\"t\":\"cmd\",\"id\":3,\"op\":\"dev_finish\"}");   // level 2's start pad clears the penalty level
        Assert.Equal(-1, g.Event("level_complete").level);
        g.Frames(2);
        Assert.Contains("HUB", g.Texts("HUD"));
        Assert.Contains("PENALTY CLEARED", g.Texts("HUD"));
        // After a penalty level the hub spawn lies within half a metre of level 1's spawn, a
        // looser check than the 0.01 used elsewhere.
        Assert.True(Flat(d.player.transform.position, LevelLibrary.Get(1).SpawnPoint) < 0.5f);

        g.Cmd("{\"t\":\"cmd\",\"id\":4,\"op\":\"dev_finish\"}");   // from the hub it goes on to level 2
        Assert.Equal(1, g.Event("level_complete").level);
        Assert.Contains("LEVEL 2", g.Texts("HUD"));
        Assert.Equal(2, d.Level);
    }

    [Fact]
    public void FinishOfLevel100_IsVictory_WithTheRunsStats_AndItsButtonsAfter7Seconds()
    {
        // A run saved at the last level, with 3720 s on the clock.
        var dir = DataWith(SavedAt(100, ",\"falls\":3,\"deaths\":2,\"runSeconds\":3720"));
        using var g = new Booted(dir, true, "-braririo-dev");
        Connected(g);
        g.Click("Continue");
        g.Frames(5, Dt);
        g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"dev_finish\"}");
        Assert.Equal(100, g.Event("victory").level);
        Assert.Equal(Phase.Victory, g.director.phase);
        // The victory is saved before any further frame runs.
        var s = SaveFile(dir);                                    // flushed at once
        Assert.Equal((true, 1, 100), (s.runCompleted, s.timesCompleted, s.bestLevel));

        g.Frames(24, Dt);                                         // 1.2 s
        var shown = g.Texts("Victory");
        var time = System.TimeSpan.FromSeconds(s.runSeconds);          // 3720 s saved, plus the moments played
        // The save is read after the victory, so runSeconds includes the time played. 3720 s shows
        // as 1:02 plus those extra seconds.
        Assert.Contains($"TIME 1:02:{time.Seconds:00}    FALLS 3    CAUGHT 2    RUNS COMPLETED 1", shown);
        Assert.Contains("100 LEVELS", shown);
        Assert.DoesNotContain("MENU", shown);
        // 24 + 120 frames of Dt make 7.2 s since the victory.
        g.Frames(120, Dt);                                        // past 7 s
        Assert.Contains("MENU", g.Texts("Victory"));
        Assert.Contains("NEW RUN", g.Texts("Victory"));
        g.Click("Menu");
        Assert.Equal(Phase.Menu, g.director.phase);
        Assert.Contains("BEST LEVEL 100    RUNS COMPLETED 1", g.Texts("Menu"));
    }

    [Fact]
    public void FallingIn_CountsAFall_TheMonsterHuntsAndCatches_ThenTheJumpscare_AndARespawnAtTheStart()
    {
        using var g = new Booted(link: true);
        var d = g.director;
        var kb = g.Keys();
        Connected(g);
        g.Click("Play");
        g.Frames(5, Dt);
        var p = d.player;
        kb.dKey.Press();                                          // sideways off the start pad
        g.Until(() => p.inWater, "the water");
        kb.dKey.Release();
        Assert.Equal(1, Store.Save.falls);
        // Landing in the water counts one fall and starts the hunt.
        Assert.True(d.monster.Hunting);
        g.Frames(2);
        float danger = PostFX.I.danger;
        g.Frames(4);
        // After two frames the danger effect is at least 0.3, and it is still rising four frames
        // later.
        Assert.True(PostFX.I.danger > danger && danger >= 0.3f, $"danger {danger} -> {PostFX.I.danger}");

        float far = Flat(d.monster.transform.position, p.transform.position);
        g.Until(() => d.phase == Phase.Dying, "the catch", 10);
        Assert.Equal(MonsterAI.State.Catch, d.monster.state);      // it charged and lunged across the water
        // The distance is taken as the hunt begins. More than 4 m shows the monster crossed the
        // water before its face reached the player's head.
        Assert.True(far > 4f && Vector3.Distance(d.monster.FacePoint, p.head.position) < 1.5f, $"from {far} m");
        // One tenth of a second at 60 fps into the jumpscare.
        g.Frames(6, 1f / 60f);
        Assert.True(d.jumpscare.active && PostFX.I.scare > 0.5f);
        Assert.InRange(Vector3.Distance(d.monster.FacePoint, d.cam.transform.position), 0.5f, 2.2f);   // the face fills the view
        Assert.True(Vector3.Angle(d.cam.transform.forward, d.monster.FacePoint - d.cam.transform.position) < 30f);

        g.Until(() => d.phase == Phase.Playing, "the respawn", 10);
        Assert.True(Flat(p.transform.position, LevelLibrary.Get(1).SpawnPoint) < 0.01f);
        Assert.False(p.inWater || d.monster.Hunting || d.jumpscare.active);
        Assert.Equal(0f, PostFX.I.danger);
        // A catch counts a death but no second fall.
        Assert.Equal((1, 1), (Store.Save.falls, Store.Save.deaths));
        var state = g.Next(m => m.t == "state" && m.phase == "playing" && m.deaths > 0, "the state after the respawn");
        Assert.Equal((1, 1), (state.falls, state.deaths));
    }

    [Fact]
    public void Straying400MetresFromTheLevel_RespawnsAtItsStart()
    {
        using var g = new Booted();
        g.Frames(2);
        g.Click("Play");
        g.Frames(5, Dt);
        var p = g.director.player;
        // Puts the player 405 m beyond the level's bounds centre along z and 6 m up, past the 400
        // m limit.
        p.Teleport(LevelLibrary.Get(1).bounds.center + new Vector3(0, 6f, 405f), 0f);
        g.Frames(1);
        Assert.True(Flat(p.transform.position, LevelLibrary.Get(1).SpawnPoint) < 0.01f);
        // A respawn from straying does not count as a fall.
        Assert.Equal(0, Store.Save.falls);
    }

    // Typed into the player example: a tap lasts two 60 fps frames, a hold its seconds more
    [Fact]
    public void Esc_PausesAndResumes_CtrlR_Restarts_AndPauseQuitsToTheMenu()
    {
        using var g = new Booted();
        var d = g.director;
        g.Frames(2);
        g.Type("click play");
        g.Frames(5, Dt);
        var p = d.player;
        var spawn = LevelLibrary.Get(1).SpawnPoint;

        // Each tap is followed by three 1/30 s frames, enough for its two 60 fps frames.
        g.Type("tap esc"); g.Frames(3);
        Assert.Equal(Phase.Paused, d.phase);
        Assert.Contains("PAUSED", g.Texts("Pause"));
        // 33 frames at 60 fps (0.55 s) outlast the half-second hold.
        g.Type("hold w 0.5"); g.Frames(33, 1f / 60f);            // nothing moves while paused
        Assert.True(Flat(p.transform.position, spawn) < 0.01f);
        g.Type("tap esc"); g.Frames(3);
        Assert.Equal(Phase.Playing, d.phase);
        Assert.Empty(g.Texts("Pause"));

        // 21 frames at 60 fps (0.35 s) cover the 0.3 s hold.
        g.Type("hold w 0.3"); g.Frames(21, 1f / 60f);
        Assert.True(Flat(p.transform.position, spawn) > 1f);
        // Ctrl+R puts the player back on the level's spawn.
        g.Type("tap ctrl+r"); g.Frames(3);
        Assert.True(Flat(p.transform.position, spawn) < 0.01f);

        g.Type("tap esc"); g.Frames(3);
        g.Type("click quit to menu");
        g.Frames(1);
        Assert.Equal(Phase.Menu, d.phase);
        // Quitting to the menu keeps the run, so Continue is offered.
        Assert.Contains("CONTINUE", g.Texts("Menu"));
        Assert.Empty(g.Texts("HUD"));
        Assert.Empty(g.Texts("Pause"));
    }

    // Typed into the player example
    [Fact]
    public void SettingsScreen_ChangesFovAmbienceAndDisplayMode_AppliedToCameraAudioAndScreen_AndSavedToSettingsJson()
    {
        using var g = new Booted();
        g.Frames(2);
        // The looping wind source is found by its object name under the game's audio.
        var wind = GameAudio.I.transform.Find("loop_amb_wind").GetComponent<AudioSource>();
        g.Frames(60, Dt);
        Assert.Equal(0.85f * 0.9f * 0.55f, wind.volume, 2);      // ambience x master x the wind's share
        Assert.Equal(80f, g.director.cam.fieldOfView, 1);

        g.Type("click settings");
        g.Frames(1);
        Assert.Contains("SETTINGS", g.Texts("SettingsHost"));
        Assert.Empty(g.Texts("Menu"));
        // 100.3 is shown as 100 and saved as 100, so the field of view is rounded to a whole
        // degree.
        g.Type("slide field of view 100.3");
        g.Type("slide ambience 0.2");
        g.Type("click display mode >");                          // borderless to windowed
        g.Frames(1);
        Assert.Contains("100", g.Texts("SettingsHost"));
        Assert.Contains("20%", g.Texts("SettingsHost"));
        Assert.Contains("WINDOWED", g.Texts("SettingsHost"));
        g.Frames(60, Dt);
        Assert.Equal(100f, g.director.cam.fieldOfView, 1);
        Assert.Equal(0.2f * 0.9f * 0.55f, wind.volume, 2);
        Assert.Equal((1440, 810), (Screen.width, Screen.height));   // a window of 75% of the display
        var saved = JsonUtility.FromJson<GameSettings>(File.ReadAllText(Path.Combine(AtomicFile.Dir, Store.SettingsFile)));
        Assert.Equal((100f, 0.2f, 2), (saved.fov, saved.ambientVolume, saved.displayMode));

        g.Type("tap esc"); g.Frames(3);                          // Esc closes the settings first
        Assert.Empty(g.Texts("SettingsHost"));
        Assert.Contains("PLAY", g.Texts("Menu"));
    }

    [Fact]
    public void Progress_SurvivesARestart_ThroughSaveJson_AndContinueResumesEvenAPenaltyLevel()
    {
        string dir;
        using (var g = new Booted(link: true))
        {
            // The boot's random data folder is captured while it is running, so the second boot
            // can reuse it.
            dir = AtomicFile.Dir;
            Connected(g);
            g.Click("Play");
            // One step down from level 1 goes to -1.
            Assert.Equal("level -1", g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"down\",\"n\":1}").msg);
            g.Frames(12, Dt);
        }
        var s = SaveFile(dir);
        // The save keeps level 1 as the current level and records the penalty depth separately as
        // lowLevel.
        Assert.Equal((true, 1, -1), (s.hasRun, s.currentLevel, s.lowLevel));

        using (var g = new Booted(dir, false))
        {
            g.Frames(2);
            Assert.Contains("RUN IN PROGRESS  -  LEVEL -1", g.Texts("Menu"));
            g.Click("Continue");
            g.Frames(2);
            // Continue resumes the penalty level, which shows as -1.
            Assert.Equal((Phase.Playing, -1), (g.director.phase, g.director.ShownLevel));
            Assert.Contains("LEVEL -1", g.Texts("HUD"));
        }
    }

    [Fact]
    public void CommandLine_DataFolder_DevMode_AndAutostart()
    {
        var dir = DataWith(SavedAt(3));
        // The dev flag is given in capitals and still enables dev commands, so flags match
        // regardless of case. Autostart skips the menu.
        using (var g = new Booted(dir, true, "-braririo-autostart", "-BRARIRIO-DEV"))
        {
            Assert.Equal((Phase.Playing, 3), (g.director.phase, g.director.Level));   // no menu: the saved level at once
            Connected(g);
            var ack = g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"dev_state\"}");
            Assert.True(ack.ok);
            Assert.StartsWith("phase=Playing level=3 ", ack.msg);
            g.Frames(12, Dt);
            Assert.Equal(AtomicFile.Dir, dir);
            // The .bak file shows that the save was written again into the given folder.
            Assert.True(File.Exists(Path.Combine(dir, Store.SaveFile + ".bak")));   // written again into that folder
        }
        using (var g = new Booted(link: true))
        {
            Assert.Equal(Phase.Menu, g.director.phase);
            Connected(g);
            var ack = g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"dev_state\"}");
            // A boot without the dev flag refuses dev_state, with that exact message.
            Assert.Equal((false, "dev commands are off"), (ack.ok, ack.msg));
        }
    }

    [Fact]
    public void Punch_SendsACrowThatShovesThePlayerBackwards()
    {
        using var g = new Booted(link: true);
        var d = g.director;
        Connected(g);
        g.Click("Play");
        g.Frames(5, Dt);
        var p = d.player;
        var fwd = Quaternion.Euler(0, p.yaw, 0) * Vector3.forward;
        // A punch of force 1 is answered with crow and puts one crow in flight.
        Assert.Equal("crow", g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"punch\",\"force\":1}").msg);
        Assert.Equal(1, d.crows.InFlight);
        var at = p.transform.position;
        g.Until(() => d.crows.Strikes == 1, "the strike", 10);
        Assert.True(Flat(p.transform.position, at) < 0.05f);      // nothing moved it before the hit
        at = p.transform.position;
        float top = at.y;
        // Six frames of Dt make 0.3 s of the shove, while the highest point is tracked.
        for (int i = 0; i < 6; i++) { g.Frames(1, Dt); top = Mathf.Max(top, p.transform.position.y); }
        var moved = p.transform.position - at;
        Assert.True(Vector3.Dot(moved, fwd) < -1.5f, $"moved {moved}");   // 9.5 m/s back for 0.3 s
        Assert.True(top > at.y + 0.05f);                                   // and a hop up
    }

    [Fact]
    public void APiston_PushesThePlayerStandingInItsPath()
    {
        // The first level that has a piston obstacle.
        int n = Enumerable.Range(1, 100).First(i => LevelLibrary.Get(i).obstacles.Any(o => o.kind == OKind.Piston));
        var dir = DataWith(SavedAt(n));
        using var g = new Booted(dir, true, "-braririo-dev");
        var p = g.director.player;
        Connected(g);
        g.Click("Continue");
        g.Frames(5, Dt);
        Assert.True(g.Cmd("{\"t\":\"cmd\",\"id\":1,\"op\":\"dev_hands\",\"text\":\"piston\"}").ok);
        // A separate GameAudio with a 30 s crow_impact clip, so sources still playing it can be
        // found once the hit has passed.
        var assets = ScriptableObject.CreateInstance<GameAssets>();
        var impact = new AudioClip { length = 30f };
        assets.clips = new[] { new NamedClip { name = "crow_impact", clip = impact } };
        var audio = new GameObject("Audio").AddComponent<GameAudio>();
        audio.Init(assets, g.director.cam.transform);
        int hits = 0;
        // Counts the player's hazard hits, so the wait ends at the first push.
        p.OnHazardHit += () => hits++;
        var at = p.transform.position;
        g.Until(() => hits > 0, "the piston", 30);
        g.Frames(6, Dt);
        // Six frames after the hit, the player has moved over a metre horizontally.
        Assert.True(Flat(p.transform.position, at) > 1f, $"{at} -> {p.transform.position}");
        // the plate's own impact (pitch 0.6) sounds as it leaves the warning, not only the player's hit (0.7)
        Assert.Contains(audio.GetComponentsInChildren<AudioSource>(), s => s.clip == impact && s.pitch == 0.6f);
        // Removes the extra audio object so it does not outlive the test.
        UnityEngine.Object.Destroy(audio.gameObject);
    }
}
