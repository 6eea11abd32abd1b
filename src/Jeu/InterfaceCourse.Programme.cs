/*
 * Builds and runs the starters' sheet overlay for the race screen, plus the track minimap.
 * ConstruireProgramme creates the whole hierarchy once: a full-screen veil canvas, a centred panel
 * with column headers, sixteen reusable rows, countdown texts and two buttons, and a separate
 * toggle button on the root. RafraichirProgramme takes the elapsed time dt and works out
 * visibility from several inputs: whether the race object changed, the presentation countdown, the
 * 15 s auto-hide, the on-screen buttons and the P key. While the sheet is shown it fades the named
 * sibling panels. The flags _programmeMontre (shown now) and _programmeVu (the user has already
 * opened or closed it) are shared by the button handlers and the refresh. RemplirProgramme writes
 * runner data into the rows only when the race object changes, and PreparerPlan with PoserSurPlan
 * maps the track contour from world x/z onto a small fixed frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using LanmeRex.Simulation;
using LanmeRex.Reseau;
using CoureurSim = LanmeRex.Simulation.Coureur;
using CourseSim = LanmeRex.Simulation.Course;

namespace LanmeRex.Jeu
{
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        /// <summary>
        /// Must run before RafraichirProgramme, which does nothing while _programme is still null.
        /// Every size here depends on _compact and on the portrait flag read once at build time, so
        /// an orientation change later does not relayout the panel.
        /// </summary>
        void ConstruireProgramme(Transform racine)
        {
            bool portrait = Ecran.Portrait;

            float panneauL = _compact ? (portrait ? 1120f : 1290f) : 1180f;
            int lignes = 16;
            float lignesZone = _compact ? 120f : 96f;
            float ligneH = _compact ? (portrait ? 72f : 52f) : 44f;
            // The height is a 96 px header band, sixteen rows and a 104 px footer for the buttons.
            // For example, non-compact gives 96 + 16×44 + 104 = 904, and compact portrait gives 96
            // + 16×72 + 104 = 1352.
            float panneauH = 96f + lignes * ligneH + 104f;
            // The overlay gets its own Canvas with overrideSorting and order 50, so it sorts
            // independently of its parent canvas. The GraphicRaycaster lets its own buttons
            // receive clicks.
            GameObject voile = new GameObject("Programme des partants", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            voile.transform.SetParent(racine, false);
            Canvas canvasProgramme = voile.GetComponent<Canvas>();
            canvasProgramme.overrideSorting = true;
            canvasProgramme.sortingOrder = 50;
            RectTransform voileR = (RectTransform)voile.transform;
            voileR.anchorMin = Vector2.zero;
            voileR.anchorMax = Vector2.one;
            voileR.offsetMin = voileR.offsetMax = Vector2.zero;
            // The veil is stretched over the whole screen with raycastTarget on, so clicks landing
            // outside the panel hit the veil rather than UI under it. It is kept in
            // _voileProgramme so the refresh can make it fully opaque during the announcement.
            Image fond = Boite(voile.transform, "Voile", new Color(0.01f, 0.02f, 0.02f, 0.82f));
            fond.sprite = null;
            fond.raycastTarget = true;
            Etirer(fond.rectTransform);
            _voileProgramme = fond;
            RectTransform panneau = Panneau(voile.transform, "Programme", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(panneauL, panneauH));
            panneau.pivot = new Vector2(.5f, .5f);
            panneau.anchoredPosition = Vector2.zero;
            Image panneauFond = panneau.GetComponent<Image>();
            if (panneauFond != null)
            {
                panneauFond.color = new Color(0.03f, 0.055f, 0.05f, 0.99f);
            }
            _programme = voile;
            _programmePanneau = panneau;

            _programmeTitre = Texte(panneau, "LES PARTANTS", 34, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _programmeTitre.font = Polices.Titre;
            Placer(_programmeTitre.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(26, -14), new Vector2(panneauL - 52, 44));
            _programmeSousTitre = Texte(panneau, "", _compact ? 26 : 20, FontStyle.Bold, TextAnchor.UpperRight, Pale);
            Placer(_programmeSousTitre.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-26, -18), new Vector2(panneauL - 340f, 34));
            // This is the preparation/ready label at the bottom right of the panel. It starts
            // hidden and is shown only while an announcement countdown runs with the sheet open.
            _programmeChargement = Texte(panneau, "", _compact ? 26 : 18,
                                         FontStyle.Bold, TextAnchor.MiddleRight, Or);
            Placer(_programmeChargement.rectTransform, new Vector2(1, 0), new Vector2(1, 0),
                   new Vector2(-36f, 84f), new Vector2(460f, 40f));
            _programmeChargement.gameObject.SetActive(false);

            // Columns are laid out right to left. The odds zone sits at the right edge (26 px
            // margin), four 70 px quality columns come before it, then shoes, driver and horse
            // split what is left. Compact landscape example: x = 1264, droite = 1144, qualities
            // take 0, ferrureL ≈ 289.5, ferrureX ≈ 854.5, driveL ≈ 312.7, chevL ≈ 541.8.
            float x = panneauL - 26;
            // Quality columns exist only in the non-compact layout. In compact mode their width is
            // zero, so all four column edges collapse onto the same x.
            bool qualitesPresentes = !_compact;
            float qualitesZone = _compact ? lignesZone : 96f;
            float qualitesLargeur = qualitesPresentes ? 70f : 0f;
            float droite = x - qualitesZone;
            x = droite - 4 * qualitesLargeur;
            float chevalX = 110f;
            // Example, non-compact: x = 1154 − 96 − 280 = 778, ferrureL = max(92, 668×0.28) = 187.04,
            // ferrureX = 590.96, driveL = max(120, 480.96×0.42) ≈ 202, chevL ≈ 389.
            float ferrureL = Mathf.Max(92f, (x - chevalX) * 0.28f);
            float ferrureX = x - ferrureL;
            float driveL = Mathf.Max(120f, (ferrureX - chevalX) * 0.42f);
            float chevL = ferrureX - driveL;
            // These are the left edges of the four quality columns. Headers and every row read
            // them, so header and cell text line up.
            _qualitesColonnes = new[] { x, x + qualitesLargeur, x + 2 * qualitesLargeur, x + 3 * qualitesLargeur };
            _qualitesLargeur = qualitesLargeur;
            int titreTaille = _compact ? 26 : 16;
            int numT = _compact ? 34 : 24;
            int chevalT = _compact ? 32 : 22;
            int donneeT = _compact ? 28 : 21;
            int statsT = _compact ? 26 : 18;
            int coteT = _compact ? 30 : 21;
            float titreH = _compact ? 36f : 24f;
            Placer(Texte(panneau, "N°", titreTaille, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(30, -64), new Vector2(60, titreH));
            Placer(Texte(panneau, "CHEVAL", titreTaille, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(chevalX, -64), new Vector2(chevL - chevalX - 10, titreH));
            Placer(Texte(panneau, "MENÉ PAR", titreTaille, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(chevL, -64), new Vector2(driveL - 10, titreH));
            Placer(Texte(panneau, "PIEDS", titreTaille, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(ferrureX, -64), new Vector2(ferrureL - 10, titreH));
            string[] titresQualites = { "VIT", "SOUF", "ACC", "MENT" };
            if (qualitesPresentes)
            {
                for (int i = 0; i < 4; i++)
                {
                    Placer(Texte(panneau, titresQualites[i], titreTaille, FontStyle.Bold, TextAnchor.MiddleCenter, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(_qualitesColonnes[i], -64), new Vector2(qualitesLargeur, 24));
                }
            }
            Placer(Texte(panneau, "COTE", titreTaille, FontStyle.Bold, TextAnchor.MiddleCenter, Pale).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(droite, -64), new Vector2(qualitesZone, titreH));

            // Rows start 90 px (108 px compact) below the panel top and step by ligneH. Each is 4
            // px shorter than its step, which leaves a gap, and even rows get a faint 0.035 alpha
            // stripe. RemplirProgramme restores that same stripe for non-favourites, so both
            // places must agree.
            for (int i = 0; i < lignes; i++)
            {
                LigneProgramme ligne = new LigneProgramme();
                Image lr = Boite(panneau, "Partant", new Color(1, 1, 1, (i % 2 == 0 ? 0.035f : 0f)));
                Placer(lr.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, (_compact ? -108f : -90f) - i * ligneH), new Vector2(panneauL - 36, ligneH - 4));
                ligne.racine = lr.gameObject;
                ligne.fond = lr;

                // Row children stretch over the row's full height (anchor y 0 to 1, height 0).
                // Their x is the header x minus 18 because the row itself starts 18 px into the
                // panel.
                ligne.numero = Texte(lr.transform, "", numT, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
                Placer(ligne.numero.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(12, 0), new Vector2(46, 0));
                ligne.casaque = Boite(lr.transform, "Casaque", Or);
                Placer(ligne.casaque.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(58, 0), _compact ? new Vector2(34, 34f) : new Vector2(26, 26));
                ligne.cheval = Texte(lr.transform, "", chevalT, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
                Placer(ligne.cheval.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(chevalX - 18, 0), new Vector2(chevL - chevalX - 10, 0));
                ligne.driver = Texte(lr.transform, "", donneeT, FontStyle.Normal, TextAnchor.MiddleLeft, Pale);
                Placer(ligne.driver.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(chevL - 18, 0), new Vector2(driveL - 10, 0));
                ligne.ferrure = Texte(lr.transform, "", statsT, FontStyle.Normal, TextAnchor.MiddleLeft, Pale);
                Placer(ligne.ferrure.rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(ferrureX - 18, 0), new Vector2(ferrureL - 10, 0));
                // The four quality texts are created even in compact mode and then deactivated.
                // This lets RemplirProgramme write all four without checking the layout.
                for (int q = 0; q < 4; q++)
                {
                    ligne.qualites[q] = Texte(lr.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
                    Placer(ligne.qualites[q].rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(_qualitesColonnes[q] - 18, 0), new Vector2(qualitesLargeur, 0));
                    if (!qualitesPresentes)
                    {
                        ligne.qualites[q].gameObject.SetActive(false);
                    }
                }
                ligne.cote = Texte(lr.transform, "", coteT, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
                Placer(ligne.cote.rectTransform, new Vector2(0, 0), new Vector2(0, 1),
                       new Vector2(droite - 18, 0), new Vector2(qualitesZone, 0));

                // Rows start hidden; RemplirProgramme enables only as many as the race has
                // runners.
                ligne.racine.SetActive(false);
                _programmeLignes.Add(ligne);
            }

            // This is the bottom-left "departure in N s" countdown. Its alignment is overridden to
            // MiddleLeft after creation, and it stays hidden outside an announcement.
            _programmeCompte = Texte(panneau, "", 26, FontStyle.Bold, TextAnchor.MiddleCenter, Or);
            _programmeCompte.font = Polices.Titre;
            _programmeCompte.alignment = TextAnchor.MiddleLeft;
            Placer(_programmeCompte.rectTransform, new Vector2(0, 0), new Vector2(0, 0),
                   new Vector2(36f, 84f), new Vector2(340f, 40f));
            _programmeCompte.gameObject.SetActive(false);

            // The run-now button sits left of centre and is visible only during an announcement.
            // Clicking it skips the presentation and sets _programmeVu, so the refresh will not
            // force the sheet open again.
            Image courir = Boite(panneau, "Courir maintenant", Or);
            Placer(courir.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-150f, 16f), new Vector2(280f, 96f));
            Etirer(Texte(courir.transform, "COURIR MAINTENANT", 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.05f, 0.07f, 0.06f)).rectTransform);
            Button bc = courir.gameObject.AddComponent<Button>();
            bc.targetGraphic = courir;
            bc.onClick.AddListener(delegate
            {
                if (course != null) course.PasserPresentation();
                _programmeMontre = false;
                _programmeVu = true;
            });
            _boutonCourir = courir.gameObject; _boutonCourir.SetActive(false);

            // The close button is centred; the refresh shifts it 150 px right whenever the run-now
            // button appears. Both flags are set before the presentation is skipped.
            Image fermer = Boite(panneau, "Fermer", Fond);
            Placer(fermer.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(260f, 96f));
            Etirer(Texte(fermer.transform, "FERMER", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Encre).rectTransform);
            Button b = fermer.gameObject.AddComponent<Button>();
            b.targetGraphic = fermer;
            b.onClick.AddListener(delegate
            {
                _programmeMontre = false;
                _programmeVu = true;
                // Si ce panneau appelait l'annonce à quitter, le fermer = prendre le départ.
                if (course != null) course.PasserPresentation();
            });
            _fermerProgramme = fermer.rectTransform;
            _programme.SetActive(false);

            // The toggle button lives on the root, not inside the overlay, so it stays reachable
            // while the overlay is inactive. Its top offset depends on compact and portrait. The
            // AnimationBouton is added only if a child named "Filet" exists.
            _boutonProgramme = Boite(racine, "Partants", Fond);
            float liveTop = _compact ? (portrait ? -366f : -256f) : -432f;
            Placer(_boutonProgramme.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32, liveTop), new Vector2(240, 96));
            Etirer(Texte(_boutonProgramme.transform, _compact ? "PARTANTS" : "PARTANTS  (P)", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Pale).rectTransform);
            Button bq = _boutonProgramme.gameObject.AddComponent<Button>();
            bq.targetGraphic = _boutonProgramme;
            Transform pf = _boutonProgramme.transform.Find("Filet");
            if (pf != null) _boutonProgramme.gameObject.AddComponent<AnimationBouton>().filet = pf.GetComponent<Image>();
            // Toggling with this button also skips the presentation when closing. The P key in
            // RafraichirProgramme toggles the same flags but does not skip it.
            bq.onClick.AddListener(delegate
            {
                _programmeMontre = !_programmeMontre;
                _programmeVu = true;
                // Fermer les partants : le départ reprend.
                if (!_programmeMontre && course != null) course.PasserPresentation();
            });
        }

        /// <summary>
        /// This runs the visibility rules in order. A new race object resets the seen flag and the
        /// timer, shows the sheet if it is in setup, and refills the rows. An unseen announcement
        /// forces the sheet open. An unseen sheet without an announcement closes after 15 s, or at
        /// once outside setup. For example, a race entering setup with no countdown stays shown for
        /// 15 s unless the user acts first.
        /// </summary>
        void RafraichirProgramme(CourseSim c, bool miseEnPlace, bool arrivee, float dt)
        {
            if (_programme == null)
            {
                return;
            }

            if (_programmeCourse != c)
            {
                _programmeCourse = c;
                _programmeVu = false;
                _programmeDepuis = 0f;
                _programmeMontre = miseEnPlace;
                RemplirProgramme(c);
            }
            _programmeDepuis += dt;
            // The countdown is read from the course field, not from c; it counts as an
            // announcement only while strictly positive.
            float attend = course != null ? course.PresentationReste : 0f;
            bool annonce = attend > 0f;
            // L'annonce reprend la main : on la regarde entière, puisque
            // c'est elle qui compte le départ.
            if (annonce && !_programmeVu) _programmeMontre = true;
            if (_programmeMontre && !_programmeVu && !annonce &&
                (_programmeDepuis > 15f || !miseEnPlace))
                _programmeMontre = false;
            if (_voileProgramme != null)
            {
                // During an announcement the veil becomes fully opaque, hiding the scene entirely;
                // otherwise it is 82 % opaque. The colour is assigned only when it differs.
                Color vf = annonce ? new Color(0.01f, 0.02f, 0.02f, 1f)
                                   : new Color(0.01f, 0.02f, 0.02f, 0.82f);
                if (_voileProgramme.color != vf) _voileProgramme.color = vf;
            }
            if (_programmeChargement != null)
            {
                bool affiche = annonce && _programmeMontre;
                if (_programmeChargement.gameObject.activeSelf != affiche)
                    _programmeChargement.gameObject.SetActive(affiche);
                if (affiche)
                {
                    // course is non-null here, because affiche requires a positive countdown,
                    // which needs course. The label switches under 12 s remaining: at 20 s it
                    // reads preparing, at 11.5 s it reads ready in green.
                    bool pret = course.PresentationReste < 12f;
                    _programmeChargement.text = pret ? "COURSE PRÊTE"
                                                     : "PRÉPARATION DE LA COURSE…";
                    _programmeChargement.color = pret ? new Color(0.45f, 0.82f, 0.5f) : Pale;
                }
            }
            if (_programmeCompte != null)
            {
                bool a = annonce && _programmeMontre;
                if (_programmeCompte.gameObject.activeSelf != a) _programmeCompte.gameObject.SetActive(a);
                // CeilToInt rounds up, so 4.2 s shows 5 and the number drops when the countdown
                // reaches a whole second.
                if (a) _programmeCompte.text = "DÉPART DANS " + Mathf.CeilToInt(attend) + " s";
            }
            if (_boutonCourir != null)
            {
                bool a = annonce && _programmeMontre;
                // The close button is repositioned only when the run-now visibility actually
                // changes, not every frame.
                if (_boutonCourir.activeSelf != a)
                {
                    _boutonCourir.SetActive(a);
                    // Deux boutons côte à côte, épinglés au bas du panneau.
                    if (_fermerProgramme != null)
                        _fermerProgramme.anchoredPosition = new Vector2(a ? 150f : 0f, 16);
                }
            }
            // The keyboard is ignored while a text field is taking input, so typing a "p" does not
            // toggle the sheet. Keyboard.current is null when no keyboard is present.
            Keyboard clavier = ChampTexte.Saisie ? null : Keyboard.current;
            if (clavier != null && clavier.pKey.wasPressedThisFrame)
            {
                _programmeMontre = !_programmeMontre;
                _programmeVu = true;
            }
            // Visibility is applied only after every rule and the key toggle of this frame have
            // settled _programmeMontre.
            if (_programme.activeSelf != _programmeMontre)
                _programme.SetActive(_programmeMontre);
            // _derriereLeProgramme holds the last applied state, so hiding the controls and fading
            // the panels happen only on transitions. Panels are looked up by exact name among the
            // overlay's siblings. Missing names are skipped, a CanvasGroup is added on first use,
            // and only alpha changes.
            if (_derriereLeProgramme != _programmeMontre)
            {
                _derriereLeProgramme = _programmeMontre;
                // Devant le programme, les commandes à l'écran se cachent.
                if (_commandes != null)
                    _commandes.Montrer(!_programmeMontre);
                // Les panneaux de la course s'effacent derrière les partants
                // et reviennent quand le placard se ferme.
                Transform teleTransform = _programme.transform.parent;
                foreach (string bati in new[] { "Place", "Tableau de bord", "Radar", "Plan de la piste", "Classement", "Chrono", "Frottement", "Annonce", "Mise en ligne", "Aide au doigt", "Partants", "Menu", "Caméra", "Spectateur" })
                {
                    Transform ti = teleTransform != null ? teleTransform.Find(bati) : null;
                    if (ti == null) continue;
                    CanvasGroup cg = ti.GetComponent<CanvasGroup>();
                    if (cg == null) cg = ti.gameObject.AddComponent<CanvasGroup>();
                    cg.alpha = _programmeMontre ? 0f : 1f;
                }
            }
            // The fit is rechecked every frame while shown, so the panel follows any change of the
            // reference resolution.
            if (_programmeMontre)
            {
                AjusterProgramme();
            }
            // After the finish the toggle button is hidden, but the overlay itself is not closed
            // here.
            bool ouvrable = !arrivee;
            if (_boutonProgramme != null && _boutonProgramme.gameObject.activeSelf != ouvrable)
                _boutonProgramme.gameObject.SetActive(ouvrable);
        }

        /// <summary>
        /// The panel scale is min(1, (refW − 40)/width, (refH − 40)/height), so it only ever
        /// shrinks. For example, a 1120×1352 panel against a 1080×1920 reference gives min(1,
        /// 0.929, 1.39) = 0.929. The 0.001 tolerance avoids rewriting the same scale every frame,
        /// and the size guard prevents division by zero.
        /// </summary>
        void AjusterProgramme()
        {
            if (_programmePanneau == null || _echelle == null)
            {
                return;
            }

            float margeL = _echelle.referenceResolution.x - 40;
            float margeH = _echelle.referenceResolution.y - 40;
            float larg = _programmePanneau.sizeDelta.x;
            float haut = _programmePanneau.sizeDelta.y;
            if (larg < 1 || haut < 1 || margeL < 1 || margeH < 1)
            {
                return;
            }
            float ideal = Mathf.Min(1f, Mathf.Min(margeL / larg, margeH / haut));
            if (Mathf.Abs(_programmePanneau.localScale.x - ideal) > .001f)
            {
                _programmePanneau.localScale = new Vector3(ideal, ideal, 1);
            }
        }

        /// <summary>Remplit chaque ligne du panneau d'après les coureurs de la
        /// course ; les lignes sans coureur sont masquées.</summary>
        void RemplirProgramme(CourseSim c)
        {
            if (c == null)
            {
                return;
            }
            SessionEnLigne session = SessionEnLigne.Instance;
            // A favourite number of zero or less means there is no favourite; it is compared
            // against runner numbers below.
            int favori = Cotes.Favori(c);
            // Up to three selected numbers are joined as "4 - 7 - 1". An empty selection adds
            // nothing to the subtitle.
            List<int> seqSel = Cotes.Selection(c, 3);
            string selTrio = seqSel.Count > 0 ? "  ·  la sélection : "
                + string.Join(" - ", seqSel.ConvertAll(delegate(int n) { return n.ToString(); }).ToArray()) : "";
            // The distance appears only when positive, rounded to whole metres. The terrain comes
            // from the course field with its index clamped to 0–3, and is omitted when negative.
            _programmeSousTitre.text = (c.Distance > 0
                                            ? Mathf.RoundToInt((float)c.Distance) + " m"
                                            : "")
                                       + "  ·  " + c.Coureurs.Count + " partants" +
                (course.Terrain >= 0 ? "  ·  terrain " + Ferrures.NomsTerrain[Mathf.Clamp(course.Terrain, 0, 3)] : "") + selTrio;
            Tronquer(_programmeSousTitre, _programmeSousTitre.text);
            // Rows and runners are matched by index. Rows past the runner count are hidden, and
            // runners beyond the sixteenth have no row.
            for (int i = 0; i < _programmeLignes.Count; i++)
            {
                LigneProgramme ligne = _programmeLignes[i];
                CoureurSim r = i < c.Coureurs.Count ? c.Coureurs[i] : null;
                if (ligne.racine.activeSelf != (r != null)) ligne.racine.SetActive(r != null);
                if (r == null)
                    continue;
                ligne.numero.text = r.Numero.ToString();
                ligne.casaque.color = CourseJeu.CouleurCasaque(r);
                Tronquer(ligne.cheval, r.Nom);
                Tronquer(ligne.driver, NomDuDriver(r, session));
                ligne.driver.color = r.PiloteParLeJoueur ? Or : Pale;
                // The shoeing value is clamped to 0–3 before choosing the label; any shoe removal
                // is shown in gold and fully shod in pale.
                int f = Mathf.Clamp(r.Ferrure, 0, 3);
                Tronquer(ligne.ferrure, f == 3 ? "déferré des 4"
                                               : f == 2 ? "déf. post."
                                               : f == 1 ? "déf. ant." : "ferré");
                ligne.ferrure.color = f == 0 ? Pale : Or;
                // A speed of zero or less is taken to mean there are no stats, and every cell
                // shows a dash. Otherwise values are rounded, and those at 80 or above turn gold,
                // e.g. 83.6 shows "84" in gold.
                bool aDesQualites = r.Stats.Vitesse > 0;
                double[] statsLisibles = { r.Stats.Vitesse, r.Stats.Endurance, r.Stats.Acceleration, r.Stats.Mental };
                for (int q = 0; q < 4; q++)
                {
                    ligne.qualites[q].text = aDesQualites
                        ? Mathf.RoundToInt((float)statsLisibles[q]).ToString()
                        : "—";
                    ligne.qualites[q].color = aDesQualites && statsLisibles[q] >= 80 ? Or : Encre;
                }
                // The favourite gets gold bold odds and a gold-tinted row. Every other row gets
                // its stripe reset, because rows are reused from one race to the next. Odds of
                // zero or less are drawn pale.
                bool estFavori = favori > 0 && r.Numero == favori;
                ligne.cote.text = Cotes.Texte(r.Cote);
                ligne.cote.color = r.Cote <= 0 ? Pale
                                               : estFavori ? Or
                                               : Encre;
                ligne.cote.fontStyle = estFavori ? FontStyle.Bold : FontStyle.Normal;
                if (ligne.fond != null)
                    ligne.fond.color = estFavori
                        ? new Color(Or.r, Or.g, Or.b, 0.14f)
                        : new Color(1, 1, 1, i % 2 == 0 ? 0.035f : 0f);
            }
        }

        /// <summary>
        /// A player-driven runner shows its driver name, or "VOUS" when that is empty. Otherwise
        /// the first online starter with the same number decides the label. A player id of zero or
        /// less means the computer. A positive id uses the lobby entrant's pseudo, then the
        /// starter's name, then "joueur". With no session, no course or no match, the result is
        /// "ordinateur".
        /// </summary>
        string NomDuDriver(CoureurSim r, SessionEnLigne session)
        {
            if (r.PiloteParLeJoueur)
                return string.IsNullOrEmpty(r.Driver) ? "VOUS" : r.Driver;
            if (session != null && session.Course != null)
            {
                foreach (PartantInfo p in session.Course.Partants)
                {
                    if (p.Numero != r.Numero)
                        continue;
                    if (p.JoueurId <= 0)
                        return "ordinateur";
                    Engage e = session.Salon != null ? session.Salon.Trouver(p.JoueurId) : null;
                    return e != null && !string.IsNullOrEmpty(e.Pseudo)
                        ? e.Pseudo : (p.Nom ?? "joueur");
                }
            }
            return "ordinateur";
        }

        /// <summary>
        /// Old contour dots, runner dots and the finish post are destroyed and the lists cleared
        /// before rebuilding. If the track is missing, the map is simply left empty. The track is
        /// read from the course field, while runners come from c.
        /// </summary>
        void PreparerPlan(CourseSim c)
        {
            _coursePlan = c;
            foreach (Image point in _pointsPlan)
            {
                if (point != null)
                    Destroy(point.gameObject);
            }
            foreach (Image point in _pointsCoureurs)
            {
                if (point != null)
                    Destroy(point.gameObject);
            }
            _pointsPlan.Clear();
            _pointsCoureurs.Clear();
            if (_poteauPlan != null)
                Destroy(_poteauPlan.gameObject);

            LanmeRex.Simulation.Piste piste = course.LaPiste;
            if (piste == null)
                return;

            // Ninety samples are taken at piste.C·i/90 for i from 0 to 89, so they cover [0,
            // piste.C) evenly. The world x/z bounding box is collected along the way.
            Vector3[] contour = new Vector3[90];
            float xMin = float.MaxValue, xMax = float.MinValue, zMin = float.MaxValue, zMax = float.MinValue;
            for (int i = 0; i < 90; i++)
            {
                contour[i] = PisteMaillage.Monde(piste, piste.C * i / 90,
                                                 1, 0);
                xMin = Mathf.Min(xMin, contour[i].x); xMax = Mathf.Max(xMax, contour[i].x);
                zMin = Mathf.Min(zMin, contour[i].z); zMax = Mathf.Max(zMax, contour[i].z);
            }
            float largeurPlan = 294, hauteurPlan = 164;
            // Le tracé est mis à l'échelle du cadre et centré dedans.
            _planEchelle = Mathf.Min(largeurPlan / Mathf.Max(1f, xMax - xMin),
                hauteurPlan / Mathf.Max(1f, zMax - zMin));
            _planXMin = xMin; _planZMin = zMin;
            _planDecalX = 18 + (largeurPlan - (xMax - xMin) * _planEchelle) * 0.5f;
            _planDecalY = 18 + (hauteurPlan - (zMax - zMin) * _planEchelle) * 0.5f;
            for (int i = 0; i < 90; i++)
            {
                Image p = Boite(_plan, "Tracé", new Color(1, 1, 1, .3f));
                p.type = Image.Type.Simple;
                p.rectTransform.sizeDelta = new Vector2(5, 5);
                PoserSurPlan(p.rectTransform, contour[i]);
                _pointsPlan.Add(p);
            }
            // The finish post is placed at piste.SFin, using different lateral arguments from the
            // contour dots.
            Image poteau = Boite(_plan, "Poteau", Or);
            poteau.type = Image.Type.Simple;
            _poteauPlan = poteau.rectTransform;
            _poteauPlan.sizeDelta = new Vector2(6, 16);
            PoserSurPlan(_poteauPlan, PisteMaillage.Monde(piste, piste.SFin, 2, 0));

            // Runner dots are created in c.Coureurs order but not positioned here. The player's
            // dot is larger, 16 px against 10 px.
            foreach (CoureurSim r in c.Coureurs)
            {
                Image p = Boite(_plan, "Partant " + r.Numero, CourseJeu.CouleurCasaque(r));
                p.type = Image.Type.Simple;
                p.rectTransform.sizeDelta = r.PiloteParLeJoueur ? new Vector2(16, 16) : new Vector2(10, 10);
                _pointsCoureurs.Add(p);
            }
        }

        /// <summary>
        /// Anchors are set to the frame's bottom-left corner, world x maps to plan x and world z to
        /// plan y. With the example above, the point (xMin, zMin) lands at (18, 26.5).
        /// </summary>
        void PoserSurPlan(RectTransform point, Vector3 monde)
        {
            point.anchorMin = point.anchorMax = Vector2.zero;
            point.pivot = new Vector2(.5f, .5f);
            point.anchoredPosition = new Vector2(
                _planDecalX + (monde.x - _planXMin) * _planEchelle,
                _planDecalY + (monde.z - _planZMin) * _planEchelle);
        }
    }
}
