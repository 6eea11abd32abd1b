/*
 * Drives the meeting server through the game's own client code, plus one raw connection made the
 * way a browser makes it. JoueurEssai connects a ClientReunion, waits for its Bienvenue and
 * decodes each message it receives into public fields that tests poll through Attendre. Serveur
 * starts a ServeurReunion on a free port with a set distance and short waits, so a whole meeting
 * runs in seconds. The WebSocket test does the HTTP upgrade by hand and sends a masked binary
 * frame holding a Bonjour. It then checks the server's reply bytes, down to a positive player id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using Xunit;
using static LanmeRex.Tests.Aides;

namespace LanmeRex.Tests
{
    /// <summary>Un joueur d'essai : le ClientReunion du jeu, et tout ce qu'il a reçu.</summary>
    sealed class JoueurEssai : IDisposable
    {
        /// <summary>
        /// The game's real client; Lire drains its received-message queue.
        /// </summary>
        public readonly ClientReunion Client = new ClientReunion();
        /// <summary>
        /// Set from Bienvenue; zero means the handshake is not finished yet.
        /// </summary>
        public int Id;
        /// <summary>
        /// Always the most recent salon state; Salons keeps the full history.
        /// </summary>
        public InfoSalon Salon;
        public readonly List<InfoSalon> Salons = new List<InfoSalon>();
        public InfoCourse Course;
        public InstantCourse Instant;
        /// <summary>
        /// Counts Etat messages since the last DebutCourse.
        /// </summary>
        public int Etats;
        public readonly List<string> Annonces = new List<string>(), Erreurs = new List<string>(), Chat = new List<string>();
        /// <summary>
        /// Player id mapped to the horse that player drew; players with a negative horse are left
        /// out.
        /// </summary>
        public readonly Dictionary<int, int> Tires = new Dictionary<int, int>();
        public List<ReunionOuverte> Reunions;
        public List<LigneRecord> Records;
        public List<LigneClassementGeneral> General;
        public List<LigneClassementJoueur> Classes;

        public JoueurEssai(int port, string pseudo, string jeton = "")
        {
            // The horse is always named "Crin de " + pseudo; the other tests build their expected
            // announcements from this.
            Client.Connecter("127.0.0.1", port, pseudo, "Crin de " + pseudo, 3, 2, 7, jeton: jeton);
            // The constructor blocks until Bienvenue gives an Id, for up to 10 s.
            Attendre(() => Id > 0);
        }

        /// <summary>
        /// Every poll drains the queue first, so the condition always sees the latest state.
        /// </summary>
        public void Attendre(Func<bool> condition, double secondes = 10) => Jusqua(() => { Lire(); return condition(); }, secondes);

        public void Lire()
        {
            // Reads until the queue is empty, so a single call may handle many messages.
            while (Client.Recevoir(out Message m))
            {
                // Fields must be read in the order the server writes them; message types not
                // listed below are dropped unread.
                BinaryReader l = m.Lecteur();
                switch (m.Type)
                {
                    case TypeMessage.Bienvenue: Id = l.ReadInt32(); break;
                    case TypeMessage.Erreur: Erreurs.Add(l.ReadString()); break;
                    case TypeMessage.Salon: Salons.Add(Salon = InfoSalon.Lire(l)); break;
                    // A new race resets the Etat count.
                    case TypeMessage.DebutCourse: Course = InfoCourse.Lire(l); Etats = 0; break;
                    case TypeMessage.Etat: Instant = InstantCourse.Lire(l); Etats++; break;
                    case TypeMessage.Annonce: Annonces.Add(l.ReadString()); break;
                    // Two strings and a flag, shown as "pseudo : text" with "(spectateur)" added
                    // when the flag is set.
                    case TypeMessage.ChatRecu: Chat.Add(l.ReadString() + " : " + l.ReadString() + (l.ReadBoolean() ? " (spectateur)" : "")); break;
                    case TypeMessage.EmojiRecu: Chat.Add(l.ReadInt32() + " " + l.ReadString() + " : émoji " + l.ReadByte() + (l.ReadBoolean() ? " (spectateur)" : "")); break;
                    case TypeMessage.Reunions: Reunions = ReunionOuverte.LireListe(l); break;
                    case TypeMessage.Records: Records = LigneRecord.LireListe(l); break;
                    case TypeMessage.ClassementGeneral: General = LigneClassementGeneral.LireListe(l); break;
                    case TypeMessage.ClassementJoueurs: Classes = LigneClassementJoueur.LireListe(l); break;
                    // Each call replaces the whole draw rather than merging into it.
                    case TypeMessage.ChevauxTires:
                        Tires.Clear();
                        // One leading byte is skipped; after it comes a byte count of entries.
                        l.ReadByte();
                        for (int n = l.ReadByte(); n > 0; n--)
                        {
                            // Each entry holds a player id, a horse (negative when none) and one
                            // trailing byte, which is skipped.
                            int id = l.ReadInt32(), cheval = l.ReadInt32();
                            l.ReadByte();
                            if (cheval >= 0) Tires[id] = cheval;
                        }
                        break;
                }
            }
        }

        public void Dispose() => Client.Dispose();
    }

    /// <summary>Le serveur de réunion, joué par les clients du jeu sur cet appareil.</summary>
    public class ServeurReunionTests
    {
        /// <summary>
        /// Also used by other test classes; DistanceImposee 300 fixes every race length, and the
        /// two short waits keep a meeting quick.
        /// </summary>
        internal static ServeurReunion Serveur(out int port, Action<string> journal = null)
        {
            port = PortLibre();
            ServeurReunion serveur = new ServeurReunion { Journal = journal, DistanceImposee = 300, AttenteApresArrivee = 1, AttenteEntreCourses = 2 };
            // The false argument is passed as is; the dedicated-server test runs the same server
            // with -local.
            serveur.Demarrer(port, false);
            return serveur;
        }

        [Fact]
        public void UnNavigateurSeJointParWebSocket()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            NetworkStream flux = tcp.GetStream();
            // A minimal HTTP upgrade request, with the sample key given in the WebSocket standard.
            byte[] demande = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: lanmerex\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            flux.Write(demande, 0, demande.Length);
            string reponse = "";
            while (!reponse.EndsWith("\r\n\r\n")) reponse += (char)flux.ReadByte();
            // The accept value is the one the standard derives from the key sent above.
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", reponse);

            // Le Bonjour du jeu, dans une trame binaire masquée comme l'envoie un navigateur.
            byte[] bonjour = Protocole.Emballer(TypeMessage.Bonjour, w =>
            {
                // The Bonjour fields in the order the server reads them: a name,
                // Protocole.Version, then empty strings and zero values.
                w.Write("Navigateur"); w.Write(Protocole.Version); w.Write(""); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(0); w.Write(0); w.Write("");
            });
            byte[] masque = { 1, 2, 3, 4 };
            byte[] trame = new byte[6 + bonjour.Length];
            // 0x82 is a final binary frame; 0x80 sets the mask bit. The length fits in the seven
            // low bits only while the Bonjour is shorter than 126 bytes.
            trame[0] = 0x82; trame[1] = (byte)(0x80 | bonjour.Length);
            masque.CopyTo(trame, 2);
            // Client frames must be masked: each byte is XORed with mask[i % 4].
            for (int i = 0; i < bonjour.Length; i++) trame[6 + i] = (byte)(bonjour[i] ^ masque[i & 3]);
            flux.Write(trame, 0, trame.Length);

            // The reply is expected as an unmasked 2-byte header followed by a 9-byte payload.
            byte[] recu = new byte[2 + 9];
            // Loops because a single Read may return fewer bytes than were asked for.
            for (int lu = 0; lu < recu.Length;) lu += flux.Read(recu, lu, recu.Length - lu);
            Assert.Equal(new byte[] { 0x82, 9, 5, 0, 0, 0, (byte)TypeMessage.Bienvenue }, recu.Take(7));
            // The last four payload bytes hold the player id, which must be positive, the same
            // value Id > 0 waits for in JoueurEssai.
            Assert.True(BitConverter.ToInt32(recu, 7) > 0);
        }
    }
}
