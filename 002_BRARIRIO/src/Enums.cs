/*
 * Declares the shared enumerations Zone, Phase, PKind, PMotion and OKind used across the game.
 */
namespace BRARIRIO
{
    /// <summary>
    /// WorldEnvironment.Pal gives Maw, like any unlisted value, the default palette.
    /// </summary>
    public enum Zone { Docks, Ruins, Walkways, Maintenance, Facility, Machinery, Drowned, Maw }
    public enum Phase { Boot, Menu, Playing, Paused, Dying, Transition, Victory }
    public enum PKind { Slab, Round, Grate, Beam, Raft, Buoy, Container, Crumble, Sink, Start, Finish,
                        Pipe, Barge, Conveyor, Bounce, Tilt, Slick, Vanish, Disk, Swing, Plank }
    public enum PMotion { None, Linear, Circle, Bob, Swing, Spin, Tilt, Vanish }
    public enum OKind { Sweeper, Pendulum, Piston, Roller, Dropper, Wind, Hand }

}
