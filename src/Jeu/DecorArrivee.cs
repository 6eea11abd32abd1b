/*
 * Builds the static meshes around the finish post of a Piste under one "Arrivée" object, placing
 * every point through PisteMaillage.MondeMetres as an offset from p.SFin. Construire fills two
 * shared Boites accumulators, one for steel and one for glass, across several sections and turns
 * them into meshes only after every section has added its boxes. Signs, target, screen, flowers
 * and hedge each get their own mesh. Objet attaches each mesh, drops empty ones and turns on
 * shadows only for the steel and glass. Optional sections are skipped when their material or
 * texture rectangle is missing.
 */
using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanmeRex.Jeu
{
    /// <summary>Le décor construit à l'arrivée : les panneaux des sponsors, les poteaux de distance,
    /// le poteau et sa cible, la tribune des juges, l'écran géant, le massif fleuri et la haie basse.</summary>
    public static class DecorArrivee
    {
        /// <summary>L'écran géant : son écart avant le poteau et dans la pelouse, en mètres.</summary>
        public const double EcranAvantPoteau = 90d;
        public const double EcranDansPelouse = 60d;
        public const double JugesApresPoteau = 30d;
        public const double JugesDansPelouse = 24d;

        /// <summary>
        /// Foot of the judges' stand: 30 m past p.SFin, at lateral offset -25.2 and ground height.
        /// Construire stacks the stand's legs, floor, cabin, roof and panel around this point.
        /// </summary>
        public static Vector3 PiedJuges(Piste p)
        {
            return PisteMaillage.MondeMetres(p, p.SFin + JugesApresPoteau, -25.2d, 0d);
        }
        /// <summary>
        /// Foot of the giant screen: 90 m before p.SFin, at lateral offset -61.2. Construire aims
        /// the screen from this point.
        /// </summary>
        public static Vector3 PiedEcran(Piste p)
        {
            return PisteMaillage.MondeMetres(p, p.SFin - EcranAvantPoteau, -61.2d, 0d);
        }

        public static void Construire(Piste p, Transform parent, DecorPiste d, Material blanc, bool[] liceExterieureOuverte)
        {
            // With no décor asset nothing is built, not even the "Arrivée" group.
            if (d == null) return;
            double bExt = PisteMaillage.BordExterieur(p);
            double bord = PisteMaillage.BordInterieur;
            int signe = PisteMaillage.SigneExterieur(p);
            Transform g = new GameObject("Arrivée").transform;
            g.SetParent(parent, false);
            // Material fallbacks chain: glass falls back to steel, and steel falls back to the
            // white material passed in.
            Material acier = d.acier != null ? d.acier : blanc;
            Material verre = d.verre != null ? d.verre : acier;

            // Les panneaux des sponsors le long de la lice extérieure, sauf là où elle est ouverte.
            if (d.panneaux != null && d.sponsors != null && d.sponsors.Length > 0)
            {
                Quads panneaux = new Quads();
                int k = 0;
                // Panel centres are every 3.5 m from 330 m before to 40 m after the finish, which
                // gives 106 positions before open bands are removed.
                for (double s = p.SFin - 330d; s < p.SFin + 40d; s += 3.5d)
                {
                    // Wraps s into one lap [0, C), then takes its 2-metre band index. For example,
                    // with C = 1000 and s = -5, (-5 % 1000 + 1000) % 1000 = 995, and 995 / 2 gives
                    // band 497.
                    int bande = (int)((s % p.C + p.C) % p.C / 2d);
                    // Bands past the end of the array count as closed rail. k is not advanced for
                    // skipped positions, so the sponsor sequence continues unbroken across gaps.
                    if (liceExterieureOuverte != null && bande < liceExterieureOuverte.Length && liceExterieureOuverte[bande]) continue;
                    // Each panel spans 3.2 m along the track and sits 0.9 m beyond the outer edge,
                    // with its base at 0.22 m and a height of 0.8 m.
                    Vector3 b1 = PisteMaillage.MondeMetres(p, s - 1.6d, bExt + 0.9d, 0.22d);
                    Vector3 b2 = PisteMaillage.MondeMetres(p, s + 1.6d, bExt + 0.9d, 0.22d);
                    // Difference of two points 1 m apart sideways, pointing from the bExt + 1 side
                    // back toward bExt; it becomes the panel normal.
                    Vector3 t = PisteMaillage.MondeMetres(p, s, bExt, 0d) - PisteMaillage.MondeMetres(p, s, bExt + 1d, 0d);
                    Vector3 n = t.normalized;
                    // Swapping the two bottom corners according to the side sign reverses the
                    // triangle winding, so the front face agrees with the normal whichever side
                    // the outer edge lies on. Sponsor rectangles cycle by modulo.
                    if (signe > 0) panneaux.Ajouter(b2, b1, Vector3.up * 0.8f, d.sponsors[k % d.sponsors.Length], n);
                    else panneaux.Ajouter(b1, b2, Vector3.up * 0.8f, d.sponsors[k % d.sponsors.Length], n);
                    k++;
                }
                Objet(g, "Panneaux", panneaux.Maillage("Panneaux"), d.panneaux, false);
            }

            // Collects every steel box: distance poles, finish post, judges' stand and screen
            // frame. It becomes a mesh only at the "Structures" call, after all of them.
            Boites structures = new Boites();

            // Les cinq poteaux de distance, à 500, 400, 300, 200 et 100 m du poteau.
            if (d.panneaux != null && d.distances != null)
            {
                Quads dist = new Quads();
                int[] ms = new int[] { 500, 400, 300, 200, 100 };
                // Stops at the shorter array, so a short distances list drops the posts nearest
                // the finish first.
                for (int k = 0; k < ms.Length && k < d.distances.Length; k++)
                {
                    double sDist = p.SFin - ms[k];
                    Quaternion rDist = PisteMaillage.Orientation(p, sDist, 0d);
                    Vector3 avDist = rDist * Vector3.forward;
                    Vector3 drDist = rDist * Vector3.right;
                    Vector3 pied = PisteMaillage.MondeMetres(p, sDist, bord - 1.1d, 0d);
                    // Sizes are half-extents, so the pole is 0.1 m thick and runs from -1.0 m to
                    // 2.2 m in height.
                    structures.Ajouter(pied + Vector3.up * 0.6f, new Vector3(0.05f, 1.6f, 0.05f), rDist);
                    // The 0.9 m square plate is centred at 2.55 m, so it spans 2.1 m to 3.0 m. It
                    // is nudged 0.06 m back along the track direction and faces -avDist.
                    Vector3 centreDist = pied + Vector3.up * 2.55f - avDist * 0.06f;
                    dist.Ajouter(centreDist - drDist * 0.45f - Vector3.up * 0.45f, centreDist + drDist * 0.45f - Vector3.up * 0.45f, Vector3.up * 0.9f, d.distances[k], -avDist);
                }
                Objet(g, "Poteaux de distance", dist.Maillage("Distances"), d.panneaux, false);
            }

            Quaternion rPoteau = PisteMaillage.Orientation(p, p.SFin, 0d);
            // Sideways unit vector at the finish, opposite to the one used for the sponsor panels.
            // The target and the judges' panel face along it.
            Vector3 tPoteau = PisteMaillage.MondeMetres(p, p.SFin, bExt + 1d, 0d) - PisteMaillage.MondeMetres(p, p.SFin, bExt, 0d);
            Vector3 nPoteau = tPoteau.normalized;

            if (d.cible != null)
            {
                // La cible : un seul quad tourné vers l'extérieur de la piste.
                Quads cible = new Quads();
                // A 1.1 m square centred 3.2 m up and 1 m inside bord, pushed 0.16 m along
                // nPoteau.
                Vector3 centreCible = PisteMaillage.MondeMetres(p, p.SFin, bord - 1d, 3.2d) + nPoteau * 0.16f;
                // Horizontal axis perpendicular to the normal, used as the quad's width direction.
                Vector3 traverseCible = Vector3.Cross(Vector3.up, -nPoteau);
                cible.Ajouter(centreCible - traverseCible * 0.55f - Vector3.up * 0.55f, centreCible + traverseCible * 0.55f - Vector3.up * 0.55f, Vector3.up * 1.1f, new Rect(0f, 0f, 1f, 1f), nPoteau);
                Objet(g, "Cible du poteau", cible.Maillage("Cible"), d.cible, false);
            }

            // Le poteau d'arrivée, du côté extérieur.
            Vector3 piedPoteau = PisteMaillage.MondeMetres(p, p.SFin, bExt + 0.7d, 0d);
            // The post spans -1.0 m to 3.4 m in height.
            structures.Ajouter(piedPoteau + Vector3.up * 1.2f, new Vector3(0.06f, 2.2f, 0.06f), rPoteau);

            // La tribune des juges : quatre poteaux, un plancher, un toit et la cabine vitrée.
            Vector3 piedJuges = PiedJuges(p);
            // Four legs at ±2.2 m by ±1.3 m in the finish orientation's local axes, each running
            // from -1.5 m to 6.5 m.
            foreach (int sg in new int[] { -1, 1 })
            {
                foreach (int sd in new int[] { -1, 1 })
                {
                    structures.Ajouter(piedJuges + rPoteau * new Vector3(sg * 2.2f, 0f, sd * 1.3f) + Vector3.up * 2.5f, new Vector3(0.12f, 4f, 0.12f), rPoteau);
                }
            }
            // Floor 6.48 to 6.72 m and roof 9.16 to 9.44 m; the glass cabin (6.7 to 9.2 m) fills
            // the space between them.
            structures.Ajouter(piedJuges + Vector3.up * 6.6f, new Vector3(2.6f, 0.12f, 1.6f), rPoteau);
            structures.Ajouter(piedJuges + Vector3.up * 9.3f, new Vector3(2.9f, 0.14f, 1.9f), rPoteau);

            Boites vitres = new Boites();
            vitres.Ajouter(piedJuges + Vector3.up * 7.95f, new Vector3(2.5f, 1.25f, 1.5f), rPoteau);
            // A small glass box from 2.35 m to 3.45 m, enclosing the top of the finish post, which
            // ends at 3.4 m.
            vitres.Ajouter(piedPoteau + Vector3.up * 2.9f, new Vector3(0.04f, 0.55f, 0.45f), rPoteau);

            // Le panneau au-dessus de la tribune des juges, recto et verso.
            if (d.panneaux != null && d.rectJuges.width > 0f)
            {
                Quads montants = new Quads();
                Vector3 traverseJuges = Vector3.Cross(Vector3.up, -nPoteau);
                Vector3 faceJuges = piedJuges + Vector3.up * 9.95f + nPoteau * 0.1f;
                montants.Ajouter(faceJuges - traverseJuges * 1.6f - Vector3.up * 0.4f, faceJuges + traverseJuges * 1.6f - Vector3.up * 0.4f, Vector3.up * 0.8f, d.rectJuges, nPoteau);
                // The verso sits 0.2 m behind, with its corners swapped so its winding faces
                // -nPoteau. Both 3.2 × 0.8 m faces are centred at 9.95 m, just above the roof.
                Vector3 dosJuges = faceJuges - nPoteau * 0.2f;
                montants.Ajouter(dosJuges + traverseJuges * 1.6f - Vector3.up * 0.4f, dosJuges - traverseJuges * 1.6f - Vector3.up * 0.4f, Vector3.up * 0.8f, d.rectJuges, -nPoteau);
                Objet(g, "Panneau des juges", montants.Maillage("Juges"), d.panneaux, false);
            }

            // L'écran géant dans la pelouse, tourné vers la piste, sur son caisson et ses deux pieds.
            if (d.ecran != null && d.rectEcran.width > 0f)
            {
                double sEcran = p.SFin - EcranAvantPoteau;
                Vector3 pied = PiedEcran(p);
                // Axis from the foot toward the point at sEcran with lateral offset bord - 59. The
                // screen faces along it.
                Vector3 t = PisteMaillage.MondeMetres(p, sEcran, bord - EcranDansPelouse + 1d, 0d) - pied;
                Vector3 axeEcran = t.normalized;
                Vector3 traverseEcran = Vector3.Cross(Vector3.up, -axeEcran);
                Quads ecran = new Quads();
                Vector3 basEcran = pied + Vector3.up * 4f + axeEcran * 0.4f;
                // The screen is a 16 × 8 m quad from 4 m to 12 m high, 0.4 m in front of its
                // frame.
                ecran.Ajouter(basEcran - traverseEcran * 8f, basEcran + traverseEcran * 8f, Vector3.up * 8f, d.rectEcran, axeEcran);
                Objet(g, "Écran géant", ecran.Maillage("Écran"), d.ecran, false);
                Quaternion rotEcran = Quaternion.LookRotation(axeEcran, Vector3.up);
                // LookRotation aligns the boxes' local z with the axis. The frame is 16.8 × 8.6 m
                // (3.7 m to 12.3 m) and 0.6 m deep, so the quad sits just ahead of it. The legs at
                // ±5 m run from -2.5 m to 4.5 m, overlapping the frame bottom.
                structures.Ajouter(pied + Vector3.up * 8f, new Vector3(8.4f, 4.3f, 0.3f), rotEcran);
                structures.Ajouter(pied + Vector3.up * 1f - traverseEcran * 5f, new Vector3(0.3f, 3.5f, 0.3f), rotEcran);
                structures.Ajouter(pied + Vector3.up * 1f + traverseEcran * 5f, new Vector3(0.3f, 3.5f, 0.3f), rotEcran);
            }

            // Must follow every Ajouter on structures and vitres; these two meshes are the only
            // ones that cast shadows.
            Objet(g, "Structures", structures.Maillage("Structures"), acier, true);
            Objet(g, "Vitres", vitres.Maillage("Vitres"), verre, true);

            // Le massif fleuri : une bande le long du bord intérieur, de part et d'autre du poteau.
            if (d.fleurs != null)
            {
                List<Vector3> sommets = new List<Vector3>();
                List<Vector2> uvs = new List<Vector2>();
                List<int> triangles = new List<int>();
                // 86 cross-sections every 2 m, from 130 m before to 40 m after the finish. Each
                // gives two vertices 1.6 m apart (bord - 2.2 m and bord - 3.8 m), 7 cm above
                // ground. The v coordinate is s × 0.5, so the texture repeats every 2 m.
                for (double s = p.SFin - 130d; s <= p.SFin + 40d; s += 2d)
                {
                    sommets.Add(PisteMaillage.MondeMetres(p, s, bord - 2.2d, 0.07d));
                    sommets.Add(PisteMaillage.MondeMetres(p, s, bord - 3.8d, 0.07d));
                    uvs.Add(new Vector2(0f, (float)(s * 0.5d)));
                    uvs.Add(new Vector2(0.8f, (float)(s * 0.5d)));
                }
                // 172 vertices give 85 quads, each built from two consecutive cross-sections.
                for (int k = 0; k + 3 < sommets.Count; k += 2)
                {
                    // Winding is chosen per quad from the sign of the cross product's vertical
                    // component, so the triangles face upward whichever way the offsets run.
                    if (Vector3.Cross(sommets[k + 1] - sommets[k], sommets[k + 2] - sommets[k]).y > 0f)
                    {
                        triangles.Add(k);
                        triangles.Add(k + 1);
                        triangles.Add(k + 2);
                        triangles.Add(k + 1);
                        triangles.Add(k + 3);
                        triangles.Add(k + 2);
                    }
                    else
                    {
                        triangles.Add(k);
                        triangles.Add(k + 2);
                        triangles.Add(k + 1);
                        triangles.Add(k + 1);
                        triangles.Add(k + 2);
                        triangles.Add(k + 3);
                    }
                }
                // 32-bit indices lift the 65,535-vertex limit of 16-bit indices.
                Mesh fleurs = new Mesh { name = "Fleurs", indexFormat = IndexFormat.UInt32 };
                fleurs.SetVertices(sommets);
                fleurs.SetUVs(0, uvs);
                fleurs.SetTriangles(triangles, 0);
                // No normals were supplied, so they are computed from the triangles.
                fleurs.RecalculateNormals();
                fleurs.RecalculateBounds();
                Objet(g, "Massif fleuri", fleurs, d.fleurs, false);
            }
            // La haie basse derrière le massif, faite de cartes de buisson.
            if (d.arbres != null && d.cartes != null)
            {
                CarteVegetale haie = default(CarteVegetale);
                bool trouvee = false;
                // There is no break, so when several cards are named "buisson" the last one is
                // used.
                foreach (CarteVegetale c in d.cartes) if (c.nom == "buisson") { haie = c; trouvee = true; }
                if (trouvee)
                {
                    List<Vector3> sommets = new List<Vector3>();
                    List<Vector3> normales = new List<Vector3>();
                    List<Vector2> uvs = new List<Vector2>();
                    List<int> triangles = new List<int>();
                    // 52 cards every 3.2 m, 4.6 m inside bord and 5 cm below ground. The last
                    // argument is (s × 37) % 360; for example, s = 10 gives 10, and C# % keeps the
                    // sign, so negative s gives negative values.
                    for (double s = p.SFin - 128d; s <= p.SFin + 38d; s += 3.2d)
                    {
                        PisteMaillage.Carte(sommets, normales, uvs, triangles, haie, PisteMaillage.MondeMetres(p, s, bord - 4.6d, -0.05d), 0.2f, (float)((s * 37d) % 360d));
                    }
                    Mesh haieLigne = new Mesh { name = "Haie", indexFormat = IndexFormat.UInt32 };
                    haieLigne.SetVertices(sommets);
                    haieLigne.SetNormals(normales);
                    haieLigne.SetUVs(0, uvs);
                    haieLigne.SetTriangles(triangles, 0);
                    // Normals come from PisteMaillage.Carte, so only the bounds are recalculated.
                    haieLigne.RecalculateBounds();
                    Objet(g, "Haie basse", haieLigne, d.arbres, false);
                }
            }
        }

        private static void Objet(Transform parent, string nom, Mesh m, Material mat, bool ombre)
        {
            // A null or vertex-less mesh creates no object, for example when every panel position
            // falls on an open band.
            if (m == null || m.vertexCount == 0) return;
            GameObject o = new GameObject(nom);
            o.transform.SetParent(parent, false);
            // The shared properties assign the mesh and material directly, without per-object
            // instances.
            o.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ombre ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        /// <summary>Une suite de quads texturés, chacun avec sa case de la planche.</summary>
        private sealed class Quads
        {
            /// <summary>
            /// Parallel lists: each quad adds four vertices, normals and UVs and six indices.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            public void Ajouter(Vector3 basGauche, Vector3 basDroite, Vector3 haut, Rect r, Vector3 normale)
            {
                // The base index is read before adding, so the indices refer to this quad's four
                // vertices.
                int i = _v.Count;
                _v.Add(basGauche);
                // Corners go bottom-left, top-left, top-right, bottom-right, with triangles
                // (0,1,2) and (0,2,3). Which corner is passed as basGauche therefore decides the
                // visible side.
                _v.Add(basGauche + haut);
                _v.Add(basDroite + haut);
                _v.Add(basDroite);
                // The rect's corners map onto the quad's corners, selecting one cell of the atlas.
                _uv.Add(new Vector2(r.xMin, r.yMin));
                _uv.Add(new Vector2(r.xMin, r.yMax));
                _uv.Add(new Vector2(r.xMax, r.yMax));
                _uv.Add(new Vector2(r.xMax, r.yMin));
                for (int k = 0; k < 4; k++) _n.Add(normale);
                _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
                _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
            }

            public Mesh Maillage(string nom)
            {
                Mesh m = new Mesh { name = nom, indexFormat = IndexFormat.UInt32 };
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetUVs(0, _uv);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                return m;
            }
        }

        /// <summary>Un assemblage de caisses orientées, réunies en un seul maillage.</summary>
        private sealed class Boites
        {
            /// <summary>
            /// One face per axis direction, six in all.
            /// </summary>
            private static readonly Vector3[] Faces = new Vector3[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<int> _t = new List<int>();

            /// <summary>Une caisse : le centre, la demi-largeur sur chaque axe, l'orientation.</summary>
            public void Ajouter(Vector3 centre, Vector3 demi, Quaternion rot)
            {
                foreach (Vector3 s in Faces)
                {
                    // Picks a second axis that is never parallel to the face direction.
                    Vector3 axe2 = Mathf.Abs(s.y) > 0.5f ? Vector3.right : Vector3.up;
                    // For s = right, axe2 = up and axe3 = Cross(up, right) = back. So demi (0.05,
                    // 1.6, 0.05) gives cote1 (0.05,0,0), cote2 (0,1.6,0) and cote3 (0,0,-0.05).
                    Vector3 axe3 = Vector3.Cross(axe2, s);
                    // Absolute values make each half-extent positive along its axis, whatever the
                    // sign of the projection.
                    Vector3 cote1 = s * Mathf.Abs(Vector3.Dot(s, demi));
                    Vector3 cote2 = axe2 * Mathf.Abs(Vector3.Dot(axe2, demi));
                    Vector3 cote3 = axe3 * Mathf.Abs(Vector3.Dot(axe3, demi));
                    int i = _v.Count;
                    _v.Add(centre + rot * (cote1 - cote2 - cote3));
                    _v.Add(centre + rot * (cote1 - cote2 + cote3));
                    _v.Add(centre + rot * (cote1 + cote2 + cote3));
                    _v.Add(centre + rot * (cote1 + cote2 - cote3));
                    // Each face keeps its own four vertices and normal, 24 per box, so the box
                    // edges stay hard.
                    Vector3 normale = rot * s;
                    _n.Add(normale); _n.Add(normale); _n.Add(normale); _n.Add(normale);
                    _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
                    _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
                }
            }

            /// <summary>
            /// No UVs are set, so the steel and glass materials get none.
            /// </summary>
            public Mesh Maillage(string nom)
            {
                Mesh m = new Mesh { name = nom, indexFormat = IndexFormat.UInt32 };
                m.SetVertices(_v);
                m.SetNormals(_n);
                m.SetTriangles(_t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
