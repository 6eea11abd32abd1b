/*
 * Keeps one persistent session object that connects to a meeting server. When the address points
 * at this machine, it first starts a local server there. Each frame, Update reads the server's
 * messages and turns them into public state: lobby, race, lists, chat and emojis, with version
 * counters the interface can poll. Actions asked for before the welcome message are queued and run
 * once the player id arrives. If the link drops after a lobby code is known, the client is rebuilt
 * every few seconds for up to two minutes and asked to go back to that code. A command-line
 * auto-pilot creates or joins a meeting, gets ready, takes screenshots, logs to a text file and
 * quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Session en réseau : joue les messages du serveur de réunion,
    /// égrène les annonces et héberge une réunion locale si besoin.
    /// </summary>
    public sealed class SessionEnLigne : MonoBehaviour
    {
        public const string AdresseLocale = "localhost";
        public const string AdresseInternet = "203.0.113.38";
        /// <summary>
        /// PlayerPrefs keys under which the last nickname and server address are kept between
        /// launches.
        /// </summary>
        private const string ClePseudo = "reunion.pseudo";
        private const string CleAdresse = "reunion.serveur";

        /// <summary>Augmente à chaque liste reçue du serveur.</summary>
        public int VersionListes { get; private set; }

        /// <summary>
        /// Stored nickname, empty when never set; the setter stores null as empty and saves at
        /// once.
        /// </summary>
        public static string PseudoMemorise
        {
            get => PlayerPrefs.GetString(ClePseudo, "");
            set { PlayerPrefs.SetString(ClePseudo, value ?? ""); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Stored server address; writing null or empty stores AdresseInternet instead, and reading
        /// an unset key also yields AdresseInternet.
        /// </summary>
        public static string AdresseMemorisee
        {
            get => PlayerPrefs.GetString(CleAdresse, AdresseInternet);
            set { PlayerPrefs.SetString(CleAdresse, string.IsNullOrEmpty(value) ? AdresseInternet : value); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// The single current session: Ouvrir replaces it, and Fermer and OnDestroy clear it.
        /// </summary>
        public static SessionEnLigne Instance { get; private set; }

        public ClientReunion Client { get; private set; }
        public ServeurReunion ServeurLocal { get; private set; }
        public string Pseudo { get; private set; }
        public string Adresse { get; private set; }
        /// <summary>
        /// Player id sent in the Bienvenue message; it is 0 before that and reset to 0 by Essayer,
        /// which is what Connecte and ConnexionEnCours test.
        /// </summary>
        public int MonId { get; private set; }
        public InfoSalon Salon { get; private set; }
        public InfoCourse Course { get; private set; }
        public int VersionSalon { get; private set; }
        /// <summary>
        /// Needs both a live transport and a positive id, so actions sent through Quand stay queued
        /// until the welcome arrives.
        /// </summary>
        public bool Connecte => Client != null && Client.Connecte && MonId > 0;
        /// <summary>Connexion (ou reprise) en cours : l'interface attend plutôt que de crier à l'erreur.</summary>
        public bool ConnexionEnCours => Client != null && (Client.EnCours || (Client.Connecte && MonId == 0));
        public string Erreur { get; private set; }
        /// <summary>
        /// Seconds since the last Signaler, counted in unscaled time; starting at 99 makes no error
        /// look recent at launch.
        /// </summary>
        public float ErreurDepuis { get; private set; } = 99f;
        /// <summary>La connexion a été perdue une fois la réunion formée : la reprise s'est lancée.</summary>
        public bool Perdue { get; private set; }
        /// <summary>Reprise automatique en cours (on cherche à revenir dans la réunion).</summary>
        public bool Reprise => _repriseEssais > 0;
        /// <summary>
        /// Attempt number of the running retry: 1 when the loss is detected, raised before each new
        /// connection, 0 when no retry runs.
        /// </summary>
        public int EssaisReprise => _repriseEssais;
        /// <summary>Relancer la reprise tout de suite (bouton « Réessayer »).</summary>
        public void ReprendreMaintenant()
        {
            // A zero countdown makes the next SuivreReprise call try at once; outside a retry this
            // does nothing.
            if (_repriseEssais > 0) _repriseDans = 0f;
        }

        public int VersionChat { get; private set; }
        /// <summary>Terrain choisi pour la prochaine course.</summary>
        public int TerrainProchain { get; private set; }
        /// <summary>
        /// Last state snapshots of the current race, at most 60, cleared when a race starts.
        /// </summary>
        public readonly List<InstantCourse> Instants = new List<InstantCourse>();
        /// <summary>
        /// Annonce messages go to this queue or to Commentaires depending on their flag; both are
        /// cleared at race start and emptied by their readers.
        /// </summary>
        public readonly Queue<string> Annonces = new Queue<string>();
        public readonly Queue<string> Commentaires = new Queue<string>();
        /// <summary>
        /// The four lists below are replaced whole on each matching message and VersionListes is
        /// raised, so views compare versions to know when to redraw.
        /// </summary>
        public List<ReunionOuverte> ReunionsOuvertes = new List<ReunionOuverte>();
        public List<LigneClassementGeneral> ClassementDuServeur = new List<LigneClassementGeneral>();
        public List<LigneRecord> RecordsDeLaPiste = new List<LigneRecord>();
        public List<LigneClassementJoueur> ClassementJoueurs = new List<LigneClassementJoueur>();
        public readonly List<LigneChat> Chat = new List<LigneChat>();
        /// <summary>Pour chaque joueur, le cheval choisi (vide = chevaux tirés au sort), au salon.</summary>
        public readonly Dictionary<int, int> ChevauxTires = new Dictionary<int, int>();
        /// <summary>Pour chaque joueur, l'arme choisie au salon.</summary>
        public readonly Dictionary<int, int> FerruresEngages = new Dictionary<int, int>();

        /// <summary>L'arme que je porte (choisie au salon), 0 par défaut.</summary>
        public int MaFerrure => FerruresEngages.TryGetValue(MonId, out int f) ? f : 0;

        /// <summary>
        /// Dropped without queuing when not connected, unlike the Quand-based calls further down.
        /// </summary>
        public void ChoisirFerrure(int ferrure) { if (Connecte) Client.EnvoyerFerrure(ferrure); }

        public void EnvoyerSignalement(string pseudo) { if (Connecte) Client.EnvoyerSignalement(pseudo); }

        /// <summary>Les réglages de chat ont changé : on relit la liste mémorisée.</summary>
        public void AppliquerMasques()
        {
            // Removes lines already received from nicknames now masked; the counter goes up even
            // when nothing was removed, so chat views refresh.
            Chat.RemoveAll(m => Reglages.EstMasque(m.Pseudo));
            Emojis.RemoveAll(m => Reglages.EstMasque(m.Pseudo));
            VersionChat++;
        }
        /// <summary>
        /// The 20 most recent emojis from unmasked players.
        /// </summary>
        public readonly List<LigneEmoji> Emojis = new List<LigneEmoji>();
        public int VersionEmojis { get; private set; }
        /// <summary>Le cheval que je monte dans cette réunion (choisi au salon).</summary>
        public ChevalEcurie MonChevalTire
        {
            get
            {
                // Null when the server sent no horse for this id, since negative horse numbers are
                // never stored.
                return ChevauxTires.TryGetValue(MonId, out int i) ? Catalogue.Cheval(i) : null;
            }
        }

        public void EnvoyerEmoji(int emoji) { if (Connecte) Client.EnvoyerEmoji(emoji); }

        public void EnvoyerChat(string texte)
        {
            // Blank or whitespace-only text is not sent; anything else goes trimmed.
            if (Connecte && !string.IsNullOrWhiteSpace(texte)) Client.EnvoyerChat(texte.Trim());
        }

        /// <summary>L'engagé que je suis dans la réunion.</summary>
        public Engage Moi => Salon == null ? null : Salon.Trouver(MonId);
        /// <summary>
        /// False until a lobby has been received.
        /// </summary>
        public bool SuisHote => Salon != null && Salon.HoteId == MonId;

        /// <summary>
        /// Connecte une session au serveur de réunion. Si l'adresse vise cet ordinateur,
        /// le serveur est démarré ici pour que les autres puissent se joindre.
        /// </summary>
        public static SessionEnLigne Ouvrir(string pseudo, string adresse)
        {
            // Closing first keeps only one session. The object survives scene loads, and
            // runInBackground keeps Update reading messages while the window is unfocused.
            Fermer();
            GameObject objet = new GameObject("Session en ligne");
            DontDestroyOnLoad(objet);
            SessionEnLigne session = objet.AddComponent<SessionEnLigne>();
            Instance = session;
            session.Pseudo = Protocole.Pseudo(pseudo, 0);
            // An empty address means this machine.
            session.Adresse = string.IsNullOrEmpty(adresse) ? AdresseLocale : adresse.Trim();
            Application.runInBackground = true;

            Decouper(session.Adresse, out string hote, out int port);
            // The server is started before connecting so the client can reach it; if it fails,
            // ServeurLocal stays null and the client still tries the port.
            if (EstLocale(hote)) session.HebergerSiBesoin(port);

            session.Client = new ClientReunion();
            DonneesCarriere d = Carriere.Donnees;
            // Local names are replaced by the loopback address for the connection itself.
            session.Client.Connecter(EstLocale(hote) ? "127.0.0.1" : hote, port, session.Pseudo, Carriere.NomDuCheval(d.cheval), d.casaque, d.toque, d.cheval, d.graineTirage, d.tenue, CompteJoueur.Jeton);
            return session;
        }

        public static void Fermer()
        {
            if (Instance == null) return;
            SessionEnLigne ancienne = Instance;
            // Clearing the rejoin code and counter keeps the session being dropped from starting a
            // reconnection.
            ancienne._codeReprise = ""; ancienne._repriseEssais = 0;
            Instance = null;
            ancienne.Liberer();
            Destroy(ancienne.gameObject);
        }

        private void HebergerSiBesoin(int port)
        {
            try
            {
                // Any exception while starting leaves ServeurLocal null instead of failing Ouvrir.
                ServeurLocal = new ServeurReunion { Journal = t => Debug.Log("Serveur de réunion : " + t) };
                ServeurLocal.Demarrer(port, false);
            }
            catch (Exception) { ServeurLocal = null; }
        }

        private void Liberer()
        {
            // Each member is disposed then nulled, so calling this again, as OnApplicationQuit
            // then OnDestroy do, does nothing the second time.
            if (Client != null) { Client.Dispose(); Client = null; }
            if (ServeurLocal != null) { ServeurLocal.Dispose(); ServeurLocal = null; }
        }

        private void OnDestroy()
        {
            // Instance is cleared only if it still points here, so destroying an old session never
            // erases a newer one.
            if (Instance == this) Instance = null;
            Liberer();
        }

        private void OnApplicationQuit() => Liberer();

        /// <summary>« hote:port » → hôte et port (défaut 7777). Vide = cet ordinateur.</summary>
        public static void Decouper(string adresse, out string hote, out int port)
        {
            // Only a single colon after the first character splits the text. "serveur:9000" gives
            // "serveur" and 9000; "serveur:abc" gives "serveur" and 7777. Text with two colons is
            // kept whole on 7777. ":9000" is not split because the colon is at index 0, and ports
            // outside 1 to 65535 are ignored.
            hote = (adresse ?? "").Trim();
            port = 7777;
            int deuxPoints = hote.LastIndexOf(':');
            if (deuxPoints > 0 && hote.IndexOf(':') == deuxPoints)
            {
                if (int.TryParse(hote.Substring(deuxPoints + 1), out int p) && p > 0 && p < 65536) port = p;
                hote = hote.Substring(0, deuxPoints);
            }
            if (hote.Length == 0) hote = AdresseLocale;
        }

        /// <summary>
        /// Local means empty, "localhost" in any case, or the IPv4 loopback literal.
        /// </summary>
        public static bool EstLocale(string hote) => string.IsNullOrEmpty(hote) || hote.Equals(AdresseLocale, StringComparison.OrdinalIgnoreCase) || hote == "127.0.0.1";

        public void Creer(int nombreCourses, bool nocturne = false, bool privee = false, bool armesEgales = false, bool echauffement = false)
        {
            // Through Quand, the request waits in _enAttente when the welcome has not yet arrived.
            Quand(() => Client.Creer(nombreCourses, nocturne, privee, armesEgales, echauffement));
        }
        /// <summary>
        /// Not queued: silently skipped while disconnected.
        /// </summary>
        public void DemanderListes() { if (Connecte) Client.DemanderListes(); }
        public void Rejoindre(string code)
        {
            Quand(() => Client.Rejoindre(code));
        }

        /// <summary>Classée : rejoint ou crée la réunion du classement du moment (service).</summary>
        public void Classee()
        {
            Quand(() => Client.Classee());
        }

        public void Pret(bool pret)
        {
            Quand(() => Client.Pret(pret));
        }

        /// <summary>Prendre le cheval de la carrière dans cette réunion.</summary>
        public void ChoisirCheval()
        {
            Quand(() =>
            {
                DonneesCarriere d = Carriere.Donnees;
                Client.ChoisirCheval(Carriere.NomDuCheval(d.cheval), d.cheval, d.graineTirage, d.casaque, d.toque, d.tenue);
            });
        }

        public void Lancer()
        {
            Quand(() => Client.Lancer());
        }

        public void Regarder(string code)
        {
            Quand(() => Client.Regarder(code));
        }

        public void Commander(CommandeDriver c) { if (Connecte) Client.Commander(c); }

        /// <summary>
        /// Runs the action now when connected, otherwise holds it until Bienvenue. Essayer empties
        /// this queue and leaves only the rejoin action.
        /// </summary>
        private void Quand(Action action)
        {
            if (Connecte) action();
            else _enAttente.Add(action);
        }
        private readonly List<Action> _enAttente = new List<Action>();

        public void OublierErreur() => Erreur = null;

        /// <summary>
        /// Sets the shown error, restarts its timer and writes it to the log.
        /// </summary>
        private void Signaler(string texte)
        {
            Erreur = texte;
            ErreurDepuis = 0f;
            Noter("erreur : " + texte);
        }

        private void Update()
        {
            // Unscaled time, so a paused or slowed game does not freeze the error timer or the
            // retry countdown.
            ErreurDepuis += Time.unscaledDeltaTime;
            if (Client == null) return;

            int lus = 0;
            // Reads at most 500 messages per frame so a burst cannot stall a frame; the rest are
            // read on the next frames.
            while (lus++ < 500 && Client.Recevoir(out Message message))
            {
                BinaryReader l = message.Lecteur();
                switch (message.Type)
                {
                    case TypeMessage.Bienvenue:
                        MonId = l.ReadInt32();
                        Noter("connecté à " + Adresse + " (joueur n° " + MonId + (ServeurLocal != null ? ", réunion hébergée sur cet appareil" : "") + ")");
                        // Les actions prévues hors du jeu (choix du cheval, etc.) partent maintenant.
                        foreach (Action action in _enAttente) action();
                        // Actions run inside this loop see Connecte as true, so any Quand they
                        // call runs directly instead of adding to the list being walked.
                        _enAttente.Clear();
                        break;
                    case TypeMessage.Erreur:
                        Signaler(l.ReadString());
                        break;
                    case TypeMessage.Salon:
                        InfoSalon avant = Salon;
                        Salon = InfoSalon.Lire(l);
                        // The code is kept for reconnection. A player not found among the entrants
                        // was watching, so a retry will watch rather than rejoin.
                        _codeReprise = Salon.Code;            // mémorisé pour reconnecter
                        _repriseSpectateur = Salon.Trouver(MonId) == null;
                        // Receiving any lobby during a retry or after a loss ends the retry and
                        // clears the error.
                        if (_repriseEssais > 0 || Perdue) // de retour dans la réunion
                        {
                            _repriseEssais = 0; Perdue = false; OublierErreur();
                            Noter("reprise réussie : de retour dans la réunion " + Salon.Code);
                        }
                        // Chat is cleared only when the lobby code changes, not on each update of
                        // the same lobby.
                        if (avant != null && avant.Code != Salon.Code) { Chat.Clear(); VersionChat++; }
                        // Needs the previous lobby, so it runs before the next update replaces it.
                        GagnerEnReunion(avant, Salon);
                        VersionSalon++;
                        // Logged only on a change of state or code, to avoid one line per lobby
                        // update.
                        if (avant == null || avant.Etat != Salon.Etat || avant.Code != Salon.Code)
                            Noter("réunion " + Salon.Code + " : " + Salon.Etat + ", " + Salon.Engages.Count + " joueur(s) — " + Classement(Salon));
                        break;
                    case TypeMessage.DebutCourse:
                        // The race buffers are reset before the race scene is requested, so the
                        // new scene never sees the previous race's snapshots.
                        Course = InfoCourse.Lire(l);
                        Instants.Clear();
                        Annonces.Clear();
                        Commentaires.Clear();
                        Noter("départ de la course " + (Course.Index + 1) + "/" + Course.NombreCourses + " : " + Course.Nom + ", " + Course.Partants.Count + " partants");
                        AllerALaCourse.Partir("Course");
                        break;
                    case TypeMessage.Etat:
                        Instants.Add(InstantCourse.Lire(l));
                        const int max = 60;
                        // Drops the oldest entries: with 61 snapshots, the first one is removed.
                        if (Instants.Count > max) Instants.RemoveRange(0, Instants.Count - max);
                        break;
                    case TypeMessage.Annonce:
                        string texte = l.ReadString();
                        string pseudoMoi = Moi != null ? Moi.Pseudo : Pseudo;
                        // Grants 30 coins when the announcement starts with the record prefix
                        // followed by this player's nickname and a space; the lobby nickname is
                        // used when known. No coins in auto mode.
                        if (!_auto && !string.IsNullOrEmpty(pseudoMoi) && texte.StartsWith("Record de la piste ! " + pseudoMoi + " "))
                            Carriere.GagnerPieces(30, "record de la piste");
                        // The boolean follows the string in the message, so the read order must
                        // stay as is.
                        bool commentaire = l.ReadBoolean();
                        if (commentaire) Commentaires.Enqueue(texte);
                        else Annonces.Enqueue(texte);
                        break;
                    case TypeMessage.Reunions:
                        ReunionsOuvertes = ReunionOuverte.LireListe(l);
                        VersionListes++;
                        break;
                    case TypeMessage.ClassementGeneral:
                        ClassementDuServeur = LigneClassementGeneral.LireListe(l);
                        VersionListes++;
                        break;
                    case TypeMessage.Records:
                        RecordsDeLaPiste = LigneRecord.LireListe(l);
                        VersionListes++;
                        break;
                    case TypeMessage.ClassementJoueurs:
                        ClassementJoueurs = LigneClassementJoueur.LireListe(l);
                        VersionListes++;
                        break;
                    case TypeMessage.ChevauxTires:
                        // Both maps are rebuilt from scratch. Layout: terrain byte, count byte
                        // (255 entries at most), then per player an int id, an int horse and a
                        // fitting byte. A negative horse keeps only the fitting.
                        ChevauxTires.Clear();
                        FerruresEngages.Clear();
                        TerrainProchain = l.ReadByte();
                        int nb = l.ReadByte();
                        for (int i = 0; i < nb; i++)
                        {
                            int jid = l.ReadInt32();
                            int cheval = l.ReadInt32();
                            int ferrure = l.ReadByte();
                            if (cheval >= 0) ChevauxTires[jid] = cheval;
                            FerruresEngages[jid] = ferrure;
                        }
                        VersionSalon++;
                        break;
                    case TypeMessage.EmojiRecu:
                        // Initialiser members are assigned in written order, which matches the
                        // field order of the message.
                        LigneEmoji le = new LigneEmoji { JoueurId = l.ReadInt32(), Pseudo = l.ReadString(), Emoji = l.ReadByte(), Spectateur = l.ReadBoolean(), Heure = Time.unscaledTime };
                        if (!Reglages.EstMasque(le.Pseudo))
                        {
                            Emojis.Add(le); if (Emojis.Count > 20) Emojis.RemoveAt(0);
                            VersionEmojis++;
                        }
                        break;
                    case TypeMessage.ChatRecu:
                        LigneChat ligne = new LigneChat { Pseudo = l.ReadString(), Texte = l.ReadString(), Spectateur = l.ReadBoolean(), Heure = Time.unscaledTime };
                        // Lines are dropped when chat is off or the sender is masked; at most 30
                        // are kept.
                        if (Reglages.ChatActif && !Reglages.EstMasque(ligne.Pseudo))
                        {
                            Chat.Add(ligne);
                            if (Chat.Count > 30) Chat.RemoveAt(0);
                            VersionChat++;
                        }
                        break;
                }
            }
            // A connection error is reported once per client; Essayer resets the flag for each new
            // client.
            if (!_erreurConnexionVue && !Client.EnCours && Client.ErreurConnexion != null)
            {
                _erreurConnexionVue = true;
                Signaler(Client.ErreurConnexion);
            }
            // Perdue is set once per loss. A retry starts only outside auto mode and with a known
            // lobby code, its first attempt after 1.5 s.
            if (!Perdue && Client.Coupe)
            {
                Perdue = true;
                if (!_auto && !string.IsNullOrEmpty(_codeReprise))
                {
                    _repriseEssais = 1; _repriseDepuis = 0f; _repriseDans = 1.5f;
                    Signaler("Connexion perdue : reprise en cours…");
                }
                else
                    Signaler("La connexion au serveur de réunion est coupée.");
            }
            SuivreReprise(Time.unscaledDeltaTime);
            Automatique(Time.unscaledDeltaTime);
        }

        /// <summary>L'erreur de connexion du client a déjà été signalée.</summary>
        private bool _erreurConnexionVue;

        // Reprise automatique : on retrouve la réunion comme on ne l'a pas quittée.
        private string _codeReprise = "";
        private bool _repriseSpectateur;
        private float _repriseDans;
        private float _repriseDepuis;
        private int _repriseEssais;
        /// <summary>
        /// A retry gives up after 120 s in total and waits 5 s between attempts.
        /// </summary>
        private const float DureeReprise = 120f;
        private const float EntreEssais = 5f;
        /// <summary>
        /// Loss at 0 s: essais is 1 and the countdown 1.5 s. Attempts then follow at 1.5 s (essais
        /// 2), 6.5 s, 11.5 s and so on, until a lobby arrives or 120 s have passed.
        /// </summary>
        private void SuivreReprise(float dt)
        {
            if (_repriseEssais <= 0) return;
            _repriseDepuis += dt;
            if (_repriseDepuis > DureeReprise)
            {
                _repriseEssais = 0;
                Signaler("La connexion au serveur de réunion est coupée.");
                return;
            }
            _repriseDans -= dt;
            if (_repriseDans > 0f) return;
            _repriseDans = EntreEssais;
            _repriseEssais++;
            Essayer();
        }

        private void Essayer()
        {
            // The old client is disposed and MonId reset, so Connecte is false and
            // ConnexionEnCours true while the new link is made.
            if (Client != null) { Client.Dispose(); Client = null; }
            MonId = 0;
            _erreurConnexionVue = false;
            Decouper(Adresse, out string hote, out int port);
            ClientReunion c = new ClientReunion();
            DonneesCarriere d = Carriere.Donnees;
            c.Connecter(EstLocale(hote) ? "127.0.0.1" : hote, port, Pseudo, Carriere.NomDuCheval(d.cheval), d.casaque, d.toque, d.cheval, d.graineTirage, d.tenue, CompteJoueur.Jeton);
            Client = c;
            // Pas encore de bienvenue : on prépare le retour dans la réunion.
            string code = _codeReprise;
            bool spectateur = _repriseSpectateur;
            _enAttente.Clear();
            _enAttente.Add(() =>
            {
                if (string.IsNullOrEmpty(code)) return;
                if (spectateur) Client.Regarder(code);
                else Client.Rejoindre(code);
            });
        }

        /// <summary>Le joueur gagne des pièces en réunion.</summary>
        private void GagnerEnReunion(InfoSalon avant, InfoSalon apres)
        {
            // Coins only between two states of the same lobby, outside auto mode, and only for a
            // player who is an entrant.
            if (avant == null || apres == null || avant.Code != apres.Code || _auto) return;
            Engage moi = apres.Trouver(MonId);
            if (moi == null) return;
            // A higher race index means a race just finished. Place 1 earns 25 coins and places 2
            // or 3 earn 8; a disqualification or place 0 earns nothing.
            if (apres.IndexCourse > avant.IndexCourse && moi.DernierePlace > 0 && !moi.DernierDisqualifie)
            {
                if (moi.DernierePlace == 1) Carriere.GagnerPieces(25, "victoire en réunion");
                else if (moi.DernierePlace <= 3) Carriere.GagnerPieces(8, "podium en réunion");
            }
            // 50 coins on the change to Terminee when this player is the first entry of a list
            // holding at least two entrants.
            if (avant.Etat != EtatReunion.Terminee && apres.Etat == EtatReunion.Terminee
                && apres.Engages.Count > 1 && apres.Engages[0].Id == MonId)
                Carriere.GagnerPieces(50, "champion de la réunion");
        }

        /// <summary>
        /// One text per entrant, for example "X 12 pts (2e) prêt", with "DAI" instead of the place
        /// when disqualified, all joined by commas.
        /// </summary>
        private static string Classement(InfoSalon s)
        {
            List<string> l = new List<string>();
            foreach (Engage e in s.Engages)
                l.Add(e.Pseudo + " " + e.Points + " pts" + (e.DernierePlace > 0 ? " (" + (e.DernierDisqualifie ? "DAI" : e.DernierePlace + "e") + ")" : "") + (e.Pret ? " prêt" : ""));
            return string.Join(", ", l.ToArray());
        }

        // ===== Pilote automatique (pour tester sans quelqu'un devant l'écran) =====

        private bool _auto;
        private bool _autoCreer;
        private bool _autoDemande;
        private int _autoCourses = 2;
        private int _autoJoueurs = 2;
        /// <summary>
        /// Join code used when the mode carries none.
        /// </summary>
        private string _autoCode = "*";
        public bool PiloteAuto => _auto;
        private float _autoAttente;
        private float _autoEntre;
        private float _autoFin;
        private int _autoClassementVu = -1;
        private int _autoCourseVue = -1;
        private float _autoCourse;
        private float _autoDepuis;
        private bool _autoPhotoSalon;
        private bool _autoFini;
        private int _autoPhotosCourse;

        /// <summary>
        /// Démarrage programmé d'une session en réunion en ligne (essais automatiques) :
        /// -reunion-auto creer:N (ou code), -adresse hote[:port], -pseudo nom, -joueurs N.
        /// </summary>
        /// <summary> -distance-test D : lancer le serveur programmé avec une distance
        /// UNIQUE pour tester vite (et donc les paliers). Sans l'argument : inchangé.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void DemarrerAuto()
        {
            // Runs after the first scene loads. Nothing happens without -reunion-auto, on a
            // dedicated server, or when a session already exists.
            string[] args = Environment.GetCommandLineArgs();
            string mode = Argument(args, "-reunion-auto");
            if (mode == null || ServeurDedie.Actif || Instance != null) return;
            SessionEnLigne s = Ouvrir(Argument(args, "-pseudo") ?? "Robot", Argument(args, "-adresse") ?? AdresseLocale);
            s._auto = true;
            string[] parties = mode.Split(':');
            s._autoCreer = parties[0] == "creer";
            // "creer:3" creates three races and "creer" alone keeps 2; any other mode takes the
            // text after its colon as the code, and a mode without a colon keeps "*".
            if (parties.Length > 1) { if (s._autoCreer) int.TryParse(parties[1], out s._autoCourses); else s._autoCode = parties[1]; }
            // A value that does not parse sets the count to 0, as int.TryParse does on failure;
            // the same holds for "creer:abc".
            int.TryParse(Argument(args, "-joueurs") ?? "2", out s._autoJoueurs);
            if (s.ServeurLocal != null)
            {
                // Essai serré et contrôlé : distances courtes, pauses réduites.
                if (double.TryParse(Argument(args, "-distance-test") ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) && d > 0)
                {
                    s.ServeurLocal.DistanceImposee = d;
                    s.ServeurLocal.AttenteApresArrivee = 6.0;
                    s.ServeurLocal.AttenteEntreCourses = 40.0;
                }
            }
            s.Noter("essai automatique : " + mode + (s.ServeurLocal != null ? " (serveur hébergé ici)" : ""));
        }

        private static string Argument(string[] args, string nom)
        {
            // The value is the item after the flag; null when the flag is absent or last.
            int i = Array.IndexOf(args, nom);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        /// <summary>Le joueur automatique : se connecte, choisit un cheval, est prêt, suit les courses.</summary>
        private void Automatique(float dt)
        {
            // Timers run from the session's start; _autoAttente spaces repeated requests.
            if (!_auto || _autoFini) return;
            _autoAttente -= dt;
            _autoDepuis += dt;
            // True only in the frame that crosses 2.5 s, so the photo is taken once; later timers
            // use the same test.
            if (_autoDepuis > 2.5f && _autoDepuis - dt <= 2.5f) Photo("menu-reunion-en-ligne");

            // Four seconds in, and only once connected, it creates or joins.
            if (Connecte && !_autoDemande && _autoDepuis > 4f)
            {
                _autoDemande = true;
                if (_autoCreer) Creer(_autoCourses);
                else Rejoindre(_autoCode);
                _autoAttente = 2f;
            }
            // While no lobby has arrived, the join is sent again every 2 s.
            if (Connecte && Salon == null && !_autoCreer && _autoAttente <= 0f)
            {
                Rejoindre(_autoCode);           // la réunion n'existait pas encore
                _autoAttente = 2f;
            }

            if (Salon == null) return;
            Engage moi = Moi;
            switch (Salon.Etat)
            {
                case EtatReunion.Salon:
                    if (SuisHote)
                    {
                        // The host launches once the entrant count reaches _autoJoueurs and every
                        // other entrant is ready, after a photo and a 2.5 s pause.
                        bool tout = Salon.Engages.Count >= _autoJoueurs;
                        foreach (Engage e in Salon.Engages) if (e.Id != MonId && !e.Pret) tout = false;
                        if (tout && !_autoPhotoSalon)
                        {
                            _autoPhotoSalon = true; Photo("salon"); _autoAttente = 2.5f;
                        }
                        else if (tout && _autoAttente <= 0f) { Lancer(); _autoAttente = 2f; }
                    }
                    else if (moi != null && !moi.Pret && _autoAttente <= 0f) { Pret(true); _autoAttente = 1f; }
                    break;

                case EtatReunion.EntreCourses:
                    // The timer restarts for each race index: photo at 4 s, ready at 7 s.
                    if (_autoClassementVu != Salon.IndexCourse) { _autoClassementVu = Salon.IndexCourse; _autoEntre = 0f; }
                    _autoEntre += dt;
                    // Une photo de l'écran de classement après chaque course.
                    if (_autoEntre > 4f && _autoEntre - dt <= 4f)
                        Photo("classement-apres-course" + Salon.IndexCourse);
                    if (_autoEntre > 7f && moi != null && !moi.Pret && _autoAttente <= 0f) { Pret(true); _autoAttente = 1f; }
                    break;

                case EtatReunion.Terminee:
                    // Photo at 5 s into the final state, then quit at 8 s.
                    _autoFin += dt;
                    if (_autoFin > 5f && _autoFin - dt <= 5f) Photo("fin-de-reunion");
                    if (_autoFin > 8f) { _autoFini = true; Noter("fin de l'essai"); Application.Quit(); }
                    break;
            }

            if (Course != null && Salon.Etat == EtatReunion.Course)
            {
                // First race only: chase view and photo after 22 s; the sulky view is set after 30
                // s but photographed only past 31.5 s, giving the camera time to switch.
                if (_autoCourseVue != Course.Index) { _autoCourseVue = Course.Index; _autoCourse = 0f; }
                _autoCourse += dt;
                // Sur la première course : une vue poursuite, puis une vue sulky.
                var cam = UnityEngine.Object.FindFirstObjectByType<CameraCourse>();
                if (Course.Index == 0 && cam != null && _autoPhotosCourse < 2)
                {
                    if (_autoPhotosCourse == 0 && _autoCourse > 22f)
                    {
                        cam.vue = VueCourse.Poursuite;
                        Photo("course1-poursuite");
                        _autoPhotosCourse++;
                    }
                    else if (_autoPhotosCourse == 1 && _autoCourse > 30f)
                    {
                        cam.vue = VueCourse.Sulky;
                        if (_autoCourse > 31.5f) { Photo("course1-sulky"); _autoPhotosCourse++; }
                    }
                }
            }
        }

        /// <summary>Conduite automatique : écart à droite, appels d'allure, attaque en finale.</summary>
        public void PiloterAuto(Coureur moi, PhaseCourse phase, double distance, ref int allure, ref bool gauche, ref bool droite, ref bool attaque)
        {
            // Acts only in auto mode, with a runner and during the race phase; its choices come
            // back through the ref arguments.
            if (!_auto || moi == null || phase != PhaseCourse.Course) return;
            // Entre 300 et 340 m : on se décale à droite.
            if (moi.X > 300 && moi.X < 340) droite = true;
            // The pace call is made on one frame in 90 at most, not every frame.
            if (moi.X > 150 && moi.Allure < 3 && Time.frameCount % 90 == 0) allure = 1;
            // Attacks in the last 300 m, and only in races longer than 800 m.
            if (distance > 800 && moi.X > distance - 300) attaque = true;
        }

        private void Photo(string nom) => StartCoroutine(Prendre(nom));

        private System.Collections.IEnumerator Prendre(string nom)
        {
            // No screenshot in batch mode. Waiting for the end of the frame lets the capture
            // include the rendered frame.
            if (Application.isBatchMode) yield break;
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            // Saved one level above the data folder; the name includes the nickname so several
            // players on one machine do not overwrite each other.
            try { File.WriteAllBytes(Path.Combine(Application.dataPath, "..", "capture-" + Pseudo + "-" + nom + ".png"), image.EncodeToPNG()); }
            catch (Exception e) { Noter("photo impossible : " + e.Message); }
            // The capture texture is destroyed once saved, so each photo does not leave a texture
            // allocated.
            Destroy(image);
            Noter("photo " + nom);
        }

        public void Noter(string texte)
        {
            Debug.Log("Réunion en ligne : " + texte);
            if (!_auto) return;
            // The text log is written only in auto mode, one time-stamped line per note; write
            // failures are ignored.
            try { File.AppendAllText(Path.Combine(Application.dataPath, "..", "reunion-" + Pseudo + ".txt"), DateTime.Now.ToString("HH:mm:ss") + "  " + texte + "\n"); }
            catch (Exception) { }
        }
    }
}
