using System;
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// The monster's speech runtime. Now and then, while <see cref="allowed"/> says
    /// so and the monster can start a call, it picks a line and asks the monster
    /// for a call (it turns to the player) or a peek (it rises in front of the
    /// camera). Once the monster is ready it voices the line, works the jaw in time
    /// with it, and ends the call when the line is over.
    /// </summary>
    public class MonsterVoice : MonoBehaviour
    {
        /// <summary>Whether a call may begin now (the director's rule).</summary>
        public Func<bool> allowed = () => true;

        public const float FirstGapMin = 25f, FirstGapMax = 45f;
        public const float GapMin = 35f, GapMax = 75f;
        public const float PeekChance = 0.35f;
        public const float RetryDelay = 4f;     // no spot to peek from: try again soon
        public const float SoonDelay = 0.5f;

        enum Step { Idle, Asked, Speaking }

        MonsterAI _monster;
        AudioSource _source;
        Step _step;
        VoiceLines.Line _line;
        float _length, _t, _next, _endAt;
        bool? _wantPeek;
        bool _peek;
        int _calls, _interrupts, _retries;
        string _last = "none yet";

        public void Init(MonsterAI monster)
        {
            _monster = monster;
            var go = new GameObject("Voice");
            go.transform.SetParent(transform, false);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false; _source.loop = false; _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.minDistance = 4f; _source.maxDistance = 90f;
            _source.dopplerLevel = 0f;
            _next = Time.time + UnityEngine.Random.Range(FirstGapMin, FirstGapMax);
        }

        /// <summary>Runs after the monster's own tick, every frame it ticks.</summary>
        public void Tick(float dt)
        {
            if (_monster == null) return;
            switch (_step)
            {
                case Step.Idle:
                    if (Time.time < _next || !_monster.CanStartCall || !(allowed?.Invoke() ?? true)) return;
                    Begin();
                    break;

                case Step.Asked:
                    if (!_monster.Calling) { Rest("the call ended before it spoke"); return; }
                    if (!_monster.ReadyToSpeak) return;
                    Speak();
                    break;

                case Step.Speaking:
                    _t += dt;
                    if (!_monster.Calling) { _source.Stop(); Rest("the call was cut short"); return; }
                    // The monster holds the phase open for the line's length from StartedSpeaking
                    // and cuts it once that has passed, so finish in the last frame inside it.
                    if (Time.time + dt >= _endAt)
                    {
                        _monster.SpeechJaw(0f, 0f);
                        _monster.EndCall();
                        _calls++;
                        Rest("said \"" + _line.text + "\"");
                        return;
                    }
                    // The jaw follows the syllables, inside an envelope that opens at the
                    // start of the line and closes at its end; louder styles open wider.
                    float env = Mathf.Clamp01(_t / 0.12f) * Mathf.Clamp01((_length - _t) / 0.25f);
                    float syllable = Mathf.Abs(Mathf.Sin(_t * _line.syllables * Mathf.PI));
                    float loud = VoiceLines.Loudness(_line.style) * env;
                    _monster.SpeechJaw(Mathf.Clamp01(syllable * (0.35f + 0.65f * loud) * env), loud);
                    break;
            }
            if (_source) _source.transform.position = _monster.FacePoint;
        }

        void Begin()
        {
            bool peek = _wantPeek ?? UnityEngine.Random.value < PeekChance;
            _line = VoiceLines.Pick(peek, Store.Settings != null && Store.Settings.monsterTaunting);
            var clip = GameAudio.I ? GameAudio.I.Get(_line.clip) : null;
            _length = clip ? clip.length : _line.duration;
            if (peek)
            {
                if (!_monster.TryBeginPeek(_length, _line.style))
                {
                    // Nowhere to rise right now: skip it and try again later.
                    _retries++;
                    _next = Time.time + RetryDelay;
                    _last = "no spot to peek from";
                    return;
                }
            }
            else _monster.BeginCall(_length, _line.style);
            _wantPeek = null;
            _peek = peek;
            _source.clip = clip;
            _step = Step.Asked;
            _t = 0f;
        }

        void Speak()
        {
            _source.transform.position = _monster.FacePoint;
            _source.volume = GameAudio.Vol(AudioCat.Voice) * Mathf.Lerp(0.6f, 1f, VoiceLines.Loudness(_line.style));
            _source.pitch = 1f;
            if (_source.clip) _source.Play();
            _monster.StartedSpeaking();
            _endAt = Time.time + _length;
            _step = Step.Speaking;
            _t = 0f;
        }

        void Rest(string why)
        {
            _step = Step.Idle;
            _last = why;
            if (!_wantPeek.HasValue) _next = Time.time + UnityEngine.Random.Range(GapMin, GapMax);   // unless Soon asked for one
        }

        /// <summary>Stops the voice at once (the monster heard something, calmed,
        /// was staged, or ran out of time). The monster closes its own phase.</summary>
        public void Interrupt()
        {
            if (_step == Step.Idle) return;
            if (_source) _source.Stop();
            _monster?.SpeechJaw(0f, 0f);
            _interrupts++;
            Rest("interrupted");
        }

        /// <summary>Brings the next call forward; a peek when asked for.</summary>
        public void Soon(bool peek)
        {
            _wantPeek = peek;
            _next = Time.time + SoonDelay;
        }

        public string Describe()
        {
            string now = _step == Step.Idle
                ? $"idle, next in {Mathf.Max(0f, _next - Time.time):F1}s" + (_wantPeek.HasValue ? (_wantPeek.Value ? " (peek)" : " (call)") : "")
                : $"{(_step == Step.Asked ? "waiting to speak" : "speaking")} {(_peek ? "peek" : "call")} {_line.style} \"{_line.text}\" {_t:F1}/{_length:F1}s";
            return $"{now} calls={_calls} peeks={(_monster != null ? _monster.Peeks : 0)} retries={_retries} interrupts={_interrupts} last={_last}";
        }
    }
}
