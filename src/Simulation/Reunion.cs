/*
 * Defines a race meeting: a fixed catalogue of races, the programmes of 1 to 9 races built from
 * it, and the championship scoring. After each race, Inscrire turns a finishing place into points
 * from Bareme and prize money from Repartition, and adds them to the Engage. Classer then orders
 * the entrants for the standings. ParametresSeance carries the settings of a single session.
 */
using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// One race of a programme; Allocation is the purse that Gain splits, and Volte defaults to
    /// true unless a race sets it off.
    /// </summary>
    public sealed class CourseProgramme
    {
        public string Nom;
        public double Distance;
        public bool Volte = true;
        public int Partants;
        public long Allocation;
        public string Hippodrome;   // null = hippodrome principal
        public bool Monte;          // course montée
    }

    /// <summary>Partant engagé en réunion (pur logique, testable).</summary>
    public sealed class Engage
    {
        public int Id;
        public string Pseudo;
        public bool Pret;
        /// <summary>
        /// Points, Victoires and Gains build up over the meeting, while the Dernier fields describe
        /// only the latest race and are overwritten by Inscrire.
        /// </summary>
        public int Points;
        public int Victoires;
        public long Gains;
        public int DernierePlace;
        public int DerniersPoints;
        public bool DernierDisqualifie;
        public int Casaque;            // couleurs de l'engagé
        public int Toque, Tenue, Cheval;
        public int GraineTirage;       // aléa du tirage des places
        public int Ferrure;
        public long Paddock;
        public string NomCheval = "";
        public bool Connecte = true;   // false = joueur déconnecté
    }

    /// <summary>Réunion hippique : programme officiel (format 1 à 9 courses) et
    /// barème de points par course.</summary>
    public static class Reunion
    {
        public const string Hippodrome = "Grand-Bois";
        public const string PetitePiste = "Grand-Bois petite piste";

        /// <summary>
        /// Points for places 1 to 10; an 11th place or lower scores 0.
        /// </summary>
        public static readonly int[] Bareme = { 15, 12, 10, 8, 6, 5, 4, 3, 2, 1 };
        /// <summary>
        /// Shares of the purse for places 1 to 5; they add up to 1.00, so the whole allocation is
        /// paid out to the first five.
        /// </summary>
        public static readonly double[] Repartition = { 0.50, 0.25, 0.12, 0.08, 0.05 };

        /// <summary>
        /// These instances are static and shared, so every programme returns the same objects;
        /// changing a field on one changes it in every later programme.
        /// </summary>
        static readonly CourseProgramme Allees = new CourseProgramme
        {
            Nom = "Prix des Allées", Distance = 2100, Volte = false,
            Partants = 12, Allocation = 25000
        };
        static readonly CourseProgramme Machefer = new CourseProgramme
        {
            Nom = "Prix du Mâchefer", Distance = 2700, Partants = 12, Allocation = 40000
        };
        static readonly CourseProgramme Elastique = new CourseProgramme
        {
            Nom = "Prix de l'Élastique", Distance = 2200, Partants = 12, Allocation = 30000
        };
        static readonly CourseProgramme Descente = new CourseProgramme
        {
            Nom = "Prix de la Descente", Distance = 2700, Partants = 14, Allocation = 45000
        };
        static readonly CourseProgramme Lanternes = new CourseProgramme
        {
            Nom = "Prix des Lanternes", Distance = 2850, Partants = 12, Allocation = 32000,
            Hippodrome = PetitePiste
        };
        static readonly CourseProgramme Etriers = new CourseProgramme
        {
            Nom = "Prix des Étriers", Distance = 2175, Volte = false,
            Partants = 12, Allocation = 35000, Monte = true
        };
        static readonly CourseProgramme Montee = new CourseProgramme
        {
            Nom = "Prix de la Montée", Distance = 2850, Partants = 14, Allocation = 55000
        };
        static readonly CourseProgramme Selle = new CourseProgramme
        {
            Nom = "Prix de la Selle", Distance = 2700, Partants = 14,
            Allocation = 50000, Monte = true
        };
        static readonly CourseProgramme GrandPrix = new CourseProgramme
        {
            Nom = "Grand Prix du Grand-Bois", Distance = 2850, Partants = 16,
            Allocation = 120000
        };

        /// <summary>
        /// Lists the valid programme sizes, matching the range that Programme clamps to.
        /// </summary>
        public static readonly int[] Formats = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        /// <summary>Programme d'exactement <paramref name="nombre"/> courses
        /// (borné de 1 à 9), toujours clos par le Grand Prix.</summary>
        public static CourseProgramme[] Programme(int nombre)
        {
            // Out-of-range counts are clamped, so 0 gives the Grand Prix alone and 12 gives the
            // nine-race card.
            switch (Math.Max(1, Math.Min(9, nombre)))
            {
                case 1: return new[] { GrandPrix };
                case 2: return new[] { Lanternes, GrandPrix };
                case 3: return new[] { Lanternes, Selle, GrandPrix };
                case 4: return new[] { Allees, Lanternes, Etriers, GrandPrix };
                case 5: return new[] { Allees, Lanternes, Etriers, Montee, GrandPrix };
                case 6: return new[] { Allees, Machefer, Etriers, Lanternes, Montee, GrandPrix };
                case 7: return new[] { Allees, Machefer, Etriers, Descente, Lanternes, Selle, GrandPrix };
                case 8: return new[] { Allees, Machefer, Etriers, Descente, Lanternes, Elastique, Selle, GrandPrix };
                default: return new[] { Allees, Machefer, Etriers, Descente, Lanternes, Elastique, Selle, Montee, GrandPrix };
            }
        }

        /// <summary>
        /// Place 3 gives Bareme[2] = 10; a disqualification, place 0 or place 11 gives 0.
        /// </summary>
        public static int Points(int place, bool disqualifie) =>
            !disqualifie && place >= 1 && place <= Bareme.Length ? Bareme[place - 1] : 0;

        /// <summary>
        /// Place 2 in the Grand Prix gives 120000 × 0.25 = 30000; place 6 or a disqualification
        /// gives 0.
        /// </summary>
        public static long Gain(int place, bool disqualifie, long allocation) =>
            !disqualifie && place >= 1 && place <= Repartition.Length
                ? (long)Math.Round(allocation * Repartition[place - 1]) : 0;

        /// <summary>Classement : points, puis victoires, puis gains.</summary>
        public static List<Engage> Classer(IEnumerable<Engage> engages)
        {
            var classe = new List<Engage>(engages);
            // Sorts in descending order on each key. List.Sort is not stable, so entrants tied on
            // all three keys may come out in any order.
            classe.Sort((a, b) =>
            {
                int c = b.Points.CompareTo(a.Points);
                if (c != 0) return c;
                c = b.Victoires.CompareTo(a.Victoires);
                return c != 0 ? c : b.Gains.CompareTo(a.Gains);
            });
            return classe;
        }

        /// <summary>
        /// Call this once per entrant per race, because a second call adds points and gains again.
        /// The place is stored even when disqualified, but then points, gain and win are all zero.
        /// </summary>
        public static void Inscrire(Engage e, int place, bool disqualifie, long allocation)
        {
            e.DernierePlace = place;
            e.DernierDisqualifie = disqualifie;
            e.DerniersPoints = Points(place, disqualifie);
            e.Points += e.DerniersPoints;
            e.Gains += Gain(place, disqualifie, allocation);
            if (place == 1 && !disqualifie) e.Victoires++;
        }
    }

    /// <summary>Paramètres d'une séance hippique.</summary>
    public sealed class ParametresSeance
    {
        /// <summary>
        /// Defaults give a 12-runner, 2700 m race with Volte on the main hippodrome.
        /// </summary>
        public string Hippodrome = Reunion.Hippodrome;
        public int Graine;
        public string Legende;   // métadonnées du replay
        public double Distance = 2700;   // mètres
        public bool Volte = true;
        public int PartantDuJoueur = 0;
        public bool MemeChevalPourTous;
        public double DelaiApresPremier = 45;
        public int Partants = 12;
        public double DureeEchauffement = 60;

        public bool Echauffement;
        public int Niveau = 1;
        public int Terrain;
        public bool Monte;             // course montée
    }
}
