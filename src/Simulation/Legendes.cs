/*
 * Describes legend races replayed on the Grand-Bois track. PartantLegende holds one runner's horse
 * stats, driver skills, tactic, coat and morale. CourseLegende groups the runners in starting
 * order with the race conditions, the winner's index and time. Legendes builds its catalogue once,
 * from one factory method per race, and looks races up by identifier. The Partant helper fills
 * every runner from a handful of numbers, while the race factory sets the winner's flag and
 * portrait afterwards.
 */
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>Un partant d'une course de légende, tel qu'il a couru.</summary>
    public sealed class PartantLegende
    {
        public string Nom;
        public bool Vainqueur;
        public StatsCheval Cheval;
        public StatsJockey Driver;
        public Strategie Tactique;
        public int Robe;
        /// <summary>
        /// Default morale when a runner is built without the Partant helper, which always
        /// overwrites it.
        /// </summary>
        public double Moral = 60;
        /// <summary>0 : le pilote garde ses couleurs.</summary>
        public int Casaque, Toque;
        /// <summary>Le portrait du cheval, pour la fiche du champion.</summary>
        public string Portrait;
    }

    /// <summary>Une grande édition rejouée au Grand-Bois : son champ, ses
    /// conditions et le chrono du vainqueur.</summary>
    public sealed class CourseLegende
    {
        public string Id, Nom, Titre, Epoque, Accroche, Recit, Defi;
        public double Distance;
        public bool Volte;
        public long Allocation;
        /// <summary>Facteur Meteo.DrainTerrain du jour.</summary>
        public double Terrain = 1;
        /// <summary>Les partants, dans l'ordre des places au départ.</summary>
        public PartantLegende[] Partants;
        /// <summary>
        /// Both are positions in Partants; Champion checks IndexVainqueur against the array, and
        /// IndexDeuxieme has no such check here.
        /// </summary>
        public int IndexVainqueur, IndexDeuxieme;
        /// <summary>Temps du vainqueur (s).</summary>
        public double ChronoVainqueur;

        /// <summary>
        /// Null when Partants is missing or IndexVainqueur falls outside it, so callers must handle
        /// a race without a champion.
        /// </summary>
        public PartantLegende Champion =>
            Partants != null && IndexVainqueur >= 0 && IndexVainqueur < Partants.Length ? Partants[IndexVainqueur] : null;

        /// <summary>Réduction kilométrique du vainqueur (s/km).</summary>
        public double ReductionVainqueur => Distance > 0 ? ChronoVainqueur / (Distance / 1000.0) : 0;
    }

    /// <summary>Les courses de légende proposées au menu.</summary>
    public static class Legendes
    {
        /// <summary>
        /// The single main value fills all four driver skills, Main, Virage, Finish and Depart;
        /// Vainqueur, Portrait, Casaque and Toque stay at their defaults.
        /// </summary>
        static PartantLegende Partant(string nom, double vitesse, double endurance, double acceleration,
            double mental, double main, Strategie tactique, int robe, double moral) => new PartantLegende
            {
                Nom = nom, Tactique = tactique, Robe = robe, Moral = moral,
                Cheval = new StatsCheval { Vitesse = vitesse, Endurance = endurance, Acceleration = acceleration, Mental = mental },
                Driver = new StatsJockey { Main = main, Virage = main, Finish = main, Depart = main }
            };

        /// <summary>
        /// Index 9 wins and index 0 is second, matching the challenge text; 203.5 s over 2850 m
        /// gives ReductionVainqueur = 203.5 / 2.85 ≈ 71.4 s/km.
        /// </summary>
        static CourseLegende HiverDuGel()
        {
            var l = new CourseLegende
            {
                Id = "hiver-du-gel", Nom = "Grand Prix du Grand-Bois", Titre = "L'hiver du gel",
                Epoque = "Hiver 1987", Accroche = "sur une piste gelée, Rafale du Vexin part de loin.",
                Recit = "Un froid sec, la piste dure comme la pierre. Rafale du Vexin, jument de petite taille, "
                    + "part au dernier rang du volte, passe le premier tour en queue de peloton puis "
                    + "remonte tout le monde par l'extérieur dans la descente.",
                Defi = "Pilotez-la comme ce jour-là, ou battez-la avec le second, Baron d'Écouves.",
                Distance = 2850, Volte = true, Allocation = 120000, Terrain = 1.0,
                IndexVainqueur = 9, IndexDeuxieme = 0, ChronoVainqueur = 203.5,
                Partants = new[]
                {
                    Partant("Baron d'Écouves", 89, 86, 80, 82, 88, Strategie.Leader, 1, 70),
                    Partant("Cigale de Mai", 84, 80, 82, 74, 80, Strategie.Regulier, 2, 60),
                    Partant("Duc des Noës", 83, 84, 76, 78, 78, Strategie.Attentiste, 3, 58),
                    Partant("Escale du Bourg", 82, 79, 80, 70, 76, Strategie.Regulier, 0, 55),
                    Partant("Fanion Rouge", 85, 76, 78, 68, 80, Strategie.Leader, 4, 62),
                    Partant("Gaillard du Hom", 81, 83, 77, 80, 75, Strategie.Attentiste, 1, 57),
                    Partant("Houle d'Ancre", 80, 82, 79, 76, 77, Strategie.Regulier, 2, 56),
                    Partant("Idéal de Blangy", 84, 78, 81, 72, 79, Strategie.Attentiste, 3, 60),
                    Partant("Jonc des Marais", 79, 85, 74, 81, 74, Strategie.Regulier, 0, 54),
                    Partant("Rafale du Vexin", 88, 92, 93, 86, 90, Strategie.Attentiste, 4, 75),
                }
            };
            // The Vainqueur flag is set by hand and must stay on the same runner as
            // IndexVainqueur, which Champion uses.
            l.Partants[9].Vainqueur = true;
            l.Partants[9].Portrait = "petite jument alezane au finish foudroyant, partie du dernier rang";
            return l;
        }

        /// <summary>
        /// Built once when the class is first used; Toutes hands out this same list, so any change
        /// made through it is seen by Par.
        /// </summary>
        static readonly List<CourseLegende> _toutes = new List<CourseLegende> { HiverDuGel() };

        public static IList<CourseLegende> Toutes => _toutes;

        /// <summary>La légende de cet identifiant, null si elle est inconnue.</summary>
        public static CourseLegende Par(string id)
        {
            // Uses ordinal string equality; with duplicate identifiers the first race in the list
            // wins.
            foreach (CourseLegende l in _toutes) if (l.Id == id) return l;
            return null;
        }
    }
}
