using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Un hippodrome : sa discipline, son départ, son habillage et sa géométrie.
    /// La grande piste du Grand-Bois est un ovale ; la petite piste est un tracé
    /// dessiné sur le même site, qui partage la ligne droite d'arrivée.
    /// </summary>
    public sealed class Hippodrome
    {
        public string Nom;
        public Discipline Disc = Discipline.Trot;
        /// <summary>La piste permet le départ volté.</summary>
        public bool Volte = true;
        /// <summary>L'hippodrome dont on reprend l'habillage, le poteau et le podium.</summary>
        public string Decor;
        /// <summary>Le site : les pistes d'un même site sont dessinées ensemble.</summary>
        public string Site;
        /// <summary>Sommets d'un tracé fermé (x, y en m) ; null pour un ovale.</summary>
        public List<double[]> Trace;
        public double LongueurDroite, Rayon;
        public bool CordeAGauche = true;
        public double LargeurPiste = 16, LargeurLigne = 2;
        /// <summary>Relief : (position 0-1 depuis le poteau, altitude en m).</summary>
        public double[,] Profil;

        /// <summary>Une piste neuve à chaque appel.</summary>
        public Piste Construire() => Trace == null
            ? Piste.DepuisOvale(LongueurDroite, Rayon, CordeAGauche, LargeurPiste, LargeurLigne, Profil)
            : Piste.DepuisTraceLisse(Trace, CordeAGauche, LargeurPiste, LargeurLigne, Profil);

        static readonly Hippodrome[] _tous =
        {
            // Grande piste : la montée sur la ligne d'en face, la descente dans le dernier virage.
            new Hippodrome
            {
                Nom = Reunion.Hippodrome, Decor = Reunion.Hippodrome, Site = Reunion.Hippodrome,
                LongueurDroite = 450, Rayon = 110,
                Profil = new[,] { { 0d, 0d }, { 0.24, 0d }, { 0.46, 4.5 }, { 0.56, 4.5 }, { 0.74, 0d }, { 1d, 0d } }
            },
            // Petite piste : même ligne d'arrivée, virages serrés de 55 m.
            new Hippodrome
            {
                Nom = Reunion.PetitePiste, Decor = Reunion.Hippodrome, Site = Reunion.Hippodrome,
                Trace = TraceOvale(450, 55)
            },
        };

        public static IEnumerable<Hippodrome> Tous => _tous;

        /// <summary>L'hippodrome de ce nom, null s'il est inconnu.</summary>
        public static Hippodrome Par(string nom)
        {
            foreach (Hippodrome h in _tous) if (h.Nom == nom) return h;
            return null;
        }

        /// <summary>Sommets tous les 10 m environ d'un ovale qui commence au bout de la
        /// ligne droite d'arrivée (x = L, y = 0), dans le repère de l'ovale de la
        /// grande piste : la ligne d'arrivée est commune.</summary>
        static List<double[]> TraceOvale(double longueur, double rayon)
        {
            var pts = new List<double[]>();
            int nd = (int)Math.Round(longueur / 10), nv = (int)Math.Round(Math.PI * rayon / 10);
            for (int i = 0; i < nv; i++)
            {
                double a = Math.PI * i / nv;
                pts.Add(new[] { longueur + rayon * Math.Sin(a), rayon * (1 - Math.Cos(a)) });
            }
            for (int i = 0; i < nd; i++) pts.Add(new[] { longueur - longueur * i / nd, 2 * rayon });
            for (int i = 0; i < nv; i++)
            {
                double a = Math.PI * i / nv;
                pts.Add(new[] { -rayon * Math.Sin(a), rayon + rayon * Math.Cos(a) });
            }
            for (int i = 0; i < nd; i++) pts.Add(new[] { longueur * i / nd, 0d });
            return pts;
        }
    }
}
