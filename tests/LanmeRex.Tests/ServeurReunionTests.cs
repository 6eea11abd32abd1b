using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using Xunit;
using Xunit.Abstractions;

namespace LanmeRex.Tests
{
    /// <summary>Un joueur d'essai : le ClientReunion du jeu, et tout ce qu'il a reçu.</summary>
    sealed class JoueurEssai : IDisposable
    {
        public readonly ClientReunion Client = new ClientReunion();
        public int Id;
        public InfoSalon Salon;
        public readonly List<InfoSalon> Salons = new List<InfoSalon>();
        public InfoCourse Course;
        public InstantCourse Instant;
        public int Etats;
        public readonly List<string> Annonces = new List<string>(), Erreurs = new List<string>(), Chat = new List<string>();
        public readonly Dictionary<int, int> Tires = new Dictionary<int, int>();
        public List<ReunionOuverte> Reunions;
        public List<LigneRecord> Records;
        public List<LigneClassementGeneral> General;
        public List<LigneClassementJoueur> Classes;

        public JoueurEssai(int port, string pseudo, string jeton = "")
        {
            Client.Connecter("127.0.0.1", port, pseudo, "Crin de " + pseudo, 3, 2, 7, jeton: jeton);
            Attendre(() => Id > 0);
        }

        public static void Jusqua(Func<bool> condition, double secondes = 10)
        {
            DateTime limite = DateTime.UtcNow.AddSeconds(secondes);
            while (!condition())
            {
                if (DateTime.UtcNow > limite) throw new TimeoutException("attendu en " + secondes + " s, en vain");
                Thread.Sleep(10);
            }
        }

        public void Attendre(Func<bool> condition, double secondes = 10) => Jusqua(() => { Lire(); return condition(); }, secondes);

        void Lire()
        {
            while (Client.Recevoir(out Message m))
            {
                BinaryReader l = m.Lecteur();
                switch (m.Type)
                {
                    case TypeMessage.Bienvenue: Id = l.ReadInt32(); break;
                    case TypeMessage.Erreur: Erreurs.Add(l.ReadString()); break;
                    case TypeMessage.Salon: Salons.Add(Salon = InfoSalon.Lire(l)); break;
                    case TypeMessage.DebutCourse: Course = InfoCourse.Lire(l); Etats = 0; break;
                    case TypeMessage.Etat: Instant = InstantCourse.Lire(l); Etats++; break;
                    case TypeMessage.Annonce: Annonces.Add(l.ReadString()); break;
                    case TypeMessage.ChatRecu: Chat.Add(l.ReadString() + " : " + l.ReadString() + (l.ReadBoolean() ? " (spectateur)" : "")); break;
                    case TypeMessage.EmojiRecu: Chat.Add(l.ReadInt32() + " " + l.ReadString() + " : émoji " + l.ReadByte() + (l.ReadBoolean() ? " (spectateur)" : "")); break;
                    case TypeMessage.Reunions: Reunions = ReunionOuverte.LireListe(l); break;
                    case TypeMessage.Records: Records = LigneRecord.LireListe(l); break;
                    case TypeMessage.ClassementGeneral: General = LigneClassementGeneral.LireListe(l); break;
                    case TypeMessage.ClassementJoueurs: Classes = LigneClassementJoueur.LireListe(l); break;
                    case TypeMessage.ChevauxTires:
                        Tires.Clear();
                        l.ReadByte();
                        for (int n = l.ReadByte(); n > 0; n--)
                        {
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
        readonly ITestOutputHelper _sortie;
        public ServeurReunionTests(ITestOutputHelper sortie) { _sortie = sortie; }

        internal static ServeurReunion Serveur(out int port, Action<string> journal = null)
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            ServeurReunion serveur = new ServeurReunion { Journal = journal, DistanceImposee = 300, AttenteApresArrivee = 1, AttenteEntreCourses = 2 };
            serveur.Demarrer(port, false);
            return serveur;
        }

        /// <summary>Une requête au stand-in du service des comptes, comme le jeu la fait ; rend la réponse.</summary>
        static string Compte(int port, string action, string corps)
        {
            using var http = new System.Net.Http.HttpClient();
            return http.PostAsync("http://127.0.0.1:" + port + "/" + action, new System.Net.Http.StringContent(corps, Encoding.UTF8, "application/json"))
                .Result.Content.ReadAsStringAsync().Result;
        }

        static string Jeton(string reponse) => System.Text.Json.JsonDocument.Parse(reponse).RootElement.GetProperty("Jeton").GetString();

        [Fact]
        public void DeuxJoueursCourentLaReunionJusquAuClassementSousLesYeuxDUnSpectateur()
        {
            using ServeurReunion serveur = Serveur(out int port, t => _sortie.WriteLine("[serveur] " + t));
            // Le service des comptes reçoit les courses des réunions publiques : la note et le placement des joueurs.
            var service = new ServeurCompte.ServiceCompte();
            int portComptes = ServeurDedieTests.PortLibre();
            service.Demarrer(portComptes);
            serveur.Comptes = "http://127.0.0.1:" + portComptes + "/";
            string jetonAlice = Jeton(Compte(portComptes, "creer", "{\"Pseudo\":\"Alice\",\"Pays\":\"FR\"}"));
            string jetonBob = Jeton(Compte(portComptes, "creer", "{\"Pseudo\":\"Bobby\",\"Pays\":\"FR\"}"));
            using JoueurEssai alice = new JoueurEssai(port, "Alice", jetonAlice), bob = new JoueurEssai(port, "Bob", jetonBob), carl = new JoueurEssai(port, "Carl");

            alice.Client.Creer(4);
            alice.Attendre(() => alice.Salon != null);
            string code = alice.Salon.Code;
            Assert.Matches("^[A-Z0-9]{5}$", code);
            Assert.Equal(alice.Id, alice.Salon.HoteId);
            Assert.Equal("Prix des Allées", alice.Salon.NomCourse);
            bob.Client.Rejoindre(code);
            carl.Client.Regarder(code);
            bob.Client.Pret(true);
            alice.Attendre(() => alice.Salon.Engages.Count == 2 && alice.Salon.Trouver(bob.Id).Pret);
            carl.Attendre(() => carl.Salon != null);
            Assert.Null(carl.Salon.Trouver(carl.Id));

            alice.Client.Lancer();
            foreach (JoueurEssai j in new[] { alice, bob, carl }) j.Attendre(() => j.Course != null);
            InfoCourse course = carl.Course;
            Assert.Equal(300, course.Distance);
            Assert.Equal(Enumerable.Range(1, 12), course.Partants.Select(p => p.Numero));
            PartantInfo sien = course.Partants.Single(p => p.JoueurId == alice.Id);
            Assert.Equal("Crin de Alice", sien.Nom);
            Assert.Equal(Ecurie.ParIndex(7).Robe + 1, sien.Robe);
            Assert.Single(course.Partants, p => p.JoueurId == bob.Id);
            alice.Client.Commander(new CommandeDriver { Allure = 1 });

            foreach (JoueurEssai j in new[] { alice, bob, carl }) j.Attendre(() => j.Salon.Etat == EtatReunion.EntreCourses, 150);
            Assert.True(carl.Etats > 100);
            Assert.Equal(PhaseCourse.Arrivee, carl.Instant.Phase);
            Assert.Equal(12, carl.Instant.Coureurs.Length);
            Assert.Contains(carl.Annonces, a => a.Contains(" l'emporte") || a.StartsWith("Photo-finish"));
            InfoSalon salon = alice.Salon;
            Assert.Equal(1, salon.IndexCourse);
            Assert.Equal("Prix des Lanternes", salon.NomCourse);
            Assert.True(salon.Engages[0].Points >= salon.Engages[1].Points);
            foreach (Engage e in salon.Engages)
            {
                Assert.InRange(e.DernierePlace, 1, 12);
                Assert.Equal(Reunion.Points(e.DernierePlace, e.DernierDisqualifie), e.Points);
            }
            // Chacun n'entend que l'annonce de sa propre arrivée ; le spectateur, aucune.
            foreach (JoueurEssai j in new[] { alice, bob })
                Assert.Equal(salon.Trouver(j.Id).DernierDisqualifie ? 0 : 1, j.Annonces.Count(a => a.StartsWith("Au poteau")));
            Assert.DoesNotContain(carl.Annonces, a => a.StartsWith("Au poteau"));
            JoueurEssai.Jusqua(() => Compte(portComptes, "profil", "{\"Jeton\":\"" + jetonBob + "\"}").Contains("\"Placement\":4"));
            Assert.Contains("\"CoursesClassees\":1", Compte(portComptes, "profil", "{\"Jeton\":\"" + jetonAlice + "\"}"));
            service.Arreter();
            Engage meilleur = salon.Engages.Where(e => !e.DernierDisqualifie).OrderBy(e => e.DernierePlace).FirstOrDefault();
            if (meilleur != null) Assert.Single(carl.Annonces, a => a.StartsWith("Record de la piste ! " + meilleur.Pseudo + " "));

            alice.Client.DemanderListes();
            alice.Attendre(() => alice.Classes != null);
            Assert.Contains(alice.Reunions, r => r.Code == code && r.Hote == "Alice" && r.Joueurs == 2 && r.EnCours);
            if (meilleur != null) Assert.Contains(alice.Records, r => r.Rang == 1 && r.Pseudo == meilleur.Pseudo && r.Parcours == "Grand-Bois, 300 m");

            // La course suivante part au bout de son compte à rebours, redit chaque seconde.
            foreach (JoueurEssai j in new[] { alice, carl }) j.Attendre(() => j.Course.Index == 1);
            List<float> comptes = alice.Salons.Where(s => s.Etat == EtatReunion.EntreCourses).Select(s => s.Compte).ToList();
            Assert.True(comptes.Count >= 2 && comptes.Last() < comptes.First());
            Assert.Equal(EtatReunion.Course, alice.Salon.Etat);
        }

        [Fact]
        public void LesDemandesImpossiblesRecoiventUneErreur()
        {
            using ServeurReunion serveur = Serveur(out int port);
            TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            Liaison ancienne = new Liaison(tcp);
            ancienne.Demarrer();
            ancienne.Envoyer(Protocole.Emballer(TypeMessage.Bonjour, w => { w.Write("Ancien"); w.Write(Protocole.Version - 1); }));
            Message refus = default;
            JoueurEssai.Jusqua(() => ancienne.Recus.TryDequeue(out refus));
            Assert.Equal(TypeMessage.Erreur, refus.Type);
            Assert.Contains("version", refus.Lecteur().ReadString(), StringComparison.OrdinalIgnoreCase);
            JoueurEssai.Jusqua(() => ancienne.Fermee);

            using JoueurEssai alice = new JoueurEssai(port, "Alice"), bob = new JoueurEssai(port, "Bob");
            alice.Client.Rejoindre("*");
            alice.Client.Regarder("ZZZZZ");
            alice.Attendre(() => alice.Erreurs.Count == 2);
            Assert.Contains("Aucune réunion ouverte", alice.Erreurs[0]);
            Assert.Contains("ZZZZZ", alice.Erreurs[1]);
            // Une réunion privée ne s'offre pas à « * » ; une publique, si.
            bob.Client.Creer(2, privee: true);
            bob.Attendre(() => bob.Salon != null);
            alice.Client.Rejoindre("*");
            alice.Attendre(() => alice.Erreurs.Count == 3);
            Assert.Contains("Aucune réunion ouverte", alice.Erreurs[2]);
            bob.Client.Creer(2);
            bob.Attendre(() => bob.Salon.Code != bob.Salons[0].Code);
            alice.Client.Rejoindre("*");
            alice.Attendre(() => alice.Salon != null);
            Assert.Equal(bob.Salon.Code, alice.Salon.Code);
        }

        [Fact]
        public void LeTchatEstFiltreEtVaATouteLaReunionSpectateursCompris()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using JoueurEssai alice = new JoueurEssai(port, "Alice"), bob = new JoueurEssai(port, "Bob");
            alice.Client.Creer(1);
            alice.Attendre(() => alice.Salon != null);
            bob.Client.Regarder(alice.Salon.Code);
            bob.Attendre(() => bob.Salon != null);
            alice.Client.EnvoyerChat("Quel con, ce cheval !");
            bob.Attendre(() => bob.Chat.Count == 1);
            bob.Client.EnvoyerChat("bravo");
            bob.Client.EnvoyerEmoji(3);
            alice.Attendre(() => alice.Chat.Count == 3);
            Assert.Equal(new[] { "Alice : Quel c**, ce cheval !", "Bob : bravo (spectateur)", bob.Id + " Bob : émoji 3 (spectateur)" }, alice.Chat);
        }

        [Fact]
        public void UnJoueurQuiRevientEnPleineCourseReprendSonCheval()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using JoueurEssai alice = new JoueurEssai(port, "Alice"), bob = new JoueurEssai(port, "Bob");
            alice.Client.Creer(1);
            alice.Attendre(() => alice.Salon != null);
            bob.Client.Rejoindre(alice.Salon.Code);
            alice.Attendre(() => alice.Salon.Engages.Count == 2);
            alice.Client.Lancer();
            bob.Attendre(() => bob.Course != null);
            int ancien = bob.Id;
            bob.Dispose();
            alice.Attendre(() => !alice.Salon.Trouver(ancien).Connecte);

            using JoueurEssai retour = new JoueurEssai(port, "Bob");
            retour.Client.Rejoindre(alice.Salon.Code);
            retour.Attendre(() => retour.Course != null && retour.Salon != null);
            Assert.Equal("Crin de Bob", retour.Course.Partants.Single(p => p.JoueurId == retour.Id).Nom);
            Assert.True(retour.Salon.Trouver(retour.Id).Connecte);
            Assert.Null(retour.Salon.Trouver(ancien));
        }

        [Fact]
        public void UnNavigateurSeJointParWebSocket()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            NetworkStream flux = tcp.GetStream();
            byte[] demande = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: lanmerex\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            flux.Write(demande, 0, demande.Length);
            string reponse = "";
            while (!reponse.EndsWith("\r\n\r\n")) reponse += (char)flux.ReadByte();
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", reponse);

            // Le Bonjour du jeu, dans une trame binaire masquée comme l'envoie un navigateur.
            byte[] bonjour = Protocole.Emballer(TypeMessage.Bonjour, w =>
            {
                w.Write("Navigateur"); w.Write(Protocole.Version); w.Write(""); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(0); w.Write(0); w.Write("");
            });
            byte[] masque = { 1, 2, 3, 4 };
            byte[] trame = new byte[6 + bonjour.Length];
            trame[0] = 0x82; trame[1] = (byte)(0x80 | bonjour.Length);
            masque.CopyTo(trame, 2);
            for (int i = 0; i < bonjour.Length; i++) trame[6 + i] = (byte)(bonjour[i] ^ masque[i & 3]);
            flux.Write(trame, 0, trame.Length);

            byte[] recu = new byte[2 + 9];
            for (int lu = 0; lu < recu.Length;) lu += flux.Read(recu, lu, recu.Length - lu);
            Assert.Equal(new byte[] { 0x82, 9, 5, 0, 0, 0, (byte)TypeMessage.Bienvenue }, recu.Take(7));
            Assert.True(BitConverter.ToInt32(recu, 7) > 0);
        }
    }

    /// <summary>La partie classée : à part, pour courir en même temps que la réunion à deux.</summary>
    public class ServeurReunionClasseeTests
    {
        [Fact]
        public void LaPartieClasseeSeRemplitDeLaMachineEtGardeAuClassementCeluiQuiPart()
        {
            using ServeurReunion serveur = ServeurReunionTests.Serveur(out int port);
            using JoueurEssai alice = new JoueurEssai(port, "Alice"), bob = new JoueurEssai(port, "Bob");
            alice.Client.Classee();
            bob.Client.Classee();
            bob.Attendre(() => bob.Salon != null && bob.Salon.Engages.Count == 2 && bob.Tires.Count == 2);
            Assert.True(bob.Salon.Classee);
            Assert.InRange(bob.Salon.Compte, 0.1f, 2f);
            int tire = bob.Tires[bob.Id];
            Assert.Equal(Catalogue.Cheval(tire).Nom, bob.Salon.Trouver(bob.Id).NomCheval);

            // Le départ se donne seul ; la machine tient les places libres.
            bob.Attendre(() => bob.Course != null);
            Assert.Equal(16, bob.Course.Partants.Count);
            Assert.Equal(Catalogue.Cheval(tire).Nom, bob.Course.Partants.Single(p => p.JoueurId == bob.Id).Nom);
            bob.Attendre(() => bob.Etats > 20);
            bob.Dispose();
            alice.Attendre(() => !alice.Salon.Trouver(bob.Id).Connecte);

            alice.Attendre(() => alice.Salon.Etat == EtatReunion.Terminee, 150);
            Assert.Equal(2, alice.Salon.Engages.Count);
            Engage parti = alice.Salon.Trouver(bob.Id);
            Assert.False(parti.Connecte);
            Assert.InRange(parti.DernierePlace, 1, 16);

            alice.Client.DemanderListes();
            alice.Attendre(() => alice.Classes != null);
            Assert.Empty(alice.Reunions);
            Assert.All(alice.General, g => Assert.True(g.Reunions == 1 && g.Courses == 1));
            Assert.Equal(1, alice.General.Single(g => g.Pseudo == alice.Salon.Engages[0].Pseudo).Championnats);
            Assert.Equal(new[] { "Alice", "Bob" }, alice.Classes.Select(c => c.Pseudo).OrderBy(p => p));
            Assert.All(alice.Classes, c => Assert.True(c.Courses == 1 && c.Note >= 0 && c.Note <= 100));
        }
    }
}
