/*
 * Owns the game's sound: a fixed pool of reusable 3D one-shot sources, several full-screen ambient
 * loops and a victory track, all driven by clips looked up by name. Init must run first, since it
 * builds the name table, the pool and the loops and sets the static instance that other code
 * reaches through I. Every one-shot takes its category from its name prefix, and its volume from
 * that category's setting times master volume. Each frame, Update fades the loops toward targets
 * scaled by duck and tension, and now and then plays a random ambient event at a random spot
 * around the listener.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BRARIRIO
{
    public class GameAudio : MonoBehaviour
    {
        /// <summary>
        /// Set in Init rather than Awake, so it stays null until Init is called.
        /// </summary>
        public static GameAudio I;

        GameAssets _assets;
        readonly List<AudioSource> _pool = new List<AudioSource>();
        readonly Dictionary<AudioSource, AudioCat> _poolCat = new Dictionary<AudioSource, AudioCat>();
        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        readonly HashSet<string> _missing = new HashSet<string>();

        AudioSource _wind, _water, _drone, _hum, _heart, _music;
        float _nextEvent;
        public float duck = 1f;
        public float tension;
        Transform _listener;

        public void Init(GameAssets a, Transform listener)
        {
            I = this; _assets = a; _listener = listener;
            // Entries with no clip are skipped. A later entry with a repeated name overwrites an
            // earlier one.
            foreach (var nc in a.clips) if (nc.clip) _clips[nc.name] = nc.clip;

            // 28 pooled sources set up for 3D logarithmic falloff between 3 and 120 units. When
            // all are busy, Free steals one instead of adding more.
            for (int i = 0; i < 28; i++)
            {
                var go = new GameObject("sfx" + i); go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false; s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.minDistance = 3f; s.maxDistance = 120f;
                s.dopplerLevel = 0.3f;
                _pool.Add(s);
            }
            _wind = Loop("amb_wind", AudioCat.Ambient);
            _water = Loop("amb_water", AudioCat.Ambient);
            _hum = Loop("amb_industrial", AudioCat.Ambient);
            _drone = Loop("amb_drone", AudioCat.Music);
            _heart = Loop("heartbeat", AudioCat.Sfx);
            _music = Loop("victory", AudioCat.Music);
            // Loop starts playback whenever the clip exists, so the victory track is made one-shot
            // and stopped here until PlayVictory.
            _music.loop = false; _music.Stop();
            // The heartbeat starts silent and only rises once Update sees enough tension.
            _heart.volume = 0;
            _nextEvent = Time.time + 6f;
        }

        public AudioClip Get(string n)
        {
            if (_clips.TryGetValue(n, out var c)) return c;
            // HashSet.Add returns false for a name already seen, so each missing sound warns once
            // rather than every time it is requested.
            if (_missing.Add(n)) Debug.LogWarning("[BRARIRIO] missing sound '" + n + "'");
            return null;
        }

        AudioSource Loop(string clip, AudioCat cat)
        {
            var go = new GameObject("loop_" + clip); go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = Get(clip); s.loop = true; s.spatialBlend = 0; s.playOnAwake = false;
            if (s.clip) s.Play();
            _poolCat[s] = cat;
            return s;
        }

        public static float Vol(AudioCat c)
        {
            // Without loaded settings every category plays at full volume. Example: music 0.5 with
            // master 0.8 gives 0.4.
            var st = Store.Settings; if (st == null) return 1f;
            float v;
            switch (c)
            {
                case AudioCat.Music: v = st.musicVolume; break;
                case AudioCat.Ambient: v = st.ambientVolume; break;
                case AudioCat.Monster: v = st.monsterVolume; break;
                case AudioCat.Jumpscare: v = st.jumpscareVolume; break;
                case AudioCat.Voice: v = st.monsterVoiceVolume; break;
                default: v = st.sfxVolume; break;
            }
            return v * st.masterVolume;
        }

        static AudioCat CatOf(string n)
        {
            if (n.StartsWith("mon_")) return AudioCat.Monster;
            if (n.StartsWith("js_")) return AudioCat.Jumpscare;
            if (n.StartsWith("amb_") || n.StartsWith("ev_")) return AudioCat.Ambient;
            if (n == "victory") return AudioCat.Music;
            return AudioCat.Sfx;
        }

        /// <summary>
        /// Returns the first idle source. If none is idle, it steals the one furthest through its
        /// clip as a fraction, so a source 3 s into a 4 s clip (0.75) is taken before one 1 s into
        /// a 10 s clip (0.1). A source with no clip counts as fully played.
        /// </summary>
        AudioSource Free()
        {
            AudioSource steal = null; float best = -1;
            foreach (var s in _pool)
            {
                if (!s.isPlaying) return s;
                float played = s.clip ? s.time / Mathf.Max(0.01f, s.clip.length) : 1f;
                if (played > best) { best = played; steal = s; }
            }
            return steal;
        }

        public AudioSource PlayAt(string n, Vector3 p, float vol = 1f, float pitch = 1f, float spatial = 1f)
        {
            var clip = Get(n); if (!clip) return null;
            var s = Free();
            s.transform.position = p;
            // Sources are reused, so pitch, spatial blend, loop and max distance are all reset
            // here. This also undoes the 200-unit range that an earlier ambient event may have
            // left.
            s.clip = clip; s.pitch = pitch; s.spatialBlend = spatial; s.loop = false; s.maxDistance = 120f;
            var cat = CatOf(n);
            // Volume is fixed at start, so settings changed later do not affect sounds already
            // playing.
            s.volume = vol * Vol(cat);
            _poolCat[s] = cat;
            s.Play();
            return s;
        }

        public AudioSource Play2D(string n, float vol = 1f, float pitch = 1f)
        {
            // Spatial blend 0 makes the sound non-positional. Placing it at the listener keeps the
            // pooled source's position sensible.
            return PlayAt(n, _listener ? _listener.position : Vector3.zero, vol, pitch, 0f);
        }

        /// <summary>
        /// Builds an extra source under the given parent, outside the pool, starting at zero
        /// volume. The caller is left to raise the volume and to own the object's lifetime.
        /// </summary>
        public AudioSource MakeLoop3D(Transform parent, string clip, float minD = 2f, float maxD = 80f)
        {
            var go = new GameObject("loop3d_" + clip); go.transform.SetParent(parent, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = Get(clip); s.loop = true; s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic; s.minDistance = minD; s.maxDistance = maxD;
            s.dopplerLevel = 0.6f; s.volume = 0;
            // Play is only called on an active object, so a source made under an inactive parent
            // stays stopped.
            if (s.clip && go.activeInHierarchy) s.Play();
            return s;
        }

        public void PlayVictory()
        {
            if (!_music.clip) return;
            _music.volume = Vol(AudioCat.Music);
            _music.Play();
        }

        public void StopVictory() { _music.Stop(); }

        void Update()
        {
            // Unscaled delta keeps the fades running when time scale is zero. Each Lerp moves a
            // fraction dt times its rate of the remaining gap, so it eases toward the target
            // rather than jumping to it.
            float dt = Time.unscaledDeltaTime;
            float av = Vol(AudioCat.Ambient) * duck;
            if (_wind) _wind.volume = Mathf.Lerp(_wind.volume, av * 0.55f, dt * 2);
            if (_water) _water.volume = Mathf.Lerp(_water.volume, av * 0.5f, dt * 2);
            if (_hum) _hum.volume = Mathf.Lerp(_hum.volume, av * 0.22f, dt * 2);
            // Drone target rises with tension: 0.35 of the music volume at tension 0, 0.8 at
            // tension 1.
            if (_drone) _drone.volume = Mathf.Lerp(_drone.volume, Vol(AudioCat.Music) * duck * (0.35f + 0.45f * tension), dt * 1.5f);
            // Heartbeat is silent up to tension 0.4. At tension 1 the clamp gives 0.96, times 0.8
            // is 0.768 of the sfx volume. Its pitch rises from 1 to 1.35 over the same range.
            if (_heart) _heart.volume = Mathf.Lerp(_heart.volume, Vol(AudioCat.Sfx) * duck * Mathf.Clamp01((tension - 0.4f) * 1.6f) * 0.8f, dt * 3f);
            if (_heart) _heart.pitch = 1f + tension * 0.35f;

            // Uses scaled Time.time, so ambient events pause while time scale is zero. The first
            // event comes about 6 s after Init.
            if (Time.time > _nextEvent && _listener)
            {
                _nextEvent = Time.time + Random.Range(7f, 17f);
                string[] pool = { "ev_metal_groan1", "ev_metal_groan2", "ev_metal_groan3", "ev_distant_call1", "ev_distant_call2", "ev_drip1", "ev_drip2", "ev_chain", "ev_knock", "ev_splash_far", "ev_distant_call3" };
                string n = pool[Random.Range(0, pool.Length)];
                var dir = Quaternion.Euler(0, Random.value * 360f, 0) * Vector3.forward;
                // Drips are placed 4 to 10 units away and other events 25 to 70 units away, at a
                // random bearing and height.
                float d = n.StartsWith("ev_drip") ? Random.Range(4f, 10f) : Random.Range(25f, 70f);
                var s = PlayAt(n, _listener.position + dir * d + Vector3.up * Random.Range(-1f, 4f), Random.Range(0.6f, 1f), Random.Range(0.85f, 1.1f), 1f);
                // Widens the range beyond the 120 units set in PlayAt.
                if (s) s.maxDistance = 200f;
            }
        }
    }
}
