/*
 * Builds flat-colour toon materials on first request and reuses them, keyed by the exact colour.
 * The shader is loaded once, on the first build. Later calls with the same colour get the cached
 * material, so a different grain value only takes effect the first time a colour is requested.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ancient.Rendering
{
    // One cached material per flat palette colour.
    public static class InkMaterials
    {
        public static readonly Color Paper = new Color(0.91f, 0.87f, 0.78f);
        public static readonly Color Ink = new Color(0.12f, 0.11f, 0.10f);
        public static readonly Color Wall = new Color(0.86f, 0.81f, 0.70f);
        public static readonly Color Roof = new Color(0.27f, 0.27f, 0.29f);
        public static readonly Color Wood = new Color(0.36f, 0.26f, 0.19f);
        public static readonly Color Lacquer = new Color(0.56f, 0.20f, 0.16f);
        public static readonly Color Willow = new Color(0.45f, 0.52f, 0.40f);
        public static readonly Color Water = new Color(0.62f, 0.67f, 0.64f);
        public static readonly Color Earth = new Color(0.78f, 0.72f, 0.60f);
        public static readonly Color Stone = new Color(0.66f, 0.64f, 0.60f);
        public static readonly Color Field = new Color(0.62f, 0.66f, 0.47f);
        public static readonly Color Skin = new Color(0.85f, 0.74f, 0.6f);

        private static readonly Dictionary<Color, Material> Cache = new Dictionary<Color, Material>();
        private static Shader _shader;

        public static Material Get(Color c, float grain = 0.35f)
        {
            // The null check also catches a cached material that Unity has destroyed, and rebuilds
            // it.
            if (Cache.TryGetValue(c, out var m) && m != null) return m;
            if (_shader is null) _shader = Resources.Load<Shader>("Shaders/InkToon");
            // The name includes the RGB hex of the colour, so each palette entry is recognisable
            // in the frame debugger.
            m = new Material(_shader) { name = "Ink_" + ColorUtility.ToHtmlStringRGB(c) };
            m.SetColor("_BaseColor", c);
            // The shade is the colour darkened to 45% and then pulled 35% toward a cool grey. For
            // Paper (0.91, 0.87, 0.78), that gives (0.41, 0.39, 0.35), which lerps to about (0.35,
            // 0.34, 0.33).
            m.SetColor("_ShadeColor", Color.Lerp(c * 0.45f, new Color(0.25f, 0.25f, 0.28f), 0.35f));
            m.SetFloat("_Grain", grain);
            Cache[c] = m;
            return m;
        }
    }
}
