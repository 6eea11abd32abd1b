/*
 * Drives the race scene through its real interface and checks the on-screen dashboard against the
 * simulation's state. It covers place, distance, chrono, speed, stamina, standings, finish times,
 * the radar toggle, portrait layout and the winner's celebration. Each test starts a JeuDemarre,
 * launches a race with Courir, advances simulated time through Lecteur and reads the rendered text
 * with Ecran. Figer stops time, so asserted values and screen text come from one frozen state.
 * xUnit runs tests of the "Lecteur" collection one at a time, which matters because they change
 * static settings and Time.timeScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanmeRex.Jeu;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LanmeRex.Tests.Aides;
using Object = UnityEngine.Object;

namespace LanmeRex.Tests
{
    /// <summary>
    /// Le tableau de bord de la course (InterfaceCourse), tel que l'écran le montre : une course hors
    /// ligne lancée comme le menu la lance, jouée en temps simulé.
    /// </summary>
    [Collection("Lecteur")]
    public class TableauTests
    {
        /// <summary>Les paramètres d'une course rapide, puis la scène « Course », sa graine fixée avant son départ ; rend la course.</summary>
        static CourseJeu Courir()
        {
            // The scene reads these static parameters when it loads, so they are set before
            // LoadScene; eight runners is what the "/ 8" check expects.
            ParametresCourse.Definis = true;
            ParametresCourse.Hippodrome = "Grand-Bois";
            ParametresCourse.Distance = 2100f;
            ParametresCourse.DepartVolte = false;
            ParametresCourse.Partants = 8;
            SceneManager.LoadScene("Course");
            // LoadScene takes effect on the next frame, so one frame passes before the CourseJeu
            // can be found.
            Lecteur.Trames(1);
            CourseJeu course = Object.FindFirstObjectByType<CourseJeu>();
            // The seed is written between the load and the next frame, so the race starts from a
            // fixed, repeatable draw.
            course.graine = 1234;
            Lecteur.Trames(1);
            return course;
        }

        /// <summary>La course jusqu'au lâcher, la présentation passée par son bouton.</summary>
        static void JusquAuLacher(CourseJeu course)
        {
            JeuDemarre.Console("clic COURIR MAINTENANT");
            // The 6000-frame bound makes a race stuck in its presentation fail the assertion
            // instead of hanging.
            for (int i = 0; i < 6000 && course.Phase != PhaseCourse.Course; i++) Lecteur.Trames(1);
            Assert.Equal(PhaseCourse.Course, course.Phase);
        }

        /// <summary>Le temps arrêté, l'écran se rafraîchit sur un état qui ne bouge plus.</summary>
        static void Figer()
        {
            Time.timeScale = 0f;
            Lecteur.Trames(8);
        }

        /// <summary>
        /// Matches a displayed time such as 1'23"4: minutes, two-digit seconds, one tenths digit.
        /// </summary>
        static readonly Regex TempsAffiche = new Regex("^(\\d+)'(\\d\\d)\"(\\d)$");

        [Fact]
        public void LeTableauDeBordSuitLaCourseEtVBasculeLeRadar()
        {
            using var jeu = new JeuDemarre();
            CourseJeu course = Courir();
            Assert.Contains("[COURIR MAINTENANT]", Ecran());
            JeuDemarre.Console("clic COURIR MAINTENANT");
            bool miseEnLigne = false;
            for (int i = 0; i < 6000 && course.Phase != PhaseCourse.Course; i++)
            {
                Lecteur.Trames(1);
                // Sampling every 30 frames is enough because the countdown only has to be seen
                // once.
                if (i % 30 == 0) miseEnLigne |= Ecran().Any(l => l.StartsWith("AUTOSTART  ·  DÉPART DANS "));
            }
            Assert.True(miseEnLigne);
            Assert.Contains("TOP !", Ecran());

            Lecteur.Secondes(20f);
            Figer();
            List<string> ecran = Ecran();
            Course c = course.LaCourse;
            Coureur j = course.Joueur;
            // "1er" for first, otherwise the number followed by "e", e.g. "3e".
            Assert.Contains(j.Place == 1 ? "1er" : j.Place + "e", ecran);
            Assert.Contains("/ 8", ecran);
            // Remaining distance is truncated to whole metres: 2100 - 347.8 gives 1752.
            Assert.Contains(ecran, l => l.StartsWith(((int)(c.Distance - j.X)).ToString("N0") + " m"));
            // Le chrono tronque au dixième.
            Match chrono = ecran.Select(l => TempsAffiche.Match(l)).First(m => m.Success);
            double affiche = int.Parse(chrono.Groups[1].Value) * 60 + int.Parse(chrono.Groups[2].Value) + int.Parse(chrono.Groups[3].Value) / 10.0;
            // Truncation keeps the shown time at most a tenth below the true one: 83.47 s shows
            // 1'23"4, a gap of 0.07.
            Assert.InRange(c.Temps - affiche, 0, 0.1);
            // Metres per second times 3.6, rounded: 14.2 m/s shows 51 km/h.
            Assert.Contains(ecran, l => l.EndsWith("   ·   " + Mathf.RoundToInt((float)j.V * 3.6f) + " km/h"));
            // Stamina as a rounded share of its maximum: 37.5 of 50 shows "75 %".
            Assert.Contains(Mathf.RoundToInt((float)(j.Stamina / j.StaminaMax) * 100f) + " %", ecran);
            foreach (Coureur r in c.Coureurs.OrderBy(r => r.Place).Take(5))
                Assert.Contains(ecran, l => l.StartsWith(r.Numero + "  " + r.Nom.Substring(0, 4)));

            Time.timeScale = 1f;
            bool radar = Reglages.Radar;
            // Le plan et le radar se touchent : leur légende peut s'écrire entre crochets.
            Assert.Contains(radar ? "V : PLAN" : "V : RADAR", string.Join("\n", ecran));
            // The legend names the view V would switch to, so after the key it must show the other
            // one only.
            JeuDemarre.Console("touche v");
            Lecteur.Trames(2);
            Assert.NotEqual(radar, Reglages.Radar);
            ecran = Ecran();
            Assert.Contains(radar ? "V : RADAR" : "V : PLAN", string.Join("\n", ecran));
            Assert.DoesNotContain(radar ? "V : PLAN" : "V : RADAR", string.Join("\n", ecran));
        }

        [Fact]
        public void LesReductionsDeLArriveeArrondissentAuDixiemeEtLePhotoFinishSeJoueAuQuartDeSeconde()
        {
            using var jeu = new JeuDemarre();
            CourseJeu course = Courir();
            course.PasserPresentation();
            course.SimulerJusquALArrivee();
            List<Coureur> ordre = course.LaCourse.Coureurs.OrderBy(r => r.Place).ToList();
            double km = course.LaCourse.Distance / 1000.0;
            // Fini over 2.1 km gives 75.96 s per km, which rounds to 76.0 and shows 1'16"0;
            // truncating would show 1'15"9.
            ordre[0].Fini = 75.96 * km;
            // A 0.2 s gap between the first two triggers the photo-finish notice.
            ordre[1].Fini = ordre[0].Fini + 0.2;
            ordre[3].Disqualifie = true;
            // 119.96 rounds up to 120.0, so the seconds carry into the minutes: 2'00"0.
            ordre[4].Fini = 119.96 * km;
            // One frame lets the results redraw with the overwritten times.
            Lecteur.Trames(1);
            List<string> ecran = Ecran();
            Assert.Contains("1'16\"0", ecran);
            Assert.Contains("2'00\"0", ecran);
            Assert.Contains("PHOTO-FINISH", ecran);
            // Le disqualifié garde sa ligne, sans place ni temps.
            int ligne = ecran.FindLastIndex(l => l.StartsWith(ordre[3].Numero + "  " + ordre[3].Nom.Substring(0, 4)));
            // The row shows a dash above the name for the place and "DAI" below it instead of a
            // time.
            Assert.Equal("—", ecran[ligne - 1]);
            Assert.Equal("DAI", ecran[ligne + 1]);

            // At 0.3 s the gap is past the threshold and the notice goes away.
            ordre[1].Fini = ordre[0].Fini + 0.3;
            Lecteur.Trames(1);
            Assert.DoesNotContain("PHOTO-FINISH", Ecran());
        }

        /// <summary>Les numéros des lignes du classement, dans l'ordre de l'écran.</summary>
        static List<int> LignesDuClassement()
        {
            List<string> ecran = Ecran();
            var numeros = new List<int>();
            // Scans from the "CLASSEMENT" heading to the first line holding "km/h"; without the
            // heading IndexOf gives -1 and the scan starts at the top.
            for (int i = ecran.IndexOf("CLASSEMENT") + 1; i < ecran.Count && !ecran[i].Contains("km/h"); i++)
            {
                // Only lines beginning with a number, two spaces and a non-space count as runner
                // rows.
                Match m = Regex.Match(ecran[i], "^(\\d+)  \\S");
                if (m.Success) numeros.Add(int.Parse(m.Groups[1].Value));
            }
            return numeros;
        }

        [Fact]
        public void LeClassementMontreLesCinqPremiersEtLeJoueurEnSixiemeLigneSIlEstPlusLoin()
        {
            using var jeu = new JeuDemarre();
            CourseJeu course = Courir();
            JusquAuLacher(course);
            Lecteur.Secondes(5f);
            Course c = course.LaCourse;
            Coureur j = course.Joueur;

            // Forty metres behind the last other runner puts the player 8th, outside the top five.
            j.X = c.Coureurs.Where(r => r != j).Min(r => r.X) - 40;
            Lecteur.Trames(2);
            Figer();
            Assert.True(j.Place > 5);
            List<int> attendus = c.Coureurs.OrderBy(r => r.Place).Take(5).Select(r => r.Numero).ToList();
            // The player is expected as an extra sixth row after the top five.
            attendus.Add(j.Numero);
            Assert.Equal(attendus, LignesDuClassement());

            Time.timeScale = 1f;
            // Thirty metres ahead of everyone makes the player first, so no extra row is added.
            j.X = c.Coureurs.Max(r => r.X) + 30;
            Lecteur.Trames(2);
            Figer();
            Assert.Equal(1, j.Place);
            Assert.Equal(c.Coureurs.OrderBy(r => r.Place).Take(5).Select(r => r.Numero), LignesDuClassement());
        }

        [Fact]
        public void EnPortraitLesPanneauxPrennentLeurPlaceEtRetrouventCelleDuPaysage()
        {
            using var jeu = new JeuDemarre();
            CourseJeu course = Courir();
            Transform zone = course.GetComponent<InterfaceCourse>().transform.Find("Interface de course").Find("Zone sûre");
            var spectateur = (RectTransform)zone.Find("Spectateur");
            var legende = (RectTransform)zone.Find("Légende du podium");
            var annonce = (RectTransform)zone.Find("Annonce");
            var tableau = (RectTransform)zone.Find("Tableau de bord");
            Vector2 spectateurPaysage = spectateur.anchoredPosition, tableauPaysage = tableau.anchoredPosition;
            // Force is reset to null in finally even when an assertion fails, so later tests run
            // without a forced orientation.
            try
            {
                LanmeRex.Jeu.Ecran.Force = true;
                Lecteur.Trames(1);
                Assert.Equal(new Vector2(0.5f, 0f), spectateur.anchorMin);
                // In portrait the spectator panel is anchored bottom-centre and raised 560 units.
                Assert.Equal(new Vector2(0f, 560f), spectateur.anchoredPosition);
                // Sans place en portrait, le tableau de bord garde la sienne.
                Assert.Equal(tableauPaysage, tableau.anchoredPosition);
                // Plus large que l'écran (1 080 moins 56 de marge) : réduit, la réduction du portrait comprise.
                Assert.Equal(1024f / 1120f, annonce.localScale.x, 3);
                Assert.Equal(0.95f * 1024f / 1200f, legende.localScale.x, 3);

                LanmeRex.Jeu.Ecran.Force = false;
                Lecteur.Trames(1);
                // Leaving portrait restores the landscape position and full scale.
                Assert.Equal(spectateurPaysage, spectateur.anchoredPosition);
                Assert.Equal(1f, annonce.localScale.x, 3);
                Assert.Equal(1f, legende.localScale.x, 3);
            }
            finally { LanmeRex.Jeu.Ecran.Force = null; }
        }

        [Fact]
        public void LeFeuDArtificeDuVainqueurNePartQueSIlLAAchete()
        {
            using var jeu = new JeuDemarre();
            CourseJeu course = Courir();
            // Purchases are cleared in finally, so later tests start without fireworks even after
            // a failure.
            try
            {
                foreach (bool achete in new[] { false, true })
                {
                    Carriere.Donnees.achats = achete ? new[] { Celebration.FeuDArtifice } : new string[0];
                    // Both passes reuse the same scene: each prepares the race again, skips the
                    // presentation and simulates to the finish.
                    course.Preparer();
                    course.PasserPresentation();
                    course.SimulerJusquALArrivee();
                    // Place is forced to 1 so the player wins whatever the simulation gave.
                    course.Joueur.Place = 1;
                    Lecteur.Trames(2);
                    Transform fete = course.transform.Find("Célébration");
                    // A missing "Célébration" object and one with no children both count as no
                    // fireworks.
                    Assert.Equal(achete, fete != null && fete.childCount > 0);
                }
            }
            finally { Carriere.Donnees.achats = new string[0]; }
        }
    }
}
