using System;
using System.Globalization;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// Le salon tournant sans écran ni joueur sur place, lancé par
    ///
    ///   LanmeRex.exe -batchmode -nographics -serveur
    ///
    /// Options : -port, -local (réservé à cet appareil) et -distance-test
    /// (courses d'essai, distance en mètres).
    public sealed class ServeurDedie : MonoBehaviour
    {
        public static bool Actif { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Lancer()
        {
            // Only the exact argument "-serveur" starts server mode; otherwise nothing is created.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-serveur") < 0) return;
            Actif = true;
            // Un serveur n'a rien à rendre : il tourne à dix images par seconde,
            // même en arrière-plan.
            Application.runInBackground = true;
            Application.targetFrameRate = 10;
            QualitySettings.vSyncCount = 0;
            var go = new GameObject("Serveur de réunion");
            // Survives scene loads so the server keeps running.
            DontDestroyOnLoad(go);
            go.AddComponent<ServeurDedie>();
        }

        static string Argument(string[] args, string nom)
        {
            int i = Array.IndexOf(args, nom);
            // Returns the value after the named option, or null if the option is absent or is the
            // last argument.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        Reseau.ServeurReunion _serveur;

        void Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Falls back to port 7777 when -port is missing or not an integer.
            if (!int.TryParse(Argument(args, "-port") ?? "", out int port)) port = 7777;
            // -local : réservé à cet appareil.
            bool ouvert = Array.IndexOf(args, "-local") < 0;
            _serveur = new Reseau.ServeurReunion { Journal = t => Debug.Log("[serveur] " + t) };
            // Courses d'essai : distance imposée, attentes en secondes.
            if (double.TryParse(Argument(args, "-distance-test") ?? "",
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0)
            {
                _serveur.DistanceImposee = d;
                _serveur.AttenteApresArrivee = 6.0;
                _serveur.AttenteEntreCourses = 40.0;
            }
            try
            {
                _serveur.Demarrer(port, ouvert);
                Debug.Log("[serveur] " + (ouvert ? "ouvert à tout le réseau" : "réservé à cet appareil")
                    + (d > 0 ? ", courses d'essai sur " + d + " m" : ""));
            }
            catch (Exception e)
            {
                Debug.LogError("[serveur] impossible d'ouvrir le port " + port + " : " + e.Message);
                // A port that can't be opened ends the process with exit code 1.
                Application.Quit(1);
            }
        }

        void OnApplicationQuit()
        {
            // The server may be null if Start never ran.
            _serveur?.Dispose();
        }
    }
}
