/*
 * Creates the game's shared materials from a GameAssets bundle and exposes them as static fields.
 * Init must run before any field is read and before Particle is called, because it stores the
 * bundle that Surf and Particle take their shaders from. Most surfaces come from Surf with a
 * texture pair, a tint and shading values, and some then receive an emission colour or the
 * object-space flag. The skin, water and particle materials are set up by hand on their own
 * shaders. Calling Init again builds new materials and replaces the references.
 */
using UnityEngine;

namespace BRARIRIO
{
    /// <summary>Shared materials built from the game's assets.</summary>
    public static class Mats
    {
        public static Material ConcreteTop, ConcreteSide, ConcreteStart, MetalTop, MetalSide, WoodTop, WoodSide, Crumble, RustTop;
        public static Material Container1, Container2, Buoy, Water, Skin, CrowSkin;
        public static Material Lamp, Silhouette, SilhouetteFar, Rope, Finish, Rebar, HazardRed, Stripe;
        public static Material Warning, Shadow, Belt, Bouncy, SlickMat, Ghost, Trim, GateGlow, Chevron, PaleSkin, ParticleAlpha, ParticleAdd;
        /// <summary>
        /// Kept after Init so that Surf and Particle can reach the shaders; Particle stays public
        /// and relies on this being set.
        /// </summary>
        static GameAssets A;

        public static void Init(GameAssets a)
        {
            // Assigned first, because every Surf and Particle call below reads it.
            A = a;
            // After the textures, Surf takes the tint, smoothness, metallic, texture scale, top
            // amount, wetness and an optional bump scale; e.g. Crumble raises the bump to 1.6, and
            // SlickMat flattens it to 0.4.
            ConcreteTop = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.74f, 0.71f, 0.64f), 0.22f, 0f, 0.32f, 0.25f, 0.35f);
            ConcreteSide = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.56f, 0.55f, 0.5f), 0.3f, 0f, 0.32f, 0f, 0.3f);
            ConcreteStart = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.8f, 0.78f, 0.7f), 0.2f, 0f, 0.32f, 0.15f, 0.2f);
            Crumble = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.62f, 0.55f, 0.47f), 0.18f, 0f, 0.5f, 0.1f, 0.45f, 1.6f);
            MetalTop = Surf(a.metalAlbedo, a.metalNormal, new Color(0.58f, 0.55f, 0.5f), 0.45f, 0.6f, 0.45f, 0.15f, 0.3f);
            MetalSide = Surf(a.metalAlbedo, a.metalNormal, new Color(0.38f, 0.33f, 0.3f), 0.4f, 0.55f, 0.45f, 0f, 0.35f);
            RustTop = Surf(a.metalAlbedo, a.metalNormal, new Color(0.55f, 0.4f, 0.3f), 0.35f, 0.4f, 0.4f, 0.1f, 0.4f);
            WoodTop = Surf(a.woodAlbedo, a.woodNormal, new Color(0.62f, 0.55f, 0.45f), 0.3f, 0f, 0.6f, 0.05f, 0.35f);
            WoodSide = Surf(a.woodAlbedo, a.woodNormal, new Color(0.38f, 0.33f, 0.27f), 0.45f, 0f, 0.6f, 0f, 0.3f);
            Container1 = Surf(a.metalAlbedo, a.metalNormal, new Color(0.42f, 0.5f, 0.48f), 0.35f, 0.5f, 0.3f, 0.2f, 0.3f);
            Container2 = Surf(a.metalAlbedo, a.metalNormal, new Color(0.55f, 0.32f, 0.24f), 0.35f, 0.5f, 0.3f, 0.2f, 0.3f);
            Buoy = Surf(a.metalAlbedo, a.metalNormal, new Color(0.62f, 0.5f, 0.28f), 0.4f, 0.4f, 0.6f, 0.1f, 0.3f);
            Silhouette = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.42f, 0.42f, 0.4f), 0.15f, 0f, 0.08f, 0f, 0.4f);
            SilhouetteFar = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.35f, 0.36f, 0.35f), 0.1f, 0f, 0.04f, 0f, 0.3f);
            Rebar = Surf(a.metalAlbedo, a.metalNormal, new Color(0.3f, 0.2f, 0.15f), 0.3f, 0.5f, 1.2f, 0f, 0.2f);
            Rope = Surf(a.woodAlbedo, a.woodNormal, new Color(0.25f, 0.22f, 0.18f), 0.2f, 0f, 2f, 0f, 0.1f);
            Finish = Surf(a.metalAlbedo, a.metalNormal, new Color(0.45f, 0.36f, 0.28f), 0.4f, 0.6f, 0.4f, 0f, 0.3f);
            // Lamp and GateGlow use a black base so that only their emission shows. Channels above
            // 1 make these HDR colours, brighter than plain white.
            Lamp = Surf(a.metalAlbedo, a.metalNormal, Color.black, 0.5f, 0f, 1f, 0f, 0f);
            Lamp.SetColor("_EmissionColor", new Color(4.2f, 2.9f, 1.6f));
            // HazardRed, Stripe and Bouncy add a faint emission on top of their tint.
            HazardRed = Surf(a.metalAlbedo, a.metalNormal, new Color(0.62f, 0.12f, 0.08f), 0.45f, 0.3f, 0.6f, 0f, 0.2f);
            HazardRed.SetColor("_EmissionColor", new Color(0.12f, 0.01f, 0f));
            Stripe = Surf(a.metalAlbedo, a.metalNormal, new Color(0.9f, 0.86f, 0.72f), 0.3f, 0f, 0.6f, 0f, 0.1f);
            Stripe.SetColor("_EmissionColor", new Color(0.08f, 0.08f, 0.06f));
            Warning = Surf(a.metalAlbedo, a.metalNormal, new Color(0.3f, 0.02f, 0.02f), 0.6f, 0f, 1f, 0f, 0f);
            Belt = Surf(a.metalAlbedo, a.metalNormal, new Color(0.16f, 0.16f, 0.17f), 0.35f, 0.2f, 1.4f, 0f, 0.2f);
            Bouncy = Surf(a.metalAlbedo, a.metalNormal, new Color(0.95f, 0.45f, 0.12f), 0.55f, 0.1f, 0.8f, 0f, 0.1f);
            Bouncy.SetColor("_EmissionColor", new Color(0.25f, 0.08f, 0f));
            // slick (oil/ice): bright, glossy, fully wet, with a flattened bump
            SlickMat = Surf(a.concreteAlbedo, a.concreteNormal, new Color(0.62f, 0.86f, 0.88f), 0.95f, 0f, 0.8f, 0f, 1f, 0.4f);
            SlickMat.SetColor("_EmissionColor", new Color(0.02f, 0.07f, 0.08f));
            // ghost platform: translucent read
            Ghost = Surf(a.metalAlbedo, a.metalNormal, new Color(0.25f, 0.55f, 0.6f), 0.9f, 0f, 0.6f, 0f, 0.5f);
            Ghost.SetColor("_EmissionColor", new Color(0.25f, 0.9f, 1f));
            Trim = Surf(a.metalAlbedo, a.metalNormal, new Color(0.92f, 0.78f, 0.3f), 0.35f, 0f, 1.2f, 0f, 0.1f);

            // pale skin for the hands
            PaleSkin = new Material(a.skinShader) { name = "HandSkin" };
            PaleSkin.SetTexture("_BumpMap", a.skinNormal);
            PaleSkin.SetFloat("_Smoothness", 0.7f);
            PaleSkin.SetFloat("_DetailScale", 4f);
            PaleSkin.SetColor("_RimColor", new Color(0.5f, 0.58f, 0.62f));
            Trim.SetColor("_EmissionColor", new Color(0.06f, 0.05f, 0.01f));
            GateGlow = Surf(a.metalAlbedo, a.metalNormal, Color.black, 0.5f, 0f, 1f, 0f, 0f);
            GateGlow.SetColor("_EmissionColor", new Color(0.5f, 2.2f, 1.6f));
            Chevron = Surf(a.metalAlbedo, a.metalNormal, new Color(0.9f, 0.7f, 0.15f), 0.4f, 0f, 1f, 0f, 0f);
            Chevron.SetColor("_EmissionColor", new Color(0.9f, 0.6f, 0.05f));

            // these surfaces are textured in object space, so their pattern moves with the object
            foreach (var m in new[] { Container1, Container2, Buoy, WoodTop, WoodSide,
                                      Crumble, Bouncy, SlickMat, Ghost })
                m.SetFloat("_ObjectSpace", 1f);

            // Only the normal map is set, so every other water property keeps the shader's default
            // value.
            Water = new Material(a.waterShader) { name = "Water" };
            Water.SetTexture("_NormalMap", a.waterNormal);

            Skin = new Material(a.skinShader) { name = "MonsterSkin" };
            Skin.SetTexture("_BumpMap", a.skinNormal);
            Skin.SetFloat("_Smoothness", 0.42f);
            Skin.SetFloat("_Wet", 0.35f);
            Skin.SetFloat("_Mottle", 0.3f);
            Skin.SetFloat("_DetailScale", 10f);
            Skin.SetColor("_RimColor", new Color(0.62f, 0.7f, 0.78f));
            Skin.SetFloat("_RimPower", 2.6f);

            CrowSkin = new Material(a.skinShader) { name = "CrowSkin" };
            CrowSkin.SetTexture("_BumpMap", a.skinNormal);
            CrowSkin.SetFloat("_Smoothness", 0.55f);
            CrowSkin.SetColor("_RimColor", new Color(0.25f, 0.3f, 0.45f));
            CrowSkin.SetFloat("_Wet", 0f);
            CrowSkin.SetFloat("_DetailScale", 14f);
            // CrowSkin alone sets _GlowColor, with channels above 1.
            CrowSkin.SetColor("_GlowColor", new Color(1.5f, 1.2f, 0.4f));

            ParticleAlpha = Particle(a.softDot, false);
            // Shadow is the non-additive particle material with a black base colour at 0.75 alpha,
            // tinting the soft dot texture dark.
            Shadow = Particle(a.softDot, false);
            Shadow.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0.75f));
            ParticleAdd = Particle(a.softDot, true);
        }

        /// <summary>
        /// Builds a new material on the effects shader for each call. The additive and non-additive
        /// variants differ only in the destination blend value and the _Additive flag.
        /// </summary>
        public static Material Particle(Texture2D tex, bool additive)
        {
            var m = new Material(A.fxShader) { name = additive ? "FXAdd" : "FXAlpha" };
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_SrcBlend", 5);
            m.SetFloat("_DstBlend", additive ? 1 : 10);
            m.SetFloat("_Additive", additive ? 1 : 0);
            m.renderQueue = 3100;   // transparent, after geometry
            return m;
        }

        /// <summary>
        /// Every call makes a new material on the surface shader, so each field is a separate
        /// instance. Instancing is enabled so that renderers sharing one of these materials can be
        /// drawn with GPU instancing.
        /// </summary>
        private static Material Surf(Texture2D alb, Texture2D nrm, Color tint, float smooth, float metal, float scale, float top, float wet, float bump = 1f)
        {
            var m = new Material(A.surfaceShader);
            m.SetTexture("_BaseMap", alb); m.SetTexture("_BumpMap", nrm);
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Smoothness", smooth); m.SetFloat("_Metallic", metal);
            m.SetFloat("_TexScale", scale); m.SetFloat("_TopAmount", top); m.SetFloat("_Wetness", wet);
            m.SetFloat("_BumpScale", bump);
            m.enableInstancing = true;
            return m;
        }
    }
}
