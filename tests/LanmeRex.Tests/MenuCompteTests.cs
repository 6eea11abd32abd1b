using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeRex.Jeu;
using LanmeRex.Lanceur;
using LanmeRex.Reseau;
using ServeurCompte;
using UnityEngine;
using Xunit;
using static LanmeRex.Tests.Aides;

namespace LanmeRex.Tests
{
    /// <summary>
    /// Les écrans du compte, des amis et de la boutique dans le menu tel que le programme le bâtit
    /// (la scène « Menu » du lanceur), contre le stand-in du service lancé dans ce processus. Chaque
    /// appareil a son dossier de données ; deux joueurs, ce sont deux appareils l'un après l'autre.
    /// </summary>
    [Collection("Lecteur")]
    public sealed class MenuCompteTests : IDisposable
    {
        readonly string _donnees = Path.Combine(Path.GetTempPath(), "lanmerex-menu-compte-" + Guid.NewGuid().ToString("N"));
        readonly ServiceCompte _service;
        DateTime _maintenant = new DateTime(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);

        public MenuCompteTests()
        {
            int port = PortLibre();
            _service = new ServiceCompte { Horloge = () => _maintenant };
            _service.Demarrer(port);
            CompteJoueur.Adresse = "http://127.0.0.1:" + port + "/";
            Lecteur.DeclarerScene("Menu", Scenes.Menu);
            Lecteur.DeclarerScene("Course", Scenes.Course);
        }

        public void Dispose()
        {
            Lecteur.Quitter();
            _service.Arreter();
            Directory.Delete(_donnees, true);
        }

        /// <summary>
        /// Joue l'action, puis les trames jusqu'à ce que le service ait rendu autant de réponses : plus
        /// rien d'ancien en route, qui reviendrait après la réponse suivante.
        /// </summary>
        static void Reponses(int nombre, Action action)
        {
            int recues = 0;
            Action compter = () => recues++;
            CompteJoueur.Change += compter;
            try
            {
                action();
                Jouer(() => recues >= nombre);
            }
            finally { CompteJoueur.Change -= compter; }
        }

        /// <summary>
        /// Le programme démarre sur cet appareil : le menu s'ouvre avec le compte qui y est gardé. Avec un
        /// compte, il demande au service la réclame, la boutique, le profil, la pièce du jour et les amis.
        /// </summary>
        void Sur(string appareil, int reponses = 0) => Reponses(reponses, () =>
        {
            Lecteur.Quitter();
            Lecteur.DossierDonnees = Path.Combine(_donnees, appareil);
            Lecteur.Demarrer(new string[0], typeof(MenuPrincipal).Assembly);
            Lecteur.Trames(2);
        });

        /// <summary>Un compte fait sur cet appareil sans passer par l'écran (celui du profil a son essai) ; le menu demande aussitôt les amis.</summary>
        long Compte(string appareil, string pseudo, string pays = "FR")
        {
            Sur(appareil);
            Creer(pseudo, pays);
            return CompteJoueur.Id;
        }

        static void Creer(string pseudo, string pays) => Reponses(2, () => CompteJoueur.Lancer(CompteJoueur.Creer(pseudo, pays, Assert.Null)));

        /// <summary>Une commande de la console, qui ne doit rien refuser.</summary>
        static void Console(string ligne)
        {
            TextWriter avant = System.Console.Error;
            var erreurs = new StringWriter();
            System.Console.SetError(erreurs);
            try { Lecteur.Commander(ligne); }
            finally { System.Console.SetError(avant); }
            Assert.Equal("", erreurs.ToString());
            Lecteur.Trames(1);
        }

        static void Clic(string libelle, int reponses = 0) => Reponses(reponses, () => Console("clic " + libelle));

        /// <summary>Le champ prend le clavier, se vide, puis reçoit le texte.</summary>
        static void Saisir(string champ, string texte)
        {
            Clic(champ);
            for (int i = 0; i < 24; i++) { Console("touche backspace"); Lecteur.Trames(1); }
            Console("saisir " + texte);
        }

        /// <summary>Les trames jouent jusqu'à ce que le service ait répondu et que l'écran le montre.</summary>
        static List<string> Attendre(string ligne)
        {
            List<string> ecran = null;
            Jouer(() => (ecran = Ecran()).Contains(ligne));
            return ecran;
        }

        /// <summary>Des courses solo gagnées, envoyées comme la fin d'une course les envoie.</summary>
        static void Victoires(int nombre) => Reponses(nombre, () =>
        {
            for (int i = 0; i < nombre; i++) CompteJoueur.EnvoyerSolo("GrandBois", 2850, 12, 1, 200, 0, 3, false);
        });

        /// <summary>Une tuile de l'accueil que le menu bâtit mais y laisse cachée : son bouton, tel qu'il est branché.</summary>
        static void TuileCachee(string nom, int reponses) => Reponses(reponses, () =>
        {
            var menu = UnityEngine.Object.FindFirstObjectByType<MenuPrincipal>();
            UnityEngine.UI.Button tuile = menu.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(b => b.name == nom);
            Assert.False(tuile.gameObject.activeSelf);
            tuile.onClick.Invoke();
            Lecteur.Trames(1);
        });

        [Fact]
        public void LeBandeauOuvreLeProfilOuLeCompteSeCreeChangeDePseudoEtResteAuDemarrageSuivant()
        {
            Sur("a");
            Assert.Contains("[CRÉER MON COMPTE]", Ecran());
            Clic("Joueur");
            Assert.Contains("Pas encore de compte", Ecran());
            Clic("CRÉER MON COMPTE");
            Attendre("Le pseudo fait de 3 à 18 caractères.");
            Assert.Contains("Pas encore de compte", Ecran());

            Saisir("Champ Votre pseudo", "Alice");
            Clic("CRÉER MON COMPTE", 2);
            List<string> ecran = Attendre("Compte créé. Bonne chance !");
            Assert.Contains("Alice", ecran);
            Assert.Contains("NIVEAU 1", ecran);
            Assert.Contains("0 / 100 points d'expérience — total 0", ecran);
            Assert.Contains("Taux de victoire : 0 % / Classé : encore 5 courses de placement en réunion publique / Écurie : aucune pour le moment", ecran);
            Assert.Contains("[CHANGER DE PSEUDO]", ecran);

            Saisir("Champ Votre pseudo", "Alicia");
            Clic("CHANGER DE PSEUDO", 1);
            Assert.Contains("Alicia", Attendre("Pseudo changé."));

            Sur("a", 5);
            Assert.Contains("[Alicia   ·   NIV. 1]", Ecran());
            Clic("Alicia   ·   NIV. 1", 1);
            Assert.Contains("[CHANGER DE PSEUDO]", Attendre("Alicia"));
        }

        [Fact]
        public void UnAmiSeDemandeSAccepteSInviteDansLaReunionVoitLInvitationPuisSeRetire()
        {
            Compte("a", "Alice");
            // La réunion se tient sur cet appareil : l'adresse est posée avant que l'écran en ligne s'ouvre.
            SessionEnLigne.AdresseMemorisee = "localhost:" + PortLibre();
            Compte("b", "Bruno");
            Clic("Joueur", 1);
            Clic("MES AMIS", 1);
            Saisir("Champ Pseudo de l'ami", "alice");
            Clic("AJOUTER", 1);
            List<string> ecran = Attendre("Demande envoyée à alice.");
            Assert.Contains("Alice     niv. 1     demande envoyée, en attente", ecran);
            Assert.Contains("[ANNULER]", ecran);

            Sur("a", 5);
            Clic("Joueur", 1);
            Clic("MES AMIS", 1);
            Attendre("Bruno     niv. 1     vous demande en ami");
            Clic("ACCEPTER", 1);
            Assert.Contains("[RETIRER]", Attendre("Bruno     niv. 1     en ligne"));
            Clic("RETOUR");
            Clic("RETOUR");
            Clic("JOUER EN LIGNE");
            Clic("J'ACCEPTE");
            Saisir("Champ Votre pseudo", "Alice");
            Clic("CRÉER LA PARTIE");
            string code = "";
            Jouer(() => (code = Ecran().FirstOrDefault(l => l.StartsWith("CODE DE LA PARTIE :  ")) ?? "") != "");
            code = code.Substring("CODE DE LA PARTIE :  ".Length);
            Clic("INVITER DES AMIS", 1);
            Attendre("[INVITER]");
            Clic("INVITER", 1);
            Attendre("Invitation envoyée : votre ami voit le code dans son écran des amis.");

            Sur("b", 5);
            Clic("Joueur", 1);
            Clic("MES AMIS", 1);
            ecran = Attendre("Alice     code " + code);
            Assert.Contains("[REJOINDRE]", ecran);
            Assert.Contains("Alice     niv. 1     en ligne", ecran);
            Clic("RETIRER", 1);
            Attendre("Personne pour le moment. Entrez le pseudo d'un joueur ci-dessus pour lui demander d'être votre ami : vous verrez ensuite quand il est en ligne, et vous pourrez l'inviter dans vos réunions.");
        }

        [Fact]
        public void LeClasseMontreLeTableauParPorteeLesDivisionsPuisLeBilanDeSaisonJusquAJAiVu()
        {
            long bruno = Compte("b", "Bruno", "BE");
            long alice = Compte("a", "Alice", "FR");
            // Les cinq courses de placement en réunion publique, telles que le serveur de réunion les rapporte.
            for (int i = 0; i < 5; i++) _service.ReunionPublique(alice, bruno);
            Clic("Joueur", 1);
            Attendre("Taux de victoire : 100 % / Classé : Argent  ·  1050 points  ·  1er  (saison 2025-03) / Écurie : aucune pour le moment");
            Clic("LE CLASSÉ", 1);
            List<string> ecran = Attendre("SAISON 2025-03");
            Assert.Contains("Vous êtes 1er  ·  Argent  ·  1050 points", ecran);
            int i1 = ecran.IndexOf("Alice"), i2 = ecran.IndexOf("Bruno");
            Assert.Equal(new[] { "1", "Alice", "Argent", "1050", "5" }, ecran.GetRange(i1 - 1, 5));
            Assert.Equal(new[] { "2", "Bruno", "Bronze", "950", "5" }, ecran.GetRange(i2 - 1, 5));
            Assert.Contains("à partir de 1050 pts", ecran);
            Assert.DoesNotContain(ecran, l => l.StartsWith("SAISON 2025-03 TERMINÉE"));

            Clic("MON PAYS", 1);
            Jouer(() => !Ecran().Contains("Bruno"));
            Assert.Contains("Alice", Ecran());
            Clic("MES AMIS", 1);
            Attendre("Alice");
            Assert.DoesNotContain("Bruno", Ecran());

            // Le mois suivant, une autre saison : le tableau repart de zéro et le bilan s'affiche.
            _maintenant = _maintenant.AddMonths(1);
            Clic("TOUT LE MONDE", 1);
            ecran = Attendre("SAISON 2025-03 TERMINÉE");
            Assert.Contains("1er avec 1050 points en 5 courses.   Vous montez : Placement → Argent.", ecran);
            Assert.Contains("Personne n'est encore classé cette saison : il faut cinq courses en réunion publique pour y entrer.", ecran);
            Clic("J'AI VU", 1);
            Jouer(() => !Ecran().Contains("SAISON 2025-03 TERMINÉE"));
            Clic("ACTUALISER", 1);
            Lecteur.Trames(30);
            Assert.DoesNotContain("SAISON 2025-03 TERMINÉE", Ecran());
        }

        [Fact]
        public void UneEcurieSeFondeAccueilleSurDemandeNommeRetrogradeExclutGardeSesReglagesEtSeQuitte()
        {
            Compte("b", "Bruno");
            Compte("a", "Alice");
            Clic("Joueur", 1);
            Clic("MON ÉCURIE", 2);
            Saisir("Champ Nom de l'écurie", "Les Rapides");
            Saisir("Champ ABRÉV.", "rap");
            Clic("FONDER", 1);
            List<string> ecran = Attendre("Écurie Les Rapides fondée. Vous en êtes le patron.");
            Assert.Contains("Les Rapides   (RAP)", ecran);
            Assert.Contains("Alice  (patron)     0 pts     niv. 1     en ligne", ecran);
            Saisir("Champ Devise de l'écurie", "Toujours devant");
            Clic("ENREGISTRER LA DEVISE", 1);
            Attendre("Devise enregistrée.");
            Clic("PASSER SUR DEMANDE", 1);
            Attendre("L'écurie n'accepte plus que sur demande.");

            Sur("b", 5);
            Clic("Joueur", 1);
            Clic("MON ÉCURIE", 2);
            Saisir("Champ Nom d'une écurie", "rapi");
            Clic("CHERCHER", 2);
            Attendre("1.   Les Rapides  (RAP)     0 pts     1 membre     0V 0D     sur demande");
            Clic("DEMANDER", 1);
            Attendre("Demande envoyée : le patron de l'écurie doit l'accepter.");

            // La devise et l'entrée sur demande sont restées au service ; Bruno attend la réponse.
            Sur("a", 5);
            Clic("Joueur", 1);
            Clic("MON ÉCURIE", 1);
            ecran = Attendre("Bruno     niv. 1");
            Assert.Contains("Toujours devant", ecran);
            Assert.Contains("0 points  ·  1re écurie  ·  1 membre  ·  duels 0V 0D 0N  ·  entrée sur demande", ecran);
            Assert.Contains("[OUVRIR À TOUS]", ecran);
            Clic("OUI", 1);
            Attendre("Bruno     0 pts     niv. 1     en ligne");
            Clic("NOMMER SECOND", 1);
            Assert.Contains("[RETIRER SECOND]", Attendre("Bruno  (second)     0 pts     niv. 1     en ligne"));
            Clic("RETIRER SECOND", 1);
            Attendre("Bruno     0 pts     niv. 1     en ligne");
            Clic("EXCLURE", 1);
            Jouer(() => Ecran().Contains("0 points  ·  1re écurie  ·  1 membre  ·  duels 0V 0D 0N  ·  entrée sur demande"));
            Clic("QUITTER L'ÉCURIE", 3);
            Assert.Contains("Vous avez quitté l'écurie.", Attendre("[FONDER]"));
            Clic("RETOUR");
            Attendre("Taux de victoire : 0 % / Classé : encore 5 courses de placement en réunion publique / Écurie : aucune pour le moment");
        }

        [Fact]
        public void LesDefisLesSuccesLesSaisonsPasseesLePassEtLesEvenementsSeLisentDansLeMenu()
        {
            long alice = Compte("a", "Alice");
            for (int i = 0; i < 5; i++) _service.ReunionPublique(alice);
            // Le mois d'après : trois victoires en solo et une réunion publique.
            _maintenant = _maintenant.AddMonths(1);
            Victoires(3);
            _service.ReunionPublique(alice);
            Clic("Joueur", 1);
            Clic("DÉFIS", 2);
            List<string> ecran = Attendre("Saisons passées : 2025-03 : 1er, Bronze");
            Assert.Equal(new[] { "Courir trois courses", "FAIT   +60", "Courir deux courses   (en réunion publique)", "1 / 2   +120", "Monter deux fois sur le podium", "FAIT   +80" },
                ecran.GetRange(ecran.IndexOf("renouvelés chaque jour") + 1, 6));
            Assert.Equal(new[] { "✔", "Première course", "✔", "Première victoire", "+100", "Dix courses" },
                ecran.GetRange(ecran.IndexOf("SUCCÈS") + 1, 6));

            // 150 points de courses solo, 100 de la réunion publique, 140 de défis : le palier 1 et 140 vers le 2.
            TuileCachee("PADDOCK PASS", 1);
            ecran = Attendre("PALIER 1 / 30");
            Assert.Contains("140 / 250 points avant le palier suivant   ·   0 jetons", ecran);
            Assert.Contains("PRESTIGE FERMÉ", ecran);
            Clic("1 jetons", 1);
            ecran = Attendre("Récompense encaissée.");
            Assert.Contains("[✔   1 jetons]", ecran);
            Assert.Contains("140 / 250 points avant le palier suivant   ·   1 jetons", ecran);
            Clic("50 pièces");
            Attendre("La voie prestige n'est pas ouverte.");
            Clic("OUVRIR LE PRESTIGE");
            Attendre("La voie prestige n'est pas encore en vente : le paiement par l'App Store et Google Play n'est pas ouvert. Tout le reste du pass se gagne en courant.");
            Assert.False(CompteJoueur.PassPrestige);

            TuileCachee("ÉVÉNEMENTS", 1);
            ecran = Attendre("Vous êtes 1er avec 10 points");
            Assert.Equal(new[] { "1", "Alice", "10 pts", "1 course" }, ecran.GetRange(ecran.IndexOf("Alice") - 1, 4));
            Clic("Défi de la semaine");
            Attendre("Cette semaine, chaque cheval battu en réunion publique vaut un point.");
            Assert.Contains("Vous êtes 1er avec 0 points", Ecran());
        }

        [Fact]
        public void LaBoutiqueApporteUneFoisLAppareilAuCompteVendParLeServiceChangeUnJetonDonneLaPieceDuJourEtLaReclame()
        {
            Sur("a");
            // Les pièces gagnées en course sur cet appareil, avant tout compte.
            Carriere.Donnees.pieces = 360;
            Carriere.Donnees.achats = new string[0];
            Carriere.Donnees.entrainement = 0;
            Clic("BOUTIQUE");
            Clic("CÉLÉBRATIONS");
            Clic("60 PIÈCES");
            List<string> ecran = Ecran();
            Assert.Contains("300 PIÈCES", ecran);
            Assert.Contains("solde tenu sur cet appareil", ecran);
            Assert.Contains("[ACHETÉ ✓]", ecran);
            Assert.DoesNotContain(ecran, l => l.StartsWith("[REGARDER UNE RÉCLAME"));

            Creer("Denis", "FR");
            // Un jeton du premier palier du pass.
            Victoires(3);
            Reponses(1, () => CompteJoueur.Lancer(CompteJoueur.RecupererPalier(1, false, Assert.Null)));

            // Au démarrage suivant, le menu apporte les pièces et l'achat de l'appareil au compte, et regarde la pièce du jour.
            Sur("a", 6);
            Attendre("[+20]");
            Clic("+20", 1);
            Attendre("[320 PIÈCES]");
            Clic("BOUTIQUE", 2);
            Clic("CÉLÉBRATIONS");
            ecran = Attendre("1 jetons   ·   solde tenu par le serveur");
            Assert.Contains("320 PIÈCES", ecran);
            Assert.Contains("[ACHETÉ ✓]", ecran);
            Clic("150 PIÈCES", 1);
            Attendre("170 PIÈCES");
            Assert.Equal(2, Ecran().Count(l => l == "[ACHETÉ ✓]"));
            Clic("CHANGER UN JETON  ·  +100 PIÈCES", 1);
            ecran = Attendre("Un jeton changé contre 100 pièces.");
            Assert.Contains("270 PIÈCES", ecran);
            Assert.Contains("0 jetons   ·   solde tenu par le serveur", ecran);
            Clic("REGARDER UNE RÉCLAME  ·  +15 PIÈCES  (5 aujourd'hui)", 1);
            Attendre("[REGARDER UNE RÉCLAME  ·  +15 PIÈCES  (4 aujourd'hui)]");
            Assert.Contains("285 PIÈCES", Ecran());
            Assert.Equal(285, Carriere.Donnees.pieces);

            // Un appareil sans pièce à lui : la pièce du jour prise avant la boutique n'y compte qu'une fois.
            Compte("b", "Eve");
            (Carriere.Donnees.pieces, Carriere.Donnees.achats, Carriere.Donnees.entrainement) = (0, new string[0], 0);
            Sur("b", 5);
            Clic("+20", 1);
            Attendre("[20 PIÈCES]");
            Clic("BOUTIQUE", 2);
            Clic("REGARDER UNE RÉCLAME  ·  +15 PIÈCES  (5 aujourd'hui)", 1);
            ecran = Attendre("[REGARDER UNE RÉCLAME  ·  +15 PIÈCES  (4 aujourd'hui)]");
            Assert.Contains("35 PIÈCES", ecran);
            Assert.Equal(35, Carriere.Donnees.pieces);
        }

        [Fact]
        public void ApresUneCourseSoloLeProfilSuitSesCoursesEtSonExperience()
        {
            Compte("a", "Alice");
            Clic("PARTIE RAPIDE");
            // Le choix de la discipline et de la piste reste d'un passage à l'autre.
            foreach (string t in new[] { "ATTELÉ", "GRANDE PISTE" }) Clic(Ecran().Contains("[" + t + " ✓]") ? t + " ✓" : t);
            Clic("2\u202f100 m / autostart");
            Clic("8");
            Clic("COURIR");
            Clic("COURIR AVEC LUI");
            CourseJeu course = null;
            Jouer(() => (course = UnityEngine.Object.FindFirstObjectByType<CourseJeu>()) != null && course.LaCourse != null);
            // L'arrivée envoie la course ; vingt secondes plus tard, la vie de l'application envoie la carrière.
            Reponses(1, () => course.SimulerJusquALArrivee());
            Assert.True(Carriere.ARenvoyer);
            Assert.True(CompteJoueur.Xp > 0);
            Reponses(1, () => Lecteur.Secondes(20f));
            Assert.False(Carriere.ARenvoyer);

            // Échap ramène au menu, qui reprend le compte auprès du service.
            Reponses(5, () => Console("touche escape"));
            Clic("Alice   ·   NIV. " + CompteJoueur.Niveau, 1);
            List<string> ecran = Attendre(CompteJoueur.Acquis + " / " + CompteJoueur.Marche + " points d'expérience — total " + CompteJoueur.Xp);
            Assert.Equal(Carriere.Donnees.courses.ToString(), ecran[ecran.IndexOf("COURSES") - 1]);
            Assert.Equal(Carriere.Donnees.victoires.ToString(), ecran[ecran.IndexOf("VICTOIRES") - 1]);
        }
    }
}
