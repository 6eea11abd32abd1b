using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La piste à la nuit. Prise franche appelée par la piste quand la course est de nuit :
    /// le soleil devient rasant et bleuté, l'ambiance passe au bleu profond, le ciel
    /// procédural se re-teinte d'un seul coup, et les projecteurs marquent le chemin de
    /// lueurs tièdes. RemettreLeJour rend au décor son état de jour.
    /// </summary>
    public static class AmbianceCourse
    {
        /// <summary>« -nocturne » sur la ligne de commande : simule une course de nuit, même
        /// sans course active (captures et recettes visuelles, comme -autopilote / -debug).</summary>
        static readonly bool NuitImposee =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nocturne") >= 0;
        /// <summary>
        /// Set by Appliquer and cleared only by RemettreLeJour; it stays true for the whole night
        /// race and also when the night is forced by -nocturne.
        /// </summary>
        public static bool Nuit { get; private set; }

        public static void Appliquer(bool nuit, Transform parent, DecorPiste decor)
        {
            // The -nocturne flag overrides a daytime race, so a day race still becomes night when
            // it is present.
            Nuit = nuit || NuitImposee;
            if (!Nuit)
            {
                // Daytime leaves the lights, fog and sky untouched and only reapplies the
                // brightness setting.
                Luminosite.Appliquer();
                return;
            }

            var sun = RenderSettings.sun;
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(72f, -20f, 0f);
                sun.color = new Color(0.86f, 0.90f, 1.00f);
                sun.intensity = 1.05f; // rasant : un accent de bleu dans les ombres, pas une lumière de face
                sun.shadowStrength = 0.75f;
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.070f, 0.080f, 0.140f);
            RenderSettings.ambientEquatorColor = new Color(0.050f, 0.055f, 0.080f);
            RenderSettings.ambientGroundColor = new Color(0.020f, 0.020f, 0.025f);
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.025f, 0.030f, 0.055f);
            RenderSettings.fogDensity = 0.0011f; // les lointains de la piste se perdent dans la nuit
            if (RenderSettings.skybox != null)
            {
                // The material is copied, not edited in place, so the shared daytime skybox asset
                // keeps its colours. Each night call builds a fresh copy.
                var nuitDuSky = new Material(RenderSettings.skybox) { name = "Ciel de nuit" };
                nuitDuSky.SetColor("_Zenith", new Color(0.012f, 0.018f, 0.050f));
                nuitDuSky.SetColor("_Horizon", new Color(0.070f, 0.075f, 0.120f));
                nuitDuSky.SetColor("_Sol", new Color(0.020f, 0.020f, 0.030f));
                nuitDuSky.SetColor("_CouleurSoleil", new Color(0.25f, 0.27f, 0.35f));
                nuitDuSky.SetVector("_DirSoleil", new Vector3(-0.3f, 0.5f, 0.4f).normalized);
                nuitDuSky.SetFloat("_Couverture", 0.35f); // ce soir, le ciel est dégagé
                nuitDuSky.SetFloat("_Exposition", 0.55f);
                RenderSettings.skybox = nuitDuSky;
            }
            // Ambient lighting is rebuilt from the new skybox here, so this must come after the
            // skybox swap.
            DynamicGI.UpdateEnvironment();
            // Les sondes de réflexion reprennent le nouvel état du ciel.
            foreach (var probe in Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None))
                probe.RenderProbe();

            // The glows need the decor's glow material; without it the night gets darkness and a
            // lit stand but no floodlight points.
            if (decor != null && decor.lueur != null && parent != null)
                Lueurs(parent, decor.lueur);

            if (decor != null && parent != null)
                EclairerLaTribune(parent, decor);
            Luminosite.Appliquer();
        }

        /// <summary>Tribune et pavillon prévus pour la nuit : les matériaux sont prêts (DecorPiste),
        /// travées et panneaux ne s'en remplissent qu'au crépuscule.</summary>
        static void EclairerLaTribune(Transform parent, DecorPiste decor)
        {
            Echanger(parent, decor.verre, decor.verreNuit);
            Echanger(parent, decor.spots, decor.spotsNuit);
        }

        /// <summary>Le décor des choix (PisteDemo, course suivante) reste accroché à la scène de piste :
        /// il faut y reprendre le verre du jour dès que le joueur quitte la piste — sinon tribune
        /// et pavillon resteraient illuminés sur les menus.</summary>
        public static void RemettreLeJour(Transform parent, DecorPiste decor)
        {
            if (parent == null || decor == null) return;
            Echanger(parent, decor.verreNuit, decor.verre);
            Echanger(parent, decor.spotsNuit, decor.spots);
            // The lookup is by name, so it must match the name given in Lueurs. The true argument
            // also reaches inactive children.
            foreach (var ps in parent.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.name == "Lueurs des projecteurs")
                    PisteMaillage.Enlever(ps.gameObject);
            // Cleared last, so Nuit stays true until the decor has been handed back to day.
            Nuit = false;
        }

        static void Echanger(Transform parent, Material avant, Material apres)
        {
            if (avant == null || apres == null) return;
            foreach (var r in parent.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The array is a copy. It is only written back when a slot actually changed, which
                // avoids reassigning untouched renderers.
                var m = r.sharedMaterials;
                bool modifie = false;
                for (int i = 0; i < m.Length; i++)
                    if (m[i] == avant) { m[i] = apres; modifie = true; }
                if (modifie) r.sharedMaterials = m;
            }
        }

        /// <summary>Les lueurs des projecteurs et des lanternes : un point tiède à chaque position
        /// notée par PisteMaillage, émis une fois pour toutes sur un système de particules figé
        /// en simulation locale.</summary>
        static void Lueurs(Transform parent, Material lueur)
        {
            // Both lists must already be filled by PisteMaillage before this runs. With no
            // positions, nothing is created.
            int nb = PisteMaillage.Projecteurs.Count + PisteMaillage.Lanternes.Count;
            if (nb == 0) return;
            var go = new GameObject("Lueurs des projecteurs");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Clears anything the new system may have started, so that only the points emitted
            // below exist.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // A lifetime of a million seconds, with looping and emission off, keeps each glow
            // fixed for the whole race.
            main.startLifetime = 1e6f;
            // The budget is one particle per position plus a margin of 8, so no point is dropped.
            main.maxParticles = nb + 8;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = lueur;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.maxParticleSize = 5f; // garde-fou : jamais une boule
            // Play comes before the manual Emit calls, after the system has been configured.
            ps.Play();
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false, velocity = Vector3.zero, startLifetime = 1e6f };
            foreach (var m in PisteMaillage.Projecteurs)
            {
                emit.position = m;
                emit.startSize = 9f;
                emit.startColor = (Color32)new Color(1.00f, 0.96f, 0.88f, 1f);
                ps.Emit(emit, 1);
            }
            foreach (var m in PisteMaillage.Lanternes)
            {
                emit.position = m;
                emit.startSize = 1.6f;
                emit.startColor = (Color32)new Color(1.0f, 0.82f, 0.55f, 0.9f);
                ps.Emit(emit, 1);
            }
        }
    }
}
