/*
 * Steers one runner across the numbered lines of the track and sets its pace level and race mode.
 * ChangerAllure, ChangerLigne and Diriger are the direct controls. DeciderIA runs at most once
 * every 0.4 s per runner. From race progress, tactic, stamina and nearby runners, it writes
 * ModeCourse, Allure and LatCible, and it requests at most one line change per decision.
 * Assistance computes a sens that, passed to Diriger, moves the runner toward a chosen line. Every
 * line change goes through Libre, which looks for other runners near the target line within a
 * given distance along the course.
 */
using System;

namespace LanmeRex.Simulation
{
    /// <summary>Pilotage individuel (pur logique, partagé joueur / IA).
    /// Allures 0-4 ; choix de ligne à pas d'une lisse — modèle de courses
    /// de galop : longer, se placer, se rabattre.</summary>
    public static class Pilotage
    {
        /// <summary>
        /// Highest line that ChangerLigne and Assistance will target; lines run from 0 up to this
        /// value.
        /// </summary>
        public const int LigneMaxIA = 4;
        /// <summary>
        /// Base clearance in metres for Libre: line changes and outward assistance use this plus
        /// 0.2, and inward assistance uses it plus 2.
        /// </summary>
        const int LigneDeTravail = 3;

        public static Strategie Piocher(System.Random rnd)
        {
            // rnd.Next(4) yields 0 to 3, so Leader and Attentiste each come up one time in four,
            // and Regulier, through cases 2 and 3, one time in two.
            switch (rnd.Next(4))
            {
                case 0: return Strategie.Leader;
                case 1: return Strategie.Attentiste;
                default: return Strategie.Regulier;
            }
        }

        public static void ChangerAllure(Coureur r, int sens)
        {
            // Pace is clamped to 0-4. Outside an attack the mode follows the pace: stepping from 2
            // to 1 switches to Retenir, and from 1 to 2 switches to Allure. An attack keeps its
            // mode whatever the pace.
            r.Allure = Math.Max(0, Math.Min(4, r.Allure + sens));
            if (r.ModeCourse != Mode.Attaque)
                r.ModeCourse = r.Allure > 1 ? Mode.Allure : Mode.Retenir;
        }

        public static bool ChangerLigne(Course c, Coureur r, int sens)
        {
            // Starts from the rounded current target, so a runner between lines snaps to a whole
            // line; LatCible 1.6 with sens -1 gives 1.
            double cible = Course.Borne(Math.Round(r.LatCible) + sens, 0, LigneMaxIA);
            if (cible == r.LatCible) return false;
            if (!Libre(c, r, cible, LigneDeTravail + 0.2)) return false;
            r.LatCible = cible;
            return true;
        }

        public static bool Diriger(Course c, Coureur r, int sens, double dt)
        {
            // Turns the requested sens into a sign on the lateral coordinate, so one input works
            // whichever way the track turns.
            int interieur = c.Piste.CordeAGauche ? sens : -sens;
            // Lateral rate in lines per unit of dt, from 0.64 when Mental and Virage are 0 up to
            // 1.68 when both are 100.
            double reactivite = (0.8 + r.Stats.Mental / 100 * 0.6)
                              * (0.8 + r.Jockey.Virage / 100 * 0.4);
            double cible = Course.Borne(r.LatCible + interieur * reactivite * dt,
                                        0, c.Piste.LatMax - 0.8);
            // Neighbours closer than this along the course constrain the move: 4.6 m when c.Attele
            // is set, otherwise 2.9 m.
            double ecart = c.Attele ? 4.6 : 2.9;
            foreach (Coureur o in c.Coureurs)
            {
                if (o == r || o.Fini >= 0 || Math.Abs(o.X - r.X) >= ecart) continue;
                // A runner on the side being moved toward caps the target 0.7 line short of it, so
                // steering cannot push two runners onto one another.
                if (interieur > 0 && o.Lat > r.Lat) cible = Math.Min(cible, o.Lat - 0.7);
                else if (interieur < 0 && o.Lat < r.Lat) cible = Math.Max(cible, o.Lat + 0.7);
            }
            // If the capped target makes no progress past the current one, the move is refused,
            // but Dirige still records the requested direction.
            if (interieur > 0 ? cible <= r.LatCible : cible >= r.LatCible)
            {
                r.Dirige = sens;
                return false;
            }
            r.LatCible = cible;
            r.Dirige = sens;
            return true;
        }

        public static void DeciderIA(Course c, Coureur r, double dt, bool virage, System.Random rnd)
        {
            // TIA counts down by dt and is reset to 0.4 after each decision, so a runner decides
            // at most once every 0.4 s of simulated time.
            r.TIA -= dt;
            if (r.TIA > 0) return;
            r.TIA = 0.4;
            double avancement = r.X / c.Distance;

            // In a turn, a runner settled on a line above 0 tries six times in ten to drop one
            // line, provided that line is clear within 4 m.
            if (virage && r.Lat == r.LatCible && r.LatCible > 0 && rnd.NextDouble() < 0.6)
            {
                double interieur = r.LatCible - 1;
                if (Libre(c, r, interieur, 4)) r.LatCible = interieur;
            }

            double restant = c.Distance - r.X;
            // With DistanceAttaque 400, a Leader attacks from 440 m out, an Attentiste from 320 m
            // and any other tactic from 400 m; the finale also needs Reserve above 10.
            double attaqueAt = r.DistanceAttaque
                * (r.Tactique == Strategie.Leader ? 1.1
                 : r.Tactique == Strategie.Attentiste ? 0.8 : 1);
            bool finale = r.Reserve > 10 && restant <= attaqueAt;

            Mode mode;
            int allure;
            if (finale)
            {
                mode = Mode.Attaque;
                allure = 3;
            }
            else if (r.Tactique == Strategie.Leader)
            {
                mode = Mode.Allure;
                allure = avancement < 0.12 ? 3 : 2;
            }
            else if (r.Tactique == Strategie.Attentiste)
            {
                mode = Mode.Allure;
                allure = 2;
            }
            else
            {
                mode = Mode.Allure;
                allure = avancement < 0.06 ? 3 : 2;
            }

            double staminaPct = r.StaminaMax > 0 ? r.Stamina / r.StaminaMax : 0;
            // Outside the finale, stamina below 22% forces Retenir at pace 1, and below 40% caps
            // pace at 2. A StaminaMax of zero counts as empty.
            if (!finale && staminaPct < 0.22) { mode = Mode.Retenir; allure = 1; }
            else if (!finale && staminaPct < 0.40 && allure > 2) allure = 2;

            // Easing after a fault happens with probability 0.35 when Main is 0, up to 0.75 when
            // Main is 100. This check and the Desuni check below also override the finale.
            if (r.Faute > 0 && rnd.NextDouble() < 0.35 + r.Jockey.Main / 100 * 0.4)
            { mode = Mode.Retenir; allure = 1; }
            if (r.Desuni > 0 && r.TirageReaction < 0.15 + r.Jockey.Main / 100 * 0.35)
            { mode = Mode.Retenir; allure = 1; }

            r.ModeCourse = mode;
            r.Allure = allure;

            // Retenu derrière un cheval qui faiblit ou commet une faute.
            Coureur devant = DevantSoi(c, r, 13);
            bool retenu = devant != null && avancement > 0.08
                && (devant.V < r.VitesseMax * 0.94
                    || devant.Stamina < devant.StaminaMax * 0.18
                    || devant.Faute > 0 || devant.Desuni > 0);
            // Grows by 0.4 for each consecutive decision spent behind such a runner and resets
            // otherwise; it passes 1.6 after five decisions.
            r.RetenuT = retenu ? r.RetenuT + 0.4 : 0;

            // Line changes wait until the runner has reached its target line; this also stops here
            // after the turn move above set a new target.
            if (r.Lat != r.LatCible) return;

            if (r.BloqueT > 0.7 && avancement > 0.15)
            {
                if (!ChangerLigne(c, r, 1)) ChangerLigne(c, r, -1);
            }
            else if (r.RetenuT > 1.6 && staminaPct > 0.22 && r.LatCible < 3)
            {
                // RetenuT is cleared only when a change actually happens, so a failed attempt is
                // retried at the next decision.
                if (ChangerLigne(c, r, 1) || ChangerLigne(c, r, -1)) r.RetenuT = 0;
            }
            else if (avancement > 0.4 && avancement < 0.72
                     && r.Tactique != Strategie.Attentiste && r.LatCible == 0
                     && staminaPct > 0.6 && r.Moral > 55 && r.Place > 3
                     && rnd.NextDouble() < 0.015)
            {
                ChangerLigne(c, r, 1);
            }
            else if (r.LatCible > 0 && r.RetenuT <= 0 && rnd.NextDouble() < SeRabattre(r, avancement))
            {
                // Drops one line only if that line is clear within 4.5 m and any runner up to 9 m
                // ahead on it is at most 0.15 slower.
                double ligne = r.LatCible - 1;
                Coureur partenaire = DevantSurLigne(c, r, ligne, 9);
                if (Libre(c, r, ligne, 4.5)
                    && (partenaire == null || partenaire.V > r.V - 0.15))
                    r.LatCible = ligne;
            }
        }

        /// <summary>Ligne d'assistance : retourne le sens à appliquer, 0 s'il
        /// n'y a pas lieu d'intervenir. Bloqué, on vise la lisse du dessus ;
        /// sinon on ramène vers la corde, si la ligne visée est libre.</summary>
        public static int Assistance(Course c, Coureur r)
        {
            if (c == null || r == null || r.Disqualifie || r.Fini >= 0) return 0;
            int interieur = c.Piste.CordeAGauche ? 1 : -1;
            double cible = r.BloqueT > 0.6
                ? Math.Min(LigneMaxIA, Math.Floor(r.Lat) + 1)
                : 0;
            double ecart = cible - r.Lat;
            if (Math.Abs(ecart) < 0.15) return 0;
            if (!Libre(c, r, cible, ecart > 0
                ? LigneDeTravail + 0.2 : LigneDeTravail + 2))
                return 0;
            // The returned value, passed as sens to Diriger, moves Lat toward cible whichever way
            // the track turns.
            return ecart > 0 ? interieur : -interieur;
        }

        static double SeRabattre(Coureur r, double p)
        {
            // Probabilité de se rabattre : d'autant plus forte qu'on est loin
            // de la corde, majorée en début de course.
            double p0 = 0.22 + 0.18 * Math.Min(3, r.LatCible);
            return Math.Min(0.9, p0 + (p < 0.4 ? 0.1 : 0));
        }

        static Coureur DevantSoi(Course c, Coureur r, double portee)
            => DevantSurLigne(c, r, r.Lat, portee);

        /// <summary>Le plus proche coureur encore engagé devant soi, sur la
        /// ligne demandée — réutilisé pour ne pas se rabattre derrière un
        /// cheval plus lent.</summary>
        static Coureur DevantSurLigne(Course c, Coureur r, double ligne, double portee)
        {
            Coureur devant = null;
            double plusProche = double.MaxValue;
            foreach (Coureur o in c.Coureurs)
            {
                if (o == r || o.Disqualifie || o.Fini >= 0) continue;
                double d = o.X - r.X;
                // Keeps only runners strictly ahead, closer than portee, and within 0.7 line of
                // the given line.
                if (d <= 0 || d >= portee || Math.Abs(o.Lat - ligne) >= 0.7) continue;
                if (d < plusProche)
                {
                    plusProche = d;
                    devant = o;
                }
            }
            return devant;
        }

        /// <summary>Une ligne est libre s'il n'y a personne dessus, devant
        /// comme derrière, à moins de l'écart donné (largeur d'une lisse +
        /// marge d'interposition).</summary>
        static bool Libre(Course c, Coureur r, double ligne, double ecart)
        {
            foreach (Coureur o in c.Coureurs)
            {
                if (o == r) continue;
                // Unlike DevantSurLigne, this counts finished and disqualified runners too, and it
                // checks the distance both ahead and behind.
                if (Math.Abs(o.Lat - ligne) <= 0.6 && Math.Abs(o.X - r.X) <= ecart)
                    return false;
            }
            return true;
        }
    }
}
