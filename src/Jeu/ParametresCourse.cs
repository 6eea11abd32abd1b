/*
 * Static fields hold the settings for the next race to start, with defaults used until something
 * assigns them. DonneesCarriere is a serializable record of a career: horse and draw seed, money,
 * race counters, cosmetic choices, purchases, and arrays of legend names, places and times.
 */
namespace LanmeRex.Jeu
{
    /// <summary>Paramètres de la course à lancer.</summary>
    public static class ParametresCourse
    {
        /// <summary>
        /// Flag read elsewhere to tell whether these values were set for the coming race.
        /// </summary>
        public static bool Definis;
        public static bool Nocturne;
        public static int PartantDuJoueur;
        public static bool Monte;
        public static bool Echauffement;
        public static bool Spectateur;
        public static int Ferrure;
        public static int Terrain;
        public static int Usure;
        public static string NomCourse = "Prix du Mâchefer";
        public static string Hippodrome = "Grand-Bois";
        public static float Distance = 2700f;
        public static bool DepartVolte = true;
        public static int Partants = 12;
        public static long Allocation = 40000L;
        public static string Legende = "";
        public static int Niveau = 1;
    }

    /// <summary>
    /// The arrays start empty rather than null, so fresh records can be iterated and serialized
    /// without null checks.
    /// </summary>
    [System.Serializable]
    public sealed class DonneesCarriere
    {
        public int cheval;
        public int graineTirage;
        public int tenue;
        public long argent;
        public int courses;
        public int victoires;
        public int podiums;
        public int disqualifications;
        public float meilleureReduction;
        public int pieces;
        public int entrainement;
        public int deferreSuite;
        public string nomCheval = "Paddock King";
        public int casaque = 1;
        public int toque = 3;
        public string[] legendes = new string[0];
        public int[] legendesPlace = new int[0];
        public float[] legendesTemps = new float[0];
        public string[] achats = new string[0];
    }
}
