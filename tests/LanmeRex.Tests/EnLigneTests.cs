/*
 * End-to-end tests of the online meeting client, driven the way a player would use it. EnLigne
 * turns console commands into frames through JeuDemarre and Lecteur, while a real ServeurReunion
 * on loopback, or ServeurFactice answering message by message, plays the server. JoueurEssai
 * clients act as the other players or spectators and must have their messages read while frames
 * run. EnLigneTests go from the menu through lobby, race, chat, reconnection and error messages;
 * EnLigneReglesTests check interpolation, the reconnect window and coin payouts against a
 * hand-driven server. PiloteAutomatiqueTests launches two separate game processes. The "Lecteur"
 * collection keeps the tests that share the running player from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanmeRex.Jeu;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static LanmeRex.Tests.Aides;
using Object = UnityEngine.Object;

namespace LanmeRex.Tests
{
    /// <summary>Le jeu en ligne mené comme à l'écran : le lecteur joue ses trames pendant que le serveur court en temps réel.</summary>
    static class EnLigne
    {
        /// <summary>Des lignes de la console, une trame après chacune, comme le programme les lit.</summary>
        public static void Commandes(params string[] lignes)
        {
            // One frame after each line lets the UI act on a click or a key before the next
            // command is read.
            foreach (string ligne in lignes) { JeuDemarre.Console(ligne); Lecteur.Trames(1); }
        }

        /// <summary>Joue des trames jusqu'à la condition ; le joueur d'essai lit aussi ce qu'il reçoit.</summary>
        public static void Jouer(JoueurEssai j, Func<bool> condition, double secondes = 20) =>
            Aides.Jouer(() => { j.Lire(); return condition(); }, secondes);

        /// <summary>L'adresse du serveur posée avant que rien ne se connecte, et les conditions acceptées.</summary>
        public static void Preparer(string adresse)
        {
            // The address and pseudo are stored before any connection starts, and the conditions
            // are marked accepted, so the conditions screen (checked in the first test) is
            // skipped.
            SessionEnLigne.AdresseMemorisee = adresse;
            SessionEnLigne.PseudoMemorise = "Alice";
            Reglages.ConditionsAcceptees = true;
            // Two frames let the menu take the stored settings into account.
            Lecteur.Trames(2);
        }

        /// <summary>La course en ligne de la scène « Course », une fois préparée et son voile de chargement tombé.</summary>
        public static CourseJeu Course
        {
            get
            {
                // Returns null unless a race object carrying online info exists and the loading
                // object has gone, so waiting on Course != null waits for both.
                CourseJeu c = Object.FindFirstObjectByType<CourseJeu>();
                return c != null && c.InfoEnLigne != null && Object.FindFirstObjectByType<AllerALaCourse>() == null ? c : null;
            }
        }

        /// <summary>Alice ouvre une réunion de quatre courses sur le serveur ; Bob s'y engage, prêt ; Alice la lance.</summary>
        public static SessionEnLigne ReunionLancee(int port, JoueurEssai bob)
        {
            // The session connects directly to the given port. The meeting has four races, which
            // later tests rely on when they read "1 COURSE SUR 4".
            SessionEnLigne s = SessionEnLigne.Ouvrir("Alice", "127.0.0.1:" + port);
            s.Creer(4);
            Aides.Jouer(() => s.Salon != null);
            // The second player joins only once the lobby exists, because the code comes from
            // s.Salon.
            bob.Client.Rejoindre(s.Salon.Code);
            bob.Client.Pret(true);
            // Both sides must see two entrants, with the second one ready, before the launch;
            // otherwise the launch could come before the ready flag arrives.
            Jouer(bob, () => s.Salon.Engages.Count == 2 && s.Salon.Engages[1].Pret);
            s.Lancer();
            // Waits for the game's race and for the second player's first race state, so callers
            // can index bob.Instant at once.
            Jouer(bob, () => Course != null && bob.Instant != null);
            return s;
        }
    }

    /// <summary>Les réunions en ligne depuis le menu, contre le serveur du projet sur cet appareil.</summary>
    [Collection("Lecteur")]
    public class EnLigneTests
    {
        static ServeurReunion Serveur(out int port, List<string> journal = null)
        {
            // The log callback and Note both lock the list, so adding and reading entries never
            // happen at the same time.
            ServeurReunion serveur = ServeurReunionTests.Serveur(out port, t => { if (journal != null) lock (journal) journal.Add(t); });
            // The imposed distance of 20 is the one the records test reads back as "20 m".
            serveur.DistanceImposee = 20;
            serveur.AttenteEntreCourses = 30;
            return serveur;
        }

        /// <summary>
        /// Passes when any log line contains the text, not only an exact match.
        /// </summary>
        static bool Note(List<string> journal, string texte) { lock (journal) return journal.Any(l => l.Contains(texte)); }

        [Fact]
        public void LesConditionsPassentAvantLaPremierePartieEnLigneEtJAccepteResteAcquis()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using var jeu = new JeuDemarre();
            // Only the address is stored; the conditions are left unaccepted on purpose, so the
            // first click must show the conditions screen.
            SessionEnLigne.AdresseMemorisee = "127.0.0.1:" + port;
            Lecteur.Trames(2);
            EnLigne.Commandes("clic JOUER EN LIGNE");
            string ecran = Texte();
            Assert.Contains("AVANT DE JOUER EN LIGNE", ecran);
            Assert.Contains("[J'ACCEPTE]", ecran);
            // Refusing to open a session before acceptance is checked through the static instance
            // still being null.
            Assert.True(SessionEnLigne.Instance == null);

            EnLigne.Commandes("clic J'ACCEPTE");
            Jouer(() => SessionEnLigne.Instance != null && SessionEnLigne.Instance.Connecte);
            Lecteur.Trames(2);
            ecran = Texte();
            Assert.Contains("CRÉER UNE PARTIE PRIVÉE", ecran);
            Assert.DoesNotContain("Connexion au serveur…", ecran);
            // Acceptance is saved in the persistent prefs file under reglages.conditions, with an
            // i: value prefix.
            Assert.Contains("\"reglages.conditions\":\"i:", File.ReadAllText(Path.Combine(Application.persistentDataPath, "prefs")));

            // Going back and coming in again must skip the conditions screen, since acceptance is
            // kept.
            EnLigne.Commandes("clic RETOUR", "clic JOUER EN LIGNE");
            ecran = Texte();
            Assert.DoesNotContain("AVANT DE JOUER EN LIGNE", ecran);
            Assert.Contains("CRÉER UNE PARTIE PRIVÉE", ecran);
        }

        [Fact]
        public void LHoteOuvreIciUneReunionPriveeQuUnAmiRejointParSonCodePuisIlLaLance()
        {
            // No server is started on this free port, so the host's session has to open its own
            // local server, checked through ServeurLocal.
            int port = PortLibre();
            using var jeu = new JeuDemarre();
            EnLigne.Preparer("localhost:" + port);
            // The clicks choose two races, night racing and a warm-up before the private game is
            // created; the asserts below read each choice back from the lobby.
            EnLigne.Commandes("clic JOUER EN LIGNE", "clic 2", "clic NOCTURNE", "clic ÉCHAUFFEMENT", "clic CRÉER LA PARTIE");
            SessionEnLigne s = null;
            // The assignment inside the condition keeps the session found, once its lobby has
            // arrived.
            Jouer(() => (s = SessionEnLigne.Instance) != null && s.Salon != null);
            InfoSalon salon = s.Salon;
            Assert.NotNull(s.ServeurLocal);
            Assert.Equal("Alice", s.Pseudo);
            Assert.True(salon.Privee && salon.Nocturne && salon.Echauffement && !salon.ArmesEgales);
            Jouer(() => Texte().Contains("CODE DE LA PARTIE :  " + salon.Code));
            string ecran = Texte();
            Assert.Contains("Grand-Bois en nocturne  ·  privée  ·  2 courses", ecran);

            using var bob = new JoueurEssai(port, "Bob");
            bob.Client.Rejoindre(salon.Code);
            // Waits until the second player's line appears in the lobby, using its markup as the
            // marker.
            EnLigne.Jouer(bob, () => Texte().Contains("Bob<size=21>"));

            EnLigne.Commandes("clic MON CHEVAL", "clic SPRINTERS", "clic Éclair de Mars  ·  niveau 78", "clic COURIR AVEC LUI");
            // The horse chosen from the menu has to reach the other client through the server's
            // lobby updates.
            EnLigne.Jouer(bob, () => bob.Salon.Trouver(s.MonId).NomCheval == "Éclair de Mars");
            // One click on the pattern button moves the silk pattern to 1, which the race data
            // confirms further down.
            EnLigne.Commandes("clic MA TENUE", "clic MOTIF : UNIE   ›", "clic RETOUR");
            Jouer(() => Texte().Contains("CODE DE LA PARTIE"));
            EnLigne.Commandes("clic DÉF. ANT.");
            // Choosing the front-only shoeing sets MaFerrure to 1 and ticks the button.
            Jouer(() => s.MaFerrure == 1 && Texte().Contains("[DÉF. ANT. ✓]"));

            bob.Client.Pret(true);
            EnLigne.Jouer(bob, () => Texte().Contains("<color=#57C27A>PRÊT</color>"));
            EnLigne.Commandes("clic LANCER LA RÉUNION");
            // The launch is checked from both sides: the game's race with its online info, and the
            // second client's first state.
            EnLigne.Jouer(bob, () => EnLigne.Course != null && bob.Instant != null);
            Assert.Equal("Course", SceneManager.GetActiveScene().name);
            PartantInfo sien = bob.Course.Partants.Single(p => p.JoueurId == s.MonId);
            Assert.Equal("Éclair de Mars", sien.Nom);
            Assert.Equal(1, Tenue.Deballer(sien.Tenue).MotifCasaque);
            Assert.True(bob.Course.Nocturne);
            // Because warm-up was chosen, the first phase received is Echauffement rather than the
            // race.
            Assert.Equal(PhaseCourse.Echauffement, bob.Instant.Phase);
        }

        [Fact]
        public void EnCourseChacunMeneLeSienAuClavierLeTchatVaEtVientPuisLeClassementLanceLaSuivante()
        {
            var journal = new List<string>();
            using ServeurReunion serveur = Serveur(out int port, journal);
            using var jeu = new JeuDemarre();
            Lecteur.Trames(2);
            using var bob = new JoueurEssai(port, "Bob");
            SessionEnLigne s = EnLigne.ReunionLancee(port, bob);
            using var carl = new JoueurEssai(port, "Carl");
            // The third client only watches, so it appears in the chat checks but not among the
            // runners.
            carl.Client.Regarder(s.Salon.Code);
            carl.Attendre(() => carl.Salon != null);
            CourseJeu course = EnLigne.Course;
            // The runner indexes come from the order of the start list, which must match
            // LaCourse.Coureurs; only the local runner is steered by the player.
            int moi = bob.Course.Partants.FindIndex(p => p.JoueurId == s.MonId);
            int sien = bob.Course.Partants.FindIndex(p => p.JoueurId == bob.Id);
            Assert.Same(course.Joueur, course.LaCourse.Coureurs[moi]);
            Assert.True(course.Joueur.PiloteParLeJoueur);
            Coureur autre = course.LaCourse.Coureurs[sien];
            Assert.False(autre.PiloteParLeJoueur);

            // Maj tient le cheval : la commande part au serveur, qui la renvoie dans ses instants.
            EnLigne.Commandes("appuyer leftShift");
            // The hold flag has to go to the server and come back in the runner's Drapeaux before
            // the key is released.
            EnLigne.Jouer(bob, () => (bob.Instant.Coureurs[moi].Drapeaux & EtatCoureur.RetenirTenu) != 0);
            EnLigne.Commandes("relacher leftShift");
            EnLigne.Jouer(bob, () => (bob.Instant.Coureurs[moi].Drapeaux & EtatCoureur.RetenirTenu) == 0);
            // Le cheval de Bob suit les instants du serveur.
            double x = autre.X;
            EnLigne.Jouer(bob, () => autre.X != x);
            // The other runner's displayed position stays within 5 of the server's value; the
            // margin allows for interpolation.
            Assert.InRange(autre.X, bob.Instant.Coureurs[sien].X - 5, bob.Instant.Coureurs[sien].X + 5);

            // Three messages: typed text sent with Enter, a quick phrase from the open chat, and
            // the digit1 key, which sends emoji index 0 as the expected line shows.
            EnLigne.Commandes("touche t", "saisir salut connard puttain", "touche enter", "touche t", "clic Bravo !", "touche digit1");
            EnLigne.Jouer(bob, () => bob.Chat.Count == 3);
            // The two offending words come back masked, first letter kept, and the emoji line
            // carries the sender's id before the pseudo.
            Assert.Equal(new[] { "Alice : salut c****** p******", "Alice : Bravo !", s.MonId + " Alice : émoji 0" }, bob.Chat);
            // Le tchat va à toute la réunion, spectateurs compris.
            carl.Attendre(() => carl.Chat.Count == 3);
            Assert.Equal(bob.Chat, carl.Chat);
            bob.Client.EnvoyerChat("coucou");
            bob.Client.EnvoyerEmoji(2);
            // Messages from the other side must show in the host's chat window with the gold bold
            // pseudo, and as a reaction object named "Réaction" showing the pseudo.
            Jouer(() => s.Emojis.Any(e => e.Pseudo == "Bob"));
            Lecteur.Trames(2);
            Assert.Contains("<b><color=#F2C24F>Bob</color></b> : coucou", Texte());
            Assert.Contains(Object.FindObjectsByType<Text>(FindObjectsSortMode.None), t => t.text == "Bob" && t.transform.parent.name == "Réaction");

            EnLigne.Commandes("clic CHAT  (T)");
            // Clicking the chat button opens the moderation panel for the other players.
            Assert.Contains("MASQUER OU SIGNALER UN JOUEUR", Texte());
            try
            {
                // After reporting and muting, the server logs the report, and later messages from
                // the muted player reach other clients but never the host's chat.
                EnLigne.Commandes("clic SIGNALER", "clic MASQUER");
                Jouer(() => Note(journal, "signalement : « Bob », par Alice"));
                bob.Client.EnvoyerChat("encore moi");
                EnLigne.Jouer(bob, () => bob.Chat.Contains("Bob : encore moi"));
                // Thirty frames give the muted message time to arrive and be dropped before its
                // absence is checked.
                Lecteur.Trames(30);
                Assert.DoesNotContain(s.Chat, l => l.Texte == "encore moi");
                Assert.DoesNotContain(s.Chat, l => l.Pseudo == "Bob");
            }
            finally { Reglages.ToutReafficher(); }
            EnLigne.Commandes("clic CHAT  (T)");

            // L'arrivée, puis le classement de la réunion et le compte à rebours de la suivante.
            EnLigne.Jouer(bob, () => Texte().Contains("CHAMPIONNAT · APRÈS 1 COURSE SUR 4"), 40);
            string ecran = Texte();
            Assert.Matches("« Prix des Lanternes » dans \\d+ s", ecran);
            Assert.Contains("Alice", ecran);
            Assert.Contains("[JE SUIS PRÊT]", ecran);
            // Both the host and the other player must be ready before the second race (index 1)
            // starts, with a new race object.
            EnLigne.Commandes("clic JE SUIS PRÊT");
            bob.Client.Pret(true);
            EnLigne.Jouer(bob, () => bob.Course.Index == 1 && EnLigne.Course != null && EnLigne.Course.InfoEnLigne.Index == 1);
            Assert.NotSame(course, EnLigne.Course);
        }

        [Fact]
        public void LaListePubliqueSeRejointEtSOuvreOnRegardeUneReunionJusquASonChampionPuisClassementEtRecords()
        {
            using ServeurReunion serveur = Serveur(out int port);
            using JoueurEssai bob = new JoueurEssai(port, "Bob"), carl = new JoueurEssai(port, "Carl"), dan = new JoueurEssai(port, "Dan");
            // Three meetings exist before the menu opens: one with one race already running, one
            // private meeting waiting and one public meeting of four races waiting.
            bob.Client.Creer(1);
            bob.Attendre(() => bob.Salon != null);
            bob.Client.Lancer();
            // Une réunion privée qui attend ne s'offre pas à la course rapide.
            dan.Client.Creer(2, privee: true);
            dan.Attendre(() => dan.Salon != null);
            carl.Client.Creer(4);
            carl.Attendre(() => carl.Salon != null);

            using var jeu = new JeuDemarre();
            EnLigne.Preparer("127.0.0.1:" + port);
            EnLigne.Commandes("clic JOUER EN LIGNE");
            // The public list must show the running meeting as in progress and the waiting public
            // one.
            Jouer(() => Texte().Contains("<b>Bob</b>   <color=#F2C24F>EN COURS</color>") && Texte().Contains("<b>Carl</b> / "), 20);
            // Course rapide : la réunion publique qui attend.
            EnLigne.Commandes("clic REJOINDRE UNE PARTIE PUBLIQUE");
            Jouer(() => Texte().Contains("CODE DE LA PARTIE :  " + carl.Salon.Code));
            EnLigne.Commandes("clic QUITTER LA RÉUNION");
            // Once that meeting is launched nothing public is waiting, so the next quick join
            // makes the host open a new public meeting.
            carl.Client.Lancer();
            carl.Attendre(() => carl.Course != null);
            // Plus rien n'attend : la course rapide ouvre sa propre réunion publique.
            EnLigne.Commandes("clic REJOINDRE UNE PARTIE PUBLIQUE");
            Jouer(() => Texte().Contains("CODE DE LA PARTIE :  "));
            SessionEnLigne s = SessionEnLigne.Instance;
            Assert.True(s.SuisHote);
            Assert.False(s.Salon.Privee);
            Assert.NotEqual(carl.Salon.Code, s.Salon.Code);

            EnLigne.Commandes("clic QUITTER LA RÉUNION");
            // The running meeting offers a watch button; watching makes the race a spectator race
            // bound to that meeting.
            Jouer(() => Texte().Contains("[REGARDER]"), 20);
            EnLigne.Commandes("clic REGARDER");
            Jouer(() => EnLigne.Course != null);
            Assert.True(EnLigne.Course.Spectateur);
            Assert.Equal(bob.Salon.Code, SessionEnLigne.Instance.Salon.Code);
            // Watching goes on until the single-race meeting crowns its winner, allowing up to 60
            // s.
            Jouer(() => Texte().Contains("CHAMPION : BOB"), 60);
            Assert.Contains("CHAMPIONNAT TERMINÉ", Texte());
            bob.Attendre(() => bob.Salon.Etat == EtatReunion.Terminee);
            carl.Client.Rejoindre(bob.Salon.Code);
            // A finished meeting refuses new entrants with a message naming its code.
            carl.Attendre(() => carl.Erreurs.Contains("La réunion " + bob.Salon.Code + " est terminée."));

            EnLigne.Commandes("clic RETOUR AU MENU");
            Jouer(() => SceneManager.GetActiveScene().name == "Menu");
            EnLigne.Commandes("clic JOUER EN LIGNE", "clic CLASSEMENT ET RECORDS");
            // The player standings rank the winner first, with the points of its engaged entry and
            // zero titles.
            Jouer(() => Texte().Contains("1.  <b>Bob</b>   " + bob.Salon.Engages[0].Points + " pts   ·   0 titre   ·   "), 20);
            LigneRecord record = SessionEnLigne.Instance.RecordsDeLaPiste.Single(r => r.Rang == 1);
            EnLigne.Commandes("clic LES RECORDS");
            Assert.Contains("RECORDS DE LA PISTE", Texte());
            // The track record line joins the track name, the 20 m distance, the formatted
            // reduction and the holder's pseudo.
            Assert.Contains("Grand-Bois, 20 m   <color=#F2C24F><b>" + Carriere.Reduction(record.Reduction) + "</b></color>   <b>" + record.Pseudo + "</b>", Texte());
        }

        [Fact]
        public void LaPartieClasseeDecompteSonDepartEtLaMachineRemplitLesPlaces()
        {
            using ServeurReunion serveur = Serveur(out int port);
            // With a wait of 3 the ranked start countdown has to show 1, 2 or 3.
            serveur.AttenteEntreCourses = 3;
            using var jeu = new JeuDemarre();
            EnLigne.Preparer("127.0.0.1:" + port);
            EnLigne.Commandes("clic PARTIE CLASSÉE");
            Jouer(() => Texte().Contains("CODE DE LA PARTIE :  "));
            SessionEnLigne s = SessionEnLigne.Instance;
            Assert.True(s.Salon.Classee);
            using var bob = new JoueurEssai(port, "Bob");
            // Ranked matchmaking puts the second player into the meeting that is waiting, with the
            // same code.
            bob.Client.Classee();
            bob.Attendre(() => bob.Salon != null);
            Assert.Equal(s.Salon.Code, bob.Salon.Code);
            Jouer(() => Texte().Contains("2 joueurs sont là"));
            string ecran = Texte();
            Assert.Matches("Partie classée : départ dans [1-3] s", ecran);
            Assert.Contains("VOTRE CHEVAL, TIRÉ AU SORT PAR LE SERVEUR", ecran);
            // A ranked game hides the launch, horse choice and ready buttons, since the server
            // draws the horses and starts alone.
            Assert.DoesNotContain("[LANCER LA RÉUNION]", ecran);
            Assert.DoesNotContain("[MON CHEVAL]", ecran);
            Assert.DoesNotContain("[JE SUIS PRÊT]", ecran);

            EnLigne.Jouer(bob, () => EnLigne.Course != null, 15);
            InfoCourse info = EnLigne.Course.InfoEnLigne;
            // The start list is always filled to 16 runners; only the two humans have a player id
            // above zero.
            Assert.Equal(16, info.Partants.Count);
            Assert.Equal(new[] { s.MonId, bob.Id }.OrderBy(i => i), info.Partants.Where(p => p.JoueurId > 0).Select(p => p.JoueurId).OrderBy(i => i));
            Assert.Equal(s.MonChevalTire.Nom, info.Partants.Single(p => p.JoueurId == s.MonId).Nom);

            // Celui qui part reste au classement de la partie ; la partie classée note ses joueurs.
            int parti = bob.Id;
            // The player leaving mid-meeting still has to keep an entry with a final place between
            // 1 and 16 when the meeting ends.
            bob.Dispose();
            Jouer(() => s.Salon.Etat == EtatReunion.Terminee, 60);
            Assert.False(s.Salon.Trouver(parti).Connecte);
            Assert.InRange(s.Salon.Trouver(parti).DernierePlace, 1, 16);
            s.DemanderListes();
            Jouer(() => s.ClassementJoueurs.Count == 2);
            // After one race each rated player shows one race and a rating between 0 and 100.
            Assert.All(s.ClassementJoueurs, c => Assert.True(c.Courses == 1 && c.Note >= 0 && c.Note <= 100));
        }

        [Fact]
        public void UnJoueurCoupeRetrouveSaPlaceEtCeluiQuiPartResteAuClassement()
        {
            var journal = new List<string>();
            using ServeurReunion serveur = Serveur(out int port, journal);
            using var jeu = new JeuDemarre();
            Lecteur.Trames(2);
            using var bob = new JoueurEssai(port, "Bob");
            SessionEnLigne s = EnLigne.ReunionLancee(port, bob);
            string code = s.Salon.Code;
            // Le même pseudo entre d'ailleurs : le serveur lui donne la place et coupe la liaison du jeu.
            using (var ailleurs = new JoueurEssai(port, "Alice"))
            {
                ailleurs.Client.Rejoindre(code);
                Jouer(() => s.Perdue);
            }
            Jouer(() => Texte().Contains("Connexion perdue. Reprise en cours… (essai 1)"));
            // Le retour dans l'application relance la reprise sans attendre.
            EnLigne.Commandes("pause", "reprise");
            Assert.Equal(2, s.EssaisReprise);
            Jouer(() => Note(journal, "Alice reprend sa place dans " + code));
            Jouer(() => !s.Perdue && EnLigne.Course != null && EnLigne.Course.Joueur.PiloteParLeJoueur);
            Assert.DoesNotContain("Connexion perdue", Texte());
            // After the recovery there is still only one entry for that pseudo, so the seat was
            // taken back and not duplicated.
            Assert.Single(s.Salon.Engages, e => e.Pseudo == "Alice");

            int parti = bob.Id;
            bob.Dispose();
            Jouer(() => !s.Salon.Trouver(parti).Connecte);
            // A player who left is still listed, marked as gone, up to 40 s later.
            Jouer(() => Texte().Contains("Bob  (parti)"), 40);
        }

        [Fact]
        public void UnCodeFauxUneReunionCompleteEtUnServeurInjoignableDonnentLeurMessage()
        {
            using ServeurReunion serveur = Serveur(out int port);
            // Un client d'une autre version du protocole est refusé, et sa liaison fermée.
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var ancienne = new Liaison(tcp);
            ancienne.Demarrer();
            ancienne.Envoyer(Protocole.Emballer(TypeMessage.Bonjour, w => { w.Write("Ancien"); w.Write(Protocole.Version - 1); }));
            Message refus = default;
            Jusqua(() => ancienne.Recus.TryDequeue(out refus));
            Assert.Equal(TypeMessage.Erreur, refus.Type);
            Assert.Contains("version", refus.Lecteur().ReadString(), StringComparison.OrdinalIgnoreCase);
            Jusqua(() => ancienne.Fermee);

            // A free port on another loopback address gives a server that cannot be reached, and
            // the menu shows its own message.
            int ferme = PortLibre();
            using var jeu = new JeuDemarre();
            EnLigne.Preparer("127.0.0.2:" + ferme);
            EnLigne.Commandes("clic JOUER EN LIGNE");
            Jouer(() => Texte().Contains("Serveur injoignable (127.0.0.2:" + ferme + "). Vérifiez l'adresse et votre connexion."));

            EnLigne.Commandes("clic SERVEUR", "clic 127.0.0.2:" + ferme);
            EnLigne.Commandes(Enumerable.Repeat("touche backspace", 16).Append("saisir 127.0.0.1:" + port).Append("clic FERMER").ToArray());
            // The code is typed in lower case; the error shows it in upper case.
            EnLigne.Commandes("clic CODE", "saisir zzzzz", "clic REJOINDRE");
            Jouer(() => Texte().Contains("Aucune réunion ne porte le code ZZZZZ."));

            var pleins = new List<JoueurEssai>();
            try
            {
                // JoueursMax clients fill one meeting. The message expected below says 16, the
                // limit it reports.
                for (int i = 0; i < Protocole.JoueursMax; i++) pleins.Add(new JoueurEssai(port, "Plein" + i));
                pleins[0].Client.Creer(1);
                pleins[0].Attendre(() => pleins[0].Salon != null);
                string code = pleins[0].Salon.Code;
                foreach (JoueurEssai j in pleins.Skip(1)) j.Client.Rejoindre(code);
                pleins[0].Attendre(() => pleins[0].Salon.Engages.Count == Protocole.JoueursMax);
                // Five backspaces clear the earlier five-letter code before the real one is typed.
                EnLigne.Commandes(new[] { "clic Champ CODE" }.Concat(Enumerable.Repeat("touche backspace", 5)).Append("saisir " + code).Append("clic REJOINDRE").ToArray());
                Jouer(() => Texte().Contains("La réunion " + code + " est complète : 16 joueurs au plus."));
            }
            finally { foreach (JoueurEssai j in pleins) j.Dispose(); }
        }
    }

    /// <summary>Un serveur de réunion joué à la main par le test, pour tenir chaque message du client.</summary>
    sealed class ServeurFactice : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener _ecoute = new TcpListener(IPAddress.Loopback, 0);
        public ServeurFactice() => _ecoute.Start();
        public int Port => ((IPEndPoint)_ecoute.LocalEndpoint).Port;

        /// <summary>La session du jeu ouverte sur ce serveur, saluée sous le numéro 7.</summary>
        public SessionEnLigne Ouvrir(out Liaison liaison)
        {
            // Two frames run before the session opens, and the first connection is accepted under
            // id 7.
            Lecteur.Trames(2);
            SessionEnLigne s = SessionEnLigne.Ouvrir("Alice", "127.0.0.1:" + Port);
            liaison = Accueillir(7);
            return s;
        }

        /// <summary>Accepte la prochaine connexion, lit son Bonjour et la salue sous ce numéro.</summary>
        public Liaison Accueillir(int id)
        {
            // The accept is started as a task and frames are played until it completes, instead of
            // blocking the thread.
            var tcp = _ecoute.AcceptTcpClientAsync();
            Jouer(() => tcp.IsCompleted);
            var liaison = new Liaison(tcp.Result);
            liaison.Demarrer();
            // The client's greeting is consumed before the welcome is sent, matching the order the
            // client expects.
            Lire(liaison, TypeMessage.Bonjour);
            Envoyer(liaison, TypeMessage.Bienvenue, w => w.Write(id));
            return liaison;
        }

        public static BinaryReader Lire(Liaison liaison, TypeMessage type)
        {
            Message m = default;
            // Messages of other types are dequeued and dropped until the wanted type arrives.
            Jouer(() => liaison.Recus.TryDequeue(out m) && m.Type == type);
            return m.Lecteur();
        }

        public static void Envoyer(Liaison liaison, TypeMessage type, Action<BinaryWriter> ecrire) => liaison.Envoyer(Protocole.Emballer(type, ecrire));

        /// <summary>
        /// Every lobby sent this way announces six races; only the code, state, race index and
        /// entrants vary.
        /// </summary>
        public static void Salon(Liaison liaison, string code, EtatReunion etat, int index, params Engage[] engages) =>
            Envoyer(liaison, TypeMessage.Salon, new InfoSalon { Code = code, Etat = etat, NombreCourses = 6, IndexCourse = index, Engages = engages.ToList() }.Ecrire);

        public void Dispose() => _ecoute.Stop();
    }

    /// <summary>Les règles sur lesquelles le client repose : les instants interpolés, la fenêtre de reprise, les pièces.</summary>
    [Collection("Lecteur")]
    public class EnLigneReglesTests
    {
        /// <summary>
        /// place is the last finishing place and dai marks a disqualification; both drive the coin
        /// payouts checked below.
        /// </summary>
        static Engage Alice(int id, int place = 0, bool dai = false) => new Engage { Id = id, Pseudo = "Alice", DernierePlace = place, DernierDisqualifie = dai };

        /// <summary>
        /// Each state carries only the server clock and the X of two runners, enough for the
        /// interpolation checks.
        /// </summary>
        static byte[] Instant(double horloge, float x1, float x2) => Protocole.Emballer(TypeMessage.Etat, new InstantCourse
        {
            Horloge = horloge, Phase = PhaseCourse.Course,
            Coureurs = new[] { new EtatCoureur { X = x1 }, new EtatCoureur { X = x2 } },
        }.Ecrire);

        [Fact]
        public void LesInstantsSAffichentUnPeuEnRetardInterpolesSaufUnSautQuiSeRecale()
        {
            using var faux = new ServeurFactice();
            using var jeu = new JeuDemarre();
            SessionEnLigne s = faux.Ouvrir(out Liaison l);
            ServeurFactice.Salon(l, "ABCDE", EtatReunion.Course, 0, Alice(7));
            ServeurFactice.Envoyer(l, TypeMessage.DebutCourse, new InfoCourse
            {
                NombreCourses = 1, Nom = "Prix d'essai", Hippodrome = "Grand-Bois", Distance = 1000, Graine = 5,
                Partants = { new PartantInfo { Numero = 1, Nom = "Un", JoueurId = 7 }, new PartantInfo { Numero = 2, Nom = "Deux" } },
            }.Ecrire);
            Jouer(() => EnLigne.Course != null);
            CourseJeu course = EnLigne.Course;
            Coureur un = course.LaCourse.Coureurs[0], deux = course.LaCourse.Coureurs[1];
            Assert.Same(un, course.Joueur);

            double avant = un.X;
            // Three states 0.1 s apart arrive together; the sleep lets them all land before frames
            // run.
            l.Envoyer(Instant(10.0, 100, 200).Concat(Instant(10.1, 101, 201)).Concat(Instant(10.2, 102, 202)).ToArray());
            Thread.Sleep(300);
            Jouer(() => un.X != avant);
            // 0,12 s derrière le plus récent : entre les deux premiers, aux huit dixièmes.
            Assert.Equal(100.8, un.X, 6);
            Assert.Equal(200.8, deux.X, 6);
            l.Envoyer(Instant(10.3, 103, 230));
            Jouer(() => deux.X > 202);
            // The second runner jumps by 28 in one state and snaps straight to 230, while the
            // first runner keeps moving smoothly between 102 and 103.
            Assert.Equal(230, deux.X, 6);
            Assert.InRange(un.X, 102, 103);
        }

        [Fact]
        public void UneCoupureRepartToutesLesCinqSecondesEtRenonceAuBoutDeDeuxMinutes()
        {
            using var faux = new ServeurFactice();
            using var jeu = new JeuDemarre();
            SessionEnLigne s = faux.Ouvrir(out Liaison l);
            ServeurFactice.Salon(l, "ABCDE", EtatReunion.Course, 0, Alice(7));
            Jouer(() => s.Salon != null);
            // Closing the fake link has to put the session into recovery with the loss message.
            l.Fermer();
            Jouer(() => s.Perdue);
            Assert.True(s.Reprise);
            Assert.Equal("Connexion perdue : reprise en cours…", s.Erreur);
            // After 1.4 s only the first attempt has been made, and after 0.2 s more the second
            // one has, so the second attempt comes between 1.4 and 1.6 s after the loss.
            Lecteur.Secondes(1.4f);
            Assert.Equal(1, s.EssaisReprise);
            Lecteur.Secondes(0.2f);
            Assert.Equal(2, s.EssaisReprise);
            // Le joueur assis revient à sa place.
            l = faux.Accueillir(9);
            // A seated player comes back with a join request carrying the meeting code.
            Assert.Equal("ABCDE", ServeurFactice.Lire(l, TypeMessage.Rejoindre).ReadString());
            ServeurFactice.Salon(l, "ABCDE", EtatReunion.Course, 0, Alice(9));
            Jouer(() => !s.Perdue);
            Assert.False(s.Reprise);
            Assert.Null(s.Erreur);

            // Le spectateur revient regarder ; sans réponse, la reprise renonce au bout de deux minutes.
            ServeurFactice.Salon(l, "ABCDE", EtatReunion.Course, 0, new Engage { Id = 3, Pseudo = "Bob" });
            // A lobby without the player's id makes the session a spectator, so the next recovery
            // sends a watch request instead.
            Jouer(() => s.Salon.Trouver(9) == null);
            l.Fermer();
            Jouer(() => s.Perdue);
            Lecteur.Secondes(1.6f);
            l = faux.Accueillir(10);
            Assert.Equal("ABCDE", ServeurFactice.Lire(l, TypeMessage.Regarder).ReadString());
            int essais = s.EssaisReprise;
            // One more attempt after 5 s matches the five-second retry.
            Lecteur.Secondes(5f);
            Assert.Equal(essais + 1, s.EssaisReprise);
            // After 1.6 + 5 + 105 = 111.6 s it is still recovering; after 10 s more (121.6 s) it
            // gives up with the link-cut message.
            Lecteur.Secondes(105f);
            Assert.True(s.Reprise);
            Lecteur.Secondes(10f);
            Assert.False(s.Reprise);
            Assert.Equal("La connexion au serveur de réunion est coupée.", s.Erreur);
        }

        [Fact]
        public void LesPiecesPaientVictoirePodiumChampionEtRecordUneSeuleFois()
        {
            using var faux = new ServeurFactice();
            using var jeu = new JeuDemarre();
            SessionEnLigne s = faux.Ouvrir(out Liaison l);
            var bob = new Engage { Id = 8, Pseudo = "Bob" };
            // Each call notes the coins and the lobby version, sends a lobby, waits for the
            // version to change and returns the coins gained.
            int Gain(string code, EtatReunion etat, int index, params Engage[] engages)
            {
                int pieces = Carriere.Donnees.pieces, version = s.VersionSalon;
                ServeurFactice.Salon(l, code, etat, index, engages);
                Jouer(() => s.VersionSalon != version);
                return Carriere.Donnees.pieces - pieces;
            }
            Assert.Equal(0, Gain("ABCDE", EtatReunion.Course, 0, Alice(7), bob));
            // A first place at a new race index pays 25; the same index sent again pays nothing.
            Assert.Equal(25, Gain("ABCDE", EtatReunion.EntreCourses, 1, Alice(7, 1), bob));
            Assert.Equal(0, Gain("ABCDE", EtatReunion.EntreCourses, 1, Alice(7, 1), bob));
            // Third place pays 8, a first place with a disqualification pays nothing, and fourth
            // pays nothing.
            Assert.Equal(8, Gain("ABCDE", EtatReunion.EntreCourses, 2, Alice(7, 3), bob));
            Assert.Equal(0, Gain("ABCDE", EtatReunion.EntreCourses, 3, Alice(7, 1, true), bob));
            Assert.Equal(0, Gain("ABCDE", EtatReunion.EntreCourses, 4, bob, Alice(7, 4)));
            // In a finished meeting with another player, being listed first pays 50.
            Assert.Equal(50, Gain("ABCDE", EtatReunion.Terminee, 5, Alice(7, 4), bob));
            // Seul dans sa réunion, le premier n'est pas champion.
            Assert.Equal(0, Gain("FGHJK", EtatReunion.Course, 0, Alice(7)));
            // Alone in a finished meeting, only the win pays (25), without the 50.
            Assert.Equal(25, Gain("FGHJK", EtatReunion.Terminee, 1, Alice(7, 1)));

            int avant = Carriere.Donnees.pieces;
            // Of two record announcements, only the one naming the exact pseudo pays 30; a pseudo
            // that merely starts the same way does not.
            foreach (string pseudo in new[] { "Alicia", "Alice" })
                ServeurFactice.Envoyer(l, TypeMessage.Annonce, w => { w.Write("Record de la piste ! " + pseudo + " et Crin en 1'12\"0 sur Grand-Bois, 20 m."); w.Write(false); });
            Jouer(() => s.Annonces.Count == 2);
            Assert.Equal(avant + 30, Carriere.Donnees.pieces);
        }
    }

    /// <summary>Le pilote automatique : deux programmes lancés avec -reunion-auto jouent une réunion seuls.</summary>
    public class PiloteAutomatiqueTests
    {
        [Fact]
        public void LePiloteHebergeOuRejointParLeCodeJoueLaReunionEcritSonJournalEtSesCapturesPuisQuitte()
        {
            int port = PortLibre();
            // A random six-character suffix keeps the pseudos and output files of each run apart,
            // so the cleanup below removes only this run's files.
            string suffixe = Guid.NewGuid().ToString("N").Substring(0, 6), a = "A" + suffixe, b = "B" + suffixe;
            string dossier = AppContext.BaseDirectory;
            try
            {
                // The host creates a one-race meeting with a test distance of 10; its output is
                // scanned for a five-character code, for up to 30 s or until it exits.
                using var hote = new ProgrammeLance("-reunion-auto", "creer:1", "-pseudo", a, "-adresse", "localhost:" + port, "-distance-test", "10");
                string code = null;
                Jusqua(() => (code = hote.Lignes.Select(ligne => System.Text.RegularExpressions.Regex.Match(ligne, "réunion ([A-Z0-9]{5}) : Salon"))
                    .Where(m => m.Success).Select(m => m.Groups[1].Value).FirstOrDefault()) != null || hote.Processus.HasExited, 30);
                // The guest joins by the code read from the host's output.
                using var invite = new ProgrammeLance("-reunion-auto", code, "-pseudo", b, "-adresse", "127.0.0.1:" + port);
                Assert.True(hote.Processus.WaitForExit(120000), string.Join("\n", hote.Lignes));
                Assert.True(invite.Processus.WaitForExit(30000), string.Join("\n", invite.Lignes));
                // Both processes must exit on their own with code 0 within 120 s and 30 s
                // respectively.
                Assert.Equal(0, hote.Processus.ExitCode);
                Assert.Equal(0, invite.Processus.ExitCode);
                foreach (string pseudo in new[] { a, b })
                {
                    // Each pilot writes a log recording the finished meeting with two players and
                    // ending on the test's end line, plus an end-of-meeting capture.
                    string journal = File.ReadAllText(Path.Combine(dossier, "reunion-" + pseudo + ".txt"));
                    Assert.Contains("réunion " + code + " : Terminee, 2 joueur(s)", journal);
                    Assert.EndsWith("fin de l'essai\n", journal);
                    Assert.True(File.Exists(Path.Combine(dossier, "capture-" + pseudo + "-fin-de-reunion.png")));
                }
                // Only the host writes a lobby capture.
                Assert.True(File.Exists(Path.Combine(dossier, "capture-" + a + "-salon.png")));
            }
            finally
            {
                // Every file carrying the suffix is deleted, even when an assertion fails.
                foreach (string f in Directory.GetFiles(dossier, "*" + suffixe + "*")) File.Delete(f);
            }
        }
    }
}
