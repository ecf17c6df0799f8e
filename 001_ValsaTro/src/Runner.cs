using System.Collections.Generic;
using System.Text.Json;
using BepInEx.Logging;
using UnityEngine;

namespace ValsaTro;

/// Main-thread pump: applies inbound commands, ticks the game, and streams state frames.
public class Runner : MonoBehaviour
{
    public static Runner? Instance;
    private float _nextState;
    private bool _pushState;
    private bool _wasConnected;

    public Runner(System.IntPtr ptr) : base(ptr) { }

    private void Awake() => Instance = this;

    // Retry cache, keyed by command id, so a command sent again is answered with its
    // earlier ack instead of being run a second time. The last 500 acks are kept.
    // A busy/not_in_run rejection is not cached, so a retry of it runs again.
    private readonly LinkedList<long> _doneOrder = new();
    private readonly Dictionary<long, object> _done = new();

    private void Handle(JsonElement m)
    {
        if (!(m.TryGetProperty("t", out var t) && t.GetString() == "cmd")) return;
        var id = m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt64() : 0;
        var op = m.TryGetProperty("op", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString()! : "";
        if (id != 0 && _done.TryGetValue(id, out var cached)) { Plugin.Link!.Send(cached); return; }
        object ack;
        try
        {
            if (op.StartsWith("dev_"))
            {
                // inspection ops run only when DevOps is on; any exception becomes an error ack.
                if (!Plugin.DevOps.Value) throw new System.Exception("dev ops are disabled");
                ack = new { t = "ack", id, ok = true, value = Research.Handle(op, m) };
            }
            else
            {
                var r = Game.Command(op, m);
                ack = new { t = "ack", id, ok = r.ok, error = r.error, value = r.value };
                if (!r.ok && (r.error == "busy" || r.error == "not_in_run"))
                {
                    Plugin.Link!.Send(ack);
                    return;
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"{op}: {e}");
            ack = new { t = "ack", id, ok = false, error = "error: " + (e.InnerException ?? e).Message };
        }
        if (id != 0)
        {
            _done[id] = ack;
            _doneOrder.AddLast(id);
            while (_doneOrder.Count > 500) { _done.Remove(_doneOrder.First!.Value); _doneOrder.RemoveFirst(); }
        }
        Plugin.Link!.Send(ack);
    }

    private void Update()
    {
        var link = Plugin.Link;
        if (link == null) return;

        if (link.Connected && !_wasConnected) _pushState = true;
        _wasConnected = link.Connected;

        for (var n = 0; n < 50 && link.Inbox.TryDequeue(out var m); n++) Handle(m);

        try { Game.Tick(); }
        catch (System.Exception e) { Plugin.Log.LogError("tick: " + e); }

        if (link.Connected && (_pushState || Time.unscaledTime >= _nextState || Game.StateDirty))
        {
            _pushState = false;
            Game.StateDirty = false;
            _nextState = Time.unscaledTime + 1.0f;
            try { link.Send(Game.State()); }
            catch (System.Exception e) { Plugin.Log.LogError("state: " + e); }
        }
    }
}
