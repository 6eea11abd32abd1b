/*
 * Drives the offline race scene end to end, started the way the menu starts it. Partir writes the
 * static ParametresCourse fields, calls AllerALaCourse.Partir and steps four frames, then returns
 * the scene's CourseJeu. Each test then sends clicks, key taps and held keys through
 * JeuDemarre.Console, advances simulated frames or seconds with Lecteur, and reads the displayed
 * lines through Ecran and Texte. ParametresCourse, Carriere and the Ecran.ForceTactile override
 * are static, so Dispose resets the race fields these tests change. The "Lecteur" xUnit collection
 * keeps these tests from running in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeRex.Jeu;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;
using static LanmeRex.Tests.Aides;
using Object = UnityEngine.Object;

namespace LanmeRex.Tests
{
    /// <summary>
    /// La scène « Course » hors ligne, telle que le programme la monte : lancée comme le menu la lance
    /// (ParametresCourse puis AllerALaCourse), courte, jouée trame après trame en temps simulé.
    /// </summary>
    [Collection("Lecteur")]
    public sealed class CourseTests : IDisposable
    {
        /// <summary>
        /// Each test instance owns a started game, and Dispose tears it down after the test.
        /// </summary>
        readonly JeuDemarre _jeu = new JeuDemarre();

        public void Dispose()
        {
            _jeu.Dispose();
            // Static race parameters outlive the test instance, so these four are set back to
            // their defaults and a spectator or night race does not carry into whatever runs next.
            ParametresCourse.Spectateur = ParametresCourse.Nocturne = false;
            ParametresCourse.Legende = "";
            ParametresCourse.PartantDuJoueur = 0;
        }

        /// <summary>Les paramètres d'une course courte, posés comme le menu les pose, puis la scène derrière son voile.</summary>
        static CourseJeu Partir(bool volte = false, bool spectateur = false, bool nocturne = false)
        {
            // Every field is written, not only the ones the caller varies, because
            // ParametresCourse is static and an earlier test may have left other values: here a
            // 700 m race, six runners, a 40000 allocation, level 1, all zero ground, shoeing and
            // wear.
            ParametresCourse.Definis = true;
            ParametresCourse.Hippodrome = "Grand-Bois";
            ParametresCourse.Distance = 700f;
            ParametresCourse.DepartVolte = volte;
            ParametresCourse.Partants = 6;
            ParametresCourse.Allocation = 40000L;
            ParametresCourse.Niveau = 1;
            ParametresCourse.Terrain = ParametresCourse.Ferrure = ParametresCourse.Usure = 0;
            ParametresCourse.Echauffement = false;
            ParametresCourse.Spectateur = spectateur;
            ParametresCourse.Nocturne = nocturne;
            ParametresCourse.Legende = "";
            ParametresCourse.PartantDuJoueur = 0;
            // The scene loads behind a veil showing "EN PISTE…"; four frames later the "Course"
            // scene must be active before its CourseJeu is looked up.
            AllerALaCourse.Partir("Course");
            Assert.Contains("EN PISTE…", Ecran());
            Lecteur.Trames(4);
            Assert.Equal("Course", SceneManager.GetActiveScene().name);
            return Object.FindFirstObjectByType<CourseJeu>();
        }

        /// <summary>La présentation passée par son bouton, puis la mise en place jusqu'au lâcher.</summary>
        static void JusquAuLacher(CourseJeu course)
        {
            JeuDemarre.Console("clic COURIR MAINTENANT");
            // Jouer is given a bound of 90 to wait for the phase to reach Course after the
            // presentation button.
            Jouer(() => course.Phase == PhaseCourse.Course, 90);
        }

        static DonneesCarriere Fichier()
        {
            // Reads the saved career straight from persistentDataPath so the tests can compare
            // disk with memory; returns null when no file has been written yet.
            string chemin = Path.Combine(Application.persistentDataPath, "carriere.json");
            return File.Exists(chemin) ? JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(chemin)) : null;
        }

        /// <summary>
        /// Runs once with the rolling start (volte) and once with the autostart.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UneCourseRapideVaDeLaPresentationAuLacherPuisALArriveeEtAuPodium(bool volte)
        {
            CourseJeu course = Partir(volte);
            Assert.False(course.Spectateur);
            Assert.True(course.EnPresentation);
            Assert.Contains("[COURIR MAINTENANT]", Ecran());
            Assert.Contains(Ecran(), l => l.StartsWith("DÉPART DANS "));

            JeuDemarre.Console("clic COURIR MAINTENANT");
            Lecteur.Trames(2);
            Assert.False(course.EnPresentation);
            Assert.Equal(PhaseCourse.MiseEnPlace, course.Phase);
            bool volteVue = false, miseEnLigne = false;
            // Steps up to 90 * 60 = 5400 frames, stopping as soon as the phase leaves MiseEnPlace,
            // and samples the text only on frames 0, 30, 60 and so on.
            for (int i = 0; i < 90 * 60 && course.Phase == PhaseCourse.MiseEnPlace; i++)
            {
                Lecteur.Trames(1);
                if (i % 30 != 0) continue;
                string ecran = Texte();
                volteVue |= ecran.Contains("DÉPART VOLTÉ  ·  LA VOLTE");
                // The countdown banner's prefix depends on the start type: "DÉPART VOLTÉ" for a
                // rolling start, "AUTOSTART" otherwise.
                miseEnLigne |= ecran.Contains((volte ? "DÉPART VOLTÉ" : "AUTOSTART") + "  ·  DÉPART DANS ");
            }
            Assert.Equal(PhaseCourse.Course, course.Phase);
            // The rolling-turn banner must appear when volte is true and never in an autostart.
            Assert.Equal(volte, volteVue);
            Assert.True(miseEnLigne);
            Assert.Equal("Ils sont partis !", course.Annonce);
            // The rolling-start run stops at the start; only the autostart run goes on to the
            // finish and the podium.
            if (volte) return;

            // La machine mène les autres : ils vont au bout, le joueur n'y touchant pas.
            Jouer(() => course.Phase == PhaseCourse.Arrivee, 120);
            // Every runner except the player that is not disqualified must have a positive Fini,
            // though the player's own runner was never steered.
            Assert.All(course.LaCourse.Coureurs.Where(r => r != course.Joueur && !r.Disqualifie), r => Assert.True(r.Fini > 0));
            Assert.Contains("ARRIVÉE", Ecran());
            Jouer(() => PodiumArrivee.EnCeremonie, 10);
            Lecteur.Trames(2);
            Assert.Contains("LE PODIUM", Ecran());
            Assert.Contains(PodiumArrivee.Legende, Ecran());
        }

        [Fact]
        public void LeJoueurMeneAuClavierEtAuxRenesDeLEcran()
        {
            CourseJeu course = Partir();
            JusquAuLacher(course);
            Coureur j = course.Joueur;
            Assert.True(j.PiloteParLeJoueur);

            // One up-arrow tap raises Allure by one, the minus button takes it back, and the plus
            // button raises it again.
            int allure = j.Allure;
            JeuDemarre.Console("touche upArrow");
            Lecteur.Trames(3);
            Assert.Equal(allure + 1, j.Allure);
            JeuDemarre.Console("clic − ALLURE");
            Lecteur.Trames(2);
            Assert.Equal(allure, j.Allure);
            JeuDemarre.Console("clic ALLURE +");
            Lecteur.Trames(2);
            Assert.Equal(allure + 1, j.Allure);

            // Les rênes tenues d'un côté puis de l'autre : la ligne visée bouge, sauf si la lice ou un voisin l'en empêche.
            double ligne = j.LatCible;
            JeuDemarre.Console("appuyer leftArrow");
            Lecteur.Secondes(0.5f);
            Assert.Contains("TIRE À GAUCHE", Ecran());
            JeuDemarre.Console("relacher leftArrow");
            double aGauche = j.LatCible;
            JeuDemarre.Console("appuyer rightArrow");
            Lecteur.Secondes(1f);
            JeuDemarre.Console("relacher rightArrow");
            Assert.True(aGauche != ligne || j.LatCible != aGauche);

            // While left shift is held the runner is in Mode.Retenir; releasing the key clears
            // RetenirTenu.
            JeuDemarre.Console("appuyer leftShift");
            Lecteur.Trames(3);
            Assert.True(j.RetenirTenu);
            Assert.Equal(Mode.Retenir, j.ModeCourse);
            JeuDemarre.Console("relacher leftShift");
            Lecteur.Trames(3);
            Assert.False(j.RetenirTenu);

            // Le fouet, au clavier puis au bouton : l'attaque part et retombe d'elle-même.
            JeuDemarre.Console("touche space");
            // A space tap switches to Mode.Attaque, and 1.5 s later the mode has left Attaque with
            // no further input.
            Lecteur.Trames(2);
            Assert.Equal(Mode.Attaque, j.ModeCourse);
            Lecteur.Secondes(1.5f);
            Assert.NotEqual(Mode.Attaque, j.ModeCourse);
            JeuDemarre.Console("clic ATTAQUE");
            Lecteur.Trames(2);
            Assert.Equal(Mode.Attaque, j.ModeCourse);
            Assert.Contains("ATTAQUE   ·   ", Texte());

            // The runner starts with Bouchons set; the "o" key clears it and the screen shows the
            // unblocked-ears label.
            Assert.True(j.Bouchons);
            JeuDemarre.Console("touche o");
            Lecteur.Trames(2);
            Assert.False(j.Bouchons);
            Assert.Contains("[OREILLES DÉBOUCHÉES]", Ecran());
        }

        [Fact]
        public void AuDoigtLAttaqueTapeeViteRemplitLAnneauDeLaCadence()
        {
            // Forces the touch layout; the finally block sets the override back to null whatever
            // the outcome.
            LanmeRex.Jeu.Ecran.ForceTactile = true;
            try
            {
                CourseJeu course = Partir();
                JusquAuLacher(course);
                // Nine ATTAQUE taps two frames apart, then 0.3 s, must fill the cadence ring to "À
                // FOND !".
                for (int i = 0; i < 9; i++) { JeuDemarre.Console("clic ATTAQUE"); Lecteur.Trames(2); }
                Lecteur.Secondes(0.3f);
                Assert.Contains("À FOND !", Texte());
            }
            finally { LanmeRex.Jeu.Ecran.ForceTactile = null; }
        }

        [Fact]
        public void LArriveeInscritLeResultatUneFoisParCourseEtMenuOuEchapRamenentAuMenu()
        {
            CourseJeu course = Partir();
            DonneesCarriere d = Carriere.Donnees;
            // Counters captured before the race; the assertions below read d again afterwards and
            // compare with these.
            int courses = d.courses, victoires = d.victoires, podiums = d.podiums, pieces = d.pieces;
            long argent = d.argent;
            // Le joueur posé à cinq mètres du poteau, loin devant les autres : il gagne.
            JusquAuLacher(course);
            // Placing the player 5 m short of the distance puts them ahead of the field, and
            // SimulerJusquALArrivee then runs the race to the finish.
            course.Joueur.X = course.LaCourse.Distance - 5;
            course.SimulerJusquALArrivee();
            Lecteur.Trames(2);
            Assert.Equal((courses + 1, victoires + 1, podiums + 1), (d.courses, d.victoires, d.podiums));
            // The asserted gain of 20000 is half the 40000 allocation set in Partir, along with 10
            // pieces for the win.
            Assert.Equal(argent + 20000, d.argent);
            Assert.Equal(pieces + 10, d.pieces);
            Assert.True(d.meilleureReduction > 0);
            List<string> ecran = Ecran();
            Assert.Contains("GAIN  " + Carriere.Euros(20000), ecran);
            Assert.Contains("+10 PIÈCES  ·  victoire  (" + d.pieces + ")", ecran);
            // Le tableau d'arrivée : les trois premiers, la ligne du quatrième, la relance.
            List<Coureur> ordre = course.LaCourse.Coureurs.OrderBy(r => r.Place).ToList();
            Assert.Contains("ARRIVÉE", ecran);
            for (int p = 0; p < 3; p++) Assert.Contains(ordre[p].Numero + "  " + ordre[p].Nom, ecran);
            Assert.Contains("4.", ecran);
            Assert.Contains("[COURIR UNE AUTRE COURSE]", ecran);
            Assert.True(Carriere.ARenvoyer);
            // The career file on disk must already hold the same race count, pieces and best
            // reduction as memory.
            Assert.Equal((d.courses, d.pieces, d.meilleureReduction), (Fichier().courses, Fichier().pieces, Fichier().meilleureReduction));
            // La cérémonie du podium : le tableau d'arrivée s'efface devant la légende.
            Lecteur.Secondes(2f);
            Assert.True(PodiumArrivee.EnCeremonie);
            Assert.DoesNotContain("ARRIVÉE", Ecran());
            // After two seconds the podium ceremony has replaced the arrival board, and the file
            // still counts exactly one more race, so it was not written twice.
            Assert.Equal(courses + 1, Fichier().courses);

            // Les autres posés devant le poteau : hors des places, puis disqualifié, rien de gagné ; chaque course s'inscrit une fois.
            foreach (bool disqualifie in new[] { false, true })
            {
                // The first pass relaunches with the button, the second with the "r" key and a
                // disqualified player.
                JeuDemarre.Console(disqualifie ? "touche r" : "clic COURIR UNE AUTRE COURSE");
                Lecteur.Trames(2);
                Assert.DoesNotContain("LE PODIUM", Ecran());
                course.PasserPresentation();
                course.SimulerJusquAuLacher();
                foreach (Coureur r in course.LaCourse.Coureurs.Where(r => r != course.Joueur))
                    r.X = course.LaCourse.Distance - 5 - r.Numero;
                course.Joueur.Disqualifie = disqualifie;
                course.SimulerJusquALArrivee();
                Lecteur.Trames(2);
                Assert.Contains(disqualifie ? "DISQUALIFIÉ · AUCUN GAIN" : "HORS DES PLACES · AUCUN GAIN", Ecran());
            }
            // Three races are counted, but money and pieces still hold only the first win's gain.
            Assert.Equal((courses + 3, argent + 20000, pieces + 10), (d.courses, d.argent, d.pieces));
            Assert.Equal(courses + 3, Fichier().courses);

            // The MENU button brings back the menu after one second; escape in a fresh race does
            // so within two frames.
            JeuDemarre.Console("clic MENU");
            Lecteur.Secondes(1f);
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
            Assert.Contains("[PARTIE RAPIDE]", Ecran());

            Partir();
            JeuDemarre.Console("touche escape");
            Lecteur.Trames(2);
            Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void RRelanceUneCourseNeuveEnPleineCourse()
        {
            CourseJeu course = Partir();
            JusquAuLacher(course);
            Lecteur.Secondes(3f);
            Course avant = course.LaCourse;
            JeuDemarre.Console("touche r");
            Lecteur.Trames(2);
            // "r" mid-race builds a new Course object and returns to presentation and MiseEnPlace
            // with the overtake count at zero.
            Assert.NotSame(avant, course.LaCourse);
            Assert.Equal(PhaseCourse.MiseEnPlace, course.Phase);
            Assert.True(course.EnPresentation);
            Assert.Equal(0, course.Depassements);
            Assert.Contains("[COURIR MAINTENANT]", Ecran());
        }

        [Fact]
        public void UneCourseEnSpectateurCourtSansLeJoueurEtNInscritRien()
        {
            CourseJeu course = Partir(spectateur: true);
            Assert.True(course.Spectateur);
            // In spectator mode no runner is driven by the player, so the reins panel is absent
            // and the label names the followed runner.
            Assert.DoesNotContain(course.LaCourse.Coureurs, r => r.PiloteParLeJoueur);
            JusquAuLacher(course);
            Lecteur.Trames(10);
            List<string> ecran = Ecran();
            Assert.DoesNotContain("RÊNES", ecran);
            Assert.Contains(ecran, l => l.StartsWith("[SPECTATEUR  ·  " + course.Suivi.Numero + " " + course.Suivi.Nom));

            Coureur suivi = course.Suivi;
            // Tab moves the camera to a different runner, and the label follows it.
            JeuDemarre.Console("touche tab");
            Lecteur.Trames(10);
            Assert.NotSame(suivi, course.Suivi);
            Assert.Contains(Ecran(), l => l.StartsWith("[SPECTATEUR  ·  " + course.Suivi.Numero + " " + course.Suivi.Nom));

            int courses = Carriere.Donnees.courses;
            course.SimulerJusquALArrivee();
            Lecteur.Trames(5);
            Assert.Contains("ARRIVÉE", Ecran());
            // A spectator finish leaves the race count unchanged and shows no gain line of either
            // kind.
            Assert.Equal(courses, Carriere.Donnees.courses);
            Assert.DoesNotContain(Ecran(), l => l.Contains("AUCUN GAIN") || l.StartsWith("GAIN"));
        }

        [Fact]
        public void UneNocturneMetLaNuitEtUneCourseDeJourLaLaisse()
        {
            Partir(nocturne: true);
            Assert.True(AmbianceCourse.Nuit);
            // A night race turns on fog and trilight ambient light and leaves the saturation
            // override off.
            Assert.True(RenderSettings.fog);
            Assert.Equal(AmbientMode.Trilight, RenderSettings.ambientMode);
            // La nuit garde ses couleurs saturées ; le jour les désature.
            Assert.False(Saturation().overrideState);

            JeuDemarre.Console("touche escape");
            Lecteur.Trames(2);
            Partir();
            Assert.False(AmbianceCourse.Nuit);
            Assert.True(Saturation().overrideState);
            // After escaping and starting a day race, saturation is overridden to -6.
            Assert.Equal(-6f, Saturation().value);
        }

        static ClampedFloatParameter Saturation()
        {
            // Single throws unless exactly one Volume is named "Luminosité"; its profile must hold
            // a ColorAdjustments component.
            Volume v = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(x => x.name == "Luminosité");
            Assert.True(v.sharedProfile.TryGet(out UnityEngine.Rendering.Universal.ColorAdjustments reglages));
            return reglages.saturation;
        }

        [Fact]
        public void LeCommentaireEcritSuitLaCourse()
        {
            CourseJeu course = Partir();
            JusquAuLacher(course);
            // The list starts with the current commentary, possibly empty; empty and repeated
            // texts are skipped, so four entries mean at least three new lines within 40 * 60 =
            // 2400 frames.
            var lus = new List<string> { course.Commentaire };
            for (int i = 0; i < 40 * 60 && lus.Count < 4; i++)
            {
                Lecteur.Trames(1);
                if (course.Commentaire == "" || lus.Contains(course.Commentaire)) continue;
                // One more frame lets a new commentary line reach the display before it is looked
                // up.
                Lecteur.Trames(1);
                Assert.Contains(course.Commentaire, Ecran());
                lus.Add(course.Commentaire);
            }
            Assert.Equal(4, lus.Count);
        }
    }
}
