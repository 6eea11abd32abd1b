// Tient lieu du moteur Unity (stand-in) : l'application (ligne de commande, dossiers, sortie),
// la console (Debug), les préférences (PlayerPrefs, dans un fichier) et les réglages de qualité.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, Android, WebGLPlayer }

    public static partial class Application
    {
        public static bool isPlaying => true;
        /// <summary>Vrai quand le programme a été lancé avec -batchmode.</summary>
        public static bool isBatchMode { get; internal set; }
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        /// <summary>Images par seconde visées ; -1 (non réglé) laisse le lecteur à 60.</summary>
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static string companyName => Lecteur.Societe;
        public static string productName => Lecteur.Produit;

        /// <summary>
        /// Le dossier des données du joueur : $XDG_CONFIG_HOME (ou ~/.config)/unity3d/société/produit,
        /// sauf dossier donné au lecteur.
        /// </summary>
        public static string persistentDataPath => Lecteur.DossierDonnees ?? Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is string xdg && xdg.Length > 0
                ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "unity3d", companyName, productName);

        /// <summary>Le dossier des données du programme, à côté de l'exécutable.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");

        /// <summary>Aucun navigateur ici : l'adresse est écrite dans la console.</summary>
        public static void OpenURL(string url) => Console.WriteLine("[ouvrir] " + url);

        /// <summary>La version fabriquée : celle du programme lancé.</summary>
        public static string version =>
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2) ?? "1.0";
        /// <summary>Aucune boutique n'a installé ce programme.</summary>
        public static string installerName => null;
        /// <summary>Pas un lecteur web : aucune adresse de page.</summary>
        public static string absoluteURL => "";

        public static bool CanStreamedLevelBeLoaded(string levelName) => Lecteur.Scenes.ContainsKey(levelName);

        /// <summary>Termine le programme à la fin de la trame, avec ce code de sortie.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Lecteur.DemanderFin(exitCode);
    }

    public static class Debug
    {
        public static bool developerConsoleVisible { get; set; }
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Les préférences, gardées dans le fichier « prefs » de persistentDataPath ; Save l'écrit.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> _valeurs;

        static Dictionary<string, object> Valeurs => _valeurs ??= Lire();

        static string Fichier => Path.Combine(Application.persistentDataPath, "prefs");

        /// <summary>Chaque valeur est écrite avec son type devant : « i:3 », « f:0.5 », « s:texte ».</summary>
        static Dictionary<string, object> Lire()
        {
            var valeurs = new Dictionary<string, object>();
            if (!File.Exists(Fichier)) return valeurs;
            foreach (var p in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Fichier)))
            {
                string v = p.Value.Substring(2);
                valeurs[p.Key] = p.Value[0] == 'i' ? int.Parse(v, CultureInfo.InvariantCulture)
                    : p.Value[0] == 'f' ? float.Parse(v, CultureInfo.InvariantCulture) : (object)v;
            }
            return valeurs;
        }

        internal static void Oublier() => _valeurs = null;

        static T Lire<T>(string cle, T defaut) => Valeurs.TryGetValue(cle, out object v) && v is T t ? t : defaut;

        public static int GetInt(string key, int defaultValue = 0) => Lire(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Lire(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Lire(key, defaultValue);
        public static void SetInt(string key, int value) => Valeurs[key] = value;
        public static void SetFloat(string key, float value) => Valeurs[key] = value;
        public static void SetString(string key, string value) => Valeurs[key] = value ?? "";

        public static void Save()
        {
            if (_valeurs == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            var ecrites = new Dictionary<string, string>();
            foreach (var p in _valeurs)
                ecrites[p.Key] = p.Value is int i ? "i:" + i.ToString(CultureInfo.InvariantCulture)
                    : p.Value is float f ? "f:" + f.ToString("R", CultureInfo.InvariantCulture) : "s:" + p.Value;
            File.WriteAllText(Fichier, JsonSerializer.Serialize(ecrites));
        }
    }
}
