using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BRARIRIO {
// Crows swoop in from behind and peck the back of the head. A small pool of birds flies a
// scripted curve ending on the head, then knocks the player back and flies off.
// Knockback is capped so a hard peck can't launch the player.
public class CrowStrike : MonoBehaviour {
    // Distance behind the player at which a crow starts its swoop.
    public static float SpawnDistance = 12f;
    class Crow {
        public Transform t;
        public Animator anim;          // per-crow so birds don't flap in lockstep
        public float time, dur;
        public Vector3 a, b, c, away;
        public bool hit, flying;
        public float force;
        public AudioSource flap;       // looped wing-beat
        public float started;
        public string clip;            // last animator state played — avoids re-requesting every frame
        public void Play(string n, float fade) {
            if (anim == null || anim.runtimeAnimatorController == null || clip == n) return;
            anim.CrossFadeInFixedTime(n, fade);
            clip = n;
        }
    }
    readonly List<Crow> _crows = new List<Crow>();
    PlayerMotor _player; CameraRig _rig;
    public const float MaxKnockSpeed = 24f;
    public int InFlight { get { int n = 0; foreach (var c in _crows) if (c.flying) n++; return n; } }
    public int Strikes { get; private set; }

    public void Init(GameAssets a, PlayerMotor p, CameraRig rig) {
        _player = p; _rig = rig;
        for (int i = 0; i < 5; i++) {
            Transform t;
            Animator anim = null;
            // Each crow gets its own Animator and the black crow material.
            // A placeholder shape is used when no crow model is assigned.
            if (a.crowModel) {
                GameObject g = Object.Instantiate(a.crowModel, transform);
                g.name = "Crow" + i;
                foreach (var r in g.GetComponentsInChildren<Renderer>()) {
                    var ms = r.sharedMaterials;
                    for (int k = 0; k < ms.Length; k++) ms[k] = Mats.CrowSkin;
                    r.sharedMaterials = ms;
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
                anim = g.GetComponentInChildren<Animator>();
                if (!anim) anim = g.AddComponent<Animator>();
                if (a.crowAnimator) anim.runtimeAnimatorController = a.crowAnimator;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; // flies off-screen to strike
                // Wrap the model in a parent so it can be turned to face forward.
                Transform aim = new GameObject("Crow" + i).transform;
                aim.SetParent(transform, false);
                g.transform.SetParent(aim, false);
                GameRoot.FaceForward(g.transform, aim, GameRoot.FindDeep(g.transform, "head"), "crow");
                t = aim;
            } else {
                t = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
                t.SetParent(transform);
                t.localScale = new Vector3(0.25f, 0.2f, 0.45f);
                Destroy(t.GetComponent<Collider>());
            }
            t.gameObject.SetActive(false);
            var flap = GameAudio.I?.MakeLoop3D(t, "crow_flap", 1.5f, 40f);
            _crows.Add(new Crow { t = t, anim = anim, flap = flap });
        }
    }

    public void Strike(float force) {
        Crow c = null;
        foreach (var x in _crows) { if (!x.flying) { c = x; break; } }
        if (c == null) {
            // Pool is exhausted: reuse the oldest bird, landing its hit first if it hasn't yet,
            // but never apply it twice.
            float oldest = float.MaxValue;
            foreach (var x in _crows) if (x.started < oldest) { oldest = x.started; c = x; }
            if (c != null && !c.hit) ApplyHit(c);
        }
        Vector3 head = _player.head ? _player.head.position : _player.transform.position + Vector3.up * 1.6f;
        Vector3 back = Quaternion.Euler(0, _player.yaw, 0) * Vector3.forward;
        Vector3 side = Quaternion.Euler(0, _player.yaw, 0) * Vector3.right;
        float flip = Random.value < 0.5f ? -1f : 1f; // swoop side
        float k = SpawnDistance / 15f;               // arrivals stretch with the spawn distance
        // Control points behind and above, then into the back of the head after a small wind-up.
        c.a = back * SpawnDistance + side * flip * Random.Range(4f, 8f) * k + Vector3.up * Random.Range(4f, 7f) * k;
        c.b = back * 6f * k + side * flip * Random.Range(-1f, 3f) * k + Vector3.up * Random.Range(2.5f, 4f) * k;
        c.c = head + back * 0.35f + Vector3.down * 0.35f;
        c.away = head - back * 3f + side * -flip * 9f + Vector3.up * 9f;
        c.time = 0; c.dur = Random.Range(0.85f, 1.0f) * k;
        c.hit = false; c.flying = true; c.force = Mathf.Clamp(force, 0.1f, 3f);
        c.started = Time.time;
        c.t.position = head + c.a; c.t.rotation = Quaternion.LookRotation(c.b - c.a);
        c.t.gameObject.SetActive(true);
        if (c.flap && c.flap.clip && !c.flap.isPlaying) c.flap.Play();
        if (c.anim && c.anim.runtimeAnimatorController) { c.anim.Play("Flap", 0, Random.value); c.clip = "Flap"; } // desync the flock
        GameAudio.I?.PlayAt("crow_caw", head + c.a, 1f, Random.Range(0.9f, 1.1f), 1f);
    }

    // The impact: recoil pitch, bounded knockback, shake and feathers.
    void ApplyHit(Crow c) {
        c.hit = true; Strikes++;
        Vector3 back = Quaternion.Euler(0, _player.yaw, 0) * Vector3.forward;
        // A backward shove and an upward bump, both scaled by the peck force.
        Vector3 push = -back * 9.5f * c.force + Vector3.up * (3.6f + 1.2f * c.force);
        var cur = new Vector3(_player.velocity.x + push.x, 0, _player.velocity.z + push.z);
        if (cur.magnitude > MaxKnockSpeed) { // hard cap on horizontal speed
            var capped = cur.normalized * MaxKnockSpeed;
            push.x = capped.x - _player.velocity.x;
            push.z = capped.z - _player.velocity.z;
        }
        if (_player.velocity.y + push.y > 9f) push.y = Mathf.Max(0f, 9f - _player.velocity.y);
        _player.AddImpulse(push, 0.45f);
        _rig.Shake(0.45f);
        _rig.FovKick(6f);
        _player.pitch = Mathf.Clamp(_player.pitch - 12f, -85f, 85f);
        Vector3 contact = c.t.position;
        GameFX.I?.Feathers(contact, -back);
        GameAudio.I?.PlayAt("crow_impact", contact, 1f, Random.Range(0.9f, 1.1f), 1f);
        GameAudio.I?.PlayAt("crow_caw", contact, 0.8f, Random.Range(1.1f, 1.25f), 1f);
    }

    public void Tick(float dt) {
        foreach (var c in _crows) {
            if (!c.flying) continue;
            c.time += dt;
            if (c.flap) c.flap.volume = GameAudio.Vol(AudioCat.Sfx) * 0.9f; // live volume
            if (!c.hit) {
                // Track the head: the target is recomputed each frame so the bird follows the player.
                Vector3 head = _player.head ? _player.head.position : _player.transform.position + Vector3.up * 1.6f;
                Vector3 back = Quaternion.Euler(0, _player.yaw, 0) * Vector3.forward;
                c.c = head + back * 0.35f + Vector3.down * 0.35f;
                bool canStrike = !_player.frozen && !_player.Mantling; // frozen or mantling players pause the arrival
                if (!canStrike && c.time > c.dur * 0.9f) c.time = c.dur * 0.9f; // hold at the wind-up beat
                // Eased progress so the bird keeps closing on the head up to arrival.
                float l = Mathf.Clamp01(c.time / c.dur);
                float p = l * l * (1.6f - 0.6f * l);
                Vector3 pos = Bez(head + c.a, head + c.b, c.c, p);
                Vector3 next = Bez(head + c.a, head + c.b, c.c, Mathf.Min(1f, p + 0.02f));
                c.t.position = pos;
                if ((next - pos).sqrMagnitude > 1e-6f) c.t.rotation = Quaternion.Slerp(c.t.rotation, Quaternion.LookRotation(next - pos), dt * 14f);
                // Glide, then snap to Strike as it commits to the head.
                if (l > 0.72f) c.Play("Strike", 0.08f);
                else if (l > 0.35f) c.Play("Glide", 0.15f);
                if (canStrike) {
                    // Land the hit on arrival, or early once the bird is close to the head.
                    if (l < 1f && !(l > 0.8f && (pos - c.c).magnitude < 0.6f)) continue;
                    ApplyHit(c); c.time = 0; c.Play("Flap", 0.1f);
                }
            } else {
                float f = c.time / 1.4f;
                Vector3 away = c.away - c.t.position;
                c.t.position += away.normalized * Mathf.Lerp(6f, 14f, f) * dt;
                c.t.rotation = Quaternion.Slerp(c.t.rotation, Quaternion.LookRotation(away), dt * 6f);
                if (f >= 1f) { c.flying = false; c.t.gameObject.SetActive(false); }
            }
        }
    }

    public void ClearAll() { foreach (var c in _crows) { c.flying = false; c.t.gameObject.SetActive(false); } }
    static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float t) {
        return Vector3.Lerp(Vector3.Lerp(a, b, t), Vector3.Lerp(b, c, t), t);
    }
}
}
