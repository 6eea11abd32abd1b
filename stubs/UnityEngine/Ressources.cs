// Tient lieu du moteur Unity (stand-in) : les ressources. Le projet n'en livre aucune : Load ne
// trouve rien et rend null. Les polices intégrées du moteur sont des polices nommées. Aussi
// le presse-papiers (gardé en mémoire) et l'écriture des couleurs en hexadécimal.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        public string text { get; } = "";
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _integrees = new Dictionary<string, Object>();
        static readonly List<WeakReference<Object>> _ressources = new List<WeakReference<Object>>();

        /// <summary>Garde trace d'une ressource créée (texture, sprite, police…), pour FindObjectsOfTypeAll.</summary>
        internal static void Inscrire(Object o)
        {
            lock (_ressources) _ressources.Add(new WeakReference<Object>(o));
        }

        /// <summary>Aucune ressource livrée : rien ne se trouve.</summary>
        public static T Load<T>(string path) where T : Object => null;

        /// <summary>Lue aussitôt : la requête est déjà faite.</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var requete = new ResourceRequest { asset = Load<T>(path) };
            requete.Terminer();
            return requete;
        }

        /// <summary>Une ressource du moteur, la même à chaque appel, nommée d'après son fichier.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!_integrees.TryGetValue(path, out Object o))
            {
                _integrees[path] = o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
            }
            return (T)o;
        }

        /// <summary>Oublie les ressources détruites ou que plus rien ne tient.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            lock (_ressources) _ressources.RemoveAll(r => !r.TryGetTarget(out Object o) || o == null);
            var op = new AsyncOperation();
            op.Terminer();
            return op;
        }

        /// <summary>Les ressources vivantes de ce type, et les composants des objets, actifs ou non.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var trouves = new List<T>(Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            lock (_ressources)
                foreach (WeakReference<Object> r in _ressources)
                    if (r.TryGetTarget(out Object o) && o != null && o is T t) trouves.Add(t);
            return trouves.ToArray();
        }
    }

    public static class ColorUtility
    {
        /// <summary>« RRGGBB », chaque canal sur deux chiffres hexadécimaux.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public static class GUIUtility
    {
        /// <summary>Le presse-papiers, gardé dans le programme.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
