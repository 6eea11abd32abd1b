/*
 * Runs a horse race one time step at a time, with distances in metres. Each call to Avancer moves
 * every runner by dt seconds. A runner's speed comes from its gait, any attack, stamina, morale,
 * wind, slope and the horses around it, and then trot faults, contacts, stamina and reserve are
 * updated. After all runners have moved, Separer pushes overlapping horses apart and Classer ranks
 * them, adjusts morale on place changes and sets Finie. Lancee gates most in-race effects, such as
 * morale drift, fatigue, reserve regrowth and contacts. One shared System.Random drives every
 * random draw, so passing a seeded instance makes a run repeatable.
 */
using System;
using System.Collections.Generic;

namespace LanmeRex.Simulation
{
    /// <summary>Job de course : espace virtuel, distance métrique.</summary>
    public sealed class Course
    {
        /// <summary>
        /// List order matters: Ranger derives each runner's grid slot from its index, and Separer
        /// resolves pairs in this order.
        /// </summary>
        public List<Coureur> Coureurs = new List<Coureur>();
        public Piste Piste;
        public Discipline Disc = Discipline.Trot;
        /// <summary>
        /// Race length in metres; a runner finishes when its X reaches this value.
        /// </summary>
        public double Distance = 2000.0;
        public bool Attele = false;
        public bool Monte = false;
        /// <summary>
        /// DrainTerrain multiplies every stamina drain; 1.0 leaves drain unchanged.
        /// </summary>
        public Meteo Meteo = new Meteo { DrainTerrain = 1.0 };
        public double Temps;
        /// <summary>
        /// Seconds after the winner's finish time after which Classer ends the race even if others
        /// are still running.
        /// </summary>
        public double DelaiApresPremier = 6.0;

        /// <summary>
        /// Base fault rate per second, and also the unit for RisqueFaute: risk = rate / (FauteBase
        /// × EchelleRisque), so with 7.0 a rate seven times the base saturates risk at 1.
        /// </summary>
        public double FauteBase      = 0.0046;
        public double DureeGalop     = 1.6;
        public double GalopFrancBase = 0.4;
        public double FauteDansLeRouge = 6.0;   // taux de dérapage quand le risque dépasse 0,7
        public double EchelleRisque  = 7.0;
        public double FacteurMonte   = 1.5;

        /// <summary>
        /// Reused by Classer on every step so the ranking does not allocate a new list.
        /// </summary>
        private readonly List<Coureur> _ordre = new List<Coureur>();
        private readonly System.Random _rnd;

        public Course() : this(new System.Random()) { }
        /// <summary>
        /// A null generator falls back to a fresh unseeded one.
        /// </summary>
        public Course(System.Random rnd) { _rnd = rnd ?? new System.Random(); }

        /// <summary>
        /// Footprint of one runner in metres, larger when harnessed; contact detection and Separer
        /// both use it.
        /// </summary>
        private double Longueur => Attele ? 4.6 : 2.9;
        private double Largeur  => Attele ? 2.1 : 1.6;

        public bool Lancee;
        public bool Finie;
        public double TrainDeCourse;

        public void Avancer(double dt)
        {
            if (Finie) return;
            Temps += dt;
            // The pace is computed lazily on the first step after launch; resetting TrainDeCourse
            // to 0 forces a recompute.
            if (Lancee && TrainDeCourse <= 0) TrainDeCourse = CalculerTrain();

            foreach (var r in Coureurs)
            {
                double absX = Piste.S0 + r.X;
                bool vir = Piste.EnVirage(absX);
                double cour = Piste.CourbureSur(absX);
                // In a bend, an outer lane advances X more slowly. For example, with Lat 2,
                // LargeurLigne 1.5 and curvature 0.01, the factor is 1/(1+0.03) ≈ 0.971.
                double corde = vir ? 1.0 / (1.0 + r.Lat * Piste.LargeurLigne * cour) : 1.0;

                // Disqualified runners have Fini 1e9, so they also take this branch. They coast
                // down at 1.5 m/s² to 6 m/s and drift outside below 11 m/s; finishers slow at 3
                // m/s² to 8 m/s.
                if (r.Fini >= 0)
                {
                    r.X += r.V * corde * dt;
                    if (r.Disqualifie)
                    {
                        r.V = Math.Max(r.V - 1.5 * dt, 6.0);
                        if (r.V < 11.0) r.LatCible = Piste.LatMax - 0.8;
                        r.AvancerLigne(dt, Piste.LargeurLigne);
                    }
                    else r.V = Math.Max(r.V - 3.0 * dt, 8.0);
                    r.Phase += r.V * dt * 0.9;
                    continue;
                }
                // A runner stays idle until its reaction time has passed.
                if (Temps < r.Reaction) continue;
                if (r.Disqualifie) continue;

                if (!r.PiloteParLeJoueur)
                    Pilotage.DeciderIA(this, r, dt, vir || Piste.EnVirage(absX + 45), _rnd);

                var a = Allures.Table[r.AllureEffective];
                // An attack stops when the reserve is empty; the runner falls back to Retenir at
                // gait 0 or 1, and to Allure otherwise.
                if (r.ModeCourse == Mode.Attaque && r.Reserve <= 0) r.ModeCourse = r.Allure <= 1 ? Mode.Retenir : Mode.Allure;
                bool attaque = r.ModeCourse == Mode.Attaque;

                // Freshness as a 0..1 fraction of stamina; it is 0 when StaminaMax is not
                // positive.
                double tFrais = r.StaminaMax > 0 ? Math.Max(0, r.Stamina) / r.StaminaMax : 0;
                // Aspiration : une attaque lancée juste après l'abri, sans être enfermé, profite de 3 s d'élan.
                if (attaque && r.Elan <= 0 && r.DepuisAbri < 2.5 && !r.Enferme && Lancee)
                    r.Aspiration = 3.0;
                r.Aspiration = Math.Max(0, r.Aspiration - dt);
                // Elan ramps from 0 to 1 over 1.2 s of attacking and drains back in 0.5 s.
                r.Elan = attaque ? Math.Min(1, r.Elan + dt / 1.2) : Math.Max(0, r.Elan - dt * 2.0);
                r.Reprise = Math.Max(0, r.Reprise - dt);
                // Each gait step upward costs 1 stamina point; the first step is skipped while
                // AllurePrecedente is negative.
                if (Lancee && r.AllurePrecedente >= 0 && r.Allure > r.AllurePrecedente)
                    r.Stamina = Math.Max(0, r.Stamina - 1.0 * (r.Allure - r.AllurePrecedente));
                // This timer counts steady time at one gait; an attack, a fault or a gait change
                // resets it. After 20 s at gait 2 or lower, the runner gets Rythme.
                if (r.Allure == r.AllurePrecedente && !attaque && r.Faute <= 0)
                    r.DepuisChangementAllure += dt; else r.DepuisChangementAllure = 0;
                r.AllurePrecedente = r.Allure;
                r.Rythme = Lancee && r.DepuisChangementAllure > 20 && r.AllureEffective <= 2 && r.Desuni <= 0;
                // Speed drops 1.2% per 200 m away from the preferred distance: 2000 m against a
                // preferred 2600 m gives 0.964.
                double pref = 1.0 - 0.012 * Math.Abs(Distance - r.DistancePreferee) / 200.0;
                r.ProchainBruit -= dt;
                // Every 0.6 to 1.4 s, a new cadence is drawn from a normal distribution with mean
                // 1 and standard deviation 0.012.
                if (r.ProchainBruit <= 0) { r.ProchainBruit = 0.6 + _rnd.NextDouble() * 0.8; r.Cadence = 1.0 + Gauss() * 0.012; }
                // SprintEffectif, clamped to [0,1], maps to a weight in [0.7, 1.55].
                double sprPesee = 0.7 + 0.85 * Math.Max(0, Math.Min(1, r.SprintEffectif));
                // Example: AttaqueMult 1.1, sprint 1, Reserve 100, Moral 50, Elan 1 and not boxed
                // in give burst = 1 + 0.1 × 1.55 = 1.155.
                double burst = attaque ? 1.0 + (r.AttaqueMult - 1.0) * sprPesee * Math.Min(1.0, 0.35 + r.Reserve / 40.0) * (0.85 + r.Moral / 100.0 * 0.3) * (0.3 + 0.7 * r.Elan) * (r.Enferme ? 0.2 : 1.0) : 1.0;
                double vitesEff = Math.Min(1.19, a.Vit * burst * (r.Paresseux && !attaque ? 0.985 : 1.0)); // multiplicateur de vitesse, pas une vitesse en m/s
                // The post-boost penalty only applies once the ear boost has run out.
                if (r.BoostOreilles > 0) { vitesEff *= 1.022; r.BoostOreilles = Math.Max(0, r.BoostOreilles - dt); }
                else if (r.ContrecoupOreilles > 0) { vitesEff *= 0.99; r.ContrecoupOreilles = Math.Max(0, r.ContrecoupOreilles - dt); }
                if (r.Aspiration > 0) vitesEff *= 1.015;
                if (r.Desuni > 0) vitesEff *= 0.97;
                if (r.Reprise > 0) vitesEff *= 1 - 0.08 * r.Reprise / 2.5;
                // The cold penalty fades linearly over the first 1000 m: with Froid 1 it is 4.5%
                // at the start and 2.25% at 500 m.
                if (r.Froid > 0 && r.X < 1000) vitesEff *= 1 - 0.045 * r.Froid * (1 - r.X / 1000);
                // Below 35% freshness the runner slows, reaching 13% slower when empty; at tFrais
                // 0.175 the loss is 6.5%.
                if (tFrais < 0.35) vitesEff *= 1 - (0.35 - tFrais) / 0.35 * 0.13;
                if (r.Stamina <= 0) vitesEff = Math.Min(vitesEff, 0.9);
                // Morale scales speed from 0.985 at 0 to 1.01 at 100.
                vitesEff *= 0.985 + r.Moral / 100.0 * 0.025;
                if (Math.Abs(r.Lat - r.LatCible) > 0.02) vitesEff *= 0.985;
                double capR = Piste.CapSur(absX);
                // This is the wind projected onto the track heading, scaled by VentForce/100; a
                // positive value raises speed.
                double vent = (Math.Cos(capR) * Meteo.VentX + Math.Sin(capR) * Meteo.VentY) * Meteo.VentForce / 100.0;
                double penteL = Piste.PenteSur(absX);
                // Slope is clamped to ±3%, so it changes speed by at most ±12%; a 3% climb gives
                // ×0.88.
                double vitesse = r.VitesseMax * pref * vitesEff * r.Cadence * (1 - Borne(penteL, -0.03, 0.03) * 4.0) * (1 + vent * 0.05);

                // Faute de galop (trot) — foulées irrégulières + possibilité de DQ
                if (Disc == Discipline.Trot)
                {
                    // While galloping, Faute counts down at rate effPct: holding back clears it
                    // fastest, attacking or a high gait slowest.
                    if (r.Faute > 0)
                    {
                        double effPct = (r.RetenirTenu || r.ModeCourse == Mode.Retenir) ? 1.8
                            : (attaque || r.AllureEffective >= 4) ? 0.45
                            : r.AllureEffective == 3 ? 0.75 : 1.0;
                        // A frank gallop halves the countdown unless the rider is holding back.
                        if (r.GalopFranc && effPct < 1.8) effPct *= 0.5;
                        r.Faute -= dt * effPct;
                        r.TenuAuGalop = r.RetenirTenu ? r.TenuAuGalop + dt : 0;
                        // Holding back long enough ends the gallop at once. For a non-frank gallop
                        // with Main 50, this takes 0.75 × 1.0 = 0.75 s.
                        double facteurTenu = (r.GalopFranc ? 1.5 : 0.75) * (1.25 - r.Jockey.Main / 100.0 * 0.5);
                        if (r.RetenirTenu && r.TenuAuGalop >= facteurTenu) r.Faute = 0;
                        r.FouleesGalop += dt * Coureur.FouleesParSeconde;
                        r.GalopDepuis += dt;
                        // The gallop is 7% faster at first, then drops to 58% of speed after
                        // DureeGalopEmballe seconds.
                        vitesse *= r.GalopDepuis < Coureur.DureeGalopEmballe ? 1.07 : 0.58;
                        // Un cheval au galop s'écarte vers l'extérieur.
                        r.LatCible = Borne(r.LatCible + dt * 0.55, 0.0, Piste.LatMax - 0.8);
                        r.RisqueFaute = 1.0;
                        // Checks run in order: too many gallop strides for the remaining distance,
                        // then galloping inside the final zone; otherwise the gallop ends and a
                        // 2.5 s speed-limiting recovery starts.
                        if (r.FouleesGalop > Coureur.FouleesTolerees(Distance - r.X)) Disqualifier(r, Coureur.MotifGalopProlonge);
                        else if (Distance - r.X <= Coureur.ZoneFinale) Disqualifier(r, Coureur.MotifGalopFinal);
                        else if (r.Faute <= 0) { r.Faute = 0; r.GalopDepuis = 0; r.Reprise = 2.5; }
                    }
                    else if (r.Desuni > 0)
                    {
                        // An attack or gait 3 and above gives no catch-up at all.
                        double effPctR = (r.RetenirTenu || r.ModeCourse == Mode.Retenir) ? 1.7 : (attaque || r.AllureEffective >= 3) ? 0.0 : r.AllureEffective < 2 ? 0.9 : 0.5;
                        r.Rattrapage += dt * effPctR * (0.8 + r.Jockey.Main / 100.0 * 0.6) * (0.75 + r.Stats.Mental / 100.0 * 0.5);
                        // Attacking zeroes Desuni, so unless Rattrapage already reached 1, the
                        // next check turns the broken stride into a gallop.
                        r.Desuni = attaque ? 0 : r.Desuni - dt;
                        r.RisqueFaute = 1.0;
                        // A catch-up costs 2 morale points, never dropping below 5.
                        if (r.Rattrapage >= 1.0) { r.Desuni = 0; r.Rattrapes++; r.Moral = Math.Max(5, r.Moral - 2); }
                        else if (r.Desuni <= 0) Galoper(r);
                    }
                    else
                    {
                        // Near exhaustion the fault rate grows to double: tFrais 0.15 gives 1.5.
                        double coeffSouffle = tFrais < 0.3 ? 1 + (0.3 - tFrais) / 0.3 * 1.0 : 1.0;
                        double faute = FauteBase * (Monte ? FacteurMonte * (1.2 - 0.35 * r.AptitudeMonte / 100.0) : 1) * (Meteo.Humide ? 1.25 : 1) * r.FauteFerrure * (1.4 - r.Stats.Mental / 100.0) * (attaque ? 1.6 + (1.0 - r.Reserve / 100.0) * 1.4 : a.Drain >= 2.0 ? 1.8 : 1.0) * coeffSouffle * (1.0 + r.Fatigue * 0.8) * (vir ? 1.4 : 1) * (1.45 - r.Moral / 100.0 * 0.9) * r.FauteJockey;
                        // In the last 260 m the fault rate falls to 35%.
                        if (Distance - r.X <= 260) faute *= 0.35;
                        if (r.Reprise > 0) faute *= 1.8;
                        if (r.Echauffe && r.X < 1000) faute *= r.BienEchauffe ? 0.85 : 1 + 1.4 * r.Froid * (1 - r.X / 1000);
                        r.RisqueFaute = Math.Min(1.0, faute / (FauteBase * EchelleRisque));
                        // A random break can only happen above Coureur.RisqueRouge. Its chance per
                        // step is rate × FauteDansLeRouge × min(1, 0.5 + danger) × dt.
                        double danger = (r.RisqueFaute - Coureur.RisqueRouge) / (1.0 - Coureur.RisqueRouge);
                        if (danger > 0 && _rnd.NextDouble() < faute * FauteDansLeRouge * Math.Min(1.0, 0.5 + danger) * dt)
                        { r.Desuni = 0.6 + _rnd.NextDouble() * 0.7; r.Rattrapage = 0; r.TirageReaction = _rnd.NextDouble(); r.RisqueFaute = 1.0; }
                    }
                }
                else r.RisqueFaute = 0;

                // A runner disqualified in the fault code skips contacts and movement for the rest
                // of this step.
                if (r.Disqualifie) continue;

                // Voisinage : collé derrière un dos, abrité plus loin, ou vue dégagée devant.
                bool abrite = false, enferme = false, vueProche = false;
                // For vueProche, a horse up to 15 m ahead within 1.7 lanes counts. Within 0.55
                // lanes, a horse up to 2.8 m ahead boxes the runner in and caps its speed at 98.5%
                // of that horse's speed; 2.8 to 9 m ahead gives shelter.
                foreach (var o in Coureurs)
                {
                    if (o == r || o.Disqualifie) continue;
                    var dx = o.X - r.X;
                    if (dx > 0 && dx <= 15 && Math.Abs(o.Lat - r.Lat) < 1.7) vueProche = true;
                    if (Math.Abs(o.Lat - r.Lat) >= 0.55) continue;
                    if (dx > 0 && dx <= 2.8) { enferme = true; vitesse = Math.Min(vitesse, o.V * 0.985); }
                    else if (dx > 2.8 && dx <= 9) abrite = true;
                }
                abrite = abrite || enferme;
                // A runner only has its nose in the wind when nothing at all is close in front.
                bool nezAuVent = !enferme && !vueProche && !abrite;

                // This is the extra path fraction on an outer bend line, capped at 35%.
                double cheminSup = vir ? Borne(r.Lat * Piste.LargeurLigne * cour, 0, 0.35) : 0;
                r.Abrite = abrite; r.NezAuVent = nezAuVent; r.Enferme = enferme; r.CheminSup = cheminSup;
                r.DepuisAbri = abrite ? 0 : r.DepuisAbri + dt;
                r.BloqueT = enferme ? r.BloqueT + dt : 0;
                bool epaisseur = !abrite && r.Lat >= 0.8;
                r.EnEpaisseur = epaisseur;

                // Moral : l'abri, le vent, l'enfermement et les fautes le font varier ; il revient vers sa valeur de départ.
                if (Lancee)
                {
                    // Morale changes per second here; each case is mutually exclusive, and running
                    // wide without cover counts in every case.
                    double effMoral = abrite ? Equilibre.MoralAbri : nezAuVent ? (epaisseur ? Equilibre.MoralEpaisseur : Equilibre.MoralNezAuVent)
                                         : epaisseur ? Equilibre.MoralEpaisseur * 0.55 : 0;
                    if (enferme && r.BloqueT > 2.0) effMoral -= 0.4;
                    if (r.Faute > 0) effMoral -= 2.5;
                    if (attaque && r.Reserve > 20) effMoral += 0.4;
                    // Morale is pulled toward its starting value by 1% of the gap per second: a
                    // start of 70 against a current 50 gives +0.2/s.
                    effMoral += (r.MoralDepart - r.Moral) * 0.01;
                    r.Moral = Borne(r.Moral + effMoral * dt, 5, 100);
                }

                double contact = 0; Coureur gros = null;
                bool peutPasser = attaque || r.AllureEffective > 2;
                Coureur menace = null; double menaceDX = 1e9;
                foreach (var o in Coureurs)
                {
                    if (o == r || o.Disqualifie || o.Fini >= 0) continue;
                    double dy = Math.Abs(o.Lat - r.Lat) * Piste.LargeurLigne;
                    var dxm = o.X - r.X;
                    if (dxm > 0 && dy < Largeur * 0.8 && dxm < menaceDX) { menaceDX = dxm; menace = o; }
                    double c = 0;
                    if (dxm > 0 && dy < Largeur * 0.8)
                        c = Borne(1 - (dxm - Longueur) / 0.5, 0, 1) * (peutPasser && r.V > o.V - 0.05 ? 1 : 0.25);
                    // Side contact applies when bodies overlap lengthwise and lanes sit between
                    // 0.55 and 1 width + 0.25 m apart.
                    if (Math.Abs(dxm) < Longueur * 0.9 && dy > Largeur * 0.55 && dy < Largeur + 0.25)
                        c = Math.Max(c, Borne((Largeur + 0.25 - dy) / 0.6, 0, 1));
                    if (c > contact) { contact = c; gros = o; }
                }
                // A runner that cannot pass brakes toward the speed of the closest horse in its
                // corridor. Harnessed at a 6 m gap, the cap is menace.V + 0.56.
                if (!peutPasser && menace != null && menaceDX < Longueur + 2.5)
                    vitesse = Math.Min(vitesse, menace.V + (menaceDX - (Longueur + 0.7)) * 0.8);

                // Contacts only matter fully when the player's horse is involved; otherwise
                // friction never builds and collision risk is scaled by 0.05.
                bool chocPertinent = gros != null && (r.PiloteParLeJoueur || gros.PiloteParLeJoueur);
                r.Contact = contact; r.DepuisAccrochage += dt;
                // In harnessed races, friction builds at contact × 7 per second and decays at 5
                // per second; reaching 100 means disqualification.
                if (Lancee && Attele && contact > 0.45 && chocPertinent)
                    r.Frottement = Math.Min(100, r.Frottement + contact * 7 * dt);
                else r.Frottement = Math.Max(0, r.Frottement - 5 * dt);
                if (contact > 0.3) vitesse *= 1 - 0.06 * contact;
                if (r.Frottement >= 100) { Disqualifier(r, Coureur.MotifCasse); continue; }

                // After a collision, each horse involved gets a 2.5 s cooldown before it can
                // collide again.
                if (Lancee && gros != null && contact > 0.35 && r.DepuisAccrochage > 2.5)
                {
                    double risque = (0.12 + r.Frottement / 100.0 * 0.6) * contact * contact * (1 + Math.Abs(r.V - gros.V) * 0.4) * (vir ? 1.3 : 1) * (chocPertinent ? 1 : 0.05);
                    if (_rnd.NextDouble() < risque * dt)
                    {
                        r.Accrochages++; r.DepuisAccrochage = 0; gros.DepuisAccrochage = 0;
                        r.V *= 0.9; gros.V *= 0.96;
                        r.Moral = Math.Max(5, r.Moral - 10); gros.Moral = Math.Max(5, gros.Moral - 4);
                        // A trotter not already faulting has a 45% chance to gallop, for
                        // DureeGalop × 1 to 3.5 seconds.
                        if (Disc == Discipline.Trot && r.Faute <= 0 && _rnd.NextDouble() < 0.45)
                        {
                            r.Fautes++; r.GalopFranc = false; r.Faute = DureeGalop * (1 + 2.5 * _rnd.NextDouble());
                            if (Distance - r.X <= Coureur.ZoneFinale) Disqualifier(r, Coureur.MotifGalopFinal);
                        }
                    }
                }
                if (r.Disqualifie) continue;

                // L'IA se décale d'une ligne quand un autre cheval occupe sa place.
                if (!r.PiloteParLeJoueur && r.Lat == r.LatCible)
                    foreach (var o in Coureurs)
                        if (o != r && Math.Abs(o.X - r.X) < 2.6 && Math.Abs(o.Lat - r.Lat) < 0.5)
                        { r.LatCible = Borne(r.LatCible + (r.Lat >= o.Lat ? 1 : -1), 0, 4); break; }

                if (Lancee)
                {
                    if (nezAuVent) r.TempsNezAuVent += dt;
                    else if (abrite) r.TempsAbrite += dt;
                    if (enferme) r.TempsEnferme += dt;
                }
                r.MetresEnPlus += r.V * cheminSup * dt;

                // L'IA se cale derrière le cheval qui la précède, sinon sur le train de course.
                if (!r.PiloteParLeJoueur && !attaque && Lancee && r.Faute <= 0 && Math.Abs(r.Lat - r.LatCible) < 0.05)
                {
                    Coureur devant = null; double devantDX = 1e9;
                    foreach (var o in Coureurs)
                    {
                        if (o == r || o.Disqualifie || o.Fini >= 0) continue;
                        var dx = o.X - r.X;
                        if (dx > 0 && dx < 22 && Math.Abs(o.Lat - r.Lat) < 0.6 && dx < devantDX) { devantDX = dx; devant = o; }
                    }
                    if (devant != null) vitesse = Math.Min(vitesse, devant.V + (devantDX - 6) * 0.3);
                    else if (r.X < Distance * 0.75) vitesse = Math.Min(vitesse, TrainDeCourse * (r.X < 300 ? 1.03 : 1) * Math.Min(1, a.Vit));
                }

                // — Intégration —
                double ecart = vitesse - r.V;
                // Braking is strong during a gallop and gentle otherwise; speeding up is always
                // limited to Acceleration × dt.
                double accel = r.Faute > 0 ? r.Acceleration * 1.2 : 0.45 + r.Acceleration * 0.2;
                r.V += Borne(ecart, -accel * dt, r.Acceleration * dt);
                r.X += r.V * corde * dt;
                r.Phase += r.V * dt * 0.9;

                // Drain multiplies gait cost by attack, temper, shelter or wind, running wide,
                // bends, uphill slope, ground, rhythm and warm-up.
                double drain = r.DrainAllure * (attaque ? r.AttaqueDrain * (r.Paresseux ? 0.85 : 1) * Math.Max(1, a.Drain * 0.6) : a.Drain)
                               * (r.Fougueux && r.X / Distance < 0.25 ? 1.15 : 1)
                               * (abrite ? (vent < -0.15 ? Equilibre.AbriVentDeFace : Equilibre.Abri) : nezAuVent ? Equilibre.NezAuVent + Math.Max(0, -vent) * 0.2 : 1.0)
                               * (epaisseur ? Equilibre.Epaisseur : 1.0)
                               * (1 + cheminSup * 1.8) * (vir ? r.VirageDrain : 1) * (1 + Math.Max(0, penteL) * 10) * Meteo.DrainTerrain
                               * (r.Rythme ? 0.95 : 1) * (r.BienEchauffe ? 0.97 : 1 + 0.08 * r.Froid);
                // Stamina only recovers when sheltered and not attacking: full rate at gait drain
                // ≤1, the sustained rate at ≤1.6, and nothing above that.
                double reco = abrite && !attaque && r.Stamina > 0 && Lancee ? r.DrainAllure * (a.Drain <= 1.0 ? Equilibre.RecuperationTrain : a.Drain <= 1.6 ? Equilibre.RecuperationSoutenue : 0) * Math.Max(0.3, 1 - cheminSup * 2) * (0.75 + r.Stats.Endurance / 100.0 * 0.5) * (r.Rythme ? 1.15 : 1) : 0;

                // Fatigue builds only above a 1.3 drain ratio: a ratio of 2 adds 0.0042 per
                // second.
                double ratio = r.DrainAllure > 0 ? drain / r.DrainAllure : 1;
                // Seul un couple durablement élevé sollicite le réservoir d'endurance.
                if (Lancee && ratio > 1.3)
                    r.Fatigue = Math.Min(1.0, r.Fatigue + (ratio - 1.3) * dt * 0.006);

                double plafond = r.PlafondSouffle;
                double delta = (reco - drain) * dt;
                // Recovery cannot raise stamina past the ceiling, but a value already above it is
                // kept; drain stops at 0.
                r.Stamina = delta > 0 ? Math.Min(r.Stamina + delta, Math.Max(r.Stamina, plafond)) : Math.Max(0, r.Stamina + delta);
                r.Recupere = reco > drain * 1.05 && r.Stamina < plafond;

                // With DureeAttaque 20 and full sprint, the reserve drops by 7.5 per second, which
                // empties it in about 13 s; the minimum of 5 keeps the divisor positive.
                if (attaque)
                    r.Reserve = Math.Max(0, r.Reserve - (100.0 / Math.Max(5, r.DureeAttaque)) * (0.8 + 0.7 * Math.Max(0, Math.Min(1, r.SprintEffectif))) * dt);
                else if (Lancee && r.AllureEffective <= 2 && tFrais > 0.2)
                    r.Reserve = Math.Min(Math.Max(r.Reserve, Math.Min(100, 25 + tFrais * 100)), r.Reserve + (abrite ? Equilibre.ReserveAbri : Equilibre.ReserveSeul) * dt);

                r.AvancerLigne(dt, Piste.LargeurLigne);
                double latMax = Piste.LatMax - 0.8;
                var brideLat = Borne(r.Lat, 0.0, latMax);
                // Hitting the track edge also zeroes lateral velocity, so the horse does not keep
                // pushing outward.
                if (brideLat != r.Lat) { r.Lat = brideLat; r.VLat = 0; }
                r.LatCible = Borne(r.LatCible, 0.0, latMax);

                // The finish time is interpolated back from the overshoot: X 2001.5 at 15 m/s
                // gives Temps − 0.1.
                if (r.X >= Distance) r.Fini = Temps - (r.X - Distance) / Math.Max(r.V, 1.0);
            }

            // Separation runs after every runner has moved, and the ranking runs on the separated
            // positions.
            Separer();
            Classer();
        }

        public void Ranger()
        {
            for (int i = 0; i < Coureurs.Count; i++)
            {
                var r = Coureurs[i];
                r.Lat = i % 5; r.LatCible = r.Lat;
                // Grid of five lanes, with rows 3.2 m apart; the i × 0.001 offset gives each
                // runner a distinct X. For example, i = 7 sits in lane 2 at X = −3.207.
                r.X = -Math.Floor(i / 5.0) * 3.2 - i * 0.001;
            }
        }

        public void SeparerPublic() => Separer();

        // Deux chevaux ne peuvent occuper la même place : celui de derrière recule, ceux côte à côte s'écartent.
        private void Separer()
        {
            // Only pairs that overlap both lengthwise and laterally are handled. Nearly in-line
            // pairs put the rear horse exactly one length behind; others are pushed apart
            // sideways, half each.
            double L = Longueur, Lg = Largeur;
            double latMax = Piste.LatMax - 0.8;
            for (int i = 0; i < Coureurs.Count; i++)
            {
                var a = Coureurs[i];
                if (a.Fini >= 0 || a.Disqualifie) continue;
                for (int j = i + 1; j < Coureurs.Count; j++)
                {
                    var b = Coureurs[j];
                    if (b.Fini >= 0 || b.Disqualifie) continue;
                    var dy = (a.Lat - b.Lat) * Piste.LargeurLigne;
                    if (Math.Abs(dy) >= Lg) continue;
                    var dx = a.X - b.X;
                    if (Math.Abs(dx) >= L) continue;
                    // When dx is 0, b is treated as the front horse.
                    Coureur front = dx > 0 ? a : b, arr = dx > 0 ? b : a;
                    double chev = L - Math.Abs(dx);
                    if (Math.Abs(dy) < Lg * 0.55)
                    {
                        arr.X = front.X - L;
                        if (arr.V > front.V) arr.V = front.V * 0.99;
                    }
                    else
                    {
                        // The push reaches at most 0.34 lanes and shrinks with the lengthwise
                        // overlap chev/L.
                        double pousseT = Math.Min(0.34, (Lg - Math.Abs(dy)) / Piste.LargeurLigne * 0.32) * (chev / L);
                        int pol = (a.Lat - b.Lat >= 0) ? 1 : -1;
                        a.Lat = Borne(a.Lat + pol * pousseT * 0.5, 0, latMax);
                        b.Lat = Borne(b.Lat - pol * pousseT * 0.5, 0, latMax);
                        // AI targets move with the push so the horses do not steer straight back;
                        // the player's target is left alone.
                        if (!a.PiloteParLeJoueur) a.LatCible = Borne(a.LatCible + pol * pousseT * 0.5, 0, latMax);
                        if (!b.PiloteParLeJoueur) b.LatCible = Borne(b.LatCible - pol * pousseT * 0.5, 0, latMax);
                    }
                }
            }
        }

        private void Classer()
        {
            List<Coureur> ordre = _ordre; ordre.Clear(); ordre.AddRange(Coureurs);
            ordre.Sort((a, b) =>
            {
                // Finishers sort first by finish time. Disqualified runners, with Fini 1e9, get a
                // positive key and land after every runner still racing, which sort by X
                // descending.
                double ka = a.Fini >= 0 ? -1e6 + a.Fini : -a.X;
                double kb = b.Fini >= 0 ? -1e6 + b.Fini : -b.X;
                return ka.CompareTo(kb);
            });
            for (int i = 0; i < ordre.Count; i++)
            {
                var r = ordre[i];
                r.Place = i + 1;
                // Each place gained adds 0.7 morale; each place lost removes 0.7.
                if (Lancee && r.Fini < 0 && !r.Disqualifie && r.PlacePrecedente > 0 && r.Place != r.PlacePrecedente)
                    r.Moral = Borne(r.Moral + (r.PlacePrecedente - r.Place) * 0.7, 5, 100);
                r.PlacePrecedente = r.Place;
            }
            bool tous = true;
            foreach (var r in Coureurs) if (r.Fini < 0) { tous = false; break; }
            // Disqualified runners count as finished here.
            if (tous || (ordre[0].Fini >= 0 && Temps - ordre[0].Fini > DelaiApresPremier)) Finie = true;
        }

        private double CalculerTrain()
        {
            var vit = new List<double>();
            // Disqualified runners are left out of the pace.
            foreach (var r in Coureurs) if (!r.Disqualifie) vit.Add(r.VitesseMax * (1 - 0.012 * Math.Abs(Distance - r.DistancePreferee) / 200.0));
            if (vit.Count == 0) return 13;
            vit.Sort();
            // The pace is the median adjusted top speed, taking the upper middle value for even
            // counts, or 13 if no runner remains.
            return vit[vit.Count / 2];
        }

        private void Galoper(Coureur r)
        {
            r.Fautes++; r.RisqueFaute = 1.0; r.TenuAuGalop = 0; r.Moral = Math.Max(5, r.Moral - 8);
            // Chance of a frank gallop: with Mental 50 and Moral 50, it is 0.4 × 0.9 × 1.0 = 0.36.
            r.GalopFranc = _rnd.NextDouble() < GalopFrancBase * (1.4 - r.Stats.Mental / 100.0) * (1.5 - r.Moral / 100.0);
            // Raising a random draw to the power 1.7 skews durations toward the short end, from
            // 0.9 up to 5.9 × DureeGalop before the modifiers.
            r.Faute = DureeGalop * (0.9 + 5.0 * Math.Pow(_rnd.NextDouble(), 1.7)) * (r.GalopFranc ? 3.5 : 1.0) * (1.25 - r.Stats.Mental / 100.0 * 0.5) * (1.2 - r.Jockey.Main / 100.0 * 0.4);
            if (Distance - r.X <= Coureur.ZoneFinale) Disqualifier(r, Coureur.MotifGalopFinal);
        }

        public static void Disqualifier(Coureur r, int motif)
        {
            // A second call keeps the first reason for disqualification.
            if (r.Disqualifie) return;
            r.Disqualifie = true; r.MotifDisqualification = motif;
            // Fini 1e9 makes the race loops treat the runner as done and puts it last in Classer.
            r.Fini = 1e9; r.Faute = 0; r.Desuni = 0; r.ModeCourse = Mode.Allure;
        }

        // ---------- divers ----------
        public static double Borne(double v, double min, double max) { if (v < min) return min; if (v > max) return max; return v; }
        /// <summary>
        /// Box–Muller standard normal draw; 1 − NextDouble lies in (0,1], so the logarithm never
        /// sees 0.
        /// </summary>
        private double Gauss() { double u = 1.0 - _rnd.NextDouble(), v = _rnd.NextDouble(); return Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2 * Math.PI * v); }
    }
}
