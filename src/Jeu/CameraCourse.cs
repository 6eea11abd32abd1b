/*
 * Drives the race camera each frame after other scripts have run. LateUpdate reads the
 * view-cycling keys, runs the one-shot finish slow motion, reads free-look input, then calls
 * Placer with unscaled time so panning keeps moving while Time.timeScale is lowered. Placer takes
 * its shot from the podium first, then the finish slow motion, then the selected view. It smooths
 * position, aim and field of view exponentially unless a cut is needed, and applies them to the
 * transform and Camera. Awake builds a global post-processing Volume whose effects Placer drives
 * from speed and the straight-line ramp. Secousse, LigneDroite and LigneDroiteForcee are static
 * and shared with other code.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Caméra de course : plusieurs vues mutuellement exclusives avec lissage.
    /// Touches : C ou bouton Back/Select : vue suivante. Q/E ou glisser droit : regard libre.
    /// </summary>
    [RequireComponent(typeof(Camera)), DefaultExecutionOrder(1000)]
    public sealed class CameraCourse : MonoBehaviour
    {
        /// <summary>
        /// Source of the race, the followed runner, the phase and display positions; Placer does
        /// nothing while it, its race or its player is null.
        /// </summary>
        public CourseJeu course;
        public VueCourse vue = VueCourse.Proche;
        [Tooltip("Ralentir le temps quand le premier franchit le poteau")]
        public bool ralentiArrivee = true;
        /// <summary>
        /// Shake amount read every frame; above 0.01 it replaces the straight-line drift with a
        /// three-axis Perlin jitter scaled by 0.012, or by 0.03 in the Sulky view.
        /// </summary>
        public static float Secousse;
        /// <summary>
        /// Cycle order used by Suivante; with eleven entries, stepping wraps from the last view
        /// back to the first.
        /// </summary>
        public static readonly VueCourse[] Ordre =
        {
            VueCourse.Proche, VueCourse.Poursuite, VueCourse.Large, VueCourse.Peloton,
            VueCourse.Helico, VueCourse.Profil, VueCourse.Face, VueCourse.Sulky,
            VueCourse.Tele, VueCourse.Tribune, VueCourse.Realisation
        };
        /// <summary>Forçage (-1 = automatique).</summary>
        public static float LigneDroiteForcee = -1f;
        const float ChampDeBase = 55f;
        /// <summary>
        /// Seconds each rotating Realisation shot lasts before Realiser moves to the next of its
        /// four shots.
        /// </summary>
        const float DureePlan = 7f;
        /// <summary>
        /// Time scale applied during the finish slow motion, and only in offline races.
        /// </summary>
        const float VitesseRalenti = 0.25f;
        Camera _camera;
        /// <summary>
        /// Smoothed position and aim point actually applied to the transform; a cut sets them
        /// directly.
        /// </summary>
        Vector3 _pos, _vise;
        /// <summary>
        /// False until the first placement, so the first frame snaps instead of lerping from the
        /// world origin.
        /// </summary>
        bool _pret;
        /// <summary>
        /// Previous frame's view and shot id; when either differs from the current one, Placer cuts
        /// instead of smoothing.
        /// </summary>
        VueCourse _vueAvant;
        /// <summary>
        /// Unscaled seconds spent on the current Realisation shot, whose index 0..3 is kept in
        /// _plan.
        /// </summary>
        float _horlogePlan;
        int _plan;
        int _planAvant = -1;
        /// <summary>
        /// Smoothed vertical field of view in degrees, before ChampPourEcran corrects it for the
        /// screen aspect.
        /// </summary>
        float _champ = ChampDeBase;
        /// <summary>
        /// Lets GererRalenti detect a new race and re-arm the one-shot slow motion tracked by
        /// _ralentiFait.
        /// </summary>
        Course _courseSuivie;
        bool _ralentiFait;
        /// <summary>
        /// True while the fixed finish shot is active; MontrerRalenti can also set it from outside.
        /// </summary>
        bool _enRalenti;
        /// <summary>
        /// Last followed runner; when the target changes, Placer snaps to the new one.
        /// </summary>
        Coureur _suiviAvant;
        /// <summary>
        /// Team whose driver head was last passed to MasquerTete, kept so its head can be shown
        /// again when the target changes.
        /// </summary>
        ChevalProvisoire _attelageMasque;
        /// <summary>
        /// Real seconds since slow motion began, compared with the 2.5 s online or 4.5 s offline
        /// limit.
        /// </summary>
        float _ralentiDepuis;
        /// <summary>
        /// Overrides created in Awake; _flou stays null on WebGL and mobile, so each one is
        /// null-checked before use.
        /// </summary>
        MotionBlur _flou;
        Vignette _vignette;
        ChromaticAberration _aberration;
        LensDistortion _distorsion;
        /// <summary>
        /// Computed straight-line ramp between 0 and 1, before LigneDroiteForcee and the podium
        /// ceremony adjust the published value.
        /// </summary>
        float _ligneDroite;
        /// <summary>Part de la montée en ligne droite (0 lointaine, 1 proche).</summary>
        public static float LigneDroite;
        float _lacet, _tangage;       // regard libre (degrés)
        float _repos;                  // secondes sans action sur le regard
        /// <summary>Position des yeux du driver dans le repère de l'attelage.</summary>
        Vector3 _yeux;
        /// <summary>
        /// False means the next Sulky frame copies the eye position instead of lerping from a stale
        /// one.
        /// </summary>
        bool _yeuxPrets;
        /// <summary>
        /// Fetched lazily in LateUpdate so post-processing can be switched each frame.
        /// </summary>
        UniversalAdditionalCameraData _donneesCamera;

        /// <summary>
        /// Keeps the horizontal field of view of a 16:9 screen. Example: 55° at 4:3 gives a
        /// half-horizontal angle of atan(tan 27.5° × 1.778) ≈ 42.8°, then 2·atan(tan 42.8° / 1.333)
        /// ≈ 69.5° vertical, which is under the 100° cap.
        /// </summary>
        static float ChampPourEcran(float champ, float aspect)
        {
            // Les champs sont pensés pour l'écran 16/9 : sur un écran plus étroit,
            // le champ horizontal est conservé et le vertical grandit.
            const float rapport = 16f / 9f;
            // A zero or negative aspect, or any aspect from about 1.742 (98% of 16:9) upward,
            // returns the value unchanged, so wide screens are never narrowed.
            if (aspect <= 0f || aspect >= rapport * 0.98f) return champ;
            float demiHorizontal = Mathf.Atan(Mathf.Tan(champ * 0.5f * Mathf.Deg2Rad) * rapport);
            return Mathf.Min(2f * Mathf.Atan(Mathf.Tan(demiHorizontal) / aspect) * Mathf.Rad2Deg, 100f);
        }

        /// <summary>
        /// A Sulky view reads JOCKEY in a mounted race, and any value not matched falls through to
        /// POURSUITE.
        /// </summary>
        public static string Nom(VueCourse v, bool monte)
            => v == VueCourse.Tele ? "TÉLÉ" : v == VueCourse.Sulky ? (monte ? "JOCKEY" : "SULKY")
             : v == VueCourse.Realisation ? "RÉALISATION" : v == VueCourse.Peloton ? "PELOTON"
             : v == VueCourse.Helico ? "HÉLICO" : v == VueCourse.Profil ? "PROFIL"
             : v == VueCourse.Tribune ? "TRIBUNE" : v == VueCourse.Face ? "DE FACE"
             : v == VueCourse.Proche ? "PROCHE" : v == VueCourse.Large ? "LARGE" : "POURSUITE";

        /// <summary>
        /// Steps through Ordre by sens and wraps both ways: from index 0 with sens -1, ((-1 % 11) +
        /// 11) % 11 = 10 selects the last view.
        /// </summary>
        public void Suivante(int sens)
        {
            int i = System.Array.IndexOf(Ordre, vue);
            // A view absent from Ordre is treated as the first entry.
            if (i < 0) i = 0;
            vue = Ordre[((i + sens) % Ordre.Length + Ordre.Length) % Ordre.Length];
        }

        void Awake()
        {
            _camera = GetComponent<Camera>();
            // Le menu choisit la vue de départ.
            if (Application.isPlaying) vue = (VueCourse)Mathf.Clamp(Reglages.CameraDepart, 0, 10);
            QualiteAdaptative.DistancesDeRendu(_camera);
            // Anti-crénelage : MSAA + SMAA sur ordinateur, FXAA sur mobile et WebGL.
            bool mobile = Application.platform == RuntimePlatform.WebGLPlayer || Application.isMobilePlatform;
            _camera.allowMSAA = !mobile;
            var urp = _camera.GetUniversalAdditionalCameraData();
            urp.antialiasing = mobile ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            urp.antialiasingQuality = mobile ? AntialiasingQuality.Low : AntialiasingQuality.High;
            // Forced on here; LateUpdate then sets it every frame from
            // QualiteAdaptative.EffetsAutorises.
            urp.renderPostProcessing = true;
            // Profile built at runtime, so no effect shows until Placer animates the intensities
            // from their zero start.
            var profil = UnityEngine.ScriptableObject.CreateInstance<VolumeProfile>();

            _vignette = profil.Add<Vignette>(true);
            _vignette.intensity.Override(0f);
            _vignette.smoothness.Override(0.45f);
            _aberration = profil.Add<ChromaticAberration>(true);
            _aberration.intensity.Override(0f);
            _distorsion = profil.Add<LensDistortion>(true);
            _distorsion.intensity.Override(0f);
            _distorsion.scale.Override(1f);
            // Motion blur is added only on non-mobile, non-WebGL platforms.
            if (!Application.isMobilePlatform && !mobile)
            {
                _flou = profil.Add<MotionBlur>(true);
                _flou.intensity.Override(0f);
                _flou.quality.Override(MotionBlurQuality.Low);
            }

            // Global volume at priority 10, parented to the camera so it is destroyed along with
            // it.
            var volumeEffets = new GameObject("Effets de course").AddComponent<Volume>();
            volumeEffets.transform.SetParent(transform, false);
            volumeEffets.isGlobal = true;
            volumeEffets.priority = 10;
            volumeEffets.sharedProfile = profil;
        }

        /// <summary>
        /// Sets the flag only and leaves Time.timeScale alone; GererRalenti still counts the
        /// timeout while the flag is set.
        /// </summary>
        public void MontrerRalenti(bool oui) => _enRalenti = oui;

        void OnDisable()
        {
            // Ne pas laisser le temps ralenti derrière soi.
            if (_enRalenti) Time.timeScale = 1f;
            _enRalenti = false;
        }

        void LateUpdate()
        {
            if (_donneesCamera == null && _camera != null) _donneesCamera = _camera.GetUniversalAdditionalCameraData();
            if (_donneesCamera != null) _donneesCamera.renderPostProcessing = QualiteAdaptative.EffetsAutorises;

            // Shortcuts are ignored while a text field has focus; Shift+C steps backwards.
            var kb = ChampTexte.Saisie ? null : Keyboard.current;
            if (kb != null && kb.cKey.wasPressedThisFrame) Suivante(kb.shiftKey.isPressed ? -1 : 1);
            var manette = Gamepad.current;
            if (manette != null && manette.selectButton.wasPressedThisFrame) Suivante(1); // Back/Share

            // Slow motion is decided before placement so the fixed finish shot appears in the same
            // frame.
            GererRalenti();

            // Le regard et la position suivent l'horloge RÉELLE (non ralentie) :
            // sinon un panoramique en cours se fige pendant le ralenti d'arrivée.
            float dt = Time.unscaledDeltaTime;
            LireRegard(dt);
            Placer(dt, false);
        }

        /// <summary>Ralentit le temps quand le premier franchit le poteau
        /// (hors ligne seulement).</summary>
        void GererRalenti()
        {
            Course lc = course != null ? course.LaCourse : null;
            if (lc != _courseSuivie)
            {
                _courseSuivie = lc;
                _ralentiFait = false;
                if (_enRalenti) { Time.timeScale = 1f; _enRalenti = false; }
            }
            if (lc == null || !ralentiArrivee || !Application.isPlaying) return;
            double tete = PositionTete(lc, out _);
            var joueur = course.Joueur;
            // Spectateur ou course regardée : c'est la tête de la course qui compte.
            double proue;
            // The distance that triggers slow motion. It is the leader for spectators and watched
            // races, double.MinValue for a disqualified player so it never fires, 20 m past the
            // post once the player has finished, and otherwise the player's displayed position.
            if (joueur == null || course.Spectateur || course.Regarde) proue = tete;
            else if (joueur.Disqualifie) proue = double.MinValue;
            else if (joueur.Fini >= 0) proue = lc.Distance + 20;
            else { course.Affiche(joueur, out double xj, out _, out _); proue = xj; }
            // Fires once per race, 14 m before the finish and only during the running phase. Only
            // offline races lower the time scale; online races get the fixed shot at normal speed.
            if (!_ralentiFait && course.Phase == PhaseCourse.Course && proue >= lc.Distance - 14)
            {
                _ralentiFait = true;
                _enRalenti = true; _ralentiDepuis = 0f;
                if (!course.EnLigne) Time.timeScale = VitesseRalenti;
            }
            // Fin du ralenti : poteau dépassé ou délai écoulé.
            if (_enRalenti)
            {
                _ralentiDepuis += Time.unscaledDeltaTime;
                // Ends once proue is 12 m past the post, or after 4.5 real seconds offline and 2.5
                // s online.
                if (proue > lc.Distance + 12 || _ralentiDepuis > (course.EnLigne ? 2.5f : 4.5f)) { Time.timeScale = 1f; _enRalenti = false; }
            }
        }

        /// <summary>Tête du peloton, et centre du groupe de tête (coureurs à moins de 30 m).</summary>
        double PositionTete(Course c, out double centre)
        {
            // Two passes: the first finds the farthest non-disqualified runner, the second
            // averages those within 30 m of it. Runners at 1000, 985 and 960 give a head of 1000
            // and a centre of 992.5; with no eligible runner, both stay at double.MinValue.
            double tete = double.MinValue; double somme = 0; int n = 0;
            foreach (var k in c.Coureurs) if (!k.Disqualifie)
                {
                    course.Affiche(k, out double x, out _, out _);
                    if (x > tete) tete = x;
                }
            foreach (var k in c.Coureurs) if (!k.Disqualifie)
                {
                    course.Affiche(k, out double x, out _, out _);
                    if (x > tete - 30) { somme += x; n++; }
                }
            centre = n > 0 ? somme / n : tete;
            return tete;
        }

        /// <summary>Place la caméra. <paramref name="immediat"/> saute le lissage.</summary>
        public void Placer(float dt, bool immediat)
        {
            // The target is the followed runner, or the player when none is set; a change of
            // target forces an immediate placement.
            if (course == null || course.LaCourse == null || course.Joueur == null) return;
            if (_camera == null) _camera = GetComponent<Camera>();
            Piste p = course.LaPiste;
            Coureur cible = course.Suivi ?? course.Joueur;
            if (cible != _suiviAvant) { _suiviAvant = cible; immediat = true; }
            course.Affiche(cible, out double x, out double zc, out _);
            // Absolute track abscissa: the runner's race distance offset by the track start S0.
            double s = p.S0 + x;
            Vector3 cheval = PisteMaillage.Monde(p, s, zc, 0);
            Vector3 avant = PisteMaillage.Orientation(p, s, zc) * Vector3.forward;

            // Speed is normalised against 13, and stamina is mapped so 22% gives 0 and 42% gives
            // 1. pousse ramps from 0 at 78% of that speed to 1 at 94%.
            float vitesse = Mathf.Clamp01((float)cible.V / 13f);
            float endurance = Mathf.Clamp01(((float)(cible.Stamina / 100d) - 0.22f) / 0.20f);
            float pousse = Mathf.Clamp01((vitesse - 0.78f) / 0.16f);          // vrai galop lancé
            bool attaque = cible.ModeCourse == Mode.Attaque && course.Phase == PhaseCourse.Course;
            var laCourse = course.LaCourse;
            float approche = 0f;
            if (laCourse != null && course.Phase == PhaseCourse.Course && cible.Fini < 0 && !cible.Disqualifie)
            {
                // Grows over the last 500 to 350 m: 400 m out gives (500 − 400) / 150 ≈ 0.67,
                // times pousse and endurance. Attack mode raises it to at least 0.55 of those two
                // factors.
                approche = Mathf.Clamp01((float)((500d - (laCourse.Distance - x)) / 150d)) * pousse * endurance;
                if (attaque) approche = Mathf.Max(approche, 0.55f * pousse * endurance);
            }
            // Snaps on immediate placement; otherwise it moves at 1.2 per second, so going from 0
            // to 1 takes about 0.83 s.
            _ligneDroite = immediat ? approche
                         : Mathf.MoveTowards(_ligneDroite, approche, dt * 1.2f);
            // Any value of 0 or more overrides the computed ramp.
            if (LigneDroiteForcee >= 0f) _ligneDroite = LigneDroiteForcee;
            // The podium ceremony zeroes the straight-line effects, both here and in the static
            // LigneDroite.
            float ligneAffichee = PodiumArrivee.EnCeremonie ? 0f : _ligneDroite;
            LigneDroite = ligneAffichee;

            int plan = -1;
            Vector3 pos, vise;
            // douceur is the smoothing rate, and 0 snaps every frame. plan stays -1 for ordinary
            // views, is 100 for finish slow motion and 200 for the podium, and otherwise takes
            // Realiser's return value.
            float douceur = 6f, champ = ChampDeBase;
            if (PodiumArrivee.Plan(out pos, out vise, out champ))
            { douceur = 0f; plan = 200; }
            else
            if (_enRalenti)
            {
                // Ralenti d'arrivée : plan fixe sur le poteau.
                pos = PisteMaillage.MondeMetres(p, p.SFin - 10, -13.2, 5.5);
                vise = PisteMaillage.MondeMetres(p, p.SFin + 1, 5, 0.8);
                douceur = 0f; plan = 100; champ = 36f;
            }
            else
                switch (vue)
                {
                    case VueCourse.Tele:
                        Travelling(p, s, cheval, avant, out pos, out vise); douceur = 3.5f;
                        break;

                    case VueCourse.Sulky:
                        {
                            // The eyes sit slightly ahead of and above the driver's head, or fall
                            // back to a fixed offset behind the horse when there is no team or
                            // head.
                            var att = course.AttelageDe(cible);
                            var teteDriver = att != null ? att.TeteDriver : null;
                            Vector3 repereAvant = att != null ? att.Repere.forward : avant;
                            Vector3 avantPlat = repereAvant; avantPlat.y = 0;
                            avantPlat = avantPlat.sqrMagnitude > 1e-4f ? avantPlat.normalized : avant;
                            Vector3 yeuxMonde = teteDriver != null
                                ? teteDriver.position + avantPlat * 0.12f + Vector3.up * 0.15f
                                : cheval - avant * 2.4f + Vector3.up * 2.05f;
                            // Position lissée dans le repère de l'attelage : la caméra
                            // suit l'attelage sans hocher avec lui.
                            var repereYeux = att != null ? att.Repere : null;
                            if (repereYeux != null)
                            {
                                // Smoothing in the team's local frame at rate 14 filters head
                                // bobbing while the view still moves with the team.
                                Vector3 depuisRepere = repereYeux.InverseTransformPoint(yeuxMonde);
                                _yeux = immediat || !_yeuxPrets ? depuisRepere
                                      : Vector3.Lerp(_yeux, depuisRepere, 1f - Mathf.Exp(-dt * 14f));
                                _yeuxPrets = true;
                                pos = repereYeux.TransformPoint(_yeux);
                            }
                            else
                            {
                                _yeuxPrets = false;
                                pos = yeuxMonde;
                            }
                            Vector3 flancDroit = Vector3.Cross(Vector3.up, avantPlat);
                            // Pitched down by 15° minus the free-look pitch around the right-hand
                            // axis, then turned by the free-look yaw.
                            Vector3 visee = Quaternion.AngleAxis(_lacet, Vector3.up) * (Quaternion.AngleAxis(15f - _tangage, flancDroit) * avantPlat);
                            vise = pos + visee * 10f;
                            // Léger tremblement selon la vitesse.
                            float tTremblement = Time.time * 17f;
                            pos += new Vector3(Mathf.PerlinNoise(tTremblement, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, tTremblement) - 0.5f, 0) * (0.02f * vitesse);
                            douceur = 0f;
                            // Widens from 66° with speed, attack and the ramp, reaching 66 + 5 + 4
                            // + 10 = 85° when all are at full.
                            champ = 66f + 5f * vitesse + (attaque ? 4f : 0f) + 10f * ligneAffichee;
                        }
                        break;

                    case VueCourse.Realisation:
                        plan = Realiser(p, dt, cheval, avant, s, out pos, out vise, out douceur, out champ);
                        break;

                    case VueCourse.Peloton:
                        // Lateral offset in metres, from the lane value zc times the lane width.
                        double baseM = zc * p.LargeurLigne;
                        // The camera stays at most 2 m beyond the outer edge of the track.
                        pos = PisteMaillage.MondeMetres(p, s - 17, System.Math.Min(baseM + 11, PisteMaillage.BordExterieur(p) + 2), 10);
                        vise = PisteMaillage.MondeMetres(p, s + 6, baseM + 1.5, 1);
                        douceur = 4f;
                        champ = ChampDeBase + 5f * vitesse;
                        break;

                    case VueCourse.Helico:
                        double baseH = zc * p.LargeurLigne;
                        pos = PisteMaillage.MondeMetres(p, s - 10, baseH + 3, 38);
                        vise = PisteMaillage.MondeMetres(p, s + 12, baseH + 1, 0);
                        douceur = 3f;
                        champ = 48f;
                        break;

                    case VueCourse.Profil:
                        double rangB = zc * p.LargeurLigne;
                        // Lateral offset is 8.5 m toward the negative side of the runner, but
                        // never greater than -5.2.
                        pos = PisteMaillage.MondeMetres(p, s + 1.0, System.Math.Min(rangB - 8.5, -5.2), 3);
                        vise = PisteMaillage.MondeMetres(p, s + 0.3, rangB, 1.1);
                        douceur = 6f; champ = 50f;
                        break;

                    case VueCourse.Face:
                        double rangF = zc * p.LargeurLigne;
                        pos = PisteMaillage.MondeMetres(p, s + 14, rangF + 2, 4.2);
                        vise = PisteMaillage.MondeMetres(p, s - 8, rangF, 1);
                        douceur = 6f; champ = ChampDeBase;
                        break;

                    case VueCourse.Tribune:
                        pos = PisteMaillage.MondeMetres(p, p.SFin - 60, PisteMaillage.BordExterieur(p) + 12, 11);
                        vise = cheval + Vector3.up * 1.2f;
                        float dists = Mathf.Max(1f, Vector3.Distance(pos, vise));
                        // Frames a subject about 20 m wide: at 115 m, 2·atan(10/115) ≈ 9.9°, kept
                        // within 5..55°.
                        champ = Mathf.Clamp((2f * Mathf.Atan(10f / dists) * Mathf.Rad2Deg), 5f, ChampDeBase);
                        douceur = 4f;
                        break;

                    case VueCourse.Proche:
                        {
                            // Orbits behind the horse by the free-look yaw; a full ramp pulls it
                            // in from 5.4 to 3.6 m and lowers it. The look-ahead scales with
                            // cos(yaw) and reaches 0 from 90° onward, so the aim falls back onto
                            // the horse.
                            Quaternion yaw = Quaternion.AngleAxis(_lacet, Vector3.up);
                            pos = cheval + yaw * (-avant * (5.4f - 1.8f * ligneAffichee)) + Vector3.up * (2.15f - 0.55f * ligneAffichee + _tangage * 0.06f);
                            vise = cheval + Vector3.up * (1.3f - 0.15f * ligneAffichee) + yaw * avant * (6f * Mathf.Max(0f, Mathf.Cos(_lacet * Mathf.Deg2Rad)));
                            douceur = 6f;
                            champ = ChampDeBase + 8f * vitesse + (attaque ? 5f : 0f) + 14f * ligneAffichee;
                        }
                        break;

                    case VueCourse.Large:
                        {
                            // Poursuite avec recul, plus haute.
                            Quaternion yaw = Quaternion.AngleAxis(_lacet, Vector3.up);
                            pos = cheval + yaw * (-avant * (12f - 5.5f * ligneAffichee)) + Vector3.up * (4.4f - 2.1f * ligneAffichee + _tangage * 0.08f);
                            vise = cheval + Vector3.up * 1.1f + yaw * avant * (10f * Mathf.Max(0f, Mathf.Cos(_lacet * Mathf.Deg2Rad)));
                            douceur = 5f;
                            champ = ChampDeBase + 6f * vitesse + (attaque ? 4f : 0f) + 14f * ligneAffichee;
                        }
                        break;

                    default: // Poursuite, derrière-dessus orbitée
                        {
                            Quaternion yaw = Quaternion.AngleAxis(_lacet, Vector3.up);
                            pos = cheval + yaw * (-avant * (7.4f - 2.4f * ligneAffichee)) + Vector3.up * (2.85f - 0.9f * ligneAffichee + _tangage * 0.07f);
                            vise = cheval + Vector3.up * 1.2f + yaw * avant * (7.5f * Mathf.Max(0f, Mathf.Cos(_lacet * Mathf.Deg2Rad)));
                            douceur = 5.5f;
                            champ = ChampDeBase + 7f * vitesse + (attaque ? 4f : 0f) + 14f * ligneAffichee;
                        }
                        break;
                }

            // Serrage de ligne droite pour les vues qui ne le gèrent pas elles-mêmes.
            if (plan < 100 && vue != VueCourse.Tele && vue != VueCourse.Proche
             && vue != VueCourse.Large && vue != VueCourse.Sulky && vue != VueCourse.Tribune
             && vue != VueCourse.Helico)
                champ += 8f * ligneAffichee;

            // Transition franche au changement de vue, de plan ou de cible.
            if (immediat || !_pret || vue != _vueAvant || plan != _planAvant || douceur <= 0f)
            { _pos = pos; _vise = vise; _pret = true;
              // The field of view is reset only for immediate placement or a view or shot change;
              // a frame with zero douceur alone keeps easing it.
              if (immediat || vue != _vueAvant || plan != _planAvant) _champ = champ;
            }
            else
            {
                // Frame-rate-independent smoothing, with the aim following twice as fast as the
                // position. At douceur 6 and dt 1/60, each frame closes 1 − e^(−0.1) ≈ 9.5% of the
                // position gap.
                _pos = Vector3.Lerp(_pos, pos, 1f - Mathf.Exp(-dt * douceur));
                _vise = Vector3.Lerp(_vise, vise, 1f - Mathf.Exp(-dt * douceur * 2f));
            }
            _vueAvant = vue; _planAvant = plan;
            // Eases at rate 3 every frame; after a reset it is already equal to the target.
            _champ = Mathf.Lerp(_champ, champ, 1f - Mathf.Exp(-dt * 3f));
            _camera.fieldOfView = ChampPourEcran(_champ, _camera.aspect);
            // En vue Sulky, la tête du driver est masquée.
            bool sulkyVueSiege = vue == VueCourse.Sulky && !_enRalenti;
            var attSiege = course.AttelageDe(cible);
            // Shows the previous team's head again before switching, so at most the current team's
            // driver stays hidden.
            if (_attelageMasque != null && _attelageMasque != attSiege) _attelageMasque.MasquerTete(false);
            _attelageMasque = attSiege;
            if (attSiege != null) attSiege.MasquerTete(sulkyVueSiege);
            // Near plane moves to 3 cm in the seat view so geometry close to the eyes is not
            // clipped.
            _camera.nearClipPlane = sulkyVueSiege ? 0.03f : 0.15f;

            // Dérive de captation en ligne droite.
            Vector3 derive = Vector3.zero;
            // Amplitude scales with the ramp; at full ramp the offset is roughly ±0.05 m, or ±0.03
            // m in Sulky.
            if (ligneAffichee > 0.01f)
            {
                float t = Time.time * 31f;
                float amp = ligneAffichee * (vue == VueCourse.Sulky ? 0.03f : 0.05f);
                derive += new Vector3(Mathf.PerlinNoise(t, 1.3f) - 0.5f, Mathf.PerlinNoise(2.1f, t) - 0.5f, 0) * (2f * amp);
            }
            // La secousse remplace la dérive.
            if (Secousse > 0.01f)
            {
                float t2 = Time.time * 23f;
                float amp = Secousse * (vue == VueCourse.Sulky ? 0.03f : 0.012f);
                derive = new Vector3(Mathf.PerlinNoise(t2, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, t2) - 0.5f, Mathf.PerlinNoise(t2, t2 * 0.5f) - 0.5f) * (2f * amp);
            }
            transform.position = _pos + derive;
            // The drift shifts only the position; the rotation uses the smoothed points without
            // it.
            transform.rotation = Quaternion.LookRotation(_vise - _pos, Vector3.up);

            // Close views blur with speed and ramp, the others from a 0.05 base; blur is zero
            // whenever QualiteAdaptative disallows it.
            if (_flou != null) _flou.intensity.value = !QualiteAdaptative.FlouAutorise ? 0f :
                vue == VueCourse.Sulky || vue == VueCourse.Tele
                || vue == VueCourse.Proche || vue == VueCourse.Large
                  ? 0.25f * vitesse + 0.45f * ligneAffichee
                  : 0.05f + 0.3f * ligneAffichee;
            // 0.12 at rest, 0.32 in attack and up to 0.46 at full ramp, eased at rate 4 unless the
            // placement is immediate.
            float vignette = Mathf.Max(attaque ? 0.32f : 0.12f, 0.46f * ligneAffichee);
            if (_vignette != null) _vignette.intensity.value = immediat ? vignette
                : Mathf.Lerp(_vignette.intensity.value, vignette, 1f - Mathf.Exp(-dt * 4f));
            if (_aberration != null) _aberration.intensity.value = 0.55f * ligneAffichee;
            if (_distorsion != null)
            {
                _distorsion.intensity.value = 0.22f * ligneAffichee;
                _distorsion.scale.value = 1f + 0.08f * ligneAffichee;
            }
        }

        /// <summary>Regard libre : clavier, souris, manette et écran tactile.</summary>
        void LireRegard(float dt)
        {
            // Records whether any input touched the look this frame; after 0.4 s without input,
            // both angles ease back toward 0.
            bool actif = false;
            var kb = ChampTexte.Saisie ? null : Keyboard.current;
            float lacetCible = 0f;
            if (kb != null)
            {
                if (kb.qKey.isPressed) lacetCible -= 1;
                if (kb.eKey.isPressed) lacetCible += 1;
            }
            if (lacetCible != 0f)
            {
                // Q/E steers yaw toward ±100° rather than adding to it, so holding a key settles
                // on a steady angle.
                _lacet = Mathf.Lerp(_lacet, lacetCible * 100f, 1f - Mathf.Exp(-dt * 7f));
                actif = true;
            }
            var souris = Mouse.current;
            if (souris != null && souris.rightButton.isPressed)
            {
                Vector2 d = souris.delta.ReadValue();
                // Right-button drag adds 0.25° of yaw per unit of delta and subtracts 0.15° of
                // pitch, so pitch moves against the vertical drag.
                _lacet += d.x * 0.25f; _tangage -= d.y * 0.15f; actif = true;
            }
            var manette = Gamepad.current;
            if (manette != null)
            {
                Vector2 r = manette.rightStick.ReadValue();
                // Dead zone: a stick magnitude under 0.2 is ignored; above it, yaw heads toward
                // ±110° and pitch toward ±25°.
                if (r.sqrMagnitude > 0.04f)
                {
                    _lacet = Mathf.Lerp(_lacet, r.x * 110f, 1f - Mathf.Exp(-dt * 8f));
                    _tangage = Mathf.Lerp(_tangage, r.y * 25f, 1f - Mathf.Exp(-dt * 8f));
                    actif = true;
                }
            }
            var ecran = Touchscreen.current;
            if (ecran != null)
            {
                foreach (var doigt in ecran.touches)
                    if (doigt.press.isPressed && doigt.startPosition.ReadValue().y > Screen.height * 0.55f)
                    {
                        _lacet += doigt.delta.ReadValue().x * 0.2f; actif = true;
                    }
            }
            if (actif) _repos = 0f; else { _repos += dt; if (_repos > 0.4f) { _lacet = Mathf.Lerp(_lacet, 0, 1f - Mathf.Exp(-dt * 3f)); _tangage = Mathf.Lerp(_tangage, 0, 1f - Mathf.Exp(-dt * 3f)); } }
            // Hard limits on the look angles, whatever the input source.
            _lacet = Mathf.Clamp(_lacet, -120f, 120f);
            _tangage = Mathf.Clamp(_tangage, -25f, 30f);
        }

        /// <summary>Travelling télévision : caméra en hauteur à l'intérieur de la piste,
        /// un peu derrière le cheval.</summary>
        void Travelling(Piste p, double s, Vector3 cheval, Vector3 avant,
                        out Vector3 pos, out Vector3 vise)
        {
            // Sits above a point 4 m behind the horse and 19.2 m to the negative lateral side, 12
            // m above the horse's height.
            Vector3 aplomb = PisteMaillage.MondeMetres(p, s - 4, -19.2, 0);
            pos = new Vector3(aplomb.x, cheval.y + 12, aplomb.z);

            // Visée devant le cheval.
            vise = cheval + Vector3.up * 1.2f + avant * 6;
        }

        /// <summary>Réalisateur télé : plans variés qui tournent toutes les
        /// <see cref="DureePlan"/> secondes, et plan fixe au poteau à l'approche de l'arrivée.</summary>
        int Realiser(Piste p, float dt, Vector3 cheval, Vector3 avant, double sJoueur,
                     out Vector3 pos, out Vector3 vise, out float douceur, out float champ)
        {
            // Frames the centre of the leading group rather than the followed runner, except for
            // shot 3.
            var laCourse = course.LaCourse;
            PositionTete(laCourse, out double centre);
            double sCentre = p.S0 + centre;
            Vector3 chevalTete = PisteMaillage.Monde(p, sCentre, 3, 0);
            Vector3 avantCourse = PisteMaillage.Orientation(p, sCentre, 0) * Vector3.forward;
            champ = ChampDeBase;
            douceur = 2.5f;

            // Plan fixe au poteau dans les 350 derniers mètres du groupe de tête.
            if (course.Phase == PhaseCourse.Course
                && centre > laCourse.Distance - 350 && centre < laCourse.Distance - 5)
            {
                // Fixed post shot, returned as id 10 so that entering or leaving it cuts. It
                // narrows as the group closes in: 50° at 350 m out, 37° at 175 m and about 24° at
                // the post.
                pos = PisteMaillage.MondeMetres(p, p.SFin + 18, -7.2, 5);
                vise = chevalTete + Vector3.up * 1.2f;
                champ = Mathf.Lerp(24f, 50f, Mathf.Clamp01((float)((laCourse.Distance - centre) / 350)));
                douceur = 0f;
                return 10;
            }

            // The shot clock runs only outside the post shot; every 7 s the index goes 0, 1, 2, 3
            // and back to 0.
            _horlogePlan += dt;
            if (_horlogePlan > DureePlan) { _horlogePlan = 0f; _plan = (_plan + 1) % 4; }
            switch (_plan)
            {
                case 1:
                    pos = PisteMaillage.MondeMetres(p, sCentre - 20, -25.2, 22);
                    vise = chevalTete;
                    champ = 42f;
                    break;
                case 2:
                    pos = PisteMaillage.MondeMetres(p, sCentre + 55, -4.2, 3.2);
                    vise = chevalTete + Vector3.up * 1.2f;
                    champ = 34f; douceur = 1.5f;
                    break;
                case 3:
                    // Chase shot on the followed runner, not on the group centre.
                    pos = cheval - avant * 16 + Vector3.up * 8;
                    vise = cheval + avant * 14;
                    break;
                default:
                    Travelling(p, sCentre, chevalTete, avantCourse, out pos, out vise);
                    break;
            }
            // The returned index becomes plan, so each rotation cuts in Placer instead of gliding.
            return _plan;
        }
    }
}
