/*
 * The add batch of the run's ball economy: each tick while additions are pending, a bounded batch
 * becomes extra ball spots in the player's room, stacked in the air around the player; the newest
 * of them, as far as the rain budget allows, are woken so they fall at once, and the sweep drops the
 * rest once it finds them floating. The progress HUD is then refreshed, unless its back-off holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValsaTro
{
    public static partial class Game
    {
        /// <summary>
        /// Places up to AddPerFrame pending balls in the room the player stands in. Without a room
        /// they stay pending for a later tick. Of a batch of 250 with a rain budget of 150, the
        /// first 150 new spots fall now and the budget drops to 0.
        /// </summary>
        private static void DoAdd()
        {
            var room = PlayerRoom();
            if (room == null) return;
            int n = Math.Min(_pendingAdd, AddPerFrame);
            var around = TwoPixels.Room.RoomService.PlayerPosition();
            var positions = new List<Vector3>(n);
            for (int i = 0; i < n; i++)
            {
                // 0.8 to 3 units out at a random angle, 1.5 to 3 units above the player's feet.
                float angle = (float)(Rng.NextDouble() * Math.PI * 2d), dist = 0.8f + (float)Rng.NextDouble() * 2.2f;
                positions.Add(around + new Vector3(Mathf.Cos(angle) * dist, 1.5f + (float)Rng.NextDouble() * 1.5f, Mathf.Sin(angle) * dist));
            }
            int added = AddSpots(room, positions);
            int rain = Math.Min(_rainBudget, added);
            _rainBudget -= rain;
            DropNow(room, rain, added);
            _pendingAdd -= added;
            _addedTotal += added;
            _saveDirty = true; StateDirty = true;
            if (Time.unscaledTime >= _nextCounter) KeepCounter();
        }
    }
}
