using LanmeRex.Reseau;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Ce que l'application fait quand on la quitte et quand on y revient.
    ///
    /// En allant ailleurs : la carrière est écrite, les préférences sont
    /// enregistrées et le serveur du compte est prévenu s'il reste une
    /// carrière à lui envoyer. En y revenant : les réglages d'images sont
    /// réappliqués et la session en ligne reprend.
    /// </summary>
    public sealed class VieApplication : MonoBehaviour
    {
        private const float EntreReleves = 60f;
        private const float EntreEnvois = 20f;

        private float _prochainReleve = EntreReleves;
        private float _prochainEnvoi = EntreEnvois;

        /// <summary>
        /// Runs once per play session after the first scene loads. DontDestroyOnLoad keeps the one
        /// object alive across scene changes, so no scene needs to hold it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Poser()
        {
            // Le serveur dédié n'a ni application ni carrière à suivre.
            if (ServeurDedie.Actif)
            {
                return;
            }
            GameObject go = new GameObject("Vie de l'application");
            go.AddComponent<VieApplication>();
            DontDestroyOnLoad(go);
        }

        void OnApplicationPause(bool enPause)
        {
            // Going to the background and coming back share the same two paths as focus loss and
            // focus return.
            if (enPause)
            {
                Partir();
            }
            else
            {
                Revenir();
            }
        }

        void OnApplicationFocus(bool actif)
        {
            // La perte et le retour du focus sont traités comme la pause :
            // les deux peuvent arriver d'affilée, ce qui est sans danger.
            if (actif)
            {
                Revenir();
            }
            else
            {
                Partir();
            }
        }

        private static void Partir()
        {
            // An exception here is logged and dropped so that leaving the app never fails part-way
            // through the callback.
            try
            {
                // The career is written before PlayerPrefs.Save so that the save flushes whatever
                // Enregistrer put in the preferences.
                Carriere.Enregistrer();
                PlayerPrefs.Save();
                if (Carriere.ARenvoyer)
                {
                    CompteJoueur.Lancer(CompteJoueur.EnvoyerCarriere(null));
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Mise de côté : " + e.Message);
            }
        }

        private static void Revenir()
        {
            Reglages.AppliquerImages();
            SessionEnLigne s = SessionEnLigne.Instance;
            if (s != null)
            {
                s.ReprendreMaintenant();
            }
        }

        void Update()
        {
            // Unscaled time keeps both timers running while the game's time scale is slowed or set
            // to zero.
            float dt = Time.unscaledDeltaTime;

            // L'envoi de la carrière a son propre rendez-vous (20 s), pour un
            // joueur qui a un pseudo.
            _prochainEnvoi -= dt;
            if (_prochainEnvoi <= 0f)
            {
                // The timer resets even when nothing is sent, so a send is tried at most once
                // every 20 s.
                _prochainEnvoi = EntreEnvois;
                if (Carriere.ARenvoyer && CompteJoueur.APseudo)
                {
                    CompteJoueur.Lancer(CompteJoueur.EnvoyerCarriere(null));
                }
            }

            // Sur mobile, les réglages d'images sont réappliqués chaque minute.
            if (!Application.isMobilePlatform)
            {
                return;
            }
            _prochainReleve -= dt;
            if (_prochainReleve > 0f)
            {
                return;
            }
            // The wait restarts at 60 s only after the frame rate settings are applied.
            _prochainReleve = EntreReleves;
            Reglages.AppliquerImages();
        }
    }
}
