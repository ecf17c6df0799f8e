using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// Plays the course the way a person would. It reads what is around it and
    /// what is coming toward it, then decides the same two things a finger on a
    /// stick decides: which way to walk, and whether to jump.
    ///
    /// It cannot do anything the stick cannot do, and it never gets told where a
    /// safe spot is. If a bit of course is unwinnable it will still be unwinnable,
    /// and that is the whole point - this is the thing we compare people against.
    ///
    /// Jump geometry is computed from the player's actual jump and sprint, not
    /// measured from where it happens to land, so it behaves on flat ground, on a
    /// slope, on disappearing ground and on a platform that has just moved.
    /// </summary>
    public class Autopilot : IIntentSource
    {
        public int target = 1; // first section not yet reached
        public bool enabledRun;
        public CourseRuntime level;

        private string _last = "";
        private int _on = -1;
        private int _lastFocus = -1;
        private string _blocker = "";
        public int jumps, waits;
        private float _settle;
        private int _bounceSeen;

        /// <summary>What the autopilot is doing right now, for diagnostics:
        /// which branch ran is the answer to "it stepped at the jump".</summary>
        public string Describe()
        {
            if (!enabledRun) return "off";
            return $"target={target} on={_on} jumps={jumps} waits={waits} {_last}";
        }

        public void Reset()
        {
            target = 1;
            jumps = waits = 0;
        }

        /// <summary>Will a hazard have the spot `p` by the time the player
        /// gets there?</summary>
        private bool Threatened(Vector3 p, float horizon, float from = 0)
        {
            foreach (var h in level.ActiveHazards())
                for (float t = from; t <= horizon; t += 0.15f)
                    if (h.Threatens(p, level.clock + t))
                    {
                        _blocker = h.def.kind.ToString();
                        return true;
                    }
            return false;
        }

        /// <summary>Where on a target platform to aim. The middle, unless an arm
        /// sweeps the middle and it can stand somewhere that does not.</summary>
        private Vector3 AimPoint(PlatformDef def, Vector3 centre, Vector3 from)
        {
            foreach (var h in level.ActiveHazards())
            {
                if (!(h is SweeperHazard)) continue;
                // only when it actually covers this platform
                var delta = h.transform.position - centre;
                delta.y = 0;
                if (delta.magnitude > 0.8f) continue;
                var d = from - centre;
                d.y = 0;
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                // Far enough out that the arm hasn't reached it when the player is
                // there, not out near the rim where there's nothing to jump onto.
                float r = Mathf.Clamp(Mathf.Min(def.size.x, def.size.y) * 0.30f, 0.7f, 1.6f);
                return centre + d.normalized * r;
            }
            return centre;
        }

        private bool SweptSoon(Vector3 p)
        {
            // A real person doesn't respond to every passing arm - you read its
            // rhythm and jump when it's nearly there.
            foreach (var h in level.ActiveHazards())
            {
                if (!(h is SweeperHazard)) continue;
                if (h.Threatens(p, level.clock + 0.12f) || h.Threatens(p, level.clock + 0.22f))
                    if (!h.Threatens(p, level.clock)) return true;
            }
            return false;
        }

        // Time for a shot starting with vertical speed vy0 to come down to height
        // `h`. Gravity is constant, so once we've picked the height this is one
        // sqrt and nothing more.
        private static float FlightTime(float h, float vy0)
        {
            float g = PlayerMotor.Gravity;
            float fl = g * 1.12f;
            float t = Mathf.Max(0, vy0 / g);
            float d = (vy0 > 0 ? vy0 * vy0 / (2 * g) : 0) - h;
            if (d <= 0) return -1;
            float v = vy0 < 0 ? -vy0 : 0;
            float tFall = (-v + Mathf.Sqrt(v * v + 2 * fl * d)) / fl;
            return t + tFall;
        }

        private Vector2 ToLocal(PlayerMotor m, Vector3 worldWish)
        {
            var local = Quaternion.Euler(0, -m.yaw, 0) * worldWish;
            var v = new Vector2(local.x, local.z);
            return v.sqrMagnitude > 1 ? v.normalized : v;
        }

        public PlayerIntent Read(PlayerMotor m, float dt)
        {
            var it = new PlayerIntent();
            var route = level.Route;
            if (route.Count < 2) return it;

            // aim one section ahead of wherever we are; if that stopped being
            // true behind our back, start over from there. "Is the focus there"
            // says nothing while _on == -1, which is exactly the nothing-winnable
            // case that needs the restart.
            if (_lastFocus != level.focus && _on < 0)
                target = level.RouteIndex(level.def.Start) + 1;
            _lastFocus = level.focus;
            target = Mathf.Clamp(target, 1, route.Count - 1);

            int here = level.RouteIndexOf(m.groundCollider);

            // a bounce carries it onto a section without it ever standing there
            if (m.bounces != _bounceSeen)
            {
                _bounceSeen = m.bounces;
                int bounced = level.RouteIndexOf(m.lastBounce);
                if (bounced >= 0)
                {
                    _on = bounced;
                    target = Mathf.Min(bounced + 1, route.Count - 1);
                }
            }
            if (here >= 0 && m.grounded)
            {
                // just landed on a new section: let it settle before going on
                if (here != _on) _settle = 0.12f;
                _on = here;
                target = Mathf.Min(here + 1, route.Count - 1);
            }

            var cur = route[target];
            var curT = level.RouteTransform(target);
            if (curT == null)
            {
                _last = "waiting for the section";
                return it;
            }

            // Where we are heading: the middle of the platform, unless an arm is
            // working over the middle and it can stand somewhere that isn't.
            var fromPos = m.transform.position;
            var aim = AimPoint(cur, curT.position, fromPos);
            var toAim = new Vector3(aim.x - fromPos.x, 0, aim.z - fromPos.z);
            float distToAim = toAim.magnitude;
            var worldWish = distToAim > 0.01f ? toAim / distToAim : Quaternion.Euler(0, m.yaw, 0) * Vector3.forward;

            // Turn by the angle to the target, not to a fixed camera height. A
            // fixed pitch target read as hundreds of degrees of error the moment a
            // jump carried the player off a ledge, so the look swung away from the
            // jump and it failed. This closes on the heading alone and never asks
            // for anything the player can't already do.
            float yawErr = Mathf.DeltaAngle(m.yaw, Quaternion.LookRotation(worldWish).eulerAngles.y);
            float clampedYaw = Mathf.Clamp(yawErr, -900 * dt, 900 * dt);
            // and pitch toward horizontal, so it is looking along its travel
            // rather than at the sky
            float pitchErr = 6f - m.pitch;
            it.look = new Vector2(clampedYaw, pitchErr * 0.1f);

            void Walk()
            {
                it.move = ToLocal(m, worldWish);
            }

            if (m.inWater)
            {
                Walk();
                it.jumpPressed = true;
                _last = "swim";
                return it;
            }

            var horiz = new Vector3(m.velocity.x, 0, m.velocity.z);

            // -----------------------------------------------------------------
            // airborne: either land it or stop failing on purpose
            // -----------------------------------------------------------------
            if (!m.grounded)
            {
                // Work out where this shot lands and how long it takes, then go
                // there - on foot, and only sprint when the landing point is more
                // than a run away. It is allowed to walk a gap that the sprint
                // would only just reach.
                //
                // Measuring the landing point off the player's own heading cannot
                // turn around, so the moment a jump carried it past the rim it
                // decided the shot had no distance left and went sideways. This
                // looks at where the shot ends, so it holds whichever way it is
                // actually travelling.
                float h = aim.y - fromPos.y;
                float t = FlightTime(h, m.velocity.y);
                var endXZ = t > 0.03f ? toAim / t : toAim.normalized * (t < 0 ? PlayerMotor.SprintSpeed : horiz.magnitude);
                // never ask for more than a sprint
                if (endXZ.magnitude > PlayerMotor.SprintSpeed) endXZ = endXZ.normalized * PlayerMotor.SprintSpeed;
                it.sprint = endXZ.magnitude > PlayerMotor.WalkSpeed;
                float cap = it.sprint ? PlayerMotor.SprintSpeed : PlayerMotor.WalkSpeed;
                it.move = ToLocal(m, endXZ / cap);
                _last = $"air t={t:F2}";
                return it;
            }

            // -----------------------------------------------------------------
            // grounded: read the flight for THIS platform, and NEVER take a
            // bigger run at it, so it lands where it was aimed.
            //
            // A longer run doesn't fix a short flight - it makes it jump earlier,
            // which carries it further, and caps at a hop it can never clear.
            // -----------------------------------------------------------------
            if (here < 0 || here == target)
            {
                it.move = ToLocal(m, worldWish * 0.5f);
                _last = "to centre";
                return it;
            }

            if (SweptSoon(fromPos))
            {
                it.jumpPressed = true;
                jumps++;
                _last = "jump the arm";
                return it;
            }
            if (_settle > 0)
            {
                _settle -= dt;
                _last = "settle";
                return it;
            }
            var from = route[here];
            var fromT = level.RouteTransform(here);
            if (fromT == null) return it;

            // Where the shot comes down: the near part of the platform, short of
            // the aim point.
            var landAt = aim - worldWish * Mathf.Max(0, Mathf.Min(distToAim - 0.5f, cur.size.y * 0.5f - 0.9f));

            // Something in the way just ahead, or over the landing spot by the
            // time it gets there: hold.
            if (Threatened(fromPos + worldWish * 0.8f, 0.7f)
                || Threatened(landAt, 1f, 0.35f))
            {
                waits++;
                _last = "hazard " + _blocker;
                // back off when it is coming for the spot it stands on
                if (Threatened(fromPos, 0.5f)) it.move = ToLocal(m, -worldWish * 0.8f);
                return it;
            }

            float distFlat = LevelValidator.PolyDistance(LevelValidator.Footprint(from, fromT.position - from.top),
                                                         LevelValidator.Footprint(cur, curT.position - cur.top));
            float rise = aim.y - fromPos.y;
            float reach = LevelValidator.Reach(rise, PlayerMotor.SprintSpeed, -1f);
            bool canCrossFromHere = distFlat <= reach * 0.82f;

            // how much of the takeoff run is still ahead of the player
            float lead = 0;
            for (float dd = 0.1f; dd < 8; dd += 0.1f)
                if (!Physics.Raycast(fromPos + worldWish * dd + Vector3.up * 0.4f, Vector3.down, 1, -1, QueryTriggerInteraction.Ignore))
                { lead = dd; break; }

            if (!canCrossFromHere)
            {
                // Too far to clear from here: creep up to the edge and hold.
                waits++;
                _last = $"wait gap={distFlat:F1}";
                it.move = lead > 0.9f ? ToLocal(m, worldWish * 0.5f) : Vector2.zero;
                return it;
            }

            // -----------------------------------------------------------------
            // at the takeoff: line up, then go. Only the turning still happens
            // here - it has to face the way it jumps.
            // -----------------------------------------------------------------
            if (Mathf.Abs(yawErr) > 25f)
            {
                _last = "turn";
                return it;
            }

            // Launch at the speed the flight needs, so the shot lands where it was
            // aimed instead of overshooting as far as the player can run.
            float tJump = FlightTime(rise, PlayerMotor.JumpVelocity);
            // from the edge to the point it is jumping at, a touch past it
            float needFrom = Mathf.Max(0.5f, distToAim - lead + 0.3f);
            float need = tJump > 0 ? needFrom / tJump : PlayerMotor.SprintSpeed;
            // A little over the exact figure - under-jumping is what made it miss.
            need = Mathf.Clamp(need * 1.05f, 2.5f, PlayerMotor.SprintSpeed);
            it.sprint = need > PlayerMotor.WalkSpeed;
            it.move = ToLocal(m, worldWish * (need / (it.sprint ? PlayerMotor.SprintSpeed : PlayerMotor.WalkSpeed)));
            if (lead < 0.45f && horiz.magnitude > need * 0.8f)
            {
                it.jumpPressed = true;
                jumps++;
                _last = $"jump gap={distFlat:F1} need={need:F1}";
            }
            else _last = $"run edge={lead:F1} need={need:F1}";
            return it;
        }
    }
}
