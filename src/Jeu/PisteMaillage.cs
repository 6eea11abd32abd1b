/*
 * Builds the scenery of a racecourse from a Piste profile as static Unity meshes and objects under
 * a given parent: track surface, grass bands, rails, finish post, stand, trees, light masts and,
 * on a shared site, the neighbouring tracks. Construire is the entry point. It chooses between a
 * generated landscape and an instantiated site model, then calls band, disc, rail and box
 * builders. These builders sample the Piste's Table at one index per 2 m of abscissa and convert
 * lateral metres to lanes by dividing by LargeurLigne. Pylones clears and refills the public
 * Projecteurs and Lanternes lists, and PistesAnnexes appends to Lanternes afterwards, so the order
 * of calls inside Construire decides what those lists hold.
 */
using System;
using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La piste vue du ciel : mâchefer, pelouse, lice blanche et tribune.
    /// Tout est posé sur le profil Table.
    /// </summary>
    public static class PisteMaillage
    {
        /// <summary>
        /// Inner edge of the running surface in metres. The inner rail sits at -1.3, and several
        /// clearances below are measured from this value, such as BordInterieur - 1.5 = -2.7 m.
        /// </summary>
        public const double BordInterieur = -1.2;
        /// <summary>
        /// Outer edge in metres: the widest lane plus 0.8 of a lane, converted with LargeurLigne,
        /// plus 0.6 m. For example, LatMax 10 and LargeurLigne 1.5 give (10.8 × 1.5) + 0.6 = 16.8
        /// m.
        /// </summary>
        public static double BordExterieur(Piste p) => (p.LatMax + 0.8) * p.LargeurLigne + 0.6;

        /// <summary>Point (X, Z) à l'abscisse et à la latitude données.</summary>
        public static Vector3 Monde(Piste p, double s, double lat, double hauteur = 0)
        {
            // lat is in lanes, not metres. The vertical coordinate is ZSur at the abscissa plus
            // the optional offset, so it does not vary across the width of the track.
            p.PosSur(s, lat, out double x, out double z);
            return new Vector3((float)x, (float)(p.ZSur(s) + hauteur), (float)z);
        }

        /// <summary>Point en mètres à partir du bord extérieur (0) vers le cœur (&lt; 0).</summary>
        public static Vector3 MondeMetres(Piste p, double s, double metres, double hauteur = 0)
            => Monde(p, s, metres / p.LargeurLigne, hauteur);

        /// <summary>Orientation d'un objet posé au sol, face à l'intérieur — même convention que les chevaux.</summary>
        public static Quaternion Orientation(Piste p, double s, double lat = 0)
        {
            double cap = p.CapSur(s, lat);
            // The yaw is 90° minus the heading converted to degrees: a heading of 0 gives a 90°
            // yaw, and π/2 gives 0°.
            return Quaternion.Euler(0, 90 - (float)(cap * Mathf.Rad2Deg), 0);
        }

        /// <summary>Sens : 1 si le terrain monte vers la droite de la course.</summary>
        public static int SigneExterieur(Piste p)
        {
            var pt = p.Table[0];
            // The sign of the 2D cross product of the first Table point's tangent and normal tells
            // which side the normal points to. Bande, BandePartielle and Disque use the result to
            // pick their triangle winding, so the same face stays on top whichever way the course
            // turns.
            return pt.Tx * pt.Ny - pt.Ty * pt.Nx < 0 ? 1 : -1;
        }

        /// <summary>Construit mâchefer, pelouse, lice, tribune et poteau-arrivée sous parent.</summary>
        public static void Construire(Piste p, Transform parent,
                                      Material machefer, Material herbe, Material lice, Material tribune,
                                      DecorPiste decor = null, string hippodrome = null, Piste pisteDuDecor = null)
        {
            // True only when a decor has a site model and was built for the same named racecourse.
            // Most of the branches below fork on this flag.
            bool site = decor != null && decor.site != null && !string.IsNullOrEmpty(hippodrome)
                        && decor.hippodrome == hippodrome;
            // Le décor construit pour un hippodrome est le même quelle que soit
            // la piste courue.
            if (pisteDuDecor != null)
            {
                // From here on, all geometry, including the finish post, the stand and the masts,
                // is placed on the decor's track rather than on the one passed in.
                p = pisteDuDecor;
            }

            // Computed once and shared by every band and disc built below.
            int signe = SigneExterieur(p);
            double ext = BordExterieur(p);

            // Le sol : sous les terres le plus bas.
            double solBas = double.MaxValue;
            // Samples ZSur once per Table index, 2 m apart, to find the lowest point of the
            // profile. sol lies 0.6 m below that point and is the target height of the slope and
            // the far ground.
            for (int i = 0; i < p.Table.Length; i++)
            {
                solBas = Math.Min(solBas, p.ZSur(i * 2.0));
            }
            double sol = solBas - 0.6;

            if (!site)
            {
                // Generated landscape. The surface sits at +0.02 and the grass at -0.02 from the
                // profile, so the two never share a height along their common edge at
                // BordInterieur.
                Objet(parent, "Mâchefer", machefer,
                    Bande(p, BordInterieur, ext,
                          s => p.ZSur(s) + 0.02, s => p.ZSur(s) + 0.02, signe), porteOmbre: false);
                // L'herbe : bandes de part et d'autre de la piste, puis le talus
                // qui descend jusqu'au sol.
                Objet(parent, "Herbe intérieure", herbe,
                    Bande(p, -41.2, BordInterieur,
                          s => p.ZSur(s) - 0.02, s => p.ZSur(s) - 0.02, signe), porteOmbre: false);
                // The disc closes the inside of the infield band at its -41.2 m edge. It uses the
                // same -0.02 offset, so the band and the disc meet at the same height.
                Objet(parent, "Pelouse", herbe, Disque(p, -41.2, -0.02f, signe), porteOmbre: false);
                Objet(parent, "Herbe extérieure", herbe,
                    Bande(p, ext, ext + 120,
                          s => p.ZSur(s) - 0.02, s => p.ZSur(s) - 0.02, signe), porteOmbre: false);
                // The outer edge of the slope is held at the flat height sol instead of following
                // ZSur, so this 200 m band descends from the profile to the ground.
                Objet(parent, "Talus", herbe,
                    Bande(p, ext + 120, ext + 320,
                          s => p.ZSur(s) - 0.02, s => sol, signe), porteOmbre: false);
                // The far ground lies 0.02 below sol.
                Objet(parent, "Sol lointain", herbe, SolLointain(p, (float)sol - 0.02f), porteOmbre: false);
            }
            else if (machefer != null)
            {
                // Sur le site la bande déborde un peu de part et d'autre des lices.
                Objet(parent, "Mâchefer", machefer,
                    Bande(p, -1.6, ext + 0.6,
                          s => p.ZSur(s) + 0.03, s => p.ZSur(s) + 0.03, signe), porteOmbre: false);
            }

            // Sur le site la lice intérieure s'ouvre là où le décor le demande
            // et vers les pistes annexes.
            var liceInt = site ? OuverturesSurAnnexes(p, -1.3, decor.liceInterieureOuverte, Annexes(hippodrome)) : null;
            // On a generated landscape liceInt is null and the inner rail is unbroken; the rail
            // top is 1.0 m above the profile.
            Objet(parent, "Lice intérieure", lice, Lice(p, -1.3, 1.0, liceInt), porteOmbre: true);
            // Sur le site on retire les tronçons de lice extérieure ouverts par le décor.
            Objet(parent, "Lice extérieure", lice,
                Lice(p, ext + 0.15, 1.15, site ? decor.liceExterieureOuverte : null), porteOmbre: true);

            Poteau(p, parent, lice);
            // Receives the same outer-rail openings as the rail above on the site, and null
            // elsewhere.
            DecorArrivee.Construire(p, parent, decor, lice, site ? decor.liceExterieureOuverte : null);

            if (site)
            {
                // Only this clone of the site model is passed to the quality pass further down,
                // whereas the generated branch passes the whole parent.
                var copieSite = UnityEngine.Object.Instantiate(decor.site, parent);
                copieSite.name = "Site";
                // Rebuilds every sharing Piste through Hippodrome.Construire again, independently
                // of the list built for the inner-rail openings.
                var annexes = Annexes(hippodrome);
                if (decor.acier != null)
                {
                    // site: true makes the mast spacing avoid the site's stand, located by
                    // PresDeLaVraieTribune. annexes drops any mast or lamp that would land on a
                    // neighbouring track.
                    Pylones(p, parent, decor.acier, ext, site: true, annexes: annexes);
                }
                Drapeaux(p, parent, lice, annexes);
                // Runs after Pylones, so the lanterns it appends are not wiped by the Clear at the
                // start of Pylones.
                PistesAnnexes(p, parent, machefer, lice, decor.acier, hippodrome);
                QualiteAdaptative.AjusterDecor(copieSite.transform);
            }
            else
            {
                // A modelled stand replaces the two box cubes when the decor supplies one.
                if (decor != null && decor.tribune != null)
                {
                    TribuneModele(p, parent, decor.tribune, ext);
                }
                else
                {
                    Tribune(p, parent, tribune, ext);
                }
                // Vegetation needs both a material for the trees and at least one card; the
                // empty-list fallbacks inside it depend on the Length check here.
                if (decor != null && decor.arbres != null && decor.cartes != null && decor.cartes.Length > 0)
                {
                    Vegetation(p, parent, decor, ext, sol);
                }
                if (decor != null && decor.acier != null)
                {
                    Pylones(p, parent, decor.acier, ext);
                }
                QualiteAdaptative.AjusterDecor(parent);
            }
        }

        /// <summary>
        /// Wraps a mesh in a new child object. The mesh and material are assigned as shared
        /// references, every such object receives shadows, and it casts them only when porteOmbre
        /// is set.
        /// </summary>
        static GameObject Objet(Transform parent, string nom, Material mat, Mesh m, bool porteOmbre)
        {
            var go = new GameObject(nom);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = porteOmbre ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// 32-bit indices allow more than 65535 vertices per mesh. Normals and tangents are
        /// recomputed from the triangles, so the winding chosen by the caller decides which side is
        /// lit.
        /// </summary>
        static Mesh Maillage(string nom, Vector3[] v, Vector2[] uv, int[] tri)
        {
            var m = new Mesh { name = nom, indexFormat = IndexFormat.UInt32,
                vertices = v, uv = uv, triangles = tri };
            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Bande entre deux latitudes (en mètres), de s = 0 à C.</summary>
        static Mesh Bande(Piste p, double mA, double mB, Func<double, double> yA, Func<double, double> yB, int signe)
        {
            // One vertex pair per Table index plus a closing pair, so there are n + 1 pairs and n
            // quads. For example, 600 entries give 1202 vertices and 3600 indices.
            int n = p.Table.Length;
            var v = new Vector3[(n + 1) * 2];
            var uv = new Vector2[v.Length];
            var tri = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                // The last pair uses the lap length C rather than n × 2, so the strip ends where
                // the lap ends even when C is not a multiple of 2 m.
                double s = i == n ? p.C : i * 2.0;
                p.PosSur(s, mA / p.LargeurLigne, out double ax, out double az);
                p.PosSur(s, mB / p.LargeurLigne, out double bx, out double bz);
                v[2 * i] = new Vector3((float)ax, (float)yA(s), (float)az);
                v[2 * i + 1] = new Vector3((float)bx, (float)yB(s), (float)bz);
                // u is the lateral offset in metres and v is the abscissa, so a texture tiles in
                // world metres both along and across the band.
                uv[2 * i] = new Vector2((float)mA, (float)s);
                uv[2 * i + 1] = new Vector2((float)mB, (float)s);
            }
            for (int i = 0; i < n; i++)
            {
                // a and b are the two edge points at index i, and c and d are the same edges at i
                // + 1.
                int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
                int o = 6 * i;
                // The winding flips with signe so that the face RecalculateNormals treats as front
                // stays the same side for either turning direction.
                if (signe > 0)
                {
                    tri[o] = a; tri[o + 1] = c; tri[o + 2] = d;
                    tri[o + 3] = a; tri[o + 4] = d; tri[o + 5] = b;
                }
                else
                {
                    tri[o] = a; tri[o + 1] = b; tri[o + 2] = d;
                    tri[o + 3] = a; tri[o + 4] = d; tri[o + 5] = c;
                }
            }
            return Maillage("Bande", v, uv, tri);
        }

        /// <summary>
        /// Le mâchefer, les lices et les lampadaires des pistes annexes du
        /// site : seuls les tronçons que la grande piste ne recouvre pas
        /// reçoivent du mâchefer.
        /// </summary>
        static void PistesAnnexes(Piste grande, Transform parent, Material machefer, Material lice, Material acier, string site)
        {
            // Every Hippodrome on the same site that has a trace is rebuilt as its own Piste and
            // receives surface, rails and lamps, each measured against the main track.
            foreach (var h in Hippodrome.Tous)
            {
                if (h.Site != site || h.Trace == null)
                {
                    continue;
                }
                var anx = h.Construire();
                int signe = SigneExterieur(anx);
                double ext = BordExterieur(anx);
                int n = anx.Table.Length;
                if (machefer != null)
                {
                    // Only runs lying more than 1.5 m from every main Table point get surface.
                    // Each run is raised 0.025 m, which is 0.005 below the site's main surface at
                    // 0.03.
                    foreach (var (i0, i1) in HorsDe(anx, grande, 1.5))
                    {
                        Objet(parent, "Mâchefer de la " + h.Nom, machefer,
                            BandePartielle(anx, i0, i1, -1.6, ext + 0.6, 0.025, signe), porteOmbre: false);
                    }
                }
                if (lice != null)
                {
                    // The route depends only on the main track, so every annex sees the same list
                    // of points.
                    var route = RouteDeLaVoiture(grande);
                    // A rail segment stays open where HorsPelouse flags it or where it comes
                    // within 3.2 m of the car route.
                    Objet(parent, "Lice intérieure de la " + h.Nom, lice,
                        Lice(anx, -1.3, 1.0, OuvertPourLaVoiture(anx, -1.3, HorsPelouse(anx, grande, -1.3), route)), porteOmbre: true);
                    Objet(parent, "Lice extérieure de la " + h.Nom, lice,
                        Lice(anx, ext + 0.15, 1.15, OuvertPourLaVoiture(anx, ext + 0.15, HorsPelouse(anx, grande, ext + 0.15), route)), porteOmbre: true);
                }
                if (acier != null)
                {
                    var v = new List<Vector3>();
                    var nrm = new List<Vector3>();
                    var tri = new List<int>();
                    // Tested at -4.7 m, the same offset at which the lamps are placed.
                    bool[] hors = HorsPelouse(anx, grande, -4.7);
                    // Every 21st Table index gives one lamp candidate per 42 m, the same spacing
                    // Pylones uses for its lamps.
                    for (int i = 0; i < n; i += 21)
                    {
                        if (hors[i])
                        {
                            continue;
                        }
                        double proche = double.MaxValue;
                        foreach (var pg in grande.Table)
                        {
                            double dx = anx.Table[i].X - pg.X, dz = anx.Table[i].Y - pg.Y;
                            proche = Math.Min(proche, dx * dx + dz * dz);
                        }
                        // proche is a squared distance. A lamp is kept only where the annex point
                        // lies within 1 m of the main track or at least 20 m from it; between 1
                        // and 20 m it is skipped.
                        if (proche > 1.0 && proche < 400.0)
                        {
                            continue;
                        }
                        double s = i * 2.0;
                        var pied = MondeMetres(anx, s, -4.7);
                        var rot = Orientation(anx, s);
                        Boite(v, nrm, tri, pied + Vector3.up * 5.6f, new Vector3(0.08f, 5.6f, 0.08f), rot);
                        Boite(v, nrm, tri, pied + Vector3.up * 11.1f, new Vector3(0.05f, 0.05f, 1.0f), rot);
                        Boite(v, nrm, tri, pied + rot * new Vector3(0, 10.9f, 0.95f), new Vector3(0.18f, 0.14f, 0.28f), rot);
                        Boite(v, nrm, tri, pied + rot * new Vector3(0, 10.9f, -0.95f), new Vector3(0.18f, 0.14f, 0.28f), rot);
                        // Appends to the shared Lanternes list without clearing it.
                        Lanternes.Add(pied + rot * new Vector3(0, 10.75f, 0.95f));
                        Lanternes.Add(pied + rot * new Vector3(0, 10.75f, -0.95f));
                    }
                    // No object is created when every candidate was skipped.
                    if (v.Count > 0)
                    {
                        Objet(parent, "Lampadaires de la " + h.Nom, acier, MaillageBoites("Lampadaires", v, nrm, tri), porteOmbre: true);
                    }
                }
            }
        }

        /// <summary>
        /// Ouvre la lice d'une piste annexe là où elle est déjà ouverte, et
        /// partout où elle passe à moins de 3,2 m de la route de la voiture.
        /// </summary>
        static bool[] OuvertPourLaVoiture(Piste p, double metres, bool[] ouvert, List<Vector2> route)
        {
            // Returns one flag per Table index. An existing opening is copied; otherwise the
            // segment midpoint at s = 2i + 1 is compared with each route point. For example, a
            // squared distance of 9 opens the rail, since it is below 3.2² = 10.24, while 11
            // leaves it closed.
            int n = p.Table.Length;
            var v = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (ouvert != null && i < ouvert.Length && ouvert[i])
                {
                    v[i] = true;
                    continue;
                }
                p.PosSur(i * 2.0 + 1, metres / p.LargeurLigne, out double x, out double z);
                foreach (var r in route)
                {
                    double dx = x - r.x, dz = z - r.y;
                    if (dx * dx + dz * dz < 3.2 * 3.2)
                    {
                        v[i] = true;
                        break;
                    }
                }
            }
            return v;
        }

        /// <summary>
        /// La route de la voiture : 10,2 m à l'intérieur du bord, en x et z seuls.
        /// </summary>
        static List<Vector2> RouteDeLaVoiture(Piste p)
        {
            var r = new List<Vector2>();
            // BordInterieur - 9 = -10.2 m, converted to lanes for PosSur.
            double metres = BordInterieur - 9.0;
            // One point every 2 m from 0 up to, but not including, C. The test in
            // OuvertPourLaVoiture is against these points, not against segments between them.
            for (double s = 0; s < p.C; s += 2.0)
            {
                p.PosSur(s, metres / p.LargeurLigne, out double x, out double z);
                r.Add(new Vector2((float)x, (float)z));
            }
            return r;
        }

        /// <summary>
        /// Flags each annex Table index whose point at the given offset lies beyond the main
        /// track's inner zone. The nearest main Table point is found by brute force over the whole
        /// Table. The signed distance along that point's normal is then compared with BordInterieur
        /// - 1.5 = -2.7 m. The cost is the annex length times the main length.
        /// </summary>
        static bool[] HorsPelouse(Piste annexe, Piste grande, double metres)
        {
            int n = annexe.Table.Length;
            var v = new bool[n];
            for (int i = 0; i < n; i++)
            {
                annexe.PosSur(i * 2.0, metres / annexe.LargeurLigne, out double x, out double z);
                int plusProche = 0;
                double d2min = double.MaxValue;
                for (int j = 0; j < grande.Table.Length; j++)
                {
                    double dx = x - grande.Table[j].X, dz = z - grande.Table[j].Y;
                    double d2 = dx * dx + dz * dz;
                    if (d2 < d2min)
                    {
                        d2min = d2;
                        plusProche = j;
                    }
                }
                var p = grande.Table[plusProche];
                double dNormal = (x - p.X) * p.Nx + (z - p.Y) * p.Ny;
                v[i] = dNormal > BordInterieur - 1.5;
            }
            return v;
        }

        /// <summary>
        /// Ouvertures de la lice intérieure du site : celles que le décor
        /// indique, puis les tronçons qui donnent sur la piste d'une annexe.
        /// </summary>
        static bool[] OuverturesSurAnnexes(Piste grande, double metres, bool[] duSite, List<Piste> annexes)
        {
            // Site-given openings are copied first. The remaining indices are sampled at the start
            // of their segment, s = 2i, and tested against each annex.
            int n = grande.Table.Length;
            var v = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (duSite != null && i < duSite.Length && duSite[i])
                {
                    v[i] = true;
                    continue;
                }
                if (annexes == null)
                {
                    continue;
                }
                grande.PosSur(i * 2.0, metres / grande.LargeurLigne, out double x, out double z);
                foreach (var anx in annexes)
                {
                    int plusProche = 0;
                    double d2min = double.MaxValue;
                    for (int j = 0; j < anx.Table.Length; j++)
                    {
                        double dx = x - anx.Table[j].X, dz = z - anx.Table[j].Y;
                        double d2 = dx * dx + dz * dz;
                        if (d2 < d2min)
                        {
                            d2min = d2;
                            plusProche = j;
                        }
                    }
                    var p = anx.Table[plusProche];
                    double d = (x - p.X) * p.Nx + (z - p.Y) * p.Ny;
                    // Sur la piste de l'annexe, et là où l'annexe ne se confond
                    // pas avec la grande piste.
                    if (d >= BordInterieur - 0.6
                        && d <= BordExterieur(anx) + 0.8)
                    {
                        double proche = double.MaxValue;
                        foreach (var pg in grande.Table)
                        {
                            double dx = p.X - pg.X, dz = p.Y - pg.Y;
                            proche = Math.Min(proche, dx * dx + dz * dz);
                        }
                        // 0.8² = 0.64. The nearest annex point must lie more than 0.8 m from every
                        // main Table point, so stretches where the two traces coincide stay
                        // closed.
                        if (proche > 0.8 * 0.8)
                        {
                            v[i] = true;
                            break;
                        }
                    }
                }
            }
            return v;
        }

        /// <summary>Bande entre deux latitudes, sur les indices [i0, i1) de la Table.</summary>
        static Mesh BandePartielle(Piste p, int i0, int i1, double mA, double mB, double hauteur, int signe)
        {
            // n is at least 1, so an empty or inverted range still yields one quad. HorsDe pads
            // runs by ten indices, so i0 can be negative and i1 can pass the Table length. s then
            // falls before 0 or beyond the lap and is passed to PosSur unchanged.
            int n = Math.Max(1, i1 - i0);
            var v = new Vector3[(n + 1) * 2];
            var uv = new Vector2[v.Length];
            var tri = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                double s = (i0 + i) * 2.0;
                p.PosSur(s, mA / p.LargeurLigne, out double ax, out double az);
                p.PosSur(s, mB / p.LargeurLigne, out double bx, out double bz);
                // One height per cross-section, taken from the profile at s; unlike Bande, this
                // band has no closing pair at C.
                float y = (float)(p.ZSur(s) + hauteur);
                v[2 * i] = new Vector3((float)ax, y, (float)az);
                v[2 * i + 1] = new Vector3((float)bx, y, (float)bz);
                uv[2 * i] = new Vector2((float)mA, (float)s);
                uv[2 * i + 1] = new Vector2((float)mB, (float)s);
            }
            for (int i = 0; i < n; i++)
            {
                int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
                int o = 6 * i;
                if (signe > 0)
                {
                    tri[o] = a; tri[o + 1] = c; tri[o + 2] = d;
                    tri[o + 3] = a; tri[o + 4] = d; tri[o + 5] = b;
                }
                else
                {
                    tri[o] = a; tri[o + 1] = b; tri[o + 2] = d;
                    tri[o + 3] = a; tri[o + 4] = d; tri[o + 5] = c;
                }
            }
            return Maillage("Bande", v, uv, tri);
        }

        /// <summary>
        /// Tronçons de la piste courue qui s'écartent de l'autre piste de plus
        /// de <paramref name="ecart"/> mètres, en indices de Table, prolongés
        /// de dix indices de chaque côté pour se raccorder.
        /// </summary>
        static List<(int i0, int i1)> HorsDe(Piste courue, Piste autre, double ecart)
        {
            int n = courue.Table.Length;
            var horsPelouse = new bool[n];
            for (int i = 0; i < n; i++)
            {
                double d2min = double.MaxValue;
                var pt = courue.Table[i];
                foreach (var a in autre.Table)
                {
                    double dx = pt.X - a.X, dz = pt.Y - a.Y;
                    double d2 = dx * dx + dz * dz;
                    if (d2 < d2min)
                    {
                        d2min = d2;
                    }
                }
                // Squared comparison: with ecart 1.5 an index is flagged when its nearest point on
                // the other track is more than 2.25 m² away.
                horsPelouse[i] = d2min > ecart * ecart;
            }
            var res = new List<(int, int)>();
            for (int i = 0; i < n; i++)
            {
                // A run starts at a flagged index whose wrapped predecessor is not flagged, and
                // extends while the wrapped successor is flagged. For example, with n = 100 and a
                // run from 95 through 3, j reaches 103 and the pair is (85, 113).
                if (horsPelouse[i] && !horsPelouse[(i - 1 + n) % n])
                {
                    int j = i;
                    // The j - i < n bound stops the scan after one full lap.
                    while (horsPelouse[(j + 1) % n] && j - i < n)
                    {
                        j++;
                    }
                    res.Add((i - 10, j + 10));
                }
            }
            // When every index is apart no run has a start, so the whole lap is one run.
            if (n > 0 && Array.TrueForAll(horsPelouse, h => h))
            {
                res.Add((0, n));
            }
            return res;
        }

        /// <summary>
        /// Disque bordé à une latitude (en mètres), refermé sur un sommet
        /// central au barycentre de ses bords.
        /// </summary>
        static Mesh Disque(Piste p, double mBord, float decal, int signe)
        {
            // Triangle fan: n rim vertices plus one centre vertex placed at the mean of the rim
            // points.
            int n = p.Table.Length;
            var v = new Vector3[n + 1];
            var uv = new Vector2[n + 1];
            var tri = new int[n * 3];
            Vector3 centre = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                v[i] = MondeMetres(p, i * 2.0, mBord, decal);
                centre += v[i];
            }
            v[n] = centre / n;
            for (int i = 0; i <= n; i++)
            {
                // UVs are world x and z, so the grass tiles in metres.
                uv[i] = new Vector2(v[i].x, v[i].z);
            }
            for (int i = 0; i < n; i++)
            {
                // Each rim edge i → i+1 wraps to 0 at the end and is joined to the centre vertex
                // n, with the winding chosen by signe.
                int j = (i + 1) % n, o = 3 * i;
                if (signe > 0)
                {
                    tri[o] = i; tri[o + 1] = n; tri[o + 2] = j;
                }
                else
                {
                    tri[o] = i; tri[o + 1] = j; tri[o + 2] = n;
                }
            }
            return Maillage("Pelouse", v, uv, tri);
        }

        /// <summary>Grand plan de sol prolongeant ce qui reste hors carte du paysage.</summary>
        static Mesh SolLointain(Piste p, float y)
        {
            // Bounding box of the Table's X and Y; Table Y is used as world z throughout this
            // class.
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var pt in p.Table)
            {
                minX = Math.Min(minX, pt.X);
                maxX = Math.Max(maxX, pt.X);
                minZ = Math.Min(minZ, pt.Y);
                maxZ = Math.Max(maxZ, pt.Y);
            }
            float cx = (float)(minX + maxX) * 0.5f, cz = (float)(minZ + maxZ) * 0.5f;
            // The plane is a square 8000 m on a side, centred on the box.
            float demi = 4000f;
            var v = new[]
            {
                new Vector3(cx - demi, y, cz - demi), new Vector3(cx - demi, y, cz + demi),
                new Vector3(cx + demi, y, cz + demi), new Vector3(cx + demi, y, cz - demi)
            };
            var uv = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                uv[i] = new Vector2(v[i].x, v[i].z);
            }
            return Maillage("Sol lointain", v, uv, new[] { 0, 1, 2, 0, 2, 3 });
        }

        /// <summary>Un mur de lice tous les 2 m, porté par des boîtes orientées.</summary>
        /// <param name="ouvert">Par index de la Table : tronçons laissés sans lice.</param>
        static Mesh Lice(Piste p, double metres, double hauteur, bool[] ouvert = null)
        {
            // Each Table index yields one rail box from s = 2i to 2i + 2 at the given offset and
            // height. A segment is skipped when it is open or shorter than 0.01 m.
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tri = new List<int>();
            int n = p.Table.Length;
            for (int i = 0; i < n; i++)
            {
                if (ouvert != null && i < ouvert.Length && ouvert[i])
                {
                    continue;
                }
                double s0 = i * 2.0, s1 = (i + 1) * 2.0;
                Vector3 a = MondeMetres(p, s0, metres, hauteur);
                Vector3 b = MondeMetres(p, s1, metres, hauteur);
                Vector3 dir = b - a;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                Quaternion rot = Quaternion.LookRotation(dir.normalized, Vector3.up);
                Vector3 centre = (a + b) * 0.5f;
                // The half-length is increased by 0.02 m, so neighbouring boxes overlap by 4 cm
                // and leave no gap at bends.
                Boite(v, nrm, tri, centre, new Vector3(0.05f, 0.06f, dir.magnitude * 0.5f + 0.02f), rot);
                if (i % 3 == 0)   // un pieu tous les 6 m
                {
                    Vector3 pied = MondeMetres(p, s0, metres, 0);
                    // The post spans from the profile to the rail height: for a height of 1.0, its
                    // centre is at 0.5 and its half-extent is 0.5.
                    Boite(v, nrm, tri, pied + Vector3.up * (float)(hauteur * 0.5), new Vector3(0.045f, (float)(hauteur * 0.5), 0.045f), rot);
                }
            }
            return MaillageBoites("Lice", v, nrm, tri);
        }

        /// <summary>
        /// Normals come from Boite, so none are recomputed, and the mesh carries no UVs.
        /// </summary>
        static Mesh MaillageBoites(string nom, List<Vector3> v, List<Vector3> nrm, List<int> tri)
        {
            var m = new Mesh { name = nom, indexFormat = IndexFormat.UInt32 };
            m.SetVertices(v);
            m.SetNormals(nrm);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Boite loops over only the first five entries, so down, listed last, is the face left
        /// out.
        /// </summary>
        static readonly Vector3[] Faces =
            { Vector3.right, Vector3.left, Vector3.up, Vector3.forward, Vector3.back, Vector3.down };

        /// <summary>Boîte orientée, sans sa face du dessous.</summary>
        static void Boite(List<Vector3> v, List<Vector3> nrm, List<int> tri, Vector3 centre, Vector3 demi, Quaternion rot)
        {
            // Each face builds a local frame and takes the half-extents along its own axes; Abs
            // makes the result independent of axis sign. For the forward face with demi (0.05,
            // 0.06, 0.5), c is (0, 0, 0.5), e is (0, 0.06, 0) and g is (0.05, 0, 0). Each box adds
            // 20 vertices and 30 indices.
            for (int f = 0; f < 5; f++)
            {
                Vector3 face = Faces[f];
                Vector3 up = Mathf.Abs(face.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 right = Vector3.Cross(up, face);
                Vector3 c = face * Mathf.Abs(Vector3.Dot(face, demi));
                Vector3 e = up * Mathf.Abs(Vector3.Dot(up, demi));
                Vector3 g = right * Mathf.Abs(Vector3.Dot(right, demi));
                int d = v.Count;
                v.Add(centre + rot * (c - e - g));
                v.Add(centre + rot * (c - e + g));
                v.Add(centre + rot * (c + e + g));
                v.Add(centre + rot * (c + e - g));
                Vector3 nw = rot * face;
                nrm.Add(nw);
                nrm.Add(nw);
                nrm.Add(nw);
                nrm.Add(nw);
                tri.Add(d); tri.Add(d + 1); tri.Add(d + 2);
                tri.Add(d); tri.Add(d + 2); tri.Add(d + 3);
            }
        }

        // ----- Poteau d'arrivée, tribune -------------------------------------

        static void Poteau(Piste p, Transform parent, Material blanc)
        {
            // Cube takes full sizes. The 4.2 m post is centred at 2.1 m so it stands on the
            // profile. The cap, 0.3 m tall and centred at 4.35, spans 4.2 to 4.5 and sits on top
            // of the post.
            double s = p.SFin;
            Quaternion rot = Orientation(p, s);
            Cube(parent, "Poteau", blanc, MondeMetres(p, s, -2.2, 2.1), new Vector3(0.26f, 4.2f, 0.26f), rot, Color.white);
            Cube(parent, "Coiffe", blanc, MondeMetres(p, s, -2.2, 4.35), new Vector3(0.5f, 0.3f, 0.5f), rot, new Color(0.78f, 0.12f, 0.12f));
            // Ligne blanche traversant les bandes à l'arrivée.
            double ext = BordExterieur(p);
            // The line is centred between the two edges, runs the full width, and lies 0.055 m
            // above the profile. For example, with ext 16.8 it is 18 m long.
            Cube(parent, "Ligne d'arrivée", blanc, MondeMetres(p, s, (BordInterieur + ext) * 0.5, 0.055),
                new Vector3((float)(ext - BordInterieur), 0.01f, 0.22f), rot, Color.white);
        }

        /// <summary>Abscisse du milieu de la tribune, 97 m avant le poteau.</summary>
        static double STribune(Piste p) => p.SFin - 97.0;

        static bool PresDeLaTribune(Piste p, double s, double marge)
        {
            // The difference is wrapped to the nearest multiple of the lap. For example, with C
            // 2000, the stand at 1950 and s = 10, proche is -1940, Round gives -1, and the wrapped
            // distance is 60, which is inside 103 + marge.
            double proche = s - STribune(p);
            return Math.Abs(proche - Math.Round(proche / p.C) * p.C) < 103.0 + marge;
        }

        static void Tribune(Piste p, Transform parent, Material mat, double ext)
        {
            double s = STribune(p);
            Quaternion rot = Orientation(p, s);
            // Full-size cubes: a stand 206 m long and 20 m tall, centred 34 m beyond ext and 10 m
            // up, so its base is at the profile. The roof is 212 m long, 1.2 m thick and centred
            // at 22.5 m.
            Cube(parent, "Tribune", mat, MondeMetres(p, s, ext + 34, 10.0), new Vector3(34f, 20f, 206f), rot, Color.white);
            Cube(parent, "Toit de la tribune", mat, MondeMetres(p, s, ext + 24, 22.5), new Vector3(46f, 1.2f, 212f), rot,
                new Color(0.55f, 0.56f, 0.58f));
        }

        /// <summary>
        /// La tribune modélisée : posée droite au bord extérieur, tournée
        /// vers la piste.
        /// </summary>
        static void TribuneModele(Piste p, Transform parent, GameObject modele, double ext)
        {
            double s = STribune(p);
            Vector3 pied = MondeMetres(p, s, ext + 0.5);
            // vers is the horizontal outward direction at the stand. If the model's local right
            // points the other way, the model is turned 180°.
            Vector3 vers = MondeMetres(p, s, ext + 10.5) - pied;
            vers.y = 0;
            Quaternion rot = Orientation(p, s);
            if (Vector3.Dot(rot * Vector3.right, vers) < 0)
            {
                rot *= Quaternion.Euler(0, 180, 0);   // cette course tourne dans l'autre sens
            }
            var t = UnityEngine.Object.Instantiate(modele, pied, rot, parent);
            t.name = "Tribune";
        }

        // ----- Arbres, buissons ----------------------------------------------

        static void Vegetation(Piste p, Transform parent, DecorPiste d, double ext, double sol)
        {
            // A fixed seed gives the same layout on every build. Changing the order of the rnd
            // calls below reshuffles every placement that follows.
            var rnd = new System.Random(1977);
            // The ground height at lateral offset fr mirrors the slope band: it follows the
            // profile up to ext + 120, equals sol beyond ext + 320, and is linear in between. For
            // example, ext + 220 lies halfway.
            float Sol(double ep, double fr)
            {
                double gouttière = p.ZSur(ep);
                if (fr <= ext + 120) return (float)gouttière;
                if (fr >= ext + 320) return (float)sol;
                return (float)(gouttière + (sol - gouttière) * (fr - ext - 120) / 200);
            }
            float Hasard(double a, double b) => (float)(a + rnd.NextDouble() * (b - a));

            // Les cartes se séparent par nom : buissons d'un côté, arbres de
            // l'autre. S'il n'en est que d'un type, on repart sur la liste entière.
            var arbres = new List<CarteVegetale>();
            var buissons = new List<CarteVegetale>();
            // Cards named "buisson" go to the bush list and all others to the tree list. If either
            // list ends up empty it copies the other, so both are non-empty given the Length check
            // in Construire.
            foreach (var carte in d.cartes)
            {
                (carte.nom == "buisson" ? buissons : arbres).Add(carte);
            }
            if (arbres.Count == 0)
            {
                arbres.AddRange(buissons);
            }
            if (buissons.Count == 0)
            {
                buissons.AddRange(arbres);
            }

            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();

            void Place(double s, double m)
            {
                var pied = MondeMetres(p, s, m, 0);
                pied.y = Sol(s, m) - 0.3f;
                // Trees are sunk 0.3 m below the ground, scaled between 0.8 and 1.25, and given a
                // random yaw.
                Carte(v, nrm, uv, tri, arbres[rnd.Next(arbres.Count)], pied, Hasard(0.8, 1.25), Hasard(0, 360));
            }

            // Derrière la tribune : cinq rangées.
            foreach (double m in new[] { 135.0, 170.0, 215.0, 275.0, 350.0 })
            {
                // The step along each row is 6 to 13 m, and each tree is shifted up to ±15 m
                // sideways. An 8% chance adds 10 to 35 m and then a normal step, leaving a gap of
                // 16 to 48 m.
                for (double s = rnd.NextDouble() * 8; s < p.C; s += 6 + rnd.NextDouble() * 7)
                {
                    if (rnd.NextDouble() < 0.08)
                    {
                        s += 10 + rnd.NextDouble() * 25;   // trouées naturelles
                        continue;
                    }
                    Place(s, ext + m + (rnd.NextDouble() - 0.5) * 30);
                }
            }

            // Le rang de buissons, hors de la tribune.
            {
                // Bushes are placed 104 to 114 m beyond ext, with none within 103 + 20 = 123 m of
                // the stand centre.
                for (double s = 0; s < p.C; s += 3.5 + rnd.NextDouble() * 3)
                {
                    if (PresDeLaTribune(p, s, 20))
                        continue;
                    double fr = ext + 104 + rnd.NextDouble() * 10;
                    var pied = MondeMetres(p, s, fr, 0);
                    pied.y = Sol(s, fr) - 0.15f;
                    Carte(v, nrm, uv, tri, buissons[rnd.Next(buissons.Count)], pied, Hasard(0.9, 1.5), Hasard(0, 360));
                }
            }

            // Bouquets d'arbres et de buissons dans l'intérieur, loin de la lice.
            var lice = new List<Vector3>();
            // The inner rail is sampled every 10 m; the distance tests below use horizontal
            // distance only.
            for (double s = 0; s < p.C; s += 10)
            {
                lice.Add(MondeMetres(p, s, BordInterieur, 0));
            }
            float DistanceLice(Vector3 point)
            {
                float min = float.MaxValue;
                foreach (var l in lice)
                {
                    float dx = l.x - point.x, dz = l.z - point.z;
                    min = Mathf.Min(min, dx * dx + dz * dz);
                }
                return Mathf.Sqrt(min);
            }
            Vector3 centre = Vector3.zero;
            int n = p.Table.Length;
            for (int i = 0; i < n; i++)
            {
                // centre is the mean of the infield rim points.
                centre += MondeMetres(p, i * 2.0, -41.2, 0);
            }
            centre /= n;
            // Aims for 16 clumps but stops after 400 tries even if fewer fit.
            for (int bouquets = 0, essais = 0; bouquets < 16 && essais < 400; essais++)
            {
                double s = rnd.NextDouble() * p.C;
                // The clump centre lies 10% to 85% of the way from a rim point to the centre, and
                // is rejected if it is closer than 60 m to the inner rail.
                var pt = Vector3.Lerp(MondeMetres(p, s, -41.2, 0), centre, Hasard(0.1, 0.85));
                if (DistanceLice(pt) < 60f)
                {
                    continue;
                }
                bouquets++;
                // Three to nine trees within ±13 m, each at least 45 m from the rail, then five
                // bushes on a ring of 12 to 20 m, each at least 30 m from the rail.
                int nombre = 3 + rnd.Next(7);
                for (int i = 0; i < nombre; i++)
                {
                    var pi = pt + new Vector3(Hasard(-13, 13), -0.3f, Hasard(-13, 13));
                    if (DistanceLice(pi) < 45f)
                    {
                        continue;
                    }
                    Carte(v, nrm, uv, tri, arbres[rnd.Next(arbres.Count)], pi, Hasard(0.75, 1.15), Hasard(0, 360));
                }
                for (int i = 0; i < 5; i++)
                {
                    float cap = Hasard(0, Mathf.PI * 2);
                    float dist = Hasard(12, 20);
                    var pi = pt + new Vector3(Mathf.Cos(cap) * dist, -0.15f, Mathf.Sin(cap) * dist);
                    if (DistanceLice(pi) < 30f)
                    {
                        continue;
                    }
                    Carte(v, nrm, uv, tri, buissons[rnd.Next(buissons.Count)], pi, Hasard(0.8, 1.3), Hasard(0, 360));
                }
            }

            // Un seul objet pour toute la végétation.
            var maillage = new Mesh { name = "Arbres", indexFormat = IndexFormat.UInt32 };
            maillage.SetVertices(v);
            maillage.SetNormals(nrm);
            maillage.SetUVs(0, uv);
            maillage.SetTriangles(tri, 0);
            maillage.RecalculateBounds();
            var go = Objet(parent, "Arbres", d.arbres, maillage, porteOmbre: true);
            go.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
        }

        /// <summary>
        /// Deux plans croisés portant les deux vues d'une carte végétale,
        /// aux normales bombées vers le haut.
        /// </summary>
        public static void Carte(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri,
                                 CarteVegetale c, Vector3 pied, float echelle, float angle)
        {
            // Two vertical quads crossed at 90°, each cote × echelle wide and tall, with their
            // bottom sousSol × echelle below the foot. For example, cote 4 and echelle 1.5 give 6
            // m quads.
            float cote = c.cote * echelle;
            float bas = pied.y - c.sousSol * echelle;
            // Normals radiate from a core at 62% of the scaled height.
            Vector3 coeur = pied + Vector3.up * (c.hauteur * echelle * 0.62f);
            for (int k = 0; k < 2; k++)
            {
                Rect vue = k == 0 ? c.vueA : c.vueB;
                // The second quad is rotated -90° and takes the second view from the atlas.
                Vector3 demi = Quaternion.Euler(0, angle - 90f * k, 0) * Vector3.right * (cote * 0.5f);
                int d = v.Count;
                v.Add(new Vector3(pied.x - demi.x, bas, pied.z - demi.z));
                v.Add(new Vector3(pied.x - demi.x, bas + cote, pied.z - demi.z));
                v.Add(new Vector3(pied.x + demi.x, bas + cote, pied.z + demi.z));
                v.Add(new Vector3(pied.x + demi.x, bas, pied.z + demi.z));
                uv.Add(new Vector2(vue.xMin, vue.yMin));
                uv.Add(new Vector2(vue.xMin, vue.yMax));
                uv.Add(new Vector2(vue.xMax, vue.yMax));
                uv.Add(new Vector2(vue.xMax, vue.yMin));
                for (int j = d; j < d + 4; j++)
                {
                    Vector3 r = v[j] - coeur;
                    // The radial vector is flattened vertically by 0.6 and then biased upward by
                    // 0.9 before normalising.
                    r.y *= 0.6f;
                    n.Add((r.normalized + Vector3.up * 0.9f).normalized);
                }
                tri.Add(d); tri.Add(d + 1); tri.Add(d + 2);
                tri.Add(d); tri.Add(d + 2); tri.Add(d + 3);
            }
        }

        /// <summary>Les pistes tracées partageant le site donné.</summary>
        static List<Piste> Annexes(string site)
        {
            // Each call rebuilds every matching Piste through Construire.
            var res = new List<Piste>();
            foreach (var h in Hippodrome.Tous)
            {
                if (h.Site == site && h.Trace != null)
                {
                    res.Add(h.Construire());
                }
            }
            return res;
        }

        /// <summary>Sommets des projecteurs posés sur les mâts.</summary>
        public static readonly List<Vector3> Projecteurs = new List<Vector3>();

        /// <summary>Lanternes posées sur les lampadaires.</summary>
        public static readonly List<Vector3> Lanternes = new List<Vector3>();

        static void Pylones(Piste p, Transform parent, Material acier, double ext,
                             bool site = false, List<Piste> annexes = null)
        {
            // Both public lists are emptied here, so they reflect only the last build that reached
            // this method.
            Projecteurs.Clear();
            Lanternes.Clear();
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tri = new List<int>();

            // Mât de 30 m surmonté de sa traverse à projecteurs.
            void Poser(double s, double m)
            {
                // Boite takes half-extents, unlike Cube. The shaft, with half-height 15 centred at
                // 15 m, rises from the profile to 30 m, and the crossbar is 3 m tall and 6.8 m
                // wide at 30.6 m.
                var pied = MondeMetres(p, s, m);
                if (annexes != null && SurUneAnnexe(annexes, p, pied)) return;
                var rot = Orientation(p, s);
                Boite(v, nrm, tri, pied + Vector3.up * 15f, new Vector3(0.3f, 15f, 0.3f), rot);
                Boite(v, nrm, tri, pied + Vector3.up * 30.6f, new Vector3(0.22f, 1.5f, 3.4f), rot);
                Projecteurs.Add(pied + Vector3.up * 30.6f);
                Boite(v, nrm, tri, pied + Vector3.up * 29f, new Vector3(0.12f, 0.12f, 1.2f), rot);
            }

            void Lampadaire(double s, double m)
            {
                var pied = MondeMetres(p, s, m);
                if (annexes != null && SurUneAnnexe(annexes, p, pied)) return;
                var rot = Orientation(p, s);
                // Fût, col, lanternes.
                Boite(v, nrm, tri, pied + Vector3.up * 5.6f, new Vector3(0.08f, 5.6f, 0.08f), rot);
                Boite(v, nrm, tri, pied + Vector3.up * 11.1f, new Vector3(0.05f, 0.05f, 1.0f), rot);
                Boite(v, nrm, tri, pied + rot * new Vector3(0, 10.9f, 0.95f), new Vector3(0.18f, 0.14f, 0.28f), rot);
                Boite(v, nrm, tri, pied + rot * new Vector3(0, 10.9f, -0.95f), new Vector3(0.18f, 0.14f, 0.28f), rot);
                Lanternes.Add(pied + rot * new Vector3(0, 10.75f, 0.95f));
                Lanternes.Add(pied + rot * new Vector3(0, 10.75f, -0.95f));
            }

            bool Proche(double s, double marge)
                => site ? PresDeLaVraieTribune(p, s, marge) : PresDeLaTribune(p, s, marge);

            // Mâts tous les 170 m, alternés à l'extérieur (hors tribune) et à l'intérieur.
            for (double s = 60; s < p.C; s += 170)
            {
                if (!Proche(s, 30))
                {
                    Poser(s, ext + 12);
                }
                Poser(s + 85, -13.2);
            }
            // Lamps are placed every 42 m: the outer ones at ext + 4.5 with a margin of 8, and the
            // inner ones at -4.7, offset by 21 m.
            for (double s = 20; s < p.C; s += 42)
            {
                if (!Proche(s, 8))
                {
                    Lampadaire(s, ext + 4.5);
                }
                Lampadaire(s + 21, -4.7);
            }
            Objet(parent, "Pylônes et lampadaires", acier, MaillageBoites("Pylônes", v, nrm, tri), porteOmbre: true);
        }

        /// <summary>La tribune du site : centrée 75 m avant le poteau.</summary>
        static bool PresDeLaVraieTribune(Piste p, double s, double marge)
        {
            // Uses the same lap wrapping as PresDeLaTribune, with the centre 75 m before the post
            // and a half-width of 105 m.
            double proche = s - (p.SFin - 75);
            return Math.Abs(proche - Math.Round(proche / p.C) * p.C) < 105.0 + marge;
        }

        static void Drapeaux(Piste p, Transform parent, Material blanc,
                             List<Piste> annexes = null)
        {
            if (blanc == null)
            {
                return;
            }
            Color[] couleurs =
            {
                new Color(0.10f, 0.25f, 0.62f), new Color(0.97f, 0.97f, 0.97f), new Color(0.78f, 0.10f, 0.12f),
                new Color(0.10f, 0.48f, 0.25f), new Color(0.95f, 0.78f, 0.12f), new Color(0.16f, 0.50f, 0.82f),
                new Color(0.55f, 0.10f, 0.35f), new Color(0.93f, 0.45f, 0.10f)
            };
            // Après le poteau ; la rangée recule de 10 m en 10 m tant qu'elle
            // empiète sur une piste annexe, trente fois au plus.
            double debut = p.SFin + 36;
            // Without annexes the loop never runs. After 30 failed retries essais reaches 31 and
            // no flags are built. The row starts no later than 336 m after the post.
            int essais = 0;
            while (annexes != null && !RangeeLibre(p, debut, couleurs.Length, annexes)
                   && ++essais <= 30)
            {
                debut += 10;
            }
            if (essais > 30) return;
            var racine = new GameObject("Drapeaux").transform;
            racine.SetParent(parent, false);
            for (int i = 0; i < couleurs.Length; i++)
            {
                // Eight flags 7 m apart give a 49 m row. Each mast is 12 m tall and centred at 6
                // m, and each flag hangs 0.95 m further along at 11.1 m.
                double s = debut + i * 7;
                var rot = Orientation(p, s);
                Cube(racine, "Mât", blanc, MondeMetres(p, s, -6.2, 6), new Vector3(0.12f, 12f, 0.12f), rot, Color.white);
                Cube(racine, "Drapeau", blanc, MondeMetres(p, s + 0.95, -6.2, 11.1), new Vector3(0.03f, 1.1f, 1.7f), rot, couleurs[i]);
            }
        }

        /// <summary>
        /// Vrai si le point tombe sur une piste annexe, ou près d'un tronçon
        /// d'annexe distinct de la grande piste.
        /// </summary>
        static bool SurUneAnnexe(List<Piste> annexes, Piste grande, Vector3 pied)
        {
            // The first test asks whether the point lies on an annex band, from -2.7 m to the
            // annex edge plus 2.5 m along the nearest annex point's normal.
            foreach (var anx in annexes)
            {
                int plusProche = 0;
                double d2min = double.MaxValue;
                for (int j = 0; j < anx.Table.Length; j++)
                {
                    double dx = pied.x - anx.Table[j].X, dz = pied.z - anx.Table[j].Y;
                    double d2 = dx * dx + dz * dz;
                    if (d2 < d2min) { d2min = d2; plusProche = j; }
                }
                var p = anx.Table[plusProche];
                double dNormal = (pied.x - p.X) * p.Nx + (pied.z - p.Y) * p.Ny;
                if (dNormal > BordInterieur - 1.5
                    && dNormal < BordExterieur(anx) + 2.5)
                {
                    return true;
                }
                // The second test catches points within 32 m of the annex trace where the nearest
                // annex point lies between 1 m and 40 m from the main track, that is, where the
                // annex has separated but is still near.
                if (d2min < 32.0 * 32.0)
                {
                    double d2proche = double.MaxValue;
                    foreach (var pg in grande.Table)
                    {
                        double dx = p.X - pg.X, dz = p.Y - pg.Y;
                        d2proche = Math.Min(d2proche, dx * dx + dz * dz);
                    }
                    if (d2proche > 1.0 && d2proche < 40.0 * 40.0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tests each flag foot at the same 7 m spacing and -6.2 m offset that Drapeaux uses.
        /// </summary>
        static bool RangeeLibre(Piste p, double depart, int nombre, List<Piste> annexes)
        {
            for (int i = 0; i < nombre; i++)
            {
                if (SurUneAnnexe(annexes, p, MondeMetres(p, depart + i * 7, -6.2, 0)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Cube posé et coloré, objet autonome — son collider est retiré.</summary>
        static GameObject Cube(Transform parent, string nom, Material mat, Vector3 pos, Vector3 taille, Quaternion rot, Color couleur)
        {
            // Cube takes full sizes, not half-extents. The primitive's collider is removed through
            // Enlever before the cube is parented.
            var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
            c.name = nom;
            Enlever(c.GetComponent<Collider>());
            c.transform.SetParent(parent, false);
            c.transform.SetPositionAndRotation(pos, rot);
            c.transform.localScale = taille;
            var r = c.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // White keeps the shared material untouched. Other colours set _BaseColor through a
            // property block, so no material copy is created.
            if (couleur != Color.white)
            {
                var mpb = new MaterialPropertyBlock();
                mpb.SetColor("_BaseColor", couleur);
                r.SetPropertyBlock(mpb);
            }
            return c;
        }

        /// <summary>Détruit l'objet, en jeu comme dans l'éditeur.</summary>
        public static void Enlever(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy is deferred in play mode; DestroyImmediate is used in the editor, where
            // Destroy is not allowed outside play.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }
    }

}
