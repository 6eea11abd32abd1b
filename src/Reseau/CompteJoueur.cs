/*
 * Talks to the account service over HTTP. Each public call fills a Demande, and Appel posts it as
 * JSON to Adresse plus an action name, then writes the JSON reply over the shared Etat _e, which
 * every read-only property exposes. Calls are coroutines run through Lancer, which hosts them on
 * an object that survives scene loads, and each callback gets null or an error text. Ouvrir loads
 * the saved id, pseudo and token first: without it _e starts empty and Appel refuses every action
 * but "creer". After a successful reply, Garder saves the identity to PlayerPrefs and Change
 * fires; a 401 reply wipes the state through Oublier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LanmeRex.Jeu;
using UnityEngine;
using UnityEngine.Networking;

namespace LanmeRex.Reseau
{
    /// <summary>
    /// Le client du service des comptes : pseudo, niveau, amis, classé, écuries, défis, pass,
    /// événements et boutique. Chaque appel est une coroutine à confier à <see cref="Lancer"/>,
    /// une requête HTTP ; son rappel reçoit null en cas de succès, sinon le texte ou le code
    /// d'erreur du service. Les données reçues restent dans les propriétés que le menu lit.
    /// </summary>
    public static class CompteJoueur
    {
        /// <summary>Le service, à défaut de <c>-compte http://HOTE:PORT/</c> sur la ligne de commande.</summary>
        const string AdresseParDefaut = "https://comptes.jeu-hippique.example/";
        /// <summary>
        /// PlayerPrefs keys for the saved identity: Garder writes all three and Ouvrir reads them
        /// back.
        /// </summary>
        const string CleId = "compte.id", ClePseudo = "compte.pseudo", CleJeton = "compte.jeton";
        /// <summary>
        /// Passed to the callback, with no request sent, when any action other than "creer" runs
        /// while APseudo is false.
        /// </summary>
        const string SansCompte = "Créez d'abord votre compte depuis MON PROFIL.";
        /// <summary>
        /// Used whenever a failed request carries no readable refusal: a connection failure or
        /// timeout, or an HTTP error whose body is empty.
        /// </summary>
        const string Injoignable = "Le serveur des comptes ne répond pas. Réessayez dans un moment.";
        /// <summary>
        /// Indexed in step with Seuils: entry 0 is placement, and the last entry is the highest
        /// division.
        /// </summary>
        static readonly string[] Divisions = { "Placement", "Bronze", "Argent", "Or", "Platine", "Diamant", "Élite" };
        /// <summary>
        /// Division thresholds by index: SeuilDeDivision(3) gives 1150, the threshold for "Or";
        /// placement and Bronze both start at 0.
        /// </summary>
        static readonly int[] Seuils = { 0, 0, 1050, 1150, 1300, 1500, 1750 };

        /// <summary>
        /// All the client's state in one object: Ouvrir and Oublier replace it whole, and each
        /// reply overwrites only part of it. A list read earlier from a property stays tied to the
        /// old object once _e is replaced.
        /// </summary>
        static Etat _e = new Etat();
        /// <summary>
        /// Created on the first Lancer and reused for every later call.
        /// </summary>
        static Hote _hote;
        /// <summary>
        /// Stays null until Adresse is first read, so the command line is parsed once.
        /// </summary>
        static string _adresse;

        /// <summary>Le profil a changé : une réponse du service vient d'arriver.</summary>
        public static event Action Change;

        /// <summary>
        /// Base address that every action name is appended to.
        /// </summary>
        internal static string Adresse
        {
            get
            {
                if (_adresse == null)
                {
                    // Uses the argument that follows "-compte"; if "-compte" is the last argument,
                    // the default is kept.
                    string[] args = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(args, "-compte");
                    // Assigns through the setter, so a command-line value also gets its trailing
                    // slash.
                    Adresse = i >= 0 && i + 1 < args.Length ? args[i + 1] : AdresseParDefaut;
                }
                return _adresse;
            }
            // Adds a missing trailing slash so that Adresse + "profil" forms a path and not a
            // longer host or segment name.
            set => _adresse = value.EndsWith("/") ? value : value + "/";
        }

        /// <summary>
        /// Needs both a positive id and a non-empty token; Appel uses it as its gate for every
        /// action except "creer".
        /// </summary>
        public static bool APseudo => _e.Id > 0 && !string.IsNullOrEmpty(_e.Jeton);
        /// <summary>La dernière requête a joint le service.</summary>
        public static bool Connecte { get; private set; }
        public static long Id => _e.Id;
        public static string Pseudo => _e.Pseudo;
        /// <summary>Le jeton du compte, que le serveur de réunion reçoit aussi.</summary>
        public static string Jeton => _e.Jeton;
        public static int Niveau => _e.Niveau;
        public static int Xp => _e.Xp;
        /// <summary>L'expérience dans le niveau, sur <see cref="Marche"/> (0 au niveau maximum).</summary>
        public static int Acquis => _e.Acquis;
        public static int Marche => _e.Marche;
        public static int Courses => _e.Courses;
        public static int Victoires => _e.Victoires;
        public static int Podiums => _e.Podiums;
        public static double TauxVictoire => _e.TauxVictoire;
        public static double MeilleureReduction => _e.MeilleureReduction;

        public static List<Ami> Amis => _e.Amis;
        public static List<InvitationAmi> InvitationsRecues => _e.InvitationsRecues;
        public static int DemandesEnAttente => _e.DemandesEnAttente;

        public static List<LigneClassement> Tableau => _e.Tableau;
        public static string SaisonTableau => _e.SaisonTableau;
        /// <summary>0 pendant les courses de placement.</summary>
        public static int Division => _e.Division;
        public static string DivisionNom => _e.DivisionNom;
        public static int Note => _e.Note;
        public static int Rang => _e.Rang;
        public static int Placement => _e.Placement;
        public static int CoursesClassees => _e.CoursesClassees;
        public static string Saison => _e.Saison;
        /// <summary>Le bilan de la saison finie, tant qu'il n'est pas marqué lu ; sinon null.</summary>
        public static BilanSaison Bilan => _e.Bilan != null && _e.Bilan.Saison.Length > 0 ? _e.Bilan : null;
        public static List<SaisonPassee> Saisons => _e.Saisons;

        public static long EcurieId => _e.EcurieId;
        public static string EcurieNom => _e.EcurieNom;
        public static string EcurieTag => _e.EcurieTag;
        /// <summary>L'écurie du joueur, null s'il n'en a pas.</summary>
        public static FicheEcurie MonEcurie => _e.MonEcurie != null && _e.MonEcurie.Nom.Length > 0 ? _e.MonEcurie : null;
        public static List<LigneEcurie> Ecuries => _e.Ecuries;

        public static string JourDesDefis => _e.JourDesDefis;
        public static List<Defi> DefisDuJour => _e.DefisDuJour;
        public static List<Succes> MesSucces => _e.MesSucces;

        public static int PassPalier => _e.PassPalier;
        public static int PassPaliers => _e.PassPaliers;
        /// <summary>La saison du pass, « AAAA-MM ».</summary>
        public static string PassSaison => _e.PassSaison;
        public static bool PassPrestige => _e.PassPrestige;
        public static int PassXpParPalier => _e.PassXpParPalier;
        public static int PassDansLePalier => _e.PassDansLePalier;
        public static bool PassEncaissementOuvert => _e.PassEncaissementOuvert;
        public static List<PalierPass> PassListe => _e.PassListe;

        public static List<Evenement> Evenements => _e.Evenements;

        public static int Pieces => _e.Pieces;
        public static int Entrainement => _e.Entrainement;
        public static List<ArticleCompte> Articles => _e.Articles;
        /// <summary>Les pièces et achats de l'appareil ont déjà été apportés au compte.</summary>
        public static bool BoutiqueReprise => _e.BoutiqueReprise;
        public static int Jetons => _e.Jetons;
        public static int PiecesParJeton => _e.PiecesParJeton;
        public static bool CadeauAPrendre => _e.CadeauAPrendre;
        public static int CadeauAttendu => _e.CadeauAttendu;
        public static bool PubOuverte => _e.PubOuverte;
        public static int PubReste => _e.PubReste;
        public static int PubPieces => _e.PubPieces;

        /// <summary>
        /// Clamps k, so a negative index gives "Placement" and anything above 6 gives "Élite".
        /// </summary>
        public static string NomDeDivision(int k) => Divisions[Mathf.Clamp(k, 0, Divisions.Length - 1)];

        /// <summary>La note à partir de laquelle on entre dans la division k.</summary>
        public static int SeuilDeDivision(int k) => Seuils[Mathf.Clamp(k, 0, Seuils.Length - 1)];

        /// <summary>Reprend le compte gardé dans les préférences (rien ne change si c'est déjà lui).</summary>
        public static void Ouvrir()
        {
            // Reads the saved token and compares it with the one held in memory.
            string jeton = PlayerPrefs.GetString(CleJeton, "");
            // Same token: the loaded profile, lists included, is kept as it is.
            if (jeton == _e.Jeton) return;
            // A different token starts a new Etat, so nothing from the previous account carries
            // over.
            _e = new Etat { Jeton = jeton, Pseudo = PlayerPrefs.GetString(ClePseudo, "") };
            // A missing or unreadable id leaves Id at 0, which keeps APseudo false.
            long.TryParse(PlayerPrefs.GetString(CleId, ""), out _e.Id);
        }

        /// <summary>Fait tourner un appel sur un objet qui survit aux changements de scène.</summary>
        public static void Lancer(IEnumerator appel)
        {
            // Unity's null check also reports a destroyed host, so one is recreated if needed.
            if (_hote == null)
            {
                var objet = new GameObject("Compte du joueur");
                // Keeps the coroutine alive across scene loads; a host destroyed with its scene
                // would stop the request partway.
                UnityEngine.Object.DontDestroyOnLoad(objet);
                _hote = objet.AddComponent<Hote>();
            }
            // The coroutine only starts here; a call's enumerator does nothing until it is passed
            // to Lancer.
            _hote.StartCoroutine(appel);
        }

        /// <summary>
        /// A null country is sent as an empty string. This is the one action Appel allows before an
        /// account exists.
        /// </summary>
        public static IEnumerator Creer(string pseudo, string pays, Action<string> rappel) => Appel("creer", new Demande { Pseudo = pseudo, Pays = pays ?? "" }, rappel);
        public static IEnumerator ChangerPseudo(string pseudo, Action<string> rappel) => Appel("pseudo", new Demande { Pseudo = pseudo }, rappel);
        /// <summary>
        /// Takes no callback: a failure shows only through Connecte, and a success through Change.
        /// </summary>
        public static IEnumerator Rafraichir() => Appel("profil", new Demande(), null);

        /// <summary>Une course solo finie : elle compte pour l'expérience, les défis et les succès.</summary>
        public static void EnvoyerSolo(string hippodrome, double distance, int partants, int place, double fini, double x, int depassements, bool disqualifie)
        {
            // Les mesures et les vérifications, qui n'enregistrent rien, n'envoient rien non plus.
            if (!APseudo || Carriere.SansEnregistrement) return;
            // Unlike the other calls, starts itself through Lancer and ignores the result.
            Lancer(Appel("solo", new Demande
            {
                Hippodrome = hippodrome, Distance = distance, Partants = partants, Place = place, Fini = fini, X = x,
                Depassements = depassements, Disqualifie = disqualifie,
            }, null));
        }

        /// <summary>La carrière solo part au compte ; une fois reçue, il n'y a plus rien à renvoyer.</summary>
        public static IEnumerator EnvoyerCarriere(Action<string> rappel) =>
            Appel("carriere", new Demande { Carriere = Carriere.Donnees }, rappel, () => Carriere.ARenvoyer = false);

        /// <summary>
        /// With nothing left to send, or during measurements where ARenvoyer reads false, only
        /// refreshes the profile. When the career is sent, ARenvoyer is cleared only after a
        /// successful reply, before Change fires.
        /// </summary>
        public static IEnumerator SynchroniserCarriere(Action<string> rappel) =>
            Carriere.ARenvoyer ? EnvoyerCarriere(rappel) : Appel("profil", new Demande(), rappel);

        /// <summary>
        /// Loads the friends, the invitations and the pending count into Amis, InvitationsRecues
        /// and DemandesEnAttente.
        /// </summary>
        public static IEnumerator ChargerAmis(Action<string> rappel) => Appel("amis", new Demande(), rappel);
        public static IEnumerator DemanderAmi(string pseudo, Action<string> rappel) => Appel("ami-demande", new Demande { Pseudo = pseudo }, rappel);
        /// <summary>
        /// Id names the other player and Oui carries the acceptance.
        /// </summary>
        public static IEnumerator RepondreAmi(long id, bool accepte, Action<string> rappel) => Appel("ami-reponse", new Demande { Id = id, Oui = accepte }, rappel);
        /// <summary>Retire un ami, ou annule une demande envoyée.</summary>
        public static IEnumerator RetirerAmi(long id, Action<string> rappel) => Appel("ami-retrait", new Demande { Id = id }, rappel);
        /// <summary>
        /// The meeting code travels in the Texte field.
        /// </summary>
        public static IEnumerator InviterAmi(long id, string codeReunion, Action<string> rappel) => Appel("ami-invitation", new Demande { Id = id, Texte = codeReunion }, rappel);

        /// <summary>Le classement de la saison : "" tout le monde, "amis" ou "pays".</summary>
        public static IEnumerator ChargerClassement(string portee, Action<string> rappel) => Appel("classement", new Demande { Texte = portee }, rappel);
        /// <summary>
        /// Once it succeeds, the reply is expected to empty Bilan.Saison, so the Bilan property
        /// turns null.
        /// </summary>
        public static IEnumerator MarquerBilanLu(Action<string> rappel) => Appel("bilan-lu", new Demande(), rappel);
        public static IEnumerator ChargerSaisons(Action<string> rappel) => Appel("saisons", new Demande(), rappel);

        public static IEnumerator ChargerMonEcurie(Action<string> rappel) => Appel("mon-ecurie", new Demande(), rappel);
        /// <summary>
        /// A null search is sent as an empty string.
        /// </summary>
        public static IEnumerator ChargerEcuries(string recherche, Action<string> rappel) => Appel("ecuries", new Demande { Texte = recherche ?? "" }, rappel);
        /// <summary>
        /// The motto goes in Texte and the open or closed choice in Oui.
        /// </summary>
        public static IEnumerator CreerEcurie(string nom, string tag, string devise, bool ouverte, Action<string> rappel) =>
            Appel("ecurie-creation", new Demande { Nom = nom, Tag = tag, Texte = devise, Oui = ouverte }, rappel);
        /// <summary>Entre dans une écurie ouverte, ou demande à entrer dans une autre.</summary>
        public static IEnumerator RejoindreEcurie(long id, Action<string> rappel) => Appel("ecurie-entree", new Demande { Id = id }, rappel);
        /// <summary>
        /// Id is the request's id, not the player's.
        /// </summary>
        public static IEnumerator RepondreEcurie(long idDemande, bool accepte, Action<string> rappel) => Appel("ecurie-reponse", new Demande { Id = idDemande, Oui = accepte }, rappel);
        /// <summary>"promouvoir", "retrograder" ou "exclure".</summary>
        public static IEnumerator ActionMembreEcurie(long idMembre, string action, Action<string> rappel) => Appel("ecurie-membre", new Demande { Id = idMembre, Texte = action }, rappel);
        /// <summary>
        /// Same Texte and Oui fields as at creation.
        /// </summary>
        public static IEnumerator ReglagesEcurie(string devise, bool ouverte, Action<string> rappel) => Appel("ecurie-reglages", new Demande { Texte = devise, Oui = ouverte }, rappel);
        public static IEnumerator QuitterEcurie(Action<string> rappel) => Appel("ecurie-depart", new Demande(), rappel);

        public static IEnumerator ChargerDefis(Action<string> rappel) => Appel("defis", new Demande(), rappel);
        public static IEnumerator ChargerPass(Action<string> rappel) => Appel("pass", new Demande(), rappel);
        /// <summary>
        /// Nombre carries the tier number; Oui chooses the prestige reward over the free one of
        /// that tier.
        /// </summary>
        public static IEnumerator RecupererPalier(int palier, bool prestige, Action<string> rappel) => Appel("palier", new Demande { Nombre = palier, Oui = prestige }, rappel);
        public static IEnumerator ChargerEvenements(Action<string> rappel) => Appel("evenements", new Demande(), rappel);

        public static IEnumerator ChargerBoutique(Action<string> rappel) => Appel("boutique", new Demande(), rappel);
        /// <summary>Apporte au compte, une seule fois, les pièces, l'entraînement et les achats de l'appareil.</summary>
        public static IEnumerator RepriseBoutique(int pieces, int entrainement, string[] achats, Action<string> rappel) =>
            Appel("reprise", new Demande { Nombre = pieces, Entrainement = entrainement, Achats = achats ?? new string[0] }, rappel);
        /// <summary>
        /// The item code goes in Texte.
        /// </summary>
        public static IEnumerator AcheterArticle(string code, Action<string> rappel) => Appel("achat", new Demande { Texte = code }, rappel);
        /// <summary>
        /// Nombre is the count asked for; the rate offered is PiecesParJeton.
        /// </summary>
        public static IEnumerator ChangerDesJetons(int nombre, Action<string> rappel) => Appel("jetons", new Demande { Nombre = nombre }, rappel);
        public static IEnumerator RegarderLeCadeau(Action<string> rappel) => Appel("cadeau", new Demande(), rappel);
        public static IEnumerator PrendreLeCadeau(Action<string> rappel) => Appel("cadeau-pris", new Demande(), rappel);
        public static IEnumerator ChargerPub(Action<string> rappel) => Appel("pub", new Demande(), rappel);
        public static IEnumerator RecompensePub(Action<string> rappel) => Appel("pub-vue", new Demande(), rappel);

        /// <summary>
        /// Une requête au service : POST <c>action</c>, la demande en JSON. La réponse recouvre
        /// l'état du compte ; un refus rend son texte, un service muet une phrase d'attente.
        /// </summary>
        static IEnumerator Appel(string action, Demande demande, Action<string> rappel, Action apres = null)
        {
            // Checked before any network use, so calls made without an account fail at once.
            if (action != "creer" && !APseudo)
            {
                rappel?.Invoke(SansCompte);
                yield break;
            }
            // The token goes with every request, creation included.
            demande.Jeton = _e.Jeton;
            string erreur = null;
            // The using block disposes the request once the reply has been read.
            using (var requete = UnityWebRequest.Post(Adresse + action, JsonUtility.ToJson(demande), "application/json"))
            {
                // Ten seconds; a timeout ends as a connection error and therefore as Injoignable.
                requete.timeout = 10;
                yield return requete.SendWebRequest();
                // An HTTP error still means the service answered, so it counts as connected; only
                // connection and data-processing failures clear the flag.
                Connecte = requete.result == UnityWebRequest.Result.Success || requete.result == UnityWebRequest.Result.ProtocolError;
                // The download handler can be missing, so the body falls back to an empty string.
                string texte = requete.downloadHandler != null ? requete.downloadHandler.text : "";
                if (requete.result != UnityWebRequest.Result.Success)
                {
                    // For example, a 400 with a body gives that body to the callback, while a 500
                    // with an empty body gives Injoignable.
                    erreur = requete.result == UnityWebRequest.Result.ProtocolError && !string.IsNullOrEmpty(texte) ? texte : Injoignable;
                    // Un compte que le service ne connaît plus est oublié : on peut en créer un autre.
                    if (requete.responseCode == 401) Oublier();
                }
                else
                {
                    // Only fields present in the reply overwrite _e; the rest keep their earlier
                    // values.
                    try { JsonUtility.FromJsonOverwrite(texte, _e); }
                    catch (Exception) { erreur = "Réponse illisible du serveur des comptes."; }
                }
            }
            // On success, in order: the identity is saved, then the call's own after-step runs,
            // then Change fires.
            if (erreur == null)
            {
                Garder();
                apres?.Invoke();
                Change?.Invoke();
            }
            // The callback runs last, on success and on failure alike.
            rappel?.Invoke(erreur);
        }

        /// <summary>
        /// Copies the identity from _e into PlayerPrefs.
        /// </summary>
        static void Garder()
        {
            // Skips the write when the token and pseudo are unchanged; the id is not compared.
            if (PlayerPrefs.GetString(CleJeton, "") == _e.Jeton && PlayerPrefs.GetString(ClePseudo, "") == _e.Pseudo) return;
            PlayerPrefs.SetString(CleId, _e.Id.ToString());
            PlayerPrefs.SetString(ClePseudo, _e.Pseudo);
            PlayerPrefs.SetString(CleJeton, _e.Jeton);
            // Flushes to disk at once, so a new account survives the app being closed.
            PlayerPrefs.Save();
        }

        static void Oublier()
        {
            // A fresh Etat drops the token, and every profile field returns to its default.
            _e = new Etat();
            // Saves the empty identity (id "0"), so the next Ouvrir restores no account.
            Garder();
        }

        /// <summary>
        /// Has no behaviour of its own; it exists only to run coroutines.
        /// </summary>
        sealed class Hote : MonoBehaviour { }

        /// <summary>Ce que le client envoie ; chaque appel n'en remplit que quelques champs.</summary>
        [Serializable]
        sealed class Demande
        {
            /// <summary>
            /// Strings start empty and not null, so unused fields are still written as strings in
            /// the JSON.
            /// </summary>
            public string Jeton = "", Pseudo = "", Pays = "", Texte = "", Nom = "", Tag = "", Hippodrome = "";
            public long Id;
            public bool Oui, Disqualifie;
            public int Nombre, Entrainement, Partants, Place, Depassements;
            public double Distance, Fini, X;
            public string[] Achats = new string[0];
            /// <summary>
            /// Set only by EnvoyerCarriere.
            /// </summary>
            public DonneesCarriere Carriere;
        }

        /// <summary>Tout ce que le service a dit du compte ; chaque réponse en recouvre une partie.</summary>
        [Serializable]
        sealed class Etat
        {
            /// <summary>
            /// Field names must match the reply's JSON keys, since JsonUtility.FromJsonOverwrite
            /// fills fields by name.
            /// </summary>
            public long Id;
            public string Pseudo = "", Jeton = "";
            /// <summary>
            /// Level starts at 1 until a reply brings the real value.
            /// </summary>
            public int Niveau = 1, Xp, Acquis, Marche, Courses, Victoires, Podiums;
            public double TauxVictoire, MeilleureReduction;
            public List<Ami> Amis = new List<Ami>();
            public List<InvitationAmi> InvitationsRecues = new List<InvitationAmi>();
            public int DemandesEnAttente;
            public List<LigneClassement> Tableau = new List<LigneClassement>();
            public string SaisonTableau = "", DivisionNom = "", Saison = "";
            public int Division, Note, Rang, Placement, CoursesClassees;
            /// <summary>
            /// The Bilan property treats an empty Saison here as no report.
            /// </summary>
            public BilanSaison Bilan;
            public List<SaisonPassee> Saisons = new List<SaisonPassee>();
            public long EcurieId;
            public string EcurieNom = "", EcurieTag = "";
            /// <summary>
            /// The MonEcurie property treats an empty Nom here as having no stable.
            /// </summary>
            public FicheEcurie MonEcurie;
            public List<LigneEcurie> Ecuries = new List<LigneEcurie>();
            public string JourDesDefis = "";
            public List<Defi> DefisDuJour = new List<Defi>();
            public List<Succes> MesSucces = new List<Succes>();
            /// <summary>
            /// Holds 30 tiers until a pass reply brings the real count.
            /// </summary>
            public int PassPalier, PassPaliers = 30, PassXpParPalier, PassDansLePalier;
            public string PassSaison = "";
            public bool PassPrestige, PassEncaissementOuvert;
            public List<PalierPass> PassListe = new List<PalierPass>();
            public List<Evenement> Evenements = new List<Evenement>();
            public int Pieces, Entrainement, Jetons, PiecesParJeton, CadeauAttendu, PubReste, PubPieces;
            public bool BoutiqueReprise, CadeauAPrendre, PubOuverte;
            public List<ArticleCompte> Articles = new List<ArticleCompte>();
        }

        /// <summary>Un ami, ou une demande : Lien vaut "demande-recue", "demande-envoyee" ou "ami".</summary>
        [Serializable]
        public sealed class Ami
        {
            public long Id;
            public string Pseudo = "", Lien = "";
            public int Niveau;
            public bool EnLigne;
            /// <summary>Le code de la réunion où il court, "" sinon.</summary>
            public string Reunion = "";
        }

        [Serializable]
        public sealed class InvitationAmi
        {
            public string Pseudo = "", Code = "";
        }

        [Serializable]
        public sealed class LigneClassement
        {
            public long Id;
            public int Rang, Note, Courses;
            public bool Machine;
            public string Pseudo = "", DivisionNom = "";
        }

        [Serializable]
        public sealed class BilanSaison
        {
            public string Saison = "", DivisionAvant = "", DivisionNom = "";
            /// <summary>Positif à la montée, négatif à la descente.</summary>
            public int Mouvement, Rang, Note, Courses;
        }

        [Serializable]
        public sealed class SaisonPassee
        {
            public string Saison = "", DivisionNom = "";
            public int Rang;
        }

        [Serializable]
        public sealed class FicheEcurie
        {
            public string Nom = "", Tag = "", Devise = "";
            public int Points, Rang, DuelsGagnes, DuelsPerdus, DuelsNuls;
            public bool Ouverte;
            /// <summary>"patron", "second" ou "membre".</summary>
            public string MonRole = "";
            public List<MembreEcurie> Membres = new List<MembreEcurie>();
            public List<DemandeEcurie> Demandes = new List<DemandeEcurie>();
            public List<RivaleEcurie> Rivales = new List<RivaleEcurie>();
        }

        [Serializable]
        public sealed class MembreEcurie
        {
            public long Id;
            public string Pseudo = "", DivisionNom = "";
            public int Points, Niveau;
            public bool EnLigne, EstPatron, EstSecond;
        }

        [Serializable]
        public sealed class DemandeEcurie
        {
            public long Id;
            public string Pseudo = "";
            public int Niveau;
        }

        [Serializable]
        public sealed class RivaleEcurie
        {
            public string Nom = "", Tag = "";
            public int Gagnes, Perdus, Nuls;
        }

        [Serializable]
        public sealed class LigneEcurie
        {
            public long Id;
            public int Rang, Points, Membres, DuelsGagnes, DuelsPerdus;
            public string Nom = "", Tag = "";
            public bool Ouverte;
        }

        /// <summary>Un défi du jour ; Mode "public" ne compte que les réunions publiques.</summary>
        [Serializable]
        public sealed class Defi
        {
            public string Titre = "", Mode = "";
            public bool Fait;
            public int Avance, Cible, Xp;
        }

        [Serializable]
        public sealed class Succes
        {
            public string Titre = "";
            public bool Obtenu;
            public int Xp;
        }

        [Serializable]
        public sealed class PalierPass
        {
            public int Palier;
            public bool Atteint;
            /// <summary>
            /// Each tier holds two rewards; RecupererPalier picks which one with its prestige flag.
            /// </summary>
            public DonPass Libre = new DonPass(), Prestige = new DonPass();
        }

        [Serializable]
        public sealed class DonPass
        {
            /// <summary>
            /// Marks a reward that has already been collected.
            /// </summary>
            public bool Pris;
            public int Pieces, Jetons;
            public string Article = "";
        }

        [Serializable]
        public sealed class Evenement
        {
            public string Nom = "", Explication = "";
            public int MonRang, MesPoints;
            public List<LigneEvenement> Lignes = new List<LigneEvenement>();
        }

        [Serializable]
        public sealed class LigneEvenement
        {
            public long Joueur;
            public int Rang, Points, Courses;
            public string Pseudo = "";
        }

        [Serializable]
        public sealed class ArticleCompte
        {
            public string Code = "";
            public int Quantite;
        }
    }
}
