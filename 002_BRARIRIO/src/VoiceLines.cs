using UnityEngine;

namespace BRARIRIO
{
    /// <summary>
    /// What the monster says. Each line has its words, the clip that voices it, how
    /// long it takes to say when the clip is missing, and how it is said. Whispers
    /// are for peeks (the face is right beside the camera); calls carry across the
    /// water; taunts only when the player has asked to be taunted.
    /// </summary>
    public static class VoiceLines
    {
        public enum Style { Whisper, Call, Taunt }

        public struct Line
        {
            public string text;
            public string clip;
            public float duration;   // seconds, used when the clip is missing
            public Style style;
            public float syllables;  // per second: the jaw's rhythm
        }

        public static readonly Line[] All =
        {
            new Line { text = "I can hear you breathing.", clip = "voice_whisper1", duration = 2.6f, style = Style.Whisper, syllables = 3.0f },
            new Line { text = "Come down to the water.", clip = "voice_whisper2", duration = 2.4f, style = Style.Whisper, syllables = 2.8f },
            new Line { text = "So close. So very close.", clip = "voice_whisper3", duration = 3.0f, style = Style.Whisper, syllables = 2.4f },
            new Line { text = "It is cold down here. Stay with me.", clip = "voice_whisper4", duration = 3.4f, style = Style.Whisper, syllables = 3.0f },
            new Line { text = "Keep climbing, little one.", clip = "voice_call1", duration = 2.8f, style = Style.Call, syllables = 2.5f },
            new Line { text = "Everyone falls in the end.", clip = "voice_call2", duration = 2.9f, style = Style.Call, syllables = 2.6f },
            new Line { text = "I am waiting below.", clip = "voice_call3", duration = 2.5f, style = Style.Call, syllables = 2.4f },
            new Line { text = "The water remembers you.", clip = "voice_call4", duration = 3.1f, style = Style.Call, syllables = 2.6f },
            new Line { text = "Jump. I will catch you.", clip = "voice_taunt1", duration = 2.6f, style = Style.Taunt, syllables = 3.2f },
            new Line { text = "Nobody is coming for you.", clip = "voice_taunt2", duration = 2.8f, style = Style.Taunt, syllables = 3.4f },
            new Line { text = "Slip. Just once.", clip = "voice_taunt3", duration = 2.2f, style = Style.Taunt, syllables = 2.8f },
        };

        /// <summary>How loud a style is spoken, 0..1.</summary>
        public static float Loudness(Style s) => s == Style.Whisper ? 0.3f : s == Style.Taunt ? 0.75f : 0.9f;

        static int _last = -1;

        /// <summary>A line for a peek (whispered) or a call (called, or taunted when
        /// taunting is on), never the same one twice running.</summary>
        public static Line Pick(bool peek, bool taunting)
        {
            int count = 0, pick = -1;
            for (int i = 0; i < All.Length; i++)
            {
                var s = All[i].style;
                bool fits = peek ? s == Style.Whisper : (s == Style.Call || (taunting && s == Style.Taunt));
                if (!fits || i == _last) continue;
                // Reservoir pick: each fitting line is as likely as any other.
                count++;
                if (Random.Range(0, count) == 0) pick = i;
            }
            if (pick < 0) pick = _last >= 0 ? _last : 0;
            _last = pick;
            return All[pick];
        }
    }
}
