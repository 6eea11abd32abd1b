/*
 * Builds one simulated race session and then runs it step by step. The constructor picks the venue
 * and track, draws or loads every runner, sets odds and posts the opening announcements. After
 * that, Etape is called once per fixed step of 1/60 s and branches on Phase: warm-up, lining up
 * for the start, the race itself, then a coast-down after the finish. Player input arrives through
 * Commander, is kept per runner in _commandes and is re-applied on every step. All text goes into
 * Annonces: Dire writes player or field messages, and Commentaire writes commentator lines and
 * stamps the time used to space them apart.
 */
using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    public sealed class SeanceCourse
    {
        /// <summary>Pas fixe de simulation : 60 Hz.</summary>
        public const double Pas = 1.0 / 60.0;

        /// <summary>
        /// The one random source for the session: the constructor's draws use it, and it is also
        /// handed to Course, Depart, Pilotage.Piocher, Ferrures.ChoixMachine and Preparer. A
        /// nonzero seed therefore reproduces a session only if these calls happen in the same
        /// order.
        /// </summary>
        readonly Random _rnd;

        // ---------------------------------------------------------------
        // SEANCE DE COURSE
        // Une seance reunit le lieu, l'echauffement, le depart et une
        // legende eventuelle. La simulation tourne a pas fixe, les menus
        // ne font que la commander.
        // ---------------------------------------------------------------
        public Hippodrome Lieu { get; private set; }
        public Piste Piste { get; private set; }
        public Course Course { get; private set; }
        public Depart Depart { get; private set; }
        /// <summary>
        /// Decides which branch of Etape runs on each step.
        /// </summary>
        public PhaseCourse Phase { get; private set; }
        /// <summary>
        /// Null unless the requested legend exists and has at least two runners.
        /// </summary>
        public CourseLegende Legende { get; private set; }

        /// <summary>Horloge de simulation en secondes.</summary>
        public double Horloge { get; private set; }
        /// <summary>Secondes d'echauffement restant a faire.</summary>
        public double EchauffementReste { get; private set; }

        /// <summary>
        /// Player id to runner. Reprendre can move a runner to a new key.
        /// </summary>
        public readonly Dictionary<int, Coureur> ParJoueur = new Dictionary<int, Coureur>();
        public readonly List<AnnonceCourse> Annonces = new List<AnnonceCourse>();
        /// <summary>
        /// Last command per player-driven runner. Etape re-applies it on every step, and Abandonner
        /// removes it.
        /// </summary>
        readonly Dictionary<Coureur, CommandeDriver> _commandes = new Dictionary<Coureur, CommandeDriver>();
        /// <summary>
        /// Players whose finishing place has already been announced, so that message is given only
        /// once.
        /// </summary>
        readonly HashSet<Coureur> _arriveeDite = new HashSet<Coureur>();
        /// <summary>
        /// Player runners in the order they were created. Their index is also the index into the
        /// four per-player arrays below, which the constructor sizes to this list.
        /// </summary>
        readonly List<Coureur> _humains = new List<Coureur>();
        /// <summary>
        /// Each player's fault count, copied just before Course.Avancer so that the step's new
        /// faults can be found afterwards.
        /// </summary>
        int[] _fautesAvant = Array.Empty<int>();
        /// <summary>
        /// One bit mask of one-shot warnings per player: 1 tired, 2 exhausted, 4 attack hint, 8
        /// reserve empty, 16 low morale, 32 rubbing, 64 broken gait. Bits 32 and 64 are cleared
        /// again when the condition passes, so those two warnings can repeat.
        /// </summary>
        int[] _alertes = Array.Empty<int>();
        /// <summary>
        /// Last accident and recovery counts already announced per player; a larger count means a
        /// new event.
        /// </summary>
        int[] _accrochagesVus = Array.Empty<int>();
        int[] _rattrapesVus = Array.Empty<int>();
        readonly HashSet<Coureur> _disqualifiesDits = new HashSet<Coureur>();
        /// <summary>
        /// Starts far in the past so the first spacing checks against the last comment pass at
        /// once.
        /// </summary>
        double _dernierCommentaire = -99;
        /// <summary>
        /// Key of the last slope announced; int.MinValue matches no real key.
        /// </summary>
        int _reliefDit = int.MinValue;
        /// <summary>
        /// Reused on every call to Commenter to hold the non-disqualified runners sorted by place.
        /// </summary>
        readonly List<Coureur> _ordreCommentaire = new List<Coureur>();
        readonly HashSet<Coureur> _attaquesDites = new HashSet<Coureur>();
        readonly HashSet<Coureur> _daiDits = new HashSet<Coureur>();
        readonly HashSet<Coureur> _epaisseurDits = new HashSet<Coureur>();
        readonly HashSet<Coureur> _abriDites = new HashSet<Coureur>();
        /// <summary>
        /// Race time at which each runner's outside move was last announced; the same runner is not
        /// repeated within 40 s.
        /// </summary>
        readonly Dictionary<Coureur, double> _remonteesDites = new Dictionary<Coureur, double>();
        double _meneToujoursDit = -99;
        /// <summary>
        /// Fault counts already commented, indexed like Course.Coureurs. Commenter resizes it when
        /// the runner count changes.
        /// </summary>
        int[] _fautesCommentees = Array.Empty<int>();
        /// <summary>
        /// A new leader becomes the candidate, and is only announced after holding the lead for 1.5
        /// s; this avoids a comment on every brief swap.
        /// </summary>
        Coureur _teteCommentee, _teteCandidate; double _teteDepuis;
        /// <summary>
        /// Tracks the first player's place over windows of 6 s to detect gains or losses.
        /// </summary>
        Coureur _placeSuivie; int _placeAvant; double _placeDepuis;
        /// <summary>
        /// _relance rotates the filler topic in Relancer; _meneToujoursFois alternates the wording
        /// of the "still leads" line.
        /// </summary>
        int _relance, _meneToujoursFois;
        bool _miCourseDite, _milleDit, _cinqCentsDit, _quinzeCentsDit,
             _ligneDroiteDite, _trainDit, _etireDit, _groupeDit, _publicDit,
             _tientBonDit, _centDit, _arriveeCommentee;

        public SeanceCourse(ParametresSeance p, IList<EngageHumain> humains)
        {
            // A seed of 0 means an unseeded, non-reproducible Random.
            _rnd = p.Graine != 0 ? new Random(p.Graine) : new Random();
            // Falls back to the meeting's default venue when Par returns null for the requested
            // one.
            Lieu = Hippodrome.Par(p.Hippodrome) ?? Hippodrome.Par(Reunion.Hippodrome);
            Piste = Lieu.Construire();
            Piste.PoserDepart(p.Distance);
            // Outside trot, Attele and Monte are both false. In trot, exactly one of them is true,
            // chosen by p.Monte. The ground counts as wet from Lourd upwards.
            Course = new Course(_rnd)
            {
                Piste = Piste, Disc = Lieu.Disc,
                Attele = Lieu.Disc == Discipline.Trot && !p.Monte,
                Monte = Lieu.Disc == Discipline.Trot && p.Monte,
                Distance = p.Distance, DelaiApresPremier = p.DelaiApresPremier,
                Meteo = new Meteo
                {
                    DrainTerrain = Ferrures.DrainTerrain(p.Terrain),
                    Humide = p.Terrain >= Ferrures.Lourd,
                    VentX = 1, VentY = 0, VentForce = 8
                }
            };
            Legende = string.IsNullOrEmpty(p.Legende) ? null : Legendes.Par(p.Legende);
            if (Legende != null && Legende.Partants.Length < 2) Legende = null;
            // A legend replaces the ground drain taken from p.Terrain, but Humide above still
            // follows p.Terrain.
            if (Legende != null) Course.Meteo.DrainTerrain = Legende.Terrain;
            int nh = humains?.Count ?? 0;
            // une legende est affichee telle qu'elle a couru : meme nombre de partants
            int n = Legende != null ? Math.Min(16, Legende.Partants.Length) : Math.Max(2, Math.Min(16, Math.Max(p.Partants, nh)));
            var entries = new List<int>(); for (int i = 0; i < n; i++) entries.Add(i);
            // Fisher–Yates shuffle of the post indices 0..n-1.
            for (int i = n - 1; i > 0; i--) { int j = _rnd.Next(i + 1); int t = entries[i]; entries[i] = entries[j]; entries[j] = t; }
            var humainAt = new Dictionary<int, EngageHumain>();
            // Les postes tires pour les humains sont ranges dans l'ordre, puis
            // attribues aux joueurs par classement decroissant. Sous une
            // legende, le joueur tient le poste de son choix (PartantDuJoueur).
            int hN = Math.Min(nh, n);
            // The first hN shuffled posts go to players. Sorting them gives the better-ranked
            // players the lower posts.
            var posts = entries.GetRange(0, hN);
            posts.Sort();
            var hIndex = new List<int>(); for (int i = 0; i < hN; i++) hIndex.Add(i);
            // Player indices ordered by Classement, highest first. With drawn posts {7,2} sorted
            // to {2,7}, a player with Classement 30 gets post 2 and one with Classement 10 gets
            // post 7.
            hIndex.Sort((a, b) => humains[b].Classement.CompareTo(humains[a].Classement));
            for (int i = 0; i < hN; i++) humainAt[posts[i]] = humains[hIndex[i]];
            // Under a legend, only the first player gets a runner, on the chosen post clamped to
            // 0..n-1; any other players get none.
            if (Legende != null && nh > 0) { humainAt.Clear(); humainAt[Math.Max(0, Math.Min(n - 1, p.PartantDuJoueur))] = humains[0]; }
            for (int idx = 0; idx < n; idx++)
            {
                bool isHuman = humainAt.TryGetValue(idx, out EngageHumain eh);
                // The post index also fixes the saddle number, which is idx + 1.
                var r = new Coureur { Numero = idx + 1 };
                // Machine names come from Noms by post; its 16 entries match the 16-runner cap, so
                // no name repeats.
                r.Nom = isHuman ? eh.Nom : Noms[idx % Noms.Length];
                r.Driver = isHuman ? eh.Driver : null;
                r.PiloteParLeJoueur = isHuman;
                // Random baseline for every runner. A legend or the player's own horse overwrites
                // it below.
                r.Stats = new StatsCheval
                {
                    Vitesse = Tirer(60, 92), Endurance = Tirer(60, 92),
                    Acceleration = Tirer(55, 90), Mental = Tirer(55, 90)
                };
                r.Jockey = new StatsJockey
                {
                    Main = Tirer(55, 92), Virage = Tirer(55, 92),
                    Finish = Tirer(55, 92), Depart = Tirer(55, 92)
                };
                r.DistancePreferee = 2500 + _rnd.Next(500);
                r.Tactique = Pilotage.Piocher(_rnd);
                // Sous legende : le partant reprend sa fiche.
                PartantLegende pl = Legende != null ? Legende.Partants[idx] : null;
                if (pl != null)
                {
                    // The player keeps their own name unless they sit in the winner's slot, where
                    // the legend's name stays.
                    r.Nom = isHuman && !pl.Vainqueur ? eh.Nom : pl.Nom;
                    r.Stats = pl.Cheval; r.Jockey = pl.Driver; r.Tactique = pl.Tactique;
                    r.DistancePreferee = p.Distance; r.Robe = pl.Robe;
                }
                // Day form between 0.97 and 1.03. Preparer uses it with lot below.
                double forme = 0.97 + _rnd.NextDouble() * 0.06; // forme du jour
                // Only randomly drawn machine runners are adjusted. Niveau is clamped to 0..3 as
                // an index into the level tables. At level 3, horse qualities gain 14, driver
                // skills gain 20 and form is multiplied by 1.026; level 1 changes nothing.
                if (!isHuman && pl == null && p.Niveau != 1)
                {
                    // Niveau de course du champ : seuls les partants tires au hasard
                    // sont ajustes ; les partants d'une legende gardent leur fiche.
                    int lvl = Math.Max(0, Math.Min(3, p.Niveau));
                    double bonus = NiveauQualites[lvl];
                    double bonusMain = NiveauMain[lvl];
                    forme *= NiveauPerf[lvl];
                    r.Stats = new StatsCheval
                    {
                        Vitesse = Course.Borne(r.Stats.Vitesse + bonus, 40, 99),
                        Endurance = Course.Borne(r.Stats.Endurance + bonus, 40, 99),
                        Acceleration = Course.Borne(r.Stats.Acceleration + bonus, 40, 99),
                        Mental = Course.Borne(r.Stats.Mental + bonus, 40, 99)
                    };
                    r.Jockey = new StatsJockey
                    {
                        Main = Course.Borne(r.Jockey.Main + bonusMain, 35, 99),
                        Virage = Course.Borne(r.Jockey.Virage + bonusMain, 35, 99),
                        Finish = Course.Borne(r.Jockey.Finish + bonusMain, 35, 99),
                        Depart = Course.Borne(r.Jockey.Depart + bonusMain, 35, 99)
                    };
                }
                // Random offset with sigma 6, rounded and bounded to ±15. It is drawn for every
                // runner, so the random sequence does not depend on who is human.
                double lot = Course.Borne(Math.Round(Gauss() * 6), -15, 15);
                if (isHuman && pl == null)
                {
                    // Player without a legend: fixed equal stats, neutral form and zero offset.
                    // With MemeChevalPourTous every player keeps exactly this horse.
                    r.Stats = new StatsCheval { Vitesse = 80, Endurance = 80, Acceleration = 75, Mental = 75 };
                    r.Jockey = new StatsJockey { Main = 75, Virage = 75, Finish = 75, Depart = 75 };
                    r.DistancePreferee = p.Distance; forme = 1; lot = 0;
                    // la course tourne sur le vrai cheval du joueur ; MemeChevalPourTous garde les pilotes tous egalement bien montes
                    if (!p.MemeChevalPourTous)
                    {
                        // Picks the player's horse: a seeded draw from the stable, a seeded
                        // catalogue horse, or a horse by stable index.
                        ChevalEcurie ce = eh.Cheval == Ecurie.IndexTirage ? Ecurie.Tirer(eh.GraineTirage)
                            : eh.Cheval == Catalogue.Index ? Catalogue.Cheval(eh.GraineTirage) : Ecurie.ParIndex(eh.Cheval);
                        r.Stats = ce.Qualites; r.DistancePreferee = ce.DistancePreferee;
                        r.Paresseux = ce.Paresseux;
                        r.Fougueux = ce.Fougueux;
                        r.Robe = ce.Robe; r.AptitudeMonte = ce.Monte; r.Pieds = ce.Pieds;
                        // A positive bonus raises each of the four qualities, each capped at 99.
                        if (eh.Bonus > 0) r.Stats = new StatsCheval { Vitesse = Math.Min(99, r.Stats.Vitesse + eh.Bonus), Endurance = Math.Min(99, r.Stats.Endurance + eh.Bonus), Acceleration = Math.Min(99, r.Stats.Acceleration + eh.Bonus), Mental = Math.Min(99, r.Stats.Mental + eh.Bonus) };
                    }
                }
                if (pl != null)
                {
                    // Legend runners vary much less than a random field: form 0.994–1.006 and an
                    // offset of ±6 from sigma 3. The player gets exactly 1 and 0.
                    forme = isHuman ? 1 : 0.994 + _rnd.NextDouble() * 0.012;
                    lot = isHuman ? 0 : Course.Borne(Math.Round(Gauss() * 3), -6, 6);
                }
                // The shoeing and mounted adjustments below scale VitesseMax after this call, so
                // they must stay after it.
                r.Preparer(Course.Disc, p.Distance, forme, lot, _rnd);
                // Legend runners keep their record as it is and skip shoeing.
                if (pl == null)
                {
                    if (isHuman)
                    {
                        // le joueur choisit ses ferrures
                        r.Ferrure = Math.Max(0, Math.Min(3, eh.Ferrure));
                    }
                    else
                    {
                        // la machine choisit selon le terrain et l'etat des pieds
                        r.Pieds = Math.Round(30 + _rnd.NextDouble() * 65);
                        r.Ferrure = Ferrures.ChoixMachine(p.Terrain, r.Pieds, _rnd);
                    }
                    // Shoe wear is counted only for players; machine runners pass 0.
                    r.VitesseMax *= Ferrures.MultiplicateurVitesse(r.Ferrure, r.Pieds, p.Terrain, isHuman ? eh.Usure : 0);
                    r.FauteFerrure = Ferrures.MultiplicateurFaute(r.Ferrure, r.Pieds, p.Terrain);
                }
                // The mounted speed factor runs from 0.982 at aptitude 0 to 1.0 at aptitude 100;
                // for example, aptitude 50 gives 0.991.
                if (Course.Monte) r.VitesseMax *= 0.982 + 0.018 * r.AptitudeMonte / 100;
                if (isHuman)
                {
                    r.MoralDepart = 60; r.Moral = 60;
                    r.Casaque = eh.Casaque; r.Toque = eh.Toque; r.Tenue = eh.Tenue;
                }
                if (pl != null)
                {
                    // A legend's morale overrides the 60 given to players above. Machine runners
                    // get sigma-6 noise added, and the result is bounded to 20–95.
                    r.MoralDepart = r.Moral = Course.Borne(pl.Moral + (isHuman ? 0 : Gauss() * 6), 20, 95);
                    // Legend colours replace the runner's own only when at least one is nonzero,
                    // and only for machine runners or a player in the winner's slot.
                    if (!isHuman || pl.Vainqueur) { if (pl.Casaque > 0 || pl.Toque > 0) { r.Casaque = pl.Casaque; r.Toque = pl.Toque; } }
                }
                Course.Coureurs.Add(r);
                if (isHuman) { ParJoueur[eh.JoueurId] = r; _humains.Add(r); }
            }
            Course.Ranger();
            Cotes.Poser(Course, p.Distance, p.Monte);
            // Sized here because the player count is only known once the loop is done.
            _fautesAvant = new int[_humains.Count];
            _alertes = new int[_humains.Count];
            _accrochagesVus = new int[_humains.Count];
            _rattrapesVus = new int[_humains.Count];
            if (Legende != null) Commentaire(Legende.Epoque + " — " + Legende.Accroche);
            else
            {
                // Terrain index clamped to 0..3 for the table. Each player not on standard shoes
                // is warned about the fault risk.
                Commentaire(Ferrures.AnnoncesTerrain[Math.Max(0, Math.Min(3, p.Terrain))]);
                foreach (Coureur h in _humains)
                    if (h.Ferrure != Ferrures.Ferre) Dire("Vous courez " + Ferrures.Noms[h.Ferrure] + " sur terrain " + Ferrures.NomsTerrain[Math.Max(0, Math.Min(3, p.Terrain))] + (p.Terrain >= Ferrures.Lourd ? " : gare à la faute !" : " : plus vite, mais attention à la faute."), h.Numero);
            }

            // For disciplines with a start procedure, play goes through warm-up or lining up
            // first. Otherwise the race is launched at once and Depart stays null, which
            // LireMessagesDepart allows for.
            if (Depart.Necessaire(Course.Disc))
            {
                // A turn-around start happens only if both the settings and the venue allow it.
                Depart = new Depart(Course, p.Volte && Lieu.Volte, _rnd);
                if (p.Echauffement && p.DureeEchauffement > 0) { CommencerEchauffement(p.DureeEchauffement); }
                else { Phase = PhaseCourse.MiseEnPlace; LireMessagesDepart(); }
            }
            else
            {
                Course.Lancee = true;
                Phase = PhaseCourse.Course;
                Dire("Ils sont partis !");
            }
        }

        /// <summary>
        /// Null for an unknown player id.
        /// </summary>
        public Coureur CoureurDe(int joueurId) { Coureur r; return ParJoueur.TryGetValue(joueurId, out r) ? r : null; }

        /// <summary>Numero-clef du joueur derrière un coureur (0 si la machine).</summary>
        public int JoueurDe(Coureur r)
        {
            // Linear scan compared by reference; returns 0 when no player drives this runner.
            foreach (var kv in ParJoueur) if (ReferenceEquals(kv.Value, r)) return kv.Key;
            return 0;
        }

        /// <summary>Depose les commandes du conducteur pour le prochain pas.</summary>
        public void Commander(Coureur r, CommandeDriver c)
        {
            // Ignored for machine runners and for players who have handed over the reins.
            if (r == null || !r.PiloteParLeJoueur) return;
            // Only the sign of Allure counts: one gait step up or down per call.
            if (c.Allure != 0) Pilotage.ChangerAllure(r, c.Allure > 0 ? 1 : -1);
            // Deboucher works only during the race phase, once per runner.
            if (c.Oreilles) Deboucher(r);
            r.Sprint = c.Sprint;
            // Allure is cleared before the command is stored, so the stored copy that Etape
            // re-applies carries no further gait change.
            c.Allure = 0;
            _commandes[r] = c;
            AppliquerTenue(r, c);
        }

        /// <summary>Le joueur a transmis les rênes : sa monture continue, sans pilote.</summary>
        public void Abandonner(int joueurId)
        {
            Coureur r = CoureurDe(joueurId);
            if (r == null) return;
            // Without its stored command, Direction returns 0 and Etape no longer re-applies the
            // player's hold.
            r.PiloteParLeJoueur = false; r.RetenirTenu = false; _commandes.Remove(r);
        }

        /// <summary>Reprise des rênes avant l'arrivee : le joueur retrouve sa monture, eventuellement sous un nouvel identifiant. True si la reprise a eu lieu.</summary>
        public bool Reprendre(int ancienId, int nouveauId)
        {
            Coureur r = CoureurDe(ancienId);
            // Refused once the runner has finished or is disqualified. A successful call does not
            // restore the old command; the next Commander call supplies one.
            if (r == null || r.Fini >= 0 || r.Disqualifie) return false;
            if (ancienId != nouveauId) { ParJoueur.Remove(ancienId); ParJoueur[nouveauId] = r; }
            r.PiloteParLeJoueur = true;
            return true;
        }

        static void AppliquerTenue(Coureur r, CommandeDriver c)
        {
            r.RetenirTenu = c.Retenir;
            // Attack has priority. Otherwise the mode is hold when the key is held or the gait is
            // 1 or lower; for example, gait 1 with no keys gives Retenir.
            r.ModeCourse = c.Attaque ? Mode.Attaque : (c.Retenir || r.Allure <= 1 ? Mode.Retenir : Mode.Allure);
        }

        /// <summary>Fait avancer le monde d'un pas fixe.</summary>
        public void Etape()
        {
            Horloge += Pas;
            // Re-applying the last command on every step keeps ModeCourse in line with the held
            // keys and with gait changes made by the simulation.
            foreach (Coureur h in _humains)
                if (h.PiloteParLeJoueur && _commandes.TryGetValue(h, out CommandeDriver c)) AppliquerTenue(h, c);
            switch (Phase)
            {
                case PhaseCourse.Echauffement:
                    Echauffer(Pas);
                    EchauffementReste -= Pas;
                    if (EchauffementReste <= 0) FinirEchauffement();
                    break;

                case PhaseCourse.MiseEnPlace:
                    foreach (Coureur r in Course.Coureurs)
                        if (r.Echauffe) r.Chaleur = Math.Max(0, r.Chaleur - Pas * ((55 - 10) / 240f) / 0.75);
                    // No steering while the start turn-around is in progress.
                    if (!Depart.EnVolte)
                        foreach (Coureur r in _humains)
                        {
                            int dir = Direction(r);
                            if (dir != 0) Pilotage.Diriger(Course, r, dir, Pas);
                        }
                    // Avancer returns false once the start is given. Lacher then turns the warm-up
                    // into morale and cold effects, and the race phase begins.
                    bool suite = Depart.Avancer(Pas);
                    LireMessagesDepart();
                    if (!suite) { Lacher(); Phase = PhaseCourse.Course; }
                    break;

                case PhaseCourse.Course:
                    for (int i = 0; i < _humains.Count; i++)
                    {
                        Coureur r = _humains[i];
                        // Snapshot taken before Course.Avancer; the comparison after it finds this
                        // step's new faults.
                        _fautesAvant[i] = r.Fautes;
                        int dir = Direction(r);
                        // Only runners still racing steer.
                        if (dir != 0 && r.Fini < 0 && !r.Disqualifie) Pilotage.Diriger(Course, r, dir, Pas);
                    }
                    Course.Avancer(Pas);
                    DeboucherLesAutres();
                    Commenter();
                    // disqualifications fraiches
                    foreach (Coureur r in Course.Coureurs)
                    {
                        // Each disqualification is announced once. Runners with FautesDepart at or
                        // above ReprisesNonPartant are not announced here.
                        if (r.Disqualifie && r.FautesDepart < Coureur.ReprisesNonPartant && _disqualifiesDits.Add(r))
                        {
                            // The reason index is clamped into the Motifs table.
                            string motif = Coureur.Motifs[Math.Max(0, Math.Min(Coureur.Motifs.Length - 1, r.MotifDisqualification))];
                            if (r.PiloteParLeJoueur) Dire("Disqualifié : " + motif + ".", r.Numero);
                            else Dire(r.Numero + " " + r.Nom + " disqualifié : " + motif + ".");
                        }
                    }
                    // fautes, fatigue, moral
                    for (int i = 0; i < _humains.Count; i++)
                    {
                        Coureur r = _humains[i];
                        // Finishing place announced once: "1er" for first, "e" for the rest.
                        if (r.Fini >= 0 && !r.Disqualifie && _arriveeDite.Add(r)) Dire("Au poteau : " + r.Place + (r.Place == 1 ? "er" : "e") + " !", r.Numero);
                        if (r.Disqualifie || r.Fini >= 0) continue;
                        // cheval desuni
                        if (r.Desuni > 0 && (_alertes[i] & 64) == 0) { _alertes[i] |= 64; Dire("Il se désunit : retenez-le (Maj) tout de suite !", r.Numero); }
                        if (r.Desuni <= 0) _alertes[i] &= ~64;
                        // rattrape au trot
                        if (r.Rattrapes > _rattrapesVus[i])
                        {
                            _rattrapesVus[i] = r.Rattrapes;
                            Dire("Bien repris : il reste au trot.", r.Numero);
                        }
                        // Repeated for every new fault, unlike the one-shot warnings.
                        if (r.Fautes > _fautesAvant[i])
                            Dire("Au galop ! Restez appuyé sur RETENIR (Maj) : il se remet au trot. Quinze foulées de galop au plus sur la course.", r.Numero);
                        // Stamina fraction; the Max(1, …) keeps the divisor at 1 or more.
                        double fr = r.Stamina / Math.Max(1, r.StaminaMax);
                        double arr = Course.Distance - r.X;
                        if (fr < 0.30 && (_alertes[i] & 1) == 0) { _alertes[i] |= 1; Dire("Votre cheval fatigue : baissez l'allure ou mettez-vous à l'abri.", r.Numero); }
                        if (fr < 0.08 && (_alertes[i] & 2) == 0) { _alertes[i] |= 2; Dire("À bout de souffle !", r.Numero); }
                        // Attack hint: not attacking yet, reserve above 15, and the remaining
                        // distance within the runner's attack distance.
                        if (r.ModeCourse != Mode.Attaque && r.Reserve > 15 && arr <= r.DistanceAttaque && (_alertes[i] & 4) == 0)
                        { _alertes[i] |= 4; Dire("La réserve tient jusqu'au poteau : c'est le moment d'attaquer !", r.Numero); }
                        if (r.Reserve <= 0 && (_alertes[i] & 8) == 0) { _alertes[i] |= 8; Dire("Plus de réserve : l'attaque est finie.", r.Numero); }
                        if (r.Moral < 30 && (_alertes[i] & 16) == 0) { _alertes[i] |= 16; Dire("Votre cheval se décourage : mettez-le à l'abri.", r.Numero); }
                        if (r.Accrochages > _accrochagesVus[i]) { _accrochagesVus[i] = r.Accrochages; Dire("Accrochage avec un autre attelage !", r.Numero); }
                        // Hysteresis: the rubbing warning is set above 60 and re-armed only once
                        // friction falls below 20.
                        if (r.Frottement > 60 && (_alertes[i] & 32) == 0) { _alertes[i] |= 32; Dire("Vous frottez trop : le sulky risque de casser !", r.Numero); }
                        if (r.Frottement < 20) _alertes[i] &= ~32;
                    }
                    if (Course.Finie)
                    {
                        Phase = PhaseCourse.Arrivee;
                        Dire("Course terminée.");
                    }
                    break;

                // Arrivee and any other phase: runners coast, slowing by 2.5 per second down to a
                // floor of 3, so a runner at 14 needs about 4.4 s. Only disqualified runners with
                // FautesDepart at or above ReprisesNonPartant stay still.
                default:
                    // Pose : chacun finit sa trajectoire en ralentissant.
                    foreach (Coureur r in Course.Coureurs)
                        if (!r.Disqualifie || r.FautesDepart < Coureur.ReprisesNonPartant)
                        {
                            r.X += r.V * Pas;
                            r.V = Math.Max(r.V - Pas * 2.5, 3);
                            r.Phase += r.V * Pas * 0.9;
                        }
                    break;
            }
        }

        // ---------------------------------------------------------------
        // ECHAUFFEMENT : derriere le lot, avant le depart.
        // Jauge Chaleur (cible 55-85 %). Au train il se prepare bien ;
        // trop doux il reste froid ; a fond il s'use.
        // ---------------------------------------------------------------
        static readonly double[] VitesseEchauffement = { 2.5, 5.0, 8.0, 10.5, 12.5 };
        /// <summary>
        /// Both tables are indexed by warm-up gait 0..4 and give the target speed and the effort.
        /// </summary>
        static readonly double[] EffortEchauffement = { 0.10, 0.45, 0.95, 1.35, 1.80 };
        // Niveau du champ : bonus de qualites, de main et de forme
        static readonly double[] NiveauQualites = { -9, 0, 8, 14 };
        static readonly double[] NiveauMain = { -12, 0, 10, 20 };
        static readonly double[] NiveauPerf = { 0.988, 1.000, 1.013, 1.026 };

        /// <summary>
        /// Puts the field in warm-up for the given number of seconds and drops any pending start
        /// messages.
        /// </summary>
        void CommencerEchauffement(double duree)
        {
            Phase = PhaseCourse.Echauffement;
            EchauffementReste = duree;
            Depart.Messages.Clear();
            int a = 0;
            foreach (Coureur r in Course.Coureurs)
            {
                r.Echauffe = true;
                // Each runner starts cold, with heat between 15 and 25.
                r.Chaleur = 15 + _rnd.NextDouble() * 10;
                // Runner a is placed at CarX - 4 - 7a, so the third runner (a = 2) is at CarX -
                // 18.
                r.X = Depart.CarX - 4 - a * 7;           // le lot se met au trot derriere le chariot
                r.V = 3; r.Allure = Allures.Train;
                // -1 marks the machine's warm-up gait as not chosen yet.
                r.AllureEchauffement = -1;
                a++;
            }
            Dire("Échauffement : une minute pour chauffer votre cheval. Au train il se prépare bien ; trop doux il reste froid ; à fond il s'use.");
        }

        /// <summary>
        /// Moves every runner through one step of warm-up and updates its heat and stamina.
        /// </summary>
        void Echauffer(double dt)
        {
            foreach (Coureur r in Course.Coureurs)
            {
                int a;
                if (r.PiloteParLeJoueur)
                {
                    // Player gait: attack counts as 4; otherwise the effective gait clamped to
                    // 0..4.
                    a = r.ModeCourse == Mode.Attaque ? 4 : Math.Max(0, Math.Min(4, r.AllureEffective));
                    int dir = Direction(r);
                    if (dir != 0) Pilotage.Diriger(Course, r, dir, dt);
                }
                else a = AllureDeLaMachine(r);
                // le cheval prend doucement l'allure choisie
                r.V += (VitesseEchauffement[a] - r.V) * Math.Min(1, dt * 0.8);
                r.X += r.V * dt;
                r.Lat += (r.LatCible - r.Lat) * Math.Min(1, dt * 1.5);
                r.Phase += r.V * dt * 0.9;
                double effort = EffortEchauffement[a];
                // Heat changes by effort*1.14 - 0.25 per second: -0.136 at gait 0, +0.833 at gait
                // 2, +1.80 at gait 4. Sixty seconds at gait 2 take heat from 20 to 70.
                r.Chaleur = Course.Borne(r.Chaleur + dt * (effort * 1.14 - 0.25), 0, 100);
                // Only gaits 3 and 4 cost stamina: effort - 1 per second (0.8 at gait 4), never
                // below 30 % of the maximum.
                if (effort > 1.0)
                    r.Stamina = Math.Max(r.StaminaMax * 0.30, r.Stamina - dt * (effort - 1.0));
            }
        }

        /// <summary>
        /// Returns the machine runner's warm-up gait, drawn once per warm-up.
        /// </summary>
        int AllureDeLaMachine(Coureur r)
        {
            if (r.AllureEchauffement < 0)
            {
                double h = _rnd.NextDouble();
                double bon = r.Jockey.Main / 100;
                // Gait 2 has a chance of 0.5 + 0.35*Main/100, so 0.78 at Main 80 and at most about
                // 0.85 at Main 99. Gait 1 takes the rest up to 0.90, and gait 3 the last 10 %.
                r.AllureEchauffement = h < 0.50 + bon * 0.35 ? 2 : h < 0.90 ? 1 : 3;
            }
            return r.AllureEchauffement;
        }

        void FinirEchauffement()
        {
            EchauffementReste = 0;
            // Half of the missing stamina comes back; for example, 60 of 100 becomes 80.
            foreach (Coureur r in Course.Coureurs) r.Stamina = Math.Min(r.StaminaMax, r.Stamina + (r.StaminaMax - r.Stamina) * 0.5);
            foreach (Coureur r in _humains)
            {
                int pct = (int)Math.Round(r.Chaleur);
                Dire(r.Chaleur < Coureur.ChaleurIdealeMin ? "Échauffement trop léger (" + pct + " %) : votre cheval part froid, prudence au départ."
                    : r.Chaleur <= Coureur.ChaleurIdealeMax ? "Cheval bien échauffé (" + pct + " %) : il est prêt à courir."
                    : "Échauffement trop poussé (" + pct + " %) : il est nerveux et a laissé du souffle.", r.Numero);
            }
            // The start procedure is restarted so lining up begins fresh after the warm-up.
            Depart.Recommencer();
            Phase = PhaseCourse.MiseEnPlace;
            LireMessagesDepart();
        }

        /// <summary>
        /// Turns the final heat of each warmed runner into race effects.
        /// </summary>
        void Lacher()
        {
            foreach (Coureur r in Course.Coureurs)
                if (r.Echauffe)
                {
                    // Cold scales with the heat shortfall over 40 and is capped at 1: a shortfall
                    // of 20 gives 0.5.
                    r.Froid = r.Chaleur < Coureur.ChaleurIdealeMin ? Math.Min(1, (Coureur.ChaleurIdealeMin - r.Chaleur) / 40) : 0;
                    r.BienEchauffe = r.Chaleur >= Coureur.ChaleurIdealeMin && r.Chaleur <= Coureur.ChaleurIdealeMax;
                    // A well-warmed runner gains 6 morale, up to 100. An overheated runner loses 4
                    // plus 0.3 per point over the maximum, down to 5: ten points over costs 7.
                    if (r.BienEchauffe) r.Moral = Math.Min(100, r.Moral + 6);
                    else if (r.Chaleur > Coureur.ChaleurIdealeMax) r.Moral = Math.Max(5, r.Moral - 4 - (r.Chaleur - Coureur.ChaleurIdealeMax) * 0.3);
                }
        }

        // ---------------------------------------------------------------
        // COMMENTATEUR : annonces factuelles, espacees dans le temps.
        // Evenements : arrivee, fautes, disqualifications, tete, attaques,
        // relief, mi-course, 1500/1000/500 m, ligne droite, derniers metres.
        // ---------------------------------------------------------------
        void Commenter()
        {
            Course c = Course;
            // Commentary runs only once the race is launched.
            if (!c.Lancee) return;
            // Rebuilt when the runner count changes, so the index stays aligned with
            // Course.Coureurs.
            if (_fautesCommentees.Length != c.Coureurs.Count) _fautesCommentees = new int[c.Coureurs.Count];
            var ordre = _ordreCommentaire; ordre.Clear();
            foreach (Coureur r in c.Coureurs) if (!r.Disqualifie) ordre.Add(r);
            // Disqualified runners are left out, so tete and second are the first two still
            // racing.
            ordre.Sort((a, b) => a.Place.CompareTo(b.Place));
            if (ordre.Count == 0) return;
            Coureur tete = ordre[0], second = ordre.Count > 1 ? ordre[1] : null;
            // Race time, not Horloge, so the spacing checks follow Course.Temps.
            double now = c.Temps;

            // arrivee — aussi si les deux premiers passent d'un pas, entre deux pas de 60 Hz
            if (!_arriveeCommentee && tete.Fini >= 0 && tete.Fini < 1e8 &&
                (second == null || second.Fini >= 0 && second.Fini < 1e8 || now - tete.Fini > 1.5))
            {
                _arriveeCommentee = true;
                // Gap between the first two; 99 when there is no second time. Under 0.25 s it is
                // called a photo-finish.
                double ecartArrivee = second != null && second.Fini >= 0 && second.Fini < 1e8 ? second.Fini - tete.Fini : 99;
                string txt = ecartArrivee < 0.25
                    ? "Photo-finish ! " + Nom(tete) + " devance " + Nom(second) + " d'un rien."
                    : Nom(tete) + " l'emporte" + (second != null ? " devant " + Nom(second) : "") + " !";
                // Sous une legende chronometree, on confronte la performance au chrono du vainqueur.
                if (Legende != null && Legende.ChronoVainqueur > 0)
                {
                    // Seconds per kilometre: 202.5 s over 2700 m gives 75, shown as 1'15"0. Within
                    // ±0.05 of the legend's figure counts as equal.
                    double reduction = tete.Fini / (c.Distance / 1000.0);
                    double reductionLegende = Legende.ReductionVainqueur;
                    txt += reduction < reductionLegende - 0.05 ? " Chrono de la légende battu (" + Reduction(reduction) + " contre " + Reduction(reductionLegende) + ")."
                        : reduction <= reductionLegende + 0.05 ? " Chrono de la légende égalé (" + Reduction(reduction) + ")."
                        : " La légende : " + Reduction(reductionLegende) + ".";
                }
                Commentaire(txt);
                return;
            }
            if (tete.Fini >= 0) return;

            for (int i = 0; i < c.Coureurs.Count; i++)
            {
                Coureur r = c.Coureurs[i];
                if (r.Fautes > _fautesCommentees[i])
                {
                    _fautesCommentees[i] = r.Fautes;
                    // The counter is updated for every runner, but only faults of runners placed
                    // in the top 8 are commented.
                    if (!r.Disqualifie && r.Place <= 8) Commentaire(Nom(r) + " se met à la faute !");
                }
            }
            foreach (Coureur r in c.Coureurs)
                if (r.Disqualifie && r.FautesDepart < Coureur.ReprisesNonPartant && !_daiDits.Contains(r) && now - _dernierCommentaire > 1.5)
                { _daiDits.Add(r); Commentaire(Nom(r) + " est disqualifié."); }

            if (tete != _teteCandidate) { _teteCandidate = tete; _teteDepuis = now; }
            // A new leader is announced only past 250 m, after 1.5 s in front and 3 s after the
            // last comment.
            if (tete.X > 250 && tete != _teteCommentee && now - _teteDepuis > 1.5 && now - _dernierCommentaire > 3)
            {
                Commentaire(Nom(tete) + (_teteCommentee == null ? " mène le peloton." : " prend la tête."));
                _teteCommentee = tete;
            }

            foreach (Coureur r in ordre)
                if (r.Place <= 8 && r.ModeCourse == Mode.Attaque && r.X >= c.Distance * 0.5 && !_attaquesDites.Contains(r))
                { _attaquesDites.Add(r); if (now - _dernierCommentaire > 2) Commentaire(Nom(r) + (r.Lat >= 0.8 ? " attaque par l'extérieur !" : " lance son attaque !")); break; }

            // progression du premier joueur dans le peloton
            Coureur mon = _humains.Count > 0 ? _humains[0] : null;
            // Only the first player's progress is followed, from 200 m on, while not leading.
            if (mon != null && !mon.Disqualifie && mon.Fini < 0 && mon != tete && mon.X > 200)
            {
                if (_placeSuivie != mon) { _placeSuivie = mon; _placeAvant = mon.Place; _placeDepuis = now; }
                else if (now - _placeDepuis > 6)
                {
                    // Places gained over the 6 s window: moving from 7th to 4th gives 3. The
                    // window restarts even when spacing holds the comment back.
                    int delta = _placeAvant - mon.Place;
                    if (now - _dernierCommentaire > 4)
                    {
                        if (delta >= 2) Commentaire(Nom(mon) + " remonte le peloton !");
                        else if (delta <= -2) Commentaire(Nom(mon) + " perd du terrain.");
                    }
                    _placeAvant = mon.Place; _placeDepuis = now;
                }
            }

            double larr = c.Distance - tete.X;
            // The else-if chain gives at most one of these milestones per step. The 1000 m call is
            // made only in races over 1500 m, and the 500 m call names the lead when it is over 12
            // m.
            if (!_miCourseDite && tete.X >= c.Distance / 2)
            { _miCourseDite = true; Commentaire("Mi-course : " + Nom(tete) + " mène" + (second != null ? " devant " + Nom(second) : "") + "."); }
            else if (!_milleDit && larr <= 1000 && c.Distance > 1500)
            { _milleDit = true; Commentaire("Plus que 1 000 mètres, " + Nom(tete) + " toujours en tête."); }
            else if (!_cinqCentsDit && larr <= 500)
            {
                _cinqCentsDit = true;
                double ecart = second != null ? tete.X - second.X : 0;
                Commentaire(ecart > 12 ? "Plus que 500 mètres ! " + Nom(tete) + " a " + Math.Round(ecart) + " mètres d'avance."
                    : "Plus que 500 mètres ! " + Nom(tete) + " résiste, " + (second != null ? Nom(second) : "le peloton") + " revient !");
            }

            // montee ou descente : une annonce par zone et par tour de piste
            Piste piste = c.Piste;
            if (piste != null && larr > 250 && now - _dernierCommentaire > 2.5)
            {
                double ss = piste.S0 + tete.X;
                ZonePiste zone = ZonesPiste.Zone(piste, ss, larr, tete.X);
                int r = zone == ZonePiste.Descente ? -1 : zone == ZonePiste.Montee ? 1 : 0;
                // The key joins direction and lap, floor(ss/C). A climb on lap 2 gives 100002, so
                // each slope direction is told at most once per lap.
                int cle = r * 100000 + (int)Math.Floor(ss / Math.Max(1, piste.C));
                if (r != 0 && cle != _reliefDit)
                {
                    _reliefDit = cle;
                    Commentaire(r < 0 ? "Ils abordent la descente, " + Nom(tete) + " en tête." : "Voici la montée ! " + Nom(tete) + " emmène le peloton.");
                }
            }

            // Given only between 1500 and 1150 m left, in races of at least 2100 m.
            if (!_quinzeCentsDit && larr <= 1500 && larr > 1150 && c.Distance >= 2100 && now - _dernierCommentaire > 2.5)
            { _quinzeCentsDit = true; Commentaire("Plus que 1 500 mètres, " + Nom(tete) + " en tête."); }
            // The straight begins where the leader is out of the bend while the point 90 m behind
            // is still in it. It counts only between 900 and 180 m out.
            if (!_ligneDroiteDite && piste != null && larr <= 900 && larr > 180 &&
                !piste.EnVirage(piste.S0 + tete.X) && piste.EnVirage(piste.S0 + tete.X - 90) && now - _dernierCommentaire > 2)
            { _ligneDroiteDite = true; Commentaire("Dernière ligne droite, " + Nom(tete) + " en tête !"); }

            // derniers metres
            double ecartTete = second != null ? tete.X - second.X : 99;
            // Because more than 220 m must remain, this fires only after the straight has been
            // announced. It also needs the first two within 15 m.
            if (!_publicDit && (_ligneDroiteDite || larr <= 200) &&
                larr <= 380 && larr > 220 && ecartTete < 15 && now - _dernierCommentaire > 3)
            { _publicDit = true; Commentaire("Le public est debout !"); }
            if (!_tientBonDit && (_ligneDroiteDite || larr <= 200) &&
                larr <= 280 && larr > 130 && ecartTete < 6 && now - _dernierCommentaire > 2)
            { _tientBonDit = true; Commentaire(Nom(tete) + " tient bon !"); }
            // In the last 130 to 40 m: side by side if the first two are under 3 m apart.
            if (!_centDit && larr <= 130 && larr > 40 && now - _dernierCommentaire > 1.2)
            { _centDit = true; Commentaire(ecartTete < 3 ? "Ils sont au coude à coude !" : "Plus que cent mètres !"); }

            // Filler after 8 s of silence, once the leader is past 300 m and more than 400 m
            // remain.
            if (now - _dernierCommentaire > 8 && tete.X > 300 && larr > 400)
                Relancer(ordre, tete, now);
        }

        /// <summary>
        /// Tries up to six topics, starting where the rotating counter left off, and stops at the
        /// first that produces a comment. With _relance at 7 the first topic tried is 1.
        /// </summary>
        void Relancer(List<Coureur> ordre, Coureur tete, double t)
        {
            for (int pass = 0; pass < 6; pass++)
            {
                int quoi = _relance++ % 6;
                if (quoi == 0)
                {
                    // An outside move by a top-6 runner at least 0.25 faster than the leader, at
                    // most once per 40 s for each runner.
                    foreach (Coureur r in ordre)
                        if (r != tete && r.Place <= 6 && r.Lat >= 0.8 && r.V >= tete.V + 0.25 &&
                            !(_remonteesDites.TryGetValue(r, out double ditA) && t - ditA < 40))
                        { _remonteesDites[r] = t; Commentaire(Nom(r) + " remonte par l'extérieur !"); return; }
                }
                else if (quoi == 1)
                {
                    foreach (Coureur r in ordre)
                        if (r != tete && r.Place <= 4 && r.Abrite && !_abriDites.Contains(r))
                        { _abriDites.Add(r); Commentaire(Nom(r) + " est bien placé, à l'abri."); return; }
                }
                else if (quoi == 2)
                {
                    // A top-6 runner out wide and facing the wind, mentioned once per runner.
                    foreach (Coureur r in ordre)
                        if (r.Place <= 6 && r.NezAuVent && r.EnEpaisseur && !_epaisseurDits.Contains(r))
                        { _epaisseurDits.Add(r); Commentaire(Nom(r) + " tourne en épaisseur, sans abri."); return; }
                }
                else if (quoi == 3)
                {
                    if (!_trainDit && tete.V > 14.3) { _trainDit = true; Commentaire("Le train est soutenu !"); return; }
                }
                else if (quoi == 4)
                {
                    // Distance from the leader to the last runner still in the order: over 60 m is
                    // "stretched out", under 28 m with six or more runners is "grouped"; each is
                    // said once.
                    double ecart = tete.X - ordre[ordre.Count - 1].X;
                    if (!_etireDit && ecart > 60) { _etireDit = true; Commentaire("Le peloton s'étire."); return; }
                    if (!_groupeDit && ecart < 28 && ordre.Count >= 6) { _groupeDit = true; Commentaire("Le peloton reste groupé."); return; }
                }
                else if (t - _meneToujoursDit >= 30)
                    { Commentaire(Nom(tete) + (_meneToujoursFois++ % 2 == 0 ? " mène toujours." : " mène le peloton.")); _meneToujoursDit = t; return; }
            }
        }

        /// <summary>
        /// Number and name, plus a driver clause when a driver name is set.
        /// </summary>
        static string Nom(Coureur r) => r.Numero + " " + r.Nom + (string.IsNullOrEmpty(r.Driver) ? "" : ", drivé par " + r.Driver + ",");

        /// <summary>Secondes par kilometre ecrites en reduction kilometrique (1'15"2).</summary>
        public static string Reduction(double secondesParKm)
        {
            if (secondesParKm <= 0) return "—";
            // For 75.24 s/km: m = 1 and s = 15.2, written 1'15"2. A value of 119.97 rounds s to
            // 60.0, which carries into 2'00"0.
            int m = (int)(secondesParKm / 60);
            double s = Math.Round(secondesParKm - m * 60, 1);
            if (s >= 60) { m += 1; s -= 60; }
            int s1 = (int)s, dix = (int)Math.Round((s - s1) * 10) % 10;
            return m + "'" + s1.ToString("00") + "\"" + dix;
        }

        void Commentaire(string texte)
        {
            // Numero 0 with Commentaire set marks a commentator line for everyone. The timestamp
            // below is what all the spacing checks compare against.
            Annonces.Add(new AnnonceCourse { Texte = texte, Numero = 0, Commentaire = true });
            _dernierCommentaire = Course.Temps;
        }

        // montee (1), descente (-1) ou plat (0) autour de l'abscisse s
        public static int Relief(Piste piste, double s)
        {
            // Height change over the next 150 m and over the previous 60 m. A drop of more than 1
            // ahead, with less than 0.35 of drop behind, marks the start of a descent; a climb is
            // the mirror case.
            double amont = piste.ZSur(s + 150) - piste.ZSur(s);
            double aval = piste.ZSur(s) - piste.ZSur(s - 60);
            if (amont < -1.0 && aval > -0.35) return -1;
            if (amont > 1.0 && aval < 0.35) return 1;
            return 0;
        }

        /// <summary>Classement courant du lot par place (1er d'abord).</summary>
        public List<Coureur> Ordre()
        {
            // A sorted copy of the whole field, disqualified runners included.
            var o = new List<Coureur>(Course.Coureurs);
            o.Sort((a, b) => a.Place.CompareTo(b.Place));
            return o;
        }

        /// <summary>Debouche les oreilles du cheval pendant la course.</summary>
        public bool Deboucher(Coureur r)
        {
            // Works once per runner, and only in the race phase while it is still racing; returns
            // false otherwise.
            if (r == null || !r.Bouchons || r.Disqualifie || r.Fini >= 0 || Phase != PhaseCourse.Course)
                return false;
            r.Bouchons = false;
            r.BoostOreilles = 12; r.Moral = Math.Min(100, r.Moral + 10);
            double d = Course.Distance - r.X;
            // Taken out with more than 600 m left, the plugs also leave an after-effect of 18.
            if (d > 600) r.ContrecoupOreilles = 18;
            if (r.PiloteParLeJoueur)
                Dire(d > 600
                    ? "Oreilles débouchées : c'est tôt, il va falloir tenir."
                    : "Oreilles débouchées : il se réveille !", r.Numero);
            return true;
        }

        // La machine debouche en fin de course, une fois en attaque.
        void DeboucherLesAutres()
        {
            foreach (Coureur r in Course.Coureurs)
            {
                if (r.PiloteParLeJoueur || !r.Bouchons || r.Disqualifie || r.Fini >= 0) continue;
                // The machine acts within min(320, 0.7 × attack distance) of the post: an attack
                // distance of 400 gives 280 m.
                if (Course.Distance - r.X > Math.Min(320, r.DistanceAttaque * 0.7)) continue;
                if (r.ModeCourse != Mode.Attaque) continue;
                Deboucher(r);
            }
        }

        int Direction(Coureur r)
        {
            // 0 for machine runners, for abandoned runners and before any command.
            return r.PiloteParLeJoueur && _commandes.TryGetValue(r, out CommandeDriver c) ? c.Direction : 0;
        }

        void LireMessagesDepart()
        {
            if (Depart == null) return;
            // Start messages are forwarded once and then cleared, so polling on every step never
            // repeats them.
            foreach (MessageDepart m in Depart.Messages) Dire(m.Texte);
            Depart.Messages.Clear();
        }

        void Dire(string texte, int numero = 0)
        {
            // Numero 0 is for everyone; otherwise the message is for the player on that saddle
            // number. Unlike Commentaire, this does not reset the comment spacing.
            Annonces.Add(new AnnonceCourse { Texte = texte, Numero = numero });
        }

        /// <summary>
        /// Uniform draw in [min, max).
        /// </summary>
        double Tirer(double min, double max) => min + _rnd.NextDouble() * (max - min);

        static readonly string[] Noms =
        { "Havane du Lys", "Idylle de Brière", "Jasmin des Prés", "Kalif d'Orgères",
          "Hermine Jolie", "Iroise du Val", "Joker de la Rance", "Kiwi des Ormes",
          "Hélios de Vaux", "Ibiza Blonde", "Jadis du Chêne", "Kestrel Noir",
          "Hortensia Bleue", "Indigo du Mesnil", "Java du Moulin", "Karma de l'Iton" };

        /// <summary>Loi normale par Box-Muller (mu 0, sigma 1).</summary>
        double Gauss()
        {
            // 1 - NextDouble lies in (0, 1], which keeps Log away from 0.
            double u1 = 1.0 - _rnd.NextDouble(), u2 = _rnd.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }
    }
}
