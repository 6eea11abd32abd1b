/*
 * Supplies a sprite of the driver's hand, built once and then cached. It loads the sprite from
 * Resources, or if that fails, rasterises a 256x256 texture from a signed distance field. Distance
 * combines capsules for the palm, four fingers, thumb and wrist, and gives the alpha. Relief turns
 * the same distance, plus extra creases and highlights, into a grey level, which the displaying
 * Image tints. EstPhoto reports which of the two paths produced the cached sprite.
 */
using UnityEngine;

namespace LanmeRex.Jeu
{
    // Main du driver pour l'interface : une photo si la ressource existe,
    // sinon une forme dessinée une fois à partir de capsules.
    public static class FormeMain
    {
        // Photo détourée, fond transparent, chargée depuis les
        // ressources ; si elle manque, la forme dessinée ci-dessous sert.
        public static bool EstPhoto => Main != null && _photo;
        /// <summary>
        /// Cache shared by every caller; it is filled on the first read of Main.
        /// </summary>
        private static Sprite _main;
        /// <summary>
        /// Set only when the loaded resource was used; stays false for the drawn hand.
        /// </summary>
        private static bool _photo;

        public static Sprite Main
        {
            get
            {
                if (_main != null) return _main;
                var photo = Resources.Load<Sprite>("Interface/MainDriver");
                if (photo != null)
                {
                    _main = photo;
                    _photo = true;
                    return _main;
                }
                // All shape coordinates below are in 0..1 texture space, so n changes only the
                // resolution.
                const int n = 256;
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.DontSave
                };
                // Width of one anti-aliased edge band, 1.8 pixels in UV units. Alpha is 0.5
                // exactly on the outline, 1 at a depth of bord inside and 0 at bord outside, a
                // ramp about 3.6 pixels wide.
                const float bord = 1.8f / n;
                var pixels = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Samples the centre of each pixel, so x = 0 maps to 0.5/256.
                        var p = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                        float d = Distance(p);
                        float alpha = Mathf.Clamp01(0.5f - d / (2f * bord));
                        float relief = Relief(p, d);
                        // La couleur vient de l'Image qui affiche le sprite ;
                        // l'alpha dessine la main, le relief passe en niveaux
                        // de gris pour rester lisible sur n'importe quelle teinte.
                        byte v = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Clamp(relief, 0.38f, 1.12f)) * 255f);
                        // Row-major index; SetPixels32 takes row 0 as the bottom row of the
                        // texture.
                        pixels[y * n + x] = new Color32(v, v, v, (byte)Mathf.RoundToInt(alpha * 255f));
                    }
                tex.SetPixels32(pixels);
                tex.Apply(false, false);
                // Pivot at the centre, 100 pixels per unit.
                _main = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
                _main.hideFlags = HideFlags.DontSave;
                return _main;
            }
        }

        // Doigts : capsules du point (x, y), au bout du doigt, au point
        // (z, w), à sa base.
        private static readonly Vector4[] Doigts =
        {
            new Vector4(0.205f, 0.520f, 0.630f, 0.535f),
            new Vector4(0.190f, 0.400f, 0.640f, 0.415f),
            new Vector4(0.215f, 0.288f, 0.635f, 0.300f),
            new Vector4(0.270f, 0.192f, 0.620f, 0.205f),
        };
        // Rayon de chaque doigt.
        private static readonly float[] Epaisseurs = { 0.054f, 0.057f, 0.053f, 0.047f };
        /// <summary>
        /// Endpoints and radii of the other capsules, in the same UV space as Doigts.
        /// </summary>
        private static readonly Vector2 PaumeA = new Vector2(0.545f, 0.240f);
        private static readonly Vector2 PaumeB = new Vector2(0.560f, 0.520f);
        private static readonly Vector2 PouceA = new Vector2(0.300f, 0.620f);
        private static readonly Vector2 PouceB = new Vector2(0.590f, 0.560f);
        private static readonly Vector2 PoignetA = new Vector2(0.590f, 0.045f);
        private static readonly Vector2 PoignetB = new Vector2(0.600f, 0.170f);
        private const float RayonPaume = 0.150f;
        private const float RayonPouce = 0.070f;
        private const float RayonPoignet = 0.130f;

        /// <summary>
        /// Union of all capsules: the minimum of their signed distances, negative inside the hand.
        /// </summary>
        private static float Distance(Vector2 p)
        {
            float d = Capsule(p, PaumeA, PaumeB, RayonPaume);
            for (int i = 0; i < Doigts.Length; i++)
                d = Mathf.Min(d, Capsule(p, new Vector2(Doigts[i].x, Doigts[i].y),
                    new Vector2(Doigts[i].z, Doigts[i].w), Epaisseurs[i]));
            d = Mathf.Min(d, Capsule(p, PouceA, PouceB, RayonPouce));
            d = Mathf.Min(d, Capsule(p, PoignetA, PoignetB, RayonPoignet));
            return d;
        }

        // Relief : bord assombri, creux entre les doigts et sous le
        // pouce, pouce et jointures éclairés.
        private static float Relief(Vector2 p, float d)
        {
            float r = 1f;
            // Darkens by 0.30 on and outside the outline, easing to nothing 0.028 inside it, so
            // only a thin rim is shaded.
            r -= 0.30f * Mathf.Clamp01(1f + d / 0.028f);
            // One crease per pair of neighbouring fingers, three in all. Each runs from just past
            // the nearer tip to 0.115 short of the nearer base, along the midline between the two
            // fingers, and darkens by up to 0.30 within 0.016 of that line.
            for (int i = 0; i < Doigts.Length - 1; i++)
            {
                float y = (Doigts[i].y + Doigts[i + 1].y) * 0.5f;
                float yf = (Doigts[i].w + Doigts[i + 1].w) * 0.5f;
                var u = new Vector2(Mathf.Min(Doigts[i].x, Doigts[i + 1].x) + 0.015f, y);
                var v = new Vector2(Mathf.Min(Doigts[i].z, Doigts[i + 1].z) - 0.115f, yf);
                r -= 0.30f * Mathf.Clamp01(1f - Capsule(p, u, v, 0f) / 0.016f);
            }
            // Crease under the thumb, a segment shifted about 0.067 below the thumb's axis,
            // darkening by up to 0.26 within 0.024.
            r -= 0.26f * Mathf.Clamp01(1f - Capsule(p,
                PouceA + new Vector2(0.005f, -0.068f), PouceB + new Vector2(0f, -0.066f), 0f) / 0.024f);
            // Soft highlight just above the thumb's axis, adding up to 0.12 within 0.045.
            r += 0.12f * Mathf.Clamp01(1f - Capsule(p,
                PouceA + new Vector2(0f, 0.022f), PouceB + new Vector2(0f, 0.022f), 0f) / 0.045f);
            // Round bright spot near the tip end of each finger, weighted by RayonPaume (0.15) and
            // falling to zero at a distance of 0.055.
            for (int i = 0; i < Doigts.Length; i++)
                r += RayonPaume * Mathf.Clamp01(1f -
                    Vector2.Distance(p, new Vector2(Doigts[i].x + 0.035f, Doigts[i].y + 0.012f)) / 0.055f);
            return r;
        }

        /// <summary>
        /// Projects p onto segment a-b, clamps the projection to the segment, and subtracts the
        /// radius. For p (0.5, 0.5) on segment (0, 0)-(1, 0) with radius 0.1: t = 0.5, distance
        /// 0.5, result 0.4. A segment shorter than 1e-3 is treated as the single point a.
        /// </summary>
        private static float Capsule(Vector2 p, Vector2 a, Vector2 b, float rayon)
        {
            var ab = b - a;
            var ap = p - a;
            float denom = ab.sqrMagnitude;
            float t = denom > 1e-6f ? Mathf.Clamp01(Vector2.Dot(ap, ab) / denom) : 0f;
            return (ap - ab * t).magnitude - rayon;
        }
    }
}
