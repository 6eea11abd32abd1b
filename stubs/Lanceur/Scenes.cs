// Tient la place des scènes du moteur Unity : ce que chaque scène contient, ses objets racines,
// leurs composants et les champs que l'inspecteur réglait. Awake et OnEnable passent une fois la
// scène posée. Le jeu se passe des matériaux absents, sauf celui des formes du repère du joueur :
// une ébauche vierge ; sans modèles, les attelages sont ceux que le jeu fabrique de formes simples.
using LanmeRex.Jeu;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanmeRex.Lanceur
{
    public static class Scenes
    {
        /// <summary>La scène du menu, chargée au démarrage : le menu et sa caméra de fond, le soleil.</summary>
        public static void Menu()
        {
            var camera = Camera("Caméra du menu");
            var menu = new GameObject("Menu").AddComponent<MenuPrincipal>();
            menu.cameraMenu = camera;
            Qualite();
            Soleil();
            SystemeEvenements();
        }

        /// <summary>La scène de la course : la course et son tableau de bord, la caméra qui la suit, le soleil.</summary>
        public static void Course()
        {
            var go = new GameObject("Course");
            var course = go.AddComponent<CourseJeu>();
            course.formes = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Formes" };
            go.AddComponent<SuiviCarriere>();
            go.AddComponent<SonsCourse>();
            go.AddComponent<InterfaceCourse>().course = course;
            go.AddComponent<EtiquettesJoueurs>();
            Camera("Caméra de course").gameObject.AddComponent<CameraCourse>().course = course;
            Qualite();
            Soleil();
            SystemeEvenements();
        }

        /// <summary>Une caméra et l'oreille de la scène.</summary>
        static Camera Camera(string nom)
        {
            var go = new GameObject(nom, typeof(Camera), typeof(AudioListener));
            return go.GetComponent<Camera>();
        }

        /// <summary>La qualité qui suit le rendu : son niveau, choisi dans la première scène, passe à la suivante.</summary>
        static void Qualite() => new GameObject("Qualité", typeof(QualiteAdaptative));

        /// <summary>La lumière directionnelle, désignée comme soleil de la scène.</summary>
        static void Soleil()
        {
            var go = new GameObject("Soleil", typeof(Light));
            go.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = go.GetComponent<Light>();
        }

        /// <summary>Le système d'événements que porte chaque scène : il passe les clics à l'interface.</summary>
        static void SystemeEvenements() => new GameObject("EventSystem", typeof(EventSystem));
    }
}
