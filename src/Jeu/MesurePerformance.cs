/*
 * When the game is started with "-mesure", a host object kept across scene loads runs a scripted
 * benchmark and then quits. Start records machine details and times the menu. It then loads the
 * race scene and times three camera views, optionally plays one full race and then a series of
 * races. Each nested routine is awaited with yield return, so they run one after another and all
 * append to the single shared report. The report is written once, next to the data folder. The
 * flags "-captures", "-course-entiere" and "-courses N" add screenshots, a per-phase breakdown of
 * one whole race, and a memory table across races.
 */
using System.IO;
using System.Text;
using LanmeRex.Simulation;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Banc d'essai : « LanmeRex.exe -mesure » mesure le menu puis la course sous plusieurs vues,
    /// et écrit le rendement dans un fichier texte à côté du dossier des données.
    /// </summary>
    public sealed class MesurePerformance : MonoBehaviour
    {
        /// <summary>
        /// Runs once, after the first scene has loaded; without the "-mesure" argument it returns
        /// before changing anything.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Lancer()
        {
            string[] parametres = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(parametres, "-mesure") < 0)
                return;
            // Prevents a second host when a benchmark object already exists.
            if (FindFirstObjectByType<MesurePerformance>() != null)
                return;
            Carriere.SansEnregistrement = true;
            // Dans une fenêtre qui n'a pas le premier plan, Unity met la simulation en pause et le
            // bilan ne vient jamais : les balayages automatiques se retrouvent dans ce cas.
            Application.runInBackground = true;
            var hote = new GameObject("Banc d'essai");
            // Start later calls LoadScene; without DontDestroyOnLoad the host, and the coroutine
            // running on it, would be destroyed with the menu scene.
            DontDestroyOnLoad(hote);
            hote.AddComponent<MesurePerformance>();
        }

        /// <summary>
        /// Shared by every measuring routine; it reaches disk only at the end of Start, so an
        /// interrupted run leaves no report file.
        /// </summary>
        private readonly StringBuilder _bilan = new StringBuilder();

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, and each yielded IEnumerator is run to
        /// completion before the next line. The two-second real-time wait lets the menu settle
        /// before timing begins.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            _bilan.AppendLine("Paddock Kings — banc d'essai");
            _bilan.AppendLine($"Carte graphique : {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize} Mo), {SystemInfo.graphicsDeviceType}");
            _bilan.AppendLine($"Processeur : {SystemInfo.processorType}, mémoire {SystemInfo.systemMemorySize} Mo");
            _bilan.AppendLine($"Écran : {Screen.width} x {Screen.height}");
            yield return new WaitForSecondsRealtime(2f);

            yield return Capturer("menu");
            yield return Mesurer("Menu", 6f);

            // The scene switch only takes effect on a later frame, hence the yield before looking
            // for the race camera.
            SceneManager.LoadScene("Course");
            yield return null;
            CameraCourse cam = FindFirstObjectByType<CameraCourse>();
            if (cam != null)
                cam.vue = VueCourse.Tele;
            yield return null;
            yield return Capturer("chargement");
            yield return new WaitForSecondsRealtime(3f);

            // Looked up again after the three-second wait; if there is still no camera, the view
            // loop is skipped and only the optional sections below run.
            CameraCourse camera = FindFirstObjectByType<CameraCourse>();
            if (camera != null)
            {
                // Trois vues de la course, mesurées et captées chacune.
                foreach (VueCourse vue in new[] { VueCourse.Poursuite, VueCourse.Tele, VueCourse.Sulky })
                {
                    camera.vue = vue;
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Capturer(vue.ToString().ToLowerInvariant());
                    // Started with StartCoroutine instead of being yielded, so hand tracking runs
                    // alongside the 8-second measurement; its 7-second window ends inside it.
                    if (vue == VueCourse.Sulky)
                        StartCoroutine(SuivreMains(7f));

                    yield return Mesurer("Course, vue " + vue, 8f);
                }
            }

            // « LanmeRex.exe -mesure -course-entiere » prend en plus les pires images et le
            // ramassage de mémoire sur une course jouée de bout en bout, hors carrière.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-course-entiere") >= 0)
            {
                if (camera != null)
                    camera.vue = VueCourse.Poursuite;
                yield return CourseEntiere();
            }

            // Returns at once unless a positive "-courses N" was given.
            yield return CoursesDeSuite();

            // The path goes one level up from the data folder; screenshots from Capturer land in
            // the same folder.
            File.WriteAllText(Path.Combine(Application.dataPath, "..", "mesure-performance.txt"), _bilan.ToString());
            Application.Quit();
        }

        /// <summary>
        /// « -courses 20 » joue vingt courses d'affilée hors carrière et relève la mémoire après
        /// chacune. Plat, le relevé prouve que rien ne s'empile ; en pente, la colonne qui grandit
        /// dit laquelle.
        /// </summary>
        private System.Collections.IEnumerator CoursesDeSuite()
        {
            string[] parametres = System.Environment.GetCommandLineArgs();
            int pos = System.Array.IndexOf(parametres, "-courses");
            // nombre stays 0 when the flag is absent, is the last argument, or is followed by a
            // non-integer. For example, "-courses 20" reads "20" at pos + 1 and plays 20 races.
            int nombre = pos >= 0 && pos + 1 < parametres.Length && int.TryParse(parametres[pos + 1], out int n) ? n : 0;
            if (nombre <= 0)
                yield break;

            _bilan.AppendLine();
            _bilan.AppendLine($"{nombre} courses d'affilée — ce que la mémoire devient");
            _bilan.AppendLine("course  mémoire gérée  textures  maillages  matières  images/s");
            for (int numero = 1; numero <= nombre; numero++)
            {
                // Each iteration reloads the scene for a fresh race. After a 4-second wait, the
                // presentation is skipped so the ten seconds sampled are racing.
                SceneManager.LoadScene("Course");
                yield return null;
                yield return new WaitForSecondsRealtime(4f);
                CourseJeu jeu = FindFirstObjectByType<CourseJeu>();
                if (jeu != null)
                    jeu.PasserPresentation();

                float cumul = 0f;
                int images = 0;
                float fin = Time.realtimeSinceStartup + 10f;
                while (Time.realtimeSinceStartup < fin)
                {
                    cumul += Time.unscaledDeltaTime;
                    images++;
                    yield return null;
                }
                // A collection and an asset unload are forced before counting. The figures then
                // reflect what is still referenced, not garbage waiting to be collected.
                // GetTotalMemory(false) does not force another collection.
                System.GC.Collect();
                yield return Resources.UnloadUnusedAssets();
                yield return null;
                long mem = System.GC.GetTotalMemory(false);
                int texs = Resources.FindObjectsOfTypeAll<Texture>().Length;
                int maillages = Resources.FindObjectsOfTypeAll<Mesh>().Length;
                int mats = Resources.FindObjectsOfTypeAll<Material>().Length;
                // Bytes divided by 1048576 give megabytes: 52428800 shows as 50.0 Mo. Frames per
                // second is frames over summed delta: 600 frames in 10.0 s gives 60.0. Max(0.001)
                // avoids dividing by zero.
                _bilan.AppendLine($"{numero,6}{mem / 1048576.0,15:0.0} Mo{texs,8}{maillages,11}{mats,10}{images / Mathf.Max(0.001f, cumul),10:0.0}");
            }
        }

        /// <summary>
        /// Une course complète, de la présentation au podium, et les pires images repérées :
        /// où le jeu marque le pas, avec l'annonce sous les yeux.
        /// </summary>
        private System.Collections.IEnumerator CourseEntiere()
        {
            CourseJeu jeu = FindFirstObjectByType<CourseJeu>();
            if (jeu == null)
            {
                _bilan.AppendLine("Course entière : pas de course");
                yield break;
            }
            // Per-frame managed allocation counter. When it is not valid, each frame records -1
            // bytes, which is clamped to 0 in the per-phase sum.
            ProfilerRecorder alloue = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<float>> parMoment = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<float>>();
            System.Collections.Generic.Dictionary<string, double> memoire = new System.Collections.Generic.Dictionary<string, double>();
            System.Collections.Generic.Dictionary<string, int> ramassages = new System.Collections.Generic.Dictionary<string, int>();
            var pires = new System.Collections.Generic.List<(float temps, string moment, float quand, long octets, bool ramassage, string annonce)>();
            float t = 0f;
            float depuisArrivee = -1f;
            int gcAvant = System.GC.CollectionCount(0);
            // Sampling stops after 480 s of measured time, or 11.5 s after the arrival phase first
            // appears.
            while (t < 480f)
            {
                yield return null;
                float image = Time.unscaledDeltaTime;
                t += image;
                // Labels are tested in order: warm-up, setup, arrival, then podium during the
                // ceremony. Otherwise a frame is "dernière ligne droite" when
                // CameraCourse.LigneDroite exceeds 0.3, and "course" if not. Each new label gets
                // its own frame list and zeroed totals.
                string moment = jeu.Phase == PhaseCourse.Echauffement ? "échauffement"
                              : jeu.Phase == PhaseCourse.MiseEnPlace ? "mise en place"
                              : jeu.Phase == PhaseCourse.Arrivee ? (PodiumArrivee.EnCeremonie ? "podium" : "arrivée")
                              : CameraCourse.LigneDroite > 0.3f ? "dernière ligne droite" : "course";
                if (!parMoment.TryGetValue(moment, out var liste))
                {
                    parMoment[moment] = liste = new System.Collections.Generic.List<float>();
                    memoire[moment] = 0;
                    ramassages[moment] = 0;
                }
                liste.Add(image);
                long octets = alloue.Valid ? alloue.LastValue : -1;
                memoire[moment] += System.Math.Max(0L, octets);
                int gc = System.GC.CollectionCount(0);
                // A change in the generation-0 count since the previous frame flags this frame.
                // Several collections within one frame still count once.
                bool gcLancé = gc != gcAvant;
                if (gcLancé)
                    ramassages[moment]++;
                gcAvant = gc;
                // The announcement text is kept only for frames longer than 50 ms.
                pires.Add((image, moment, t, octets, gcLancé, image > 0.05f ? jeu.Annonce : null));
                // Once the list passes 400 entries, it is sorted slowest first and cut to 40. The
                // slowest frames seen so far always survive, and the list never grows past 401.
                if (pires.Count > 400)
                {
                    pires.Sort((a, b) => b.temps.CompareTo(a.temps));
                    pires.RemoveRange(40, pires.Count - 40);
                }

                if (jeu.Phase == PhaseCourse.Arrivee)
                {
                    // -1 means "not arrived yet"; the first arrival frame resets it to 0 before
                    // adding its duration.
                    if (depuisArrivee < 0f)
                        depuisArrivee = 0f;
                    depuisArrivee += image;
                    if (depuisArrivee > 11.5f)
                        break;
                }
            }
            alloue.Dispose();

            _bilan.AppendLine($"Course entière ({t:0} s, vue poursuite) :");
            foreach (var kv in parMoment)
            {
                var liste = kv.Value;
                liste.Sort();
                float somme = 0f;
                foreach (float image in liste)
                    somme += image;
                // Index of the 99th percentile in the sorted times: with 500 frames, min(499, 495)
                // = 495. A 0.025 s frame there is reported as 40.
                float pire = liste[Mathf.Min(liste.Count - 1, (int)(liste.Count * 0.99f))];
                float max = liste[liste.Count - 1];
                // 0.0334 s sits just above one frame at 30 images per second (33.3 ms).
                int decroches = 0;
                foreach (float image in liste)
                    if (image > 0.0334f)
                        decroches++;
                // Allocation per frame is the phase total divided by its frame count, then by 1024
                // for kilobytes.
                _bilan.AppendLine($"  {kv.Key,-22} {liste.Count,4} images, {liste.Count / somme,4:0} images/s, pire 1 % {1f / pire,4:0}, pire image {max * 1000f,5:0} ms, {decroches,3} de plus de 33 ms, {memoire[kv.Key] / liste.Count / 1024,6:0.0} Ko alloués par image, {ramassages[kv.Key]} ramassage(s)");
            }

            // Les pires images : là où le jeu marque vraiment le pas, avec l'annonce sous les yeux.
            pires.Sort((a, b) => b.temps.CompareTo(a.temps));
            _bilan.AppendLine("  les pires images :");
            // At most 20 lines, slowest first, after the final full sort.
            for (int i = 0; i < Mathf.Min(20, pires.Count); i++)
                _bilan.AppendLine($"    {pires[i].temps * 1000f,5:0} ms à {pires[i].quand,5:0.0} s ({pires[i].moment}), {pires[i].octets / 1024.0:0} Ko alloués" + (pires[i].ramassage ? ", RAMASSAGE DE MÉMOIRE" : "") + (string.IsNullOrEmpty(pires[i].annonce) ? "" : $" — annonce : {pires[i].annonce}"));
        }

        private System.Collections.IEnumerator Capturer(string nom)
        {
            string[] parametres = System.Environment.GetCommandLineArgs();
            // Does nothing unless "-captures" was given.
            if (System.Array.IndexOf(parametres, "-captures") < 0)
                yield break;
            // Waiting for the end of the frame makes the capture read a fully rendered image. The
            // texture is destroyed right after encoding.
            yield return new WaitForEndOfFrame();
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(Application.dataPath, "..", $"capture-{nom}.png"), image.EncodeToPNG());
            Destroy(image);
            yield return null;
        }

        /// <summary>De combien la main gauche du driver et la caméra bougent, dans le repère du
        /// cheval, pendant la durée donnée en vue sulky.</summary>
        private System.Collections.IEnumerator SuivreMains(float duree)
        {
            CourseJeu jeu = FindFirstObjectByType<CourseJeu>();
            // Any missing link in the chain from race to player to rig to left hand leaves main
            // null, and the report says the hands were not found.
            ChevalProvisoire attelage = jeu != null && jeu.Joueur != null ? jeu.AttelageDe(jeu.Joueur) : null;
            Transform main = attelage != null ? attelage.MainGauche : null;
            Camera cam = Camera.main;
            if (main == null || cam == null)
            {
                _bilan.AppendLine("Mains du driver : introuvables");
                yield break;
            }
            // Extremes are seeded so that the first sample sets both bounds. Ranges are in metres
            // and are multiplied by 100 for centimetres: a hand height going from 1.20 to 1.23
            // reports 3.0 cm.
            float yMin = float.MaxValue, yMax = float.MinValue, zMin = float.MaxValue, zMax = float.MinValue;
            float cMin = float.MaxValue, cMax = float.MinValue;
            int allure = jeu.Joueur.Allure;
            bool commande = false;
            float t = 0f;
            while (t < duree)
            {
                yield return new WaitForEndOfFrame();
                t += Time.unscaledDeltaTime;
                // Set once, and never reset, if on any sampled frame the gait differs from the
                // starting one or ModeCourse is no longer its default.
                if (jeu.Joueur.Allure != allure || jeu.Joueur.ModeCourse != default)
                    commande = true;
                // Dans le repère du cheval : indépendant de la position de la caméra, et c'est
                // aussi ce que voit le joueur — les mains dans son cadre, le cheval qui passe dessous.
                Vector3 main_local = attelage.Repere.InverseTransformPoint(main.position);
                Vector3 cam_local = attelage.Repere.InverseTransformPoint(cam.transform.position);
                yMin = Mathf.Min(yMin, main_local.y); yMax = Mathf.Max(yMax, main_local.y);
                zMin = Mathf.Min(zMin, main_local.z); zMax = Mathf.Max(zMax, main_local.z);
                cMin = Mathf.Min(cMin, cam_local.y); cMax = Mathf.Max(cMax, cam_local.y);
            }
            _bilan.AppendLine($"Vue sulky, {(commande ? "avec un changement d'allure" : "sans aucune commande")} : main gauche du driver {(yMax - yMin) * 100f:0.0} cm en hauteur et {(zMax - zMin) * 100f:0.0} cm d'avant en arrière ; caméra {(cMax - cMin) * 100f:0.0} cm en hauteur");
        }

        /// <summary>
        /// Samples unscaled frame times for duree seconds. It averages four render counters and the
        /// CPU and GPU frame timings, then writes two report lines.
        /// </summary>
        private System.Collections.IEnumerator Mesurer(string nom, float duree)
        {
            var images = new System.Collections.Generic.List<float>();
            double cpu = 0, gpu = 0;
            int nTemps = 0;
            // Lots, changements de matière, triangles : le volume que le rendu encaisse, à côté ;
            // les images par seconde seules ne disent pas pourquoi une carte n'y arrive pas.
            ProfilerRecorder[] compteurs = {
                ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count"),
                ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count"),
                ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count"),
                ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count")
            };
            // One running sum per counter. nCompteurs counts every frame, so the averages divide
            // by all sampled frames.
            double[] sommes = new double[compteurs.Length];
            int nCompteurs = 0;
            float t = 0f;
            while (t < duree)
            {
                yield return null;
                float image = Time.unscaledDeltaTime;
                t += image;
                images.Add(image);
                for (int i = 0; i < compteurs.Length; i++)
                    if (compteurs[i].Valid)
                        sommes[i] += compteurs[i].LastValue;
                nCompteurs++;
                FrameTimingManager.CaptureFrameTimings();
                // Fills the one-element buffer. A result of 0 means no timing was available; if
                // that happens on every frame, the CPU and GPU figures print as -1.
                if (FrameTimingManager.GetLatestTimings(1, _temps) > 0)
                {
                    cpu += _temps[0].cpuFrameTime;
                    gpu += _temps[0].gpuFrameTime;
                    nTemps++;
                }
            }
            images.Sort();
            float somme = 0f;
            foreach (float image in images)
                somme += image;
            // Max(1) avoids dividing by zero when no frame was sampled; in that case pire is 0 and
            // "au pire" prints 0.
            float moyenne = somme / Mathf.Max(1, images.Count);
            float pire = images.Count > 0 ? images[Mathf.Min(images.Count - 1, (int)(images.Count * 0.99f))] : 0f;
            _bilan.AppendLine($"{nom,-24} {1f / moyenne,5:0} images/s en moyenne, {(pire > 0f ? 1f / pire : 0f),5:0} au pire (1 %), processeur {(nTemps > 0 ? cpu / nTemps : -1),5:0.0} ms, carte {(nTemps > 0 ? gpu / nTemps : -1),5:0.0} ms, niveau {QualiteAdaptative.Niveau}");
            // Shows "?" for a counter that is not valid when the report is written.
            string moyenne_compteur(int i) => compteurs[i].Valid && nCompteurs > 0 ? (sommes[i] / nCompteurs).ToString("N0") : "?";
            _bilan.AppendLine($"    lots {moyenne_compteur(0)}, changements de matière {moyenne_compteur(1)}, triangles {moyenne_compteur(2)}, objets à ombre {moyenne_compteur(3)}");
            foreach (ProfilerRecorder r in compteurs)
                r.Dispose();
        }

        /// <summary>
        /// One-element buffer reused on every frame by Mesurer.
        /// </summary>
        private readonly FrameTiming[] _temps = new FrameTiming[1];
    }
}
