/*
 * Checks the level data and the code that lays it out, with no game booted. It checks the
 * hundred-level library (numbers, names, zones, clamping), that every level's route is one chain
 * whose fixed jumps are all within reach, and that CourseBuilder follows its heading and repeats
 * its layout. It also checks that a wind run's obstacle is turned and sized along the run it
 * covers. The assembly-wide attribute below turns off parallel runs for every test class, since
 * booted tests share static state such as CommandLine's argument field and the saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRARIRIO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LevelTests
{
    [Fact]
    public void Library_HoldsAHundredNamedLevelsInTheirZones()
    {
        // Each of the hundred levels must carry its own number and a non-empty name, and its zone
        // must agree with ZoneOf for that number.
        for (int n = 1; n <= 100; n++)
        {
            var l = LevelLibrary.Get(n);
            Assert.Equal(n, l.number);
            Assert.False(string.IsNullOrEmpty(l.name));
            Assert.Equal(LevelLibrary.ZoneOf(n), l.zone);
        }
        Assert.Equal("First Steps", LevelLibrary.Get(1).name);
        Assert.Equal("Dock Exam", LevelLibrary.Get(10).name);
        Assert.Equal("The Maw", LevelLibrary.Get(100).name);
        Assert.Same(LevelLibrary.Get(1), LevelLibrary.Get(0));      // clamped to 1..100
        Assert.Same(LevelLibrary.Get(100), LevelLibrary.Get(101));

        // The first level number of each of the eight zones, in order.
        var firsts = new[] { (1, Zone.Docks), (13, Zone.Ruins), (26, Zone.Walkways), (38, Zone.Maintenance),
                             (51, Zone.Facility), (63, Zone.Machinery), (76, Zone.Drowned), (89, Zone.Maw) };
        foreach (var (n, z) in firsts)
        {
            Assert.Equal(z, LevelLibrary.ZoneOf(n));
            // The zone must change exactly at n, so each listed number is a boundary: ZoneOf(12)
            // is not Ruins while ZoneOf(13) is.
            if (n > 1) Assert.NotEqual(z, LevelLibrary.ZoneOf(n - 1));
        }
        Assert.Equal("Flooded Docks", LevelLibrary.ZoneName(Zone.Docks));
        Assert.Equal("The Dark Facility", LevelLibrary.ZoneName(Zone.Facility));
        Assert.Equal("The Maw", LevelLibrary.ZoneName(Zone.Maw));
        // Every Zone value maps to a name, and the names are eight distinct strings.
        Assert.Equal(8, Enum.GetValues<Zone>().Select(LevelLibrary.ZoneName).Distinct().Count());
    }

    [Fact]
    public void Course_IsOneConnectedRouteFromStartPadToFinish()
    {
        var levels = LevelLibrary.All().ToList();
        var first = levels[0].Start;
        Assert.Equal(PKind.Start, first.kind);
        // The whole course begins at the origin, with the first start pad's top one metre up.
        Assert.Equal(new Vector3(0f, 1f, 0f), first.top);
        foreach (var l in levels)
        {
            Assert.Equal(PKind.Start, l.platforms[0].kind);
            Assert.True(l.platforms[0].route);
            // Every level opens on a route start pad and has at least 13 route platforms.
            Assert.True(l.platforms.Count(p => p.route) >= 13, $"level {l.number} is short");
            Assert.All(l.platforms, p => Assert.Equal(l.number, p.level));
        }
        // Only the last level's route ends on a Finish pad.
        Assert.Equal(PKind.Finish, levels[99].platforms.Last(p => p.route).kind);

        // every still jump along the whole route is within the jump's reach
        var route = LevelValidator.Route(levels);
        for (int i = 0; i + 1 < route.Count; i++)
        {
            var a = route[i]; var b = route[i + 1];
            // Moving platforms are skipped because their gap changes over time.
            if (a.Moves || b.Moves) continue;
            float gap = LevelValidator.PolyDistance(LevelValidator.Footprint(a, Vector3.zero), LevelValidator.Footprint(b, Vector3.zero));
            float dy = b.top.y - a.top.y;
            // A bouncing pad uses the Reach overload with its bounce strength; any other pad uses
            // the plain jump reach for the height change dy.
            float reach = a.bounce > 0f ? LevelValidator.Reach(dy, 7f, a.bounce) : LevelValidator.Reach(dy);
            Assert.True(gap < reach, $"L{b.level} {a.kind}->{b.kind}: gap {gap} reach {reach}");
        }
    }

    /// <summary>
    /// Lays out one fixed sequence (stairs, floats, zigzag) for level 40 from a given heading and
    /// returns its platforms, so two calls can be compared.
    /// </summary>
    static List<PlatformDef> Build(float heading)
    {
        var b = new CourseBuilder();
        b.BeginLevel(new LevelDef { number = 40, name = "test" }, heading);
        b.Steps(4, 2.2f, PKind.Slab, 2.2f, 15f, 0.3f).Floats(2, 2f, PKind.Raft).Zigzag(3, 2.3f, 2f, PKind.Slab, 2.2f);
        return b.L.platforms;
    }

    [Fact]
    public void Builder_HeadsWhereItsYawPoints_AndRepeatsFromItsSeed()
    {
        // Turning 90 degrees from the default heading makes forward +x and Right -z.
        var b = new CourseBuilder().Turn(90f);
        Assert.True((b.Fwd - Vector3.right).magnitude < 1e-5f, $"fwd {b.Fwd}");
        Assert.True((b.Right - Vector3.back).magnitude < 1e-5f, $"right {b.Right}");

        var slab = new PlatformDef { kind = PKind.Slab, size = new Vector2(4f, 2f), yaw = 90f };
        Assert.Equal(1f, CourseBuilder.HalfAlong(slab, Vector3.right), 4);    // its depth now lies along x
        Assert.Equal(2f, CourseBuilder.HalfAlong(slab, Vector3.forward), 4);
        Assert.Equal(1.5f, CourseBuilder.HalfAlong(new PlatformDef { kind = PKind.Round, size = new Vector2(3f, 9f) }, Vector3.forward), 4);

        // Two builds from the same heading must give the same kinds, tops and yaws in order.
        var one = Build(30f); var two = Build(30f);
        Assert.Equal(one.Select(p => (p.kind, p.top, p.yaw)), two.Select(p => (p.kind, p.top, p.yaw)));
        // the same route headed 90 degrees further right is the same shape turned a quarter clockwise
        var turned = Build(120f);
        for (int i = 1; i < one.Count; i++)
        {
            var u = one[i].top - one[0].top; var v = turned[i].top - turned[0].top;
            // Each offset from the first top must map as v = (u.z, -u.x). For example, u = (1, 0,
            // 0) must become v = (0, 0, -1).
            Assert.True(Mathf.Abs(v.x - u.z) < 1e-3f && Mathf.Abs(v.z + u.x) < 1e-3f, $"{i}: {u} vs {v}");
        }
    }

    [Fact]
    public void WindRun_FacesAlongItsRun_WithYawIn0To360()
    {
        // Headings past 180 and 270 check that the yaw wraps into 0 to 360 rather than going
        // negative.
        foreach (float heading in new[] { 20f, 200f, 300f })
        {
            var b = new CourseBuilder();
            b.BeginLevel(new LevelDef { number = 60, name = "wind" }, heading);
            var from = b.Current.top;
            b.WindRun(4, 2.8f, 2.4f, 4.4f);
            var to = b.Current.top;
            var wind = b.L.obstacles.Single(o => o.kind == OKind.Wind);
            // The expected yaw is atan2(dx, dz) in degrees, shifted into 0 to 360. A run toward -x
            // gives atan2(-1, 0) = -90, so the expected yaw is 270.
            double expected = (Math.Atan2(to.x - from.x, to.z - from.z) * 180.0 / Math.PI + 360.0) % 360.0;
            Assert.InRange(wind.yaw, 0f, 360f);
            Assert.Equal(expected, wind.yaw, 2);
            // The wind box is 14 wide and 9 high, and 6 longer than the flat length of the run.
            Assert.Equal(new Vector3(14f, 9f, new Vector2(to.x - from.x, to.z - from.z).magnitude + 6f), wind.size);
        }
    }
}
