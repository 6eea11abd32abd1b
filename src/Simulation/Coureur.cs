using System;

namespace LanmeRex.Simulation
{
    /// <summary>Une allure du jeu : le train naturel, et ce qu'il coûte de réserve.</summary>
    public static class Allures
    {
        /// <summary>L’index du train naturel dans <see cref="Table"/>.</summary>
        public const int Train = 2;

        /// <summary>
        /// Allure entries are indexed from 0 (held back) to 4 (flat out); Train marks the neutral
        /// one.
        /// </summary>
        public struct Allure
        {
            public string Nom;
            /// <summary>Nom court, pour le pupitre.</summary>
            public string Court;
            /// <summary>Multiplicateur de vitesse, par rapport au train naturel.</summary>
            public double Vit;
            /// <summary>Multiplicateur de dépense d’énergie.</summary>
            public double Drain;
        }

        public static readonly Allure[] Table = {
            new Allure { Nom = "Tout retenu", Court = "RETENU +", Vit = 0.88, Drain = 0.32 },
            new Allure { Nom = "Retenu",      Court = "RETENU",   Vit = 0.945, Drain = 0.60 },
            new Allure { Nom = "Train",       Court = "TRAIN",    Vit = 1.000, Drain = 1.00 },
            new Allure { Nom = "Soutenu",     Court = "SOUTENU",  Vit = 1.035, Drain = 1.60 },
            new Allure { Nom = "Train d'enfer", Court = "À FOND", Vit = 1.065, Drain = 2.40 },
        };
    }

    /// <summary>
    /// Un cheval en course, et l’état qui le suit d’une image à l’autre.
    /// </summary>
    public sealed class Coureur
    {
        /// <summary>Les motifs de disqualification, indexés par <see cref="MotifDisqualification"/>.</summary>
        public static readonly string[] Motifs = {
            "", "trop de foulées de galop", "galop dans les 200 derniers mètres",
            "deux fautes au départ", "sulky cassé à force de frotter",
        };

        /// <summary>Le numéro du cheval dans la course.</summary>
        public int Numero;
        public string Nom;
        public string Driver;
        public bool PiloteParLeJoueur;
        /// <summary>Couleurs de casaque, indices dans la palette locale.</summary>
        public int Casaque, Toque, Tenue, Ferrure;
        public int Robe = -1;
        public double AptitudeMonte = 60;
        /// <summary>Qualité des pieds.</summary>
        public double Pieds = 60;
        /// <summary>Multiplicateur de risque de faute dû à la ferrure.</summary>
        public double FauteFerrure = 1;
        /// <summary>Distance où il brille : module sa cote, pas sa vitesse.</summary>
        public double DistancePreferee = 2000;
        public double GalopDepuis;
        public const double DureeGalopEmballe = 1.1;
        public double Cote;

        public StatsCheval Stats;
        public StatsJockey Jockey;
        public bool Paresseux, Fougueux;

        public double VitesseMax;
        public double Acceleration;
        /// <summary>Dépense de réserve par seconde au train naturel.</summary>
        public double DrainAllure;
        /// <summary>Réserve du cheval : plafonne ce qu’il lui reste à donner.</summary>
        public double StaminaMax = 100;
        public double EcoJockey = 1;
        public double FauteJockey = 1;
        /// <summary>Surcoût du virage : 1 + 0,16 × (1 − Virage du jockey).</summary>
        public double VirageDrain = 1;
        /// <summary>Durée d’un changement de ligne : (0.8 − Mental × 0.4) × (1.15 − Virage × 0.3).</summary>
        public double DureeLigne = 0.6;
        /// <summary>Multiplicateur de vitesse de l’attaque : 1.06 + Finish × 0.04.</summary>
        public double AttaqueMult = 1.14;
        public double AttaqueDrain = 2.6;
        public double DrainTerrain = 1;

        public double Stamina = 100;
        public int Allure = Allures.Train;
        public int AllureEchauffement = -1;
        public double Cadence = 1;
        public Strategie Tactique = Strategie.Regulier;
        public double Fini = -1;
        public bool Bouchons = true;
        public double Phase, Reaction;
        public double VitesseAvant;
        public double ProchainBruit;
        public double SurRegime;
        public int FautesDepart;
        public const int ReprisesNonPartant = 3;
        public double X, Lat, LatCible;
        public double TIA;
        public double BloqueT;
        public bool RetenirTenu;
        public int Dirige;
        /// <summary>Vitesse de travers maximale, en m/s.</summary>
        public const double VitesseLateraleMax = 1.6;
        /// <summary>Accélération de travers, en m/s².</summary>
        public const double AccelerationLaterale = 2.2;
        /// <summary>Vitesse de travers, en largeurs de ligne par seconde.</summary>
        public double VLat;
        public double V;
        public Mode ModeCourse;
        public bool Disqualifie;
        public int Place, PlacePrecedente, AllurePrecedente = -1;
        public double BoostOreilles, ContrecoupOreilles, Faute;
        public int Fautes;
        public double RisqueFaute;
        public const double RisqueRouge = 0.7;
        public double FouleesGalop;
        public bool GalopFranc;
        public int MotifDisqualification;
        public const double FouleesMax = 15;
        public const double FouleesParSeconde = 2.3;
        public const double ZoneFinale = 200;
        /// <summary>Les foulées de galop tolérées selon le reste à parcourir : jusqu’à 800 m il en
        /// reste <see cref="FouleesMax"/>, puis la tolérance descend jusqu’à 8 à <see cref="ZoneFinale"/>.</summary>
        public static double FouleesTolerees(double reste)
            => reste >= 800 ? FouleesMax : 8 + 7 * Math.Max(0, reste - ZoneFinale) / (800 - ZoneFinale);
        public const int MotifGalopProlonge = 1;
        public const int MotifGalopFinal = 2;
        public const int MotifDepart = 3;
        public const int MotifCasse = 4;
        public double Fatigue;
        public double Sprint;
        /// <summary>
        /// A runner not driven by the player takes its sprint from the jockey: Finish 100 gives
        /// 0.75, Finish 0 gives 0.3.
        /// </summary>
        public double SprintEffectif
        {
            get
            {
                if (!PiloteParLeJoueur) return .3 + Jockey.Finish / 100.0 * .45;
                return Sprint;
            }
        }
        /// <summary>Réserve d’attaque, en pour cent.</summary>
        public double Reserve = 100;
        /// <summary>
        /// Fatigue 1 lowers the ceiling to 55% of the reserve.
        /// </summary>
        public double PlafondSouffle => StaminaMax * (1 - 0.45 * Fatigue);
        public double DureeAttaque = 36;
        /// <summary>La distance qu’une attaque peut encore tenir avec la réserve qui reste.</summary>
        public double DistanceAttaque => Reserve / 100 * DureeAttaque * Math.Max(V, 12);
        public double Moral = 60;
        public double MoralDepart = 60;
        public double DepuisAccrochage = 99;
        public double DepuisAbri = 99;

        public double Contact;
        public int Accrochages;
        public double Frottement;
        public double Desuni;
        public double Rattrapage;
        public int Rattrapes;
        public double TirageReaction;
        public double Reprise;
        public double TenuAuGalop;
        public double DepuisChangementAllure;
        public bool Rythme;
        public double Elan;
        public double Aspiration;

        public bool Echauffe;
        public bool BienEchauffe = false;
        public double Chaleur, Froid;
        public const double ChaleurIdealeMin = 55;
        public const double ChaleurIdealeMax = 85;

        public bool Abrite, NezAuVent, Recupere, Enferme;
        public bool EnEpaisseur;
        public double CheminSup;
        public double MetresEnPlus;
        public double TempsNezAuVent, TempsAbrite, TempsEnferme;
        public double RetenuT;

        /// <summary>L’allure réellement tenue : tout retenu quand le cheval est tenu, sinon son
        /// allure bornée à la table.</summary>
        public int AllureEffective
        {
            get
            {
                if (RetenirTenu) return 0;
                // Clamped to the 0..4 table so an out-of-range Allure still reads a valid entry.
                return Math.Max(0, Math.Min(4, Allure));
            }
        }

        public void Preparer(Discipline disc, double distanceCourse, double perf, double formeJour, Random rnd)
        {
            // Top speed in m/s: in trot 11.6 to 14.6, in gallop 15.1 to 18.8 at speed 100, then
            // scaled by the day's performance.
            VitesseMax = (disc == Discipline.Trot ? 11.6 + Stats.Vitesse / 100 * 3.0
                        : 15.1 + Stats.Vitesse / 100 * 3.7) * perf;
            Acceleration = 1.5 + Stats.Acceleration / 100 * 2.6;
            FauteJockey = 1.2 - Jockey.Main / 100 * 0.4;
            EcoJockey = 1.12 - Jockey.Main / 100 * 0.24;
            VirageDrain = 1 + 0.16 * (1 - Jockey.Virage / 100);
            DureeLigne = (0.8 - Stats.Mental / 100 * 0.4) * (1.15 - Jockey.Virage / 100 * 0.3);
            AttaqueMult = 1.06 + Jockey.Finish / 100 * 0.04;
            // Finish 100 lowers the attack cost from 2.6 × 1.1 = 2.86 to 2.6 × 0.9 = 2.34.
            AttaqueDrain = 2.6 * (DureeGalopEmballe - Jockey.Finish / 100 * 0.2);
            DureeAttaque = 22 + Stats.Acceleration / 100 * 18 + Stats.Endurance / 100 * 6
                         + Jockey.Finish / 100 * 12;
            Reserve = 100;
            Fatigue = 0;
            // Le moral de départ, tiré autour de 58, un peu porté par le mental et borné entre 20 et 95.
            MoralDepart = Math.Max(20, Math.Min(95, 58 + (rnd.NextDouble() - .5) * 50
                                            + (Stats.Mental - 72) * .4));
            Moral = MoralDepart;
            PlacePrecedente = 0;
            // The day's form can raise or lower the reserve; the current reserve starts full.
            StaminaMax = 100 + formeJour;
            Stamina = StaminaMax;
            // Le prix du train naturel : la réserve se vide sur une part du parcours qui grandit
            // avec l’endurance, et un jockey économe la ménage.
            DrainAllure = 100.0 / (distanceCourse / VitesseMax * (0.72 + Stats.Endurance / 100.0 * 0.68))
                        * EcoJockey;
            // Des phases tirées au hasard, pour que les chevaux ne bougent pas tous en mesure.
            Phase = rnd.NextDouble() * 6.0;
            ProchainBruit = rnd.NextDouble() * 0.4;
            TIA = rnd.NextDouble() * 0.4;
            // Le temps de réaction au départ : au trot surtout le jockey, au galop aussi le mental.
            Reaction = disc == Discipline.Trot
                ? 0.05 + (1 - Jockey.Depart / 100.0) * 0.25 + rnd.NextDouble() * 0.1
                : 0.12 + (1 - Stats.Mental / 100.0) * 0.5 + (1 - Jockey.Depart / 100.0) * 0.35
                  + rnd.NextDouble() * 0.2;
        }

        /// <summary>Rapproche la position latérale de sa cible : la vitesse de travers est bornée,
        /// et freinée à temps pour s’arrêter sur la cible sans la dépasser.</summary>
        public void AvancerLigne(double dt, double largeurLigne)
        {
            double ecart = LatCible - Lat;
            double freinage = AccelerationLaterale / largeurLigne;
            // Snaps to the target only when the gap is negligible and one braking step can stop
            // the speed, to avoid an endless creep.
            if (Math.Abs(ecart) < 0.0001 && Math.Abs(VLat) <= freinage * dt)
            {
                Lat = LatCible;
                VLat = 0;
                return;
            }
            // The sideways speed is capped by the line-change time and by 1.6 m/s converted into
            // line widths.
            double plafond = Math.Min(1 / DureeLigne, VitesseLateraleMax / largeurLigne);
            // √(2·a·d) is the speed from which constant braking stops exactly at the target.
            double voulue = Math.Sign(ecart) * Math.Min(plafond, Math.Sqrt(2 * freinage * Math.Abs(ecart)));
            double pas = freinage * dt;
            double changement = voulue - VLat;
            // The speed change is limited to one acceleration step per frame, in either direction.
            VLat += changement > pas ? pas : changement < -pas ? -pas : changement;
            double avant = Lat;
            Lat += VLat * dt;
            // A change of sign means the target was crossed during the step: the position is set
            // on it and the speed is zeroed so it cannot overshoot.
            if ((avant - LatCible) * (Lat - LatCible) <= 0)
            {
                Lat = LatCible;
                VLat = 0;
            }
        }
    }
}
