using UnityEngine;

namespace BRARIRIO
{
    /// <summary>Progress marker along the route; index is its place in order.</summary>
    public class RouteMarker : MonoBehaviour { public int index; }
}
