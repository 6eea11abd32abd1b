using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanmeRex.Jeu;
using LanmeRex.Reseau;
using ServeurCompte;
using UnityEngine;
using Xunit;

namespace LanmeRex.Tests
{
    /// <summary>
    /// Le compte du joueur par CompteJoueur, appelé comme le jeu l'appelle (Lancer, puis les trames du
    /// lecteur), contre le stand-in du service lancé dans ce processus. Chaque appareil a son dossier de
    /// données ; deux comptes, ce sont deux appareils.
    /// </summary>
    [Collection("Lecteur")]
    public sealed class CompteJoueurTests : IDisposable
    {
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-compte-" + Guid.NewGuid().ToString("N"));
        readonly int _port;
        ServiceCompte _service;
        DateTime _maintenant = new DateTime(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        string _appareil;
        int _changements;

        public CompteJoueurTests()
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            _port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Service();
            CompteJoueur.Adresse = "http://127.0.0.1:" + _port + "/";
            CompteJoueur.Change += Compter;
            Lecteur.DeclarerScene("Menu", () => { });
            Sur("a");
        }

        public void Dispose()
        {
            CompteJoueur.Change -= Compter;
            Carriere.SansEnregistrement = false;
            Lecteur.Quitter();
            _service.Arreter();
            Directory.Delete(_donnees, true);
        }

        void Compter() => _changements++;

        void Service()
        {
            _service = new ServiceCompte { Horloge = () => _maintenant };
            _service.Demarrer(_port);
        }

        /// <summary>Le jeu démarre sur cet appareil, et le menu rouvre le compte qui y est gardé.</summary>
        void Sur(string appareil)
        {
            if (_appareil != null) Lecteur.Quitter();
            _appareil = appareil;
            Lecteur.DossierDonnees = Path.Combine(_donnees, appareil);
            Lecteur.Demarrer(new[] { "-batchmode" }, typeof(CompteJoueur).Assembly);
            CompteJoueur.Ouvrir();
        }

        long Creer(string appareil, string pseudo, string pays = "FR")
        {
            Sur(appareil);
            Assert.Null(Appeler(r => CompteJoueur.Creer(pseudo, pays, r)));
            return CompteJoueur.Id;
        }

        /// <summary>Lance l'appel comme le menu, joue les trames jusqu'à son rappel et rend l'erreur.</summary>
        static string Appeler(Func<Action<string>, IEnumerator> appel)
        {
            bool fini = false;
            string erreur = null;
            CompteJoueur.Lancer(appel(e => { erreur = e; fini = true; }));
            Jusqua(() => fini);
            return erreur;
        }

        /// <summary>Pour les appels sans rappel : les trames jouent jusqu'à la réponse, qui change le profil.</summary>
        void Changement(Action appel)
        {
            int avant = _changements;
            appel();
            Jusqua(() => _changements > avant);
        }

        internal static void Jusqua(Func<bool> condition)
        {
            DateTime limite = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < limite, "pas de réponse du service");
                Lecteur.Trames(1);
                Thread.Sleep(2);
            }
        }

        [Fact]
        public void UnCompteSeCreeChangeDePseudoEtSeRouvreAuDemarrageSuivant()
        {
            long id = Creer("a", "Alice");
            Assert.True(CompteJoueur.APseudo);
            Assert.Equal("Alice", CompteJoueur.Pseudo);
            Assert.Equal(1, CompteJoueur.Niveau);
            Assert.Equal(5, CompteJoueur.Placement);
            Assert.Null(Appeler(r => CompteJoueur.ChangerPseudo("Alicia", r)));
            Assert.Equal("Alicia", CompteJoueur.Pseudo);

            Sur("neuf");
            Assert.False(CompteJoueur.APseudo);
            Sur("a");
            Assert.Equal(id, CompteJoueur.Id);
            Assert.Equal("Alicia", CompteJoueur.Pseudo);
            Changement(() => CompteJoueur.Lancer(CompteJoueur.Rafraichir()));
            Assert.True(CompteJoueur.Connecte);
            Assert.Equal(100, CompteJoueur.Marche);
        }

        [Fact]
        public void UneCourseSoloEtLaCarriereFontLeProfil()
        {
            Creer("a", "Bruno");
            Changement(() => CompteJoueur.EnvoyerSolo("GrandBois", 2850, 10, 1, 201.5, 0, 6, false));
            // 50 pour la victoire, 60 et 100 pour les défis du jour faits (course de fond, victoire),
            // 50 et 100 pour les succès de la première course et de la première victoire.
            Assert.Equal(360, CompteJoueur.Xp);
            Assert.Equal(3, CompteJoueur.Niveau);
            Assert.Equal(60, CompteJoueur.Acquis);

            Carriere.InscrireResultat(1, false, 70.5, 100000);
            Carriere.Enregistrer();
            Assert.True(Carriere.ARenvoyer);
            Assert.Null(Appeler(CompteJoueur.SynchroniserCarriere));
            Assert.False(Carriere.ARenvoyer);
            Assert.Equal(Carriere.Donnees.victoires, CompteJoueur.Victoires);
            Carriere.InscrireResultat(5, false, 73.0, 100000);
            Carriere.Enregistrer();
            Assert.Null(Appeler(CompteJoueur.EnvoyerCarriere));
            Assert.Equal(Carriere.Donnees.courses, CompteJoueur.Courses);
            Assert.Equal(100.0 * Carriere.Donnees.victoires / Carriere.Donnees.courses, CompteJoueur.TauxVictoire, 6);
            Assert.Equal(Carriere.Donnees.meilleureReduction, CompteJoueur.MeilleureReduction, 3);
        }

        [Fact]
        public void DeuxAmisSeDemandentSAcceptentSInvitentPuisSeQuittent()
        {
            long alice = Creer("a", "Alice");
            long bruno = Creer("b", "Bruno");
            Assert.Null(Appeler(r => CompteJoueur.DemanderAmi("alice", r)));
            Assert.Equal("demande-envoyee", Assert.Single(CompteJoueur.Amis).Lien);

            Sur("a");
            Assert.Null(Appeler(CompteJoueur.ChargerAmis));
            Assert.Equal(1, CompteJoueur.DemandesEnAttente);
            CompteJoueur.Ami demande = Assert.Single(CompteJoueur.Amis);
            Assert.Equal(("Bruno", "demande-recue"), (demande.Pseudo, demande.Lien));
            Assert.Null(Appeler(r => CompteJoueur.RepondreAmi(bruno, true, r)));
            Assert.Equal("ami", Assert.Single(CompteJoueur.Amis).Lien);
            Assert.Equal(0, CompteJoueur.DemandesEnAttente);
            Assert.Null(Appeler(r => CompteJoueur.InviterAmi(bruno, "KX7PQ", r)));

            Sur("b");
            Assert.Null(Appeler(CompteJoueur.ChargerAmis));
            CompteJoueur.InvitationAmi invitation = Assert.Single(CompteJoueur.InvitationsRecues);
            Assert.Equal(("Alice", "KX7PQ"), (invitation.Pseudo, invitation.Code));
            Assert.True(Assert.Single(CompteJoueur.Amis).EnLigne);
            Assert.Null(Appeler(r => CompteJoueur.RetirerAmi(alice, r)));
            Assert.Empty(CompteJoueur.Amis);

            Sur("a");
            Assert.Null(Appeler(CompteJoueur.ChargerAmis));
            Assert.Empty(CompteJoueur.Amis);
        }

        [Fact]
        public void LeClasseRangeParNoteEnDivisionsEtLeBilanDeSaisonSeLitUneFois()
        {
            long alice = Creer("a", "Alice", "FR");
            long bruno = Creer("b", "Bruno", "BE");
            // Cinq réunions publiques, les cinq courses de placement : Alice gagne chaque fois.
            for (int i = 0; i < 5; i++) _service.ReunionPublique(alice, bruno);

            Sur("a");
            Assert.Null(Appeler(r => CompteJoueur.ChargerClassement("", r)));
            Assert.Equal(new[] { "Alice", "Bruno" }, CompteJoueur.Tableau.Select(l => l.Pseudo));
            Assert.Equal((0, 1050, 1, 5), (CompteJoueur.Placement, CompteJoueur.Note, CompteJoueur.Rang, CompteJoueur.CoursesClassees));
            Assert.Equal(CompteJoueur.NomDeDivision(CompteJoueur.Division), CompteJoueur.DivisionNom);
            Assert.InRange(CompteJoueur.Note, CompteJoueur.SeuilDeDivision(CompteJoueur.Division), CompteJoueur.SeuilDeDivision(CompteJoueur.Division + 1) - 1);
            Assert.Equal(CompteJoueur.NomDeDivision(1), CompteJoueur.Tableau[1].DivisionNom);
            Assert.Null(Appeler(r => CompteJoueur.ChargerClassement("pays", r)));
            Assert.Equal("Alice", Assert.Single(CompteJoueur.Tableau).Pseudo);

            // Le mois suivant : une nouvelle saison, et le bilan de la précédente.
            _maintenant = _maintenant.AddMonths(1);
            Assert.Null(Appeler(r => CompteJoueur.ChargerClassement("", r)));
            Assert.Equal("2025-04", CompteJoueur.SaisonTableau);
            Assert.Empty(CompteJoueur.Tableau);
            CompteJoueur.BilanSaison bilan = CompteJoueur.Bilan;
            Assert.Equal(("2025-03", 1, "Placement", 1, 1050, 5), (bilan.Saison, bilan.Mouvement, bilan.DivisionAvant, bilan.Rang, bilan.Note, bilan.Courses));
            Assert.Null(Appeler(CompteJoueur.MarquerBilanLu));
            Assert.Null(CompteJoueur.Bilan);
            Assert.Null(Appeler(CompteJoueur.ChargerSaisons));
            Assert.Equal(("2025-03", 1), (CompteJoueur.Saisons[0].Saison, CompteJoueur.Saisons[0].Rang));
        }

        [Fact]
        public void UneEcurieSeFondeAccueilleSurDemandePromeutExclutEtGardeSonPatron()
        {
            long alice = Creer("a", "Alice");
            long bruno = Creer("b", "Bruno");
            Sur("a");
            Assert.Null(Appeler(r => CompteJoueur.CreerEcurie("Les Rapides", "rap", "", false, r)));
            Assert.Equal(("patron", "RAP"), (CompteJoueur.MonEcurie.MonRole, CompteJoueur.EcurieTag));

            Sur("b");
            Assert.Null(Appeler(r => CompteJoueur.ChargerEcuries("rapi", r)));
            CompteJoueur.LigneEcurie ligne = Assert.Single(CompteJoueur.Ecuries);
            Assert.False(ligne.Ouverte);
            Assert.Null(Appeler(r => CompteJoueur.RejoindreEcurie(ligne.Id, r)));
            Assert.Null(CompteJoueur.MonEcurie);

            Sur("a");
            Assert.Null(Appeler(CompteJoueur.ChargerMonEcurie));
            Assert.Equal(bruno, Assert.Single(CompteJoueur.MonEcurie.Demandes).Id);
            Assert.Null(Appeler(r => CompteJoueur.RepondreEcurie(bruno, true, r)));
            Assert.Equal(2, CompteJoueur.MonEcurie.Membres.Count);
            Assert.Null(Appeler(r => CompteJoueur.ActionMembreEcurie(bruno, "promouvoir", r)));
            Assert.True(CompteJoueur.MonEcurie.Membres.Single(m => m.Id == bruno).EstSecond);
            Assert.Null(Appeler(r => CompteJoueur.ReglagesEcurie("Toujours devant", true, r)));
            Assert.Equal(("Toujours devant", true), (CompteJoueur.MonEcurie.Devise, CompteJoueur.MonEcurie.Ouverte));
            Assert.Equal("patron-doit-passer-la-main", Appeler(CompteJoueur.QuitterEcurie));
            Assert.Equal(2, CompteJoueur.MonEcurie.Membres.Count);
            Assert.Null(Appeler(r => CompteJoueur.ActionMembreEcurie(bruno, "exclure", r)));
            Assert.Equal(alice, Assert.Single(CompteJoueur.MonEcurie.Membres).Id);

            Sur("b");
            Assert.Null(Appeler(CompteJoueur.ChargerMonEcurie));
            Assert.Null(CompteJoueur.MonEcurie);
            Assert.Equal(0, CompteJoueur.EcurieId);
            Sur("a");
            Assert.Null(Appeler(CompteJoueur.QuitterEcurie));
            Assert.Null(CompteJoueur.MonEcurie);
        }

        [Fact]
        public void LesDefisLesSuccesLePassEtLesEvenementsSuiventLesCourses()
        {
            long id = Creer("a", "Chloe");
            for (int i = 0; i < 3; i++) Changement(() => CompteJoueur.EnvoyerSolo("GrandBois", 2850, 12, 1, 200, 0, 3, false));
            Assert.Null(Appeler(CompteJoueur.ChargerDefis));
            Assert.Equal("2025-03-10", CompteJoueur.JourDesDefis);
            Assert.Equal(3, CompteJoueur.DefisDuJour.Count);
            Assert.All(CompteJoueur.DefisDuJour, d => Assert.True(d.Fait && d.Avance == d.Cible));
            Assert.Equal(new[] { "Première course", "Première victoire" }, CompteJoueur.MesSucces.Where(s => s.Obtenu).Select(s => s.Titre));

            // 150 points de courses et 220 de défis : le premier palier (250) et 120 vers le deuxième.
            Assert.Null(Appeler(CompteJoueur.ChargerPass));
            Assert.Equal((1, 120, "2025-03"), (CompteJoueur.PassPalier, CompteJoueur.PassDansLePalier, CompteJoueur.PassSaison));
            Assert.Equal(new[] { true, false }, CompteJoueur.PassListe.Take(2).Select(p => p.Atteint));
            Assert.False(CompteJoueur.PassPrestige || CompteJoueur.PassEncaissementOuvert);
            Assert.Null(Appeler(r => CompteJoueur.RecupererPalier(1, false, r)));
            Assert.True(CompteJoueur.PassListe[0].Libre.Pris);
            Assert.Equal(1, CompteJoueur.Jetons);
            Assert.Equal("deja-pris", Appeler(r => CompteJoueur.RecupererPalier(1, false, r)));
            Assert.Equal("prestige-pas-ouvert", Appeler(r => CompteJoueur.RecupererPalier(1, true, r)));
            Assert.Equal("palier-pas-atteint", Appeler(r => CompteJoueur.RecupererPalier(2, false, r)));

            // Le jeton se change en pièces.
            int pieces = CompteJoueur.Pieces;
            Assert.Null(Appeler(r => CompteJoueur.ChangerDesJetons(1, r)));
            Assert.Equal((0, pieces + CompteJoueur.PiecesParJeton), (CompteJoueur.Jetons, CompteJoueur.Pieces));

            // Seul l'appel de l'essai ouvre la voie prestige (aucun paiement n'existe).
            _service.OuvrirPrestige(id);
            Assert.Null(Appeler(r => CompteJoueur.RecupererPalier(1, true, r)));
            Assert.True(CompteJoueur.PassPrestige && CompteJoueur.PassListe[0].Prestige.Pris);

            _service.ReunionPublique(id);
            Assert.Null(Appeler(CompteJoueur.ChargerEvenements));
            CompteJoueur.Evenement championnat = CompteJoueur.Evenements[0];
            Assert.Equal((1, 10), (championnat.MonRang, championnat.MesPoints));
            Assert.Equal(id, Assert.Single(championnat.Lignes).Joueur);
        }

        [Fact]
        public void LaBoutiqueReprendLAppareilVendDonneLaPieceDuJourEtPaieLaReclame()
        {
            Creer("a", "Denis");
            Assert.Null(Appeler(CompteJoueur.ChargerBoutique));
            Assert.False(CompteJoueur.BoutiqueReprise);
            Assert.Null(Appeler(r => CompteJoueur.RepriseBoutique(300, 2, new[] { "confettis" }, r)));
            Assert.Equal((true, 300, 2), (CompteJoueur.BoutiqueReprise, CompteJoueur.Pieces, CompteJoueur.Entrainement));
            Assert.NotNull(Appeler(r => CompteJoueur.RepriseBoutique(300, 2, new string[0], r)));
            Assert.Equal(300, CompteJoueur.Pieces);

            Assert.Null(Appeler(r => CompteJoueur.AcheterArticle("couleurs-metal", r)));
            Assert.Null(Appeler(r => CompteJoueur.AcheterArticle("entrainement", r)));
            Assert.Equal((70, 3), (CompteJoueur.Pieces, CompteJoueur.Entrainement));
            Assert.Equal(new[] { "confettis", "couleurs-metal" }, CompteJoueur.Articles.Select(a => a.Code).OrderBy(c => c));
            Assert.Equal("Il vous manque 50 pièces.", Appeler(r => CompteJoueur.AcheterArticle("entrainement", r)));

            Assert.Null(Appeler(CompteJoueur.RegarderLeCadeau));
            Assert.Equal((true, 20), (CompteJoueur.CadeauAPrendre, CompteJoueur.CadeauAttendu));
            Assert.Null(Appeler(CompteJoueur.PrendreLeCadeau));
            Assert.NotNull(Appeler(CompteJoueur.PrendreLeCadeau));
            Assert.Equal((false, 90), (CompteJoueur.CadeauAPrendre, CompteJoueur.Pieces));

            Assert.Null(Appeler(CompteJoueur.ChargerPub));
            Assert.Equal((true, 5), (CompteJoueur.PubOuverte, CompteJoueur.PubReste));
            Assert.Null(Appeler(CompteJoueur.RecompensePub));
            Assert.Equal((90 + CompteJoueur.PubPieces, 4), (CompteJoueur.Pieces, CompteJoueur.PubReste));
        }

        [Fact]
        public void UnRefusDuServiceArriveTelQuelEtLEtatReste()
        {
            long bruno = Creer("b", "Bruno");
            Creer("a", "Alice");
            Assert.Null(Appeler(r => CompteJoueur.DemanderAmi("Bruno", r)));
            Assert.Equal("Aucun joueur ne porte ce pseudo.", Appeler(r => CompteJoueur.DemanderAmi("Personne", r)));
            Assert.Equal("Ce pseudo est déjà pris.", Appeler(r => CompteJoueur.ChangerPseudo("bruno", r)));
            Assert.Equal("Alice", CompteJoueur.Pseudo);
            Assert.Equal(bruno, Assert.Single(CompteJoueur.Amis).Id);
        }

        [Fact]
        public void UnServiceInjoignableDonneUnTexteSansExceptionEtLeCompteReste()
        {
            Creer("a", "Alice");
            _service.Arreter();
            Assert.False(string.IsNullOrEmpty(Appeler(CompteJoueur.ChargerAmis)));
            Assert.False(CompteJoueur.Connecte);
            Assert.Equal((true, "Alice"), (CompteJoueur.APseudo, CompteJoueur.Pseudo));
        }

        [Fact]
        public void SansCompteRienNePartEtUneMesureNEnvoiePasSaCourse()
        {
            Assert.Equal("Créez d'abord votre compte depuis MON PROFIL.", Appeler(CompteJoueur.ChargerAmis));
            Creer("a", "Alice");
            Carriere.SansEnregistrement = true;
            CompteJoueur.EnvoyerSolo("GrandBois", 2100, 10, 1, 150, 0, 2, false);
            Lecteur.Trames(10);
            Carriere.SansEnregistrement = false;
            Changement(() => CompteJoueur.Lancer(CompteJoueur.Rafraichir()));
            Assert.Equal(0, CompteJoueur.Xp);
        }

        [Fact]
        public void UnCompteQueLeServiceNeConnaitPlusEstOublie()
        {
            Creer("a", "Alice");
            _service.Arreter();
            Service();
            Assert.StartsWith("Compte inconnu", Appeler(CompteJoueur.ChargerAmis));
            Assert.False(CompteJoueur.APseudo);
            Sur("a");
            Assert.False(CompteJoueur.APseudo);
        }
    }
}
