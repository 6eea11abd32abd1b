using System;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Les ferrures : leur gain, leur risque et les conseils qui accompagnent le choix.
    /// </summary>
    public static class Ferrures
    {
        /// <summary>
        /// These three arrays are indexed by the shoeing constants 0..3 below and must keep the
        /// same order.
        /// </summary>
        public static readonly string[] Noms = { "ferré des 4", "déferré des antérieurs", "déferré des postérieurs", "déferré des 4" };
        public static readonly string[] Boutons = { "FERRÉ DES 4", "DÉFERRÉ ANT.", "DÉFERRÉ POST.", "DÉFERRÉ DES 4" };
        public static readonly string[] BoutonsCourts = { "FERRÉ", "DÉF. ANT.", "DÉF. POST.", "DÉF. 4" };

        public const int Ferre = 0;
        public const int DeferreAnterieurs = 1;
        public const int DeferrePosterieurs = 2;
        public const int DeferreDes4 = 3;

        /// <summary>
        /// Indexed by the terrain constants Bon..Collant.
        /// </summary>
        public static readonly string[] NomsTerrain = { "bon", "souple", "lourd", "collant" };
        public static readonly string[] AnnoncesTerrain =
        {
            "Terrain bon aujourd'hui : les déferrés vont pouvoir s'exprimer.",
            "Terrain souple aujourd'hui : déferrer paie encore un peu.",
            "Terrain lourd aujourd'hui : prudence pour les déferrés.",
            "Terrain collant aujourd'hui : les déferrés prennent de gros risques.",
        };
        public static readonly string[] EffetsTerrain =
        {
            "Terrain bon : le déferrage paie à plein.",
            "Terrain souple : le déferrage paie un peu moins et fait un peu plus fauter.",
            "Terrain lourd : chacun souffle plus ; déferrer rapporte peu et fait fauter.",
            "Terrain collant : chacun souffle plus ; déferrer ne rapporte presque rien et fait beaucoup fauter.",
        };

        // Gain de vitesse par ferrure (avant le facteur pieds), risque de faute, et leur effet selon le terrain.
        private static readonly double[] Gain = { 0.0, 0.008, 0.005, 0.016 };
        /// <summary>
        /// Base fault risk per shoeing; ferré is 0, so its fault multiplier is always exactly 1.
        /// </summary>
        private static readonly double[] Risque = { 0.0, 0.30, 0.12, 0.70 };
        /// <summary>
        /// On collant the factor is negative, so unshod horses come out slower than shod ones.
        /// </summary>
        private static readonly double[] GainTerrain = { 1.0, 0.6, 0.05, -0.45 };
        /// <summary>
        /// Scales risk up with the terrain, up to 2.8 times on collant.
        /// </summary>
        private static readonly double[] RisqueTerrain = { 1.0, 1.3, 2.0, 2.8 };
        /// <summary>
        /// Le coefficient d'usure de chaque terrain, 1 sur terrain bon.
        /// </summary>
        private static readonly double[] Drains = { 1.0, 1.05, 1.13, 1.20 };

        /// <summary>Le coefficient d'usure d'un terrain.</summary>
        public static double DrainTerrain(int terrain) => Drains[Borne(terrain)];


        public const int Bon = 0;
        public const int Souple = 1;
        public const int Lourd = 2;
        public const int Collant = 3;

        /// <summary>
        /// Clamps to 0..3 so out-of-range terrain or shoeing reads the nearest table entry instead
        /// of throwing.
        /// </summary>
        private static int Borne(int v) => Math.Max(0, Math.Min(3, v));

        /// <summary>
        /// Le terrain du jour : souvent bon, parfois souple, plus rarement lourd ou collant.
        /// </summary>
        public static int TirerTerrain(Random rnd)
        {
            // Probabilities are 50 % bon, 25 % souple, 17 % lourd and 8 % collant.
            var tirage = rnd.NextDouble();
            if (tirage < 0.50) return Bon;
            if (tirage < 0.75) return Souple;
            if (tirage < 0.92) return Lourd;
            return Collant;
        }


        /// <summary>Le multiplicateur de vitesse d'une ferrure, avec le facteur pied et l'usure. Ferré des 4 = 1.</summary>
        public static double MultiplicateurVitesse(int ferrure, double pieds, int terrain, int usure)
        {
            ferrure = Borne(ferrure); terrain = Borne(terrain);
            // Feet weigh between 0.4 and 1.0 of the gain. Wear removes a quarter per race, never
            // below a quarter. Example: déferré des 4, feet 100, bon, no wear gives 1 + 0.016 =
            // 1.016; one worn race gives 1.012.
            return 1 + Gain[ferrure] * (0.4 + 0.6 * Math.Max(0, Math.Min(100, pieds)) / 100.0) * GainTerrain[terrain]
                     * Math.Max(0.25, 1 - 0.25 * Math.Max(0, usure));
        }

        /// <summary>Le multiplicateur de fautes d'une ferrure : 1 en ferré des 4.</summary>
        public static double MultiplicateurFaute(int ferrure, double pieds, int terrain)
        {
            // The feet factor runs from 1.6 down to 0.6, so good feet never cancel the risk.
            // Déferré des 4, feet 50, collant: 1 + 0.7 × 1.1 × 2.8 ≈ 3.16, i.e. +216 %.
            ferrure = Borne(ferrure); terrain = Borne(terrain);
            // de bons pieds réduisent le risque, sans jamais l'annuler
            return 1 + Risque[ferrure] * (1.6 - Math.Max(0, Math.Min(100, pieds)) / 100.0) * RisqueTerrain[terrain];
        }

        static string Secondes(double gain)
        {
            // Under 0.05 s is reported as nothing. The figure uses a French decimal comma, and a
            // negative gain reads as a loss.
            if (Math.Abs(gain) < 0.05) return "ne gagne presque rien";
            var s = Math.Abs(gain).ToString("0.0").Replace('.', ',');
            return gain > 0 ? "gagne environ " + s + " s au kilomètre" : "glisse et perd environ " + s + " s au kilomètre";
        }

        /// <summary>Le conseil contextuel affiché sur l'écran de ferrure.</summary>
        public static string Conseil(int ferrure, double pieds, int terrain, int usure)
        {
            ferrure = Borne(ferrure);
            if (ferrure == Ferre)
            {
                // ferré des 4 : aucun gain, aucun risque — on explique ce qu'un déferré aurait apporté
                double gain = 72.0 * (1 - 1 / MultiplicateurVitesse(DeferreDes4, pieds, terrain, usure));
                int risque = (int)Math.Round((MultiplicateurFaute(DeferreDes4, pieds, terrain) - 1) * 100);
                return "Ferré des 4 : ni gain ni risque. Déferré des 4 sur ce terrain " + NomsTerrain[Borne(terrain)]
                    + ", il " + Secondes(gain) + ", avec " + risque + " % de fautes en plus.";
            }
            double g = 72.0 * (1 - 1 / MultiplicateurVitesse(ferrure, pieds, terrain, usure));
            int r = (int)Math.Round((MultiplicateurFaute(ferrure, pieds, terrain) - 1) * 100);
            var nom = Noms[ferrure];
            // Capitalises the first letter of the shoeing name for the start of the sentence.
            var conseil = char.ToUpperInvariant(nom[0]) + nom.Substring(1) + " : il " + Secondes(g) + ", " + r + " % de fautes en plus.";
            // The wear remark is added only for a non-ferré choice.
            if (usure > 0)
                conseil += " Pieds usés par " + usure + " course" + (usure > 1 ? "s" : "") + " déferré des 4 de suite : le gain baisse.";
            return conseil;
        }

        /// <summary>
        /// Le choix des ferrures de l'IA : selon le terrain et les pieds de son cheval, avec un brin d'imprévisibilité.
        /// bon : 45% ferré, 15% DA, 10% DP, 30% D4
        /// souple : 60% ferré, 15% DA, 10% DP, 15% D4
        /// lourd et collant : 85% ferré, 8% DA, 5% DP, 2% D4
        /// </summary>
        public static int ChoixMachine(int terrain, double pieds, Random rnd)
        {
            double tirage = rnd.NextDouble();
            // Lourd, collant and any other value share the default arm.
            int ferrure = terrain switch
            {
                Souple => tirage < 0.60 ? Ferre : tirage < 0.75 ? DeferreAnterieurs : tirage < 0.85 ? DeferrePosterieurs : DeferreDes4,
                Bon => tirage < 0.45 ? Ferre : tirage < 0.60 ? DeferreAnterieurs : tirage < 0.70 ? DeferrePosterieurs : DeferreDes4,
                _ => tirage < 0.85 ? Ferre : tirage < 0.93 ? DeferreAnterieurs : tirage < 0.98 ? DeferrePosterieurs : DeferreDes4,
            };
            // A horse with feet under 45 never gets déferré des 4 from the computer; it falls back
            // to déferré des postérieurs.
            if (ferrure == DeferreDes4 && pieds < 45) ferrure = DeferrePosterieurs;
            return ferrure;
        }
    }
}
