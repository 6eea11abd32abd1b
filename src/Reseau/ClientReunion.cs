using System.IO;
using System.Threading;
using LanmeRex.Reseau;
using LanmeRex.Simulation;

namespace LanmeRex.Reseau
{
    /// <summary>
    /// La connexion à un salon, exposée au jeu en non bloquant.
    ///
    /// La connexion s'établit à part du thread principal : tant qu'elle n'a pas abouti aucun objet
    /// réseau n'existe, et le jeu reste donc disponible même sur une liaison lente. Un refus ou un
    /// délai dépassé n'est pas mémorisé en silence : le message arrive par <see cref="ErreurConnexion"/>.
    /// </summary>
    public sealed class ClientReunion : System.IDisposable
    {
        /// <summary>
        /// Written by the connection thread and read by the main thread; volatile so the main
        /// thread sees the finished liaison without a lock.
        /// </summary>
        private volatile Liaison _liaison;
        private volatile bool _enCours;
        private volatile string _erreur;
        private volatile bool _libere;

        /// <summary>Vrai tant que la connexion est établie et ouverte.</summary>
        public bool Connecte
        {
            get
            {
                // Copied once so a Dispose running in parallel cannot null the field between the
                // test and the read.
                Liaison liaison = _liaison;
                return liaison != null && !liaison.Fermee;
            }
        }

        /// <summary>Vrai tant que la connexion n'a pas abouti et qu'un échec n'a pas été signalé.</summary>
        public bool EnCours => _enCours;

        /// <summary>Raison d'un échec de connexion, ou <c>null</c> tant que tout va bien.</summary>
        public string ErreurConnexion => _erreur;

        /// <summary>Vrai quand la connexion s'est établie puis a été rompue — le serveur est tombé.</summary>
        public bool Coupe
        {
            get
            {
                Liaison liaison = _liaison;
                return liaison != null && liaison.Fermee;
            }
        }

        /// <summary>Ouvre une connexion sans figer le thread appelant.</summary>
        public void Connecter(string hote, int port, string pseudo, string nomCheval = "", int casaque = 0,
                              int toque = 0, int cheval = 0, int graineTirage = 0, int tenue = 0, string jeton = "")
        {
            // A second call while connecting or connected is ignored, so at most one connection
            // thread runs at a time.
            if (_enCours || Connecte) return;
            _enCours = true;
            _libere = false;
            _erreur = null;

            // Le message de bienvenue est prêt avant même que la connexion existe.
            byte[] bonjour = Bonjour(pseudo, nomCheval, casaque, toque, cheval, graineTirage, tenue, jeton);

            new Thread(() =>
            {
                System.Net.Sockets.TcpClient tcp = null;
                try
                {
                    tcp = new System.Net.Sockets.TcpClient();
                    // Six-second ceiling: a host that never answers surfaces as an error instead
                    // of leaving EnCours true forever.
                    if (!tcp.ConnectAsync(hote, port).Wait(6000))
                        throw new System.TimeoutException();

                    Liaison liaison = new Liaison(tcp);
                    liaison.Demarrer();
                    // The hello is queued before the liaison is published, so no message sent
                    // through Envoyer can reach the server ahead of it.
                    liaison.Envoyer(bonjour);
                    // Published last: Connecte only turns true once the reader and writer threads
                    // run and the hello is queued.
                    Interlocked.Exchange(ref _liaison, liaison);
                    // A Dispose that ran while connecting found nothing to close; close it here.
                    if (_libere)
                    {
                        Liaison abandonnee = Interlocked.Exchange(ref _liaison, null);
                        if (abandonnee != null) abandonnee.Fermer();
                    }
                }
                catch (System.Exception)
                {
                    // Closing the half-built socket on failure releases it; any error from Close
                    // is ignored so the message below is still set.
                    try { tcp?.Close(); } catch { }
                    _erreur = "Serveur injoignable (" + hote + ":" + port + "). Vérifiez l'adresse et votre connexion.";
                }
                finally { _enCours = false; }
            })
            { IsBackground = true, Name = "Réseau : connexion" }.Start();
        }

        /// <summary>Premier message du joueur, tel qu'il sera reçu côté serveur.</summary>
        private static byte[] Bonjour(string pseudo, string nomCheval, int casaque, int toque,
                                      int cheval, int graineTirage, int tenue, string jeton) =>
            Protocole.Emballer(TypeMessage.Bonjour, w =>
            {
                w.Write(pseudo ?? "");
                w.Write(Protocole.Version);
                w.Write(nomCheval ?? "");
                // Colours and horse are sent as one byte each, so values are clamped to 0–255
                // rather than wrapping (300 would otherwise arrive as 44).
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, casaque)));
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, toque)));
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, cheval)));
                // The seed and outfit travel as full Int32, unclamped; the server reads fields in
                // exactly this order.
                w.Write(graineTirage);
                w.Write(tenue);
                w.Write(jeton ?? "");
            });

        /// <summary>Retire le prochain message reçu, s'il y en a un.</summary>
        public bool Recevoir(out Message message)
        {
            message = default;
            var liaison = _liaison;
            // Returns false both before connecting and on an empty queue; messages already queued
            // can still be drained after a cut.
            return liaison != null && liaison.Recus.TryDequeue(out message);
        }

        /// <summary>Envoie un message au serveur. Sans effet tant qu'on n'est pas connecté.</summary>
        public void Envoyer(TypeMessage type, System.Action<BinaryWriter> ecrire)
        {
            var liaison = _liaison;
            if (liaison != null && !liaison.Fermee)
                liaison.Envoyer(Protocole.Emballer(type, ecrire));
        }

        public void Dispose()
        {
            _libere = true;
            Liaison l = Interlocked.Exchange(ref _liaison, null);
            if (l == null) return;
            // Quitter is queued, then the close waits 300 ms on a background thread so the writer
            // can flush it without freezing the caller.
            l.Envoyer(Protocole.Emballer(TypeMessage.Quitter, null));
            new Thread(() => { Thread.Sleep(300); l.Fermer(); }) { IsBackground = true }.Start();
            // Cleared at once: Connecte, Coupe and Envoyer behave as never connected right after
            // Dispose.
            _liaison = null;
        }

        public void Creer(int nombreCourses, bool nocturne = false, bool privee = false,
            bool armesEgales = false, bool echauffement = false) => Envoyer(TypeMessage.Creer, w =>
        {
            // Truncated to one byte without clamping: 256 races would be sent as 0.
            w.Write((byte)nombreCourses);
            w.Write(nocturne);
            w.Write(privee);
            w.Write(armesEgales);
            w.Write(echauffement);
        });

        /// <summary>Demande la liste des réunions disponibles. La réponse arrive comme un message.</summary>
        public void DemanderListes() => Envoyer(TypeMessage.Listes, null);

        public void Rejoindre(string code) => Envoyer(TypeMessage.Rejoindre, w => w.Write(code ?? ""));

        public void Classee() => Envoyer(TypeMessage.Classee, null);

        public void Pret(bool pret) => Envoyer(TypeMessage.Pret, w => w.Write(pret));

        /// <summary>Choisit le cheval du joueur.</summary>
        public void ChoisirCheval(string nomCheval, int cheval, int graineTirage, int casaque, int toque, int tenue) =>
            Envoyer(TypeMessage.Cheval, w =>
            {
                w.Write(nomCheval ?? "");
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, cheval)));
                w.Write(graineTirage);
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, casaque)));
                w.Write((byte)System.Math.Max(0, System.Math.Min(255, toque)));
                w.Write(tenue);
            });

        public void Lancer() => Envoyer(TypeMessage.Lancer, null);

        public void Regarder(string code) => Envoyer(TypeMessage.Regarder, w => w.Write(code ?? ""));

        /// <summary>Envoie un message du tchat. Le serveur l'étiquette et le retransmet.</summary>
        public void EnvoyerChat(string texte) => Envoyer(TypeMessage.Chat, w => w.Write(texte ?? ""));

        public void EnvoyerEmoji(int emoji) => Envoyer(TypeMessage.Emoji, w => w.Write((byte)System.Math.Max(0, System.Math.Min(255, emoji))));

        public void EnvoyerSignalement(string pseudo) => Envoyer(TypeMessage.Signaler, w => w.Write(pseudo ?? ""));

        /// <summary>Choisit le ferrage du cheval pour la course qui s'annonce.</summary>
        public void EnvoyerFerrure(int ferrure) => Envoyer(TypeMessage.Ferrure, w => w.Write((byte)System.Math.Max(0, System.Math.Min(3, ferrure))));

        /// <summary>
        /// The command is encoded by Protocole.EcrireCommande so client and server share a single
        /// layout.
        /// </summary>
        public void Commander(CommandeDriver c) => Envoyer(TypeMessage.Commande, w => Protocole.EcrireCommande(w, c));
    }
}
