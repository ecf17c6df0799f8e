/*
 * Exercises the run lifecycle in the shared world: starting, continuing and resetting a run,
 * adding and removing balls, and saving with extras. Tests go through w.Cmd, Game.Command and
 * GameHost.Do, then wait on phases with w.Until and inspect RoomObject ball spots, state frames
 * and the save and run JSON files on disk. Timed waits matter because adding, resetting and
 * restoring all complete over later frames rather than in the same call.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using TwoPixels.Room;
using TwoPixels.StandIn;
using Xunit;

namespace ValsaTro.Tests;

[Collection("world")]
public class RunTests
{
    private readonly World w;
    public RunTests(World world) { w = world; }

    /// <summary>
    /// First throws if no room has the id, so a missing room fails the test immediately.
    /// </summary>
    private static RoomObject Room(string id) =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<RoomObject>(), false).Select(o => o.TryCast<RoomObject>()).First(r => r.roomId == id);

    [Fact]
    public void Start_run_leaves_another_world_for_slot_3_and_plays_it()
    {
        w.Playing();
        // Starting a new game in slot 1 from the menu leaves the run; slot reads 0 there, and
        // add_balls is refused with not_in_run.
        GameHost.Do("menu");
        GameHost.Do("new 1");
        w.Until(() => w.Phase() == "other_save", "the other save");
        Assert.Equal(0, w.State().GetProperty("slot").GetInt32());
        Assert.Equal("not_in_run", w.Cmd("add_balls", new { n = 5 }).GetProperty("error").GetString());

        // A non-fresh start is acknowledged as "continuing"; while it loads, another start_run is
        // "busy" and reset_run is "already_resetting".
        var start = w.Cmd("start_run", new { mode = "cozy", fresh = false });
        Assert.Equal("continuing", start.GetProperty("error").GetString());
        Assert.Equal("busy", w.Cmd("start_run").GetProperty("error").GetString());
        Assert.Equal("already_resetting", w.Cmd("reset_run").GetProperty("error").GetString());
        Assert.Equal("loading", w.Phase());
        w.Until(() => w.Phase() == "playing", "the run", 60);
        var s = w.LastState;
        // The run plays in slot 2 and keeps the requested cozy mode.
        Assert.Equal(2, s.GetProperty("slot").GetInt32());
        Assert.Equal("cozy", s.GetProperty("mode").GetString());
        Assert.True(s.GetProperty("totalOnMap").GetInt64() > 0);
        // Once enforced, the hand vacuum's skills stand at their maximum, and its carry capacity follows them.
        w.Frames(12);
        var skills = UnityEngine.Object.FindAnyObjectByType<TwoPixels.Services.Skill.SkillService>().Skills;
        Assert.All(skills.Where(k => k.ToolId == TwoPixels.Player.ToolIds.HandVacuum), k => Assert.Equal(k.MaxLevel, k.Level));
        Assert.Equal(0, skills.First(k => k.ToolId == TwoPixels.Player.ToolIds.Flashlight).Level);
        Assert.Matches("carrying \\d+/70,", GameHost.Do("status"));

        w.Cmd("add_balls", new { n = 10, show = false });
        // reset_run answers "resetting"; the reset run comes back with added at 0 but the same
        // cozy mode.
        Assert.Equal("resetting", w.Cmd("reset_run").GetProperty("error").GetString());
        w.Until(() => w.Phase() == "playing", "the reset run", 60);
        Assert.Equal(0, w.LastState.GetProperty("added").GetInt64());
        Assert.Equal("cozy", w.LastState.GetProperty("mode").GetString());
    }

    [Fact]
    public void Added_balls_become_extra_spots_in_the_players_room_and_are_counted()
    {
        w.Playing(fresh: true);
        var room = Room("Playroom");
        int before = room._ballSpots.Length;
        long total = w.State().GetProperty("totalOnMap").GetInt64();
        // Queued as the link's pump does it, then placed at most 250 per frame.
        var (ok, status, value) = Game.Command("add_balls", JsonDocument.Parse("{\"n\":600}").RootElement);
        Assert.True(ok);
        Assert.Equal("added", status);
        w.Frames(1);
        // With at most 250 placed per frame, 600 balls need three frames: 250, then 250, then 100,
        // so the count is complete after the three further frames below.
        Assert.Equal(before + 250, room._ballSpots.Length);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TMPro.TextMeshProUGUI>(), false),
                        o => o.name == "VelrabexNote" && o.TryCast<TMPro.TextMeshProUGUI>().text == "+600 BALLS");
        w.Frames(3);
        Assert.Equal(before + 600, room._ballSpots.Length);
        var s = w.State();
        // Once placement is done the map total rises by 600, added reads 600 and nothing is left
        // pending.
        Assert.Equal(total + 600, s.GetProperty("totalOnMap").GetInt64());
        Assert.Equal(600, s.GetProperty("added").GetInt64());
        Assert.Equal(0, s.GetProperty("pendingAdd").GetInt32());
        // The first 150 of the new spots (the rain budget) fall at once: live, non-kinematic balls.
        Assert.All(room._ballSpots.Skip(before).Take(150), x => Assert.False(x.Instance.Body.isKinematic));
        // The sweep finds more of them floating in the air and lets physics drop them too.
        w.Frames(20);
        Assert.True(room._ballSpots.Skip(before).Count(x => x.Instance != null && !x.Instance.Body.isKinematic) > 150);
    }

    [Fact]
    public void Removed_balls_leave_the_map_newest_extras_first_and_fill_the_pits()
    {
        w.Playing(fresh: true);
        var room = Room("Playroom");
        int baked = room._ballSpots.Length;
        w.Cmd("add_balls", new { n = 30, show = false });
        w.Frames(2);
        var s0 = w.State();
        long remaining = s0.GetProperty("remainingOnMap").GetInt64();
        // Fifty balls are removed while only 30 extras exist in Playroom; the ack echoes n=50.
        var ack = w.Cmd("remove_balls", new { n = 50 });
        Assert.Equal("removed", ack.GetProperty("error").GetString());
        Assert.Equal(50, ack.GetProperty("value").GetProperty("n").GetInt32());
        w.Frames(5);
        var s = w.State();
        // remainingOnMap drops by exactly 50 and no credit is left pending.
        Assert.Equal(remaining - 50, s.GetProperty("remainingOnMap").GetInt64());
        Assert.Equal(50, s.GetProperty("removed").GetInt64());
        Assert.Equal(0, s.GetProperty("pendingCredit").GetInt32());
        // The pit fills by the removed count but no higher than its capacity, so with a pitMax of
        // 40 it would read 40.
        Assert.Equal(System.Math.Min(50, s.GetProperty("pitMax").GetInt64()), s.GetProperty("pitCurrent").GetInt64());
        // The room with extras gave only its extras; its own spots stay.
        Assert.All(room._ballSpots.Skip(baked), x => Assert.True(x.IsCollected));
        Assert.All(room._ballSpots.Take(baked), x => Assert.False(x.IsCollected));
    }

    [Fact]
    public void A_save_in_the_run_slot_keeps_extras_out_of_the_game_save_and_in_the_run_file()
    {
        w.Playing(fresh: true);
        var room = Room("Playroom");
        int baked = room._ballSpots.Length;
        w.Cmd("add_balls", new { n = 20, show = false });
        w.Frames(2);
        Assert.Equal(baked + 20, room._ballSpots.Length);
        // Saving must leave the live room with all 20 extras in place.
        GameHost.Do("save");
        Assert.Equal(baked + 20, room._ballSpots.Length);   // restored right after the save

        // SaveFile_2.json is the run slot's save; its Playroom count equals the room's own spots
        // without the extras.
        var slot = JsonDocument.Parse(File.ReadAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "SaveFile_2.json"))).RootElement;
        var saved = slot.GetProperty("rooms").EnumerateArray().First(r => r.GetProperty("roomId").GetString() == "Playroom");
        Assert.Equal(baked, saved.GetProperty("count").GetInt32());
        // The 20 extras are written to the extras.Playroom array in valsatro_run.json instead.
        var run = JsonDocument.Parse(File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "valsatro_run.json"))).RootElement;
        Assert.Equal(20, run.GetProperty("extras").GetProperty("Playroom").GetArrayLength());

        // Continuing the run brings the extra balls back from the run file.
        w.Cmd("start_run", new { fresh = false });
        // Continuing waits up to 60 seconds for both the playing phase and the 20 extra spots to
        // be back in Playroom.
        w.Until(() => Game.Phase == "playing" && Room("Playroom")._ballSpots.Length == baked + 20, "the extras to return", 60);
    }
}
