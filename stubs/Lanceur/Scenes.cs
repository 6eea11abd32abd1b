// Tient la place des scènes du moteur Unity : ce que chaque scène contient, ses objets racines,
// leurs composants et les champs que l'inspecteur réglait. Awake et OnEnable passent une fois la
// scène posée.
namespace LanmeRex.Lanceur
{
    static class Scenes
    {
        /// <summary>La scène du menu, chargée au démarrage.</summary>
        public static void Menu() { }

        /// <summary>La scène de la course.</summary>
        public static void Course() { }
    }
}
