/*
 * Drives the player account through CompteJoueur as the game calls it, against a ServiceCompte
 * started in this process on a free port. Each device name gets its own data folder, so one
 * account per folder. The constructor starts the service, points CompteJoueur.Adresse at it,
 * counts Change events and opens device "a". Sur restarts the Lecteur on a device folder and
 * reopens the account kept there. Appeler waits for a coroutine's callback and returns its error
 * text, while Changement waits for a Change event instead. Dispose undoes the static hooks,
 * because CompteJoueur and Lecteur are static and shared across the "Lecteur" collection.
 */
using System;
using System.Collections;
using System.IO;
using LanmeRex.Jeu;
using LanmeRex.Reseau;
using ServeurCompte;
using UnityEngine;
using Xunit;
using static LanmeRex.Tests.Aides;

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
        /// <summary>
        /// The service receives a lambda over this field, so its clock follows any later assignment
        /// rather than a value captured at start.
        /// </summary>
        DateTime _maintenant = new DateTime(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        string _appareil;
        /// <summary>
        /// Incremented on each Change event; Changement compares against it to know that a response
        /// has landed.
        /// </summary>
        int _changements;

        public CompteJoueurTests()
        {
            _port = PortLibre();
            Service();
            CompteJoueur.Adresse = "http://127.0.0.1:" + _port + "/";
            // Removed in Dispose; otherwise later tests in the same collection would keep
            // incrementing a disposed instance.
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
            // After Arreter, the same port is reused by a new service, which no longer knows
            // earlier accounts, as UnCompteQueLeServiceNeConnaitPlusEstOublie relies on.
            _service.Demarrer(_port);
        }

        /// <summary>Le jeu démarre sur cet appareil, et le menu rouvre le compte qui y est gardé.</summary>
        void Sur(string appareil)
        {
            // _appareil is null before the first Sur, so the Lecteur is only quit once it has been
            // started.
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
            // The callback sets both the error and the flag, so the returned text is exactly what
            // the call reported, null on success.
            CompteJoueur.Lancer(appel(e => { erreur = e; fini = true; }));
            Jouer(() => fini);
            return erreur;
        }

        /// <summary>Pour les appels sans rappel : les trames jouent jusqu'à la réponse, qui change le profil.</summary>
        void Changement(Action appel)
        {
            // Read before the call, so a Change raised during the call itself still ends the wait.
            int avant = _changements;
            appel();
            Jouer(() => _changements > avant);
        }

        [Fact]
        public void UnRefusDuServiceArriveTelQuelEtLEtatReste()
        {
            long bruno = Creer("b", "Bruno");
            Creer("a", "Alice");
            Assert.Null(Appeler(r => CompteJoueur.DemanderAmi("Bruno", r)));
            Assert.Equal("Aucun joueur ne porte ce pseudo.", Appeler(r => CompteJoueur.DemanderAmi("Personne", r)));
            // The rename is refused for "bruno" while the account is named "Bruno", so the service
            // compares pseudos regardless of case; its message arrives unchanged and Alice's
            // pseudo stays.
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
            // With SansEnregistrement set, the solo result must not reach the service: ten frames
            // give any request time to go out, and the later refresh must still read Xp 0.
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
            // A fresh service on the same port does not know the stored id, so the client must
            // forget the account, and reopening device a shows that this was written to disk.
            Service();
            Assert.StartsWith("Compte inconnu", Appeler(CompteJoueur.ChargerAmis));
            Assert.False(CompteJoueur.APseudo);
            Sur("a");
            Assert.False(CompteJoueur.APseudo);
        }
    }
}
