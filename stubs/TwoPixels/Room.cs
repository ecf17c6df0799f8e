/*
 * STAND-IN for the TwoPixels game the plug-in runs in: the rooms. Each RoomObject holds its baked
 * ball spots, its pits and an isolation volume; RoomService knows the rooms and which one the
 * player stands in. Counts are computed from the current spot array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TwoPixels.Ball;
using TwoPixels.Player;
using TwoPixels.UserInterfaces.HUD;
using UnityEngine;

namespace TwoPixels.Room
{
    public class RoomService : MonoBehaviour
    {
        public RoomService() { Rooms = new List<RoomObject>(); }
        public RoomService(IntPtr pointer) : base(pointer) { }

        public bool IsInitialized { get => Get<bool>(); set => Set(value); }
        public List<RoomObject> Rooms { get => Get<List<RoomObject>>(); set => Set(value); }

        /// <summary>The room whose bounds hold the player, or null (no player, or between rooms).</summary>
        public RoomObject PlayerRoom
        {
            get
            {
                if (PersistentPlayer.Instance == null) return null;
                var p = PlayerPosition();
                foreach (var r in Rooms) if (r != null && r.Contains(p)) return r;
                return null;
            }
        }

        /// <summary>The room nearest to the player.</summary>
        public RoomObject FindPlayerRoom()
        {
            var p = PlayerPosition();
            RoomObject best = null;
            float bd = float.MaxValue;
            foreach (var r in Rooms)
            {
                if (r == null) continue;
                float d = (r.transform.position - p).sqrMagnitude;
                if (d < bd) { bd = d; best = r; }
            }
            return best;
        }

        public static Vector3 PlayerPosition()
        {
            var p = PersistentPlayer.Instance;
            return p != null ? p.transform.position : Vector3.zero;
        }
    }

    public class RoomObject : MonoBehaviour
    {
        /// <summary>A room is 30 x 30 units around its transform, from 1 below the floor to 8 above.</summary>
        internal const float HalfSize = 15f, Height = 8f;

        public RoomObject()
        {
            _ballSpots = new Il2CppReferenceArray<BallSpot>(0L);
            ballPits = new List<BallPit>();
            _isolationVolumes = new List<IsolationVolume>();
        }

        public RoomObject(IntPtr pointer) : base(pointer) { }

        public string roomId { get => Get<string>(); set => Set(value); }
        public Il2CppReferenceArray<BallSpot> _ballSpots { get => Get<Il2CppReferenceArray<BallSpot>>(); set => Set(value); }
        public List<BallPit> ballPits { get => Get<List<BallPit>>(); set => Set(value); }
        public List<IsolationVolume> _isolationVolumes { get => Get<List<IsolationVolume>>(); set => Set(value); }
        public string RoomNameLocaTable => "Rooms";
        public string RoomNameLocaKey => "room_" + roomId?.ToLowerInvariant();

        public int TotalBallCount
        {
            get
            {
                int n = 0;
                var spots = _ballSpots;
                if (spots != null) foreach (var s in spots) if (s != null) n++;
                return n;
            }
        }

        public int CollectedBallCount
        {
            get
            {
                int n = 0;
                var spots = _ballSpots;
                if (spots != null) foreach (var s in spots) if (s != null && s.IsCollected) n++;
                return n;
            }
        }

        /// <summary>Tells the progress HUD; the count itself comes from the spots.</summary>
        public void NotifyBallCollected()
        {
            var hud = UnityEngine.Object.FindAnyObjectByType<ProgressHUD>();
            if (hud != null) hud.OnRoomBallCollected(this);
        }

        /// <summary>What the slot file keeps of this room, taken from the spot array as it is now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RoomSaveData GetSaveData()
        {
            var data = new RoomSaveData { RoomId = roomId };
            var spots = _ballSpots;
            if (spots != null)
                for (int i = 0; i < spots.Length; i++)
                {
                    if (spots[i] == null) continue;
                    data.Count++;
                    if (spots[i].IsCollected) data.Collected.Add(i);
                }
            foreach (var p in ballPits) data.Pits.Add(p.BallAmount);
            return data;
        }

        internal bool Contains(Vector3 p)
        {
            var c = transform.position;
            return Math.Abs(p.x - c.x) <= HalfSize && Math.Abs(p.z - c.z) <= HalfSize && p.y >= c.y - 1f && p.y <= c.y + Height;
        }
    }

    /// <summary>The saved form of a room: its spot count, the indices of collected spots, the pit fill.</summary>
    public class RoomSaveData
    {
        public string RoomId { get; set; }
        public int Count { get; set; }
        public List<int> Collected { get; set; } = new List<int>();
        public List<int> Pits { get; set; } = new List<int>();
    }

    public class BallPit : MonoBehaviour
    {
        public BallPit() { }
        public BallPit(IntPtr pointer) : base(pointer) { }

        public int BallAmount { get => Get<int>(); set => Set(value); }
        public int MaximumBallAmount { get => Get<int>(); set => Set(value); }
        public bool IsDemoLocked { get => Get<bool>(); set => Set(value); }
        public bool IsFull => BallAmount >= MaximumBallAmount;
    }

    /// <summary>A box that isolates a room (sound, lights); the plug-in asks for its distance to a point.</summary>
    public class IsolationVolume : Il2CppSystem.Object
    {
        public IsolationVolume() { }
        public IsolationVolume(IntPtr pointer) : base(pointer) { }

        public Vector3 Center { get => Get<Vector3>(); set => Set(value); }
        public Vector3 Extents { get => Get<Vector3>(); set => Set(value); }

        /// <summary>Squared distance from the point to the box (0 inside).</summary>
        public float SqrDistance(Vector3 p)
        {
            Vector3 c = Center, e = Extents;
            float dx = Math.Max(Math.Abs(p.x - c.x) - e.x, 0f);
            float dy = Math.Max(Math.Abs(p.y - c.y) - e.y, 0f);
            float dz = Math.Max(Math.Abs(p.z - c.z) - e.z, 0f);
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
