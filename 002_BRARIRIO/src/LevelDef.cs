using System.Collections.Generic;
using UnityEngine;

namespace BRARIRIO
{
    // ── Pure data. Everything here is plain enough to JSON-round-trip so the
    // level generator, the validator and a human can all read the exact same
    // description of a level. ──────────────────────────────────────────────────

    /// <summary>One walkable thing in a level.</summary>
    /// <remarks>
    /// Every platform is an axis-aligned box seen from above: a top, a
    /// footprint (x and z) and a yaw. What a platform *means* is carried by
    /// <see cref="kind"/> and <see cref="motion"/>, and they are kept
    /// independent on purpose. A raft may be still or swinging or orbiting; a
    /// platform may be solid or bounce or crumble.
    /// </remarks>
    [System.Serializable]
    public class PlatformDef
    {
        public PKind kind;
        /// <summary>World position of the WALKING SURFACE, not the centre.</summary>
        /// <remarks>Surface not centre so a thin platform and a thick one both
        /// start a jump from exactly where the player is standing.</remarks>
        public Vector3 top;
        /// <summary>Footprint on x and z. For Round kinds x is the diameter.</summary>
        public Vector2 size;
        /// <summary>Yaw about Y.</summary>
        public float yaw;

        public PMotion motion = PMotion.None;
        /// <summary>Displacement at phase 1 (deg/s in x for Spin).</summary>
        public Vector3 offset;
        /// <summary>Seconds for a full cycle.</summary>
        public float period = 4f;
        /// <summary>0..1 start phase.</summary>
        public float phase;

        /// <summary>Level this belongs to.</summary>
        public int level;
        /// <summary>Part of the route. False for side platforms.</summary>
        public bool route = true;

        public float Thickness
        {
            get
            {
                switch (kind)
                {
                    case PKind.Container: return 2.6f;
                    case PKind.Buoy: return 1.2f;
                    case PKind.Pipe: return 0.9f;
                    case PKind.Bounce: return 0.45f;
                    case PKind.Raft: case PKind.Sink: case PKind.Plank: return 0.35f;
                    case PKind.Grate: case PKind.Barge: case PKind.Conveyor: case PKind.Swing: return 0.3f;
                    case PKind.Beam: return 0.4f;
                    case PKind.Disk: return 0.5f;
                    default: return 0.6f;
                }
            }
        }

        /// <summary>Floats on water.</summary>
        public bool Floats => kind == PKind.Raft || kind == PKind.Buoy || kind == PKind.Sink || kind == PKind.Barge;
        /// <summary>The rim is round regardless of <see cref="size"/>.</summary>
        public bool Round => kind == PKind.Round || kind == PKind.Buoy || kind == PKind.Pipe || kind == PKind.Disk;
        /// <summary>True if this platform can end up where the guide no longer points.</summary>
        public bool Moves => motion == PMotion.Linear || motion == PMotion.Circle || motion == PMotion.Swing;

        /// <summary>Relative friction. 1 = normal, 0.12 = ice.</summary>
        public float friction = 1f;
        /// <summary>Boost applied to the player standing on a Bounce pad.</summary>
        public float bounce;
        /// <summary>Belt speed. Negative reverses. Only read when kind == Conveyor.</summary>
        public float conveyor;
        /// <summary>0..1: opaque → vanished. Meaningful for Vanish.</summary>
        public float onFraction = 0.6f;
        /// <summary>True = conveyor runs along local X; false = along Z.</summary>
        public bool conveyorSide;
    }

    [System.Serializable]
    public class ObstacleDef
    {
        public OKind kind;
        public Vector3 pos;
        public float yaw;
        /// <summary>Arm / swing / rail length.</summary>
        public float length;
        /// <summary>Full cycle seconds, or deg/s for Sweeper.</summary>
        public float speed;
        /// <summary>Drop height for Dropper.</summary>
        public float height;
        public float phase;
        public Vector3 size;
        public int level;
        /// <summary>Sweeper: arms around the circle.</summary>
        public int arms = 1;
        /// <summary>Wind strength; its sign picks the side it blows to.</summary>
        public float strength = 2f;
    }

    /// <summary>Everything needed to rebuild a level from scratch.</summary>
    [System.Serializable]
    public class LevelDef
    {
        public int number;            // 1..100
        public string name;
        public string identity;       // one human sentence: what makes this one different
        public Zone zone;
        /// <summary>World yaw the route runs along at spawn: the guide's start direction.</summary>
        public float startYaw;
        public Bounds bounds;
        public List<PlatformDef> platforms = new List<PlatformDef>();
        public List<ObstacleDef> obstacles = new List<ObstacleDef>();

        public PlatformDef Start => platforms[0];
        public PlatformDef Finish => platforms.Find(p => p.kind == PKind.Finish);
        public Vector3 SpawnPoint => Start.top + Vector3.up * 0.05f;
    }
}
