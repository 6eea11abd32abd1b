/*
 * Drives the offline menu screens the way a player would, with the console commands clic, saisir
 * and touche plus screen dumps. It then checks the race parameters, career data and settings those
 * screens leave behind. Each test gets a new JeuDemarre and a career reset to its defaults, and
 * Dispose quits the player. The helpers wait out a screen's appearance before reading it, click
 * toggles whatever their ✓ state, and run frames until the Course scene is active. The last test
 * launches the built program twice as a separate process to check that the career and settings
 * carry over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanmeRex.Jeu;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LanmeRex.Tests.Aides;

namespace LanmeRex.Tests
{
    /// <summary>Les écrans hors ligne du menu, tels que le programme les bâtit, menés par la console de l'écran.</summary>
    [Collection("Lecteur")]
    public sealed class MenuTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the game is already started
        /// when the career is reset.
        /// </summary>
        readonly JeuDemarre _jeu = new JeuDemarre();

        public MenuTests()
        {
            // La carrière reste en mémoire d'un essai à l'autre : elle repart neuve.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(new DonneesCarriere()), Carriere.Donnees);
            Lecteur.Trames(2);
        }

        public void Dispose() => _jeu.Dispose();

        /// <summary>Clique comme la console, qui doit trouver l'élément.</summary>
        static void Clic(params string[] textes)
        {
            // Anything written to stderr during the clicks fails the assertion below, so every
            // click must name an element the console can find.
            TextWriter avant = Console.Error;
            var erreurs = new StringWriter();
            Console.SetError(erreurs);
            try { foreach (string t in textes) Lecteur.Commander("clic " + t); }
            finally { Console.SetError(avant); }
            Assert.Equal("", erreurs.ToString());
        }

        /// <summary>L'écran une fois son apparition finie.</summary>
        static string EcranApparu()
        {
            Lecteur.Secondes(0.3f);
            return Texte();
        }

        /// <summary>Clique une bascule, qu'elle soit déjà cochée ou non.</summary>
        static void Choisir(params string[] textes)
        {
            // A toggle that is already on is labelled "[NAME ✓]", so the ✓ suffix is added to
            // click it by its full label.
            foreach (string t in textes) Clic(EcranApparu().Contains("[" + t + " ✓]") ? t + " ✓" : t);
        }

        static string Fichier => Path.Combine(Application.persistentDataPath, "carriere.json");

        /// <summary>La course demandée se charge ; le voile tombe.</summary>
        static void VersLaCourse()
        {
            // Four frames let the loading overlay run and the Course scene become active.
            Lecteur.Trames(4);
            Assert.Equal("Course", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void LeMenuSOuvreSurLAccueilEtQuitterFinitLeProgramme()
        {
            string ecran = EcranApparu();
            foreach (string tuile in new[] { "[JOUER EN LIGNE]", "[PARTIE RAPIDE]", "[MES CHEVAUX]", "[MON DRIVER]", "[BOUTIQUE]", "[PARTIE CLASSÉE]", "[PARAMÈTRES]", "[QUITTER]", "[0 PIÈCES]", "[CRÉER MON COMPTE]" })
                Assert.Contains(tuile, ecran);
            Assert.DoesNotContain("COURSES DE LÉGENDE", ecran);

            // QUITTER ends the player on the next frame with exit code 0.
            Clic("QUITTER");
            Lecteur.Trames(1);
            Assert.True(Lecteur.Fini);
            Assert.Equal(0, Lecteur.CodeSortie);
        }

        [Fact]
        public void LaPartieRapideLanceLOffreChoisieAvecLeChevalEtLaFerrureDeLEcurie()
        {
            Clic("PARTIE RAPIDE");
            Choisir("MONTÉ", "PETITE PISTE");
            Clic("2\u202f850 m / volté", "16", "SANS ÉCHAUFFEMENT", "CHAMPION");
            if (EcranApparu().Contains("[COURSE EN NOCTURNE]")) Clic("COURSE EN NOCTURNE");
            Clic("COURSE DE JOUR", "COURIR");
            string avant = EcranApparu();
            Assert.Contains("AVANT LA COURSE", avant);
            Assert.Contains("[ÉCHAUFFEMENT ✓]", avant);
            // SPRINTERS selects the first horse of stable specialty row 1. The screen text is kept
            // before racing so the terrain label can be checked against ParametresCourse.Terrain.
            Clic("SPRINTERS", "DÉFERRÉ DES 4");
            string ecran = EcranApparu();
            Clic("COURIR AVEC LUI");

            Assert.True(ParametresCourse.Definis);
            Assert.Equal(("Prix des Lampadaires", "Grand-Bois petite piste", 2850f, true, 16, 38000L),
                (ParametresCourse.NomCourse, ParametresCourse.Hippodrome, ParametresCourse.Distance, ParametresCourse.DepartVolte, ParametresCourse.Partants, ParametresCourse.Allocation));
            Assert.Equal((true, true, true, 3, 3, false, ""),
                (ParametresCourse.Monte, ParametresCourse.Nocturne, ParametresCourse.Echauffement, ParametresCourse.Niveau, ParametresCourse.Ferrure, ParametresCourse.Spectateur, ParametresCourse.Legende));
            Assert.Contains("TERRAIN " + Ferrures.NomsTerrain[ParametresCourse.Terrain].ToUpperInvariant(), ecran);
            // The chosen horse is the first of its specialty list, and it is stored both in memory
            // and in carriere.json.
            int sprinter = Ecurie.DeLaSpecialite(Ecurie.Specialites[1, 0])[0];
            Assert.Equal(sprinter, Carriere.Donnees.cheval);
            Assert.Contains("\"cheval\": " + sprinter, File.ReadAllText(Fichier));
            VersLaCourse();
        }

        [Fact]
        public void RegarderCetteCourseLanceLOffreEnSpectateur()
        {
            // ParametresCourse is static and keeps values from earlier tests, so Spectateur is
            // cleared before checking that this path sets it.
            ParametresCourse.Spectateur = false;
            Clic("PARTIE RAPIDE");
            Choisir("ATTELÉ", "GRANDE PISTE");
            // The clicked 8 runners do not survive the switch: the race ends as Prix des Étriers
            // with 12.
            Clic("2\u202f700 m / volté", "8", "MONTÉ");
            // Le monté reprend sa première offre et ses partants ; seules ses distances restent.
            Assert.DoesNotContain("[4\u202f150 m / volté]", EcranApparu());
            Clic("REGARDER CETTE COURSE");
            Assert.Equal(("Prix des Étriers", 12, true, "Grand-Bois", true, 0),
                (ParametresCourse.NomCourse, ParametresCourse.Partants, ParametresCourse.Monte, ParametresCourse.Hippodrome, ParametresCourse.Spectateur, ParametresCourse.Ferrure));
            VersLaCourse();
        }

        [Fact]
        public void LesCoursesDeLegendeSePilotentOuSeDefient()
        {
            CourseLegende l = Legendes.Toutes[0];
            // Screen 3 is opened directly because the home screen offers no legends tile (see the
            // first test).
            UnityEngine.Object.FindFirstObjectByType<MenuPrincipal>().MontrerEcran(3);
            Assert.Contains(l.Titre, EcranApparu());
            // Challenging puts the player on the runner-up's slot (IndexDeuxieme); piloting,
            // further down, puts them on the winner's slot (IndexVainqueur).
            Clic("LE DÉFIER");
            Assert.Equal((l.Id, l.IndexDeuxieme, l.Partants.Length, (float)l.Distance, false),
                (ParametresCourse.Legende, ParametresCourse.PartantDuJoueur, ParametresCourse.Partants, ParametresCourse.Distance, ParametresCourse.Spectateur));
            VersLaCourse();

            // Reloading Menu and running two frames brings the menu back for the second choice.
            SceneManager.LoadScene("Menu");
            Lecteur.Trames(2);
            UnityEngine.Object.FindFirstObjectByType<MenuPrincipal>().MontrerEcran(3);
            Clic("PILOTER LE CHAMPION");
            Assert.Equal((l.Id, l.IndexVainqueur), (ParametresCourse.Legende, ParametresCourse.PartantDuJoueur));
            VersLaCourse();
            // Le plateau de la légende, le joueur sur son champion, le récit en ouverture.
            CourseJeu course = UnityEngine.Object.FindFirstObjectByType<CourseJeu>();
            // Une graine fixée : le champion, mené sans consigne, va au poteau sans être disqualifié.
            course.graine = 1;
            // Preparer is called explicitly after the seed is set, so the race is built with that
            // seed.
            course.Preparer();
            Assert.Same(l, course.Legende);
            Assert.Equal(l.Epoque + " — " + l.Accroche, course.Commentaire);
            Assert.Equal(l.Partants.Select(p => p.Nom), course.LaCourse.Coureurs.Select(r => r.Nom));
            Assert.Same(course.LaCourse.Coureurs[l.IndexVainqueur], course.Joueur);
            Assert.Equal(l.Champion.Nom, course.Joueur.Nom);
            // À l'arrivée, le chrono de la légende face au sien ; la légende courue entre dans la carrière.
            course.PasserPresentation();
            // The race runs from presentation through the start to the finish without frames; two
            // frames then let the result screen show.
            course.SimulerJusquAuLacher();
            course.SimulerJusquALArrivee();
            Lecteur.Trames(2);
            Assert.Contains("Légende : " + Carriere.Reduction(l.ReductionVainqueur) + "   ·   vous : ", Texte());
            Assert.Contains(l.Id, Carriere.Donnees.legendes);
            Assert.Contains(l.Id, JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Fichier)).legendes);
        }

        [Fact]
        public void MesChevauxChoisitEtRetireAuSortLeChevalDeLaCarriere()
        {
            Clic("MES CHEVAUX");
            Assert.DoesNotContain("[ÉCHAUFFEMENT", EcranApparu());
            // MENEURS is specialty row 4, and the horse taken is the first of that row.
            Clic("MENEURS", "PRENDRE CE CHEVAL");
            int meneur = Ecurie.DeLaSpecialite(Ecurie.Specialites[4, 0])[0];
            Assert.Equal(meneur, Carriere.Donnees.cheval);
            Assert.Contains("[VOTRE CHEVAL ✓]", EcranApparu());

            // The draw stores a seed, and redrawing must change it. The horse shown is
            // Ecurie.Tirer of the new seed, and taking it saves cheval 255 together with that
            // seed.
            Clic("TIRAGE AU SORT");
            int graine = Carriere.Donnees.graineTirage;
            Clic("RETIRER AU SORT");
            Assert.NotEqual(graine, Carriere.Donnees.graineTirage);
            Assert.Contains(Ecurie.Tirer(Carriere.Donnees.graineTirage).Nom, EcranApparu());
            Clic("PRENDRE CE CHEVAL");
            var relue = JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Fichier));
            Assert.Equal((255, Carriere.Donnees.graineTirage), (relue.cheval, relue.graineTirage));
        }

        [Fact]
        public void MonDriverHabilleLeDriverEtLeChevalEtLesCouleursFermeesOuvrentLaBoutique()
        {
            // Two purchases are granted first so the metal colours and geometric patterns can be
            // picked. Colour #16 is not owned, and clicking it leads to the shop's pastel offer.
            Carriere.Donnees.achats = new[] { "couleurs-metal", "tenues-geometriques" };
            Clic("MON DRIVER", "Couleur #5", "Couleur #34", "MOTIF : UNIE   ›", "MOTIF : MANCHES   ›", "MOTIF : CERCLÉE   ›",
                 "Couleur #52", "Couleur #71", "MOTIF : UNIE   ›", "Paddock King");
            // Each backspace needs frames to be handled, so the 12 characters of "Paddock King"
            // are erased one at a time with two frames each.
            for (int i = 0; i < "Paddock King".Length; i++) { Lecteur.Commander("touche backspace"); Lecteur.Trames(2); }
            Lecteur.Commander("saisir Éole");
            Clic("VALIDER");
            Clic("Couleur #16");
            Assert.Contains("COULEURS PASTEL", EcranApparu());
            Clic("RETOUR", "MON DRIVER", "ÉQUIPEMENT  ›", "Couleur #3", "Couleur #25", "SANS ŒILLÈRES   ›", "Couleur #48", "RETOUR");

            var relue = JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Fichier));
            // Tenue.Deballer unpacks the single saved tenue field into secondary colours, patterns
            // and equipment.
            Tenue t = Tenue.Deballer(relue.tenue);
            Assert.Equal((5, 10, "Éole"), (relue.casaque, relue.toque, relue.nomCheval));
            Assert.Equal((13, 11, 8, 1), (t.Casaque2, t.MotifCasaque, t.Toque2, t.MotifToque));
            Assert.Equal((3, 4, true, 6), (t.Bonnet, t.Guetres, t.Oeilleres, t.Sulky));
            Assert.Contains("[PARTIE RAPIDE]", EcranApparu());
        }

        [Fact]
        public void LaBoutiqueSansCompteVendAuxPiecesEtRefuseCeQuiManqueOuEstAchete()
        {
            // Worked prices: 250 − 110 leaves 140. The item already bought shows ACHETÉ ✓ and
            // costs nothing when clicked. Paying 120 leaves 20, so the 90 item is refused with 70
            // missing, and only two purchases reach the file.
            Carriere.Donnees.pieces = 250;
            Clic("BOUTIQUE", "110 PIÈCES");
            Assert.Equal(140, Carriere.Donnees.pieces);
            Clic("ACHETÉ ✓", "120 PIÈCES", "90 PIÈCES");
            Assert.Equal(20, Carriere.Donnees.pieces);
            Assert.Contains("Il vous manque 70 pièces.", EcranApparu());
            Assert.Equal(new[] { "couleurs-metal", "couleurs-nuit" }, JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(Fichier)).achats);

            // L'entraînement au maximum ne se vend plus, même avec de quoi payer.
            Carriere.Donnees.pieces = 500;
            // At training level 12 the horse upgrade shows AU MAXIMUM, and clicking it changes
            // neither the coins nor the training level.
            Carriere.Donnees.entrainement = 12;
            Clic("CHEVAL", "AU MAXIMUM");
            Assert.Equal((500, 12), (Carriere.Donnees.pieces, Carriere.Donnees.entrainement));
        }

        [Fact]
        public void LesParametresChangentChaqueReglageEtLesCreditsSOuvrentEtSeFerment()
        {
            // One player is masked first so the reset button has something to clear.
            Reglages.Masquer("Bob");
            Reglages.Instantane a = Reglages.Actuels;
            bool chat = Reglages.ChatActif;
            // Buttons are addressed by index: "− #1" to "#3" lower the first three volumes, "+ #4"
            // raises the music volume, and "› #1" to "#9" cycle each option once.
            Clic("PARAMÈTRES", "− #1", "− #2", "− #3", "+ #4");
            for (int i = 1; i <= 9; i++) Clic("› #" + i);
            Clic("RÉAFFICHER LES JOUEURS MASQUÉS");

            Reglages.Instantane r = Reglages.Actuels;
            // Volumes move in tenths: 0.7 less one step is 0.6, and the result is clamped to 0..1,
            // so a volume of 0 stays at 0.
            float Moins(float v) => Mathf.Clamp01((Mathf.Round(v * 10f) - 1f) / 10f);
            Assert.Equal((Moins(a.VolumeGeneral), Moins(a.VolumeVoix), Moins(a.VolumeEffets), Mathf.Clamp01((Mathf.Round(a.VolumeMusique * 10f) + 1f) / 10f)),
                (r.VolumeGeneral, r.VolumeVoix, r.VolumeEffets, r.VolumeMusique));
            // Cycled options wrap around: the quality profile over 5, brightness over
            // Luminosite.Noms, control size over 3. Two-state options flip with 1 − v.
            Assert.Equal(((a.ProfilQualite + 1) % 5, (a.Luminosite + 1) % Luminosite.Noms.Length, 1 - a.CommentairesEcrits, 1 - a.AffichageCourse, 1 - a.Assistance, 1 - a.Manchot, (a.TailleCommandes + 1) % 3, !chat),
                (r.ProfilQualite, r.Luminosite, r.CommentairesEcrits, r.AffichageCourse, r.Assistance, r.Manchot, r.TailleCommandes, Reglages.ChatActif));
            Assert.NotEqual(a.VueDepart, r.VueDepart);
            Assert.Equal(0, Reglages.NombreMasques);

            Clic("CRÉDITS");
            Assert.Contains("Hippodrome, chevaux, courses et personnages : inventés.", EcranApparu());
            Clic("FERMER");
            Assert.DoesNotContain("inventés", EcranApparu());
            Clic("CRÉDITS", "RETOUR");
            string accueil = EcranApparu();
            Assert.Contains("[PARTIE RAPIDE]", accueil);
            Assert.DoesNotContain("inventés", accueil);
            // Les réglages vivent dans des statiques : les essais suivants repartent des mêmes.
            Reglages.Enregistrer(a);
            Reglages.ChatActif = chat;
        }

        /// <summary>Le vrai programme, la console sur son entrée, ses données dans le dossier donné ; rend ce qu'il écrit.</summary>
        static string Programme(string donnees, string commandes)
        {
            // Runs the built LanmeRex.dll with dotnet and feeds the commands on standard input.
            // XDG_CONFIG_HOME is set to the given folder, which both launches share, so the second
            // launch can read what the first one saved.
            var depart = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            depart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LanmeRex.dll"));
            depart.Environment["XDG_CONFIG_HOME"] = donnees;
            using Process p = Process.Start(depart);
            p.StandardInput.Write(commandes);
            // Output is read asynchronously before waiting, so a full pipe cannot stall the
            // process. After 40 s the process is killed along with its children, and a failing
            // assertion shows everything it wrote.
            var sortie = p.StandardOutput.ReadToEndAsync();
            bool fini = p.WaitForExit(40000);
            if (!fini) p.Kill(true);
            Assert.True(fini && p.ExitCode == 0, sortie.Result);
            return sortie.Result;
        }

        [Fact]
        public void UnNouveauLancementRelitLaCarriereEtLesReglages()
        {
            string donnees = Path.Combine(Path.GetTempPath(), "lanmerex-relance-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The first launch takes the first leader horse and flips setting 9. The second
                // launch only reads the screens, so the ✓ next to that horse and the chat shown as
                // NON can only come from saved data.
                Programme(donnees, "attendre 1\nclic MES CHEVAUX\nclic MENEURS\nclic PRENDRE CE CHEVAL\nclic RETOUR\nclic PARAMÈTRES\nclic › #9\nclic RETOUR\nclic QUITTER\n");
                string relu = Programme(donnees, "attendre 1\nclic MES CHEVAUX\nattendre 0.3\necran\nclic RETOUR\nclic PARAMÈTRES\nattendre 0.3\necran\nclic RETOUR\nclic QUITTER\n");
                string meneur = Ecurie.ParIndex(Ecurie.DeLaSpecialite(Ecurie.Specialites[4, 0])[0]).Nom;
                Assert.Contains("[✓  " + meneur + "  ·  niveau", relu);
                Assert.Contains("CHAT DES RÉUNIONS\nNON\n", relu);
            }
            finally { if (Directory.Exists(donnees)) Directory.Delete(donnees, true); }
        }
    }
}
