/*
 * Drives one horse model: it dresses the body in a coat material and the saddle cloth with a
 * number cell, starts the animator at a phase offset, and then, on each call to Animer, sets the
 * clip speed from travel speed and gait. Initialiser must run first, since it looks up the limb,
 * neck and head bones and arms the culling switch. Once the animator has posed the skeleton, trot
 * limbs are exaggerated around a slowly tracked mean pose and the neck and head tilt by the
 * stretch amount. In play mode this happens in LateUpdate; in edit mode it happens at the end of
 * Animer, which also steps the animator by hand.
 */
using UnityEngine;

namespace LanmeRex.Jeu
{
    public sealed class ChevalAnime : MonoBehaviour
    {
        public Animator animateur;

        [Tooltip("Où s'accrochent les rênes, côté gauche et côté droit de la tête")]
        public Transform morsGauche, morsDroit;
        [Tooltip("Les anneaux de la sellette, où passent les rênes sur le dos")]
        public Transform anneauGauche, anneauDroit;
        [Tooltip("Le dessus de la croupe : les rênes passent au-dessus, jamais au travers")]
        public Transform croupe;

        [Tooltip("Les maillages qui portent la robe")]
        public Renderer[] corps = new Renderer[0];
        [Tooltip("Les robes possibles : bai, noir, gris…")]
        public Material[] robes = new Material[0];
        [Tooltip("Les deux côtés du tapis numéroté")]
        public Renderer[] tapis = new Renderer[0];

        private static readonly int EtatTrot = Animator.StringToHash("Trot");
        private static readonly int EtatGalop = Animator.StringToHash("Galop");
        [Tooltip("Durée d'une foulée de trot dans le clip, à vitesse normale (s)")]
        public float dureeFouleeTrot = 0.833f;
        [Tooltip("Durée d'une foulée de galop dans le clip, à vitesse normale (s)")]
        public float dureeFouleeGalop = 0.7f;

        /// <summary>
        /// Gait last sent to the animator; a change triggers one cross-fade.
        /// </summary>
        private bool _galop;
        /// <summary>
        /// Seconds of play time left before off-screen culling is relaxed.
        /// </summary>
        private float _economieDans;
        private float _allonge;  // 0 au repos … 1 cou déplié
        public void Numeroter(int numero)
        {
            if (tapis == null || tapis.Length == 0)
            {
                return;
            }

            // Les numéros 1 à 16 sont lus dans la texture 4 × 4 du tapis.
            int n = Mathf.Clamp(numero - 1, 0, 15);
            // The offset picks column n % 4 and row 3 - n / 4, counted from the bottom: number 6
            // gives n = 5 and offset (0.25, 0.5). Out-of-range numbers clamp to the first or last
            // cell.
            MaterialPropertyBlock bloc = new MaterialPropertyBlock();
            bloc.SetVector("_BaseMap_ST",
                new Vector4(0.25f, 0.25f,
                    (n % 4) * 0.25f, (3 - n / 4) * 0.25f));
            foreach (Renderer rendu in tapis)
            {
                if (rendu != null)
                {
                    rendu.SetPropertyBlock(bloc);
                }
            }
        }
        // Chaque cheval tire une robe de la pioche commune et décale sa
        // foulée de son chiffre.
        public void Initialiser(int robe, float decalage)
        {
            if (robes.Length > 0)
            {
                // A negative choice wraps by its absolute value: robe -5 with three coats picks
                // index 2.
                Material peau = robes[Mathf.Abs(robe) % robes.Length];
                foreach (Renderer rendu in corps)
                {
                    if (rendu == null)
                    {
                        continue;
                    }
                    // On échange toute matière trouvée parmi les robes d'origine,
                    // peu importe laquelle.
                    Material[] mats = rendu.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (System.Array.IndexOf(robes, mats[i]) >= 0)
                        {
                            mats[i] = peau;
                        }
                    }
                    // sharedMaterials hands back a copy, so the edited array must be assigned back
                    // for the swap to take effect.
                    rendu.sharedMaterials = mats;
                }
            }

            if (animateur == null)
            {
                return;
            }

            // The horse animates fully at first, even off screen, so the offset pose settles;
            // Animer relaxes culling once _economieDans runs out.
            animateur.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animateur.updateMode = AnimatorUpdateMode.Normal;
            ChercherOs();

            _economieDans = 2f;
            animateur.Rebind();
            // decalage is wrapped into the clip's normalised time, so 2.3 starts at 0.3 of the
            // stride; Update(0) applies that pose at once.
            animateur.Play(EtatTrot, 0, Mathf.Repeat(decalage, 1f));
            animateur.Update(0f);
        }

        // dtEdition n'est utilisé qu'en mode édition, où il n'y a pas de Time.deltaTime.
        public void Animer(double vitesse, bool galop, float dtEdition, bool attaque = false)
        {
            // En jeu : temps du jeu. En édition il n'y a
            // pas de Time.deltaTime, on prend le pas fourni par l'éditeur.
            float dt = Application.isPlaying ? Time.deltaTime : dtEdition;
            _vitesse = (float)vitesse;
            _auGalop = galop;
            // The stretch rises toward 1 only while attacking at the trot. Its rate is 1.5 per
            // second whenever attaque is set (about 0.67 s to full) and 1 per second otherwise.
            _allonge = Mathf.MoveTowards(_allonge,
                (attaque && !galop) ? 1f : 0f, dt * (attaque ? 1.5f : 1f));

            if (animateur == null)
            {
                return;
            }

            if (_economieDans > 0f && Application.isPlaying)
            {
                _economieDans -= Time.deltaTime;
                if (_economieDans <= 0f)
                {
                    // After two seconds of play, the animator stops writing transforms for horses
                    // whose renderers are not visible.
                    animateur.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                }
            }

            if (galop != _galop)
            {
                _galop = galop;
                // Since _galop starts false, a first call at the gallop also cross-fades.
                animateur.CrossFadeInFixedTime(galop ? EtatGalop : EtatTrot, 0.15f);
            }

            // Jamais à l'arrêt complet.
            float cadence = galop ? 1.6f + _vitesse * 0.03f : 1.15f + _vitesse * 0.085f;
            // Full stretch slows the stride by 14 %. For example, a trot at speed 10 gives 2.0,
            // then 1.72 at full stretch, and an animator speed of 1.72 × 0.833 ≈ 1.43.
            cadence *= Mathf.Lerp(1f, 0.86f, _allonge);
            // La foulée du clip doit durer autant que celle du parcours.
            animateur.speed = Mathf.Clamp(
                cadence * (galop ? dureeFouleeGalop : dureeFouleeTrot), 0.2f, 4f);

            // En mode édition, l'animateur n'avance pas tout seul : il faut lui passer le temps écoulé.
            if (!Application.isPlaying && dtEdition > 0f)
            {
                animateur.Update(dtEdition);
                GesteDeTrotteur(dtEdition);
                Allonger();
            }
        }

        /// <summary>
        /// This runs after the animator has posed the skeleton for the frame, so the edits land on
        /// fresh output.
        /// </summary>
        private void LateUpdate()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            GesteDeTrotteur(Time.deltaTime);
            Allonger();
        }

        private Transform[] _membres = new Transform[0];
        private float[] _amplitudes = new float[0];
        private static readonly string[] OsMembres =
        {
            "L UpperArm", "R UpperArm", "L Forearm", "R Forearm",
            "L Hand", "R Hand", "L Thigh", "R Thigh",
            "L Calf", "R Calf", "L HorseLink", "R HorseLink"
        };
        // Amplitude d'exagération par os.
        private static readonly float[] AmplitudesMembres =
        {
            1.28f, 1.28f, 1.42f, 1.42f, 1.3f, 1.3f, 1.2f, 1.2f, 1.3f, 1.3f,
            1.25f, 1.25f
        };
        /// <summary>
        /// _moyennes holds each limb's tracked mean rotation, and _ecrites holds the rotation last
        /// written, so the code can tell whether the animator has overwritten it since.
        /// </summary>
        private Quaternion[] _moyennes = new Quaternion[0];
        private Quaternion[] _ecrites = new Quaternion[0];

        private Transform[] _encolure = new Transform[0];
        private Transform _tete;
        private Quaternion[] _ecritesEncolure = new Quaternion[0];
        private Quaternion _ecriteTete;
        private bool _osCherches, _moyennesPretes;
        private float _vitesse;
        private bool _auGalop;

        private void ChercherOs()
        {
            if (_osCherches || animateur == null)
            {
                return;
            }

            // The flag is set before the search, so it runs only once even if no bone matches;
            // bones added later are never picked up.
            _osCherches = true;
            var membres = new System.Collections.Generic.List<Transform>();
            var encolure = new System.Collections.Generic.List<Transform>();
            var amplitudes = new System.Collections.Generic.List<float>();
            // Inactive children are included. A limb's index in OsMembres picks its amplitude,
            // keeping _amplitudes parallel to _membres.
            foreach (Transform os in animateur.GetComponentsInChildren<Transform>(true))
            {
                if (os.name == "Neck" || os.name == "Neck1" || os.name == "Neck2")
                {
                    encolure.Add(os);
                }
                else if (os.name == "Head")
                {
                    // If several bones are named Head, the last one found wins.
                    _tete = os;
                }
                int i = System.Array.IndexOf(OsMembres, os.name);
                if (i >= 0)
                {
                    membres.Add(os);
                    amplitudes.Add(AmplitudesMembres[i]);
                }
            }

            _encolure = encolure.ToArray();
            _ecritesEncolure = new Quaternion[_encolure.Length];

            _membres = membres.ToArray();
            _amplitudes = amplitudes.ToArray();
            _moyennes = new Quaternion[_membres.Length];
            _ecrites = new Quaternion[_membres.Length];
        }

        private void GesteDeTrotteur(float dt)
        {
            ChercherOs();
            if (_membres.Length == 0)
            {
                return;
            }

            // Aucune exagération au galop, pleine au trot rapide.
            float a = _auGalop ? 0f : Mathf.Clamp01((_vitesse - 5f) / 8f);
            // Lissage à constante de temps fixe, indépendant de la cadence d'images.
            float k = 1f - Mathf.Exp(-Mathf.Max(0f, dt) / 1.2f);
            // Exaggeration a: speed 9 gives 0.5, and speed 13 or more gives 1. At 60 frames per
            // second k is about 0.014, so the mean follows the pose over roughly 1.2 s.
            for (int i = 0; i < _membres.Length; i++)
            {
                Transform os = _membres[i];
                if (os == null)
                {
                    continue;
                }

                Quaternion brut = os.localRotation;
                // La moyenne s'ancre sur ce que l'animateur vient de produire.
                if (!_moyennesPretes || brut != _ecrites[i])
                {
                    // The first pass seeds the mean with the raw pose. Later passes skip bones
                    // still holding the written value, so a frame the animator did not update is
                    // not exaggerated twice.
                    _moyennes[i] = _moyennesPretes
                        ? Quaternion.Slerp(_moyennes[i], brut, k) : brut;

                    // Exagération par rapport à la moyenne.
                    float fact = 1f + (_amplitudes[i] - 1f) * a
                                 + 0.1f * _allonge * a;
                    // The offset from the mean is scaled by fact. A forearm with amplitude 1.42,
                    // at a = 1 with no stretch, turns a 10° swing into 14.2°; at a = 0 the raw
                    // pose passes through unchanged.
                    Quaternion delta = Quaternion.Inverse(_moyennes[i]) * brut;
                    Quaternion donne = _moyennes[i]
                        * Quaternion.SlerpUnclamped(Quaternion.identity, delta, fact);
                    os.localRotation = donne;
                    _ecrites[i] = donne;
                }
            }

            // From here on, only bones the animator has rewritten are touched.
            _moyennesPretes = true;
        }

        // L'encolure et la tête pivotent quand le cheval s'allonge à l'attaque.
        private void Allonger()
        {
            // Below 0.001 of stretch, nothing is tilted.
            if (_allonge <= 0.001f || animateur == null)
            {
                return;
            }

            // Les rotations s'appliquent en globale, autour de l'axe latéral du cheval.
            ChercherOs();
            Vector3 axe = transform.right;
            // At full stretch each neck bone turns 3° and the head turns −7° about the horse's
            // right axis. Because these are world rotations, a turn given to a parent also carries
            // into its children.
            for (int i = 0; i < _encolure.Length; i++)
            {
                Transform os = _encolure[i];
                // A bone still holding the rotation written last time was not reposed by the
                // animator, so it is left alone rather than turned again.
                if (os == null || os.localRotation == _ecritesEncolure[i])
                {
                    continue;
                }

                os.rotation = Quaternion.AngleAxis(3f * _allonge, axe) * os.rotation;
                _ecritesEncolure[i] = os.localRotation;
            }

            if (_tete != null && _tete.localRotation != _ecriteTete)
            {
                _tete.rotation = Quaternion.AngleAxis(
                    -7f * _allonge, axe) * _tete.rotation;
                _ecriteTete = _tete.localRotation;
            }
        }
    }
}
