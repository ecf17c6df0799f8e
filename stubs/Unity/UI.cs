/*
 * STAND-IN for the Unity engine: canvases, shaders (property ids), materials, UI graphics and TextMeshPro. Nothing is drawn;
 * every value set is stored and reads back (a graphic's and a text's values also through a wrapper
 * of its pointer), and a text's preferred width follows its length and font size so layout code
 * that shrinks wide text has something to measure.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// A new Shader is made for any name, so this never gives null, unlike Unity, which returns
        /// null when no shader of that name exists.
        /// </summary>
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

        /// <summary>
        /// The value is dropped here, while Unity keeps it as a global value for every shader that
        /// reads that property.
        /// </summary>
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
        public Graphic() { color = Color.white; raycastTarget = true; }
        public Graphic(IntPtr pointer) : base(pointer) { }

        public virtual Color color { get => Get<Color>(); set => Set(value); }
        public bool raycastTarget { get => Get<bool>(); set => Set(value); }
    }

    public class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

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

        /// <summary>
        /// searchFallbacks and tryAddCharacter are ignored, so only this asset's own set counts,
        /// where TextMeshPro would also look in fallback assets and could add a missing glyph to a
        /// dynamic asset.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            ((TMP_FontAsset)Self)._chars.Contains(character);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        public TMP_Text()
        {
            text = "";
            fontSize = 36f;
            alignment = TextAlignmentOptions.TopLeft;
            enableWordWrapping = true;
        }

        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public TMP_FontAsset font { get => Get<TMP_FontAsset>(); set => Set(value); }
        public string text { get => Get<string>(); set => Set(value); }
        public float fontSize { get => Get<float>(); set => Set(value); }
        public FontStyles fontStyle { get => Get<FontStyles>(); set => Set(value); }
        public TextAlignmentOptions alignment { get => Get<TextAlignmentOptions>(); set => Set(value); }
        public bool enableWordWrapping { get => Get<bool>(); set => Set(value); }
        public TextOverflowModes overflowMode { get => Get<TextOverflowModes>(); set => Set(value); }
        public float outlineWidth { get => Get<float>(); set => Set(value); }
        public Color32 outlineColor { get => Get<Color32>(); set => Set(value); }

        /// <summary>This text's own material instance, made on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                var m = Get<Material>();
                if (m == null) Set(m = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "TMP material" });
                return m;
            }
        }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public float preferredWidth => (text?.Length ?? 0) * fontSize * 0.5f;

        /// <summary>
        /// Does nothing here, while TextMeshPro rebuilds the text's mesh and layout at once.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }
}
