/*
 * Lays out the main menu's screens by writing anchors, positions and sizes onto UI elements that
 * already exist. MontrerEntete sizes the logo and picks the header caption for the screen being
 * shown. DisposerAccueil branches only on its portrait flag. DisposerChoix and DisposerEcurie
 * choose among a landscape touch layout, a portrait touch layout and a fixed-pixel layout for
 * everything else. Portrait layouts move a running vertical cursor down the screen, so where an
 * element lands depends on what was placed above it and, in places, on which elements are active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        private void MontrerEntete(GameObject ecran)
        {
            // Only _logo is checked here; the subtitle, side rules and caption are used unchecked
            // once the logo exists.
            if (_logo == null) return;
            bool accueil = ecran == _accueil;
            // The home screen gets a large logo (font 138, 160 tall, 96 down from the top); every
            // other screen gets a compact one (font 44, 56 tall, 30 down).
            _logo.fontSize = accueil ? 138 : 44;
            // In landscape the logo shifts 90 units left, and in portrait it stays centred.
            _logo.rectTransform.anchoredPosition = new Vector2(Ecran.Portrait ? 0f : -90f, accueil ? -96 : -30);
            // The width is 1400 on the home screen in portrait, LargeurPortrait on the home screen
            // in landscape, and 1100 on any other screen.
            _logo.rectTransform.sizeDelta = new Vector2(accueil ? (Ecran.Portrait ? 1400f : LargeurPortrait) : 1100f, accueil ? 160 : 56);
            _sousTitre.gameObject.SetActive(accueil);
            // The decorative side rules appear only on the home screen without a touch screen.
            _filetGauche.SetActive(accueil && !Ecran.Tactile);
            _filetDroit.SetActive(accueil && !Ecran.Tactile);
            _nomEcran.gameObject.SetActive(!accueil);
            // The caption is matched by reference against each known screen object. The écurie
            // screen has two captions depending on _avantCourse, and any screen not listed gets an
            // empty caption.
            _nomEcran.text = ecran == _choix ? "PARTIE RAPIDE"
                           : ecran == _ecurie ? (_avantCourse ? "AVANT LA COURSE" : "MON ÉCURIE")
                           : ecran == _enLigne ? "JOUER EN LIGNE"
                           : ecran == _conditions ? "AVANT DE JOUER EN LIGNE"
                           : ecran == _salon ? "PARTIE EN LIGNE"
                           : ecran == _driver ? "MON DRIVER"
                           : ecran == _parametres ? "PARAMÈTRES"
                           : ecran == _legendes ? "COURSES DE LÉGENDE"
                           : ecran == _profil ? "MON PROFIL"
                           : ecran == _boutique ? "BOUTIQUE" : "";
        }

        /// <summary>L'accueil : des rangées de tuiles en paysage, une colonne au doigt en portrait.</summary>
        private void DisposerAccueil(bool portrait)
        {
            // Without the play tile nothing is moved, and the other tiles are not checked
            // individually.
            if (_tuileJouer == null) return;
            bool avecQuitter = _tuileQuitter != null;
            // Lifts every landscape row below the play tile by 130 units. For example, the second
            // row sits at -486 + 130 = -356.
            float remonter = 130f;
            if (!portrait)
            {
                PoserTuile(_tuileJouer, 0f, -350f, 660f, 130f, 66);
                PoserTuile(_tuileEnLigne, -450f, -486 + remonter, 420f, 160f, 42);
                PoserTuile(_tuileLegendes, 0f, -486 + remonter, 420f, 160f, 42);
                PoserTuile(_tuileChoix, 0f, -486 + remonter, 420f, 160f, 42);
                PoserTuile(_tuileClasse, 450f, -486 + remonter, 420f, 160f, 42);
                PoserTuile(_tuileEcurie, -450f, -674 + remonter, 420f, 92f, 32);
                PoserTuile(_tuileDriver, 0f, -674 + remonter, 420f, 92f, 32);
                PoserTuile(_tuileBoutique, 450f, -674 + remonter, 420f, 92f, 32);
                PoserTuile(_tuilePass, 0f, -782 + remonter, 420f, 92f, 32);
                PoserTuile(_tuileEvenements, 0f, -782 + remonter, 420f, 92f, 32);
                float basLigne = -782 + remonter;
                float hauteurPetite = Ecran.Tactile ? HauteurAuDoigt : 70f;
                // When a quit tile exists, settings and quit sit side by side at -160 and +160.
                // Otherwise settings is centred.
                PoserTuile(_tuileParametres, avecQuitter ? -160 : 0, basLigne, 300f, hauteurPetite, 26);
                PoserTuile(_tuileQuitter, 160f, basLigne, 300f, hauteurPetite, 26);
                return;
            }
            // In portrait, descendreHaut is a cursor measured downward from the top. Each block is
            // placed at the cursor and then the cursor drops by that block's height plus spacing.
            float descendreHaut = -344f;
            // The player banner and the coin badge share the first line, each 490 wide, centred at
            // -255 and +255.
            RangerDansLaBande(_bandeauJoueur, -255f, descendreHaut, 490f, HauteurAuDoigt);
            RangerDansLaBande(_pastillePieces, 255f, descendreHaut, 490f, HauteurAuDoigt);
            descendreHaut -= 112f;
            if (_miseAJour != null && _miseAJour.activeSelf)
            {
                // The update banner only takes up space when it is active, so hiding it pulls
                // everything below it up by 72.
                RangerDansLaBande(_miseAJour.GetComponent<Image>(), 0f, descendreHaut, BandeTelephone, 58f);
                descendreHaut -= 72f;
            }
            if (_resumeCourse != null && _resumeCourse.gameObject.activeSelf)
            {
                RectTransform r = _resumeCourse.rectTransform;
                // The race summary is re-anchored to the top centre so that the cursor value can
                // be used directly as its vertical position.
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                r.sizeDelta = new Vector2(BandeTelephone, 60f);
                r.anchoredPosition = new Vector2(0f, descendreHaut);
                _resumeCourse.alignment = TextAnchor.MiddleCenter;
                descendreHaut -= 74f;
            }
            descendreHaut -= 10f;
            // TuilePleine and TuilesParDeux return the next cursor value, so the order of these
            // calls is the order of the tiles from top to bottom.
            descendreHaut = TuilePleine(_tuileJouer, descendreHaut, 150f, 50);
            descendreHaut = TuilePleine(_tuileEnLigne, descendreHaut, 128f, 44);
            descendreHaut = TuilePleine(_tuileLegendes, descendreHaut, 128f, 44);
            descendreHaut = TuilePleine(_tuileChoix, descendreHaut, 128f, 44);
            descendreHaut = TuilePleine(_tuileClasse, descendreHaut, 128f, 44);
            descendreHaut = TuilesParDeux(_tuileEcurie, _tuileDriver, descendreHaut, 118f, 30);
            descendreHaut = TuilesParDeux(_tuileBoutique, _tuilePass, descendreHaut, 118f, 30);
            descendreHaut = TuilesParDeux(_tuileEvenements, _tuileParametres, descendreHaut, 118f, 30);
            // The quit tile is passed without a partner, on a shorter 100-tall line.
            descendreHaut = TuilesParDeux(_tuileQuitter, null, descendreHaut, 100f, 30);
        }

        /// <summary>Le choix de la course, selon l'orientation et l'écran tactile.</summary>
        private void DisposerChoix(bool portrait)
        {
            // Both the discipline label and the run button must exist, or nothing is moved.
            if (_etDiscipline == null || _boutonCourir == null) return;
            bool vertical = portrait && Ecran.Tactile;
            // Landscape touch uses two columns: discipline, track, distance, night and warm-up on
            // the left; starters, level, run, watch and the summary on the right.
            if (!portrait && Ecran.Tactile)
            {
                float gauche = 112f;
                System.Collections.Generic.List<GameObject> tous = new System.Collections.Generic.List<GameObject>
                {
                    _boutonCourir, _boutonRegarder, _boutonNuit, _boutonChauffe, _retourChoix,
                    _boutonAttele, _boutonMonte, _boutonGrande, _boutonPetite
                };
                tous.AddRange(_boutonsNiveau);
                tous.AddRange(_boutonsDistance);
                // Null entries in the button list are skipped here, but the positioning calls
                // below cast every button's transform without a null check.
                foreach (GameObject bouton in tous)
                {
                    if (bouton == null)
                    {
                        continue;
                    }
                    Text texte = bouton.GetComponentInChildren<Text>();
                    if (texte != null)
                    {
                        // Labels wrap inside their new fixed button sizes instead of being
                        // rescaled by best fit.
                        texte.horizontalOverflow = HorizontalWrapMode.Wrap;
                        texte.resizeTextForBestFit = false;
                    }
                }
                // The column width is capped at BandeTelephone. For instance, with Utile at 1920
                // the second term is (1920 - 408) * 0.5 = 756.
                float largeurColonne = Mathf.Min(BandeTelephone, (Utile - 320f - 88f) * 0.5f);
                // Two halves plus a 24 gap fill one column exactly. With a 756 column, moitie =
                // 366, the second button starts at 112 + 366 + 24 = 502 and ends at 868, which is
                // 112 + 756.
                float moitie = largeurColonne * 0.5f - 12f;
                // Three thirds with 14 gaps nearly fill a column: 756 / 3 - 10 = 242, and buttons
                // start at 112, 368 and 624.
                float tiers = largeurColonne / 3f - 10f;
                // The right column ends 160 short of Utile. With Utile 1920 and a 756 column, it
                // starts at 1004.
                float droite = Utile - 160f - largeurColonne;
                PoserEcurie(_etDiscipline.rectTransform, gauche, -256f, largeurColonne, 46f);
                PoserEcurie((RectTransform)_boutonAttele.transform, gauche, -308f, moitie, 80f);
                PoserEcurie((RectTransform)_boutonMonte.transform, gauche + moitie + 24f, -308f, moitie, 80f);
                PoserEcurie(_etPiste.rectTransform, gauche, -400f, largeurColonne, 46f);
                PoserEcurie((RectTransform)_boutonGrande.transform, gauche, -452f, moitie, 80f);
                PoserEcurie((RectTransform)_boutonPetite.transform, gauche + moitie + 24f, -452f, moitie, 80f);
                PoserEcurie(_etDistance.rectTransform, gauche, -544f, largeurColonne, 46f);
                for (int i = 0; i < _boutonsDistance.Length; i++)
                {
                    // Distance buttons go three per row (i % 3 picks the column), and each further
                    // row of three drops 92.
                    PoserEcurie((RectTransform)_boutonsDistance[i].transform, gauche + i % 3 * (tiers + 14f), -596f - i / 3 * 92f, tiers, 80f);
                }
                PoserEcurie((RectTransform)_boutonNuit.transform, gauche, -812f, moitie, 80f);
                PoserEcurie((RectTransform)_boutonChauffe.transform, gauche + moitie + 24f, -812f, moitie, 80f);
                PoserEcurie((RectTransform)_retourChoix.transform, gauche + moitie + 24f, -900f, moitie, 80f);
                PoserEcurie(_etPartants.rectTransform, droite, -256f, largeurColonne, 46f);
                for (int i = 0; i < _boutonsPartants.Length; i++)
                {
                    // Each slot is (column + 16) / n wide and each button is 16 narrower. The n
                    // buttons with their 16 gaps therefore span exactly the column width.
                    float largeur = (largeurColonne + 16f) / _boutonsPartants.Length;
                    PoserEcurie((RectTransform)_boutonsPartants[i].transform, droite + i * largeur, -308f, largeur - 16f, 80f);
                }
                PoserEcurie(_etNiveau.rectTransform, droite, -400f, largeurColonne, 46f);
                for (int i = 0; i < _boutonsNiveau.Length; i++)
                {
                    // Level buttons go two per row in half-column widths, 92 apart vertically.
                    PoserEcurie((RectTransform)_boutonsNiveau[i].transform, droite + i % 2 * (moitie + 24f), -452f - i / 2 * 92f, moitie, 80f);
                }
                _resumeCourse.alignment = TextAnchor.UpperLeft;
                PoserEcurie((RectTransform)_boutonCourir.transform, droite, -624f, moitie, HauteurAuDoigt);
                PoserEcurie((RectTransform)_boutonRegarder.transform, droite + moitie + 24f, -624f, moitie, HauteurAuDoigt);
                PoserEcurie(_resumeCourse.rectTransform, droite, -740f, largeurColonne, 160f);
                OublierAeration(_etDiscipline.transform.parent);
                return;
            }
            // This branch is reached only without a touch screen, because landscape touch has
            // already returned and vertical means portrait touch. The positions are fixed pixels.
            if (!vertical)
            {
                PoserEcurie(_etDiscipline.rectTransform, 112f, -300f, 700f, 30f);
                PoserEcurie((RectTransform)_boutonAttele.transform, 110f, -332f, 290f, 58f);
                PoserEcurie((RectTransform)_boutonMonte.transform, 412f, -332f, 290f, 58f);
                PoserEcurie(_etPiste.rectTransform, 112f, -408f, 700f, 30f);
                PoserEcurie((RectTransform)_boutonGrande.transform, 110f, -440f, 290f, 58f);
                PoserEcurie((RectTransform)_boutonPetite.transform, 412f, -440f, 290f, 58f);
                PoserEcurie(_etDistance.rectTransform, 112f, -516f, 700f, 30f);
                // Distance buttons are 138 wide on a 146 step, leaving an 8 gap.
                for (int i = 0; i < _boutonsDistance.Length; i++) PoserEcurie((RectTransform)_boutonsDistance[i].transform, 110 + i * 146, -548f, 138f, 58f);
                PoserEcurie(_etPartants.rectTransform, 112f, -624f, 700f, 30f);
                for (int i = 0; i < _boutonsPartants.Length; i++) PoserEcurie((RectTransform)_boutonsPartants[i].transform, 110 + i * 120, -656f, 110f, 58f);
                PoserEcurie(_resumeCourse.rectTransform, 112f, -728f, 720f, 66f);
                PoserEcurie((RectTransform)_boutonCourir.transform, 110f, -800f, 300f, 66f);
                PoserEcurie((RectTransform)_boutonNuit.transform, 420f, -800f, 300f, 66f);
                PoserEcurie((RectTransform)_boutonChauffe.transform, 730f, -800f, 300f, 66f);
                PoserEcurie((RectTransform)_retourChoix.transform, 110f, -880f, 260f, 70f);
                PoserEcurie((RectTransform)_boutonRegarder.transform, 390f, -880f, 400f, 70f);
                PoserEcurie(_etNiveau.rectTransform, 112f, -962f, 700f, 30f);
                for (int i = 0; i < _boutonsNiveau.Length; i++) PoserEcurie((RectTransform)_boutonsNiveau[i].transform, 110 + i * 146, -994f, 138f, 52f);
                _resumeCourse.alignment = TextAnchor.UpperLeft;
                return;
            }
            // Le choix de la course au doigt : chaque question sous son titre, les boutons deux par deux.
            float demi = BandeTelephone * 0.5f - 10f;
            float cote = BandeTelephone * 0.25f + 5f;
            float y = -300f;
            // Both delegates capture y, so every titre or duo call advances the same shared
            // cursor. Calls must follow the on-screen order.
            System.Action<Text> titre = delegate (Text etiquette)
            {
                CentrerEcurie(etiquette.rectTransform, 0f, y, BandeTelephone, 44f);
                y -= 60f;
            };
            System.Action<GameObject, GameObject> duo = delegate (GameObject premier, GameObject second)
            {
                CentrerEcurie((RectTransform)premier.transform, -cote, y, demi, 108f);
                CentrerEcurie((RectTransform)second.transform, cote, y, demi, 108f);
                y -= 122f;
            };
            titre(_etDiscipline);
            duo(_boutonAttele, _boutonMonte);
            titre(_etPiste);
            duo(_boutonGrande, _boutonPetite);
            titre(_etDistance);
            for (int i = 0; i < _boutonsDistance.Length; i += 2)
            {
                // A distance button sits alone, centred at full width, when it is the last one or
                // its partner is inactive. The partner is then left where it was.
                bool seul = i + 1 >= _boutonsDistance.Length || !_boutonsDistance[i + 1].activeSelf;
                if (seul)
                {
                    CentrerEcurie((RectTransform)_boutonsDistance[i].transform, 0f, y, BandeTelephone, 108f);
                }
                else
                {
                    duo(_boutonsDistance[i], _boutonsDistance[i + 1]);
                }
                // duo already moves the cursor down, so only the single-button case lowers it
                // here.
                if (seul) y -= 122f;
            }
            titre(_etPartants);
            for (int i = 0; i < _boutonsPartants.Length; i++)
            {
                // Each slot is BandeTelephone / 5 wide. The offset (i - 2) centres the row on the
                // third button, so five buttons span the band.
                float largeur = BandeTelephone / 5f - 8f;
                CentrerEcurie((RectTransform)_boutonsPartants[i].transform, (i - 2) * (largeur + 8f), y, largeur, 108f);
            }
            // All starter buttons share one row, so the cursor drops once after the loop.
            y -= 122f;
            titre(_etNiveau);
            // Level buttons are taken in pairs, which requires an even count: an odd count would
            // index past the end.
            for (int i = 0; i < _boutonsNiveau.Length; i += 2)
            {
                duo(_boutonsNiveau[i], _boutonsNiveau[i + 1]);
            }
            _resumeCourse.alignment = TextAnchor.UpperCenter;
            CentrerEcurie(_resumeCourse.rectTransform, 0f, y, BandeTelephone, 120f);
            y -= 140f;
            CentrerEcurie((RectTransform)_boutonCourir.transform, 0f, y, BandeTelephone, 120f);
            y -= 134f;
            CentrerEcurie((RectTransform)_boutonNuit.transform, -cote, y, demi, 108f);
            CentrerEcurie((RectTransform)_boutonChauffe.transform, cote, y, demi, 108f);
            y -= 122f;
            // When the back button is hidden, the watch button takes the full band width in the
            // centre. Otherwise it takes the right-hand slot.
            bool retourVisible = _retourChoix.activeSelf;
            CentrerEcurie((RectTransform)_retourChoix.transform, -cote, y, demi, 108f);
            CentrerEcurie((RectTransform)_boutonRegarder.transform, retourVisible ? cote : 0f, y, retourVisible ? demi : BandeTelephone, 108f);
        }

        /// <summary>L'écurie, le cheval choisi et les ferrures : trois lieux empilés sur le téléphone.</summary>
        private void DisposerEcurie(bool portrait)
        {
            // The first specialty button is read directly, so an empty array would throw here
            // rather than return.
            if (_titreEcurie == null || _boutonsSpecialites[0] == null) return;
            bool vertical = portrait && Ecran.Tactile;
            // Landscape touch puts the specialty grid on the left from x 112 and the chosen
            // specialty with its horse list on the right from x 952.
            if (!portrait && Ecran.Tactile)
            {
                float gauche = 112f;
                PoserEcurie(_titreEcurie.rectTransform, gauche, -280f, Utile - 224f, 46f);
                for (int i = 0; i < _boutonsSpecialites.Length; i++)
                {
                    RectTransform rt = (RectTransform)_boutonsSpecialites[i].transform;
                    if (i == _boutonsSpecialites.Length - 1)
                    {
                        // The last specialty button spans both grid columns: 2 × 388 + 20 = 796
                        // wide.
                        PoserEcurie(rt, gauche, -688f, 2f * 388f + 20f, 80f);
                    }
                    else
                    {
                        // The other specialty buttons fill two columns 408 apart, with rows 88
                        // apart starting at -336.
                        PoserEcurie(rt, gauche + i % 2 * (388f + 20f), -336f - i / 2 * 88f, 388f, 80f);
                    }
                }
                // Here droite is a width, not a position: the right-hand block runs from 952 to
                // 160 short of Utile.
                float droite = Utile - 952f - 160f;
                PoserEcurie(_specialiteNom.rectTransform, 952f, -280f, droite, 46f);
                PoserEcurie(_specialiteAide.rectTransform, 952f, -330f, droite, 66f);
                for (int i = 0; i < _boutonsChevaux.Length; i++) PoserEcurie((RectTransform)_boutonsChevaux[i].transform, 952f, -404f - i * 88f, droite, 80f);
                if (_retourEcurie != null) PoserEcurie((RectTransform)_retourEcurie.transform, gauche, -784f, 388f, 80f);
                if (_boutonChauffeEcurie != null) PoserEcurie((RectTransform)_boutonChauffeEcurie.transform, gauche + 388f + 20f, -784f, 388f, 80f);
                OublierAeration(_titreEcurie != null ? _titreEcurie.transform.parent : null);
                // PoserFicheAuDoigt returns at once unless the screen is touch, and in landscape
                // it hands off to PoserFicheCouchee.
                PoserFicheAuDoigt();
                return;
            }
            // This branch is reached only without a touch screen and uses fixed pixel positions,
            // with the horse buttons 58 apart.
            if (!vertical)
            {
                PoserEcurie(_titreEcurie.rectTransform, 112f, -300f, 900f, 30f);
                for (int i = 0; i < _boutonsSpecialites.Length; i++)
                {
                    PoserEcurie((RectTransform)_boutonsSpecialites[i].transform, 110, -336 - i * 54, 330f, 46);
                }
                PoserEcurie(_specialiteNom.rectTransform, 464f, -336, 420f, 30);
                PoserEcurie(_specialiteAide.rectTransform, 464f, -370, 420f, 52);
                for (int i = 0; i < _boutonsChevaux.Length; i++)
                {
                    PoserEcurie((RectTransform)_boutonsChevaux[i].transform, 464, -428 - i * 58, 420f, 50);
                }
                if (_retourEcurie != null) PoserEcurie((RectTransform)_retourEcurie.transform, 110f, -880f, 260f, 70f);
                if (_boutonChauffeEcurie != null) PoserEcurie((RectTransform)_boutonChauffeEcurie.transform, 390f, -880f, 340f, 70f);
                PoserFerrures(false);
                return;
            }
            // Two half buttons fill the band minus 64. The inner edges are cote - demi / 2 = 10
            // from the centre, and the outer edges reach BandeTelephone / 2 - 32, matching the
            // BandeTelephone - 64 width of the title.
            float demi = BandeTelephone * 0.5f - 42f;
            float cote = BandeTelephone * 0.25f - 11f;
            CentrerEcurie(_titreEcurie.rectTransform, 0f, -252f, BandeTelephone - 64f, 44f);
            float y = -310f;
            for (int i = 0; i < _boutonsSpecialites.Length; i++)
            {
                RectTransform rt = (RectTransform)_boutonsSpecialites[i].transform;
                if (i == _boutonsSpecialites.Length - 1)
                {
                    // La dernière discipline arrive seule sur sa ligne.
                    if (i % 2 != 0)
                    {
                        y -= 120f;
                    }
                    CentrerEcurie(rt, 0f, y, BandeTelephone - 104f, 108f);
                    y -= 120f;
                }
                else
                {
                    // Even indices go to the left slot and odd ones to the right. The cursor drops
                    // only after the right-hand button, completing the pair.
                    CentrerEcurie(rt, i % 2 == 0 ? -cote : cote, y, demi, 108f);
                    if (i % 2 == 1) y -= 120f;
                }
            }
            y -= 10f;
            CentrerEcurie(_specialiteNom.rectTransform, 0f, y, BandeTelephone - 64f, 46f);
            CentrerEcurie(_specialiteAide.rectTransform, 0f, y - 52f, BandeTelephone - 64f, 70f);
            y -= 140f;
            for (int i = 0; i < _boutonsChevaux.Length; i++)
            {
                CentrerEcurie((RectTransform)_boutonsChevaux[i].transform, 0f, y, BandeTelephone - 64f, 108f);
                // Only active horse buttons consume a row. Inactive ones stay stacked at the
                // current cursor and leave no gap.
                if (_boutonsChevaux[i].activeSelf) y -= 120f;
            }
            y -= 10f;
            if (_retourEcurie != null) CentrerEcurie((RectTransform)_retourEcurie.transform, -cote, y, demi, 108f);
            if (_boutonChauffeEcurie != null) CentrerEcurie((RectTransform)_boutonChauffeEcurie.transform, cote, y, demi, 108f);
            // Records the bottom edge of the back and warm-up row, which is the cursor minus the
            // 108 button height.
            _basEcurieTelephone = y - 108f;
            PoserFerrures(true);
        }

        /// <summary>La fiche du cheval au doigt, posée de haut en bas.</summary>
        private void PoserFicheAuDoigt()
        {
            // Works only on touch screens with both the horse sheet and its profile text present.
            if (!Ecran.Tactile || _ficheCheval == null || _chevalProfil == null) return;
            if (!Ecran.Portrait)
            {
                PoserFicheCouchee();
                return;
            }
            float serre = Ecran.Portrait ? 1f : 0.76f;
            float y = 30f * serre;
            // suivant returns the current top offset and then advances the cursor by the height
            // plus a 12 gap. Starting from 30, suivant(52) returns 30 and leaves y at 94, and then
            // suivant(76) returns 94 and leaves y at 182.
            System.Func<float, float> suivant = delegate (float hauteur)
            {
                float au = y;
                y += hauteur * serre + 12f * serre;
                return au;
            };
            HautEtire(_chevalProfil.rectTransform, 34f, 34f, suivant(52f * serre), 52f * serre);
            HautEtire(_chevalNom.rectTransform, 34f, 34f, suivant(76f * serre), 76f * serre);
            HautEtire(_chevalDescription.rectTransform, 34f, 34f, suivant(130f * serre), 130f * serre);
            // Each gauge takes a 64-tall slot, and the loop stops at the shorter of NomsJauges and
            // _jauges.
            for (int i = 0; i < NomsJauges.Length && i < _jauges.Length; i++)
            {
                float debut = suivant(64f * serre);
                Text valeur = _textesJauges[i] != null ? _textesJauges[i] : null;
                // The bar resized is the parent of the gauge.
                RectTransform barre = _jauges[i] != null ? (RectTransform)_jauges[i].transform.parent : null;
                if (barre != null)
                {
                    // The bar fills the band from 22 to 42 below the top of its slot. The value
                    // and label texts cover the whole 64.
                    barre.offsetMin = new Vector2(0f, -debut - 42f);
                    barre.offsetMax = new Vector2(0f, -debut - 22f);
                }
                if (valeur != null)
                {
                    valeur.rectTransform.offsetMin = new Vector2(valeur.rectTransform.offsetMin.x, -debut - 64f);
                    valeur.rectTransform.offsetMax = new Vector2(valeur.rectTransform.offsetMax.x, -debut);
                }
                Text libelle = _nomsJauges != null && i < _nomsJauges.Length ? _nomsJauges[i] : null;
                if (libelle != null)
                {
                    libelle.rectTransform.offsetMin = new Vector2(libelle.rectTransform.offsetMin.x, -debut - 64f);
                    libelle.rectTransform.offsetMax = new Vector2(-8f, -debut);
                }
            }
            HautEtire(_chevalDetails.rectTransform, 34f, 34f, suivant(110f * serre), 110f * serre);
            bool tablette = Ecran.Portrait;
            // Statistics and the shoeing advice are shown only when tablette holds, and they take
            // space in the stack only then.
            if (_statistiques != null) _statistiques.gameObject.SetActive(tablette);
            if (tablette) HautEtire(_statistiques.rectTransform, 34f, 34f, suivant(110f * serre), 110f * serre);
            // The shoeing block is laid out only while its title is active. Otherwise the grid
            // leaves no space.
            if (_ferrureTitre != null && _ferrureTitre.gameObject.activeSelf)
            {
                HautEtire(_ferrureTitre.rectTransform, 34f, 34f, suivant(56f * serre), 56f * serre);
                const int Colonnes = 2;
                float hauteur = HauteurAuDoigt * serre;
                for (int i = 0; i < _boutonsFerrure.Length; i++)
                {
                    if (_boutonsFerrure[i] == null) continue;
                    RectTransform rt = (RectTransform)_boutonsFerrure[i].transform;
                    int colonne = i % Colonnes;
                    // Shoe buttons go in a two-column grid starting at the current cursor. Each
                    // column is anchored to one half of the sheet, with a 14 outer margin and a 4
                    // inner margin.
                    float haut = y + i / Colonnes * (hauteur + 12f);
                    rt.anchorMin = new Vector2(colonne / (float)Colonnes, 1f);
                    rt.anchorMax = new Vector2((colonne + 1) / (float)Colonnes, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    rt.offsetMin = new Vector2(colonne == 0 ? 14 : 4, -haut - hauteur);
                    rt.offsetMax = new Vector2(colonne == Colonnes - 1 ? -14 : -4, -haut);
                }
                // The cursor advances by 4 / Colonnes = 2 rows of button height plus gap, whatever
                // the number of shoe buttons.
                y += (4 / Colonnes) * (hauteur + 12f);
                if (_ferrureConseil != null)
                {
                    _ferrureConseil.gameObject.SetActive(tablette);
                    if (tablette) HautEtire(_ferrureConseil.rectTransform, 34f, 34f, suivant(110f * serre), 110f * serre);
                }
            }
            float bas = suivant(104f * serre);
            // The choose button takes the left half of the bottom row, and the remove and close
            // buttons are both given the right half. All three are 104 tall.
            foreach (GameObject bouton in new[] { _boutonChoisirCheval, _boutonRetirer, _fermerFiche })
            {
                if (bouton == null) continue;
                RectTransform rt = (RectTransform)bouton.transform;
                bool premier = bouton == _boutonChoisirCheval;
                rt.anchorMin = new Vector2(premier ? 0f : 0.5f, 1f);
                rt.anchorMax = new Vector2(premier ? 0.5f : 1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.offsetMin = new Vector2(premier ? 34f : 8f, -bas - 104f);
                rt.offsetMax = new Vector2(premier ? -8f : -34f, -bas);
            }
            if (!Ecran.Portrait)
            {
                _ficheCheval.sizeDelta = new Vector2(_ficheCheval.sizeDelta.x, y + 30f);
            }
            else
            {
                // In portrait the sheet is re-anchored to the top centre, 296 down. It is as wide
                // as the band, and its height is the final cursor plus 40, so it wraps everything
                // placed above.
                _ficheCheval.anchorMin = _ficheCheval.anchorMax = new Vector2(0.5f, 1f);
                _ficheCheval.pivot = new Vector2(0.5f, 1f);
                _ficheCheval.anchoredPosition = new Vector2(0f, -296f);
                _ficheCheval.sizeDelta = new Vector2(BandeTelephone, y + 40f);
                OublierAeration(_ficheCheval);
            }
        }
    }
}
