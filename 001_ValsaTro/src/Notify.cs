/*
 * Queues short coloured text lines and draws them on a screen-space canvas created on first use,
 * shrinking each line to fit a fixed width. Show only enqueues; Tick, which must run every frame,
 * retires expired lines, promotes waiting ones up to MaxLines, stacks them around AnchorY, and
 * fades them in and out. Clear removes everything, and Ensure rebuilds the canvas if Unity
 * destroyed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValsaTro
{
    /// <summary>
    /// A deliberately plain notification in the game's own font - sized for
    /// TV/couch distance, top center, no shadow.
    /// Nothing is drawn while empty: no empty card, no invisible clickable box.
    /// </summary>
    public static class Notify
    {
        // TV/couch sizing and placement.
        public static float FontSize = 68f;
        /// <summary>
        /// Layout uses 1080-unit reference coordinates measured down from the top, so 0.66 centres
        /// the stack 712.8 units below the top edge.
        /// </summary>
        public static float AnchorY = 0.66f; // fraction of the 1080 reference height
        public static float Spacing = 12f;
        public static float Hold = 3f;
        /// <summary>Most notifications shown at once; the rest wait their turn.</summary>
        public static int MaxLines = 4;
        public static bool Enabled = true;

        private const float FadeIn = 0.2f, FadeOut = 0.4f;
        /// <summary>
        /// Show drops the oldest waiting lines beyond this count, so a burst keeps only the newest
        /// 60.
        /// </summary>
        private const int MaxWaiting = 60;

        private static GameObject _canvasGo;
        private static RectTransform _root;
        private static TMP_FontAsset _font;

        private class Line
        {
            public string Text;
            public Color Color;
            public GameObject Go;
            public TextMeshProUGUI Tmp;
            public RectTransform Rt;
            public float Born = -1f;
            /// <summary>
            /// NaN marks a line not yet placed; Tick then starts it slightly below its slot.
            /// </summary>
            public float Y = float.NaN; // current y, eased toward its stack slot
        }

        private static readonly List<Line> Active = new List<Line>();
        private static readonly Queue<Line> Waiting = new Queue<Line>();

        public static void Show(string text, Color color)
        {
            if (!Enabled) return;
            Waiting.Enqueue(new Line { Text = text, Color = color });
            while (Waiting.Count > MaxWaiting) Waiting.Dequeue();
        }

        /// <summary>
        /// Reading Font creates the canvas as a side effect if it does not exist yet.
        /// </summary>
        public static TMP_FontAsset Font { get { Ensure(); return _font; } }

        /// <summary>Root canvas the shared menu panel can be parented under.</summary>
        public static GameObject CanvasObject() { return Ensure() ? _canvasGo : null; }

        public static void Clear()
        {
            // Only displayed lines own GameObjects; waiting lines have none yet, so clearing the
            // queue is enough for them.
            foreach (var l in Active) if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
            Active.Clear();
            Waiting.Clear();
        }

        private static TMP_FontAsset PickFont()
        {
            // Prefer the game's bold heavy face over TextMeshPro's default plain LiberationSans.
            var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<TMP_FontAsset>())
                               .Select(o => o.TryCast<TMP_FontAsset>()).Where(f => f != null).ToList();
            // Preferences are tried in order, so any black face beats any bold one.
            foreach (var pref in new[] { "black", "heavy", "extrabold", "extra bold", "bold" })
            {
                var hit = all.FirstOrDefault(f => f.name.ToLowerInvariant().Contains(pref) &&
                                                  !f.name.ToLowerInvariant().Contains("italic"));
                if (hit != null) return hit;
            }
            // Without a heavy face this falls back to TextMeshPro's default asset, then any loaded
            // font; if still null, Build leaves the component's font as is.
            return TMP_Settings.defaultFontAsset ?? all.FirstOrDefault();
        }

        private static bool Ensure()
        {
            // The second test uses Unity's object truthiness, which is false once the canvas was
            // destroyed even though the reference is not null, so a destroyed canvas is rebuilt.
            if (_canvasGo != null && _canvasGo) return true;
            _canvasGo = new GameObject("VelrabexNotifyCanvas");
            UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
            var c = _canvasGo.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 32000;
            var s = _canvasGo.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            // Matching height fully makes 1080 layout units always span the screen height, which
            // the positions in Tick rely on.
            s.matchWidthOrHeight = 1f;
            _root = _canvasGo.GetComponent<RectTransform>();
            _font = PickFont();
            Plugin.Log.LogInfo("In-game notifications use font " + (_font != null ? _font.name : "(none)"));
            return true;
        }

        private static Line Build(Line l)
        {
            l.Go = new GameObject("VelrabexNote");
            l.Go.transform.SetParent(_canvasGo.transform, false);
            l.Tmp = l.Go.AddComponent<TextMeshProUGUI>();
            if (_font != null) l.Tmp.font = _font;
            // This game's fonts may not ship U+2212 (real minus); a missing glyph shows
            // as an empty box in-game, so fall back to a plain hyphen.
            string txt = l.Text;
            try
            {
                // HasCharacter searches fallback fonts but does not try to add the glyph; any
                // failure here leaves the text unchanged.
                if (_font != null && txt.Contains('−') && !_font.HasCharacter('−', true, false))
                    txt = txt.Replace('−', '-');
            }
            catch { }
            l.Tmp.text = txt;
            l.Tmp.fontSize = FontSize;
            l.Tmp.fontStyle = FontStyles.Bold;
            l.Tmp.alignment = TextAlignmentOptions.Center;
            l.Tmp.enableWordWrapping = false;
            l.Tmp.overflowMode = TextOverflowModes.Overflow;
            // Lines ignore raycasts, so they never block clicks.
            l.Tmp.raycastTarget = false;
            l.Tmp.color = l.Color;
            try
            {
                // A thin readable edge on the glyphs themselves - no card, no shadow.
                l.Tmp.fontMaterial.EnableKeyword("OUTLINE_ON");
                l.Tmp.outlineWidth = 0.22f;
                l.Tmp.outlineColor = new Color32(12, 12, 14, 235);
            }
            catch { }

            l.Rt = l.Go.GetComponent<RectTransform>();
            l.Rt.anchorMin = l.Rt.anchorMax = new Vector2(0.5f, 1f);
            l.Rt.pivot = new Vector2(0.5f, 1f);
            float maxW = 567.5f;
            l.Rt.sizeDelta = new Vector2(maxW, FontSize * 1.25f);

            // Forcing the mesh update makes preferredWidth reflect the text just set.
            l.Tmp.ForceMeshUpdate();
            var w = l.Tmp.preferredWidth;
            // Wider text scales the font down proportionally: an 800-unit line at size 68 becomes
            // 68 × 567.5 / 800 ≈ 48.2 and then fits exactly.
            if (w > maxW) l.Tmp.fontSize = FontSize * maxW / w;
            return l;
        }

        public static void Tick()
        {
            // With nothing shown or queued there is no work and no canvas is created.
            if (Active.Count == 0 && Waiting.Count == 0) return;
            if (!Ensure()) return;
            float now = Time.unscaledTime;

            // Drop finished lines.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var l = Active[i];
                // A line lives 3.6 s at the default Hold; a line whose object was destroyed
                // elsewhere is dropped as well.
                if (now - l.Born > FadeIn + Hold + FadeOut || l.Go == null || !l.Go)
                {
                    if (l.Go != null && l.Go) UnityEngine.Object.Destroy(l.Go);
                    Active.RemoveAt(i);
                }
            }
            // Start waiting lines while there is room.
            while (Waiting.Count > 0 && Active.Count < Math.Max(1, MaxLines))
            {
                var l = Build(Waiting.Dequeue());
                l.Born = now;
                Active.Add(l);
            }

            // Oldest at the top; newer lines stack below and ease into their slots.
            float lineStep = FontSize * 1.15f;
            float stackH = Active.Count * lineStep + Math.Max(0, Active.Count - 1) * Spacing;
            // Four lines at size 68 give a step of 78.2, a stack 348.8 tall and a top at 712.8 −
            // 174.4 = 538.4; the clamp keeps the stack at least 20 units from both edges.
            float top = Mathf.Clamp(1080f * AnchorY - stackH / 2f, 20f, 1080f - 20f - stackH);
            for (int i = 0; i < Active.Count; i++)
            {
                var l = Active[i];
                float target = top + i * (lineStep + Spacing);
                // The factor scales with frame time: at 60 fps each frame closes about 21% of the
                // gap, at the same speed for other frame rates; new lines start 0.35 of a step low
                // and slide up.
                l.Y = float.IsNaN(l.Y) ? target + lineStep * 0.35f
                                       : Mathf.Lerp(l.Y, target, 1 - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                l.Rt.anchoredPosition = new Vector2(0f, -l.Y);
                float age = now - l.Born;
                // Linear fades: age 0.1 s gives alpha 0.5, full from 0.2 to 3.2 s, 0.5 again at
                // 3.4 s and 0 at 3.6 s.
                float a = age < FadeIn ? age / FadeIn
                        : age < FadeIn + Hold ? 1f
                        : Mathf.Max(0f, 1f - (age - FadeIn - Hold) / FadeOut);
                l.Tmp.alpha = a;
            }
        }
    }
}
