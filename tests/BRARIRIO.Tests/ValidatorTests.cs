/*
 * Checks LevelValidator against the shipped course and against hand-made cases. The unchanged
 * course must give an empty report. A copy of it with one route platform pushed out of reach and a
 * side platform laid over the route must give both messages. The geometry helpers Reach,
 * Footprint, PolyDistance and OffsetAt are checked against worked numbers.
 */
using System.Collections.Generic;
using System.Linq;
using BRARIRIO;
using UnityEngine;
using Xunit;

public class ValidatorTests
{
    /// <summary>
    /// Serialising each level to JSON and back yields separate objects, so the edits below leave
    /// LevelLibrary's own definitions untouched for other tests.
    /// </summary>
    static List<LevelDef> CopyOfCourse() =>
        LevelLibrary.All().Select(l => JsonUtility.FromJson<LevelDef>(JsonUtility.ToJson(l))).ToList();

    [Fact]
    public void ValidateCourse_PassesTheCourse_AndReportsAGapTooWideAndAnOverlap()
    {
        Assert.Equal("", LevelValidator.ValidateCourse(LevelLibrary.All().ToList()));

        var levels = CopyOfCourse();
        // Index 29 is level 30, which the report calls L30.
        var level = levels[29];
        var route = level.platforms.FindAll(p => p.route);
        // Range(2, Count - 3) gives k from 2 to Count - 2, so route[k + 1] always exists; it picks
        // three still slabs in a row whose first does not bounce.
        int k = Enumerable.Range(2, route.Count - 3).First(i =>
            route[i - 1].kind == PKind.Slab && route[i].kind == PKind.Slab && route[i + 1].kind == PKind.Slab
            && !route[i - 1].Moves && !route[i].Moves && route[i - 1].bounce == 0f);
        var a = route[k - 1]; var b = route[k];
        // The horizontal direction from a to b, with y cleared so the push below keeps b at its
        // height.
        var away = b.top - a.top; away.y = 0f;
        // Moving b 8 m further away makes the gap larger than a flat reach of about 6 m.
        b.top += away.normalized * 8f;
        // a side platform laid half over a route platform
        level.platforms.Add(new PlatformDef { kind = PKind.Grate, top = route[k + 1].top + new Vector3(0.5f, 0f, 0f),
                                              size = new Vector2(2f, 2f), route = false, level = 30 });

        var report = LevelValidator.ValidateCourse(levels);
        // The message gives b's position to whole metres and the gap to two decimals; Escape is
        // needed because the vector text contains parentheses and dots.
        Assert.Matches($@"L30 Slab->Slab at {System.Text.RegularExpressions.Regex.Escape(b.top.ToString("F0"))}: gap \d+\.\d\d m vs reach", report);
        Assert.Contains("L30/30: Slab and Grate overlap at", report);
    }

    [Fact]
    public void Reach_AndFootprintDistances_FollowTheJumpAndTheShapes()
    {
        float flat = LevelValidator.Reach(0f);
        Assert.InRange(flat, 5.5f, 6.1f);                         // 8.4 m/s over a 1.35 m jump
        Assert.True(LevelValidator.Reach(1f) < flat);
        Assert.True(LevelValidator.Reach(-2f) > flat);
        Assert.Equal(0f, LevelValidator.Reach(1.31f));             // higher than the jump: no reach

        PlatformDef P(PKind kind, float x, float yaw = 0f) =>
            new PlatformDef { kind = kind, top = new Vector3(x, 1f, 0f), size = new Vector2(2f, 2f), yaw = yaw };
        float D(PlatformDef p, PlatformDef q) =>
            LevelValidator.PolyDistance(LevelValidator.Footprint(p, Vector3.zero), LevelValidator.Footprint(q, Vector3.zero));

        // Two 2 m squares with centres 5 m apart: 5 - 1 - 1 = 3 m between their edges.
        Assert.Equal(3f, D(P(PKind.Slab, 0f), P(PKind.Slab, 5f)), 4);
        // Turned by 45°, the second square points a corner at the first, half a diagonal (√2) from
        // its centre, so the gap is 5 - 1 - √2.
        Assert.Equal(3f - Mathf.Sqrt(2f) + 1f, D(P(PKind.Slab, 0f), P(PKind.Slab, 5f, 45f)), 4);   // a corner turned towards it
        // A round platform of size 2 has a radius of 1, so the gap matches the square case.
        Assert.Equal(3f, D(P(PKind.Round, 0f), P(PKind.Slab, 5f)), 4);
        // Centres 1.5 m apart with half-widths of at least 1 overlap, so the distance is 0.
        Assert.Equal(0f, D(P(PKind.Slab, 0f), P(PKind.Slab, 1.5f, 30f)));
        // a moving platform's footprint follows its offset
        var mover = P(PKind.Slab, 5f);
        mover.motion = PMotion.Linear; mover.offset = new Vector3(4f, 0f, 0f); mover.period = 4f;
        // Linear motion swings between -offset/2 and +offset/2: at t = 0 it is at -2, and after
        // half the 4 s period it is at +2.
        Assert.Equal(new Vector3(-2f, 0f, 0f), LevelValidator.OffsetAt(mover, 0f));
        Assert.Equal(new Vector3(2f, 0f, 0f), LevelValidator.OffsetAt(mover, 2f));
    }
}
