/*
 * Drives the dev-only commands end to end through the shared world: each test sends command ops
 * with w.Cmd and reads the "value" or "error" property of the reply, then checks the answer
 * against live Unity objects found through Il2CppInterop. The tests change live state (ball
 * radius, player room, the DevOps switch) and put some of it back before they end, because every
 * class in the "world" collection shares one World instance.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ValsaTro.Tests;

[Collection("world")]
public class DevOpsTests
{
    private readonly World w;
    public DevOpsTests(World world) { w = world; }

    /// <summary>
    /// The status string is taken from the ack's "error" property even when the op succeeded, which
    /// is why successful calls compare it with "ok".
    /// </summary>
    private static string Status(JsonElement ack) => ack.GetProperty("error").GetString();

    [Fact]
    public void Debug_reports_the_granted_tools_open_doors_and_the_held_daylight()
    {
        w.Playing();
        w.Frames(20);
        // After 20 frames the debug op reports granted tools, the equipped tool, the day phase and
        // every door with its key and lock state.
        var v = w.Cmd("debug").GetProperty("value");
        Assert.True(v.GetProperty("flashGranted").GetBoolean());
        Assert.True(v.GetProperty("sprintGranted").GetBoolean());
        Assert.Equal("handvac", v.GetProperty("equipped").GetString());
        Assert.Contains("handvac", v.GetProperty("available").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("Day", v.GetProperty("phase").GetString());
        Assert.True(v.GetProperty("timer").GetSingle() <= 1.0f);
        var doors = v.GetProperty("doors").EnumerateArray().ToList();
        Assert.NotEmpty(doors);
        // Doors whose key begins with DoorKeyIds.Prefix must all be unlocked, while the next check
        // still needs at least one locked door, so the locked ones carry other keys.
        Assert.All(doors.Where(d => d.GetProperty("key").GetString().StartsWith(TwoPixels.Interactables.DoorKeyIds.Prefix)),
                   d => Assert.False(d.GetProperty("locked").GetBoolean()));
        Assert.Contains(doors, d => d.GetProperty("locked").GetBoolean());
    }

    [Fact]
    public void Test_ops_work_with_dev_ops_on_and_are_unknown_with_them_off()
    {
        w.Playing();
        // Ten balls go in with show=false, giving the counting checks below a known starting
        // amount.
        w.Cmd("add_balls", new { n = 10, show = false });
        w.Frames(2);
        var vac = w.Cmd("test_vac", new { on = true }).GetProperty("value");
        Assert.True(vac.GetProperty("active").GetBoolean());
        Assert.True(vac.GetProperty("equipped").GetBoolean());
        // The test vacuum is switched off again before test_collect runs.
        w.Cmd("test_vac", new { on = false });
        var col = w.Cmd("test_collect", new { n = 3 }).GetProperty("value");
        Assert.Equal(3, col.GetProperty("collected").GetInt32());
        var stats = w.Cmd("test_stats").GetProperty("value");
        // 10 added minus the 3 collected leaves 7, which must be split between lost and live
        // balls.
        Assert.Equal(7, stats.GetProperty("lost").GetInt32() + stats.GetProperty("live").GetInt32());
        Assert.Equal(0f, stats.GetProperty("histTime").GetSingle());
        var probe = w.Cmd("test_probe").GetProperty("value").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.StartsWith("player y=", probe.Last());
        Assert.Equal("ok", Status(w.Cmd("test_look", new { pitch = 30 })));
        // The pitch of 30 must land on the camera interact transform's local X angle, compared to
        // 2 decimal places.
        Assert.Equal(30f, TwoPixels.Player.PersistentPlayer.Instance.CameraInteractTransform.localEulerAngles.x, 2);
        Assert.Equal("ok", Status(w.Cmd("test_tp", new { room = "Backroom" })));
        w.Frames(1);
        // FindObjectOfType returns a base Unity object under Il2CppInterop, so TryCast is needed
        // to reach RoomService members.
        var rooms = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.Room.RoomService>()).TryCast<TwoPixels.Room.RoomService>();
        Assert.Equal("Backroom", rooms.PlayerRoom.roomId);
        // A room id that does not exist is answered with "no room" rather than an exception.
        Assert.Equal("no room", Status(w.Cmd("test_tp", new { room = "Attic" })));
        // The player is moved back to Playroom so later tests in the shared world do not start in
        // Backroom.
        w.Cmd("test_tp", new { room = "Playroom" });

        // With DevOps off, test_ ops fall through to "unknown op" while dev_ ops give their own
        // disabled error; the finally block turns the switch back on even if an assertion fails.
        Plugin.DevOps.Value = false;
        try
        {
            Assert.Equal("unknown op", Status(w.Cmd("test_stats")));
            Assert.Equal("error: dev ops are disabled", Status(w.Cmd("dev_count", new { type = "BallService" })));
        }
        finally { Plugin.DevOps.Value = true; }
    }

    [Fact]
    public void Dev_ops_read_and_change_the_live_objects()
    {
        w.Playing();
        // A lower-case partial query still matches the full type name TwoPixels.Ball.BallService.
        Assert.Contains("TwoPixels.Ball.BallService", w.Cmd("dev_types", new { q = "ballserv" }).GetProperty("value").EnumerateArray().Select(x => x.GetString()));
        Assert.Contains(w.Cmd("dev_members", new { type = "BallService" }).GetProperty("value").EnumerateArray(), m => m.GetString().Contains("BallRadius"));
        // dev_count takes a fully qualified name here, while other calls pass short names such as
        // BallService; both forms resolve.
        Assert.Equal(7, w.Cmd("dev_count", new { type = "TwoPixels.Room.RoomObject" }).GetProperty("value").GetInt32());

        // The value is checked both through dev_get and directly on the live BallService, proving
        // dev_set writes to the real object.
        Assert.Equal("ok", w.Cmd("dev_set", new { type = "BallService", path = "BallRadius", value = 0.25 }).GetProperty("value").GetString());
        Assert.Equal(0.25f, w.Cmd("dev_get", new { type = "BallService", path = "BallRadius" }).GetProperty("value").GetSingle());
        var balls = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<TwoPixels.Ball.BallService>()).TryCast<TwoPixels.Ball.BallService>();
        Assert.Equal(0.25f, balls.BallRadius);
        // BallRadius is set to 0.12 before the test ends, because later tests share this world.
        w.Cmd("dev_set", new { type = "BallService", path = "BallRadius", value = 0.12 });

        // index 0 picks the first of the seven RoomObject instances; that one must be Playroom.
        Assert.Equal("Playroom", w.Cmd("dev_get", new { type = "RoomObject", path = "roomId", index = 0 }).GetProperty("value").GetString());
        // dev_invoke passes the args array to GetStatistic; a purchase statistic of 1 for the hand
        // vacuum with "Seed" is expected.
        var owned = w.Cmd("dev_invoke", new { type = "StatisticService", method = "GetStatistic", args = new object[] { TwoPixels.Player.ToolIds.HandVacuumPurchaseStatistic, "Seed" } });
        Assert.Equal(1, owned.GetProperty("value").GetInt32());
        Assert.Equal("error: no member nothing on BallService", w.Cmd("dev_get", new { type = "BallService", path = "nothing" }).GetProperty("error").GetString());
        Assert.Equal("error: unknown dev op", w.Cmd("dev_fly").GetProperty("error").GetString());

        // dev_xref lists what a method references, as "call Type.Method" entries for calls and
        // "str \"...\"" entries for string literals.
        var xref = w.Cmd("dev_xref", new { type = "ValsaTro.Game", method = "DoCredit" }).GetProperty("value").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Contains("call BallService.DeliverCountToPit", xref);
        var strings = w.Cmd("dev_xref", new { type = "ValsaTro.Game", method = "Tick" }).GetProperty("value").EnumerateArray().Select(x => x.GetString());
        Assert.Contains("str \"playing\"", strings);
        // dev_usedby goes the other way and lists callers as "by Namespace.Type.Method"; Tick
        // calls DoCredit.
        var users = w.Cmd("dev_usedby", new { type = "ValsaTro.Game", method = "DoCredit" }).GetProperty("value").EnumerateArray().Select(x => x.GetString());
        Assert.Contains("by ValsaTro.Game.Tick", users);
    }
}
