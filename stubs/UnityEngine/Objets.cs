// Tient lieu du moteur Unity (stand-in) : les objets, les composants et leur vie (Awake, OnEnable,
// OnDisable, OnDestroy), la destruction différée, le clonage et la recherche d'objets. Rien n'est
// dessiné ; le lecteur (Lecteur.cs) joue les trames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine's object model: identity, the fake-null comparison of destroyed
    /// objects, end-of-frame and immediate destruction, cloning of object hierarchies with
    /// references redirected to the clones, and searching for components. A GameObject adds itself
    /// to the active scene and to Lecteur._objets when it is built. A component attaches to the
    /// object that is creating it through a per-thread static slot. Behaviours are handed to
    /// Lecteur, which runs their Awake, OnEnable, OnDisable and OnDestroy calls.
    /// </summary>
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int _dernierId;
        internal int _id = ++_dernierId;
        /// <summary>Vrai une fois détruit : l'objet se compare alors égal à null.</summary>
        internal bool _detruit;
        string _nom = "";

        public virtual string name { get => _nom; set => _nom = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Nul(Object o) => ReferenceEquals(o, null) || o._detruit;
        public static bool operator ==(Object a, Object b) => Nul(a) ? Nul(b) : !Nul(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Nul(o);
        public override bool Equals(object autre) => autre is Object o ? this == o : autre == null && Nul(this);
        public override int GetHashCode() => _id;

        /// <summary>Détruit l'objet à la fin de la trame.</summary>
        public static void Destroy(Object o)
        {
            if (!Nul(o)) Lecteur._aDetruire.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Nul(o)) o.Detruire();
        }

        /// <summary>Retire l'objet même de la liste : Remove, par Equals, confondrait deux objets détruits.</summary>
        internal static void Retirer<T>(List<T> liste, T objet) where T : class
        {
            int i = liste.FindIndex(o => ReferenceEquals(o, objet));
            if (i >= 0) liste.RemoveAt(i);
        }

        /// <summary>Défait l'objet : les composants reçoivent OnDisable puis OnDestroy.</summary>
        internal virtual void Detruire() => _detruit = true;

        /// <summary>Range la racine de l'objet dans la scène qui survit aux changements de scène.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (Nul(go)) return;
            SceneManager.Deplacer(go.transform.Racine.gameObject, Lecteur.SceneDurable);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            T k = Cloner(original, null);
            if (k is GameObject || k is Component)
            {
                Transform t = Transform(k), o = Transform(original);
                t.SetPositionAndRotation(o.position, o.rotation);
            }
            return k;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner(original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T k = Cloner(original, parent);
            if (worldPositionStays && (k is GameObject || k is Component))
            {
                Transform o = Transform(original);
                Transform(k).SetPositionAndRotation(o.position, o.rotation);
            }
            return k;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T k = Cloner(original, parent);
            Transform(k).SetPositionAndRotation(position, rotation);
            return k;
        }

        static Transform Transform(Object o) => o is GameObject g ? g.transform : ((Component)o).transform;

        /// <summary>
        /// Clone un objet du jeu avec ses enfants et ses composants, posé localement sous le parent ;
        /// les références internes à la hiérarchie clonée sont reportées sur les clones. Awake et
        /// OnEnable passent une fois le tout construit.
        /// </summary>
        static T Cloner<T>(T original, Transform parent) where T : Object
        {
            if (Nul(original)) throw new ArgumentException("L'objet à cloner est null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copie = (Object)original.MemberwiseClone();
                copie._id = ++_dernierId;
                copie.name = original.name + "(Clone)";
                return (T)copie;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var paires = new Dictionary<Object, Object>();
            GameObject clone = null;
            Lecteur.Differer(() =>
            {
                clone = ClonerObjet(source, parent, paires);
                clone.name = source.name + "(Clone)";
                foreach (var p in paires)
                    if (p.Key is Component c) CopierChamps(c, (Component)p.Value, paires);
            });
            return (T)paires[original];
        }

        static GameObject ClonerObjet(GameObject source, Transform parent, Dictionary<Object, Object> paires)
        {
            var go = new GameObject(source.name);
            go._actifSoi = source._actifSoi;
            if (source.transform.GetType() != typeof(Transform)) go.AddComponent(source.transform.GetType());
            go.transform.SetParent(parent, false);
            paires[source] = go;
            foreach (Component c in source._composants)
            {
                Component k = c is Transform ? go.transform : go.Ajouter(c.GetType());
                if (k is Behaviour b) Lecteur.Reveiller(b);
                paires[c] = k;
            }
            foreach (Transform enfant in source.transform._enfants)
                ClonerObjet(enfant.gameObject, go.transform, paires);
            return go;
        }

        /// <summary>
        /// Les composants du moteur gardent tout leur état ; ceux du jeu, les champs publics qu'un
        /// inspecteur sérialise.
        /// </summary>
        static void CopierChamps(Component source, Component cible, Dictionary<Object, Object> paires)
        {
            if (source is Behaviour b) ((Behaviour)cible)._enabled = b._enabled;
            bool moteur = source.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = source.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!moteur && (!f.IsPublic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))) continue;
                    // La hiérarchie du clone est déjà posée par ClonerObjet.
                    if (f.DeclaringType == typeof(UnityEngine.Transform) && (f.Name == "_parent" || f.Name == "_enfants")) continue;
                    f.SetValue(cible, Reporter(f.GetValue(source), paires));
                }
        }

        static object Reporter(object valeur, Dictionary<Object, Object> paires)
        {
            switch (valeur)
            {
                case Object o: return paires.TryGetValue(o, out Object k) ? k : o;
                case Array a:
                    var tableau = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) tableau.SetValue(Reporter(a.GetValue(i), paires), i);
                    return tableau;
                case IList l when valeur.GetType().IsGenericType:
                    var liste = (IList)Activator.CreateInstance(valeur.GetType());
                    foreach (object e in l) liste.Add(Reporter(e, paires));
                    return liste;
                default: return valeur;
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            T[] tous = Chercher<T>(false);
            return tous.Length > 0 ? tous[0] : null;
        }

        /// <summary>
        /// The sort mode is ignored, so results always come in the order of Lecteur._objets and
        /// then component order. Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode tri) where T : Object => Chercher<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactifs, FindObjectsSortMode tri) where T : Object =>
            Chercher<T>(inactifs == FindObjectsInactive.Include);

        static T[] Chercher<T>(bool inactifs) where T : Object
        {
            var trouves = new List<T>();
            // Only components are searched, so asking for GameObject finds nothing here, whereas
            // Unity returns the matching GameObjects.
            foreach (GameObject go in Lecteur._objets)
                if (inactifs || go.activeInHierarchy)
                    foreach (Component c in go._composants)
                        if (c is T t) trouves.Add(t);
            return trouves.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        /// <summary>L'objet dont un composant est en construction : le constructeur de Component s'y attache.</summary>
        [ThreadStatic] internal static GameObject _naissance;

        internal readonly List<Component> _composants = new List<Component>();
        internal bool _actifSoi = true;
        /// <summary>La scène d'une racine ; un enfant suit celle de sa racine.</summary>
        internal DonneesScene _scene;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = Lecteur.SceneActive;
            _scene.Racines.Add(this);
            Lecteur._objets.Add(this);
            Ajouter(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf => _actifSoi;
        public bool activeInHierarchy => _actifSoi && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.Racine.gameObject._scene);

        public void SetActive(bool value)
        {
            if (_actifSoi == value) return;
            _actifSoi = value;
            Lecteur.Reveiller(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Ajoute le composant, et d'abord ceux que [RequireComponent] exige ; Awake et OnEnable passent aussitôt.</summary>
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type requis in r.Types)
                    if (requis != null && GetComponent(requis) == null) AddComponent(requis);
            Component c = Ajouter(type);
            if (c is Behaviour b) Lecteur.Reveiller(b);
            return c;
        }

        /// <summary>Construit le composant sur cet objet ; un Transform d'un autre type remplace l'actuel.</summary>
        internal Component Ajouter(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && transform != null && transform.GetType() == type) return transform;
            GameObject avant = _naissance;
            _naissance = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { _naissance = avant; }
            if (c is Transform t)
            {
                if (transform != null) t.Remplacer(transform);
                else _composants.Insert(0, t);
                transform = t;
            }
            else _composants.Add(c);
            if (c is Behaviour b) Lecteur.Inscrire(b);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (Component c in _composants)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] tous = GetComponentsInChildren<T>(includeInactive);
            return tous.Length > 0 ? tous[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var trouves = new List<T>();
            Parcourir(this, includeInactive, trouves);
            return trouves.ToArray();
        }

        /// <summary>
        /// Depuis cet objet, allumé ou non, vers le bas : sans les inactifs, un enfant éteint écarte sa
        /// branche. Le libellé d'un bouton caché, ou d'un écran du menu caché, se trouve donc toujours.
        /// </summary>
        static void Parcourir<T>(GameObject go, bool inactifs, List<T> trouves)
        {
            foreach (Component c in go._composants)
                if (c is T t) trouves.Add(t);
            foreach (Transform enfant in go.transform._enfants)
                if (inactifs || enfant.gameObject.activeSelf) Parcourir(enfant.gameObject, inactifs, trouves);
        }

        /// <summary>Sur cet objet ou un parent, parmi les objets actifs.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t._parent)
                if (t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject._composants)
                        if (c is T trouve) return trouve;
            return default;
        }

        internal override void Detruire()
        {
            if (_detruit) return;
            var comportements = new List<Behaviour>();
            Parcourir(this, true, comportements);
            foreach (Behaviour b in comportements) Lecteur.Eteindre(b);
            foreach (Behaviour b in comportements) b.Achever();
            transform.Detacher();
            Marquer(this);
        }

        static void Marquer(GameObject go)
        {
            foreach (Transform enfant in go.transform._enfants) Marquer(enfant.gameObject);
            foreach (Component c in go._composants) c._detruit = true;
            Retirer(Lecteur._objets, go);
            go._detruit = true;
        }
    }

    public partial class Component : Object
    {
        readonly GameObject _objet;

        public Component() { _objet = GameObject._naissance; }

        public GameObject gameObject => _objet;
        public Transform transform => _objet?.transform;

        public override string name
        {
            get => _objet != null ? _objet.name : base.name;
            set { if (_objet != null) _objet.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => _objet.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _objet.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _objet.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _objet.GetComponentInParent<T>();

        internal override void Detruire()
        {
            // Destroying a Transform is silently ignored here. Unity also refuses it, but logs an
            // error.
            if (_detruit || this is Transform) return;
            if (this is Behaviour b)
            {
                Lecteur.Eteindre(b);
                b.Achever();
            }
            Retirer(_objet._composants, this);
            _detruit = true;
        }
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;
        /// <summary>Awake est passé ; OnEnable est passé sans OnDisable depuis ; Start est passé.</summary>
        internal bool _eveille, _allume, _demarre;
        internal int _ordre, _rang;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; Lecteur.Reveiller(this); }
        }

        public bool isActiveAndEnabled => _allume && !_detruit;

        internal void Achever()
        {
            if (_eveille) Lecteur.Appeler(this, "OnDestroy");
            Lecteur.ArreterCoroutines(this);
            Lecteur.Desinscrire(this);
            _detruit = true;
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Lance la coroutine : elle court jusqu'à son premier yield, puis le lecteur la reprend.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("La coroutine ne peut pas démarrer : l'objet « " + name + " » est inactif.");
                return null;
            }
            return Lecteur.Lancer(this, routine);
        }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls Awake and OnEnable on
        /// the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
