using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// A moving hazard (sweepers, pendulums, pistons, rollers…).
    /// </summary>
    public enum OKind { Sweeper, Pendulum, Piston, Hand, Roller, Dropper, Wind }
}
