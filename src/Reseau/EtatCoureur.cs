namespace LanmeRex.Reseau
{
    /// <summary>
    /// État d'un coureur, condensé pour être envoyé sur le réseau.
    /// </summary>
    public struct EtatCoureur
    {
        /// <summary>
        /// These floats travel as they are. Every other field below is packed into a single byte to
        /// keep each state small.
        /// </summary>
        public float X, Lat, LatCible, V, Phase, Fini;
        public byte Souffle;
        public byte Risque;
        public byte Allure;
        /// <summary>
        /// The values 0, 1 and 2 match the order of Simulation.Mode.
        /// </summary>
        public byte Mode;      // 0 allure · 1 retenir · 2 attaque
        public byte Fautes;    // fautes en course
        public byte FautesDepart;
        /// <summary>
        /// The bits add together, so one byte can hold several flags. Test them with the constants
        /// below.
        /// </summary>
        public byte Drapeaux;  // 1 tenu · 2 abrité · 4 nez au vent · 8 enfermé · 16 récupéré · 32 disqualifié · 64 au galop · 128 en épaisseur
        public byte Reserve;
        public byte Fatigue;
        public byte Foulees;
        public byte Motif;

        public byte Moral;
        public byte Contact;
        public byte Accrochages;
        public byte Frottement;
        /// <summary>
        /// The field is signed, so a negative place can be sent.
        /// </summary>
        public sbyte Place;
        public byte Drapeaux2;     // 1 désuni · 2 reprise · 4 rythme · 8 aspiration · 16 froid · 32 bien échauffé · 64 échauffé
        public byte Elan;
        public byte Chaleur;

        // bits de Drapeaux
        public const byte RetenirTenu = 1;
        public const byte Abrite = 2;
        public const byte NezAuVent = 4;
        public const byte Enferme = 8;
        public const byte Recupere = 16;
        public const byte Disqualifie = 32;
        public const byte AuGalop = 64;
        public const byte EnEpaisseur = 128;

        // bits de Drapeaux2
        public const byte Desuni = 1;
        public const byte Reprise = 2;
        public const byte Rythme = 4;
        public const byte Aspiration = 8;
        public const byte Froid = 16;
        public const byte BienEchauffe = 32;
        public const byte Echauffe = 64;
    }

    /// <summary>
    /// The numbers are fixed values that go out on the network. Changing one breaks the exchange
    /// with any peer that still uses the old value.
    /// </summary>
    public enum TypeMessage : byte
    {
        Bonjour = 1, Creer = 2, Rejoindre = 3, Pret = 4, Lancer = 5,
        Commande = 6, Quitter = 7, Listes = 8, Cheval = 9, Regarder = 10,
        Chat = 11, Emoji = 12, Ferrure = 13, Signaler = 14, Classee = 15,
        Bienvenue = 20, Erreur = 21, Salon = 22, DebutCourse = 23, Etat = 24,
        Annonce = 25, Reunions = 26, ClassementGeneral = 27, Records = 28,
        ChatRecu = 29, ClassementJoueurs = 30, ChevauxTires = 31, EmojiRecu = 32,
    }
}
