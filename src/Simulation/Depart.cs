using System.Collections.Generic;
using System.Linq;

namespace LanmeRex.Simulation
{
    /// <summary>
    /// Le départ d'une course : à la volte, ou lancé derrière l'autostart. Les chevaux se placent
    /// dans leur ligne, suivent la voiture et sont lâchés tous en même temps.
    /// </summary>
    public sealed class Depart
    {
        public readonly List<MessageDepart> Messages = new List<MessageDepart>();

        /// <summary>
        /// Le nombre de lignes de front imposé. À zéro, il se déduit de la largeur de la piste,
        /// six au plus.
        /// </summary>
        public static int LignesDeFront;

        const int DeFrontMax = 6;
        const int RappelsMaxi = 8;

        public bool Volte;
        public double CarX;
        public double V;
        public double T;
        const double DureeVolte = 15;
        const double AllerVolte = 20;
        public int Rappels;
        public double Gel;
        public bool Termine;

        double _volteT = -1;

        struct TrajetVolte { public double XFin, LatFin, Centre, Aller, Retour; }
        readonly Dictionary<Coureur, TrajetVolte> _trajets = new Dictionary<Coureur, TrajetVolte>();
        readonly Dictionary<Coureur, int[]> _places = new Dictionary<Coureur, int[]>();

        readonly Course _course;
        readonly System.Random _rnd;

        double VitesseInitiale => Volte ? 5.4 : 7.0;
        double VitesseMaxi => Volte ? 9.5 : 13.5;
        double Montee => Volte ? 0.34 : 0.55;
        double DepuisLaLigne => Volte ? 1.1 : 2.2;
        /// <summary>Le recul de la file derrière la voiture au placement.</summary>
        double ReculPlacement => Volte ? 2.8 : 3.7;
        double EtalementPlacement => Volte ? 2.4 : 1.2;
        double DepartX => Volte ? -96 : -132;
        double RangeeVolte => _course.Attele ? 6.0 : 4.2;
        double RangeeAutostart => _course.Attele ? 6.0 : 4.2;
        double Rangee => Volte ? RangeeVolte : RangeeAutostart;

        /// <summary>Vrai tant que les chevaux tournent dans la volte.</summary>
        public bool EnVolte => Volte && _volteT >= 0;

        /// <summary>
        /// Le point que personne ne doit passer avant le lâcher : l'élastique sur la volte, l'autostart
        /// sur le départ lancé.
        /// </summary>
        public double LigneANePasFranchir => CarX - DepuisLaLigne;

        /// <summary>
        /// Le temps estimé avant le lâcher, en secondes, par une marche de 0,05 s sur la montée
        /// en vitesse de la voiture.
        /// </summary>
        public double SecondesAvantLacher()
        {
            if (Termine) return 0;
            // At least 0.5 so the estimate still moves forward when V is zero, for example during
            // a volte.
            double x = CarX, v = System.Math.Max(V, 0.5), s = 0;
            // The 90 s limit bounds the loop if the car never reaches 0.
            while (x < 0 && s < 90)
            {
                v = System.Math.Min(VitesseMaxi, v + Montee * 0.05);
                x += v * 0.05;
                s += 0.05;
            }
            return s;
        }

        /// <summary>Un départ n'est à courir qu'au trot.</summary>
        public static bool Necessaire(Discipline disc) => disc == Discipline.Trot;

        public Depart(Course course, bool volte, System.Random rnd = null)
        {
            _course = course;
            _rnd = rnd ?? new System.Random();
            Volte = volte;
            Replacer(premiereFois: true);
            Dire(volte
                ? "La volte : le long de la lice extérieure, demi-tour, puis chacun remonte dans sa ligne derrière l'élastique."
                : "Derrière l'autostart : tenez le train pour rester contre votre aile, sans la coiffer.");
        }

        /// <summary>
        /// Reprend le départ depuis le début : les rappels sont remis à zéro et chacun repart à sa place.
        /// </summary>
        public void Recommencer()
        {
            Rappels = 0;
            Gel = 0;
            Termine = false;
            Replacer(premiereFois: true);
            Dire(Volte
                ? "La volte : le long de la lice extérieure, demi-tour, puis chacun remonte dans sa ligne derrière l'élastique."
                : "Derrière l'autostart : tenez le train pour rester contre votre aile, sans la coiffer.");
        }

        void Replacer(bool premiereFois)
        {
            CarX = DepartX;
            V = VitesseInitiale;
            T = 0;

            // Les places se tirent au premier placement ; après une faute, chacun reprend la sienne.
            if (premiereFois || _places.Count == 0) AttribuerPlaces();
            foreach (var r in _course.Coureurs)
            {
                // Un cheval éliminé reste en retrait, arrêté.
                if (!premiereFois && r.Disqualifie)
                {
                    r.V = 0;
                    // Parked 30 behind the car, well clear of the field.
                    r.X = CarX - 30;
                    continue;
                }
                int[] cel = Place(r);
                r.X = CarX - ReculPlacement - cel[1] * Rangee - _rnd.NextDouble() * 0.5;
                if (!Volte)
                {
                    r.Lat = cel[0];
                    r.LatCible = cel[0];
                    r.VLat = 0;
                }
                r.V = V;
                r.Faute = 0;
                r.ModeCourse = Mode.Allure;
                r.Allure = Allures.Train;
                r.SurRegime = 0;
                // Fault counts reset only on a fresh start, so they survive recalls and three
                // faults can add up to a withdrawal.
                if (premiereFois) r.FautesDepart = 0;
            }
            if (Volte) PreparerVolte();
        }

        /// <summary>
        /// Une ligne et un rang pour chacun, dans l'ordre des numéros.
        /// </summary>
        void AttribuerPlaces()
        {
            _places.Clear();
            var file = new List<Coureur>(_course.Coureurs);
            file.Sort((a, b) => a.Numero.CompareTo(b.Numero));
            // Without a forced count, rows are floor(max(1.5, LatMax - 0.8)) + 1, clamped to 2..6.
            // For LatMax 4.5 that is floor(3.7) + 1 = 4. The same formula appears in PreparerVolte
            // and must stay the same.
            int lignes = LignesDeFront > 0 ? LignesDeFront
                : System.Math.Max(2, System.Math.Min(DeFrontMax,
                    (int)System.Math.Floor(System.Math.Max(1.5, _course.Piste.LatMax - 0.8)) + 1));
            for (int i = 0; i < file.Count; i++)
                _places[file[i]] = new[] { i % lignes, i / lignes };
        }

        /// <summary>
        /// A horse with no assigned place defaults to row 0, rank 0.
        /// </summary>
        int[] Place(Coureur r) => _places.TryGetValue(r, out var cel) ? cel : new[] { 0, 0 };

        void PreparerVolte()
        {
            _trajets.Clear();
            double largeur = System.Math.Max(1.5, _course.Piste.LatMax - 0.8);
            double centre = largeur / 2;
            // Les lignes de front : six au plus, ou ce que la largeur de la piste permet.
            int lignes = LignesDeFront > 0 ? LignesDeFront
                : System.Math.Max(2, System.Math.Min(DeFrontMax,
                    (int)System.Math.Floor(largeur) + 1));
            var file = new List<Coureur>();
            foreach (var r in _course.Coureurs)
                if (!r.Disqualifie) file.Add(r);
            file.Sort((a, b) => a.Numero.CompareTo(b.Numero));
            // Number of ranks, rounded up. For example, 10 horses in 4 rows give 3.
            int derRang = (file.Count + lignes - 1) / lignes;
            // Le point de départ de la volte, en arrière du dernier rang.
            double frontVolte = CarX - ReculPlacement - (derRang - 1) * RangeeVolte - 0.5 - 24;

            for (int i = 0; i < file.Count; i++)
            {
                Coureur r = file[i];
                int lig = i % lignes;
                int rang = i / lignes;
                _places[r] = new[] { lig, rang };
                double xFin = CarX - ReculPlacement - rang * RangeeVolte - _rnd.NextDouble() * 0.5;
                _trajets[r] = new TrajetVolte
                {
                    XFin = xFin,
                    LatFin = lig,
                    Centre = centre,
                    Aller = AllerVolte + rang * RangeeVolte,
                    Retour = xFin - frontVolte,
                };
            }
            // _volteT >= 0 marks the volte as running; -1 ends it.
            _volteT = 0;
            foreach (var r in file) PoserSurLaVolte(r, 0);
        }

        /// <summary>
        /// La position du cheval pendant la volte, à l'instant voulu : l'aller, le demi-tour, puis la
        /// remontée dans sa ligne jusqu'à sa place derrière l'élastique.
        /// </summary>
        void PoserSurLaVolte(Coureur r, double t)
        {
            if (!_trajets.TryGetValue(r, out var tr)) return;
            double largeur = _course.Piste.LargeurLigne;
            // Because of EcartVolte, the half-turn radius is never zero, so the division by rayon
            // below is defined.
            double dem = LanmeRex.Simulation.Depart.EcartVolte(tr.Centre, tr.LatFin);
            double rayon = System.Math.Abs(dem) * largeur;
            double total = tr.Aller + System.Math.PI * rayon + tr.Retour;
            // Progress along the path is linear in time: every horse covers its own total length
            // in DureeVolte. This makes horses in rear ranks, with longer paths, go faster.
            double fait = System.Math.Min(total, System.Math.Max(0, t) / DureeVolte * total);
            // debut is the common starting point of the volte, taken from XFin - Retour.
            double debut = tr.XFin - tr.Retour;

            double x, lat;
            if (fait <= tr.Aller)
            {
                x = debut + tr.Aller - fait;
                lat = (tr.Centre + dem) * largeur;
            }
            else if (fait <= tr.Aller + System.Math.PI * rayon)
            {
                double an = (fait - tr.Aller) / rayon;
                x = debut - rayon * System.Math.Sin(an);
                lat = (tr.Centre + dem * System.Math.Cos(an)) * largeur;
            }
            else
            {
                x = debut + (fait - tr.Aller - System.Math.PI * rayon);
                lat = tr.LatFin * largeur;
            }
            r.X = x;
            r.Lat = lat / largeur;
            r.LatCible = tr.LatFin;
            r.VLat = 0;
            // Speed is zero before the start and at arrival; otherwise it is the average over the
            // path.
            r.V = (t <= 0 || fait >= total) ? 0 : total / DureeVolte;
        }

        /// <summary>
        /// L'écart au centre pour le demi-tour de la volte, jamais moins de 0,3 pour que le rayon
        /// ne soit pas nul.
        /// </summary>
        static double EcartVolte(double centre, double ligne)
        {
            double e = centre - ligne;
            // Below 0.3 the gap is forced to ±0.3, and the sign follows the side of the centre.
            return System.Math.Abs(e) < 0.3 ? (centre >= ligne ? 0.3 : -0.3) : e;
        }

        /// <summary>
        /// Avance d'un pas du reste d'un pas réel. Retourne false quand la course est lancée.
        /// </summary>
        public bool Avancer(double reel)
        {
            if (Termine) return false;
            // Steps are capped at 0.05 s, the same step used by SecondesAvantLacher.
            double dt = System.Math.Min(0.05, reel);

            if (EnVolte)
            {
                _volteT += dt;
                // The car stays still during the volte; T and Gel do not advance.
                V = 0;
                foreach (var r in _course.Coureurs)
                {
                    if (r.Disqualifie) continue;
                    PoserSurLaVolte(r, _volteT);
                    r.Phase += r.V * dt * 0.9;
                }
                if (_volteT >= DureeVolte)
                {
                    _volteT = -1;
                    // At the end of the volte, horses set off again at 80% of the initial speed.
                    foreach (var r in _course.Coureurs) if (!r.Disqualifie) r.V = VitesseInitiale * 0.8;
                    Dire("Volte terminée : remontez au pas derrière l'élastique, sans le franchir.");
                }
                return true;
            }

            T += dt;
            if (Gel > 0) Gel -= dt;

            V = System.Math.Min(VitesseMaxi, VitesseInitiale + T * Montee);
            CarX += V * dt;

            // Chacun se cale à son rang derrière la ligne ; en retard, on accélère un peu pour rentrer.
            double front = LigneANePasFranchir;
            foreach (var r in _course.Coureurs)
            {
                if (r.Disqualifie) continue;
                if (r.Faute > 0) r.Faute = System.Math.Max(0, r.Faute - dt * (r.RetenirTenu || r.ModeCourse == Mode.Retenir ? 1.8 : 0.6));
                double consigne;
                if (r.Faute > 0)
                {
                    consigne = V * 0.8;
                }
                else if (r.PiloteParLeJoueur)
                {
                    // L'allure demandée par le joueur règle la vitesse, comme en course.
                    var a = Allures.Table[r.AllureEffective];
                    // Player-driven horses take their speed from the gait table: each point of Vit
                    // above 1 adds four times that to the car's speed, plus 0.14 in attack mode.
                    // This lets a player push past the line or build up over-speed.
                    consigne = V * (1 + (a.Vit - 1) * 4 + (r.ModeCourse == Mode.Attaque ? 0.14 : 0));
                }
                else
                {
                    var cel = Place(r);
                    // The target sits behind the line: 0.9 on the volte or 1.2 behind the car, one
                    // row spacing per rank, and 0 to 0.6 more from Numero % 3. For Numero 7, rank
                    // 1 in harness on the mobile start, that is front - 1.2 - 6.0 - 0.3.
                    double cible = front - (Volte ? 0.9 : 1.2) - cel[1] * Rangee - r.Numero % 3 * 0.3;
                    // The gap to the target is clamped to ±2.4 so a horse far out of place catches
                    // up steadily instead of jumping.
                    consigne = V + Course.Borne((cible - r.X) * 0.95, -2.4, 2.4);
                    // Sur le départ lancé, chacun rejoint sa ligne.
                    if (!Volte) r.LatCible = cel[0];
                }
                // Slowing is allowed at 1.8 times the horse's acceleration, so horses brake harder
                // than they accelerate.
                r.V += Course.Borne(consigne - r.V, -r.Acceleration * 1.8 * dt, r.Acceleration * dt);
                r.X += r.V * dt;

                // La ligne : le cheval se déplace latéralement sans passer la lice.
                r.AvancerLigne(dt, _course.Piste.LargeurLigne);
                double maxP = _course.Piste.LatMax - 0.8;
                double latC = Course.Borne(r.Lat, 0, maxP);
                if (latC != r.Lat) { r.Lat = latC; r.VLat = 0; }
                r.LatCible = Course.Borne(r.LatCible, 0, maxP);
                r.Phase += r.V * dt * 0.9;

                // Trop vite derrière la ligne trop longtemps : le cheval se met à la faute.
                r.SurRegime = r.V > V * 1.19 ? r.SurRegime + dt : 0;

                // During the freeze after a recall, no false start and no break into a gallop is
                // checked. This keeps horses still moving back to place from being faulted again.
                if (Gel > 0) continue;
                if (r.X > front)
                {
                    FauxDepart(r, Volte
                        ? "a franchi l'élastique avant le signal"
                        : "a débordé son aile");
                    // Return at once: Replacer has just moved every horse, and the rest of this
                    // step must not act on the old positions.
                    return true;
                }
                if (r.SurRegime > 1.7 && r.Faute <= 0)
                {
                    r.Faute = 1.2;
                    r.SurRegime = 0;
                    Dire(r.Nom + (Volte
                        ? " se met au galop avant l'élastique"
                        : " se met au galop derrière l'autostart") +
                        " : il doit être remis au trot, le départ n'est pas repris.");
                }
            }

            // Personne ne reste sur un autre, ni ne passe la ligne.
            _course.SeparerPublic();
            foreach (var r in _course.Coureurs)
                if (!r.Disqualifie && r.X > front - 0.05) r.X = front - 0.05;

            // The T > 70 limit releases the field even if the car never reaches 0.
            if (CarX >= 0 || T > 70) { Lacher(); return false; }
            return true;
        }

        void FauxDepart(Coureur coupable, string motif)
        {
            if (Gel > 0) return;
            // Once RappelsMaxi recalls are used up there is no further recall. The car is moved to
            // at least -18 so the release comes soon.
            if (Rappels >= RappelsMaxi) { CarX = System.Math.Max(CarX, -18); return; }
            Rappels++;
            coupable.FautesDepart++;
            string quoi = Volte
                ? "Tout le monde revient : nouvelle volte, chacun reprend sa ligne."
                : "La voiture regagne son point de départ, chacun reprend sa place.";
            if (coupable.FautesDepart >= Coureur.ReprisesNonPartant)
            {
                coupable.Disqualifie = true;
                // A very large finishing value ranks the withdrawn horse behind every runner.
                coupable.Fini = 1e9;
                coupable.MotifDisqualification = Coureur.MotifDepart;
                Messages.Add(new MessageDepart
                {
                    Quoi = Evenement.Elimine,
                    Concerne = coupable,
                    Texte = coupable.Nom + " provoque une troisième reprise du départ : "
                          + "il est déclaré non partant. " + quoi,
                });
            }
            else
            {
                Messages.Add(new MessageDepart
                {
                    Quoi = Evenement.FauxDepart,
                    Concerne = coupable,
                    Texte = (Volte ? "Faux départ ! " : "Départ repris ! ") +
                            coupable.Nom + " " + motif + ". " + quoi +
                            (coupable.FautesDepart == 2 ? " Encore une reprise et il sera déclaré non partant." : ""),
                });
            }
            Replacer(premiereFois: false);
            // The freeze is set after Replacer so it covers the new approach.
            Gel = 2.2;
        }

        void Lacher()
        {
            Termine = true;
            _course.Lancee = true;
            _course.Temps = 0;
            foreach (var r in _course.Coureurs) { r.Reaction = 0; r.SurRegime = 0; }
            Messages.Add(new MessageDepart { Quoi = Evenement.Lacher, Texte = "Ils sont partis !" });
        }

        void Dire(string texte) => Messages.Add(new MessageDepart { Quoi = Evenement.Annonce, Texte = texte });
    }

    /// <summary>Un cheval de l'écurie.</summary>
    public sealed class ChevalEcurie
    {
        public string Id;
        public string Nom;
        public string Profil;
        public string Specialite;
        public string Description;
        public int Robe;
        public StatsCheval Qualites;
        public bool Paresseux;
        public bool Fougueux;
        /// <summary>La distance que ce cheval préfère, en mètres.</summary>
        public double DistancePreferee = 2700;
        public double Monte = 60;
        /// <summary>Le dossard du cheval, -1 tant qu'il n'en a pas.</summary>
        public int Numero = -1;

        public double Pieds = 60;
        public int Age;
        public char Sexe;
    }
}
