// Tient lieu du moteur Unity (stand-in) : le lecteur, qui joue la part du moteur. Il appelle les
// crochets [RuntimeInitializeOnLoadMethod] du jeu, charge la première scène déclarée, puis joue les
// trames : Start, Update, coroutines, LateUpdate, destructions différées et changement de scène à la
// fin de la trame, au rythme d'Application.targetFrameRate, jusqu'à Application.Quit. Rien n'est
// dessiné. Hors -batchmode, il lit entre deux trames des commandes sur l'entrée standard
// (Commandes.cs). Les tests le mènent aussi sans processus : Demarrer, Trames, Secondes, Commander.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Lecteur
    {
        /// <summary>La société et le produit des réglages du joueur : ils nomment le dossier des données.</summary>
        public static string Societe = "DefaultCompany";
        public static string Produit = "LanmeRex";
        /// <summary>Le dossier des données du joueur, quand on ne veut pas celui de l'utilisateur (tests).</summary>
        public static string DossierDonnees;

        internal static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        static string _premiereScene;

        /// <summary>
        /// Déclare une scène et ce qu'elle contient : l'action crée ses objets racines, leurs composants et
        /// les champs qu'un inspecteur aurait réglés ; Awake et OnEnable passent une fois l'action finie.
        /// La première déclarée est chargée au démarrage.
        /// </summary>
        public static void DeclarerScene(string nom, Action contenu)
        {
            _premiereScene ??= nom;
            Scenes[nom] = contenu;
        }

        internal static readonly List<GameObject> _objets = new List<GameObject>();
        internal static readonly List<Object> _aDetruire = new List<Object>();
        static readonly List<Behaviour> _comportements = new List<Behaviour>();
        static int _rangs;

        internal static DonneesScene SceneActive = new DonneesScene("");
        static DonneesScene _durable;
        internal static DonneesScene SceneDurable => _durable ??= new DonneesScene("DontDestroyOnLoad");
        internal static string SceneDemandee;
        internal static AsyncOperation ChargementDemande;

        static bool _finDemandee;
        static int _codeDemande;
        /// <summary>Vrai une fois le jeu quitté ; CodeSortie est alors le code donné à Application.Quit.</summary>
        public static bool Fini { get; private set; }
        public static int CodeSortie { get; private set; }

        /// <summary>En temps simulé, chaque trame avance l'horloge d'une période sans attendre.</summary>
        public static bool TempsSimule { get; private set; }
        static readonly Stopwatch _chrono = new Stopwatch();
        static double _simulee, _debutTrame = -1;
        internal static double Horloge => TempsSimule ? _simulee : _chrono.Elapsed.TotalSeconds;

        /// <summary>
        /// Joue le jeu jusqu'à Application.Quit, puis termine le processus avec son code. En temps réel,
        /// sauf LECTEUR_TEMPS_SIMULE=1 dans l'environnement : les trames s'enchaînent sans attendre.
        /// </summary>
        public static int Executer(string[] arguments, Assembly jeu)
        {
            Demarrer(arguments, jeu, Environment.GetEnvironmentVariable("LECTEUR_TEMPS_SIMULE") == "1");
            if (!Application.isBatchMode) LireConsole();
            while (!Fini)
            {
                Trame();
                if (!Application.isBatchMode && !Fini) CommandeSuivante();
            }
            Environment.Exit(CodeSortie);
            return CodeSortie;
        }

        /// <summary>
        /// Démarre le jeu dans ce processus : crochets BeforeSceneLoad, première scène, crochets
        /// AfterSceneLoad. Les trames se jouent ensuite par Trames, Secondes ou Commander.
        /// </summary>
        public static void Demarrer(string[] arguments, Assembly jeu, bool tempsSimule = true)
        {
            Reinitialiser();
            TempsSimule = tempsSimule;
            Application.isBatchMode = Array.IndexOf(arguments, "-batchmode") >= 0;
            _chrono.Restart();
            var avant = new List<MethodInfo>();
            var apres = new List<MethodInfo>();
            foreach (Type t in Types(jeu))
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null) (a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? avant : apres).Add(m);
                }
            foreach (MethodInfo m in avant) Invoquer(m, null);
            ChargerScene(_premiereScene);
            foreach (MethodInfo m in apres) Invoquer(m, null);
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }

        public static void Trames(int nombre)
        {
            for (int i = 0; i < nombre && !Fini; i++) Trame();
        }

        /// <summary>Joue les trames de tant de secondes.</summary>
        public static void Secondes(float secondes)
        {
            double fin = Horloge + secondes;
            while (!Fini && Horloge < fin) Trame();
        }

        /// <summary>Quitte aussitôt, comme Application.Quit à la fin d'une trame.</summary>
        public static void Quitter(int code = 0)
        {
            DemanderFin(code);
            Finir();
        }

        internal static void DemanderFin(int code)
        {
            _finDemandee = true;
            _codeDemande = code;
        }

        static void Reinitialiser()
        {
            foreach (GameObject go in _objets.ToArray()) go._detruit = true;
            _objets.Clear();
            _aDetruire.Clear();
            _comportements.Clear();
            _coroutines.Clear();
            SceneActive = new DonneesScene("");
            _durable = null;
            SceneDemandee = null;
            ChargementDemande = null;
            _finDemandee = false;
            Fini = false;
            _simulee = 0;
            _debutTrame = -1;
            Time.frameCount = 0;
            Time.time = Time.unscaledTime = 0f;
            Time.timeScale = 1f;
            Application.targetFrameRate = -1;
            PlayerPrefs.Oublier();
            InputSystem.InputDevice.Brancher();
        }

        /// <summary>Une trame, attendue jusqu'à son heure en temps réel.</summary>
        static void Trame()
        {
            double periode = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
            if (TempsSimule) _simulee += periode;
            else if (_debutTrame >= 0)
            {
                double reste = _debutTrame + periode - Horloge;
                if (reste > 0) Thread.Sleep(TimeSpan.FromSeconds(reste));
            }
            double maintenant = Horloge;
            float dt = (float)(_debutTrame < 0 ? periode : maintenant - _debutTrame);
            _debutTrame = maintenant;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = Math.Min(dt, 1f / 3f) * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (Behaviour b in _comportements.ToArray())
                if (b._allume && !b._demarre)
                {
                    b._demarre = true;
                    if (Appeler(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) Lancer(mb, routine);
                }
            Diffuser("Update");
            ReprendreCoroutines(false);
            Diffuser("LateUpdate");
            Diffuser("OnGUI");
            ReprendreCoroutines(true);
            while (_aDetruire.Count > 0)
            {
                Object[] liste = _aDetruire.ToArray();
                _aDetruire.Clear();
                foreach (Object o in liste)
                    if (!o._detruit) o.Detruire();
            }
            if (SceneDemandee != null)
            {
                string nom = SceneDemandee;
                AsyncOperation op = ChargementDemande;
                SceneDemandee = null;
                ChargementDemande = null;
                ChargerScene(nom);
                op.Terminer();
            }
            if (_finDemandee) Finir();
        }

        /// <summary>Appelle la méthode sur chaque comportement démarré et allumé, dans l'ordre d'exécution.</summary>
        static void Diffuser(string methode)
        {
            foreach (Behaviour b in _comportements.ToArray())
                if (b._allume && b._demarre) Appeler(b, methode);
        }

        static void Finir()
        {
            if (Fini) return;
            foreach (Behaviour b in _comportements.ToArray())
                if (b._allume) Appeler(b, "OnApplicationQuit");
            PlayerPrefs.Save();
            foreach (DonneesScene s in new[] { SceneActive, _durable })
                if (s != null)
                    foreach (GameObject go in s.Racines.ToArray()) go.Detruire();
            CodeSortie = _codeDemande;
            Fini = true;
        }

        /// <summary>Remplace la scène active : ses objets sont détruits, hors ceux de DontDestroyOnLoad.</summary>
        static void ChargerScene(string nom)
        {
            foreach (GameObject go in SceneActive.Racines.ToArray()) go.Detruire();
            SceneActive = new DonneesScene(nom);
            Differer(Scenes[nom]);
        }

        // La vie des comportements : Awake et OnEnable quand leur objet devient actif, OnDisable quand il
        // cesse de l'être ou qu'on les éteint. Pendant la construction d'une scène ou d'un clone, tout
        // attend que l'ensemble soit posé.

        static int _differe;
        static readonly List<Behaviour> _enAttente = new List<Behaviour>();

        internal static void Differer(Action construire)
        {
            _differe++;
            try { construire(); }
            finally
            {
                if (--_differe == 0)
                {
                    Behaviour[] liste = _enAttente.ToArray();
                    _enAttente.Clear();
                    foreach (Behaviour b in liste) Actualiser(b);
                }
            }
        }

        internal static void Reveiller(GameObject go)
        {
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true)) Reveiller(b);
        }

        internal static void Reveiller(Behaviour b)
        {
            if (_differe > 0) _enAttente.Add(b);
            else Actualiser(b);
        }

        static void Actualiser(Behaviour b)
        {
            if (b._detruit) return;
            if (!b.gameObject.activeInHierarchy)
            {
                Eteindre(b);
                ArreterCoroutines(b);
                return;
            }
            if (!b._eveille)
            {
                b._eveille = true;
                Appeler(b, "Awake");
                if (b._detruit || !b.gameObject.activeInHierarchy) return;
            }
            if (b._enabled && !b._allume)
            {
                b._allume = true;
                Appeler(b, "OnEnable");
            }
            else if (!b._enabled) Eteindre(b);
        }

        internal static void Eteindre(Behaviour b)
        {
            if (!b._allume) return;
            b._allume = false;
            Appeler(b, "OnDisable");
        }

        /// <summary>Range le comportement dans l'ordre d'exécution : [DefaultExecutionOrder], puis l'ordre d'ajout.</summary>
        internal static void Inscrire(Behaviour b)
        {
            b._ordre = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            b._rang = ++_rangs;
            int i = _comportements.Count;
            while (i > 0 && _comportements[i - 1]._ordre > b._ordre) i--;
            _comportements.Insert(i, b);
        }

        internal static void Desinscrire(Behaviour b) => Object.Retirer(_comportements, b);

        static readonly Dictionary<(Type, string), MethodInfo> _methodes = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Appelle une méthode du moteur (Awake, Update, OnApplicationPause…) si le type en déclare une ; une exception est écrite et la trame continue.</summary>
        internal static object Appeler(Behaviour b, string nom, params object[] arguments)
        {
            Type type = b.GetType();
            if (!_methodes.TryGetValue((type, nom), out MethodInfo m))
            {
                Type[] signature = Array.ConvertAll(arguments, a => a.GetType());
                for (Type t = type; m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, signature, null);
                _methodes[(type, nom)] = m;
            }
            return m == null ? null : Invoquer(m, b, arguments);
        }

        static object Invoquer(MethodInfo m, object cible, params object[] arguments)
        {
            try { return m.Invoke(cible, arguments); }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
                return null;
            }
        }
    }
}
