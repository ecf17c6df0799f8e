/*
 * Builds a small live game for tests and drives it frame by frame. World creates the player,
 * camera and course, and on request the monster and its voice. A hidden MonoBehaviour ticks them
 * in a fixed order on each PlayerLoop.Step, and Stick stands in for the player's input. The tests
 * then check standing, falling into water, jumping between platforms, riding moving decks, sweeper
 * pushes, the monster's voice calls and peeks, voice audio, and the streaming of course sections.
 */
using System;
using System.Linq;
using BRARIRIO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>A stick a test holds: walk, sprint, a jump press that lasts one read.</summary>
sealed class Stick : IIntentSource
{
    /// <summary>
    /// Tests set these fields directly; move and sprint hold until they are changed.
    /// </summary>
    public Vector2 move;
    public bool jump, sprint;

    public PlayerIntent Read(PlayerMotor m, float dt)
    {
        var i = new PlayerIntent { move = move, sprint = sprint, jumpPressed = jump };
        // Clearing the flag on every read turns a press into a single jump; a test must set it
        // again to jump again.
        jump = false;
        return i;
    }
}

/// <summary>The player, its camera, the course (and on request the monster and its voice) built as
/// GameRoot builds them, ticked each frame in the order GameDirector ticks them while Playing.</summary>
sealed class World : IDisposable
{
    public readonly GameObject root;
    public readonly PlayerMotor player;
    public readonly CourseRuntime course;
    public readonly Camera cam;
    public MonsterAI monster;
    public MonsterVoice voice;

    /// <summary>
    /// Added to the root object, so each PlayerLoop.Step calls its Update.
    /// </summary>
    sealed class Director : MonoBehaviour
    {
        public World w;

        void Update()
        {
            // A long frame is cut to 0.05 s, so one big step advances these systems by no more
            // than that.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // The course ticks before the player, so the player moves against platform positions
            // already updated this frame; the water check comes after the player's move.
            w.course.Tick(dt);
            w.player.Tick(dt);
            w.player.CheckLeftWater();
            // Unity's bool conversion is false while no monster has been added, so the monster
            // ticks only after AddMonster.
            if (w.monster) w.monster.Tick(dt);
        }
    }

    public World(int level)
    {
        // A fixed seed makes the random choices the same on every run.
        UnityEngine.Random.InitState(11);
        Mats.Init(ScriptableObject.CreateInstance<GameAssets>());
        root = new GameObject("World");
        var p = new GameObject("Player");
        p.transform.SetParent(root.transform, false);
        p.AddComponent<CharacterController>();
        player = p.AddComponent<PlayerMotor>();
        player.head = new GameObject("Head").transform;
        player.head.SetParent(p.transform, false);
        // The camera is parented to this head, so it sits at eye height and turns with it.
        player.head.localPosition = new Vector3(0, PlayerMotor.EyeHeight, 0);
        // The MainCamera tag is what Camera.main looks up.
        var camGo = new GameObject("Camera") { tag = "MainCamera" };
        camGo.transform.SetParent(player.head, false);
        cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 80f;
        var cg = new GameObject("Course");
        cg.transform.SetParent(root.transform, false);
        course = cg.AddComponent<CourseRuntime>();
        course.Init(player);
        course.Focus(level, true);
        var def = LevelLibrary.Get(level);
        // The stick is set before the teleport, so every read of the player's intent goes through
        // it.
        player.intent = new Stick();
        player.Teleport(def.SpawnPoint, def.startYaw);
        // Added last: its Update reads course, player and monster from the finished World.
        root.AddComponent<Director>().w = this;
    }

    /// <summary>
    /// The cast throws if a test replaces the player's intent with another kind of source.
    /// </summary>
    public Stick stick => (Stick)player.intent;

    /// <summary>The creature as GameRoot makes it, with an animator standing in for its model, and its voice.</summary>
    public void AddMonster()
    {
        var mg = new GameObject("Creature");
        mg.transform.SetParent(root.transform, false);
        monster = mg.AddComponent<MonsterAI>();
        monster.anim = mg.AddComponent<Animator>();
        monster.jaw = new GameObject("jaw").transform;
        monster.jaw.SetParent(mg.transform, false);
        // The course is assigned before Init.
        monster.course = course;
        monster.Init(player);
        voice = mg.AddComponent<MonsterVoice>();
        voice.Init(monster);
        monster.voice = voice;
        // The voice may only speak while the player is out of the water and the monster is not
        // hunting; one test replaces this rule.
        voice.allowed = () => !player.inWater && !monster.Hunting;
        monster.Calm(player.transform.position);   // as the director's respawn does
    }

    /// <summary>Runs 60 fps frames for up to the given seconds; true as soon as the condition holds.</summary>
    public bool Run(float seconds, Func<bool> until = null, Action each = null)
    {
        // Each pass runs the callback, then one 1/60 s step, then the condition, so the condition
        // sees the frame that just ran.
        for (float t = 0; t < seconds; t += 1f / 60f)
        {
            each?.Invoke();
            PlayerLoop.Step(1f / 60f);
            if (until != null && until()) return true;
        }
        // Also returned when no condition was given, so a plain Run(seconds) only advances time.
        return false;
    }

    /// <summary>
    /// -1 while airborne; otherwise the route index of the collider under the player.
    /// </summary>
    public int RouteHere => player.grounded ? course.RouteIndexOf(player.groundCollider) : -1;

    /// <summary>
    /// Destroying the root also removes the player, course, monster and Director beneath it.
    /// </summary>
    public void Dispose() => Object.DestroyImmediate(root);
}

public class WorldTests
{
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    [Fact]
    public void Player_StandsOnTheStartPad_AndWalksOffItsEdgeIntoTheWater()
    {
        using var w = new World(1);
        var start = LevelLibrary.Get(1).Start;
        w.Run(1f);
        Assert.True(w.player.grounded);
        Assert.Same(start, w.player.GroundTag.def);
        Assert.InRange(w.player.transform.position.y, start.top.y - 0.05f, start.top.y + 0.1f);

        Vector3 splash = default;
        float impact = 0f;
        // Records where the player hit the water and its downward speed at that moment.
        w.player.OnWaterContact += p => { splash = p; impact = -w.player.velocity.y; };
        w.stick.move = new Vector2(0, -1);   // backwards, away from the route
        Assert.True(w.Run(5f, () => w.player.inWater));
        Assert.True(impact > 3f, $"the splash is sized from {impact} m/s");   // the speed of the fall: a big splash
        Assert.True(Flat(splash - start.top).magnitude > 2.4f);   // beyond the 5 m pad's half width
        // The splash point lies on the water surface.
        Assert.Equal(w.player.waterLevel, splash.y);

        // standing on the pad when the water over it recedes leaves the water
        float level = w.player.waterLevel;
        w.player.Teleport(start.top, 0f);
        w.Run(0.5f);
        // Raising the water 0.5 m above the pad's top puts the standing player in water without
        // moving them.
        w.player.waterLevel = start.top.y + 0.5f;
        Assert.True(w.Run(1f, () => w.player.inWater));
        bool left = false;
        w.player.OnLeftWater += () => left = true;
        // Only the water is lowered; the player stays put, so leaving the water has to be detected
        // while standing.
        w.player.waterLevel = level;
        Assert.True(w.Run(1f, () => !w.player.inWater));
        Assert.True(left);
    }

    [Fact]
    public void Lathes_WithOtherMiddlePointsOrUvScale_AreOtherMeshes()
    {
        // Only the middle point of the three-point profile changes between calls.
        Vector2[] Profile(float mid) => new[] { new Vector2(2f, 0f), new Vector2(mid, 1f), new Vector2(1f, 2f) };
        var a = MeshFactory.Lathe(Profile(3f), 12);
        Assert.NotEqual(a.vertices, MeshFactory.Lathe(Profile(0.5f), 12).vertices);
        // The third argument changes only the UV scale, yet the UVs must differ.
        Assert.NotEqual(a.uv, MeshFactory.Lathe(Profile(3f), 12, 0.5f).uv);
    }

    [Fact]
    public void Jump_CarriesThePlayerToTheNextPlatform()
    {
        using var w = new World(1);
        w.Run(0.5f);
        // The route index of the start pad after settling.
        int first = w.RouteHere;
        var start = LevelLibrary.Get(1).Start;
        var next = w.course.Route[first + 1];
        Vector3 dir = Flat(next.top - start.top).normalized;
        // Turns the player to face the next platform along the flat heading.
        w.player.yaw = Quaternion.LookRotation(dir).eulerAngles.y;
        // how far the pad's edge is along that heading (the pad is a square turned by its yaw)
        var local = Quaternion.Euler(0, -start.yaw, 0) * dir;
        // The heading is turned into the pad's own frame, and the edge is the nearer of the two
        // half-size bounds. For a 5 m pad and a heading along local z: 2.5 / 1 = 2.5 against 2.5 /
        // 0.001 = 2500, so the edge is 2.5 m; Max stops a division by zero.
        float edge = Mathf.Min(start.size.x / 2 / Mathf.Max(1e-3f, Mathf.Abs(local.x)), start.size.y / 2 / Mathf.Max(1e-3f, Mathf.Abs(local.z)));
        w.stick.move = new Vector2(0, 1);
        bool jumped = false;
        // Landing counts only when the player is grounded on the very next route index.
        bool landed = w.Run(4f, () => w.RouteHere == first + 1, () =>
        {
            // Jumps once, 0.4 m before the edge along the heading; the flag stops a second press.
            if (!jumped && Vector3.Dot(Flat(w.player.transform.position - start.top), dir) > edge - 0.4f) { w.stick.jump = jumped = true; }
        });
        Assert.True(jumped);
        Assert.True(landed, $"at {w.player.transform.position}, inWater={w.player.inWater}");
        Assert.False(w.player.inWater);
        Assert.InRange(w.player.transform.position.y, next.top.y - 0.05f, next.top.y + 0.1f);
    }

    [Fact]
    public void MovingPlatform_CarriesThePlayerStandingOnIt()
    {
        using var w = new World(4);   // The Ferry: barges moving side to side
        var def = LevelLibrary.Get(4).platforms.First(p => p.motion == PMotion.Linear);
        // The deck's live transform, found through its route index.
        var deck = w.course.RouteTransform(w.course.RouteIndex(def));
        w.player.Teleport(deck.position + Vector3.up * 0.05f, 0f);
        // Lets the player settle onto the deck before the start positions are taken.
        w.Run(0.3f);
        Vector3 p0 = w.player.transform.position, d0 = deck.position;
        w.Run(1.5f);
        Vector3 moved = deck.position - d0;
        Assert.True(Flat(moved).magnitude > 0.8f, $"deck moved {moved}");
        Assert.True(w.player.grounded);
        Assert.Same(def, w.player.GroundTag.def);
        // The player's flat movement must match the deck's to within 0.1 m, so it was carried
        // along instead of left behind.
        Assert.True((Flat(w.player.transform.position - p0) - Flat(moved)).magnitude < 0.1f,
            $"player moved {w.player.transform.position - p0}, deck {moved}");
    }

    [Fact]
    public void HazardPush_ReachesThePlayer()
    {
        using var w = new World(9);   // Old Crane: a first sweeper
        // The first sweeper that belongs to level 9 among the hazards now active.
        var arm = w.course.ActiveHazards().OfType<SweeperHazard>().First(h => h.def.level == 9);
        // A spot 60% of the way out along the arm, in the arm's forward direction.
        var spot = arm.transform.position + arm.transform.forward * (arm.def.length * 0.6f);
        w.player.Teleport(spot + Vector3.up * 0.05f, 0f);
        int hits = 0;
        w.player.OnHazardHit += () => hits++;
        // The time for one full turn, taken as 360 / |speed|; with a speed of 90 that is 4 s, so
        // the run lasts one turn plus a second.
        float period = 360f / Mathf.Abs(arm.def.speed);
        Assert.True(w.Run(period + 1f, () => hits > 0), "the arm never reached the player");
        Assert.True(Flat(w.player.velocity).magnitude > 4f, $"velocity {w.player.velocity}");
        var push = arm.Push(spot);
        // The push the arm gives at that spot points the same way, horizontally, as the player's
        // new velocity.
        Assert.True(Vector3.Dot(Flat(w.player.velocity), Flat(push)) > 0f);
    }

    [Fact]
    public void MonsterVoice_TakesTheMonsterThroughACall()
    {
        using var w = new World(1);
        w.AddMonster();
        w.Run(0.5f);
        Assert.False(w.monster.Calling);
        // Asks for a call soon; false is the plain call, true the peek tested further down.
        w.voice.Soon(false);
        Assert.True(w.Run(2f, () => w.monster.Calling));
        Assert.False(w.monster.Peeking);
        var jaw0 = w.monster.jaw.localRotation;
        Assert.True(w.Run(5f, () => w.monster.ReadyToSpeak), w.voice.Describe());
        Assert.True(Quaternion.Angle(jaw0, w.monster.jaw.localRotation) < 0.01f);   // silent while it turned
        Assert.True(w.Run(0.5f, () => Quaternion.Angle(jaw0, w.monster.jaw.localRotation) > 1f), "the jaw did not move with the line");
        Assert.Contains("speaking call", w.voice.Describe());
        Assert.True(w.Run(4f, () => !w.monster.Calling), w.voice.Describe());
        Assert.Contains("calls=1", w.voice.Describe());
        // After a finished call the monster can start a call again, yet the voice does not start
        // one within the next 10 s.
        Assert.True(w.monster.CanStartCall);
        Assert.False(w.Run(10f, () => w.monster.Calling));   // the next one waits its turn
    }

    static bool InView(Camera cam, Vector3 p)
    {
        var v = cam.WorldToViewportPoint(p);
        // In front of the camera (z > 0) and strictly inside the 0 to 1 viewport square.
        return v.z > 0f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f;
    }

    [Fact]
    public void Monster_IsPutBackWhereTheCameraDoesNotSeeIt()
    {
        using var w = new World(1);
        w.AddMonster();   // Calm places it out of view
        var m = w.monster.transform.position;
        // Calm leaves the monster at wading depth below the surface.
        Assert.Equal(-MonsterAI.WadeDepth, m.y, 3);
        // Checks the heights 0, 3.5 and 7 m above the monster's spot, so no part of a standing
        // body is on screen.
        for (float h = 0f; h <= 7f; h += 3.5f) Assert.False(InView(w.cam, new Vector3(m.x, h, m.z)), $"seen at {m}");
        // The spot is also at least 3.5 m from every platform.
        Assert.True(w.course.NearestPlatform(m, out _) >= 3.5f);
    }

    [Fact]
    public void Voice_WaitsWhileNotAllowed_AndInterruptSilencesItAtOnce()
    {
        using var w = new World(1);
        w.AddMonster();
        bool allowed = false;
        // Replaces World's rule, so the test decides when the voice may start.
        w.voice.allowed = () => allowed;
        w.voice.Soon(false);
        Assert.False(w.Run(3f, () => w.monster.Calling));
        allowed = true;
        Assert.True(w.Run(6f, () => w.monster.ReadyToSpeak && w.voice.Describe().Contains("speaking")));
        w.Run(0.3f);
        var jaw = w.monster.jaw.localRotation;
        w.voice.Interrupt();
        // One frame is enough for the jaw to stop after an interrupt.
        w.Run(1f / 60f);
        Assert.True(Quaternion.Angle(jaw, w.monster.jaw.localRotation) < 0.01f);   // the jaw stopped with the voice
        Assert.Contains("interrupts=1", w.voice.Describe());
        Assert.True(w.Run(4f, () => !w.monster.Calling));   // the monster closes its own phase
        // An interrupted call is not counted as a finished one.
        Assert.Contains("calls=0", w.voice.Describe());
        Assert.False(w.Run(10f, () => w.monster.Calling));
    }

    [Fact]
    public void Voice_Peek_RisesInFrontOfTheCamera_AndSinksAfterItsLine()
    {
        using var w = new World(1);
        w.AddMonster();
        w.voice.Soon(true);
        Assert.True(w.Run(20f, () => w.monster.Peeking), w.voice.Describe());
        // Peeks counts this as the monster's first peek.
        Assert.Equal(1, w.monster.Peeks);
        Assert.True(w.Run(5f, () => w.monster.ReadyToSpeak), w.voice.Describe());
        var at = w.monster.transform.position;
        // Tested at camera height, so the spot is on screen where the camera looks.
        Assert.True(InView(w.cam, new Vector3(at.x, w.cam.transform.position.y, at.z)), $"peeking at {at}");
        Assert.True(Flat(at - w.cam.transform.position).magnitude < 10f);
        Assert.True(w.Run(8f, () => !w.monster.Calling), w.voice.Describe());
        Assert.Contains("calls=1", w.voice.Describe());
        // After its line the monster has sunk back to wading depth or lower.
        Assert.True(w.monster.transform.position.y <= -MonsterAI.WadeDepth);
    }

    [Fact]
    public void Voice_PlaysItsClipThroughGameAudio_AtTheVoiceVolume_ForTheClipsLength()
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "braririo-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        // A fresh data folder, as in SaveTests, so Store reads no files left by other tests.
        Application.persistentDataPath = dir;
        Store.Load();
        Store.Settings.masterVolume = 1f;
        Store.Settings.monsterVoiceVolume = 0.5f;
        using var w = new World(1);
        var assets = ScriptableObject.CreateInstance<GameAssets>();
        // Every voice line gets a 1.2 s clip, whichever line the voice picks.
        assets.clips = VoiceLines.All.Select(l => new NamedClip { name = l.clip, clip = new AudioClip { length = 1.2f } }).ToArray();
        var audio = new GameObject("Audio");
        audio.transform.SetParent(w.root.transform, false);
        audio.AddComponent<GameAudio>().Init(assets, w.cam.transform);
        w.AddMonster();
        // Exactly one audio source named "Voice" must exist under the monster.
        var source = w.monster.GetComponentsInChildren<AudioSource>().Single(s => s.name == "Voice");
        w.voice.Soon(false);
        Assert.True(w.Run(8f, () => w.monster.ReadyToSpeak));
        w.Run(1f / 60f);
        Assert.True(source.isPlaying);
        Assert.InRange(source.volume, 0.3f, 0.5f);   // the voice category, not the monster's or the master's
        float t0 = Time.time;
        Assert.True(w.Run(3f, () => !w.monster.Calling));
        // The call ends 1.0 to 1.3 s after speaking starts, which fits the 1.2 s clip.
        Assert.InRange(Time.time - t0, 1.0f, 1.3f);
        Assert.Contains("calls=1", w.voice.Describe());
        // Clears the static GameAudio instance so later tests do not find this one.
        GameAudio.I = null;
    }

    [Fact]
    public void Course_StreamsSectionsAroundTheFocus_AndTearsFarOnesDown()
    {
        using var w = new World(1);
        w.Run(0.2f);
        var first = w.course.transform.Find("Level 001 First Steps");
        // Unity's bool conversion is true only while the section object exists.
        Assert.True(first);
        Assert.Equal(4, w.course.SectionsBuilt);   // 1 (there is no level 0) and 2..4 ahead, one per frame
        // Moves the focus to level 20; sections are then built and trimmed by the ticks below.
        w.course.Focus(20, false);
        for (int i = 0; i < 5; i++) w.course.Tick(0.01f);   // 20..23 and 19, one per tick
        w.course.Tick(0.01f);                               // then the trim
        w.Run(1f / 60f);
        // The level 1 section has been destroyed, so the same reference now tests false.
        Assert.False(first);
        Assert.Equal(5, w.course.SectionsBuilt);
        Assert.NotNull(w.course.RouteTransform(w.course.RouteIndex(LevelLibrary.Get(21).Start)));
        // Level 2 was trimmed, so its start has no live transform, while level 21 inside the new
        // window has one.
        Assert.Null(w.course.RouteTransform(w.course.RouteIndex(LevelLibrary.Get(2).Start)));
    }
}
