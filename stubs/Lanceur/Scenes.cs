// Tient la place des scènes du moteur Unity : ce que chaque scène contient, ses objets racines,
// leurs composants et les champs que l'inspecteur réglait. Awake et OnEnable passent une fois la
// scène posée.
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanmeRex.Lanceur
{
    public static class Scenes
    {
        /// <summary>La scène du menu, chargée au démarrage.</summary>
        public static void Menu() => SystemeEvenements();

        /// <summary>La scène de la course.</summary>
        public static void Course() => SystemeEvenements();

        /// <summary>Le système d'événements que porte chaque scène : il passe les clics à l'interface.</summary>
        static void SystemeEvenements() => new GameObject("EventSystem", typeof(EventSystem));
    }
}
