// Tient lieu du moteur Unity (stand-in) : la console du lecteur. Hors -batchmode, chaque ligne lue
// sur l'entrée standard est une commande, jouée entre deux trames (une par trame). Une commande est
// une méthode statique marquée [CommandeConsole("nom")] dans ce stand-in, ou déclarée par
// Lecteur.DeclarerCommande. La fin de l'entrée arrête la lecture, pas le jeu.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class CommandeConsoleAttribute : Attribute
    {
        internal readonly string Nom;
        internal CommandeConsoleAttribute(string nom) { Nom = nom; }
    }

    public static partial class Lecteur
    {
        static Dictionary<string, Action<string>> _commandes;
        static readonly ConcurrentQueue<string> _lignes = new ConcurrentQueue<string>();

        static Dictionary<string, Action<string>> Commandes
        {
            get
            {
                if (_commandes != null) return _commandes;
                _commandes = new Dictionary<string, Action<string>>();
                foreach (Type t in typeof(Lecteur).Assembly.GetTypes())
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<CommandeConsoleAttribute>() is CommandeConsoleAttribute a)
                            _commandes[a.Nom] = (Action<string>)m.CreateDelegate(typeof(Action<string>));
                return _commandes;
            }
        }

        /// <summary>Ajoute une commande de console : l'action reçoit le reste de la ligne.</summary>
        public static void DeclarerCommande(string nom, Action<string> action) => Commandes[nom] = action;

        /// <summary>Joue une ligne de commande, comme tapée dans la console.</summary>
        public static void Commander(string ligne)
        {
            ligne = ligne.Trim();
            if (ligne.Length == 0) return;
            int espace = ligne.IndexOf(' ');
            string nom = espace < 0 ? ligne : ligne.Substring(0, espace);
            string argument = espace < 0 ? "" : ligne.Substring(espace + 1).Trim();
            if (!Commandes.TryGetValue(nom, out Action<string> action))
            {
                Console.Error.WriteLine("Commande inconnue : " + nom + ". Commandes : " + string.Join(", ", Commandes.Keys) + ".");
                return;
            }
            try { action(argument); }
            catch (Exception e) { Console.Error.WriteLine(nom + " : " + e.Message); }
        }

        static void LireConsole()
        {
            new Thread(() =>
            {
                string ligne;
                while ((ligne = Console.In.ReadLine()) != null) _lignes.Enqueue(ligne);
            }) { IsBackground = true, Name = "Lecteur : console" }.Start();
        }

        static void CommandeSuivante()
        {
            if (_lignes.TryDequeue(out string ligne)) Commander(ligne);
        }

        [CommandeConsole("attendre")]
        static void Attendre(string secondes) =>
            Secondes(float.Parse(secondes.Replace(',', '.'), CultureInfo.InvariantCulture));

        [CommandeConsole("pause")]
        static void Pause(string _)
        {
            Prevenir("OnApplicationFocus", false);
            Prevenir("OnApplicationPause", true);
        }

        [CommandeConsole("reprise")]
        static void Reprise(string _)
        {
            Prevenir("OnApplicationPause", false);
            Prevenir("OnApplicationFocus", true);
        }

        [CommandeConsole("quitter")]
        static void Quitte(string _) => Application.Quit(0);

        /// <summary>Ce que la fenêtre dit aux comportements allumés quand elle perd ou retrouve la main.</summary>
        static void Prevenir(string methode, bool valeur)
        {
            foreach (Behaviour b in _comportements.ToArray())
                if (b._allume) Appeler(b, methode, valeur);
        }
    }
}
