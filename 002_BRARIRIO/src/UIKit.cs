/*
 * Builds Unity UI widgets from code. Each helper creates a GameObject with a RectTransform under a
 * given parent, adds UI components and returns the part a caller needs to keep. Rect is the base
 * for every other builder. Row wraps it in a fixed-height LayoutElement, so Button, Header,
 * Slider, Cycle and Spacer stack inside a VerticalLayoutGroup made by VStack. Label reads the
 * shared fonts at the moment it runs, so fonts assigned later do not change text already built.
 * Clicks and hovers play sounds through GameAudio.I only when that instance exists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BRARIRIO
{
    /// <summary>
    /// Builds UI by hand (no prefabs, so no Unity inspector tinkering).
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// Shared palette. Ink is the default text colour, and Accent marks headers, slider fill
        /// and hovered small buttons.
        /// </summary>
        public static readonly Color Ink    = new Color(0.92f, 0.90f, 0.84f, 1f);
        public static readonly Color Dim    = new Color(0.70f, 0.70f, 0.66f, 1f);
        public static readonly Color Accent = new Color(0.78f, 0.20f, 0.16f, 1f);
        public static readonly Color Glass  = new Color(0.04f, 0.05f, 0.05f, 0.72f);
        public static readonly Color Good   = new Color(0.45f, 0.85f, 0.55f, 1f);
        public static readonly Color Warn   = new Color(0.95f, 0.75f, 0.3f, 1f);
        /// <summary>
        /// Body is the fallback font in Label. Title is used by buttons, headers and small buttons.
        /// </summary>
        public static Font Body, Title, Heavy;

        /// <summary>
        /// Anchors are fractions of the parent (0 to 1), and offsets are pixels from those anchors.
        /// With the default zero offsets, anchors (0,0) to (1,1) stretch the rect over its whole
        /// parent. SetParent with false keeps local values, so anchors apply to the new parent.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, Vector2 aMin, Vector2 aMax, Vector2 offMin = default, Vector2 offMax = default)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = aMin; r.anchorMax = aMax;
            r.offsetMin = offMin; r.offsetMax = offMax;
            return r;
        }

        public static Image Panel(Transform parent, string name, Vector2 aMin, Vector2 aMax, Color c,
                                  Vector2 offMin = default, Vector2 offMax = default)
        {
            // Image is added to the rect, so its colour fills the whole anchored area.
            var img = Rect(parent, name, aMin, aMax, offMin, offMax).gameObject.AddComponent<Image>();
            img.color = c;
            return img;
        }

        public static Text Label(Transform parent, string text, int size, Font f = null, Color? c = null,
                                 TextAnchor a = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
        {
            // The label fills its parent. Overflow on both axes means long text is neither wrapped
            // nor cut. With raycastTarget off, pointer hits pass to the button Image underneath.
            var t = Rect(parent, "Text", Vector2.zero, Vector2.one).gameObject.AddComponent<Text>();
            // An explicit != null test is used because Unity overloads equality for destroyed
            // objects, and ?? would bypass that overload.
            t.font = f != null ? f : Body;
            t.text = text;
            t.fontSize = size;
            t.color = c ?? Ink;
            t.alignment = a;
            t.fontStyle = style;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Soft drop shadow behind a piece of text for legibility.</summary>
        public static Shadow Outline(Graphic g, float d = 2f, float a = 0.7f)
        {
            // Offset (d, -d) puts the shadow right and down. The defaults give 2 px each way in
            // black at 70% alpha.
            var s = g.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0, 0, 0, a);
            s.effectDistance = new Vector2(d, -d);
            return s;
        }

        /// <summary>
        /// Child size control lets each row's LayoutElement set its height. Width is stretched to
        /// the full stack, but height is not, so spare space stays empty below the rows.
        /// </summary>
        public static VerticalLayoutGroup VStack(RectTransform rt, float spacing, TextAnchor align = TextAnchor.UpperLeft, int pad = 0)
        {
            var v = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.childAlignment = align;
            v.childControlHeight = true;
            v.childControlWidth = true;
            v.childForceExpandHeight = false;
            v.childForceExpandWidth = true;
            v.padding = new RectOffset(pad, pad, pad, pad);
            return v;
        }

        /// <summary>
        /// Min and preferred height are both h, so the layout cannot shrink the row below h.
        /// </summary>
        private static LayoutElement Row(Transform parent, string name, float h)
        {
            var rt = Rect(parent, name, Vector2.zero, Vector2.one);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            return le;
        }

        /// <summary>A text button with a highlight on hover + hover/click sound.</summary>
        public static Button Button(Transform parent, string text, UnityEngine.Events.UnityAction onClick, float h = 64f, int size = 30)
        {
            var row = Row(parent, "Btn " + text, h);
            // The transparent Image still receives raycasts and serves as the tint target for the
            // button.
            var bg = row.gameObject.AddComponent<Image>(); bg.color = new Color(1, 1, 1, 0);
            var b = row.gameObject.AddComponent<Button>();
            // colors is a struct copy, so the edits only take effect once it is assigned back.
            var cb = b.colors;
            cb.normalColor = new Color(1, 1, 1, 0);
            cb.highlightedColor = new Color(0.78f, 0.20f, 0.16f, 0.55f);
            cb.pressedColor = new Color(0.90f, 0.30f, 0.20f, 0.8f);
            cb.selectedColor = new Color(1, 1, 1, 0.06f);
            cb.disabledColor = new Color(1, 1, 1, 0);
            cb.fadeDuration = 0.08f;
            b.colors = cb;
            b.targetGraphic = bg;

            // Button text is upper-cased and inset 22 px from the left edge.
            var label = Label(row.transform, text.ToUpperInvariant(), size, Title, Ink, TextAnchor.MiddleLeft);
            ((RectTransform)label.transform).offsetMin = new Vector2(22, 0);

            // The click sound is added before the caller's listener, so it is invoked first.
            b.onClick.AddListener(() => GameAudio.I?.Play2D("ui_click", 0.6f, 1f));
            b.onClick.AddListener(onClick);
            row.gameObject.AddComponent<HoverSound>();
            return b;
        }

        public static Text Header(Transform parent, string text, int size = 22)
        {
            // Row height is size + 26. For the default 22 that gives 48 px, with text sitting 6 px
            // in and 4 px up from the bottom-left corner.
            var row = Row(parent, "Header", size + 26);
            var t = Label(row.transform, text.ToUpperInvariant(), size, Title, Accent, TextAnchor.LowerLeft);
            ((RectTransform)t.transform).offsetMin = new Vector2(6, 4);
            return t;
        }

        public static Slider Slider(Transform parent, string label, float min, float max, float value,
                                    Action<float> onChange, Func<float, string> fmt)
        {
            // Horizontal split: name over 0–0.42 of the width, track over 0.44–0.84, value text
            // over 0.86–1.
            var row = Row(parent, "Slider " + label, 50f);
            var name = Label(row.transform, label, 22, Body, Ink, TextAnchor.MiddleLeft);
            var nr = (RectTransform)name.transform; nr.anchorMax = new Vector2(0.42f, 1f); nr.offsetMin = new Vector2(8, 0);
            var val = Label(row.transform, fmt(value), 22, Body, Dim, TextAnchor.MiddleRight);
            var vr = (RectTransform)val.transform; vr.anchorMin = new Vector2(0.86f, 0); vr.offsetMax = new Vector2(-8, 0);

            // Both anchors sit on the vertical midline, so the ±12 px offsets make a 24 px-tall
            // track.
            var track = Rect(row.transform, "Track", new Vector2(0.44f, 0.5f), new Vector2(0.84f, 0.5f), new Vector2(0, -12), new Vector2(0, 12));
            Panel(track, "Bg", new Vector2(0, 0.4f), new Vector2(1, 0.6f), new Color(1, 1, 1, 0.15f));
            var fill = Panel(Rect(track, "FillArea", new Vector2(0, 0.4f), new Vector2(1, 0.6f)), "Fill",
                             Vector2.zero, Vector2.one, Accent);
            // The handle area is inset 8 px on each side. The handle is 16 px wide and centred on
            // its anchor, so it stays within the track at both ends.
            var handle = Panel(Rect(track, "HandleArea", Vector2.zero, Vector2.one, new Vector2(8, 0), new Vector2(-8, 0)), "Handle",
                               new Vector2(0, 0), new Vector2(0, 1), Ink, new Vector2(-8, 0), new Vector2(8, 0));

            var s = track.gameObject.AddComponent<Slider>();
            s.fillRect = (RectTransform)fill.transform;
            s.handleRect = (RectTransform)handle.transform;
            s.targetGraphic = handle;
            s.minValue = min; s.maxValue = max;
            // The start value is set without notifying, so building the slider does not call
            // onChange. The value text starts from fmt(value).
            s.SetValueWithoutNotify(value);
            // Each change first reformats the value text, then reports the value to the caller.
            s.onValueChanged.AddListener(v =>
            {
                val.text = fmt(v);
                onChange(v);
            });
            return s;
        }

        /// <summary>Cycles through string options with &lt; and &gt; buttons.</summary>
        public static Action<int> Cycle(Transform parent, string label, string[] options, int index, Action<int> onChange)
        {
            var row = Row(parent, "Cycle " + label, 50f);
            var name = Label(row.transform, label, 22, Body, Ink, TextAnchor.MiddleLeft);
            var nr = (RectTransform)name.transform; nr.anchorMax = new Vector2(0.42f, 1f); nr.offsetMin = new Vector2(8, 0);

            // Display is clamped. With 3 options and index 5, the text shows options[2].
            Text val = Label(row.transform, options[Mathf.Clamp(index, 0, options.Length - 1)], 22, Body, Ink, TextAnchor.MiddleCenter, FontStyle.Bold);
            var vr = (RectTransform)val.transform; vr.anchorMin = new Vector2(0.5f, 0); vr.anchorMax = new Vector2(0.92f, 1);

            int cur = index;
            void set(int i)
            {
                // Adding Length keeps the index non-negative. With 3 options, "<" from 0 gives
                // (-1+3)%3 = 2, and ">" from 2 gives 5%3 = 2... rather (2+1+3)%3 = 0, so the
                // selection wraps around in both directions.
                cur = (i + options.Length) % options.Length;
                val.text = options[cur];
                onChange(cur);
            }
            SmallBtn(row.transform, "<", new Vector2(0.44f, 0), new Vector2(0.50f, 1), () => set(cur - 1));
            SmallBtn(row.transform, ">", new Vector2(0.92f, 0), new Vector2(0.98f, 1), () => set(cur + 1));
            // The returned setter syncs the index and text from outside without calling onChange.
            return i => { cur = i; val.text = options[Mathf.Clamp(i, 0, options.Length - 1)]; };
        }

        private static void SmallBtn(Transform parent, string text, Vector2 aMin, Vector2 aMax, UnityEngine.Events.UnityAction a)
        {
            // The 0.08 alpha Image is multiplied by the tint colours. White leaves it faint, and
            // Accent tints it on hover.
            var img = Panel(parent, "Btn" + text, aMin, aMax, new Color(1, 1, 1, 0.08f));
            var b = img.gameObject.AddComponent<Button>();
            ColorBlock cb = b.colors;
            cb.highlightedColor = Accent;
            cb.normalColor = Color.white;
            b.colors = cb;
            b.targetGraphic = img;
            Label(img.transform, text, 24, Title, Ink, TextAnchor.MiddleCenter);
            b.onClick.AddListener(() => GameAudio.I?.Play2D("ui_click", 0.5f, 1f));
            b.onClick.AddListener(a);
        }

        public static void Spacer(Transform parent, float h)
        {
            // An empty fixed-height row used as vertical space in a stack.
            Row(parent, "Space", h);
        }
    }

    /// <summary>
    /// Added to button rows, whose transparent Image receives the pointer, so a quiet sound plays
    /// on each hover entry.
    /// </summary>
    public class HoverSound : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
    {
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        { GameAudio.I?.Play2D("ui_hover", 0.25f, 1f); }
    }
}
