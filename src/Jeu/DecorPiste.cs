/*
 * Editor-created asset holding the track décor's objects, materials and atlas rectangles.
 * DecorArrivee.Construire reads its finish-line fields and skips any section whose field is null
 * or whose rectangle has zero width.
 */
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>Les objets et matériaux du décor de piste : la tribune, la végétation, le site relevé
    /// et la ligne d'arrivée.</summary>
    [CreateAssetMenu(menuName = "LanmeRex/Décor de piste")]
    public sealed class DecorPiste : ScriptableObject
    {
        public GameObject tribune;
        /// <summary>
        /// Used for the low hedge, which also needs a card named "buisson" in cartes.
        /// </summary>
        public Material arbres;
        public CarteVegetale[] cartes;
        public Material acier;
        [Tooltip("Les haies taillées au carré de la pelouse et des parkings")]
        public Material haie;
        [Header("Site relevé")]
        [Tooltip("L'hippodrome dont le site a été relevé ; les autres gardent le décor générique")]
        public string hippodrome;
        public GameObject site;
        [Tooltip("Lice extérieure absente, tous les deux mètres du tour (là où le mâchefer continue)")]
        public bool[] liceExterieureOuverte;
        [Tooltip("Lice intérieure absente, tous les deux mètres du tour")]
        public bool[] liceInterieureOuverte;
        [Header("Ligne d'arrivée")]
        [Tooltip("La planche des panneaux (Outils/Blender/panneaux-grand-bois.py)")]
        public Material panneaux;
        public Material ecran;
        public Material fleurs;
        public Material cible;
        /// <summary>
        /// When null, the glass falls back to acier, and then to the white material.
        /// </summary>
        public Material verre;
        [Tooltip("Les spots encastrés sous le toit de la tribune (plus vifs en nocturne)")]
        public Material spots;
        [Tooltip("Le verre et les spots de la tribune allumés, pour les nocturnes")]
        public Material verreNuit;
        [Tooltip("Le verre et les spots de la tribune allumés, pour les nocturnes")]
        public Material spotsNuit;
        /// <summary>
        /// Cycled by modulo along the outer rail; a null or empty array builds no panels.
        /// </summary>
        public Rect[] sponsors;
        /// <summary>
        /// Paired by index with 500, 400, 300, 200 and 100 m; entries beyond five are ignored.
        /// </summary>
        public Rect[] distances;
        /// <summary>
        /// Zero width skips the giant screen; the same rule applies to rectJuges for the judges'
        /// panel.
        /// </summary>
        public Rect rectEcran;
        public Rect rectJuges;
        public Rect rectArrivee;
        [Tooltip("La voiture des commissaires")]
        public GameObject voiture;
        [Tooltip("La poussière de mâchefer derrière les chevaux")]
        public Material poussiere;
        [Tooltip("La lueur des projecteurs et des lanternes, pour les nocturnes")]
        public Material lueur;
    }
}
