using System;
using System.Collections.Generic;
using InputSystemKeyboard = UnityEngine.InputSystem.Keyboard;
using UnityEngine;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Une course dans le terrain : la piste, les attelages, le départ et la voiture des commissaires.
    /// Espace attaque, flèches du haut et du bas changent l'allure,
    /// flèches de gauche et de droite déplacent le cheval, Maj retient, O retire les bouchons ;
    /// R relance.
    /// </summary>
    public sealed class CourseJeu : MonoBehaviour
    {
        [Header("La course")]
        public string hippodrome = "Grand-Bois";
        public float distance = 2700f;
        public bool departVolte = true;
        [Range(4, 16)] public int partants = 12;
        [Tooltip("Une nocturne : la nuit tombée, la piste sous les projecteurs")]
        public bool nocturne;
        [Tooltip("Une course de légende (Legendes), vide pour une course ordinaire")]
        public string legende = "";
        [Tooltip("0 : une course différente à chaque fois")]
        public int graine;
        [Tooltip("Dans une course de légende, l'attelage du joueur (indice dans ses partants)")]
        public int partantDuJoueur;
        [Tooltip("Trot monté : un jockey en selle au lieu du sulky et du driver")]
        public bool monte;

        [Header("Matériaux")]
        public Material machefer, herbe, lice, formes, tribune;
        [Tooltip("Tribune, arbres et pylônes ; sans lui, le décor provisoire")]
        public DecorPiste decor;
        [Tooltip("La voiture des commissaires ; à défaut, celle du décor")]
        public GameObject voiture;

        [Header("Modèles")]
        [Tooltip("Le trotteur animé (Horse Animset Pro). Vide : les formes simples provisoires.")]
        public GameObject trotteur;
        [Tooltip("Le sulky de course. Vide : formes simples.")]
        public GameObject sulky;
        [Tooltip("Le driver animé. Vide : formes simples.")]
        public GameObject driver;
        [Tooltip("Le jockey du trot monté. Vide : pas de cavalier.")]
        public GameObject jockey;
        [Tooltip("Le starter du départ volté. Vide : l'élastique seul.")]
        public GameObject starter;
        Material _macheferDuJour;
        /// <summary>
        /// Le mâchefer du jour : plus sombre et plus lisse selon le terrain.
        /// </summary>
        Material MacheferDuJour()
        {
            // The previous day's copy is destroyed before a new one is made. Each call to Preparer
            // builds the track again, so without this every restart would leave one more material
            // behind. DestroyImmediate is used outside play mode because Destroy is not allowed
            // there.
            if (_macheferDuJour != null)
                if (Application.isPlaying) Destroy(_macheferDuJour); else DestroyImmediate(_macheferDuJour);
            _macheferDuJour = null;
            // A terrain of 0, or -1 on a legend, uses the shared material as it is. Only a
            // positive terrain gets a darkened copy, so the asset in the project is never
            // modified.
            if (machefer == null || Terrain <= 0)
                return machefer;
            // Terrain is clamped to 0..3 so that the name lookup stays within the table even if a
            // larger value arrives.
            _macheferDuJour = new Material(machefer) { name = "Mâchefer " + Ferrures.NomsTerrain[Mathf.Clamp(Terrain, 0, 3)] };
            // Darkening factor by terrain: 1 gives 0.84, 2 gives 0.68, and 3 or above gives 0.6.
            // For example, a base red of 0.5 on terrain 2 becomes 0.34.
            float t = Terrain == 1 ? 0.84f : Terrain == 2 ? 0.68f : 0.6f;
            if (_macheferDuJour.HasProperty("_BaseColor"))
            {
                Color c = machefer.GetColor("_BaseColor");
                // Blue is darkened slightly less than red and green (an extra ×1.03), so the
                // wetter surface keeps a faint cool tint. Alpha stays unchanged.
                _macheferDuJour.SetColor("_BaseColor", new Color(c.r * t, c.g * t, c.b * t * 1.03f, c.a));
            }
            if (_macheferDuJour.HasProperty("_Smoothness"))
                _macheferDuJour.SetFloat("_Smoothness", Terrain == 1 ? 0.12f : Terrain == 2 ? 0.3f : 0.38f);
            return _macheferDuJour;
        }

        /// <summary>
        /// La simulation : dans son pas fixe, rejouable à volonté.
        /// </summary>
        public Course LaCourse { get; private set; }
        public Depart LeDepart { get; private set; }
        public Piste LaPiste { get; private set; }
        public Coureur Joueur { get; private set; }
        /// <summary>Les chevaux dépassés au cours de la course.</summary>
        public int Depassements { get; private set; }
        /// <summary>
        /// Le pas fixe de la simulation.
        /// </summary>
        const double Pas = 1.0 / 60;
        double _reserve;
        SeanceCourse _seance;
        VoitureCommissaires _voiture;
        VoitureAutostart _autostart;
        System.Random _rnd;
        Transform _genere;

        /// <summary>
        /// La phase de la course : celle de la séance, ou en ligne celle de l'instant reçu.
        /// </summary>
        public PhaseCourse Phase { get; private set; }
        public double EchauffementReste { get; private set; }
        public bool EnLigne { get; private set; }
        /// <summary>
        /// Course sans commandes locales : pas d'attelage du joueur.
        /// </summary>
        public bool Spectateur { get; private set; }
        /// <summary>Le cheval regardé de l'extérieur (TAB les autres, L le leader, J soi-même).</summary>
        public Coureur Suivi { get; private set; }
        /// <summary>Le joueur peut regarder les autres : spectateur, disqualifié ou arrivé.</summary>
        public bool PeutRegarder { get; private set; }
        public bool Regarde => Spectateur || (Suivi != null && Suivi != Joueur);
        /// <summary>Une course de légende, sinon null.</summary>
        public CourseLegende Legende => _seance?.Legende;
        /// <summary>Le terrain du jour, -1 sur une légende (terrain imposé).</summary>
        public int Terrain { get; private set; }
        /// <summary>Les informations de la course en ligne.</summary>
        public LanmeRex.Reseau.InfoCourse InfoEnLigne { get; private set; }
        /// <summary>La voiture des commissaires.</summary>
        public VoitureCommissaires Voiture => _voiture;
        /// <summary>Le cheval posé d'un concurrent (null s'il n'y en a pas).</summary>
        public ChevalProvisoire AttelageDe(Coureur r)
        {
            // Horses are built in the same order as LaCourse.Coureurs, so the runner's index is
            // also its index in _chevaux. A runner not in the race, or one beyond the built
            // horses, gives null.
            int i = LaCourse != null ? LaCourse.Coureurs.IndexOf(r) : -1;
            return i >= 0 && i < _chevaux.Count ? _chevaux[i] : null;
        }
        CommandeDriver _commande;
        CommandeDriver _envoyee;
        float _depuisEnvoi;
        // L'horloge d'affichage des instants reçus, lissée
        double _horloge;
        bool _horlogePrete;
        /// <summary>
        /// Le retard d'affichage : assez pour interpoler entre deux instants reçus, sans assez faire attendre.
        /// </summary>
        const double RetardAffichage = 0.12;
        /// <summary>La position et la ligne des chevaux au pas d'avant : l'affichage interpole entre les deux.</summary>
        double[] _xPrec = new double[0], _latPrec = new double[0], _phasePrec = new double[0];

        public bool echauffement;
        /// <summary>
        /// Le spectateur : une course sans attelage du joueur.
        /// </summary>
        public bool spectateur;
        // Les casaques par numéro, pour les partants sans couleur choisie
        static readonly Color[] Casaques = {
            new Color(0.12f, 0.28f, 0.70f), new Color(0.10f, 0.50f, 0.28f), new Color(0.95f, 0.95f, 0.92f),
            new Color(0.55f, 0.10f, 0.50f), new Color(0.95f, 0.62f, 0.10f), new Color(0.10f, 0.10f, 0.12f),
            new Color(0.30f, 0.65f, 0.85f), new Color(0.60f, 0.15f, 0.15f), new Color(0.85f, 0.80f, 0.20f),
            new Color(0.35f, 0.35f, 0.40f), new Color(0.90f, 0.45f, 0.60f), new Color(0.20f, 0.45f, 0.45f),
            new Color(0.45f, 0.30f, 0.15f), new Color(0.70f, 0.85f, 0.40f), new Color(0.40f, 0.20f, 0.70f),
            new Color(0.15f, 0.20f, 0.35f) };
        // Les robes et le pelage du modèle qui va avec chacune
        static readonly Color[] Robes = {
            new Color(0.36f, 0.20f, 0.10f), new Color(0.24f, 0.13f, 0.07f), new Color(0.55f, 0.30f, 0.14f),
            new Color(0.09f, 0.08f, 0.08f), new Color(0.58f, 0.56f, 0.54f) };
        static readonly int[] PelagesDesRobes = { 0, 0, 3, 1, 2 };
        public const float DureePresentation = 15f;
        float _presentation;
        public bool EnPresentation { get => _presentation > 0f; }
        public float PresentationReste { get => Mathf.Max(0f, _presentation); }
        public void PasserPresentation() { _presentation = 0f; }

        float _perduDepuis;
        bool _demandeSuivant;
        void Start()
        {
            Preparer();
        }
        public void Preparer()
        {
            var session = SessionEnLigne.Instance;
            // When a session already has an online race, everything comes from the server and
            // nothing below is used.
            if (Application.isPlaying && session != null && session.Course != null)
                { PreparerEnLigne(session); return; }
            Nettoyer();
            EnLigne = false;
            Spectateur = false;
            InfoEnLigne = null;
            Depassements = 0;
            _placeVue = -1;
            _departAnnonce = false;
            _reserve = 0;
            _commande = new CommandeDriver();
            // A seed of 0 makes a time-seeded generator. The same generator then draws the session
            // seed, so the session always receives a non-zero seed.
            _rnd = graine != 0 ? new System.Random(graine) : new System.Random();
            int cheval = Carriere.Donnees.cheval;
            string nomCheval = Carriere.NomDuCheval(cheval);
            // EnLigne was set to false just above, so this path always starts with the full
            // presentation.
            _presentation = EnLigne ? 0f : DureePresentation;
            _seance = new SeanceCourse(new ParametresSeance
            {
                Hippodrome = hippodrome, Distance = distance, Volte = departVolte,
                Partants = PartantsImposes > 0 ? PartantsImposes : partants,
                Graine = graine != 0 ? graine : _rnd.Next(1, int.MaxValue),
                Legende = legende, PartantDuJoueur = partantDuJoueur, Monte = monte,
                Echauffement = echauffement,
                Niveau = string.IsNullOrEmpty(legende) ? ParametresCourse.Niveau : 1,
                Terrain = string.IsNullOrEmpty(legende) ? ParametresCourse.Terrain : 0,
            }, spectateur
               ? new EngageHumain[0]
               : new[] {
                new EngageHumain
                {
                    // JoueurId 1 is the id that CoureurDe(1) looks up below to find the player's
                    // horse.
                    JoueurId = 1, Nom = string.IsNullOrEmpty(nomCheval) ? "Paddock King" : nomCheval,
                    Driver = SessionEnLigne.PseudoMemorise, Casaque = Carriere.Donnees.casaque,
                    Toque = Carriere.Donnees.toque, Cheval = cheval, GraineTirage = Carriere.Donnees.graineTirage,
                    Tenue = Carriere.Donnees.tenue,
                    Bonus = cheval == 0 ? Carriere.Donnees.entrainement : 0,
                    Ferrure = string.IsNullOrEmpty(legende) ? ParametresCourse.Ferrure : 0, Usure = ParametresCourse.Usure,
                }});
            LaPiste = _seance.Piste; LaCourse = _seance.Course; LeDepart = _seance.Depart;
            // -1 marks a legend terrain. MacheferDuJour then keeps the base material.
            Terrain = _seance.Legende != null ? -1 : ParametresCourse.Terrain;
            Joueur = _seance.CoureurDe(1);
            Spectateur = Joueur == null;
            // With no player's horse (spectator), the first runner is used as Joueur. The camera,
            // the marker and Leader's fallback then always have a horse to point at.
            if (LaCourse.Coureurs.Count > 0 && Joueur == null)
                Joueur = LaCourse.Coureurs[0];
            Suivi = Joueur;
            _perduDepuis = 0;
            Phase = _seance.Phase;
            LireAnnonces();
            Monter(_seance.Lieu.Nom);
        }

        /// <summary>
        /// La course en ligne : mêmes partants et même graine que le serveur ;
        /// l'état des chevaux vient des instants reçus.
        /// </summary>
        void PreparerEnLigne(SessionEnLigne session)
        {
            Nettoyer();
            var info = session.Course;
            _seance = null;
            EnLigne = true;
            InfoEnLigne = info;
            _horlogePrete = false;
            _commande = new CommandeDriver();
            Depassements = 0;
            _placeVue = -1;
            _envoyee = new CommandeDriver();
            _depuisEnvoi = 0;
            // Every generator below is seeded with the server's seed. This keeps the random draws
            // here, such as robes and start placement, the same on every client in the meeting.
            _rnd = new System.Random(info.Graine);
            // An unknown track name falls back to Grand-Bois, so a missing hippodrome never leaves
            // the race without a track.
            var hip = Hippodrome.Par(info.Hippodrome) ?? Hippodrome.Par("Grand-Bois");
            LaPiste = hip.Construire();
            LaPiste.PoserDepart(info.Distance);
            // Attele and Monte are true only in trot, and at most one of them is true.
            LaCourse = new Course(new System.Random(info.Graine))
            {
                Piste = LaPiste, Disc = hip.Disc, Attele = hip.Disc == Discipline.Trot && !info.Monte,
                Monte = hip.Disc == Discipline.Trot && info.Monte, Distance = info.Distance,
            };
            Terrain = Mathf.Clamp(session.TerrainProchain, 0, 3);
            Joueur = null;
            foreach (var p in info.Partants)
            {
                var c = new Coureur
                {
                    Numero = p.Numero, Nom = p.Nom,
                    PiloteParLeJoueur = p.JoueurId != 0 && p.JoueurId == session.MonId,
                    Casaque = p.Casaque, Toque = p.Toque, Robe = p.Robe - 1, Tenue = p.Tenue, Cote = p.Cote,
                };
                if (p.JoueurId > 0)
                {
                    var engage = session.Salon != null ? session.Salon.Trouver(p.JoueurId) : null;
                    if (engage != null && !string.IsNullOrEmpty(engage.Pseudo))
                        c.Driver = engage.Pseudo;     // le pseudo de l'engagé
                }
                LaCourse.Coureurs.Add(c);
                // If several partants claim the local id, the last one wins.
                if (c.PiloteParLeJoueur) Joueur = c;
            }
            Spectateur = Joueur == null;
            if (Joueur == null && LaCourse.Coureurs.Count > 0)
                Joueur = LaCourse.Coureurs[0];
            Suivi = Joueur;
            _perduDepuis = 0;
            LaCourse.Ranger();
            LeDepart = Depart.Necessaire(LaCourse.Disc)
                ? new Depart(LaCourse, info.Volte && hip.Volte, new System.Random(info.Graine)) : null;
            if (LeDepart != null)
                LeDepart.Messages.Clear();
            Phase = LeDepart != null ? PhaseCourse.MiseEnPlace : PhaseCourse.Course;
            // Without a start procedure the race is running from the first frame. Otherwise
            // AppliquerInstants sets Lancee from the received phase.
            LaCourse.Lancee = LeDepart == null;
            Dire(
                "Course " + (info.Index + 1) + " sur " + info.NombreCourses + " : " + info.Nom
                + (Spectateur
                    ? session.Salon == null || session.Moi != null
                        ? " — vous regardez, vous courrez la suivante"
                        : " — vous regardez la réunion"
                    : ""));
            Monter(hip.Nom);
            // L'état déjà reçu, s'il y en a
            AppliquerInstants(0);
            // Les chevaux posés aussitôt
            PoserChevaux(0);
            if (GetComponent<InterfaceReunion>() == null)
                gameObject.AddComponent<InterfaceReunion>().course = this;
        }
        // La piste, le décor, l'ambiance et les attelages : tout vit sous un objet, enlevé en bloc.
        void Monter(string nomHippodrome)
        {
            _genere = new GameObject("Généré").transform;
            _genere.SetParent(transform, false);
            var hip = Hippodrome.Par(nomHippodrome);
            // La géométrie de la piste et l'habillage : l'habillage peut venir d'un autre hippodrome
            string habillage = hip != null ? hip.Decor : nomHippodrome;
            // A second hippodrome is built only when the dressing differs from the track itself.
            // The finish podium then stands on that dressing track.
            var hipHabillage = habillage != nomHippodrome ? Hippodrome.Par(habillage) : null;
            var piste = hipHabillage != null ? hipHabillage.Construire() : null;
            PisteMaillage.Construire(LaPiste, _genere, MacheferDuJour(), herbe, lice, tribune, decor, habillage, piste);
            // L'arrivée, posée sur la piste de l'habillage s'il y en a une
            PodiumArrivee.Poser(_genere, piste ?? LaPiste, this, lice);
            AmbianceCourse.Appliquer(EnLigne ? (InfoEnLigne != null && InfoEnLigne.Nocturne) : nocturne, _genere, decor);
            int nombre = LaCourse.Coureurs.Count;
            // These buffers are sized to the runner count before MemoriserEtat, which writes into
            // them by index.
            _xPrec = new double[nombre];
            _latPrec = new double[nombre];
            _phasePrec = new double[nombre];
            MemoriserEtat();
            // Dust only on the first two terrain levels (below 2) and only when scenery is
            // present. The setting is static, so it applies to every horse built after this line.
            ChevalProvisoire.Poussiere = decor != null && Terrain < 2 ? decor.poussiere : null;
            for (int i = 0; i < nombre; i++)
            {
                var c = LaCourse.Coureurs[i];
                var casaque = CouleurCasaque(c);
                var toque = CouleursDriver.Choisie(c.Toque) ? CouleursDriver.Couleur(c.Toque)
                    : c.PiloteParLeJoueur ? new Color(1.0f, 0.80f, 0.10f) : Color.Lerp(casaque, Color.white, 0.5f);
                // The robe and pelage draws are made for every horse even when a robe is chosen.
                // Each horse consumes the same number of draws, so with a fixed seed the later
                // horses' draws do not depend on which robes were chosen.
                int robe = _rnd.Next(Robes.Length);
                var robeJour = Robes[c.Robe >= 0 && c.Robe < Robes.Length ? c.Robe : robe];
                // Son pelage : celui de sa robe, sinon tiré au hasard
                int pelage = _rnd.Next(5);
                // A chosen robe forces its matching pelage. Otherwise the random pelage from 0 to
                // 4 stands.
                if (c.Robe >= 0 && c.Robe < PelagesDesRobes.Length)
                    pelage = PelagesDesRobes[c.Robe];
                var cheval = ChevalProvisoire.Fabriquer(_genere, c.Numero + " " + c.Nom, formes, robeJour, casaque, toque,
                    LaCourse.Attele, trotteur, pelage, (float)_rnd.NextDouble(), sulky, driver, jockey, c.Tenue);
                _chevaux.Add(cheval);
                // Horses are added in runner order. AttelageDe and PoserChevaux rely on index i
                // meaning the same runner in both lists.
                cheval.Numeroter(c.Numero);
            }
            // Les phrases du commentateur pour ces partants
            CommentateurVoix.Preparer(LaCourse.Coureurs);
            DepartVisuel.Fabriquer(_genere, this, lice, formes, starter);
            // An explicit car prefab takes priority over the scenery's car. Without either, the
            // factory receives null.
            _voiture = VoitureCommissaires.Fabriquer(_genere, this, voiture != null ? voiture : decor != null ? decor.voiture : null);
            // La voiture de l'autostart
            _autostart = VoitureAutostart.Fabriquer(_genere, this,
                voiture != null ? voiture : decor != null ? decor.voiture : null, lice);
            PoserChevaux(0);
        }
        /// <summary>Enlève le terrain posé par Monter.</summary>
        public void Nettoyer()
        {
            // Everything built by Monter lives under _genere, so removing that one object removes
            // the track, scenery and horses together.
            if (_genere != null) PisteMaillage.Enlever(_genere.gameObject);
            _genere = null;
            _chevaux.Clear();
            _voiture = null;
        }
        /// <summary>La casaque portée sur la piste : celle choisie, sinon rouge pour le joueur et la couleur de son numéro pour les autres.</summary>
        public static Color CouleurCasaque(Coureur r)
            => CouleursDriver.Choisie(r.Casaque)
                ? CouleursDriver.Couleur(r.Casaque)
                : r.PiloteParLeJoueur ? new Color(0.86f, 0.16f, 0.10f)
                : Casaques[(r.Numero - 1 + Casaques.Length) % Casaques.Length];

        /// <summary>Variante par ligne de commande : <c>-partants 8</c> (0 : normal).</summary>
        public static int PartantsImposes
        {
            get
            {
                // -1 means the command line has not been read yet. The result is read once,
                // cached, and 0 means no override.
                if (_partantsImposes >= 0) return _partantsImposes;
                _partantsImposes = 0;
                string[] args = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(args, "-partants");
                if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int n))
                    _partantsImposes = Mathf.Clamp(n, 2, 16);
                return _partantsImposes;
            }
        }
        static int _partantsImposes = -1;
        readonly List<ChevalProvisoire> _chevaux = new List<ChevalProvisoire>();
        public string Annonce { get; private set; } = "";
        public string Commentaire { get; private set; } = "";
        public float CommentaireDepuis { get; private set; } = 99;
        public float AnnonceDepuis { get; private set; } = 99;
        int _placeVue = -1;

        // La vibration : un à-coup sur les moments clés (départ, faute, casse, accrochage, arrivée),
        // une secousse continue selon le contact.
        int _accrochagesVus, _fautesVibrees = -1;
        static float _derniereVibration = -9f;
        float _secousse;
        readonly Queue<float> _appuis = new Queue<float>();

        /// <summary>
        /// L'élan de l'attaque, forcé au fouet : chaque coup pousse
        /// un surplus qui retombe de lui-même.
        /// </summary>
        const float ElanParAppui = 0.34f, ElanMax = 0.8f;
        float _elanAttaque;
        bool _gachetteAvant;
        /// <summary>Le sprint, au rythme des appuis : monte avec
        /// la cadence et retombe quand on relâche.</summary>
        const float FenetreCadence = 1.5f, AppuisMini = 2, AppuisMaxi = 6;
        float _cadence;

        public static void Vibrer()
        {
            // ElanMax doubles here as the shortest gap between two rumbles: 0.8 s of unscaled
            // time. Closer events are dropped.
            if (!Reglages.Vibrations || Time.unscaledTime - _derniereVibration < ElanMax) return;
            _derniereVibration = Time.unscaledTime;
        }
        void Vibrer(float dt)
        {
            var j = Joueur;
            // When the followed player changes, counters start from that horse's current values,
            // so faults and clashes that happened earlier do not all rumble at once.
            if (j != _joueurVibre)
            {
                _joueurVibre = j;
                _accrochagesVus = j != null ? j.Accrochages : 0;
                _casseVue = false;
                _fautesVibrees = j != null ? j.Fautes : 0;
                _departVibre = _arriveeVibree = false;
            }
            if (!_departVibre && Phase == PhaseCourse.Course) { _departVibre = true; Vibrer(); }
            // _fautesVibrees starts at -1 and is set on the first call, so nothing rumbles before
            // the player is known.
            if (j != null && _fautesVibrees >= 0 && j.Fautes > _fautesVibrees) { _fautesVibrees = j.Fautes; Vibrer(); }
            if (!_arriveeVibree && j != null && j.Fini >= 0) { _arriveeVibree = true; Vibrer(); }
            // Disqualification reason 4 gives the strongest shake, 1.4, against 1 for a clash. It
            // fires only once.
            if (j != null && j.Disqualifie && j.MotifDisqualification == 4 && !_casseVue)
            { _casseVue = true; _secousse = 1.4f; Vibrer(); }   // gros à-coup
            float contact = j != null && !Spectateur && Phase == PhaseCourse.Course && !j.Disqualifie
                ? (float)j.Contact : 0;                               // le contact du cheval du joueur
            if (j != null && j.Accrochages > _accrochagesVus)                       // un accrochage : un à-coup
            { _accrochagesVus = j.Accrochages; _secousse = 1f; Vibrer(); }
            // The shake fades at 2.5 per second: a clash at 1 is gone after 0.4 s, and the 1.4
            // jolt after 0.56 s.
            _secousse = Mathf.Max(0, _secousse - dt * 2.5f);    // l'à-coup retombe
            float frottement = j != null ? (float)j.Frottement / 100f : 0;
            // Example: contact 1 with rubbing 50 gives 0.45 + 0.5 × 0.3 × 1 = 0.6. Rubbing counts
            // only while there is contact.
            float effort = Mathf.Max(_secousse, contact * 0.45f + frottement * 0.3f * contact);
            CameraCourse.Secousse = effort;                                        // la caméra aussi

            var manette = UnityEngine.InputSystem.Gamepad.current;
            if (manette == null) return;
            // Below 0.02 the motors are reset once, not every frame. _manetteVibre records whether
            // a reset is still owed.
            if (effort > 0.02f && Reglages.Vibrations)
            {
                manette.SetMotorSpeeds(Mathf.Clamp01(effort * 0.8f), Mathf.Clamp01(effort * 0.5f));
                _manetteVibre = true;
            }
            else if (_manetteVibre)
            {
                manette.ResetHaptics();
                _manetteVibre = false;
            }
        }
        void OnDisable()
        {
            // Leaving the race must stop the shake and the motors. Otherwise the last speeds would
            // keep running in menus.
            Reglages.EnCourse = false;            // hors course
            CameraCourse.Secousse = 0;         // plus de tremblement hors course
            var manette = UnityEngine.InputSystem.Gamepad.current;
            if (manette != null) manette.ResetHaptics();     // la manette s'arrête de vibrer
            _manetteVibre = false;
        }
        void Update()
        {
            QualiteAdaptative.EnCourse = LaCourse != null
                && (Phase == PhaseCourse.MiseEnPlace || Phase == PhaseCourse.Course);
            Reglages.EnCourse = QualiteAdaptative.EnCourse;
            if (LaCourse == null) return;
            float dt = Time.deltaTime;
            if (EnLigne)
            {
                LireCommandes(dt);
                AppliquerInstants(dt);
                SuivreLesAutres();
                LireAnnonces();
                PoserChevaux(dt);
                Vibrer(dt);
                AnnonceDepuis += dt; CommentaireDepuis += dt;
                return;
            }
            var clavier = InputSystemKeyboard.current;
            // R is ignored while a text field has focus, so typing an R in a name does not restart
            // the race.
            if (clavier != null && !ChampTexte.Saisie && clavier.rKey.wasPressedThisFrame)
            {
                Preparer();
                return;
            }
            LireCommandes(dt);
            // During the presentation the simulation does not step. Any key, click or touch ends
            // it early.
            if (_presentation > 0 && Phase == PhaseCourse.MiseEnPlace)
            {
                _presentation -= dt;
                var toucheCommencer = ChampTexte.Saisie ? null : InputSystemKeyboard.current;
                if (toucheCommencer != null && toucheCommencer.anyKey.wasPressedThisFrame)
                    _presentation = 0;
                var souris = UnityEngine.InputSystem.Mouse.current;
                if (souris != null && souris.leftButton.wasPressedThisFrame)
                    _presentation = 0;
                var doigt = UnityEngine.InputSystem.Touchscreen.current;
                if (doigt != null && doigt.primaryTouch.press.wasPressedThisFrame)
                    _presentation = 0;
                SuivreLesAutres();
                PoserChevaux(dt);
                AnnonceDepuis += dt; CommentaireDepuis += dt;
                return;
            }
            // Time added per frame is capped at 0.1 s, so one long frame runs at most 6 steps
            // instead of a catch-up burst. The rest stays in _reserve and sets the interpolation
            // fraction.
            _reserve += Mathf.Min(dt, 0.1f);
            while (_reserve >= Pas)
            {
                _reserve -= Pas;
                Etape();
            }
            SuivreLesAutres();
            PoserChevaux(dt);
            Vibrer(dt);
            AnnonceDepuis += dt; CommentaireDepuis += dt;
        }
        /// <summary>
        /// La caméra de suite : le cheval regardé de l'extérieur.
        /// TAB ou l'épaule droite passent au suivant, l'épaule gauche au précédent,
        /// L revient au leader, J à soi-même.
        /// Disqualifié, le joueur passe au leader au bout de trois secondes.
        /// </summary>
        void SuivreLesAutres()
        {
            if (LaCourse == null || LaCourse.Coureurs.Count == 0) return;
            if (Suivi == null) Suivi = Joueur;
            bool eliminated = !Spectateur && Joueur != null && Joueur.Disqualifie;
            PeutRegarder = Spectateur || eliminated || Joueur != null && Joueur.Fini >= 0;
            if (eliminated && Suivi == Joueur)
            {
                // Unscaled time is used so that the three-second wait before switching to the
                // leader also passes when the game is slowed.
                _perduDepuis += Time.unscaledDeltaTime;
                if (_perduDepuis > 3f) Suivi = Leader();
            }
            else if (!eliminated) _perduDepuis = 0;
            // A watched horse that gets disqualified is swapped for the leader, so the camera
            // never stays on a removed horse.
            if (Suivi != null && Suivi != Joueur && Suivi.Disqualifie) Suivi = Leader();
            if (!PeutRegarder)
            {
                // While the player may not look around, the camera is forced back onto the
                // player's horse and any queued request is dropped.
                if (Suivi != Joueur) Suivi = Joueur;
                _demandeSuivant = false;
                return;
            }
            var clavier = ChampTexte.Saisie ? null : InputSystemKeyboard.current;
            var manette = UnityEngine.InputSystem.Gamepad.current;
            bool suivant = _demandeSuivant || (clavier != null && clavier.tabKey.wasPressedThisFrame)
                                        || (manette != null && manette.rightShoulder.wasPressedThisFrame);
            bool precedent = manette != null && manette.leftShoulder.wasPressedThisFrame;
            _demandeSuivant = false;
            if (suivant || precedent)
                Suivi = Voisin(Suivi, suivant ? 1 : -1);
            if (clavier != null && clavier.lKey.wasPressedThisFrame) Suivi = Leader();
            if (clavier != null && clavier.jKey.wasPressedThisFrame && !Spectateur && Joueur != null) Suivi = Joueur;
        }
        public void DemanderSuivant() => _demandeSuivant = true;
        Coureur Leader()
        {
            Coureur meilleur = null;
            foreach (var c in LaCourse.Coureurs)
                if (!c.Disqualifie && (meilleur == null || c.X > meilleur.X)) meilleur = c;
            return meilleur ?? Joueur;
        }
        Coureur Voisin(Coureur depuis, int sens)
        {
            var classement = new List<Coureur>();
            foreach (var c in LaCourse.Coureurs) if (!c.Disqualifie) classement.Add(c);
            if (classement.Count == 0) return depuis;
            classement.Sort((a, b) => b.X.CompareTo(a.X));
            int i = classement.IndexOf(depuis);
            // A horse not in the ranking (for example disqualified) gives the front-runner.
            // Otherwise the index wraps both ways: stepping back from first gives last.
            i = i < 0 ? 0 : (i + sens + classement.Count) % classement.Count;
            return classement[i];
        }
        Coureur _joueurVibre;
        bool _departVibre, _arriveeVibree, _manetteVibre, _casseVue;

        /// <summary>
        /// La position affichée d'un coureur : interpolée entre le pas d'avant et le pas courant.
        /// En ligne, l'état reçu tel quel.
        /// </summary>
        public void Affiche(Coureur r, out double x, out double lat, out double phase)
        {
            int i = r.Numero - 1;
            if (EnLigne || i < 0 || i >= _xPrec.Length)
            { x = r.X; lat = r.Lat; phase = r.Phase; return; }
            // t is the fraction of a step already accumulated. Example: _reserve 0.008 with a step
            // of 1/60 gives t ≈ 0.48. In edit mode t is 1, so the latest state is shown.
            double t = Application.isPlaying ? Math.Min(1.0, _reserve / Pas) : 1.0;
            // Moving more than 3 m in one step means a reset or teleport. Showing the new position
            // directly avoids a horse sliding across the track.
            if (Math.Abs(r.X - _xPrec[i]) > 3)
                t = 1.0;                            // un saut : pas d'interpolation
            x = _xPrec[i] + (r.X - _xPrec[i]) * t;
            lat = _latPrec[i] + (r.Lat - _latPrec[i]) * t;
            phase = _phasePrec[i] + (r.Phase - _phasePrec[i]) * t;
        }
        void MemoriserEtat()
        {
            var cs = LaCourse.Coureurs;
            for (int i = 0; i < cs.Count && i < _xPrec.Length; i++)
            { _xPrec[i] = cs[i].X; _latPrec[i] = cs[i].Lat; _phasePrec[i] = cs[i].Phase; }
        }
        /// <summary>Chaque coup ajoute de l'élan, puis l'élan retombe.</summary>
        bool Marteler(int coups)
        {
            for (int i = 0; i < coups; i++)
            {
                // Each press adds 0.34, capped at 0.8, so three quick presses reach the cap.
                _elanAttaque = Mathf.Min(ElanMax, _elanAttaque + ElanParAppui);
                _appuis.Enqueue(Time.unscaledTime);
            }
            // Only presses within the last 1.5 s count toward the cadence.
            while (_appuis.Count > 0 && Time.unscaledTime - _appuis.Peek() > FenetreCadence)
                _appuis.Dequeue();
            float rythme = _appuis.Count / FenetreCadence;
            // Example: 6 presses in the window gives 4 per second, so (4 − 2) / (6 − 2) = 0.5. At
            // 2 per second or fewer the cadence is 0, and at 6 or more it is 1.
            _cadence = Mathf.Clamp01((rythme - AppuisMini) / (AppuisMaxi - AppuisMini));
            // The surge fades at 1 per second of frame time, so a full 0.8 lasts 0.8 s without new
            // presses.
            _elanAttaque = Mathf.Max(0, _elanAttaque - Time.deltaTime);
            return _elanAttaque > 0;
        }
        /// <summary>L'élan en cours, 0 à 1.</summary>
        public float ElanAttaque => Mathf.Clamp01(_elanAttaque / ElanMax);
        /// <summary>Cadence des appuis 0 à 1 : monte avec le rythme, retombe vite.</summary>
        public float CadenceSprint => _cadence;

        void LireCommandes(float dt)
        {
            var j = Joueur;
            // Without a horse to drive, not even the on-screen controls are updated.
            if (j == null) return;
            int impulsion = 0, attaque = 0;
            bool gauche = false, droite = false, attaquer = false, retenir = false, oreilles = false;
            var clavier = ChampTexte.Saisie ? null : InputSystemKeyboard.current;
            if (clavier != null)
            {
                if (clavier.upArrowKey.wasPressedThisFrame) impulsion += 1;
                if (clavier.downArrowKey.wasPressedThisFrame) impulsion -= 1;
                gauche |= clavier.leftArrowKey.isPressed;
                droite |= clavier.rightArrowKey.isPressed;
                attaquer |= clavier.spaceKey.isPressed;
                if (clavier.spaceKey.wasPressedThisFrame) attaque++;
                retenir |= clavier.leftShiftKey.isPressed || clavier.rightShiftKey.isPressed;
                oreilles |= clavier.oKey.wasPressedThisFrame;
            }
            var manette = UnityEngine.InputSystem.Gamepad.current;
            if (manette != null)
            {
                if (manette.dpad.up.wasPressedThisFrame || manette.buttonNorth.wasPressedThisFrame) impulsion += 1;
                if (manette.dpad.down.wasPressedThisFrame || manette.buttonEast.wasPressedThisFrame) impulsion -= 1;
                float h = manette.leftStick.x.ReadValue();
                gauche |= h < -0.45f || manette.dpad.left.isPressed;
                droite |= h > 0.45f || manette.dpad.right.isPressed;
                // The trigger counts as one whip stroke on each crossing of 0.5. Holding it down
                // does not repeat the stroke.
                bool gachette = manette.rightTrigger.ReadValue() > 0.5f;   // pression franche : le fouet, coup par coup
                attaquer |= gachette || manette.buttonSouth.isPressed;
                if (gachette && !_gachetteAvant) attaque++;
                if (manette.buttonSouth.wasPressedThisFrame) attaque++;
                _gachetteAvant = gachette;
                retenir |= manette.leftTrigger.ReadValue() > 0.5f;
                oreilles |= manette.buttonWest.wasPressedThisFrame;
            }
            var renes = BlocRenes.Instance;                         // les commandes du Bloc-Rênes, s'il est là
            if (renes != null)
            {
                impulsion += renes.PrendreImpulsion();
                gauche |= renes.TireGauche; droite |= renes.TireDroite;
                attaquer |= renes.Attaque;
                attaque += renes.PrendreCoupsAttaque();             // les coups de fouet
                retenir |= renes.Retient;
                oreilles |= renes.PrendreOreilles();
            }
            var boutons = CommandesEcran.Instance;                 // les boutons de l'écran
            if (boutons != null)
            {
                impulsion += boutons.PrendreImpulsion();
                gauche |= boutons.TireGauche; droite |= boutons.TireDroite;
                attaquer |= boutons.Attaque;
                attaque += boutons.PrendreCoupsAttaque();          // les coups de fouet
                retenir |= boutons.Retient;
                oreilles |= boutons.PrendreOreilles();
            }
            var doigt = GestesTactiles.Instance;                       // les gestes tactiles
            if (doigt != null)
            {
                impulsion += doigt.PrendreImpulsion();
                gauche |= doigt.TireGauche; droite |= doigt.TireDroite;
                attaquer |= doigt.Attaque;
                attaque += doigt.PrendreCoupsAttaque();
                retenir |= doigt.Retient;
            }
            // La conduite assistée : seulement quand rien n'est tiré
            bool assistee = false;
            // Assistance steers only while the player is not steering, only during the race, and
            // never while watching another horse.
            if ((Reglages.ConduiteAssistee || Ecran.Tactile) && !gauche && !droite && Phase == PhaseCourse.Course
                && !Spectateur && !Regarde)
            {
                int sens = Pilotage.Assistance(LaCourse, j);
                assistee = true;
                if (sens < 0) gauche = true; else if (sens > 0) droite = true;
            }
            // Le pilote automatique de la session, sinon le fouet du joueur
            var session = SessionEnLigne.Instance;
            bool auto = session != null && session.PiloteAuto;
            if (auto)
                session.PiloterAuto(j, Phase, LaCourse.Distance, ref impulsion, ref gauche, ref droite, ref attaquer);
            else
                attaquer = Marteler(attaque);
            _commande = new CommandeDriver
            {
                Allure = Math.Sign((double)impulsion),
                Direction = (droite ? 1 : 0) - (gauche ? 1 : 0),
                Attaque = attaquer,
                Sprint = auto ? 0.5f : _cadence,
                Retenir = retenir,
                Oreilles = oreilles && j.Bouchons && Phase == PhaseCourse.Course,
            };
            if (boutons != null)
            {
                boutons.Assistee = assistee;
                boutons.MontrerOreilles(j.Bouchons, Phase == PhaseCourse.Course && j.Fini < 0 && !j.Disqualifie);
                boutons.Montrer(_commande.Direction, retenir, attaquer, j.AllureEffective);
                boutons.MontrerVitesse(Phase == PhaseCourse.Course ? Mathf.RoundToInt((float)j.V * 3.6f) : 0);
                boutons.MontrerSprint(_cadence, attaquer);
                boutons.MontrerReserve((float)(j.Reserve / 100), j.Fini < 0 && !j.Disqualifie
                    && j.ModeCourse != Mode.Attaque && j.Reserve > 15 && LaCourse.Distance - j.X <= j.DistanceAttaque);
            }
            if (renes != null)
            {
                renes.Montrer(_commande.Direction, retenir, attaquer, j.Allure);
                renes.MontrerOreilles(j.Bouchons, Phase == PhaseCourse.Course && j.Fini < 0 && !j.Disqualifie);
                renes.MontrerReserve((float)(j.Reserve / 100), j.Fini < 0 && !j.Disqualifie
                    && j.ModeCourse != Mode.Attaque && j.Reserve > 15 && LaCourse.Distance - j.X <= j.DistanceAttaque);
            }
            if (Spectateur) return;                 // le spectateur : pas de commandes
            if (EnLigne)
            {
                _depuisEnvoi += dt;
                // A pace step or plug pull is sent in the same frame. Changes in steering, attack
                // or hold are sent when they happen. Otherwise the command is resent every quarter
                // second, so the server keeps receiving it even when nothing changes.
                if ((_commande.Allure != 0 || _commande.Oreilles || _commande.Direction != _envoyee.Direction
                     || _commande.Attaque != _envoyee.Attaque || _commande.Retenir != _envoyee.Retenir
                     || _depuisEnvoi > 0.25f) && session != null)
                {                                  // envoyé au changement, ou renvoyé tous les quarts de seconde
                    session.Commander(_commande);
                    _envoyee = _commande; _depuisEnvoi = 0;
                }
            }
            else if (_seance != null) _seance.Commander(j, _commande);
        }
        void Etape()
        {
            // The current state is saved before stepping. Affiche then interpolates from this step
            // to the new one.
            MemoriserEtat();
            _seance.Etape();
            Phase = _seance.Phase;
            EchauffementReste = _seance.EchauffementReste;
            LireAnnonces();
        }
        /// <summary>
        /// Les instants reçus, affichés avec un léger retard : l'horloge d'affichage se place entre
        /// deux instants et l'état est interpolé entre eux ; au-delà du dernier, on y reste.
        /// Les valeurs discrètes viennent de l'instant le plus récent.
        /// </summary>
        void AppliquerInstants(float dt)
        {
            var session = SessionEnLigne.Instance;
            if (session == null) return;
            var instants = session.Instants;
            if (instants.Count == 0) return;
            var recent = instants[instants.Count - 1];
            double cible = recent.Horloge - RetardAffichage;
            // The display clock snaps to the target on the first snapshot, or when it drifts more
            // than 0.6 s away, after a stall or a reconnection.
            if (!_horlogePrete || Math.Abs(_horloge - cible) > 0.6)
            {
                _horloge = cible;                       // première arrivée, ou recalage après une saute
                _horlogePrete = true;
            }
            else
            {
                _horloge += dt;                         // horloge continue : pas d'à-coup aux raccords
                // Otherwise the clock moves with real time and closes the gap by a fraction of
                // about 2 × dt. With dt 1/60, about 3% of the gap is closed each frame, so
                // speed-ups stay smooth.
                _horloge += (cible - _horloge) * Math.Min(1.0, dt * 2);
            }
            var prec = instants[0];
            var suiv = recent;
            // The search starts from the newest snapshot and stops at the first pair around the
            // clock. If the clock is before every snapshot, the first and newest are kept, and t
            // then limits the result to the range.
            for (int i = instants.Count - 1; i > 0; i--)
                if (instants[i - 1].Horloge <= _horloge) { prec = instants[i - 1]; suiv = instants[i]; break; }
            double t = suiv.Horloge > prec.Horloge
                ? Math.Max(0, Math.Min(1, (_horloge - prec.Horloge) / (suiv.Horloge - prec.Horloge)))
                : 1;
            Phase = suiv.Phase;
            LaCourse.Lancee = Phase != PhaseCourse.MiseEnPlace && Phase != PhaseCourse.Echauffement;
            EchauffementReste = suiv.Echauffement;
            LaCourse.Finie = Phase == PhaseCourse.Arrivee;
            LaCourse.Temps = prec.TempsCourse + (suiv.TempsCourse - prec.TempsCourse) * t;
            if (LeDepart != null)
            {                                           // la voiture de départ : sa position interpolée
                LeDepart.CarX = prec.CarX + (suiv.CarX - prec.CarX) * t;
                LeDepart.V = suiv.CarV;
            }
            int n = Math.Min(LaCourse.Coureurs.Count, Math.Min(prec.Coureurs.Length, suiv.Coureurs.Length));
            for (int i = 0; i < n; i++)
            {
                var c = LaCourse.Coureurs[i];
                var a = prec.Coureurs[i];
                var b = suiv.Coureurs[i];
                // More than 6 m between two snapshots is treated as a jump. The horse is placed
                // directly and not slid across.
                bool recalage = Math.Abs(b.X - a.X) > 6;   // un saut : on ne lisse pas entre les deux
                c.X = recalage ? b.X : a.X + (b.X - a.X) * t;
                // Lateral position and speed are always blended, even across a jump.
                c.Lat = a.Lat + (b.Lat - a.Lat) * t;
                c.V = a.V + (b.V - a.V) * t;
                c.Phase = recalage ? b.Phase : a.Phase + (b.Phase - a.Phase) * t;
                LanmeRex.Reseau.InstantCourse.Appliquer(b, c);               // les discrets viennent de l'instant récent
            }
            int k = instants.IndexOf(prec);                 // les instants trop anciens sont jetés,
            // Snapshots older than two before the one in use are dropped. The list stays short,
            // and one earlier pair is kept for a clock that falls back slightly.
            if (k > 2) instants.RemoveRange(0, k - 2);      // deux restent avant le précédent
        }
        /// <summary>Pour les tests visuels : des secondes de course d'un coup, sans rendu.</summary>
        public void Simuler(double secondes)
        {
            // Seconds are rounded to whole steps: 1.0 s gives 60 steps, and 0.005 s gives none.
            int pas = (int)Math.Round(secondes / Pas);
            for (int i = 0; i < pas; i++)
            {
                Etape();
                // Only the last 120 steps, which is 2 s, place the horses, so the visual state has
                // settled without the cost of placing them every step.
                if (i >= pas - 120) PoserChevaux((float)Pas);   // les deux dernières secondes : on les pose
            }
            if (pas == 0) PoserChevaux(0);
        }
        /// <summary>Simule jusqu'au lacher (ou maxi) : pour vérifier le rendu du départ.</summary>
        public void SimulerJusquAuLacher(double maxi = 90)
        {
            // The loop counts steps, so maxi is in seconds of simulation: 90 s is 5400 steps.
            for (double t = 0; t < maxi / Pas && (Phase == PhaseCourse.MiseEnPlace || Phase == PhaseCourse.Echauffement); t++)
                Etape();
            PoserChevaux(0);
        }
        public void SimulerJusquALArrivee(double maxi = 600)
        {
            for (double t = 0; t < maxi / Pas && Phase != PhaseCourse.Arrivee; t++)
                Etape();
            PoserChevaux(0);
        }
        bool _departAnnonce;
        RepereJoueur _repere;        // le repère sous le cheval du joueur, fabriqué à la demande
        /// <summary>
        /// Le repère sous le cheval du joueur.
        /// Caché en vue du sulky, en regardant un autre cheval, pendant la cérémonie et à l'arrivée.
        /// </summary>
        void PoserRepere(Coureur j, ChevalProvisoire ch, float dt)
        {
            if (j == null || ch == null) return;
            if (_repere == null)
            {
                if (formes == null) return;
                _repere = RepereJoueur.Fabriquer(transform, formes, new Color(1.0f, 0.82f, 0.32f));
                // The marker is made only once the shape material exists. If the factory fails,
                // the next call tries again.
                if (_repere == null) return;   // pas de repère possible
            }
            var cam = FindFirstObjectByType<CameraCourse>();
            bool visible = !(cam != null && cam.vue == VueCourse.Sulky) && !Regarde && !Spectateur
                && !PodiumArrivee.EnCeremonie && !j.Disqualifie && Phase != PhaseCourse.Arrivee;
            _repere.Suivre(ch.Repere != null ? ch.Repere.position : ch.transform.position,
                ch.transform.rotation, visible, dt);
        }
        /// <summary>
        /// Pose chaque cheval à sa place sur la piste et lui donne ses gestes ;
        /// le signe dépend du côté de la corde.
        /// </summary>
        void PoserChevaux(float dt)
        {
            float signe = LaPiste != null && LaPiste.CordeAGauche ? 1f : -1f;
            for (int i = 0; i < _chevaux.Count && i < LaCourse.Coureurs.Count; i++)
            {
                var c = LaCourse.Coureurs[i];
                var ch = _chevaux[i];
                // A disqualified horse is hidden only when its start faults reach three. Horses
                // disqualified for other reasons stay on the track.
                bool present = !c.Disqualifie || c.FautesDepart < 3;   // disqualifié après trois fautes au départ : retiré
                if (ch.gameObject.activeSelf != present) ch.gameObject.SetActive(present);
                if (present)
                {
                    if (!c.Bouchons) ch.Deboucher();   // les bouchons retirés
                    if (c == Joueur) PoserRepere(c, ch, dt);
                    if (c == Joueur && Phase == PhaseCourse.Course && c.Fini < 0 && !c.Disqualifie)
                    {
                        // Overtakes are counted from drops in the player's place during the race
                        // only. Going from 5th to 2nd in one frame adds 3, and losing places
                        // subtracts nothing.
                        if (_placeVue > 0 && c.Place > 0 && c.Place < _placeVue)
                            Depassements += _placeVue - c.Place;       // plusieurs places gagnées d'un coup comptent toutes
                        if (c.Place > 0) _placeVue = c.Place;
                    }
                    Affiche(c, out double x, out double lat, out double phase);
                    // X is measured from the race start. S0 shifts it to the track's own distance
                    // coordinate before placement.
                    double sMondial = LaPiste.S0 + x;
                    ch.Poser(PisteMaillage.Monde(LaPiste, sMondial, lat, 0), PisteMaillage.Orientation(LaPiste, sMondial, lat),
                             phase, c.V, c.Faute > 0, c.ModeCourse == Mode.Attaque, dt,
                             Phase == PhaseCourse.MiseEnPlace || Phase == PhaseCourse.Echauffement);
                    double ecart = c.LatCible - c.Lat;
                    float consigne = c == Joueur && !Spectateur
                        ? (float)_commande.Direction
                        : Math.Abs(ecart) < 0.25 ? 0f : Mathf.Clamp((float)ecart * 2.0f, -1f, 1f) * signe;
                    float tenue = c.RetenirTenu ? 1f : c.ModeCourse == Mode.Retenir ? 0.5f : 0f;
                    // The back effort rises with pace: 0.25 at pace 3, 0.5 at 4 and above, and 1
                    // in attack.
                    float dos = c.ModeCourse == Mode.Attaque ? 1f : c.AllureEffective >= 4 ? 0.5f : c.AllureEffective == 3 ? 0.25f : 0f;
                    ch.Mener(consigne, tenue, dos);
                }
            }
            if (_voiture != null) _voiture.Placer(dt);
            if (_autostart != null && _autostart.gameObject.activeSelf) _autostart.Placer(dt);
        }
        /// <summary>
        /// Les annonces et les commentaires de la course :
        /// ceux de la séance, ou en ligne ceux du serveur.
        /// </summary>
        void LireAnnonces()
        {
            // The start call is made once per component, on the first frame the race is under way
            // and not yet finished.
            if (LaCourse != null && LaCourse.Lancee && !LaCourse.Finie && !_departAnnonce)
            { _departAnnonce = true; CommentateurVoix.Depart(); }
            if (EnLigne)
            {
                var session = SessionEnLigne.Instance;
                if (session != null)
                    while (session.Annonces.Count > 0)
                        Dire(session.Annonces.Dequeue());        // les annonces du serveur
                if (session != null)
                    while (session.Commentaires.Count > 0)
                        Commenter(session.Commentaires.Dequeue());
                return;
            }
            if (_seance == null) return;
            foreach (var a in _seance.Annonces)
            {
                if (a.Commentaire)
                    Commenter(a.Texte);
                else if (a.Numero == 0 || (Joueur != null && a.Numero == Joueur.Numero))
                    Dire(a.Texte == "Course terminée." ? (Ecran.Tactile ? "Course terminée. Touchez COURIR UNE AUTRE COURSE." : "Course terminée. R pour en courir une autre.") : a.Texte);
            }
            // The session's list is emptied after reading, so each announcement is shown only
            // once.
            _seance.Annonces.Clear();
        }
        void Dire(string texte)
        {
            Annonce = texte;
            AnnonceDepuis = 0;
        }
        /// <summary>Une réplique du commentateur.</summary>
        void Commenter(string texte)
        {
            Commentaire = texte;
            CommentaireDepuis = 0;
            CommentateurVoix.Parler(texte);
        }
    }
}
