/*
 * Builds three white UI sprites in code the first time each is read, then caches them in static
 * fields: a filled disc, a ring, and a nine-slice rounded rectangle. Each getter returns its field
 * when it is set, and otherwise builds the sprite with Rond or Construire. Both builders fill an
 * RGBA32 texture in which only the alpha carries the shape, with a half-pixel soft edge. They
 * upload it without mipmaps and wrap it in a centred sprite. Because the colour is white, a UI
 * Image tint gives the final colour, and no call order is needed.
 */
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>Formes de l'interface tracées une bonne fois, à la demande, puis gardées en cache.</summary>
    public static class FormesInterface
    {
        static Sprite _arrondi;

        /// <summary>Un disque plein.</summary>
        public static Sprite Disque
        {
            // Rond(0) skips the inner test, so the disc is solid out to its soft rim.
            get { if (_disque != null) return _disque; _disque = Rond(0f); return _disque; }
        }

        /// <summary>Un anneau : un disque creusé jusqu'à 80 % de son rayon.</summary>
        public static Sprite Anneau
        {
            // On the 256 texture the outer radius is 127, so the hole's soft edge sits near 0.8 ×
            // 127 = 101.6 pixels from the centre.
            get { if (_anneau != null) return _anneau; _anneau = Rond(0.8f); return _anneau; }
        }

        static Sprite _disque, _anneau;

        /// <summary>
        /// creux is the inner radius as a fraction of the outer one; 0 or less gives a full disc.
        /// </summary>
        static Sprite Rond(float creux)
        {
            const int taille = 256;
            var tex = new Texture2D(taille, taille, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pix = new Color32[taille * taille];
            // centre 128 and rayon 127 keep one pixel of margin, so the half-pixel fade on the rim
            // is not cut off by the texture border.
            float centre = taille * 0.5f, rayon = centre - 1f;
            for (int y = 0; y < taille; y++)
                for (int x = 0; x < taille; x++)
                {
                    // Distances are measured from pixel centres, hence the +0.5 on each
                    // coordinate.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f),
                                               new Vector2(centre, centre));
                    // plein à l'intérieur, un liseré d'anticrénelage sur le bord
                    float plein = Mathf.Clamp01(rayon - d + 0.5f);
                    // Taking the minimum of the outer and inner coverage hollows the disc; a pixel
                    // exactly at d = 101.6 gets 0.5 from the inner term, about alpha 128.
                    if (creux > 0f)
                        plein = Mathf.Min(plein, Mathf.Clamp01(d - rayon * creux + 0.5f));
                    pix[y * taille + x] = new Color32(255, 255, 255,
                                                      (byte)Mathf.RoundToInt(plein * 255f));
                }
            tex.SetPixels32(pix);
            // Apply(false, true) uploads without mipmaps and makes the texture unreadable, so its
            // pixels cannot be read back afterwards.
            tex.Apply(false, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, taille, taille), new Vector2(0.5f, 0.5f), 100f,
                                       0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>Un sprite 9-tranches aux coins arrondis, rayon 14 sur 48, bords dégradés d'un
        /// demi-pixel : les coins gardent leur rayon quelle que soit la taille de la zone.</summary>
        public static Sprite Arrondi
        {
            get { if (_arrondi != null) return _arrondi; _arrondi = Construire(); return _arrondi; }
        }

        static Sprite Construire()
        {
            // A radius of 14 on a 48 texture leaves a 20-pixel middle band that the nine-slice
            // stretches.
            const int taille = 48, rayon = 14;
            var tex = new Texture2D(taille, taille, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var pix = new Color32[taille * taille];
            for (int y = 0; y < taille; y++)
                for (int x = 0; x < taille; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    // q is p clamped into the inner square [14, 34], so the distance from p to q
                    // is the distance to that square, which is zero inside it. At pixel (0.5,
                    // 0.5), q is (14, 14) and the distance is about 19.1, giving alpha 0. At (0.5,
                    // 24) the distance is 13.5, giving plein = 1, so the straight edges stay
                    // opaque.
                    var q = new Vector2(Mathf.Clamp(p.x, rayon, taille - rayon),
                                        Mathf.Clamp(p.y, rayon, taille - rayon));
                    // plein à l'intérieur du rayon, un liseré d'anticrénelage sur le bord
                    float plein = Mathf.Clamp01(rayon - Vector2.Distance(p, q) + 0.5f);
                    pix[y * taille + x] = new Color32(255, 255, 255,
                                                      (byte)Mathf.RoundToInt(plein * 255f));
                }
            tex.SetPixels32(pix);
            tex.Apply(false, true);
            // The 14-pixel border on all four sides matches the corner radius, so the corners keep
            // their size while the middle stretches.
            var sprite = Sprite.Create(tex, new Rect(0, 0, taille, taille), new Vector2(0.5f, 0.5f), 100f,
                                       0, SpriteMeshType.FullRect,
                                       new Vector4(rayon, rayon, rayon, rayon));
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }
    }
}
