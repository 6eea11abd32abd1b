using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La bande son de la course, en direct sur la simulation : chaque son
    /// correspond à ce que font les chevaux. Les sabots épousent le rythme de
    /// chaque foulée (y compris celle d'un cheval fautif, qui sonne à
    /// contretemps), le souffle monte avec la fatigue et l'attaque, la foule
    /// gronde près de la tribune et dans la ligne droite, et le peloton
    /// se fait entendre quand il y a des chevaux autour.
    /// </summary>
    [RequireComponent(typeof(CourseJeu))]
    public sealed class SonsCourse : MonoBehaviour
    {
        [Range(0f, 1f)] public float volumeGeneral = 0.9f;

        public AudioClip foule;
        public AudioClip ovation;
        public AudioClip vent;
        public AudioClip sabots;
        public AudioClip cloche;
        [Tooltip("Un sabot qui frappe la terre : joué à chaque battue de chaque cheval proche")]
        public AudioClip[] battues = new AudioClip[0];
        [Tooltip("La rumeur du peloton en boucle, composée de battues")]
        public AudioClip peloton;
        [Tooltip("Le public : « oooh » quand un cheval de tête part au galop")]
        public AudioClip[] foulesOh = new AudioClip[0];
        [Tooltip("Le public déçu : un des trois premiers disqualifié")]
        public AudioClip deception;
        [Tooltip("Le public : la clameur de l'attaque et du photo-finish")]
        public AudioClip[] clameurs = new AudioClip[0];
        public AudioClip souffle;
        public AudioClip[] ebrouements = new AudioClip[0];
        public AudioClip cliquetis;
        public AudioClip[] fouets = new AudioClip[0];

        private CourseJeu _jeu;
        private AudioSource _foule, _vent, _sabotsJoueur, _peloton, _ponctuel, _souffle, _cliquetis;
        /// <summary>
        /// Ten one-shot voices used in rotation, so a new hoof beat cuts off at most the beat
        /// played ten beats earlier on the same voice.
        /// </summary>
        private readonly AudioSource[] _voixSabots = new AudioSource[10];
        private int _voixSuivante;
        private bool _clameurAttaque, _clameurPhoto;
        private float[] _foulees = new float[0];
        private int[] _fautesEntendues = new int[0];
        private float _prochainOh;
        private float _prochainFouet, _prochainEbrouement = 2f;
        private bool _attaqueAvant;
        private Course _courseSuivie;
        private PhaseCourse _phaseAvant;
        private bool _ovationJouee;
        private Vector3 _tribune;
        private AudioSource _clameurFinale, _fouleDoublee;
        private int[] _placesVues = new int[0];
        private bool[] _daiEntendus = new bool[0];
        private bool _ceremonieVue;
        private float _depuisArrivee = -1f;
        private float _prochaineClameur;

        private float Volume => volumeGeneral * Reglages.VolumeSons * CommentateurVoix.AttenuationSons;

        private void Awake()
        {
            _jeu = GetComponent<CourseJeu>();
            _foule = Source("Foule", foule, boucle: true);
            // La « stéréo » de la foule : une deuxième boucle (l'ovation s'il
            // y en a une, sinon le même fond), déphasée et un peu plus grave.
            _fouleDoublee = Source("Foule doublée", ovation != null ? ovation : foule, boucle: true);
            if (_fouleDoublee.clip != null)
            {
                // Starting the second loop half a clip later keeps it out of phase with the first,
                // even when both use the same clip.
                _fouleDoublee.time = _fouleDoublee.clip.length * 0.5f;
                _fouleDoublee.pitch = 0.94f;
            }
            _vent = Source("Vent", vent, boucle: true);
            _sabotsJoueur = Source("Sabots du joueur", sabots, boucle: true);
            _peloton = Source("Peloton", peloton != null ? peloton : sabots, boucle: true);
            for (int i = 0; i < _voixSabots.Length; i++)
            {
                _voixSabots[i] = Source("Battues " + (i + 1), null, boucle: false);
                // These voices only ever use PlayOneShot, so the loudness comes from the one-shot
                // scale while the source itself stays at full volume.
                _voixSabots[i].volume = 1f;
            }

            // One source carries every one-off sound (bells, ovations, whips, cheers), so they can
            // overlap without taking a loop away.
            _ponctuel = Source("Cloche et ovation", null, boucle: false);
            // Only PlayOneShot is used here, so the source itself stays at full volume.
            _ponctuel.volume = 1f;
            _souffle = Source("Souffle", souffle, boucle: true);
            _cliquetis = Source("Cliquetis de l'attelage", cliquetis, boucle: true);
            _clameurFinale = Source("Clameur de la ligne droite",
                clameurs != null && clameurs.Length > 0 && clameurs[0] != null ? clameurs[0] : ovation, boucle: true);
        }

        /// <summary>
        /// Every source starts at volume 0 and is brought up by Viser; a loop only plays once it
        /// has a clip, and otherwise Viser leaves it untouched.
        /// </summary>
        private AudioSource Source(string nom, AudioClip clip, bool boucle)
        {
            var go = new GameObject("Son : " + nom);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = boucle;
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.volume = 0f;
            if (boucle && clip != null)
            {
                // Play must come before setting time, so the random start is set on a source that
                // is already playing.
                s.Play();
                // Une boucle, chacun la sienne : une foule toute en phase est
                // une foule qu'on entend se répéter, pas une foule.
                s.time = Random.value * clip.length;
            }
            return s;
        }

        private void Update()
        {
            var course = _jeu.LaCourse;
            var moi = _jeu.Suivi ?? _jeu.Joueur;
            if (course == null || moi == null)
            {
                return;
            }
            // A new race resets every per-race memory; the per-horse arrays are emptied so they
            // are rebuilt to the new field size.
            if (!ReferenceEquals(course, _courseSuivie))
            {
                _courseSuivie = course;
                _ovationJouee = false;
                _foulees = new float[0];
                _fautesEntendues = new int[0];
                _clameurAttaque = _clameurPhoto = false;
                _depuisArrivee = -1f;
                _prochaineClameur = 0f;
                _phaseAvant = _jeu.Phase;
                var pisteTribune = _jeu.LaPiste;
                // Stand position: 97 m before the end of the track, 34 m beyond the outer edge, 8
                // m up. The crowd gets louder as the followed horse nears it.
                _tribune = PisteMaillage.MondeMetres(pisteTribune,
                    pisteTribune.SFin - 97d, PisteMaillage.BordExterieur(pisteTribune) + 34d, 8d);
                Jouer(cloche, 0.7f);
            }
            float dt = Time.deltaTime;
            float vitesse = (float)moi.V;
            // Speed normalised to 13 m/s: 6.5 m/s gives 0.5, and anything at 13 or above gives 1.
            float allure = Mathf.Clamp01(vitesse / 13f);
            _jeu.Affiche(moi, out double sAffiche, out double y, out _);
            Vector3 monde = PisteMaillage.Monde(_jeu.LaPiste, _jeu.LaPiste.S0 + sAffiche, y);

            // Départ : la cloche, quand on quitte la première phase
            if (_phaseAvant == PhaseCourse.MiseEnPlace && _jeu.Phase != PhaseCourse.MiseEnPlace)
            {
                Jouer(cloche, 0.9f);
            }
            _phaseAvant = _jeu.Phase;

            // Arrivée : l'ovation, celle du premier, une seule fois
            if (!_ovationJouee)
            {
                foreach (var c in course.Coureurs)
                {
                    // Fini >= 0 marks a horse that has finished; the first non-disqualified
                    // finisher triggers the ovation, and the flag keeps it to once per race.
                    if (c.Fini >= 0d && !c.Disqualifie)
                    {
                        _ovationJouee = true;
                        Jouer(ovation, 1f);
                        break;
                    }
                }
            }

            // La foule : plus forte près de la tribune et dans les 400 derniers
            // mètres, et portée par la fin de course.
            float proche = 1f - Mathf.Clamp01((Vector3.Distance(monde, _tribune) - 40f) / 380f);
            float dernierVirage = _jeu.Phase == PhaseCourse.Course
                ? Mathf.Clamp01((float)((moi.X - (course.Distance - 400d)) / 400d)) : 0f;
            FinDeCourse(course, dt, out float finale, out float serre);
            // Toward the finish, the ducking of sounds under the commentary is undone: at finale =
            // 1 the crowd plays at full volume.
            float attenuee = volumeGeneral * Reglages.VolumeSons
                             * Mathf.Lerp(CommentateurVoix.AttenuationSons, 1f, finale);
            // The capped sum keeps a faint 0.06 floor under the crowd, so the stands are never
            // quite silent.
            Viser(_foule, Mathf.Min(1f, (0.06f + 0.55f * proche * proche + 0.35f * dernierVirage) * Volume + 0.5f * finale * attenuee),
                dt, 1.5f);
            _foule.pitch = 1f + 0.05f * finale;
            Viser(_clameurFinale, Mathf.Min(1f, finale * (0.55f + 0.45f * serre) * attenuee), dt, 2f);

            // Si la caméra est sur la ligne droite, la deuxième boucle de la
            // foule monte à son tour.
            float ligneDroite = CameraCourse.LigneDroite;
            Viser(_fouleDoublee,
                Mathf.Min(1f, (0.85f * ligneDroite + 0.35f * finale) * volumeGeneral * Reglages.VolumeSons), dt, 2.5f);
            // La cérémonie : l'ovation au début du podium.
            bool aboutissement = PodiumArrivee.EnCeremonie;
            if (aboutissement && !_ceremonieVue)
            {
                Jouer(ovation, 0.9f);
            }
            _ceremonieVue = aboutissement;
            _clameurFinale.pitch = 0.97f + 0.08f * finale;

            // Le public explose dans une fin serrée ou sur la ligne droite :
            // des clameurs relancées à intervalles irréguliers, jusqu'à l'arrivée.
            _prochaineClameur -= dt;
            bool panique = (finale > 0.45f && serre > 0.15f) || ligneDroite > 0.5f;
            if (panique)
            {
                // _depuisArrivee < 0 means no one has finished yet, so cheers are no longer
                // relaunched after the first clean finish.
                if (_prochaineClameur <= 0f && _depuisArrivee < 0f)
                {
                    JouerUnParmi(clameurs, 0.55f + 0.45f * Mathf.Max(serre, ligneDroite));
                    // A random gap of 1.4 to 2.6 s keeps the cheers from sounding like a regular
                    // beat.
                    _prochaineClameur = Random.Range(1.4f, 2.6f);
                }
            }

            // Vent et sabots du joueur au rythme de l'allure
            Viser(_vent, (0.35f * allure * allure + 0.3f * ligneDroite) * Volume, dt, 3f);
            _vent.pitch = 0.9f + 0.25f * allure;
            bool avecBattues = battues != null && battues.Length > 0;
            if (avecBattues)
            {
                // Les siens, comme tous les autres, sonnent battue par battue.
                Viser(_sabotsJoueur, 0f, dt, 4f);
                Battues(course, moi, monde, dt);
            }
            else
            {
                Viser(_sabotsJoueur, (0.15f + 0.45f * allure) * Volume, dt, 4f);
                _sabotsJoueur.pitch = Mathf.Clamp(0.65f + vitesse / 13f, 0.6f, 1.75f);
            }

            // La rumeur du peloton : on ne l'entend que s'il y en a un autour
            int autour = 0;
            foreach (var c in course.Coureurs)
            {
                // A horse disqualified after three false starts is out of the race and no longer
                // counts, here or for the hoof beats.
                if (ReferenceEquals(c, moi) || (c.Disqualifie && c.FautesDepart >= 3))
                {
                    continue;
                }
                if (System.Math.Abs(c.X - moi.X) < 40d)
                {
                    autour++;
                }
            }
            // At most 8 nearby horses count; with real hoof beats already playing, the loop is
            // kept lower.
            Viser(_peloton, (avecBattues ? 0.22f : 0.4f) * Mathf.Clamp01(autour / 8f) * allure * Volume, dt, 2f);
            _peloton.pitch = avecBattues ? Mathf.Clamp(0.8f + vitesse / 55f, 0.8f, 1.1f) : Mathf.Clamp(0.55f + vitesse / 15f, 0.55f, 1.5f);

            // Le souffle monte avec la fatigue ; il se charge à l'attaque
            bool attaque = moi.ModeCourse == Mode.Attaque && _jeu.Phase == PhaseCourse.Course;
            float souffleCible = allure * (0.12f + 0.12f * moi.AllureEffective / 4f
                + (attaque ? 0.14f : 0f) + 0.22f * (1f - Mathf.Clamp01((float)(moi.Stamina / System.Math.Max(1e-6, moi.StaminaMax)))));
            Viser(_souffle, souffleCible * Volume, dt, 2.5f);
            _souffle.pitch = 0.92f + 0.12f * allure;
            Viser(_cliquetis, (course.Attele ? 0.22f : 0f) * allure * Volume, dt, 3f);
            _cliquetis.pitch = 0.85f + 0.3f * allure;

            Reagir(course, moi, proche, dt);
            _prochainFouet -= dt;
            if (attaque)
            {
                // The first whip crack comes the moment the attack starts, then one every 0.85 to
                // 1.4 s for as long as it lasts.
                if (!_attaqueAvant || _prochainFouet <= 0f)
                {
                    JouerUnParmi(fouets, 0.5f);
                    _prochainFouet = Random.Range(0.85f, 1.4f);
                }
            }
            _attaqueAvant = attaque;

            // Le cheval qui s'ébroue : seulement hors course ou au pas
            _prochainEbrouement -= dt;
            if (_prochainEbrouement <= 0f)
            {
                bool auPas = _jeu.Phase != PhaseCourse.Course || vitesse < 5f;
                if (auPas)
                {
                    JouerUnParmi(ebrouements, 0.35f);
                }
                // At the gallop the horse is checked again every 2 s, so the snorting comes back
                // quickly once it slows down.
                _prochainEbrouement = auPas ? Random.Range(3f, 7f) : 2f;
            }
        }

        /// <summary>
        /// Les battues en direct : on suit la position de chaque cheval sur
        /// sa foulée, et à chaque temps de la foulée un sabot frappe la terre.
        /// Un cheval fautif a sa propre foulée, à trois temps rapprochés, qui
        /// sonne à contretemps. Les battues des autres sont placées à gauche
        /// ou à droite selon leur position et s'atténuent avec la distance.
        /// </summary>
        private void Battues(Course course, Coureur moi, Vector3 pos, float dt)
        {
            var piste = _jeu.LaPiste;
            // Each horse gets a stride phase between 0 and 1, random at the start so the horses
            // don't strike in step.
            if (_foulees.Length != course.Coureurs.Count)
            {
                _foulees = new float[course.Coureurs.Count];
                for (int i = 0; i < _foulees.Length; i++)
                {
                    _foulees[i] = Random.value;
                }
            }
            _jeu.Affiche(moi, out double sMoi, out double yMoi, out _);
            Vector3 fwd = PisteMaillage.Orientation(piste, piste.S0 + sMoi, yMoi) * Vector3.forward;
            Vector3 lat = Vector3.Cross(Vector3.up, fwd).normalized;
            for (int idx = 0; idx < course.Coureurs.Count; idx++)
            {
                var c = course.Coureurs[idx];
                if (c.Disqualifie && c.FautesDepart >= 3)
                {
                    continue;
                }
                float v = (float)c.V;
                if (v < 0.8f)
                {
                    continue;
                }
                bool boiteux = c.Faute > 0d && !c.Disqualifie;
                // Strides per second: a clean horse at 13 m/s makes 1.15 + 1.105 ≈ 2.26; a
                // faulting horse starts from a faster 1.6 but depends less on speed.
                float bats = boiteux ? 1.6f + v * 0.03f : 1.15f + v * 0.085f;
                float avant = _foulees[idx];
                float apres = avant + dt * bats;
                // Wrapped into [0, 1), while apres keeps the raw value so Passe still sees the
                // crossing of 1.
                _foulees[idx] = Mathf.Repeat(apres, 1f);
                bool leSien = ReferenceEquals(c, moi);
                float dist = 0f, cote = 0f;
                if (!leSien)
                {
                    // A first cut on distance along the track avoids a position lookup for far-off
                    // horses; the 45 m 3D check follows.
                    if (System.Math.Abs(c.X - moi.X) > 45d)
                    {
                        continue; // trop loin pour que ses battues arrivent jusqu'à moi
                    }
                    _jeu.Affiche(c, out double sAutre, out double yAutre, out _);
                    Vector3 pSon = PisteMaillage.Monde(piste, piste.S0 + sAutre, yAutre) - pos;
                    dist = pSon.magnitude;
                    if (dist > 45f)
                    {
                        continue;
                    }
                    cote = Vector3.Dot(pSon, lat);
                }
                float allure = Mathf.Clamp01(v / 13f);
                // Other horses fade with distance: 0.8 at 0 m, 0.4 at 5 m, about 0.08 at 45 m.
                float vol = (0.3f + 0.6f * allure) * (leSien ? 1f : 0.8f / (1f + dist / 5f))
                            * (boiteux ? 1.25f : 1f) * Volume;
                if (vol < 0.012f)
                {
                    continue;
                }
                // Les temps de la foulée franchis entre l'instant d'avant et celui-ci.
                if (boiteux)
                {
                    // A faulting horse strikes three times close together at 0, 0.11 and 0.22 of
                    // its stride; a clean horse strikes twice, half a stride apart.
                    if (Passe(avant, apres, 0f))
                    {
                        Frapper(vol, cote, leSien);
                    }
                    if (Passe(avant, apres, 0.11f))
                    {
                        Frapper(vol * 0.85f, cote, leSien);
                    }
                    if (Passe(avant, apres, 0.22f))
                    {
                        Frapper(vol * 0.95f, cote, leSien);
                    }
                }
                else
                {
                    if (Passe(avant, apres, 0f))
                    {
                        Frapper(vol, cote, leSien);
                    }
                    if (Passe(avant, apres, 0.5f))
                    {
                        Frapper(vol * 0.92f, cote, leSien);
                    }
                }
            }
        }

        /// <summary>
        /// True when the step from avant to apres crosses the given point of the stride. A step
        /// larger than one whole stride would miss a beat.
        /// </summary>
        private static bool Passe(float avant, float apres, float temps)
            => Mathf.Floor(avant - temps) != Mathf.Floor(apres - temps);

        /// <summary>Une battue : un sabot frappe la terre, chez soi ou chez un autre.</summary>
        private void Frapper(float volume, float cote, bool leSien)
        {
            var clip = battues[Random.Range(0, battues.Length)];
            if (clip == null)
            {
                return;
            }
            var s = _voixSabots[_voixSuivante];
            _voixSuivante = (_voixSuivante + 1) % _voixSabots.Length;
            // Les siens sont au centre, ceux des autres passent à gauche et à
            // droite : closeness en panoramique.
            s.panStereo = leSien ? Random.Range(-0.06f, 0.06f) : Mathf.Clamp(cote / 9f, -0.85f, 0.85f);
            // Other horses are pitched slightly lower than the followed horse.
            s.pitch = Random.Range(0.93f, 1.07f) * (leSien ? 1f : 0.96f);
            s.PlayOneShot(clip, volume * Random.Range(0.82f, 1f));
        }

        /// <summary>
        /// Les réactions du public : « oooh » à une faute en tête ou près du
        /// cheval suivi, déception à une disqualification, clameur quand
        /// plusieurs chevaux attaquent près du poteau et au photo-finish.
        /// </summary>
        private void Reagir(Course c, Coureur moi, float proche, float dt)
        {
            if (_jeu.Phase == PhaseCourse.MiseEnPlace || _jeu.Phase == PhaseCourse.Echauffement)
            {
                return;
            }
            int n = c.Coureurs.Count;
            // The first pass, or a change in field size, takes the current state as already heard,
            // so no old fault sets off the crowd.
            if (_fautesEntendues.Length != n)
            {
                _fautesEntendues = new int[n];
                _placesVues = new int[n];
                _daiEntendus = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    _fautesEntendues[i] = c.Coureurs[i].Fautes;
                    _placesVues[i] = c.Coureurs[i].Place;
                    _daiEntendus[i] = c.Coureurs[i].Disqualifie;
                }
            }
            _prochainOh -= dt;
            // Plus on est près de la tribune, plus le public s'entend.
            float vol = 0.35f + 0.45f * proche;
            for (int i = 0; i < n; i++)
            {
                var cv = c.Coureurs[i];
                if (cv.Fautes > _fautesEntendues[i])
                {
                    _fautesEntendues[i] = cv.Fautes;
                    // Une faute en tête, du cheval suivi ou tout près de lui :
                    // « oooh », pas plus d'une fois toutes les trois secondes.
                    if ((_placesVues[i] <= 4 || ReferenceEquals(cv, moi) || System.Math.Abs(cv.X - moi.X) < 30d)
                        && _prochainOh <= 0f)
                    {
                        JouerUnParmi(foulesOh, vol * 0.9f);
                        _prochainOh = 3f;
                    }
                }
                if (cv.Disqualifie && !_daiEntendus[i])
                {
                    _daiEntendus[i] = true;
                    // Le public déçu : un des trois premiers, ou le cheval suivi.
                    if (cv.FautesDepart < 3
                        && (_placesVues[i] <= 3 || ReferenceEquals(cv, moi))
                        && deception != null)
                    {
                        _ponctuel.PlayOneShot(deception, vol * Volume);
                    }
                }
                // A disqualified horse's place is frozen at its last value before
                // disqualification.
                if (!cv.Disqualifie)
                {
                    _placesVues[i] = cv.Place;
                }
            }

            if (!_clameurAttaque && _jeu.Phase == PhaseCourse.Course)
            {
                int attaquants = 0;
                Coureur tete = null;
                foreach (var cv in c.Coureurs)
                {
                    if (cv.Disqualifie || cv.Fini >= 0d)
                    {
                        continue;
                    }
                    if (cv.ModeCourse == Mode.Attaque)
                    {
                        attaquants++;
                    }
                    if (tete == null || cv.X > tete.X)
                    {
                        tete = cv;
                    }
                }
                // Two attackers within 650 m of the post set off a single cheer for the whole
                // race.
                if (tete != null && attaquants >= 2 && c.Distance - tete.X < 650d)
                {
                    _clameurAttaque = true;
                    JouerUnParmi(clameurs, 0.45f + 0.4f * proche);
                }
            }
            if (!_clameurPhoto)
            {
                double deuxieme = double.MaxValue, premier = double.MaxValue;
                foreach (var cv in c.Coureurs)
                {
                    // Finish times of 1e8 or more are not real finish times and are left out of
                    // the photo-finish.
                    if (cv.Disqualifie || cv.Fini < 0d || cv.Fini >= 1e8)
                    {
                        continue;
                    }
                    if (cv.Fini < premier)
                    {
                        deuxieme = premier;
                        premier = cv.Fini;
                    }
                    else if (cv.Fini < deuxieme)
                    {
                        deuxieme = cv.Fini;
                    }
                }
                // Less than a quarter of a second between the first two finishers counts as a
                // photo-finish.
                if (deuxieme < double.MaxValue && deuxieme - premier < 0.25)
                {
                    _clameurPhoto = true;
                    JouerUnParmi(clameurs, 1f);
                }
            }
        }

        /// <summary>
        /// La fin de course, pour le public :
        ///   · finale : 0 quand le leader est à 600 m du poteau, 1 à 150 m ;
        ///     après la première arrivée, elle reste à 1 quatre secondes puis
        ///     retombe en trois secondes ;
        ///   · serre : 1 quand le deuxième suit le premier dans les talons,
        ///     0 à 15 m d'écart (0.8 après l'arrivée).
        /// </summary>
        private void FinDeCourse(Course c, float dt, out float finale, out float serre)
        {
            finale = serre = 0f;
            if (_jeu.Phase != PhaseCourse.Course && _jeu.Phase != PhaseCourse.Arrivee)
            {
                return;
            }
            // Le leader et son second parmi les chevaux non disqualifiés.
            double xPremier = double.MinValue;
            double xSecond = double.MinValue;
            bool gagnantNet = false;
            foreach (var c2 in c.Coureurs)
            {
                if (c2.Disqualifie)
                {
                    continue;
                }
                if (c2.Fini >= 0d && c2.Fini < 1e8)
                {
                    gagnantNet = true;
                }
                if (c2.X > xPremier)
                {
                    xSecond = xPremier;
                    xPremier = c2.X;
                }
                else if (c2.X > xSecond)
                {
                    xSecond = c2.X;
                }
            }
            if (gagnantNet)
            {
                if (_depuisArrivee < 0f)
                {
                    _depuisArrivee = 0f;
                }
                _depuisArrivee += dt;
                // Example: 4 s after the first finish, finale is still 1; at 5.5 s it is 0.5; from
                // 7 s on it is 0.
                finale = Mathf.Clamp01(1f - (_depuisArrivee - 4f) / 3f);
                serre = 0.8f;
                return;
            }
            if (xPremier == double.MinValue)
            {
                return;
            }
            // Example: leader 375 m from the post gives (600 − 375) / 450 = 0.5.
            finale = Mathf.Clamp01((float)((600d - (c.Distance - xPremier)) / 450d));
            serre = xSecond > double.MinValue ? Mathf.Clamp01(1f - (float)(xPremier - xSecond) / 15f) : 0f;
        }

        private void Jouer(AudioClip clip, float volume)
        {
            if (clip != null)
            {
                _ponctuel.PlayOneShot(clip, volume * Volume);
            }
        }

        /// <summary>Un son tiré au hasard dans la liste, à volume un peu variable</summary>
        private void JouerUnParmi(AudioClip[] clips, float volume)
        {
            if (clips == null || clips.Length == 0)
            {
                return;
            }
            var c = clips[Random.Range(0, clips.Length)];
            if (c == null)
            {
                return;
            }
            // The pitch is reset because PlayOneShot uses the source's pitch, which the other
            // one-off sounds share.
            _ponctuel.pitch = 1f;
            _ponctuel.PlayOneShot(c, volume * Volume * Random.Range(0.85f, 1f));
        }

        private static void Viser(AudioSource s, float volume, float dt, float reactivite)
        {
            if (s.clip == null)
            {
                return;
            }
            // Frame-rate independent smoothing: after 1/reactivite seconds, about 63% of the gap
            // is closed.
            s.volume = Mathf.Lerp(s.volume, volume, 1f - Mathf.Exp(-dt * reactivite));
            bool silence = s.volume < 0.003f && volume < 0.003f;
            if (silence && s.isPlaying)
            {
                s.Pause();
            }
            else if (!silence && !s.isPlaying && s.loop)
            {
                s.UnPause();
            }
        }
    }
}
