using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le motif d'une tenue de jockey : un dessin en seconde couleur, peint par-dessus
    /// la couleur principale de la casaque ou de la toque.
    ///
    /// <para>La texture se calcule une fois par couple (couleurs, motif) puis se mémorise.
    /// Structure :</para>
    /// <list type="bullet">
    ///   <item>la <b>géométrie</b> du maillage — positions dans le repère du corps
    ///         (latéral, haut, avant), <b>poids de bras et d'épaule par sommet</b>, tirés
    ///         de la <b>skinning</b>.</item>
    ///   <item>chaque dessin est un <b>masque</b> sur l'espace du corps : il dit où
    ///         peindre la seconde couleur par-dessus la principale.</item>
    /// </list>
    /// <para>Des aperçus 2D (<see cref="ApercuCasaque"/>, <see cref="ApercuToque"/>)
    /// servent au choix du motif.</para>
    /// </summary>
    public static class MotifsTenue
    {
        // Les noms des motifs de casaque ; l'indice 0 est la casaque unie.
        public static readonly string[] NomsCasaque =
        {
            "unie", "manches", "cerclée", "écartelée", "épaulettes",
            "croix", "étoile", "pois", "damier", "chevrons",
            "bretelles", "losanges", "rayures", "sautoir", "ceinture",
            "col et manches", "pointe", "quartiers", "semis d'étoiles",
        };

        // La toque a ses propres motifs ; l'indice 0 est la toque unie.
        public static readonly string[] NomsToque =
        {
            "unie", "cerclée", "écartelée", "étoile", "pois", "ceinture",
            "rayures", "losanges", "croix", "quartiers",
        };

        // La seconde couleur : la teinte choisie pour ce numéro si elle l'est, sinon une
        // couleur de CouleursDriver selon que la principale est claire ou non.
        public static Color SecondeCouleur(Color principale, int numero)
        {
            if (CouleursDriver.Choisie(numero)) return CouleursDriver.Couleur(numero);
            // A main colour brighter than 0.7 in grayscale gets colour 7 as its default second
            // colour, and any other gets colour 10.
            return principale.grayscale > 0.7f ? CouleursDriver.Couleur(7) : CouleursDriver.Couleur(10);
        }

        // ---- API ------------------------------------------------------------------

        // La texture de casaque du rendu. Sans animateur humanoïde, ni bras ni
        // épaules ne sont distingués du torse.
        public static Texture2D Casaque(Renderer rendu, Animator animateur, Color c1, Color c2, int motif)
        {
            // Pattern 0, the plain one, returns no texture, so the caller keeps the plain colour.
            if (rendu == null || motif <= 0) return null;
            Geometrie g = LireGeometrie(rendu, 0, animateur, Vector3.up, Vector3.right);
            if (g == null) return null;
            return Texture("casaque", g, rendu, 0, c1, c2, motif, MotifCasaque(g, motif));
        }

        // La texture de toque, sur le sous-maillage donné : haut et droite donnent le
        // repère local de la tête.
        public static Texture2D Toque(Renderer rendu, int sousMaillage, Vector3 haut, Vector3 droite, Color c1, Color c2, int motif)
        {
            if (rendu == null || motif <= 0) return null;
            Geometrie g = LireGeometrie(rendu, sousMaillage, null, haut, droite);
            if (g == null) return null;
            return Texture("toque", g, rendu, sousMaillage, c1, c2, motif, MotifToque(g, motif));
        }

        // ---- Peinture -------------------------------------------------------------

        private sealed class Geometrie
        {
            public Vector3[] q;      // sommets en (latéral, haut, avant)
            public Vector2[] uv;
            public int[] triangles;  // triangles du sous-maillage peint
            public float[] bras;     // 0..1 — poids de bras, par skinning
            public float[] epaule;   // 0..1 — poids d'épaule, par skinning
            public float cx, cz, ymin, hauteur, largeur;
        }

        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Geometrie> _geometries = new Dictionary<string, Geometrie>();

        private static Texture2D Texture(string genre, Geometrie g, Renderer rendu, int sousMaillage,
                                         Color c1, Color c2, int motif, Func<Vector3, float, float, bool> seconde)
        {
            // The key holds the mesh instance, sub-mesh, pattern and both colours as six-digit RGB
            // hex, so alpha is ignored. Each colour is a fixed six characters, so joining them
            // cannot make two colour pairs share a key.
            string cle = genre + "/" + Maillage(rendu).GetInstanceID() + "/" + sousMaillage + "/" + motif
                       + "/" + ColorUtility.ToHtmlStringRGB(c1) + ColorUtility.ToHtmlStringRGB(c2);
            // A texture destroyed elsewhere compares equal to null in Unity, so it is painted
            // again and replaces the dead entry.
            if (_textures.TryGetValue(cle, out Texture2D cachee) && cachee != null) return cachee;
            cachee = Peindre(g, c1, c2, seconde, 512);
            cachee.name = genre + " " + NomDuMotif(genre, motif);
            _textures[cle] = cachee;
            return cachee;
        }

        // Le nom du motif, dans la liste de son genre — pour nommer ce qu'on porte.
        private static string NomDuMotif(string genre, int motif)
        {
            string[] noms = genre == "toque" ? NomsToque : NomsCasaque;
            // An index outside the list gives "?" instead of throwing.
            return motif >= 0 && motif < noms.Length ? noms[motif] : "?";
        }

        private static Mesh Maillage(Renderer r)
        {
            // A skinned renderer carries its own mesh and has no MeshFilter.
            if (r is SkinnedMeshRenderer s) return s.sharedMesh;
            MeshFilter f = r.GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }

        // La géométrie du maillage, dans le repère du corps : latéral, haut et avant.
        // Avec un animateur humanoïde, ce repère vient du squelette (hanches, cou, haut
        // des bras) ; sinon, du haut et de la droite donnés, en repère local du rendu.
        // Chaque sommet porte son poids de bras et d'épaule, donnés par la skinning :
        // les os du bras — haut du bras, avant-bras, main — pour le poids de bras, l'os
        // d'épaule pour le poids d'épaule. Ces poids sont mis en cache AVEC la
        // géométrie — sous le seuil 0.5, le sommet reste du torse.
        private static Geometrie LireGeometrie(Renderer rendu, int sousMaillage, Animator animateur, Vector3 hautLocal, Vector3 droiteLocale)
        {
            Mesh maillage = Maillage(rendu);
            // The vertex and UV arrays can only be read from a mesh marked readable, so any other
            // mesh gets no texture.
            if (maillage == null || !maillage.isReadable) return null;
            // Only the mesh, sub-mesh and whether an animator was given make up the key. The up
            // and right axes are not in it, so the first call for a mesh fixes the frame that
            // every later call reuses.
            string cle = maillage.GetInstanceID() + "/" + sousMaillage + "/" + (animateur != null);
            if (_geometries.TryGetValue(cle, out Geometrie g)) return g;

            Vector3[] sommets = maillage.vertices;
            Vector2[] uv = maillage.uv;
            int n = sommets.Length;
            // Painting reads one UV per vertex, so a mesh without a full UV set is refused.
            if (n == 0 || uv == null || uv.Length != n) return null;

            g = new Geometrie
            {
                uv = uv,
                triangles = sousMaillage >= 0 && sousMaillage < maillage.subMeshCount
                    ? maillage.GetTriangles(sousMaillage) : maillage.triangles,
                bras = new float[n],
                epaule = new float[n],
                q = new Vector3[n],
            };
            Vector3 origine = Vector3.zero;
            Vector3 haut = hautLocal.normalized;
            Vector3 droite = droiteLocale.normalized;
            if (rendu is SkinnedMeshRenderer smr && animateur != null && animateur.isHuman)
            {
                Transform[] os = smr.bones;
                Matrix4x4[] poses = maillage.bindposes;

                // L'os d'une emplacement humanoïde dans la liste de la skinning ; -1 s'il
                // n'y est pas (os disparu du squelette).
                Func<HumanBodyBones, int> ou = b =>
                {
                    Transform t = animateur.GetBoneTransform(b);
                    return t == null ? -1 : Array.IndexOf(os, t);
                };
                // La position de chaque os : son « bind pose » inversé, posé en
                // espace mesh.
                Func<int, Vector3> monde = i => poses[i].inverse.MultiplyPoint3x4(Vector3.zero);

                int oCorps = ou(HumanBodyBones.Hips), oTete = ou(HumanBodyBones.Neck);
                // The neck is optional in a humanoid rig, so the head stands in for it.
                if (oTete < 0) oTete = ou(HumanBodyBones.Head);
                int oEpG = ou(HumanBodyBones.LeftUpperArm), oEpD = ou(HumanBodyBones.RightUpperArm);
                // Bone indices are looked up in the bones array and then used in the bind poses,
                // so both arrays must have the same length. Otherwise the given axes are kept.
                if (poses.Length == os.Length && oCorps >= 0 && oTete >= 0 && oEpG >= 0 && oEpD >= 0)
                {
                    origine = monde(oCorps);
                    haut = (monde(oTete) - origine).normalized;
                    // The shoulder-to-shoulder vector is projected onto the plane normal to up, so
                    // the right axis stays at right angles to up even when the shoulders are
                    // uneven.
                    droite = Vector3.ProjectOnPlane(monde(oEpD) - monde(oEpG), haut).normalized;
                }

                // Os « de bras » — du haut du bras à la main, deux côtés — et os d'épaule.
                var estOsDuBras = new bool[os.Length];
                var avecEpaule = new bool[os.Length];
                HumanBodyBones[] osDesBras = { HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                                             HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand };
                HumanBodyBones[] epaules = { HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder };
                foreach (HumanBodyBones b in osDesBras)
                {
                    int i = ou(b);
                    if (i >= 0) estOsDuBras[i] = true;
                }
                foreach (HumanBodyBones b in epaules)
                {
                    int i = ou(b);
                    if (i >= 0) avecEpaule[i] = true;
                }
                var poids = maillage.boneWeights;
                // Without one bone weight per vertex, every arm and shoulder weight stays 0 and
                // the whole mesh counts as torso.
                if (poids.Length == n)
                {
                    for (int i = 0; i < n; i++)
                    {
                        BoneWeight p = poids[i];
                        // A vertex weighted 0.7 on an upper arm and 0.3 on the spine gets an arm
                        // weight of 0.7.
                        g.bras[i] = Part(estOsDuBras, p.boneIndex0, p.weight0) + Part(estOsDuBras, p.boneIndex1, p.weight1)
                                  + Part(estOsDuBras, p.boneIndex2, p.weight2) + Part(estOsDuBras, p.boneIndex3, p.weight3);
                        g.epaule[i] = Part(avecEpaule, p.boneIndex0, p.weight0) + Part(avecEpaule, p.boneIndex1, p.weight1)
                                    + Part(avecEpaule, p.boneIndex2, p.weight2) + Part(avecEpaule, p.boneIndex3, p.weight3);
                    }
                }
            }
            // If the shoulders lie along the up axis, the projection is near zero, so right falls
            // back to the X axis.
            if (droite.sqrMagnitude < 1e-6f) droite = Vector3.right;
            // In Unity, right crossed with up gives forward: (1,0,0) × (0,1,0) = (0,0,1).
            Vector3 avant = Vector3.Cross(droite, haut);
            var dansSelection = new bool[n];
            // Only vertices used by the painted sub-mesh count toward the envelope. The other
            // vertices still get body coordinates.
            foreach (int i in g.triangles) dansSelection[i] = true;

            float l0 = float.MaxValue, l1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue,
                  z0 = float.MaxValue, z1 = float.MinValue;
            bool torseNonVide = false;
            for (int i = 0; i < n; i++)
            {
                Vector3 v = sommets[i] - origine;
                g.q[i] = new Vector3(Vector3.Dot(v, droite), Vector3.Dot(v, haut), Vector3.Dot(v, avant));
                if (dansSelection[i] && g.bras[i] < 0.5f) torseNonVide = true;
            }
            // L'enveloppe du corps : le torse — les sommets du bras n'y sont pas —, sauf
            // s'il est vide (sous-maillage d'un seul tenant).
            for (int i = 0; i < n; i++)
            {
                // Arm vertices (weight 0.5 or more) are left out so that width and centre describe
                // the torso alone. They are only kept when the selection has no torso vertex at
                // all.
                if (!dansSelection[i] || (torseNonVide && g.bras[i] >= 0.5f)) continue;
                Vector3 v = g.q[i];
                l0 = Mathf.Min(l0, v.x); l1 = Mathf.Max(l1, v.x);
                y0 = Mathf.Min(y0, v.y); y1 = Mathf.Max(y1, v.y);
                z0 = Mathf.Min(z0, v.z); z1 = Mathf.Max(z1, v.z);
            }
            // The min stays above the max only when no vertex was selected. Then nothing is
            // returned and nothing is cached.
            if (l0 > l1) return null;
            g.cx = (l0 + l1) * 0.5f;
            g.cz = (z0 + z1) * 0.5f;
            g.ymin = y0;
            // A floor of 1e-4 keeps the masks, which divide by height and width, away from a
            // division by zero on a flat selection.
            g.hauteur = Mathf.Max(1e-4f, y1 - y0);
            g.largeur = Mathf.Max(1e-4f, l1 - l0);
            _geometries[cle] = g;
            return g;
        }

        /// <summary>
        /// The index is checked against the array because an unused influence can point outside the
        /// bone list.
        /// </summary>
        private static float Part(bool[] os, int i, float poids) => i >= 0 && i < os.Length && os[i] ? poids : 0f;

        // ---- Le masque de chaque motif, dans l'espace du corps --------------------
        private static Func<Vector3, float, float, bool> MotifCasaque(Geometrie g, int motif)
        {
            float cx = g.cx, y0 = g.ymin, h = g.hauteur, l = g.largeur;
            switch (motif)
            {
                // Every mask checks arm and shoulder weights against thresholds (mostly 0.5, 0.35
                // for shoulders), matching the torso cut used for the envelope.
                case 1: return (p, bras, ep) => bras > 0.5f;
                // The arms use the distance from the centre line, so both sleeves get mirror-image
                // bands. With h = 200, each band is about 33 units wide.
                case 2: return (p, bras, ep) => bras > 0.5f ? (Mathf.FloorToInt(Mathf.Abs(p.x - cx) / (h / 6f)) & 1) == 1
                                                             : (Mathf.FloorToInt((p.y - y0) / (h / 6f)) & 1) == 1;
                case 3: return (p, bras, ep) => (p.x < cx) ^ (bras > 0.5f || p.y > y0 + h * 0.55f);
                case 4: return (p, bras, ep) => ep > 0.35f || (bras < 0.5f && p.y > y0 + h * 0.84f && Mathf.Abs(p.x - cx) > l * 0.2f);
                case 5: return (p, bras, ep) => bras < 0.5f && (Mathf.Abs(p.x - cx) < h * 0.075f || Mathf.Abs(p.y - (y0 + h * 0.62f)) < h * 0.07f);
                case 6: return (p, bras, ep) => bras < 0.5f && Etoile(p.x - cx, p.y - (y0 + h * 0.56f), h * 0.2f, 0.45f) < 0f;
                case 7: return (p, bras, ep) => Pois(p.x - cx, p.y - y0, h * 0.13f, 0.36f);
                // FloorToInt rounds negative values down and & 1 reads the parity of negative ints
                // too, so the checkerboard continues across the centre line without a doubled
                // cell.
                case 8: return (p, bras, ep) => (Mathf.FloorToInt((p.x - cx) / (h / 7f)) + Mathf.FloorToInt((p.y - y0) / (h / 7f)) & 1) == 1;
                case 9: return (p, bras, ep) => (Mathf.FloorToInt(((p.y - y0) + Mathf.Abs(p.x - cx) * 1.7f) / (h / 6f)) & 1) == 1;
                case 10: return (p, bras, ep) => bras < 0.5f && Mathf.Abs(Mathf.Abs(p.x - cx) - l * 0.24f) < l * 0.1f;
                case 11: return (p, bras, ep) => (Mathf.FloorToInt(((p.y - y0) + (p.x - cx)) / (h / 6f)) + Mathf.FloorToInt(((p.y - y0) - (p.x - cx)) / (h / 6f)) & 1) == 1;
                case 12: return (p, bras, ep) => (Mathf.FloorToInt((p.x - cx) / (l / 6f)) & 1) == 1;
                case 13: return (p, bras, ep) => bras < 0.5f && Mathf.Abs(Mathf.Abs(p.x - cx) * 1.3f - Mathf.Abs(p.y - (y0 + h * 0.55f))) < h * 0.07f;
                case 14: return (p, bras, ep) => bras < 0.5f && Mathf.Abs(p.y - (y0 + h * 0.5f)) < h * 0.12f;
                case 15: return (p, bras, ep) => bras > 0.5f || p.y > y0 + h * 0.86f;
                case 16: return (p, bras, ep) => bras < 0.5f && p.y - y0 < h * 0.66f && Mathf.Abs(p.x - cx) < (h * 0.66f - (p.y - y0)) * 0.75f;
                case 17: return (p, bras, ep) => bras < 0.5f && ((p.x < cx) ^ (p.y > y0 + (h * 0.55f)));
                case 18: return (p, bras, ep) => Etoile(Mathf.Repeat(p.x - cx + h * 0.16f, h * 0.32f) - h * 0.16f,
                                                        Mathf.Repeat(p.y - y0 + h * 0.16f, h * 0.32f) - h * 0.16f, h * 0.085f, 0.45f) < 0f;
                default: return (p, bras, ep) => false;
            }
        }

        // La toque, sur ses propres proportions : centre (cx, cz), largeur et hauteur
        // de sa surface.
        private static Func<Vector3, float, float, bool> MotifToque(Geometrie g, int motif)
        {
            float cx = g.cx, cz = g.cz, y0 = g.ymin, h = g.hauteur, l = g.largeur;
            switch (motif)
            {
                case 1: return (p, bras, ep) => (Mathf.FloorToInt((p.y - y0) / (h / 7f)) & 1) == 1;
                case 2: return (p, bras, ep) => (p.x > cx) ^ (p.z > cz);
                case 3: return (p, bras, ep) => p.y > y0 + h * 0.5f && Etoile(p.x - cx, p.z - cz, l * 0.3f, 0.45f) < 0f;
                case 4: return (p, bras, ep) => Pois(p.x - cx, p.z - cz, l * 0.22f, 0.34f);
                case 5: return (p, bras, ep) => Mathf.Abs(p.y - (y0 + h * 0.42f)) < h * 0.13f;
                case 6: return (p, bras, ep) => (Mathf.FloorToInt((p.x - cx) / (l / 5f)) & 1) == 1;
                case 7: return (p, bras, ep) => (Mathf.FloorToInt(((p.y - y0) + (p.x - cx)) / (h / 4f)) + Mathf.FloorToInt(((p.y - y0) - (p.x - cx)) / (h / 4f)) & 1) == 1;
                case 8: return (p, bras, ep) => Mathf.Abs(p.x - cx) < l * 0.12f || Mathf.Abs(p.z - cz) < l * 0.12f;
                case 9: return (p, bras, ep) => (p.x > cx) ^ (p.y > y0 + h * 0.5f);
                default: return (p, bras, ep) => false;
            }
        }

        // Les masques communs : grille de pois et étoile à cinq branches (distance
        // signée, négative à l'intérieur).
        private static bool Pois(float px, float py, float pas, float rayon)
        {
            // Repeat keeps the value in [0,1) even for negative coordinates, so each dot is
            // centred in its cell on both sides of the origin.
            float dx = Mathf.Repeat(px / pas, 1f) - 0.5f;
            float dy = Mathf.Repeat(py / pas, 1f) - 0.5f;
            return dx * dx + dy * dy < rayon * rayon;
        }

        private static float Etoile(float px, float py, float r, float creux)
        {
            px = Mathf.Abs(px);
            // These are cos 36° and -sin 36°. The two reflections fold every point into a single
            // branch of the five-pointed star.
            const float k1 = 0.809017f, k2 = -0.58778524f;
            float dot = Mathf.Max(k1 * px + k2 * py, 0f);
            px -= 2f * dot * k1; py -= 2f * dot * k2;
            dot = Mathf.Max(-k1 * px + k2 * py, 0f);
            px -= 2f * dot * -k1; py -= 2f * dot * k2;
            px = Mathf.Abs(px);
            py -= r;
            float bx = creux * 0.58778524f, by = creux * 0.809017f - 1f;
            // The clamp keeps the closest point on the branch edge, from its tip to its inner
            // notch.
            float hh = Mathf.Clamp((px * bx + py * by) / (bx * bx + by * by), 0f, r);
            float dx = px - bx * hh, dy = py - by * hh;
            return Mathf.Sqrt(dx * dx + dy * dy) * Mathf.Sign(py * bx - px * by);
        }

        private static Texture2D Peindre(Geometrie g, Color c1, Color c2, Func<Vector3, float, float, bool> seconde, int taille)
        {
            // Every pixel starts as the main colour, so texels outside every UV island stay the
            // main colour.
            var pixels = new Color32[taille * taille];
            var remplis = new bool[taille * taille];
            Color32 a = c1, b = c2;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = a;

            int[] t = g.triangles;
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                int i0 = t[k], i1 = t[k + 1], i2 = t[k + 2];
                Vector2 p0 = g.uv[i0] * taille, p1 = g.uv[i1] * taille, p2 = g.uv[i2] * taille;
                float det = (p1.x - p0.x) * (p2.y - p0.y) - (p2.x - p0.x) * (p1.y - p0.y);
                // Triangles with almost no area in UV space are skipped, since the barycentric
                // weights would divide by about zero.
                if (Mathf.Abs(det) < 1e-6f) continue;
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
                int maxX = Mathf.Min(taille - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
                int maxY = Mathf.Min(taille - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        float px = x + 0.5f, py = y + 0.5f;
                        float w0 = ((p1.x - px) * (p2.y - py) - (p2.x - px) * (p1.y - py)) / det;
                        float w1 = ((p2.x - px) * (p0.y - py) - (p0.x - px) * (p2.y - py)) / det;
                        float w2 = 1f - w0 - w1;
                        // The small negative tolerance paints pixels on shared edges from both
                        // triangles, so no seam of unpainted pixels is left.
                        if (w0 < -1e-3f || w1 < -1e-3f || w2 < -1e-3f) continue;
                        Vector3 v = g.q[i0] * w0 + g.q[i1] * w1 + g.q[i2] * w2;
                        // Arm and shoulder weights are blended like the position, so a mask can
                        // change colour partway across a triangle.
                        float bras = g.bras[i0] * w0 + g.bras[i1] * w1 + g.bras[i2] * w2;
                        float epaule = g.epaule[i0] * w0 + g.epaule[i1] * w1 + g.epaule[i2] * w2;
                        int idx = y * taille + x;
                        pixels[idx] = seconde(v, bras, epaule) ? b : a;
                        remplis[idx] = true;
                    }
            }
            // Remplissage : quatre passes étendent les pixels peints à leurs voisins vides,
            // pour que le dessin déborde un peu des bords des îlots UV.
            for (int passe = 0; passe < 4; passe++)
            {
                // Neighbours are read from the previous pass and written into a copy, so each pass
                // grows the painted area by exactly one pixel, four in total.
                var copie = (bool[])remplis.Clone();
                for (int y = 0; y < taille; y++)
                    for (int x = 0; x < taille; x++)
                    {
                        int idx = y * taille + x;
                        if (remplis[idx]) continue;
                        int voisin = x > 0 && remplis[idx - 1] ? idx - 1
                                   : x < taille - 1 && remplis[idx + 1] ? idx + 1
                                   : y > 0 && remplis[idx - taille] ? idx - taille
                                   : y < taille - 1 && remplis[idx + taille] ? idx + taille : -1;
                        if (voisin < 0) continue;
                        pixels[idx] = pixels[voisin];
                        copie[idx] = true;
                    }
                remplis = copie;
            }

            // Mipmaps are built from the dilated image. The dilation keeps the lower levels from
            // pulling in the main colour at island edges.
            var tex = new Texture2D(taille, taille, TextureFormat.RGBA32, mipChain: true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            // The CPU copy is dropped, so this texture cannot be read or painted again. A new one
            // is made for each key.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        // ---- Aperçus --------------------------------------------------------------

        // Aperçu 2D de la casaque : la même table de motifs que le corps 3D,
        // appliquée dans le repère de l'image.
        public static Texture2D ApercuCasaque(Color c1, Color c2, int motif)
        {
            // The preview uses image pixels as body coordinates: a centre at x 160, a bottom at y
            // 20 and a height of 200, in a 320 × 260 image.
            Func<Vector3, float, float, bool> seconde = MotifCasaque(
                new Geometrie { cx = 160f, ymin = 20f, hauteur = 200f, largeur = 150f }, motif);
            var pixels = new Color32[320 * 260];
            Color32 fond = new Color32(0, 0, 0, 0);
            Color32 a = c1, b = c2, filet = new Color32(20, 20, 24, 255);
            for (int y = 0; y < 260; y++)
                for (int x = 0; x < 320; x++)
                {
                    float dx = Mathf.Abs(x - 160f);
                    // The sleeve is a wedge that widens by 1.1 pixels per row below row 196.
                    bool manche = y > 196 && dx < (y - 196) * 1.1f + 6f;
                    bool torse = !manche && dx < 75f && y >= 20 && y < 222;
                    bool corps = !torse && !manche && dx >= 75f && dx < 145f
                              && y >= (150f + (dx - 75f) * 0.35f) && y < (220f - (dx - 75f) * 0.12f);
                    int i = y * 320 + x;
                    if (!torse && !corps) { pixels[i] = fond; continue; }
                    float bras = torse && y > 190 && dx > 45f ? 1f : 0f;
                    bool bord = torse ? (dx > 73f || y < 22)
                                      : (y < (152f + (dx - 75f) * 0.35f) || dx > 143f);
                    // Edge pixels get a dark outline before the pattern is tested.
                    pixels[i] = bord ? filet
                              : seconde(new Vector3(x, y, 0f), corps ? 1f : 0f, bras) ? b : a;
                }
            return Apercu(320, 260, pixels);
        }

        // Aperçu 2D de la toque : une calotte en demi-disque et son bord, avec les
        // cinq premiers motifs ; les autres restent unis.
        public static Texture2D ApercuToque(Color c1, Color c2, int motif)
        {
            var pixels = new Color32[160 * 100];
            Color32 fond = new Color32(0, 0, 0, 0);
            Color32 a = c1, b = c2;
            for (int y = 0; y < 100; y++)
                for (int x = 0; x < 160; x++)
                {
                    float dx = x - 76f, dy = y - 12f;
                    // The crown is the half disc of radius 66 around (76, 12) on the side where y
                    // grows.
                    bool surface = dy >= 0 && dx * dx + dy * dy < 66f * 66f;
                    bool bord = y >= 8 && y < 16 && x >= 76 && x < 152;
                    int i = y * 160 + x;
                    if (!surface && !bord) { pixels[i] = fond; continue; }
                    // The brim outside the crown is always the main colour.
                    if (bord && !surface) { pixels[i] = a; continue; }
                    bool seconde = motif switch
                    {
                        1 => (Mathf.FloorToInt(dy / 11f) & 1) == 1,          // barres horizontales
                        2 => (x > 76) ^ (y > 44),                            // écartelée (quarts)
                        3 => Etoile(dx, y - 42f, 24f, 0.45f) < 0f,           // étoile
                        4 => Pois(dx, dy, 26f, 0.34f),                       // pois
                        5 => Mathf.Abs(y - 46f) < 9f,                        // ceinture
                        _ => false
                    };
                    pixels[i] = seconde ? b : a;
                }
            return Apercu(160, 100, pixels);
        }

        private static Texture2D Apercu(int l, int h, Color32[] pixels)
        {
            // No mipmaps are built, since the preview is shown at its own size.
            var tex = new Texture2D(l, h, TextureFormat.RGBA32, mipChain: false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }
    }
}
