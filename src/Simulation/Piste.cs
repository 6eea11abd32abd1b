using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>Piste fermée, paramétrée par l'abscisse curviligne (l'avance
    /// du cheval, en mètres) et échantillonnée tous les 2 m.</summary>
    public sealed class Piste
    {
        /// <summary>
        /// Table spacing; Lire and PosSur index with the same step, so every sample lies 2 m apart
        /// along the curve.
        /// </summary>
        const double Pas = 2.0;

        public Point[] Table { get; private set; }
        public double C { get; private set; }            // périmètre (m)
        public double LargeurLigne { get; private set; } // m entre lisses
        public double LatMax { get; private set; }       // lisse extérieure max
        public double SFin { get; private set; }         // s de la ligne d'arrivée
        public double S0 { get; set; }                   // s de la ligne de départ
        public bool CordeAGauche { get; private set; }   // sens de rotation
        /// <summary>
        /// Positions must be increasing between 0 and 1; the default is a flat profile.
        /// </summary>
        public double[,] Profil { get; private set; }    // relief : (position 0-1, altitude en m)
        /// <summary>
        /// Filled on the first call to ZSur and never rebuilt, so C and Profil must not change
        /// after that.
        /// </summary>
        double[] _altitudes;                             // altitude tabulée au mètre

        public struct Point
        {
            public double X, Y;         // axe central
            public double Tx, Ty, Nx, Ny; // tangente ; normale extérieure
            public double K;            // courbure locale (1/m)
        }

        /// <summary>Construit un ovale échantillonné tous les 4 m, puis décale
        /// le début du tracé d'une ligne droite.</summary>
        public static Piste DepuisOvale(double longueurDroite, double rayon,
            bool cordeAGauche, double largeurPiste, double largeurLigne,
            double[,] profil = null)
        {
            List<double[]> pts = new List<double[]>();
            // Example: 500 m straights with a 100 m radius give 1000 + 628.3 ≈ 1628 m, sampled
            // every 4 m.
            double parcours = 2 * longueurDroite + 2 * Math.PI * rayon;
            for (double s = 0; s < parcours; s += 4)
                pts.Add(PointOvale(longueurDroite, rayon, cordeAGauche, s));

            // Rotates the samples so that the first point lies just after the first straight
            // rather than at its start.
            int decalage = (int)Math.Round(longueurDroite / 4) + 1;
            var tournes = new List<double[]>();
            for (int i = 0; i < pts.Count; i++)
                tournes.Add(pts[(i + decalage) % pts.Count]);

            return DepuisTrace(tournes, cordeAGauche, largeurPiste, largeurLigne, profil);
        }

        /// <summary>Construit une piste depuis un tracé fermé quelconque :
        /// périmètre, normales, courbure locale. Même mécanique numérique que
        /// l'ovale — seul le tracé change.</summary>
        public static Piste DepuisTrace(List<double[]> pts, bool cordeAGauche,
            double largeurPiste, double largeurLigne, double[,] profil = null)
        {
            var p = new Piste
            {
                CordeAGauche = cordeAGauche,
                LargeurLigne = largeurLigne,
                LatMax = largeurPiste / largeurLigne - 0.8,
                Profil = profil ?? new[,] { { 0d, 0d }, { 1d, 0d } }
            };

            int n = pts.Count;
            double[] longueurs = new double[n];
            double perimetre = 0;
            for (int i = 0; i < n; i++)
            {
                double[] a = pts[i], b = pts[(i + 1) % n];
                longueurs[i] = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0])
                                       + (b[1] - a[1]) * (b[1] - a[1]));
                perimetre += longueurs[i];
            }
            p.C = perimetre;
            p.SFin = perimetre;

            // Table échantillonnée tous les 2 m le long du tracé.
            var table = new List<Point>();
            int idx = 0;
            double reste = 0, s = 0;
            while (s < perimetre)
            {
                // Walks across vertices until the offset falls inside the current edge.
                // Zero-length edges are skipped without dividing by zero.
                while (reste > longueurs[idx])
                {
                    reste -= longueurs[idx];
                    idx = (idx + 1) % n;
                }
                double[] a = pts[idx], b = pts[(idx + 1) % n];
                double frac = longueurs[idx] > 0 ? reste / longueurs[idx] : 0;
                table.Add(new Point
                {
                    X = a[0] + (b[0] - a[0]) * frac,
                    Y = a[1] + (b[1] - a[1]) * frac
                });
                // The offset carries over into the next edge, so resampling stays uniform in arc
                // length across vertices.
                reste += Pas;
                s += Pas;
            }
            Point[] t = table.ToArray();
            int m = t.Length;

            // Aire signée (shoelace, Y en haut) : positive pour un tracé
            // anti-horaire.
            double aire = 0;
            for (int i = 0; i < m; i++)
            {
                Point a = t[i], b = t[(i + 1) % m];
                aire += a.X * b.Y - b.X * a.Y;
            }
            // A counter-clockwise trace has positive area, and then the outward normal is the
            // tangent turned clockwise (dy, -dx).
            bool sensOrdreCroissant = aire > 0;

            // Tangente et normale extérieure (différence centrée).
            for (int i = 0; i < m; i++)
            {
                Point prev = t[(i - 1 + m) % m];
                Point next = t[(i + 1) % m];
                double dx = next.X - prev.X, dy = next.Y - prev.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Two coincident neighbours would give a zero length; using 1 keeps the tangent at
                // zero instead of NaN.
                if (len == 0) len = 1;
                dx /= len; dy /= len;
                t[i].Tx = dx;
                t[i].Ty = dy;
                t[i].Nx = sensOrdreCroissant ? dy : -dy;
                t[i].Ny = sensOrdreCroissant ? -dx : dx;
            }

            // Courbure = variation du cap sur environ 24 m.
            for (int i = 0; i < m; i++)
            {
                // Samples 6 steps either side, 12 steps of 2 m = 24 m, hence the division by 24.
                Point prev = t[(i - 6 + m) % m];
                Point next = t[(i + 6) % m];
                double angle = Math.Abs(Math.Atan2(next.Ty, next.Tx)
                                      - Math.Atan2(prev.Ty, prev.Tx));
                // Wraps the heading difference across ±π so that a small turn never reads as
                // nearly a full circle.
                if (angle > Math.PI) angle = 2 * Math.PI - angle;
                t[i].K = angle / 24;
            }
            p.Table = t;
            return p;
        }

        /// <summary>Même tracé, géométrie lissée : les sommets sont reliés par
        /// des splines de Catmull-Rom (passage exact sur chaque sommet, vitesse
        /// uniformisée par longueur d'arc par DepuisTrace) au lieu d'arêtes
        /// droites — normales et courbures varient de façon continue.</summary>
        public static Piste DepuisTraceLisse(List<double[]> sommets, bool cordeAGauche,
            double largeurPiste, double largeurLigne, double[,] profil = null)
        {
            // Lissage préalable des sommets (quatre passes).
            sommets = Adoucir(sommets, 4);
            var echantillons = new List<double[]>();
            int n = sommets.Count;
            for (int i = 0; i < n; i++)
            {
                double[] p0 = sommets[(i - 1 + n) % n], p1 = sommets[i],
                         p2 = sommets[(i + 1) % n], p3 = sommets[(i + 2) % n];
                double longueur = Math.Sqrt((p2[0] - p1[0]) * (p2[0] - p1[0])
                                          + (p2[1] - p1[1]) * (p2[1] - p1[1]));
                // At least two samples per edge, otherwise one every 4 m or so: a 30 m edge gives
                // 8.
                int pas = Math.Max(2, (int)Math.Round(longueur / 4));
                for (int k = 0; k < pas; ++k)
                    echantillons.Add(Catmull(p0, p1, p2, p3, k / (double)pas));
            }
            // Le premier échantillon passe en fin de liste.
            double[] suite = echantillons[0];
            echantillons.RemoveAt(0);
            echantillons.Add(suite);
            return DepuisTrace(echantillons, cordeAGauche, largeurPiste,
                               largeurLigne, profil);
        }

        /// <summary>Passes de lissage de Taubin (moyenne des voisins, facteurs
        /// alternés 0,52 / -0,54) ; tracé inchangé sous huit sommets.</summary>
        static List<double[]> Adoucir(List<double[]> sommets, int passes)
        {
            int n = sommets.Count;
            // Fewer than eight vertices are returned as they are, in the same list.
            if (n < 8) return sommets;
            var pts = new List<double[]>(sommets);
            for (int passe = 0; passe < passes; ++passe)
                foreach (double facteur in new[] { 0.52, -0.54 })
                {
                    var nouveaux = new List<double[]>(n);
                    for (int i = 0; i < n; ++i)
                    {
                        double[] p = pts[(i - 1 + n) % n], c = pts[i],
                                 q = pts[(i + 1) % n];
                        nouveaux.Add(new[]
                        {
                            c[0] + facteur * ((p[0] + q[0]) * 0.5 - c[0]),
                            c[1] + facteur * ((p[1] + q[1]) * 0.5 - c[1])
                        });
                    }
                    pts = nouveaux;
                }
            return pts;
        }

        /// <summary>Catmull-Rom uniforme : passage exact par p1 (t=0) puis p2
        /// (t=1).</summary>
        static double[] Catmull(double[] p0, double[] p1, double[] p2, double[] p3,
                                double t)
        {
            double t2 = t * t, t3 = t2 * t;
            return new[]
            {
                0.5 * (2 * p1[0] + (-p0[0] + p2[0]) * t
                   + (2 * p0[0] - 5 * p1[0] + 4 * p2[0] - p3[0]) * t2
                   + (-p0[0] + 3 * p1[0] - 3 * p2[0] + p3[0]) * t3),
                0.5 * (2 * p1[1] + (-p0[1] + p2[1]) * t
                   + (2 * p0[1] - 5 * p1[1] + 4 * p2[1] - p3[1]) * t2
                   + (-p0[1] + 3 * p1[1] - 3 * p2[1] + p3[1]) * t3)
            };
        }

        static double[] PointOvale(double L, double R, bool cordeAGauche, double s)
        {
            double arc = Math.PI * R;
            double x, y;
            // Lays out the oval in four parts: a straight along y=0, a half-turn, a straight back
            // at y=2R, then the closing half-turn.
            if (s < L)
            {
                x = s; y = 0;
            }
            else if (s < L + arc)
            {
                double a = (s - L) / R;
                x = L + R * Math.Sin(a);
                y = R * (1 - Math.Cos(a));
            }
            else if (s < 2 * L + arc)
            {
                x = L - (s - L - arc);
                y = 2 * R;
            }
            else
            {
                double a = (s - 2 * L - arc) / R;
                x = -R * Math.Sin(a);
                y = 2 * R - R * (1 - Math.Cos(a));
            }
            // Repère monde : Y en haut. Corde à gauche = contre-horaire.
            return cordeAGauche ? new[] { x, y } : new[] { x, -y };
        }

        Point Lire(double s) =>
            Table[(int)Math.Floor(((s % C + C) % C) / Pas) % Table.Length];

        /// <summary>Position d'un cheval dans cette géométrie : avance
        /// <paramref name="s"/> (prise modulo le périmètre), décalage latéral
        /// en lisses.</summary>
        public void PosSur(double s, double lat, out double x, out double y)
        {
            int n = Table.Length;
            double d = (s % C + C) % C;
            int i = (int)Math.Floor(d / Pas);
            if (i >= n) i = n - 1;
            // The last segment closes the loop and can be shorter than 2 m: C - (n-1)*2.
            double pas = i == n - 1 ? C - (n - 1) * Pas : Pas;
            // Capped at 1 so that points past the end of a short last segment do not overshoot the
            // next point.
            double frac = pas > 0 ? Math.Min(1.0, (d - i * Pas) / pas) : 0;
            Point p = Table[i];
            Point q = Table[(i + 1) % n];
            // Interpolated normals are not renormalised, so the lateral offset shrinks slightly
            // where the normal turns sharply.
            double nx = p.Nx + (q.Nx - p.Nx) * frac;
            double ny = p.Ny + (q.Ny - p.Ny) * frac;
            double ls = lat * LargeurLigne;
            x = p.X + (q.X - p.X) * frac + nx * ls;
            y = p.Y + (q.Y - p.Y) * frac + ny * ls;
        }

        /// <summary>Cap vers l'avant à la position d'un cheval dans cette
        /// géométrie.</summary>
        public double CapSur(double s) => CapSur(s, 0);

        public double CapSur(double s, double lat)
        {
            const double de = 0.5;
            PosSur(s - de, lat, out double x0, out double y0);
            PosSur(s + de, lat, out double x1, out double y1);
            // Takes the heading over 1 m of travel on the rider's own lane line.
            return Math.Atan2(y1 - y0, x1 - x0);
        }

        public void NormaleExt(double s, out double nx, out double ny)
        {
            Point p = Lire(s);
            nx = p.Nx; ny = p.Ny;
        }

        public double CourbureSur(double s) => Lire(s).K;

        /// <summary>Vrai si le point d'avance s est en virage.</summary>
        public bool EnVirage(double s) => Lire(s).K > 0.0025;

        /// <summary>Altitude (m) au point d'avance s : relief du parcours
        /// raccordé en cosinus sur le profil normalisé (position 0-1,
        /// altitude en m), tabulé au mètre et interpolé linéairement.
        /// Sans profil : plat.</summary>
        public double ZSur(double s)
        {
            double[] t = _altitudes;
            if (t == null)
            {
                // One value per metre plus a spare so that k+1 always exists.
                int nb = (int)Math.Ceiling(C) + 2;
                t = new double[nb];
                for (int i = 0; i < nb; i++) t[i] = ZCalculee(i);
                _altitudes = t;
            }
            double d = ((s % C + C) % C);
            // The index is capped so that a fractional d near C still reads t[k+1].
            int k = Math.Min((int)d, t.Length - 2);
            return t[k] + (t[k + 1] - t[k]) * (d - k);
        }

        double ZCalculee(double s)
        {
            double u = ((s % C + C) % C) / C;
            int n = Profil.GetLength(0);
            for (int i = 1; i < n; i++)
            {
                if (u <= Profil[i, 0])
                {
                    double x0 = Profil[i - 1, 0], y0 = Profil[i - 1, 1];
                    double x1 = Profil[i, 0], y1 = Profil[i, 1];
                    double lin = x1 > x0 ? (u - x0) / (x1 - x0) : 0;
                    // Palier adouci en tous points anguleux (montée, sommet,
                    // descente) : courbure presque nulle de part et d'autre.
                    return y0 + (y1 - y0) * 0.5 * (1 - Math.Cos(Math.PI * lin));
                }
            }
            // Reached only if u is beyond the last position in the profile.
            return Profil[n - 1, 1];
        }

        /// <summary>Pente (rapport dz/ds) au point d'avance s, différence
        /// centrée sur 12 m.</summary>
        public double PenteSur(double s) =>
            (ZSur(s + 6) - ZSur(s - 6)) / 12.0;

        /// <summary>Place la ligne de départ à <paramref name="distance"/>
        /// mètres avant la ligne d'arrivée.</summary>
        public void PoserDepart(double distance)
        {
            // Example: C=1600, SFin=1600 and distance 2700 give S0 = 500, the race covering one
            // full lap plus 1100 m.
            S0 = (((SFin - distance) % C) + C) % C;
        }
    }
}
