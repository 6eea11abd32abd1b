// Tient lieu du moteur Unity (stand-in) : les scènes. Celles que le lanceur déclare se chargent
// par leur nom ; le changement a lieu à la fin de la trame.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>Une scène chargée : son nom, son numéro et ses objets racines, dans l'ordre.</summary>
    internal sealed class DonneesScene
    {
        static int _dernier;
        internal readonly int Handle = ++_dernier;
        internal readonly string Nom;
        internal readonly List<GameObject> Racines = new List<GameObject>();
        internal DonneesScene(string nom) { Nom = nom; }
    }

    public struct Scene
    {
        internal readonly DonneesScene Donnees;
        internal Scene(DonneesScene donnees) { Donnees = donnees; }

        public int handle => Donnees?.Handle ?? 0;
        public string name => Donnees?.Nom;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene(Lecteur.SceneActive);

        /// <summary>Demande la scène ; elle remplace l'actuelle à la fin de la trame.</summary>
        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Lecteur.Scenes.ContainsKey(sceneName))
            {
                Debug.LogError("La scène « " + sceneName + " » n'est pas déclarée : elle ne peut pas être chargée.");
                return null;
            }
            Lecteur.SceneDemandee = sceneName;
            return Lecteur.ChargementDemande = new AsyncOperation();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => Deplacer(go, scene.Donnees);

        internal static void Deplacer(GameObject racine, DonneesScene scene)
        {
            if (racine.transform.parent != null || racine._scene == scene) return;
            racine._scene.Racines.Remove(racine);
            racine._scene = scene;
            scene.Racines.Add(racine);
        }
    }
}
