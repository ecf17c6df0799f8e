/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the balls. A BallSpot is a place where a
 * ball lies (dormant); BallService promotes a spot to a live Ball, collects balls into the hand
 * vacuum and delivers them to the rooms' pits. All state sits in the interop slot store, so a
 * wrapper built from an object's pointer reaches the same values.
 */
using System;
using System.Collections.Generic;
using TwoPixels.Room;
using TwoPixels.Services.Skill;
using UnityEngine;

namespace TwoPixels.Ball
{
    public enum BallDepositChannel { HandVacuum }

    /// <summary>A live ball: a GameObject with a collider and a body, standing for a spot.</summary>
    public class Ball : MonoBehaviour
    {
        public Ball() { }
        public Ball(IntPtr pointer) : base(pointer) { }

        public bool IsActive { get => Get<bool>(); set => Set(value); }
        public Rigidbody Body { get => Get<Rigidbody>(); set => Set(value); }
        public BallSpot Spot { get => Get<BallSpot>(); set => Set(value); }
    }

    /// <summary>A place where a ball lies; Instance is the live ball while it is promoted.</summary>
    public class BallSpot : Il2CppSystem.Object
    {
        public BallSpot() { }
        public BallSpot(IntPtr pointer) : base(pointer) { }

        public Vector3 Position { get => Get<Vector3>(); set => Set(value); }
        public Vector3 HomePosition { get => Get<Vector3>(); set => Set(value); }
        public bool Pinned { get => Get<bool>(); set => Set(value); }
        public RoomObject Room { get => Get<RoomObject>(); set => Set(value); }
        public int Index { get => Get<int>(); set => Set(value); }

        // The interop names of the auto-property backing fields; the properties read the same store.
        public bool _IsCollected_k__BackingField { get => Get<bool>(); set => Set(value); }
        public Ball _Instance_k__BackingField { get => Get<Ball>(); set => Set(value); }
        public bool IsCollected => _IsCollected_k__BackingField;
        public Ball Instance => _Instance_k__BackingField;

        public void Setup(Vector3 position, bool pinned, Vector3 homePosition, RoomObject room, int index)
        {
            Position = position;
            Pinned = pinned;
            HomePosition = homePosition;
            Room = room;
            Index = index;
        }
    }

    public class BallService : MonoBehaviour
    {
        internal const int BallLayerIndex = 8;
        internal const string CapacitySkill = "handvac_capacity";

        public BallService()
        {
            BallRadius = 0.12f;
            ballLayer = 1 << BallLayerIndex;
            TankCapacity = 200;
            ActiveBalls = new List<Ball>();
        }

        public BallService(IntPtr pointer) : base(pointer) { }

        public bool IsInitialized { get => Get<bool>(); set => Set(value); }
        public float BallRadius { get => Get<float>(); set => Set(value); }
        public LayerMask ballLayer { get => Get<LayerMask>(); set => Set(value); }
        public int CarriedBalls { get => Get<int>(); set => Set(value); }
        public int TankBalls { get => Get<int>(); set => Set(value); }
        public int TankCapacity { get => Get<int>(); set => Set(value); }
        public float SurfaceTop { get => Get<float>(); set => Set(value); }
        public List<Ball> ActiveBalls { get => Get<List<Ball>>(); set => Set(value); }

        /// <summary>20 balls, plus 10 per level of the hand vacuum's capacity skill.</summary>
        public int CarryCapacity
        {
            get
            {
                var skills = UnityEngine.Object.FindAnyObjectByType<SkillService>();
                return 20 + 10 * (skills != null ? skills.LevelOf(CapacitySkill) : 0);
            }
        }

        /// <summary>The player's room first, then every room in order.</summary>
        private static IEnumerable<BallPit> Pits()
        {
            var rooms = UnityEngine.Object.FindAnyObjectByType<RoomService>();
            if (rooms == null) yield break;
            var first = rooms.PlayerRoom;
            if (first != null) foreach (var p in first.ballPits) yield return p;
            foreach (var r in rooms.Rooms)
                if (r != first) foreach (var p in r.ballPits) yield return p;
        }

        public bool AllPitsFull
        {
            get
            {
                foreach (var p in Pits()) if (!p.IsFull && !p.IsDemoLocked) return false;
                return true;
            }
        }

        public void PromoteBall(BallSpot spot)
        {
            if (spot == null || spot.IsCollected) return;
            var cur = spot.Instance;
            if (cur != null && cur.IsActive) return;
            var go = new GameObject("Ball") { layer = BallLayerIndex };
            if (spot.Room != null) go.transform.SetParent(spot.Room.transform, false);
            go.transform.position = spot.Position;
            go.AddComponent<SphereCollider>().radius = BallRadius;
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            var ball = go.AddComponent<Ball>();
            ball.Body = rb;
            ball.Spot = spot;
            ball.IsActive = true;
            spot._Instance_k__BackingField = ball;
            ActiveBalls.Add(ball);
        }

        public void RemoveActive(Ball ball)
        {
            if (ball == null) return;
            ActiveBalls.Remove(ball);
            ball.IsActive = false;
        }

        public void ReleaseBallInstance(Ball ball)
        {
            if (ball == null) return;
            ActiveBalls.Remove(ball);
            var spot = ball.Spot;
            if (spot != null && spot._Instance_k__BackingField?.Pointer == ball.Pointer)
                spot._Instance_k__BackingField = null;
            UnityEngine.Object.Destroy(ball.gameObject);
        }

        /// <summary>Takes the spot out of play: a ball still standing for it is released.</summary>
        public void RemoveDormant(BallSpot spot)
        {
            var b = spot?.Instance;
            if (b != null) { RemoveActive(b); ReleaseBallInstance(b); }
        }

        /// <summary>Into the hand vacuum while it has room: the spot counts as collected.</summary>
        public bool CollectBall(Ball ball)
        {
            if (ball == null || CarriedBalls >= CarryCapacity) return false;
            var spot = ball.Spot;
            CarriedBalls++;
            RemoveActive(ball);
            ReleaseBallInstance(ball);
            if (spot != null)
            {
                spot._IsCollected_k__BackingField = true;
                spot.Room?.NotifyBallCollected();
            }
            return true;
        }

        /// <summary>Puts count balls (one when count &lt;= 0) into the first pits with room; false when none took any.</summary>
        public bool DeliverCountToPit(BallDepositChannel channel, int count)
        {
            int want = count <= 0 ? 1 : count, done = 0;
            foreach (var p in Pits())
            {
                if (done >= want) break;
                if (p.IsFull || p.IsDemoLocked) continue;
                int add = Math.Min(want - done, p.MaximumBallAmount - p.BallAmount);
                p.BallAmount += add;
                done += add;
            }
            return done > 0;
        }

        public void RelocateSpot(BallSpot spot, Vector3 position, bool moveInstance)
        {
            spot.Position = position;
            var b = spot.Instance;
            if (moveInstance && b != null) b.transform.position = position;
        }

        /// <summary>True when the point lies inside solid geometry (any non-trigger collider but the balls).</summary>
        public static bool IsWedgedInGeometry(Vector3 point) =>
            Physics.CheckSphere(point, 0.01f, ~(1 << BallLayerIndex), QueryTriggerInteraction.Ignore);

        public void RaiseSurfaceTop(Vector3 point)
        {
            if (point.y > SurfaceTop) SurfaceTop = point.y;
        }
    }
}
