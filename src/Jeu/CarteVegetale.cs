using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Une entrée de la carte végétale : son nom, ses deux vues et ses
    /// dimensions. Serializable pour être réglée dans l'Inspector.
    /// </summary>
    [System.Serializable]
    public struct CarteVegetale
    {
        /// <summary>
        /// The fields are public and in lower case so that Unity serializes them as they are.
        /// Renaming a field loses the values already set in the Inspector.
        /// </summary>
        public string nom;
        public Rect vueA;
        public Rect vueB;
        public float cote;
        public float sousSol;
        public float hauteur;
    }
}
