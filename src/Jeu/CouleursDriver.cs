using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Les 21 couleurs de driver, leurs noms, et l'article qui explique comment
    /// obtenir les couleurs au-delà des couleurs libres.
    /// </summary>
    public static class CouleursDriver
    {
        /// <summary>
        /// Colours 1..12 are free; 13..21 are the ones explained by an article.
        /// </summary>
        public const int CouleursLibres = 12;

        public static readonly Color[] Palette =
        {
            new Color(0.86f, 0.16f, 0.10f), new Color(0.95f, 0.62f, 0.10f), new Color(1f, 0.80f, 0.10f),
            new Color(0.10f, 0.50f, 0.28f), new Color(0.30f, 0.65f, 0.85f), new Color(0.12f, 0.28f, 0.70f),
            new Color(0.15f, 0.20f, 0.35f), new Color(0.55f, 0.10f, 0.50f), new Color(0.90f, 0.45f, 0.60f),
            new Color(0.95f, 0.95f, 0.92f), new Color(0.10f, 0.10f, 0.12f), new Color(0.45f, 0.30f, 0.15f),
            new Color(0.83f, 0.68f, 0.22f), // Or
            new Color(0.76f, 0.77f, 0.80f), // Argent
            new Color(0.62f, 0.40f, 0.20f), // Bronze
            new Color(0.98f, 0.78f, 0.65f), // 16 PÊCHE
            new Color(0.62f, 0.85f, 0.72f), // 17 MENTHE
            new Color(0.73f, 0.69f, 0.92f), // 18 LAVANDE
            new Color(0.30f, 0.12f, 0.32f), // 19 PRUNE
            new Color(0.08f, 0.26f, 0.19f), // 20 SAPIN  (vert forêt)
            new Color(0.29f, 0.33f, 0.39f), // 21 ARDOISE (bleu acier)
        };

        /// <summary>Noms des couleurs, dans l'ordre de la palette.</summary>
        public static readonly string[] Noms =
        {
            "rouge", "orange", "jaune", "vert", "bleu ciel", "bleu", "marine", "violet", "rose",
            "blanc", "noir", "marron", "or", "argent", "bronze",
            "pêche", "menthe", "lavande", "prune", "sapin", "ardoise",
        };

        /// <summary>Vrai quand le numéro désigne une couleur de la palette (1..21).</summary>
        public static bool Choisie(int numero) => numero >= 1 && numero <= Palette.Length;

        /// <summary>
        /// Out-of-range numbers are clamped: 0 or less gives the first colour, above 21 the last.
        /// </summary>
        public static Color Couleur(int numero) => Palette[Mathf.Clamp(numero - 1, 0, Palette.Length - 1)];

        /// <summary>Nom affiché ; « par défaut » hors de la palette.</summary>
        public static string Nom(int numero) => Choisie(numero)
            ? Noms[numero - 1] : "par défaut";

        /// <summary>Article qui explique comment obtenir la couleur, rangé par
        /// vague de 3 après les couleurs libres ; vide pour une couleur libre.</summary>
        public static string Article(int numero)
        {
            if (numero <= CouleursLibres) return "";
            // Example: 13..15 give 0 (metal), 16..18 give 1 (pastel), 19..21 give 2.
            switch ((numero - CouleursLibres - 1) / 3)
            {
                case 0: return "couleurs-metal";
                case 1: return "couleurs-pastel";
            }
            // Any number above 18, including those beyond the palette, gets this article.
            return "couleurs-nuit";
        }
    }
}
