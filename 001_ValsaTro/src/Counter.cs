/*
 * Shows an on-screen readout of balls left and the current level, kept up to date by repeated Tick
 * calls. Tick hides it when disabled, outside a run or without a room service. Otherwise Ensure
 * builds a full-screen root under Notify's canvas on first use, and Layout creates the three
 * stacked labels. Each tick ties the headline to the player's room whenever that room is in the
 * level order. It then counts uncollected balls in that room or across all rooms, and rewrites a
 * label only when its text changed.
 */
using System.Collections.Generic;
using TMPro;
using TwoPixels.Room;
using UnityEngine;

namespace ValsaTro;

/// Persistent "balls left + level" readout, placed top-center on the screen.
public static class Counter
{
    public static bool Enabled = true;    // master switch
    /// true: count only the current level's room, false: total over all rooms of the run.
    public static bool RoomOnly = true;
    public static float Scale = 1f;       // layout scale
    public static float TopY = 0.035f;    // top offset as a fraction of 1080

    /// <summary>
    /// A room's 1-based position here is its level number; a room not listed, such as Cleanroom,
    /// leaves the previous headline in place.
    /// </summary>
    private static readonly string[] Order = new[]
    {
        "Playroom", "RoomWaitingArea", "Backroom", "Poolroom",
        "Room_School", "Room_Office", "Room_Hotel",
    };
    /// <summary>
    /// Display names used when localization gives nothing usable; an id missing here is shown as
    /// the raw roomId.
    /// </summary>
    private static readonly Dictionary<string, string> Fallback = new()
    {
        ["Playroom"] = "Playroom", ["RoomWaitingArea"] = "Waiting Area", ["Backroom"] = "Backroom",
        ["Poolroom"] = "Pool Room", ["Room_School"] = "School", ["Room_Office"] = "Office",
        ["Room_Hotel"] = "Hotel", ["Cleanroom"] = "Break Room",
    };

    private static GameObject _root;
    private static TextMeshProUGUI _title, _number, _level;
    /// <summary>
    /// The count is never below zero, so -1 forces the first tick to write the number.
    /// </summary>
    private static long _shownNumber = -1;
    private static string _shownLevel;
    private static int _lastLevel = 1;       // 1-based position in the run, stays put between known rooms
    private static string _lastRoomName = "Playroom";
    private static RoomObject _lastRoom;    // the room the level/name headline is locked to

    public static void Hide()
    {
        // The second check catches a destroyed Unity object whose C# reference is not yet null.
        if (_root != null && _root) _root.SetActive(false);
    }

    private static TextMeshProUGUI Make(string name, float size, Color color, float y)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (Notify.Font != null) t.font = Notify.Font;
        t.fontSize = size;
        t.fontStyle = FontStyles.Bold;
        t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        t.color = color;
        // Underlay: a soft dark drop under the glyphs.
        try
        {
            // Errors are swallowed, so a font material without underlay properties still leaves a
            // working label.
            var m = t.fontMaterial;
            m.EnableKeyword("UNDERLAY_ON");
            m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, .6f));
            m.SetFloat("_UnderlayOffsetY", -.6f);
            m.SetFloat("_UnderlaySoftness", .4f);
        }
        catch { }
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1);
        rt.pivot = new Vector2(.5f, 1);
        // The label is 560 wide and 1.25 times the font size tall, hanging down from the top edge
        // by y.
        rt.sizeDelta = new Vector2(560, size * 1.25f);
        rt.anchoredPosition = new Vector2(0, -y);
        return t;
    }

    private static bool Ensure()
    {
        if (_root != null && _root)
            return true;
        var canvas = Notify.CanvasObject();
        // With no canvas nothing is built, and the next Tick tries again.
        if (canvas == null) return false;
        _root = new GameObject("VelrabexBallCounter");
        _root.transform.SetParent(canvas.transform, false);
        var rt = _root.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 1);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Layout();
        return true;
    }

    private static void Layout()
    {
        // Old labels are destroyed first, so repeated Restyle calls don't pile up duplicates.
        foreach (var t in new[] { _title, _number, _level })
            if (t != null && t) Object.Destroy(t.gameObject);
        // With TopY 0.035 and Scale 1, the title sits 37.8 down, the number at 67.8 and the level
        // line at 137.8.
        var base_ = 1080f * TopY;
        var s = Scale;
        _title = Make("Title", 26f * s, new Color32(185, 230, 255, 255), base_);
        _number = Make("Number", 64f * s, Color.white, base_ + 30f * s);
        _level = Make("Level", 24f * s, Color.white, base_ + 30f * s + 70f * s);
        _title.text = "BALLS LEFT";
        _shownNumber = -1;      // force a full redraw at the next tick
        _shownLevel = null;
    }

    /// Rebuilds the labels with the current Scale and TopY.
    public static void Restyle()
    {
        if (_root != null && _root) Layout();
    }

    private static string RoomName(RoomObject r)
    {
        try
        {
            var s = TwoPixels.Services.Localization.Loca.Get(r.RoomNameLocaTable, r.RoomNameLocaKey);
            // Any underscore is taken as a sign of an unresolved key.
            if (!string.IsNullOrWhiteSpace(s) && !s.Contains("_"))
                return s;                       // Loca hands back the raw key when unmapped
        }
        catch { }
        return Fallback.TryGetValue(r.roomId, out var f) ? f : r.roomId;
    }

    public static void Tick(bool inRun, RoomService rooms)
    {
        if (!Enabled || !inRun || rooms == null)
        { Hide(); return; }
        if (!Ensure()) return;
        if (!_root.activeSelf) _root.SetActive(true);

        var cur = rooms.PlayerRoom;
        if (cur != null)
        {
            var i = System.Array.IndexOf(Order, cur.roomId);
            // Rooms outside Order leave level, name and locked room unchanged.
            if (i >= 0)
            {
                _lastLevel = i + 1;
                _lastRoomName = RoomName(cur);
                _lastRoom = cur;
            }
        }

        var num = 0L;
        if (RoomOnly)
        {
            // The locked headline level's room only; before any level is known, the first level's room.
            var room = _lastRoom != null && _lastRoom ? _lastRoom : null;
            if (room == null)
                foreach (var r in rooms.Rooms)
                    if (r.roomId == Order[0]) room = r;
            // Negative differences are clamped; 3 total with 5 collected shows 0.
            if (room != null) num = System.Math.Max(0, room.TotalBallCount - room.CollectedBallCount);
        }
        else
            foreach (var r in rooms.Rooms)
                num += System.Math.Max(0, r.TotalBallCount - r.CollectedBallCount);
        // For example, after entering Poolroom with no localized name this reads "LEVEL 4 OF 7  -
        // POOL ROOM".
        var lvl = $"LEVEL {_lastLevel} OF {Order.Length}  -  {_lastRoomName.ToUpperInvariant()}";

        // Text is set only on change, so an unchanged value is not reassigned every tick.
        if (num != _shownNumber)
        {
            _number.text = num.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            _shownNumber = num;
        }
        if (lvl != _shownLevel)
        {
            _level.text = lvl;
            _shownLevel = lvl;
        }
    }
}
