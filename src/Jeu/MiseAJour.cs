using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Vérification de version, au démarrage. Un petit fichier publié annonce la dernière version
    /// par plateforme ; s'il annonce plus que la version fabriquée, le rappel le signale.
    /// On ne télécharge rien nous-mêmes.
    /// </summary>
    public static class MiseAJour
    {
        public const string Page = "https://jeu-hippique.example/#telecharger";

        private const string Adresse = "https://jeu-hippique.example/version.json";

        public static IEnumerator Verifier(Action<bool> rappel)
        {
            // Platforms other than the Windows player and Android skip the check, and the callback
            // is never invoked.
            string plateforme = Application.platform == RuntimePlatform.WindowsPlayer ? "windows"
                              : Application.platform == RuntimePlatform.Android ? "android"
                              : null;
            if (plateforme == null)
                yield break;

            // Le jeu installé depuis Google Play reçoit sa mise à jour de la boutique : le menu ne
            // s'en mêle pas.
            if (plateforme == "android" && Application.installerName == "com.android.vending")
                yield break;

            // The ticks parameter makes every URL different, so no cache returns an old version
            // file.
            using var demande = UnityWebRequest.Get(Adresse + "?t=" + DateTime.UtcNow.Ticks);
            demande.timeout = 6;
            yield return demande.SendWebRequest();
            if (demande.result != UnityWebRequest.Result.Success)
                yield break; // hors-ligne : on joue

            Versions v;
            try { v = JsonUtility.FromJson<Versions>(demande.downloadHandler.text); }
            catch (Exception) { yield break; }

            string attendue = plateforme == "windows" ? v.windows : v.android;
            // Versions are compared number by number: "1.10" comes after "1.9". The callback fires
            // only when an update is announced, never with false.
            if (Version.TryParse(attendue, out Version annoncee) && Version.TryParse(Application.version, out Version fabriquee)
                && annoncee > fabriquee)
                rappel(true);
        }

        [Serializable]
        private class Versions
        {
            public string windows = "";
            public string android = "";
        }
    }
}
