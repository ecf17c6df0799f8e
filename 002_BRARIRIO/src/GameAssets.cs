/*
 * Holds the editor-assigned references the game draws on: shaders, the sky material, surface and
 * effect textures, creature models with their animator controllers, fonts and named audio clips,
 * created from the asset menu.
 */
using UnityEngine;

namespace BRARIRIO
{
    [CreateAssetMenu(menuName = "BRARIRIO/Game Assets")]
    public class GameAssets : ScriptableObject
    {
        [Header("Shaders")]
        public Shader surfaceShader;
        public Shader waterShader;
        public Shader fxShader;
        public Shader skinShader;
        public Material skyMaterial;

        [Header("Textures")]
        public Texture2D concreteAlbedo, concreteNormal;
        public Texture2D metalAlbedo, metalNormal;
        public Texture2D woodAlbedo, woodNormal;
        public Texture2D skinNormal;
        public Texture2D waterNormal;
        public Texture2D softDot, ringTex, featherTex, streakTex, vignetteTex;

        [Header("Creatures")]
        public GameObject monsterModel; public RuntimeAnimatorController monsterAnimator;
        public GameObject crowModel; public RuntimeAnimatorController crowAnimator;

        [Header("UI")]
        public Font uiFont, titleFont, hudFont;
        public Texture2D giftPlaceholder;

        [Header("Audio")] public NamedClip[] clips = System.Array.Empty<NamedClip>();
        /// <summary>
        /// Linear scan of clips that returns the first entry whose name matches exactly, or null if
        /// none does.
        /// </summary>
        public AudioClip Clip(string n) { foreach (var c in clips) if (c.name == n) return c.clip; return null; }
    }
}
