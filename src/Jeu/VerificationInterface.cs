/*
 * Runs a one-shot automated layout check when the process starts with the "-chevauchements"
 * argument. A bootstrap hook creates a persistent object carrying this component, and its Start
 * coroutine waits for the menu and loading to finish, shows each menu screen by index, then loads
 * the race scene and steps through its phases. After each screen, Examiner walks the active root
 * canvases, measures the visible letters of Text components and the bounds of interactable Buttons
 * in root-canvas space, and collects off-screen, overflow, overlap and too-small findings plus
 * readability and scaling notes. Each screen is also saved as a PNG, and the report is written
 * beside the data folder before the application quits.
 */
using UnityEngine;
using UnityEngine.UI;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using LanmeRex.Jeu;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Autocontrôle des interfaces — déclenché par les réglages de lancement (-chevauchements).
    /// Parcourt les écrans du menu et la course, et relève tous les textes dont la
    /// boîte se recoupe avec celle d'un texte d'un autre cadre.
    /// </summary>
    public sealed class VerificationInterface : MonoBehaviour
    {
        /// <summary>
        /// Report text gathered across every examined screen and written out once at the end of
        /// Start.
        /// </summary>
        readonly StringBuilder _bilan = new StringBuilder();
        /// <summary>
        /// Overlap margin in root-canvas units: an intersection must exceed 2 in both width and
        /// height to count, so texts that merely touch are ignored.
        /// </summary>
        const float Tolerance = 2f;
        /// <summary>
        /// Running total of findings across all screens; zero produces the "AUCUN CHEVAUCHEMENT"
        /// closing line.
        /// </summary>
        int _defauts;

        /// <summary>
        /// Runs once after the first scene loads and does nothing unless the command line holds
        /// "-chevauchements"; the FindFirstObjectByType check prevents a second checker from being
        /// created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Lancer()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-chevauchements") < 0) return;
            if (FindFirstObjectByType<VerificationInterface>() != null) return;

            // Rien n'est enregistré pendant le contrôle, et il continue sans le focus.
            Carriere.SansEnregistrement = true;
            Application.runInBackground = true;
            // Les réglages d'affichage suivent l'appareil choisi comme s'il était réel.
            if (Array.IndexOf(args, "-telephone") >= 0) Ecran.ForceTactile = true;
            // "-portrait" and "-paysage" both set Ecran.Force; if both are given, the later check
            // wins and landscape is imposed.
            if (Array.IndexOf(args, "-portrait")  >= 0) Ecran.Force = true;
            if (Array.IndexOf(args, "-paysage")   >= 0) Ecran.Force = false;
            // La zone sûre d'un iPhone est imposée à la session, selon l'orientation choisie.
            if (Array.IndexOf(args, "-encoche")   >= 0) ZoneSure.ImposerCelleDunIPhone(Ecran.Portrait);

            // DontDestroyOnLoad keeps the checker alive when Start later loads the "Course" scene;
            // without it the coroutine would stop at the scene change.
            var go = new GameObject("Contrôle des interfaces");
            DontDestroyOnLoad(go);
            go.AddComponent<VerificationInterface>();
        }

        /// <summary>
        /// Drives the whole run: each screen is shown, given frames to lay out, examined, then
        /// photographed, so Examiner reads the layout before Photographier spends its own wait.
        /// </summary>
        IEnumerator Start()
        {
            _bilan.AppendLine("Paddock Kings — contrôle des interfaces");
            // The header records the real screen size and which device settings were imposed, so
            // reports from different runs can be told apart.
            _bilan.AppendLine("Écran " + Screen.width + " × " + Screen.height
                + (Ecran.ForceTactile == true ? ", écrits de téléphone" : "")
                + (Ecran.Force.HasValue ? (Ecran.Force.Value ? ", portrait imposé" : ", paysage imposé") : ""));
            _bilan.AppendLine();

            // On attend le menu, puis la fin du chargement.
            MenuPrincipal menu = null;
            // Polls every half-second of real time, for at most 80 polls, until the menu exists;
            // WaitForSecondsRealtime keeps counting even if the time scale is zero.
            for (float temps = 0f; temps < 40f && menu == null; temps += 0.5f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                menu = FindFirstObjectByType<MenuPrincipal>();
            }
            // Then waits up to 90 seconds while an active Chargement remains; the loop ends at
            // once when none is found.
            for (float temps = 0f; temps < 90f; temps += 0.5f)
            {
                var chargement = FindFirstObjectByType<Chargement>();
                if (chargement == null || !chargement.isActiveAndEnabled) break;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return new WaitForSecondsRealtime(1.5f);

            // A missing menu skips the menu screens but the race phases are still checked and the
            // report is still written.
            if (menu == null)
                _bilan.AppendLine("  (le menu n'est pas apparu : rien de vérifié de ce côté)");

            if (menu != null)
            {
                //  Les écrans du menu, montrés l'un après l'autre.
                var noms = new[] { "accueil", "écurie", "choix de la course", "courses de légende", "avant la course", "mon driver : couleurs", "mon driver : équipement", "paramètres", "en ligne", "boutique", "conditions", "profil", "amis", "classé", "écuries", "défis", "pass", "événements", "écurie : fiche du cheval", "avant la course : fiche du cheval" };
                // The index given to MontrerEcran is the array position, so the labels must stay
                // in the menu's screen order; one label out of place mislabels every later entry.
                for (int ecran = 0; ecran < noms.Length; ecran++)
                {
                    menu.MontrerEcran(ecran);
                    // One frame lets the shown screen activate, ForceUpdateCanvases rebuilds
                    // layouts, and a second frame lets them settle before measuring.
                    yield return null;
                    Canvas.ForceUpdateCanvases();
                    yield return null;
                    Examiner("menu — " + noms[ecran]);
                    yield return Photographier("menu — " + noms[ecran]);
                }
            }

            //  La course, phase par phase.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Course");
            // LoadScene takes effect on a later frame; the 3-second wait lets the race
            // presentation appear before it is examined.
            yield return null;

            yield return new WaitForSecondsRealtime(3f);
            Canvas.ForceUpdateCanvases();
            Examiner("course — présentation des partants");
            yield return Photographier("course — présentation des partants");

            var jeu = FindFirstObjectByType<CourseJeu>();
            // Skipping the presentation moves the race to its setup phase; without a CourseJeu the
            // later phases are examined as they stand.
            if (jeu != null) jeu.PasserPresentation();
            yield return new WaitForSecondsRealtime(4f);
            Canvas.ForceUpdateCanvases();
            Examiner("course — mise en place");
            yield return Photographier("course — mise en place");

            // About half a minute into the running race; this label is the one Examiner recognises
            // to switch on the race panel report.
            yield return new WaitForSecondsRealtime(25f);
            Canvas.ForceUpdateCanvases();
            Examiner("course — en course");
            yield return Photographier("course — en course");

            var interfaceCourse = FindFirstObjectByType<InterfaceCourse>();
            // Reopens the programme overlay so it is examined on top of the race.
            if (interfaceCourse != null) interfaceCourse.OuvrirProgramme();
            yield return new WaitForSecondsRealtime(1f);
            Canvas.ForceUpdateCanvases();
            Examiner("course — programme rappelé");
            yield return Photographier("course — programme rappelé");

            _bilan.AppendLine();
            _bilan.AppendLine(_defauts == 0 ? "AUCUN CHEVAUCHEMENT" : _defauts + " défaut(s)");
            // The report goes one level above Application.dataPath, next to the data folder,
            // overwriting any earlier report.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Application.dataPath, "..", "chevauchements.txt"), _bilan.ToString());
            Application.Quit();
        }


        //  ================================================================
        //   État des panneaux de l'interface de course pendant la course :
        //  vus, éteints ou inexistants.
        //  ================================================================
        private string _quiEstPetit = "";
        /// <summary>
        /// True only while the "course — en course" screen is examined; set by Examiner and read by
        /// PanneauxDeCourse.
        /// </summary>
        bool _enCourse;
        /// <summary>
        /// Cached by DossierDesPhotos so the folder is cleared only once per run.
        /// </summary>
        string _dossierPhotos;
        /// <summary>
        /// Shared photo counter, incremented before use, so the first file is prefixed "01".
        /// </summary>
        int _numeroPhoto;

        /// <summary>
        /// Searches inactive objects too, so an object named Radar, Place or Classement is reported
        /// as shown, switched off, or absent; if several share a name, the last one enumerated
        /// decides.
        /// </summary>
        string PanneauxDeCourse()
        {
            if (!_enCourse) return "";
            string radar = "inexistant", place = "inexistant", classement = "inexistant";
            foreach (RectTransform t in FindObjectsByType<RectTransform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t == null) continue;
                string d = t.gameObject.activeInHierarchy ? "vu" : "ÉTEINT";
                if (t.name == "Radar") radar = d;
                else if (t.name == "Place") place = d;
                else if (t.name == "Classement") classement = d;
            }
            return "   [radar " + radar + " · place " + place + " · classement " + classement + "]";
        }

        //  ================================================================
        //   Les images de chaque écran — relues par un œil, pas seulement par chiffres.
        //  Elles sont rangées selon l'appareil imposé
        // (photos/ordinateur, telephone-debout, telephone-couche).
        //  ================================================================
        string DossierDesPhotos()
        {
            if (_dossierPhotos != null) return _dossierPhotos;
            // Not forced touch gives "ordinateur"; forced touch with Ecran.Force true gives
            // "telephone-debout"; forced touch with Force false or unset gives "telephone-couche".
            string gabarit = Ecran.ForceTactile != true ? "ordinateur"
                : Ecran.Force == true ? "telephone-debout" : "telephone-couche";
            _dossierPhotos = System.IO.Path.Combine(Application.dataPath, "..", "photos", gabarit);
            // Earlier photos for the same device layout are deleted so the folder holds only this
            // run; file system errors are ignored and the path is returned anyway.
            try
            {
                if (System.IO.Directory.Exists(_dossierPhotos))
                    System.IO.Directory.Delete(_dossierPhotos, true);
                System.IO.Directory.CreateDirectory(_dossierPhotos);
            }
            catch { }
            return _dossierPhotos;
        }

        /// <summary>
        /// Builds a file name from the screen label, waits for text to finish writing, hides the
        /// developer console and captures at end of frame so the image holds a fully rendered
        /// frame.
        /// </summary>
        IEnumerator Photographier(string ecran)
        {
            string nom = "";
            // Every character that is not a letter or digit becomes '-', runs are collapsed and
            // ends trimmed: the second photo labelled "menu — écurie" goes "menu---écurie" →
            // "menu-écurie" → "02-menu-écurie.png".
            foreach (char c in ecran) nom += char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-';
            while (nom.Contains("--")) nom = nom.Replace("--", "-");
            nom = (++_numeroPhoto).ToString("00") + "-" + nom.Trim('-') + ".png";

            yield return new WaitForSecondsRealtime(0.8f); // les textes ont fini de s'écrire
            Debug.developerConsoleVisible = false;
            yield return new WaitForEndOfFrame();

            Texture2D image = null;
            try
            {
                // Capture or write failures are swallowed; a captured texture is destroyed
                // afterwards because it is not released on its own.
                image = ScreenCapture.CaptureScreenshotAsTexture();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(DossierDesPhotos(), nom), image.EncodeToPNG());
            }
            catch { }
            if (image != null) Destroy(image);
        }

        void Examiner(string ecran)
        {
            // Decides for this screen whether PanneauxDeCourse reports anything, by matching the
            // label prefix.
            _enCourse = ecran.StartsWith("course — en course");
            var trouves = new List<string>();
            // Readability state is reset here and filled by NoterLisibilite, so Lisibilite later
            // reflects only this screen.
            _plusPetit = float.MaxValue;
            _nombreEcrits = 0;
            _quiEstPetit = "";

            // Only root canvases are examined; a nested canvas is already covered by its root's
            // GetComponentsInChildren, so examining it again would report duplicates.
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!canvas.isActiveAndEnabled) continue;
                if (canvas.transform.parent != null && canvas.transform.parent.GetComponentInParent<Canvas>() != null)
                    continue;

                var racine = (RectTransform)canvas.transform;
                // When a full-screen opaque overlay is found, texts and buttons outside it are
                // skipped because they sit hidden behind it.
                var modale = Modale(canvas, racine);
                var ecrits = new List<Ecrit>();

                foreach (Text t in canvas.GetComponentsInChildren<Text>(false))
                {
                    // A text is kept only if non-empty, visibly opaque both itself and through its
                    // CanvasGroups, active, inside the overlay if any, and not under the Radar or
                    // the bottom bar.
                    if (t == null || string.IsNullOrEmpty(t.text)) continue;
                    if (t.color.a < 0.05f || AlphaEffectif(t.transform) < 0.05f) continue;
                    if (!t.isActiveAndEnabled) continue;
                    if (modale != null && !t.transform.IsChildOf(modale)) continue;
                    if (SousLeRadar(t.transform)) continue;
                    if (SousLaBarre(t.transform)) continue; // navigation ancrée en bas : hors du défilement

                    // Texts whose computed letter box is degenerate are dropped before any further
                    // check or comparison.
                    if (!BoiteDesLettres(t, racine, out Rect boite)) continue;
                    ecrits.Add(new Ecrit { texte = t, boite = boite, chemin = Chemin(t.transform) });
                    NoterLisibilite(t, racine);

                    // Les débordements d'écran sortent du cadre, qu'ils soient ou non dans une pile.
                    Rect cadreEcran = racine.rect;
                    // Off-screen is judged against the root canvas rect with a 2-unit margin,
                    // whatever layout group the text sits in.
                    string cote = DeQuelCote(boite, cadreEcran);
                    // Dans le défilement horizontal, hors portrait, seul un débordement sur les côtés compte.
                    if (!Ecran.Portrait && t.GetComponentInParent<DefilementMenu>() != null &&
                        cote != null && !cote.Contains("gauche") && !cote.Contains("droite")) cote = null;
                    if (cote != null)
                        trouves.Add("hors de l'écran " + cote + " : « " + Court(t.text) + " » (" + Chemin(t.transform) + ")");
                    // For non-wrapping text only: a preferred width of 230 in a 200-wide rect
                    // exceeds it by more than 1 unit and is reported as 30 px.
                    if (t.horizontalOverflow == HorizontalWrapMode.Overflow &&
                        t.preferredWidth > t.rectTransform.rect.width + 1f)
                        trouves.Add("déborde de son cadre de " + Mathf.RoundToInt(t.preferredWidth - t.rectTransform.rect.width)
                            + " px : « " + Court(t.text) + " » (" + Chemin(t.transform) + ")");
                }

                BoutonsAtteignables(canvas, racine, modale, trouves);

                // Each unordered pair of kept texts is compared once; a text and its ancestor are
                // never compared.
                for (int i = 0; i < ecrits.Count; i++)
                    for (int j = i + 1; j < ecrits.Count; j++)
                    {
                        var a = ecrits[i];
                        var b = ecrits[j];
                        if (Parente(a.texte.transform, b.texte.transform)) continue;

                        Rect c = Croisement(a.boite, b.boite);
                        // Boxes overlapping 10 × 2 are ignored because the height does not exceed
                        // Tolerance; 10 × 3 is reported.
                        if (c.width <= Tolerance || c.height <= Tolerance) continue;

                        trouves.Add("chevauchement de " + Mathf.RoundToInt(c.width) + " × " + Mathf.RoundToInt(c.height)
                            + " px : « " + Court(a.texte.text) + " » et « " + Court(b.texte.text) + " »  ["
                            + a.chemin + " / " + b.chemin + "]");
                    }
            }

            // These notes come from state left by this screen's pass and are appended to its line
            // whether it passed or not.
            string reduction = Lisibilite() + Reduction() + Toile();
            if (trouves.Count == 0)
                _bilan.AppendLine("  ok   " + ecran + reduction + PanneauxDeCourse());
            else
            {
                _defauts += trouves.Count;
                _bilan.AppendLine("  " + trouves.Count + " défaut(s) — " + ecran + reduction + PanneauxDeCourse());
                foreach (string d in trouves) _bilan.AppendLine("        " + d);
            }
        }

        // Les boutons actifs : hors de l'écran, l'un sur l'autre ou trop petits pour le doigt.
        void BoutonsAtteignables(Canvas canvas, RectTransform racine, Transform modale, List<string> trouves)
        {
            // The root height is the basis for converting to points; a zero or negative height
            // skips every button check.
            Rect cadre = racine.rect;
            float hauteurCadre = cadre.height;
            if (hauteurCadre <= 0f) return;

            // Deux boutons l'un sur l'autre : on le signale.
            var vus = new List<KeyValuePair<Button, Rect>>();

            foreach (Button bouton in canvas.GetComponentsInChildren<Button>(false))
            {
                // Only active, enabled, interactable buttons count, with the same overlay rule as
                // for texts.
                if (bouton == null || !bouton.isActiveAndEnabled || !bouton.interactable) continue;
                if (modale != null && !bouton.transform.IsChildOf(modale)) continue;
                RectTransform t = bouton.transform as RectTransform;
                if (t == null) continue;

                // Bounds of the button and its children in root space; boxes of 1 unit or less in
                // either direction are ignored.
                Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(racine, t);
                var boite = new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
                if (boite.width <= 1f || boite.height <= 1f) continue;

                string cote = DeQuelCote(boite, cadre);
                // Dans le défilement horizontal, hors portrait, seul un débordement sur les côtés compte.
                if (!Ecran.Portrait &&
                    t.GetComponentInParent<DefilementMenu>() != null && cote != null &&
                    !cote.Contains("gauche") && !cote.Contains("droite")) cote = null;
                if (cote != null)
                    trouves.Add("BOUTON hors de l'écran " + cote + " : « " + Court(Intitule(bouton)) + " » [bas "
                        + Mathf.RoundToInt(boite.yMin) + ", cadre " + Mathf.RoundToInt(cadre.yMin)
                        + ", échelle " + t.lossyScale.y.ToString("0.00") + "] (" + Chemin(t.transform) + ")");

                // Each new button is compared with those already kept, so each pair is seen once;
                // parent and child buttons and bottom-bar buttons are exempt.
                foreach (KeyValuePair<Button, Rect> vu in vus)
                {
                    if (t.IsChildOf(vu.Key.transform) || vu.Key.transform.IsChildOf(t)) continue;
                    if (SousLaBarre(t) || SousLaBarre(vu.Key.transform)) continue; // les barres se croisent toujours, elles changent de pages
                    Rect croisement = Rect.MinMaxRect(
                        Mathf.Max(boite.xMin, vu.Value.xMin), Mathf.Max(boite.yMin, vu.Value.yMin),
                        Mathf.Min(boite.xMax, vu.Value.xMax), Mathf.Min(boite.yMax, vu.Value.yMax));
                    if (croisement.width <= 2f || croisement.height <= 2f) continue;
                    float surface = croisement.width * croisement.height;
                    float plusPetiteAire = Mathf.Min(boite.width * boite.height, vu.Value.width * vu.Value.height);
                    // Reported only if the intersection covers at least a quarter of the smaller
                    // button: 100×40 and 60×40 overlapping 20×40 give 800 against a quarter of
                    // 2400 (600), so they are reported.
                    if (plusPetiteAire <= 1f || surface < plusPetiteAire * 0.25f) continue;
                    trouves.Add("BOUTONS l'un sur l'autre (" + Mathf.RoundToInt(croisement.width) + " × "
                        + Mathf.RoundToInt(croisement.height) + ") : « " + Court(Intitule(bouton)) + " » et « "
                        + Court(Intitule(vu.Key)) + " »  [" + Chemin(t.transform) + "]");
                }
                vus.Add(new KeyValuePair<Button, Rect>(bouton, boite));

                // Bouton de doigt : sur téléphone, on signale un bouton qui tombe sous le minimum tactile.
                if (Ecran.Tactile)
                {
                    // Fraction of root height times the reference height: a 40-unit button in an
                    // 800-high root in portrait is 40/800×844 ≈ 42 pt and passes; 25 units gives ≈
                    // 26 pt and is reported.
                    float hauteur = boite.height / hauteurCadre * HauteurEnPoints;
                    if (hauteur < 30f)
                        trouves.Add("BOUTON trop petit pour le doigt (" + hauteur.ToString("0") + " pt) : « "
                            + Court(Intitule(bouton)) + " » (" + Chemin(t.transform) + ")");
                }
            }
        }

        // La barre de navigation du bas, ancrée hors du défilement.
        static bool SousLaBarre(Transform t)
        {
            // The walk starts at the transform itself, so the bar object counts as under the bar.
            for (Transform c = t; c != null; c = c.parent)
                if (c.name == "Barre du bas") return true;
            return false;
        }

        // Texte qui porte un bouton : le premier dessous, sinon le nom du bouton.
        static string Intitule(Button b)
        {
            // Inactive children are searched too; with no text or an empty one, the GameObject
            // name is used.
            Text t = b.GetComponentInChildren<Text>(true);
            return t != null && !string.IsNullOrEmpty(t.text) ? t.text : b.gameObject.name;
        }

        // Le plus petit écrit de l'écran examiné, en points d'iPhone : en dessous de 12, le lecteur peine.
        float _plusPetit;
        /// <summary>
        /// Number of texts noted on the current screen; Lisibilite stays silent when it is zero.
        /// </summary>
        int _nombreEcrits;

        /// <summary>
        /// Called once per kept text; keeps the smallest font size found, converted to reference
        /// points, along with its short text and path.
        /// </summary>
        void NoterLisibilite(Text t, RectTransform racine)
        {
            _nombreEcrits++;
            float hauteur = racine.rect.height;
            if (hauteur <= 0f || racine.lossyScale.y == 0f) return;
            // L'échelle du texte est rapportée à celle de la racine.
            float echelle = t.transform.lossyScale.y / racine.lossyScale.y;
            // A fontSize of 24 at the root's own scale, in a 1600-high root in portrait, gives
            // 24/1600×844 ≈ 12.7 pt.
            float points = t.fontSize * echelle / hauteur * HauteurEnPoints;
            if (points > 0f && points < _plusPetit)
            {
                _plusPetit = points;
                _quiEstPetit = Court(t.text) + " · " + Chemin(t.transform);
            }
        }

        // Hauteur de référence d'un iPhone, en points : 844 debout, 390 couché.
        static float HauteurEnPoints => Ecran.Portrait ? 844f : 390f;
        /// <summary>
        /// Empty unless the layout is touch and at least one text was noted; under 12 pt the line
        /// adds "TROP PETIT".
        /// </summary>
        string Lisibilite()
        {
            if (!Ecran.Tactile || _nombreEcrits == 0) return "";
            return "   [plus petit écrit " + _plusPetit.ToString("0.0") + " pt sur " + _nombreEcrits + " écrits"
                + (_plusPetit < 12f ? "  TROP PETIT" : "") + " : « " + _quiEstPetit + " »]";
        }

        /// <summary>
        /// Reports the size of the first active canvas carrying a CanvasScaler; the search is
        /// unsorted, so which one wins among several is not fixed.
        /// </summary>
        static string Toile()
        {
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas.isActiveAndEnabled && canvas.GetComponent<CanvasScaler>() != null)
                {
                    Rect r = ((RectTransform)canvas.transform).rect;
                    return "   [toile " + Mathf.RoundToInt(r.width) + " × " + Mathf.RoundToInt(r.height) + "]";
                }
            return "";
        }

        // Un écran réduit ou agrandi dit s'il l'est par la hauteur ou par la largeur.
        static string Reduction()
        {
            // Smallest x scale among active AjusterEcran, never above 1, so 1 means nothing is
            // shrunk.
            float echelle = 1f;
            foreach (AjusterEcran a in FindObjectsByType<AjusterEcran>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled)
                    echelle = Mathf.Min(echelle, a.transform.localScale.x);

            // Le plus grand agrandissement, rapporté seulement si rien n'est réduit.
            float echelleJeu = 1f;
            // Largest x scale above 1 and the AjusterEcran holding it.
            AjusterEcran jeu = null;
            foreach (AjusterEcran a in FindObjectsByType<AjusterEcran>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled && a.transform.localScale.x > echelleJeu)
                {
                    echelleJeu = a.transform.localScale.x;
                    jeu = a;
                }
            // Enlargement is reported only when nothing is shrunk, with a 0.5 % tolerance; the
            // limiting direction is whichever of ParLaHauteur and ParLaLargeur is smaller.
            if (echelle > 0.995f && echelleJeu > 1.005f && jeu != null)
                return "   (agrandi à " + Mathf.RoundToInt(echelleJeu * 100f) + " %, bridé par "
                    + (jeu.ParLaHauteur < jeu.ParLaLargeur ? "la HAUTEUR" : "la LARGEUR : " + QuiForce()) + ")";
            if (echelle > 0.995f) return "";

            // Takes the factors of the last active AjusterEcran enumerated at the minimum scale.
            float deHauteur = 1f, deLargeur = 1f;
            foreach (AjusterEcran a in FindObjectsByType<AjusterEcran>(FindObjectsSortMode.None))
                if (a.isActiveAndEnabled && a.transform.localScale.x <= echelle + 0.001f)
                {
                    deHauteur = a.ParLaHauteur;
                    deLargeur = a.ParLaLargeur;
                }
            // A gap over 0.01 picks the direction: deHauteur 0.8 against deLargeur 0.9 gives "trop
            // HAUT"; within 0.01 both are named.
            string motif = deHauteur < deLargeur - 0.01f ? "trop HAUT"
                : deLargeur < deHauteur - 0.01f ? "trop LARGE : " + QuiForce()
                : "haut et large : " + QuiForce();
            return "   (réduit à " + Mathf.RoundToInt(echelle * 100f) + " %, " + motif + ")";
        }

        // L'élément d'un écran qui dépasse le plus de ses bords en largeur.
        static string QuiForce()
        {
            // Stays "?" when no active AjusterEcran has a child that is smaller than the page.
            string quoi = "?";
            float plusGrandDepassement = float.MinValue;
            foreach (AjusterEcran a in FindObjectsByType<AjusterEcran>(FindObjectsSortMode.None))
            {
                if (!a.isActiveAndEnabled) continue;
                RectTransform page = (RectTransform)a.transform;
                // Les enfants de pleine taille sont ignorés.
                foreach (RectTransform enfant in page)
                    if (enfant == null || !enfant.gameObject.activeSelf) continue;
                    else if (enfant.rect.width >= page.rect.width * 0.96f && enfant.rect.height >= page.rect.height * 0.96f) continue;
                    else
                    {
                        Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(page, enfant);
                        // Distances from the pivot to the page's right and left edges; with pivot
                        // 0.5 and width 1000, both are 500.
                        float gauche = page.rect.width * (1f - page.pivot.x);
                        float droite = page.rect.width * page.pivot.x;
                        // How far the child reaches past the pivot relative to that edge; above 1
                        // means beyond it. A child spanning -300 to 600 on that page gives
                        // max(1.2, 0.6) = 1.2.
                        float depassement = Mathf.Max(gauche > 0.001f ? b.max.x / gauche : 0f,
                                                  droite > 0.001f ? -b.min.x / droite : 0f);
                        if (depassement > plusGrandDepassement)
                        {
                            plusGrandDepassement = depassement;
                            quoi = enfant.name + " (" + Mathf.RoundToInt(b.min.x) + " à " + Mathf.RoundToInt(b.max.x) + ", bords ±" + Mathf.RoundToInt(gauche) + ")";
                        }
                    }
            }
            return quoi;
        }

        // La boîte occupée par les lettres d'un texte, dans le repère de la racine.
        static bool BoiteDesLettres(Text t, RectTransform racine, out Rect boite)
        {
            boite = default;
            RectTransform r = t.rectTransform;
            Rect cadre = r.rect;
            if (cadre.width <= 0f || cadre.height <= 0f) return false;

            // Taille voulue du texte, bornée par le cadre quand il coupe ou tronque.
            float largeur = t.preferredWidth;
            float hauteur = t.preferredHeight;
            // Wrapped text cannot be wider than its rect and truncated text cannot be taller;
            // otherwise the preferred size, possibly larger than the rect, is kept.
            if (t.horizontalOverflow == HorizontalWrapMode.Wrap) largeur = Mathf.Min(largeur, cadre.width);
            if (t.verticalOverflow == VerticalWrapMode.Truncate) hauteur = Mathf.Min(hauteur, cadre.height);
            // Au plus quatre fois le cadre dans chaque sens.
            largeur = Mathf.Min(largeur, cadre.width * 4f);
            hauteur = Mathf.Min(hauteur, cadre.height * 4f);

            // Alignment places the box: left-aligned starts at xMin, right-aligned ends at xMax,
            // otherwise centred; the vertical position follows the same rule with top, bottom and
            // middle.
            float x = t.alignment == TextAnchor.UpperLeft || t.alignment == TextAnchor.MiddleLeft || t.alignment == TextAnchor.LowerLeft ? cadre.xMin
                : t.alignment == TextAnchor.UpperRight || t.alignment == TextAnchor.MiddleRight || t.alignment == TextAnchor.LowerRight ? cadre.xMax - largeur
                : cadre.center.x - largeur * 0.5f;
            float y = t.alignment == TextAnchor.UpperLeft || t.alignment == TextAnchor.UpperCenter || t.alignment == TextAnchor.UpperRight ? cadre.yMax - hauteur
                : t.alignment == TextAnchor.LowerLeft || t.alignment == TextAnchor.LowerCenter || t.alignment == TextAnchor.LowerRight ? cadre.yMin
                : cadre.center.y - hauteur * 0.5f;

            // Dans le repère du cadre — les boîtes ne se comparent qu'au même endroit.
            var coins = new[] { new Vector3(x, y), new Vector3(x + largeur, y), new Vector3(x, y + hauteur), new Vector3(x + largeur, y + hauteur) };
            float mx = float.MaxValue, mX = float.MinValue, my = float.MaxValue, mY = float.MinValue;
            foreach (Vector3 c in coins)
            {
                // Each corner goes from the text's local space to world space and then into root
                // space, so parent scaling and rotation are included; the box is the min and max
                // of the four.
                Vector3 p = racine.InverseTransformPoint(r.TransformPoint(c));
                mx = Mathf.Min(mx, p.x); mX = Mathf.Max(mX, p.x);
                my = Mathf.Min(my, p.y); mY = Mathf.Max(mY, p.y);
            }
            boite = new Rect(mx, my, mX - mx, mY - my);
            return boite.width > 0.5f && boite.height > 0.5f;
        }

        static string DeQuelCote(Rect boite, Rect cadre)
        {
            var cotes = new List<string>();
            // A 2-unit margin applies on each side; a box 5 units past the left edge gives "à
            // gauche de 5 px", and several sides are joined with " et ".
            if (boite.xMin < cadre.xMin - 2f) cotes.Add("à gauche de " + Mathf.RoundToInt(cadre.xMin - boite.xMin) + " px");
            if (boite.xMax > cadre.xMax + 2f) cotes.Add("à droite de " + Mathf.RoundToInt(boite.xMax - cadre.xMax) + " px");
            if (boite.yMin < cadre.yMin - 2f) cotes.Add("en bas de " + Mathf.RoundToInt(cadre.yMin - boite.yMin) + " px");
            if (boite.yMax > cadre.yMax + 2f) cotes.Add("en haut de " + Mathf.RoundToInt(boite.yMax - cadre.yMax) + " px");
            return cotes.Count == 0 ? null : string.Join(" et ", cotes.ToArray());
        }

        // Le panneau en avant-plan d'un écran de superposition (la plus haute image opaque
        // qui recouvre tout le cadre) : seuls les textes qu'il contient sont jugés.
        static Transform Modale(Canvas canvas, RectTransform racine)
        {
            // Null when no active image with alpha of at least 0.8 covers 96 % of the root in both
            // directions.
            Transform meilleure = null;
            int ordreMeilleur = int.MinValue;

            foreach (Image image in canvas.GetComponentsInChildren<Image>(false))
            {
                if (image == null || !image.isActiveAndEnabled || image.color.a < 0.8f) continue;
                Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(racine, image.rectTransform);
                if (b.size.x < racine.rect.width * 0.96f || b.size.y < racine.rect.height * 0.96f) continue;

                Canvas parent = image.GetComponentInParent<Canvas>();
                int ordre = parent != null ? parent.sortingOrder : 0;
                // Ties go to the later image, since only strictly lower orders are skipped.
                if (ordre < ordreMeilleur) continue;
                ordreMeilleur = ordre;
                // The panel is the image's own nested canvas when it has one, otherwise the
                // image's parent, so the image's siblings count as inside the overlay.
                meilleure = parent != null && parent != canvas ? parent.transform : image.transform.parent;
            }
            return meilleure;
        }

        // L'opacité de tout ce qui mène au texte : ses propres canvas groups comme ceux des parents
        // (un écran s'efface entièrement de cette façon, mais ses textes restent l'un sur l'autre).
        static float AlphaEffectif(Transform t)
        {
            // Multiplies CanvasGroup alphas up the parent chain and returns 0 as soon as the
            // product drops below 0.05.
            float alpha = 1f;
            for (Transform c = t; c != null; c = c.parent)
            {
                CanvasGroup g = c.GetComponent<CanvasGroup>();
                if (g != null) alpha *= g.alpha;
                if (alpha < 0.05f) return 0f;
            }
            return alpha;
        }

        // Le radar pose volontairement ses mentions les unes sur les autres : on l'exempte.
        static bool SousLeRadar(Transform t)
        {
            for (Transform c = t; c != null; c = c.parent)
                if (c.name == "Radar") return true;
            return false;
        }

        /// <summary>
        /// Width and height are clamped to zero when the boxes are disjoint, so callers' size tests
        /// reject them.
        /// </summary>
        static Rect Croisement(Rect a, Rect b)
        {
            float gauche = Mathf.Max(a.xMin, b.xMin);
            float droite = Mathf.Min(a.xMax, b.xMax);
            float bas = Mathf.Max(a.yMin, b.yMin);
            float haut = Mathf.Min(a.yMax, b.yMax);
            return new Rect(gauche, bas, Mathf.Max(0f, droite - gauche), Mathf.Max(0f, haut - bas));
        }

        // Un texte et l'un de ses parents ne sont pas comparés.
        static bool Parente(Transform a, Transform b)
        {
            return a.IsChildOf(b) || b.IsChildOf(a);
        }

        static string Court(string texte)
        {
            // Newlines become spaces; past 28 characters the text is cut to 26 and an ellipsis is
            // added.
            texte = (texte ?? "").Replace('\n', ' ').Trim();
            return texte.Length <= 28 ? texte : texte.Substring(0, 26) + "…";
        }

        static string Chemin(Transform t)
        {
            // Keeps at most the four nearest names, listed from the outermost down to the object
            // itself.
            var morceaux = new List<string>();
            for (Transform c = t; c != null && morceaux.Count < 4; c = c.parent)
                morceaux.Add(c.name);
            morceaux.Reverse();
            return string.Join("/", morceaux.ToArray());
        }

        /// <summary>
        /// Pairs a Text with its root-space letter box and path, computed once per screen so the
        /// pairwise loop does not recompute them.
        /// </summary>
        sealed class Ecrit
        {
            public Text texte;
            public Rect boite;
            public string chemin;
        }
    }
}
