using UnityEngine;

namespace BRARIRIO
{
    // ═══════════ ENUMS ═══════════════════════════════════════════════════════

    public enum Zone
    {
        Meadow,   // rafts, sweepers, belts
        Cave,     // darker; grates
        Ruin,     // crumble platforms
        Factory,  // pistons, rollers, bounce pads
        Skies     // wind zones, lifts
    }

    public enum PKind
    {
        Start,      // level start pad
        Slab,       // plain solid platform
        Wide,       // oversized deck
        Round,      // stepping disc
        Raft,       // floats on the river
        Buoy,       // round float
        Narrow,     // precision landing
        Beam,       // thin log bridge
        Plank,      // plank crossing
        Grate,      // grating
        Crate,      // crate
        Log,        // log raft, short
        Barge,      // small barge
        Container,  // shipping container
        Pipe,       // large round pipe
        Sink,       // sinking pad
        Swing,      // plank on swing ropes
        Conveyor,   // belt
        Bounce,     // bounce pad
        Crumble,    // falling slab
        Tilt,       // tilting board
        Slick,      // ice plank, low friction
        Disk,       // rotating turntable plate
        Finish      // goal platform
    }

    public enum PMotion
    {
        None,       // rock solid
        Linear,     // slide along a line
        Circle,     // orbit a point
        Bob,        // vertical only
        Spin,       // yaw only
        Tilt,       // X/Z tilt board
        Vanish,     // periodic vanishing platform
        Swing       // rope-hung plank
    }
}
