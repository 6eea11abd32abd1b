using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Trois niveaux de luminosité : « NATUREL » tel quel, « CLAIR » et « TRÈS CLAIR »
    /// relèvent l'éclairage ambiant, le soleil et l'exposition.
    /// </summary>
    public static class Luminosite
    {
        public static readonly string[] Noms = { "NATUREL", "CLAIR", "TRÈS CLAIR" };

        private static readonly float[] Exposition = { 0f, 0.4f, 0.8f };
        private static readonly float[] Ambiante = { 1f, 1.45f, 1.9f };

        // Le soleil et les ombres suivent plus doucement que l'ambiance.
        private static readonly float[] Soleil = { 1f, 1.1f, 1.2f };
        private static readonly float[] Ombres = { 1f, 0.8f, 0.65f };

        // Exposition de départ, ajoutée à celle de chaque niveau.
        private const float ExpositionDuDecor = 0.1f;

        public static void Appliquer()
        {
            // -sansluminosite : on ne touche pas au rendu, pour comparer image pour image.
            if (Option("-sansluminosite")) return;

            // An out-of-range stored setting falls back to the nearest level.
            int niveau = Mathf.Clamp(Reglages.NiveauLuminosite, 0, Noms.Length - 1);

            // Les valeurs d'origine sont gardées par scène et par ambiance (jour ou nuit).
            Scene scene = SceneManager.GetActiveScene();
            Light soleil = RenderSettings.sun;
            // Day and night versions of one scene keep separate originals, because their lighting
            // differs.
            string cle = scene.handle + (AmbianceCourse.Nuit ? "/nuit" : "/jour");
            // Originals are captured only on the first call for a key, before anything has been
            // scaled. Capturing them later would multiply the factors again on each call.
            if (!_origines.TryGetValue(cle, out Origine origine))
            {
                origine = new Origine
                {
                    ciel = RenderSettings.ambientSkyColor,
                    horizon = RenderSettings.ambientEquatorColor,
                    sol = RenderSettings.ambientGroundColor,
                    soleil = soleil != null ? soleil.intensity : 1f,
                    ombre = soleil != null ? soleil.shadowStrength : 1f,
                };
                _origines[cle] = origine;
            }

            // On règle à partir des valeurs d'origine, pour qu'aller-retour
            // et chargement d'un réglage rendent la même image.
            RenderSettings.ambientSkyColor = origine.ciel * Ambiante[niveau];
            RenderSettings.ambientEquatorColor = origine.horizon * Ambiante[niveau];
            RenderSettings.ambientGroundColor = origine.sol * Ambiante[niveau];
            // Intensity is set to the factor itself, not multiplied by an original, so it is 1 at
            // NATUREL.
            RenderSettings.ambientIntensity = Ambiante[niveau];
            if (soleil != null)
            {
                soleil.intensity = origine.soleil * Soleil[niveau];
                soleil.shadowStrength = origine.ombre * Ombres[niveau];
            }
            // Updates the ambient lighting so the new colours take effect.
            DynamicGI.UpdateEnvironment();

            // Volume global de réglage des couleurs.
            // -sansvolume : pour comparer image pour image avec et sans lui.
            if (Option("-sansvolume")) return;

            // Si le gestionnaire de volumes n'est pas encore prêt, on repassera.
            if (!VolumeManager.instance.isInitialized)
            {
                // Lighting is already applied at this point; only the volume part is retried
                // later.
                LuminositeEnAttente.Attendre();
                return;
            }

            Volume volume = Volume(scene);

            if (!volume.sharedProfile.TryGet(out ColorAdjustments reglages))
            {
                reglages = volume.sharedProfile.Add<ColorAdjustments>(true);
            }
            // Every override is cleared first, so a value set on an earlier call does not linger.
            // At night, for example, no saturation override is left in place.
            foreach (VolumeParameter param in reglages.parameters)
            {
                param.overrideState = false;
            }
            // At level TRÈS CLAIR this is 0.1 + 0.8 = 0.9.
            reglages.postExposure.Override(ExpositionDuDecor + Exposition[niveau]);
            reglages.contrast.Override(20f);

            // Légèrement désaturée, sauf la nuit.
            if (!AmbianceCourse.Nuit) reglages.saturation.Override(-6f);

            SplitToning teinte = Obtenir<SplitToning>(volume.sharedProfile);
            teinte.shadows.Override(new Color(0.47f, 0.50f, 0.54f));
            teinte.highlights.Override(new Color(0.55f, 0.52f, 0.47f));
            teinte.balance.Override(-15f);

            // Vignette légère : le regard est dirigé vers le centre.
            Vignette vignette = Obtenir<Vignette>(volume.sharedProfile);
            vignette.intensity.Override(0.2f);
            vignette.smoothness.Override(0.45f);
        }

        private static bool Option(string nom)
        {
            return Array.IndexOf(Environment.GetCommandLineArgs(), nom) >= 0;
        }

        private static T Obtenir<T>(VolumeProfile profil) where T : VolumeComponent
        {
            // A missing component is added with its overrides off. The callers then turn on only
            // the values they set.
            return profil.TryGet(out T composant) ? composant : profil.Add<T>(false);
        }

        private static readonly Dictionary<string, Origine> _origines
            = new Dictionary<string, Origine>();

        private sealed class Origine
        {
            public Color ciel, horizon, sol;
            public float soleil, ombre;
        }

        private static Volume Volume(Scene scene)
        {
            foreach (Volume v in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                // Reuses this scene's volume by name, so repeated calls do not stack new volumes.
                if (v.gameObject.scene == scene && v.name == "Luminosité") return v;
            }
            GameObject go = new GameObject("Luminosité");
            // New objects are created in the active scene; the move covers a different target
            // scene.
            if (go.scene != scene) SceneManager.MoveGameObjectToScene(go, scene);
            Volume volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 50;
            // The profile is created at runtime, so changes to it touch no asset on disk.
            volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            return volume;
        }
    }

    /// <summary>
    /// Attend que le gestionnaire de volumes soit prêt, puis applique la luminosité.
    /// </summary>
    public sealed class LuminositeEnAttente : MonoBehaviour
    {
        private static LuminositeEnAttente _instance;
        public static void Attendre()
        {
            // Only one waiter exists at a time, however often Appliquer defers.
            if (_instance != null) return;
            _instance = new GameObject("Luminosité en attente").AddComponent<LuminositeEnAttente>();
        }

        private void Update()
        {
            if (!VolumeManager.instance.isInitialized) return;
            // Cleared before reapplying, so Appliquer can create a new waiter if needed.
            _instance = null;
            Destroy(gameObject);
            Luminosite.Appliquer();
        }
    }
}
