/*
 * STAND-IN for the Unity engine: canvases, shaders (property ids), materials, UI graphics and TextMeshPro. Nothing is drawn;
 * every value set is stored and reads back, and a text's preferred width follows its length and
 * font size so layout code that shrinks wide text has something to measure.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static Shader Find(string name) => new Shader { name = name };

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(int id, float value) { }
        public static void SetGlobalVectorArray(int id, Vector4[] values) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetColor(string property, Color value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetFloat(string property, float value) => _values[property] = value;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public enum TextOverflowModes { Overflow }

    /// <summary>A font asset: a name and the characters it has glyphs for (printable Latin-1 unless given).</summary>
    public class TMP_FontAsset : Object
    {
        private readonly HashSet<char> _chars = new HashSet<char>();

        public TMP_FontAsset(string name, string characters = null)
        {
            this.name = name;
            if (characters != null) _chars.UnionWith(characters);
            else for (char c = ' '; c <= 'ÿ'; c++) if (c < 0x7f || c >= 0xa0) _chars.Add(c);
        }

        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            ((TMP_FontAsset)Self)._chars.Contains(character);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        private Material _fontMaterial;

        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }

        /// <summary>This text's own material instance, made on first use.</summary>
        public Material fontMaterial => _fontMaterial ??= new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "TMP material" };

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public float preferredWidth => (text?.Length ?? 0) * fontSize * 0.5f;

        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
