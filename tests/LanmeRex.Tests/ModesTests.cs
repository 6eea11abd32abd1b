/*
 * Tests the program's special modes in two ways. ModesTests copies the built assemblies into a
 * temporary folder, writes a prefs file under a config home placed there, and runs the program as
 * a separate dotnet process with simulated time. It then reads the report and PNG files the mode
 * wrote beside the dll. ModesLecteurTests runs the same components inside this process's Lecteur:
 * the interface check against a scene built to overlap, one full benchmark race reached through
 * reflection, pause and resume of career, prefs and online session, and the brightness levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LanmeRex.Jeu;
using LanmeRex.Lanceur;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using ServeurCompte;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LanmeRex.Tests
{
    /// <summary>
    /// Les modes du programme, lancé comme on le lance, copié dans un dossier à part où il écrit ses
    /// fichiers, ses données à côté, en temps simulé (LECTEUR_TEMPS_SIMULE=1) : chaque mode quitte de lui-même.
    /// </summary>
    public sealed class ModesTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; it holds the copied program, its config home and every file
        /// the runs write, and Dispose deletes it recursively.
        /// </summary>
        readonly string _dossier = Path.Combine(Path.GetTempPath(), "lanmerex-modes-" + Guid.NewGuid().ToString("N"));

        public ModesTests()
        {
            Directory.CreateDirectory(_dossier);
            // Only these assemblies are copied; Lancer runs the dll from this folder, so the
            // report and photo files land next to it.
            foreach (string f in new[] { "LanmeRex.dll", "LanmeRex.runtimeconfig.json", "LanmeRex.deps.json", "Assembly-CSharp.dll", "UnityEngine.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(_dossier, f));
            // Le serveur de réunion du joueur est cet appareil : l'écran en ligne y héberge sa réunion.
            string donnees = Path.Combine(_dossier, "config", "unity3d", "DefaultCompany", "LanmeRex");
            Directory.CreateDirectory(donnees);
            // The folder path sits under the XDG_CONFIG_HOME that Lancer sets, so the launched
            // program reads this prefs file as its own. The meeting server port is a free one, so
            // the online screen can host its meeting there without clashing.
            File.WriteAllText(Path.Combine(donnees, "prefs"), "{\"reunion.serveur\":\"s:127.0.0.1:" + Aides.PortLibre() + "\"}");
        }

        public void Dispose() => Directory.Delete(_dossier, true);

        /// <summary>Lance le programme avec ces arguments et attend qu'il quitte ; rend son code de sortie.</summary>
        int Lancer(params string[] arguments)
        {
            // Both streams are redirected and drained asynchronously by empty handlers, so a
            // verbose mode cannot fill a pipe buffer and stall before exiting.
            var depart = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _dossier };
            depart.ArgumentList.Add(Path.Combine(_dossier, "LanmeRex.dll"));
            foreach (string a in arguments) depart.ArgumentList.Add(a);
            depart.Environment["XDG_CONFIG_HOME"] = Path.Combine(_dossier, "config");
            // Simulated time lets each mode reach its own end and quit without real waiting.
            depart.Environment["LECTEUR_TEMPS_SIMULE"] = "1";
            using Process p = Process.Start(depart);
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // After sixty seconds the whole process tree is killed and the test fails instead of
            // hanging.
            if (!p.WaitForExit(60000)) { p.Kill(true); Assert.Fail("le mode n'a pas quitté de lui-même"); }
            return p.ExitCode;
        }

        string[] Lignes(string fichier) => File.ReadAllLines(Path.Combine(_dossier, fichier));

        /// <summary>Une image PNG vraie : sa signature, puis la largeur et la hauteur de son en-tête.</summary>
        static (int, int) TaillePng(string chemin)
        {
            byte[] o = File.ReadAllBytes(chemin);
            // The first eight bytes must equal the fixed PNG signature, or the file is not a real
            // PNG.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, o.Take(8));
            // Per the PNG standard, a four-byte chunk length and a four-byte chunk type follow the
            // signature. That puts the big-endian width at offsets 16–19 and the height at 20–23;
            // bytes 00 00 07 80 give 7×256 + 128 = 1920.
            return ((o[16] << 24) | (o[17] << 16) | (o[18] << 8) | o[19], (o[20] << 24) | (o[21] << 16) | (o[22] << 8) | o[23]);
        }

        [Fact]
        public void LeBancDEssaiMesureLeMenuEtLesVuesDeLaCourseAuNiveauImposeEtQuitte()
        {
            // The arguments ask for measurement, screenshots, quality level 2 and a single race;
            // the mode must exit with code 0.
            Assert.Equal(0, Lancer("-batchmode", "-mesure", "-captures", "-niveau", "2", "-courses", "1"));

            string[] bilan = Lignes("mesure-performance.txt");
            Assert.Equal("Paddock Kings — banc d'essai", bilan[0]);
            Assert.Contains("Écran : 1920 x 1080", bilan);
            foreach (string mesure in new[] { "Menu", "Course, vue Poursuite", "Course, vue Tele", "Course, vue Sulky" })
                Assert.Single(bilan, l => Regex.IsMatch(l, "^" + mesure + " +60 images/s en moyenne, +60 au pire \\(1 %\\), .* niveau 2$"));
            Assert.Equal(4, bilan.Count(l => l.StartsWith("    lots ")));
            int serie = Array.IndexOf(bilan, "1 courses d'affilée — ce que la mémoire devient");
            // Two lines below the series header is the row for race 1: memory in Mo with either
            // decimal separator, three integer columns, then 60.0 or 60,0.
            Assert.Matches("^ +1 +\\d+[.,]\\d Mo +\\d+ +\\d+ +\\d+ +60[.,]0$", bilan[serie + 2]);
            foreach (string vue in new[] { "menu", "chargement", "poursuite", "tele", "sulky" })
                Assert.Equal((1920, 1080), TaillePng(Path.Combine(_dossier, "capture-" + vue + ".png")));
        }

        [Fact]
        public void LeControleDesInterfacesPasseLesEcransDuMenuEtLesPhasesDeLaCourseEtConclut()
        {
            Assert.Equal(0, Lancer("-batchmode", "-chevauchements", "-telephone", "-portrait"));

            string[] bilan = Lignes("chevauchements.txt");
            Assert.Equal("Paddock Kings — contrôle des interfaces", bilan[0]);
            Assert.Equal("Écran 1920 × 1080, écrits de téléphone, portrait imposé", bilan[1]);
            // Group 2 captures the defect count when the line is not "ok", and group 3 the screen
            // name, up to a three-space gap or the end of the line.
            var ecran = new Regex("^  (ok   |(\\d+) défaut\\(s\\) — )(.+?)(   |$)");
            var vus = bilan.Select(l => ecran.Match(l)).Where(m => m.Success).ToList();
            string[] attendus = { "accueil", "écurie", "choix de la course", "courses de légende", "avant la course", "mon driver : couleurs", "mon driver : équipement", "paramètres", "en ligne", "boutique", "conditions", "profil", "amis", "classé", "écuries", "défis", "pass", "événements", "écurie : fiche du cheval", "avant la course : fiche du cheval" };
            // Order matters: the twenty menu screens, then the four race phases, exactly as
            // listed.
            Assert.Equal(attendus.Select(e => "menu — " + e).Concat(new[] { "course — présentation des partants", "course — mise en place", "course — en course", "course — programme rappelé" }),
                vus.Select(m => m.Groups[3].Value));
            int defauts = vus.Sum(m => m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
            // The closing line is derived from the summed counts: lines with 2 and 3 defects give
            // "5 défaut(s)", and no defects gives AUCUN CHEVAUCHEMENT.
            Assert.Equal(defauts == 0 ? "AUCUN CHEVAUCHEMENT" : defauts + " défaut(s)", bilan[^1]);
            Assert.Contains(bilan, l => l.StartsWith("  ") && l.Contains("course — en course") && l.EndsWith("[radar vu · place vu · classement vu]"));

            string[] photos = Directory.GetFiles(Path.Combine(_dossier, "photos", "telephone-debout"), "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            // One photo per checked screen: 20 menu screens plus 4 race phases make 24, sorted by
            // their two-digit prefix.
            Assert.Equal(24, photos.Length);
            Assert.Equal(("01-menu-accueil.png", "24-course-programme-rappelé.png"), (photos[0], photos[23]));
        }
    }

    /// <summary>Ce que les modes calculent, et la vie de l'application, dans le lecteur de ce processus.</summary>
    [Collection("Lecteur")]
    public sealed class ModesLecteurTests : IDisposable
    {
        public void Dispose()
        {
            // Restores what these tests change: the running Lecteur, the recording switch, and the
            // real Menu and Course builders that the interface test replaces.
            Lecteur.Quitter();
            Carriere.SansEnregistrement = false;
            Lecteur.DeclarerScene("Menu", Scenes.Menu);
            Lecteur.DeclarerScene("Course", Scenes.Course);
        }

        static Text Ecrit(Transform parent, string texte, Vector2 position)
        {
            // Builds a 320×60 Text at font size 40 under the parent and returns it, so callers can
            // nest another text under it or recolour it.
            var t = new GameObject(texte, typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.text = texte;
            t.fontSize = 40;
            t.rectTransform.anchoredPosition = position;
            t.rectTransform.sizeDelta = new Vector2(320f, 60f);
            return t;
        }

        /// <summary>Un écran fait pour se recouvrir : deux textes l'un sur l'autre, d'autres qui ne comptent pas, un texte et un bouton hors de l'écran.</summary>
        static void EcranQuiSeRecouvre()
        {
            RectTransform toile = JeuDemarre.Toile();
            // PREMIER and SECOND use the same size, offset by (60, 20), so their boxes overlap by
            // 260 × 40 before any canvas scaling; the check must report this pair.
            Ecrit(toile, "PREMIER", Vector2.zero);
            Ecrit(toile, "SECOND", new Vector2(60f, 20f));
            // The child sits right on its parent; this parent–child overlap must not be reported.
            Ecrit(Ecrit(toile, "À L'ÉCART", new Vector2(0f, -300f)).transform, "SON FILS", Vector2.zero);
            var radar = new GameObject("Radar", typeof(RectTransform));
            radar.transform.SetParent(toile, false);
            // A text under an object named Radar must be exempt, while the report still marks the
            // radar as seen.
            Ecrit(radar.transform, "SOUS LE RADAR", Vector2.zero);
            // Alpha 0.02 makes this text nearly invisible; it must be ignored even though it
            // covers PREMIER.
            Ecrit(toile, "EFFACÉ", new Vector2(30f, 0f)).color = new Color(1f, 1f, 1f, 0.02f);
            // Placed 1100 to the right, so it falls outside the screen on the right edge.
            Ecrit(toile, "DEHORS", new Vector2(1100f, 300f));
            // A button 560 below centre, which must be reported as a BOUTON outside the screen at
            // the bottom.
            var bouton = new GameObject("TROP BAS", typeof(Image), typeof(Button));
            bouton.transform.SetParent(toile, false);
            ((RectTransform)bouton.transform).anchoredPosition = new Vector2(0f, -560f);
        }

        [Fact]
        public void LeControleReleveCeQuiSeRecouvreEtEpargneLeRadarLesEffacesEtLesFils()
        {
            string bilan = Path.Combine(AppContext.BaseDirectory, "chevauchements.txt");
            string photos = Path.Combine(AppContext.BaseDirectory, "photos");
            (bool? force, bool? tactile) = (Ecran.Force, Ecran.ForceTactile);
            // The forced screen settings are saved and cleared, so the check uses the computer
            // screen and writes photos under "ordinateur"; the finally block restores them.
            Ecran.Force = Ecran.ForceTactile = null;
            try
            {
                Lecteur.DossierDonnees = Path.Combine(Path.GetTempPath(), "lanmerex-" + Guid.NewGuid().ToString("N"));
                Lecteur.DeclarerScene("Menu", () => { });
                // The Menu builds nothing, so the check reports that the menu never appeared,
                // while every race phase shows the overlapping screen.
                Lecteur.DeclarerScene("Course", EcranQuiSeRecouvre);
                Lecteur.Demarrer(new string[0], typeof(VerificationInterface).Assembly);
                var controle = new GameObject("Contrôle des interfaces");
                // The check must survive scene loads to walk through each race phase.
                Object.DontDestroyOnLoad(controle);
                controle.AddComponent<VerificationInterface>();
                // 200 seconds of play are given for the check to go through all phases and end the
                // Lecteur, which Fini confirms.
                Lecteur.Secondes(200f);
                Assert.True(Lecteur.Fini);

                string[] l = File.ReadAllLines(bilan);
                Assert.Contains("  (le menu n'est pas apparu : rien de vérifié de ce côté)", l);
                string[] phases = { "présentation des partants", "mise en place", "en course", "programme rappelé" };
                foreach (string phase in phases)
                {
                    // Each phase reports 3 defects in a fixed order: off the screen to the right,
                    // the button off the bottom, then the overlap.
                    int i = Array.FindIndex(l, x => x.StartsWith("  3 défaut(s) — course — " + phase));
                    Assert.True(i > 0, phase);
                    Assert.Matches("^        hors de l'écran à droite de \\d+ px : « DEHORS » \\(Toile/DEHORS\\)$", l[i + 1]);
                    Assert.Matches("^        BOUTON hors de l'écran en bas de \\d+ px : « TROP BAS » ", l[i + 2]);
                    Assert.Matches("^        chevauchement de \\d+ × \\d+ px : « PREMIER » et « SECOND »  \\[Toile/PREMIER / Toile/SECOND\\]$", l[i + 3]);
                }
                Assert.EndsWith("[radar vu · place inexistant · classement inexistant]", l.Single(x => x.Contains("course — en course")));
                Assert.DoesNotContain(l, x => x.Contains("SOUS LE RADAR") || x.Contains("EFFACÉ") || x.Contains("SON FILS"));
                // Four phases × 3 defects = 12; the empty menu adds none.
                Assert.Equal("12 défaut(s)", l[^1]);
                // One computer-screen photo per race phase, four in all.
                Assert.Equal(4, Directory.GetFiles(Path.Combine(photos, "ordinateur"), "??-course-*.png").Length);
            }
            finally
            {
                (Ecran.Force, Ecran.ForceTactile) = (force, tactile);
                Directory.Delete(Lecteur.DossierDonnees, true);
                File.Delete(bilan);
                if (Directory.Exists(photos)) Directory.Delete(photos, true);
            }
        }

        [Fact]
        public void LaCourseEntiereDuBancSeDecoupeParMomentsQuiFontToutesSesImages()
        {
            using var jeu = new JeuDemarre();
            ParametresCourse.Definis = true;
            // A short race of 200 m with 4 runners and no legend, warm-up or spectator mode keeps
            // the full run brief.
            ParametresCourse.Distance = 200f;
            ParametresCourse.Partants = 4;
            (ParametresCourse.Legende, ParametresCourse.Echauffement, ParametresCourse.Spectateur) = ("", false, false);
            SceneManager.LoadScene("Course");
            Lecteur.Trames(2);
            Object.FindFirstObjectByType<CourseJeu>().PasserPresentation();
            var hote = new GameObject("Banc d'essai");
            // The host is inactive, so the component's own lifecycle does not run; the test drives
            // the private CourseEntiere coroutine itself.
            hote.SetActive(false);
            var banc = hote.AddComponent<MesurePerformance>();
            // Each coroutine step is followed by one Lecteur frame, so the measured frames are
            // real frames of the running race.
            var course = (IEnumerator)typeof(MesurePerformance).GetMethod("CourseEntiere", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(banc, null);
            while (course.MoveNext()) Lecteur.Trames(1);

            // The private report buffer, read by reflection and split into lines.
            string[] l = typeof(MesurePerformance).GetField("_bilan", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(banc).ToString().Split(Environment.NewLine);
            int secondes = int.Parse(Regex.Match(l[0], "^Course entière \\((\\d+) s, vue poursuite\\) :$").Groups[1].Value);
            var moment = new Regex("^  (\\S.*?) +(\\d+) images, +60 images/s, pire 1 % +60, pire image +17 ms, +0 de plus de 33 ms, .* Ko alloués par image, \\d+ ramassage\\(s\\)$");
            var moments = l.Skip(1).TakeWhile(x => x != "  les pires images :").Select(x => moment.Match(x)).ToList();
            Assert.All(moments, m => Assert.True(m.Success));
            string[] noms = moments.Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(noms.Distinct(), noms);
            Assert.Subset(new HashSet<string> { "mise en place", "course", "dernière ligne droite", "arrivée", "podium" }, new HashSet<string>(noms));
            Assert.Equal(new[] { "arrivée", "podium" }, noms.TakeLast(2));
            // At 60 images/s the moments' frame counts must add up to the announced seconds within
            // half a second; for example, 1800 frames for 30 s.
            Assert.InRange(moments.Sum(m => int.Parse(m.Groups[2].Value)) / 60.0, secondes - 0.5, secondes + 0.5);
            // Arrival and podium together must last 11.5 s, that is 690 frames, with at most 2
            // more.
            Assert.InRange((double)moments.TakeLast(2).Sum(m => int.Parse(m.Groups[2].Value)), 11.5 * 60, 11.5 * 60 + 2);
            Assert.Equal(20, l.SkipWhile(x => x != "  les pires images :").Skip(1).Count(x => x.StartsWith("       17 ms à ")));
        }

        [Fact]
        public void EnPauseLaCarriereEtLesPreferencesSEcriventLaCarrierePartEtAuRetourLaSessionReprend()
        {
            int port = Aides.PortLibre();
            var service = new ServiceCompte();
            service.Demarrer(port);
            ServeurReunion reunion = new ServeurReunion(), relance = null;
            try
            {
                CompteJoueur.Adresse = "http://127.0.0.1:" + port + "/";
                using var jeu = new JeuDemarre();
                bool cree = false;
                CompteJoueur.Lancer(CompteJoueur.Creer("Pauline", "FR", _ => cree = true));
                Aides.Jouer(() => cree);
                string carriere = Path.Combine(Application.persistentDataPath, "carriere.json");
                string prefs = Path.Combine(Application.persistentDataPath, "prefs");
                // Round-tripping a new DonneesCarriere through JSON resets the shared career data
                // in place, so the file then holds exactly this one race.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(new DonneesCarriere()), Carriere.Donnees);
                Carriere.InscrireResultat(1, false, 71.5, 40000);
                Carriere.Enregistrer();

                // Pendant les mesures et les vérifications, la pause n'écrit ni n'envoie la carrière en attente.
                Carriere.SansEnregistrement = true;
                // This second race is recorded while SansEnregistrement is set, so the following
                // pause must neither write it nor send it.
                Carriere.InscrireResultat(2, false, 73.5, 40000);
                Lecteur.Commander("pause");
                // The wait uses a real second, because any send would complete asynchronously.
                DateTime uneSeconde = DateTime.UtcNow.AddSeconds(1);
                Aides.Jouer(() => DateTime.UtcNow > uneSeconde);
                Assert.Equal(1, JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(carriere)).courses);
                Assert.Equal(0, CompteJoueur.Courses);

                Carriere.SansEnregistrement = false;
                // Deleting prefs shows that the next pause rewrites the file.
                File.Delete(prefs);
                Lecteur.Commander("pause");
                Assert.Equal(2, JsonUtility.FromJson<DonneesCarriere>(File.ReadAllText(carriere)).courses);
                // The pause writes both races and marks in prefs that the career still has to be
                // sent.
                Assert.Contains("\"carriere.arenvoyer\":\"i:1\"", File.ReadAllText(prefs));
                Aides.Jouer(() => !Carriere.ARenvoyer);
                // Places 1 and 2 were recorded, giving 2 races and 1 victory once the career
                // reaches the service.
                Assert.Equal((2, 1), (CompteJoueur.Courses, CompteJoueur.Victoires));
                Lecteur.Commander("reprise");

                // La réunion perdue : au retour, la session se reconnecte sans attendre son prochain essai.
                int portReunion = Aides.PortLibre();
                reunion.Demarrer(portReunion, false);
                SessionEnLigne session = SessionEnLigne.Ouvrir("Pauline", "127.0.0.1:" + portReunion);
                Aides.Jouer(() => session.Connecte);
                session.Creer(1);
                Aides.Jouer(() => session.Salon != null);
                // Disposing the meeting server drops the connection, so the session enters reprise
                // and counts its first retry.
                reunion.Dispose();
                Aides.Jouer(() => session.Reprise);
                Assert.Equal(1, session.EssaisReprise);
                (relance = new ServeurReunion()).Demarrer(portReunion, false);
                Lecteur.Commander("pause");
                Lecteur.Commander("reprise");
                Lecteur.Trames(1);
                Assert.Equal(2, session.EssaisReprise);
                Aides.Jouer(() => session.Connecte);
                // The static session is closed before the servers are disposed in finally.
                SessionEnLigne.Fermer();
            }
            finally
            {
                relance?.Dispose();
                reunion.Dispose();
                service.Arreter();
            }
        }

        [Fact]
        public void LaLuminositeRegleLumieresEtVolume()
        {
            using var jeu = new JeuDemarre();
            Lecteur.Trames(2);
            var niveaux = new List<(float ambiante, float soleil, float ombre, float exposition)>();
            for (int i = 0; i < Luminosite.Noms.Length; i++)
            {
                // Saving each level through Reglages must reapply the lights and the global
                // Luminosité volume before they are read.
                Reglages.Enregistrer(Reglages.Actuels.AvecLuminosite(i));
                Volume volume = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.name == "Luminosité");
                Assert.True(volume.isGlobal);
                Assert.True(volume.sharedProfile.TryGet(out ColorAdjustments couleurs));
                niveaux.Add((RenderSettings.ambientIntensity, RenderSettings.sun.intensity, RenderSettings.sun.shadowStrength, couleurs.postExposure.value));
            }
            // From one level to the next, ambient rises by 0.45, sun by 0.1 and exposure by 0.4,
            // while shadow strength falls by 0.2 and then 0.15.
            Assert.Equal(new[] { (1f, 1f, 1f, 0.1f), (1.45f, 1.1f, 0.8f, 0.5f), (1.9f, 1.2f, 0.65f, 0.9f) },
                niveaux.Select(n => (Arrondi(n.ambiante), Arrondi(n.soleil), Arrondi(n.ombre), Arrondi(n.exposition))));
            // The last level saved, index 2, is the one that remains.
            Assert.Equal(2, Reglages.NiveauLuminosite);
        }

        /// <summary>
        /// Rounding to three decimals absorbs float error; for example, 1.4500001 becomes 1.45.
        /// </summary>
        static float Arrondi(float x) => (float)Math.Round(x, 3);
    }
}
