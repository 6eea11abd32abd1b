namespace LanmeRex.Jeu
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>Le menu composé au démarrage : monte les écrans du menu sur le fond de foin.</summary>
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>Largeur de référence d'une ligne de menu : étirée jusqu'à deux colonnes sur tablette, d'un téléphone sur téléphone.</summary>
        private static float LargeLigne => Ecran.Tactile && !Ecran.Portrait ? 860f : BandeTelephone;

        /// <summary>La largeur utile de la surface sûre, ou à défaut celle d'un portrait ou d'un paysage de référence.</summary>
        private float Utile
        {
            get
            {
                float minimum = Ecran.Portrait ? BandeTelephone : 1800f;
                // The safe area is used only when it is wider than a minimum. Below that it is
                // most likely not measured yet, and the reference width is used instead.
                if (_zoneSure != null && _zoneSure.rect.width > minimum) return _zoneSure.rect.width;
                return Ecran.Portrait ? LargeurPortrait : 2337f;
            }
        }

        /// <summary>La largeur de la toile qui porte un écran, ou celle d'un portrait si elle n'est pas encore mesurée.</summary>
        private static float LargeurToile(GameObject ecran)
        {
            RectTransform toile = ecran.transform.parent as RectTransform;
            // A width of 1 or less means the canvas has not been laid out yet.
            if (toile == null || toile.rect.width <= 1f) return LargeurPortrait;
            return toile.rect.width;
        }

        /// <summary>La fiche du cheval à plat sur une tablette : identité et jauges à gauche,
        /// détail des qualités, statistiques ou ferrure et boutons à droite. Le posage standard suit une seule pile,
        /// qui laisserait des dizaines de centimètres vides de part et d'autre d'un écran large de deux mille pixels.</summary>
        private void PoserFicheCouchee()
        {
            // For example, Utile at 2337 gives min(1700, 2217) = 1700. The columns are (1700 −
            // 102) / 2 = 799, and the right column starts at 34 + 799 + 34 = 867.
            float largeur = Mathf.Min(1700f, Utile - 120f);
            float colonne = (largeur - 102f) * 0.5f;
            float droite = 34f + colonne + 34f;
            bool ferrurePosee = _ferrureTitre != null && _ferrureTitre.gameObject.activeSelf;

            // Colonne de gauche, de haut en bas.
            float g = 30f;
            // This returns the top of the element being placed, then moves down by its height plus
            // a 12 gap for the next one.
            float PoseAGauche(float h) { float y = g; g += h + 12f; return y; }
            PoserEcurie(_chevalProfil.rectTransform, 34f, -PoseAGauche(52f), colonne, 52f);
            PoserEcurie(_chevalNom.rectTransform, 34f, -PoseAGauche(76f), colonne, 76f);
            PoserEcurie(_chevalDescription.rectTransform, 34f, -PoseAGauche(140f), colonne, 140f);

            // Jauges, sous l'identité : le nom, la glissière, puis la valeur.
            for (int j = 0; j < NomsJauges.Length && j < _jauges.Length; j++)
            {
                float y = PoseAGauche(64f);
                Text nom = _nomsJauges != null && j < _nomsJauges.Length ? _nomsJauges[j] : null;
                if (nom != null) PoserEcurie(nom.rectTransform, 34f, -y, 268f, 64f);
                RectTransform piste = _jauges[j] != null ? (RectTransform)_jauges[j].transform.parent : null;
                if (piste != null) PoserEcurie(piste, 310f, -(y + 20f), 360f, 24f);
                if (_textesJauges[j] != null) PoserEcurie(_textesJauges[j].rectTransform, 690f, -y, 144f, 64f);
            }

            // Colonne de droite, de haut en bas : le détail des qualités, puis les données d'écurie ou
            // la ferrure à sa place, puis les trois boutons sur une rangée.
            float d = 30f;
            float PoseADroite(float h) { float y = d; d += h + 12f; return y; }
            PoserEcurie(_chevalDetails.rectTransform, droite, -PoseADroite(110f), colonne, 110f);
            if (_statistiques != null)
            {
                // The statistics and the shoeing share the same place in the right column, so only
                // one of them is shown.
                _statistiques.gameObject.SetActive(!ferrurePosee);
                if (!ferrurePosee) PoserEcurie(_statistiques.rectTransform, droite, -PoseADroite(140f), colonne, 140f);
            }
            if (ferrurePosee)
            {
                PoserEcurie(_ferrureTitre.rectTransform, droite, -PoseADroite(60f), colonne, 60f);
                // Les ferrures deux par rangée : une rangée entière serait trop étroite dans la colonne.
                float hauteur = HauteurAuDoigt;
                float pose = d;
                for (int i = 0; i < _boutonsFerrure.Length; i++) if (_boutonsFerrure[i] != null)
                        PoserEcurie((RectTransform)_boutonsFerrure[i].transform, droite + (i % 2) * 408f,
                            -(pose + (i / 2) * (hauteur + 16f)), 392f, hauteur);
                // The cursor moves past two full rows of 16-spaced buttons, whatever the number of
                // buttons actually placed.
                d = pose + 2f * (hauteur + 16f);
                if (_ferrureConseil != null)
                {
                    _ferrureConseil.gameObject.SetActive(true);
                    PoserEcurie(_ferrureConseil.rectTransform, droite, -PoseADroite(150f), colonne, 150f);
                }
            }
            float ligne = PoseADroite(104f);
            if (_boutonChoisirCheval != null) PoserEcurie((RectTransform)_boutonChoisirCheval.transform, droite, -ligne, 256f, 104f);
            if (_boutonRetirer != null) PoserEcurie((RectTransform)_boutonRetirer.transform, droite + 272f, -ligne, 256f, 104f);
            if (_fermerFiche != null) PoserEcurie((RectTransform)_fermerFiche.transform, droite + 544f, -ligne, 256f, 104f);

            // La feuille, centrée en haut, à sa largeur et sa hauteur fixes.
            _ficheCheval.localScale = Vector3.one;
            // Anchor and pivot at the top centre, so the sheet stays centred whatever its width.
            _ficheCheval.pivot = _ficheCheval.anchorMin = _ficheCheval.anchorMax = new Vector2(0.5f, 1f);
            _ficheCheval.anchoredPosition = new Vector2(0f, -180f);
            _ficheCheval.sizeDelta = new Vector2(largeur, 760f);

            // The sheet has just been laid out again with absolute values. The old recorded
            // originals would put the previous sizes back on the next spacing pass.
            OublierAeration(_ficheCheval);
        }

        /// <summary>Pose les ferrures sur une rangée de quatre, ou sur deux rangées de deux : sur téléphone la fiche défile
        /// comme un autre écran, la colonne de droite sous celle de gauche, et quatre boutons sur une seule rangée
        /// n'y tiennent pas.</summary>
        private void PoserFerrures(bool deuxRangees)
        {
            for (int i = 0; i < _boutonsFerrure.Length; i++)
            {
                if (_boutonsFerrure[i] == null) continue;
                RectTransform bouton = (RectTransform)_boutonsFerrure[i].transform;
                int rangee = deuxRangees ? i / 2 : 0;
                int colonne = deuxRangees ? i % 2 : i;
                int colonnes = deuxRangees ? 2 : 4;
                // With two rows, the tops are at 648 and 706. A single row sits at 736, under the
                // title placed elsewhere.
                float haut = deuxRangees ? 648f + rangee * 58f : 736f;
                // The anchors split the width into equal shares, so the buttons follow the sheet's
                // width.
                bouton.anchorMin = new Vector2((float)colonne / colonnes, 1f);
                bouton.anchorMax = new Vector2((float)(colonne + 1) / colonnes, 1f);
                bouton.pivot = new Vector2(0.5f, 1f);
                // The outer buttons keep 14 from the edges, the inner ones a 3 gap, with 6 between
                // two neighbours.
                bouton.offsetMin = new Vector2(colonne == 0 ? 14 : 3, -haut - 52f);
                bouton.offsetMax = new Vector2(colonne == colonnes - 1 ? -14 : -3, -haut);
            }

            if (_ferrureTitre != null && deuxRangees)
                HautEtire(_ferrureTitre.rectTransform, 34f, 34f, 614f, 28f);
            if (_ferrureConseil != null)
                HautEtire(_ferrureConseil.rectTransform, 34f, 34f, deuxRangees ? 760 + 12 : 800, 56f);
        }

        /// <summary>Pose un élément depuis le coin haut gauche de son parent : l'ordonnée se
        /// compte depuis le haut.</summary>
        private static void PoserEcurie(RectTransform rt, float x, float y, float largeur, float hauteur)
        {
            // Pivot and anchors in the top left corner: x counts from the left edge and y must be
            // negative to go down.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(largeur, hauteur);
        }

        /// <summary>Comme <see cref="PoserEcurie"/>, centré pour un élément qui repose sur le panneau d'une tuile,
        /// dont la mesure est déjà fixée ailleurs (Centrer).</summary>
        private static void CentrerEcurie(RectTransform rt, float x, float y, float largeur, float hauteur)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(largeur, hauteur);
        }

        /// <summary>Ramène un écran dessiné vers sa bande centrale sur un écran tactile : ses éléments de largeur fixe
        /// sont resserrés d'un même facteur, les textes se replient, puis l'écran est aéré (<see cref="AjusterEcran"/>).</summary>
        private void ResserrerEcran(GameObject ecran)
        {
            if (ecran == null || !Ecran.Tactile) return;
            foreach (Text texte in ecran.GetComponentsInChildren<Text>(true))
                if (texte.horizontalOverflow == HorizontalWrapMode.Overflow) texte.horizontalOverflow = HorizontalWrapMode.Wrap;

            float toile = LargeurToile(ecran);
            var eclipses = new System.Collections.Generic.List<RectTransform>();
            float gauche = float.MaxValue, droite = float.MinValue;
            Recueillir(ecran.transform, toile, eclipses, ref gauche, ref droite, 0);
            float largeurDessinee = droite - gauche;
            // Un écran déjà dans sa bande n'a rien à resserrer.
            if (eclipses.Count == 0 || largeurDessinee <= BandeEcran) return;

            // One factor scales every fixed-width element so their spacing keeps its proportions.
            // For example, a drawn span of 1600 in a band of 1000 gives 0.625.
            float facteur = BandeEcran / largeurDessinee;
            // This margin centres the band on the canvas. For example, a canvas of 1400 with a
            // band of 1000 leaves 200 on each side.
            float marche = (toile - BandeEcran) * 0.5f;
            foreach (RectTransform rt in eclipses)
            {
                // La position et la mesure d'origine sont celles enregistrées ; le pivot,
                // jamais touché, vaut encore celui de l'origine.
                Vector4 o = Origine(rt);
                float bord = BordGauche(o, toile);
                // The element's edge is measured from the leftmost drawn edge, scaled, then
                // shifted by the margin, so the leftmost element lands exactly on the band's left
                // edge.
                float x = marche + (bord - gauche) * facteur;
                float largeur = o.y * facteur;
                // Only the horizontal anchors move. The vertical ones stay, so the vertical
                // stacking laid out elsewhere is left as it was.
                rt.anchorMin = new Vector2(0.5f, rt.anchorMin.y);
                rt.anchorMax = new Vector2(0.5f, rt.anchorMax.y);
                // Both anchors are now at the canvas centre, so the position counts from the
                // centre: the left edge plus the pivot's share of the width, minus half the
                // canvas.
                rt.anchoredPosition = new Vector2(x + largeur * rt.pivot.x - toile * 0.5f, rt.anchoredPosition.y);
                rt.sizeDelta = new Vector2(largeur, rt.sizeDelta.y);
                ResserrerDedans(rt, facteur);
            }
            AererBloc(ecran.transform);
            if (ecran == _parametres) ReposerBasParametres();
            if (ecran == _enLigne) ReposerCartesEnLigne();
            // Reposé à nouveau avant chaque mesure de l'écran.
            var ajuster = ecran.GetComponent<AjusterEcran>();
            if (ajuster != null)
            {
                Transform cible = ecran.transform;
                bool sontLesParametres = ecran == _parametres;
                bool estLaReunion = ecran == _enLigne;
                bool aDeuxColonnes = ecran == _profil || ecran == _boutique || ecran == _classement || ecran == _evenements || ecran == _amis;
                // This closure runs before every measure. The screen tests are worked out once
                // here so the closure only compares stored flags.
                ajuster.AvantMesure = () =>
                {
                    if (aDeuxColonnes) DeuxColonnesCouche(cible, PasDesColonnes);
                    AererBloc(cible);
                    if (sontLesParametres) ReposerBasParametres();
                    if (estLaReunion) ReposerCartesEnLigne();
                };
            }
        }

        /// <summary>Décale vers le bas les fils empilés d'un bloc d'autant que ceux du dessus ont grandi (texte replié,
        /// bouton porté au doigt, bloc plus haut que sa boîte). Rend la mesure du bloc.</summary>
        private static float AererBloc(Transform bloc)
        {
            var fils = new System.Collections.Generic.List<RectTransform>();
            foreach (Transform f in bloc)
            {
                RectTransform fiche = f as RectTransform;
                if (fiche == null) continue;
                // Ancrés en haut : eux seuls se posent en empilé.
                if (fiche.anchorMin.y < 0.99f || fiche.anchorMax.y < 0.99f) continue;
                fils.Add(fiche);
            }
            // La position prime dans l'ordre de la pile : <i>SetParent</i> a pu laisser les fils dans un autre ordre.
            fils.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));

            float decalageCumule = 0f;
            float mesure = 0f;
            float ligne_en_cours = float.MaxValue, sur_la_ligne = 0f;
            foreach (RectTransform fiche in fils)
            {
                // Each child's original top and height are kept on the first pass. Every later
                // pass starts from them, so repeated passes don't push the stack down a little
                // more each time.
                if (!_avantAeration.TryGetValue(fiche, out Vector2 orig))
                {
                    orig = new Vector2(fiche.anchoredPosition.y, fiche.sizeDelta.y);
                    _avantAeration[fiche] = orig;
                }
                // Children whose original tops are within 1 unit of each other count as one row.
                // The largest growth on a row is added only once it is finished, so it pushes down
                // the rows below, not its neighbours.
                if (orig.x < ligne_en_cours - 1f)
                {
                    decalageCumule += sur_la_ligne;
                    sur_la_ligne = 0f;
                    ligne_en_cours = orig.x;
                }
                // The new top is the original top raised by the growth of all the rows above. Y
                // grows upward and tops are negative, so subtracting moves the child down.
                fiche.anchoredPosition = new Vector2(fiche.anchoredPosition.x, orig.x - decalageCumule);
                fiche.sizeDelta = new Vector2(fiche.sizeDelta.x, orig.y);
                // Les fils du fil s'aèrent d'abord, et rapportent leur mesure.
                float realise = AererBloc(fiche);
                Text texte = fiche.GetComponent<Text>();
                if (texte != null && texte.horizontalOverflow == HorizontalWrapMode.Wrap)
                {
                    // A wrapped text needs its preferred height plus 20 of margin. Only the part
                    // above the original height counts as growth, and under 1 unit it is ignored.
                    float exces = texte.preferredHeight + 20f - orig.y;
                    if (exces > 1f)
                    {
                        fiche.sizeDelta = new Vector2(fiche.sizeDelta.x, orig.y + exces);
                        sur_la_ligne = Mathf.Max(sur_la_ligne, exces);
                    }
                }
                else if (Ecran.Tactile && fiche.GetComponent<Button>() != null && orig.y > 1f && orig.y < HauteurAuDoigt)
                {
                    // Un bouton trop bas pour le doigt prend la hauteur du doigt.
                    fiche.sizeDelta = new Vector2(fiche.sizeDelta.x, HauteurAuDoigt);
                    sur_la_ligne = Mathf.Max(sur_la_ligne, HauteurAuDoigt - orig.y);
                }
                else if (texte == null && realise > fiche.sizeDelta.y + 1f)
                {
                    // Un bloc (une colonne, un groupe) plus haut que sa boîte prend la mesure de ses fils
                    // et repousse ceux d'après.
                    fiche.sizeDelta = new Vector2(fiche.sizeDelta.x, realise);
                    sur_la_ligne = Mathf.Max(sur_la_ligne, realise - orig.y);
                }
                // The block's measure is the lowest bottom edge reached, counted downward from its
                // top.
                mesure = Mathf.Max(mesure, -fiche.anchoredPosition.y + fiche.sizeDelta.y);
            }
            // Les fils qui ne s'empilent pas depuis le haut restent à leur place et s'aèrent au-dedans.
            foreach (Transform f in bloc)
            {
                RectTransform fiche = f as RectTransform;
                if (fiche == null) continue;
                // This is the exact complement of the first loop's filter, so every child is
                // spaced exactly once.
                if (fiche.anchorMin.y > 0.99f && fiche.anchorMax.y > 0.99f) continue;
                AererBloc(fiche);
            }
            return mesure;
        }

        /// <summary>Oublie les mesures d'origine d'un bloc reposé, ses mesures d'écurie étant refaites.</summary>
        private static void OublierAeration(Transform racine)
        {
            if (racine == null) return;
            foreach (RectTransform rt in racine.GetComponentsInChildren<RectTransform>(true))
                _avantAeration.Remove(rt);
        }

        /// <summary>Remet un écran en ses mesures : le resserrage comme l'aération, car un menu se dessine plus
        /// d'<b>une</b> fois et sinon s'emprisonne peu à peu dans la bande au lieu de recalculer ses mesures d'origine.</summary>
        private static void DesserrerEcran(GameObject ecran)
        {
            if (ecran == null) return;
            foreach (RectTransform rt in ecran.GetComponentsInChildren<RectTransform>(true))
                if (_avantResserrage.TryGetValue(rt, out Vector4 o))
                {
                    rt.anchorMin = new Vector2(o.z, rt.anchorMin.y);
                    rt.anchorMax = new Vector2(o.z, rt.anchorMax.y);
                    rt.anchoredPosition = new Vector2(o.x, rt.anchoredPosition.y);
                    rt.sizeDelta = new Vector2(o.y, rt.sizeDelta.y);
                    // The entry is removed after it is restored, so the next squeeze records the
                    // drawn layout again instead of reusing an old value.
                    _avantResserrage.Remove(rt);
                }
            foreach (RectTransform rt in ecran.GetComponentsInChildren<RectTransform>(true))
                if (_avantAeration.TryGetValue(rt, out Vector2 o))
                {
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, o.x);
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, o.y);
                    // The same goes for the vertical spacing: without this, the next pass would go
                    // back to outdated tops.
                    _avantAeration.Remove(rt);
                }
        }

        /// <summary>Resserre du même facteur les fils d'un bloc resserré, depuis leur position et leur largeur d'origine ;
        /// un fil étiré garde sa mesure et seuls ses propres fils sont repris.</summary>
        private static void ResserrerDedans(Transform bloc, float facteur)
        {
            foreach (Transform f in bloc)
            {
                RectTransform rt = f as RectTransform;
                if (rt == null) continue;
                // A stretched child follows its parent's width by itself. Only its own children,
                // which may have fixed widths, are scaled.
                if (rt.anchorMin.x < rt.anchorMax.x - 0.01f) ResserrerDedans(rt, facteur);
                else
                {
                    Vector4 o = Origine(rt);
                    // The position and width come from the recorded originals multiplied by the
                    // factor, never from the current values. This keeps repeated calls from
                    // compounding.
                    rt.anchoredPosition = new Vector2(o.x * facteur, rt.anchoredPosition.y);
                    rt.sizeDelta = new Vector2(o.y * facteur, rt.sizeDelta.y);
                    ResserrerDedans(rt, facteur);
                }
            }
        }

        /// <summary>Recueille les éléments de largeur fixe d'un écran et leurs bords gauche et droit d'origine,
        /// en descendant dans les fils étirés.</summary>
        private static void Recueillir(Transform parent, float toile, System.Collections.Generic.List<RectTransform> tous,
            ref float xmin, ref float xmax, int profondeur)
        {
            // The descent stops below six levels to limit the walk through deep hierarchies.
            if (profondeur > 6) return;
            foreach (Transform f in parent)
            {
                RectTransform rt = f as RectTransform;
                if (rt == null) continue;
                // Stretched elements follow the width of their parent and aren't collected. The
                // search goes inside them for fixed-width children.
                if (rt.anchorMin.x < rt.anchorMax.x - 0.01f) { Recueillir(rt, toile, tous, ref xmin, ref xmax, profondeur + 1); continue; }
                // Elements with no width don't widen the drawn span.
                if (rt.sizeDelta.x <= 1f) continue;
                Vector4 o = Origine(rt);
                float bord = BordGauche(o, toile);
                tous.Add(rt);
                xmin = Mathf.Min(xmin, bord);
                xmax = Mathf.Max(xmax, bord + o.y);
            }
        }

        private static Vector4 Origine(RectTransform rt)
        {
            // Only the first call records the original values. Later calls return them, so
            // squeezing a second time starts again from the drawn layout and never shrinks an
            // already shrunk element. DesserrerEcran removes the entry so it can be recorded
            // again.
            if (!_avantResserrage.TryGetValue(rt, out Vector4 o))
                // Relevée une fois : position, largeur, ancre et pivot d'origine.
                _avantResserrage[rt] = o = new Vector4(rt.anchoredPosition.x, rt.sizeDelta.x, rt.anchorMin.x, rt.pivot.x);
            return o;
        }

        /// <summary>
        /// The left edge in canvas units is the canvas width times the anchor, plus the position,
        /// minus the width times the pivot. For example, a canvas of 1080, anchor 0.5, x 0, width
        /// 560 and pivot 0.5 gives 540 + 0 − 280 = 260.
        /// </summary>
        private static float BordGauche(Vector4 o, float toile) => toile * o.z + o.x - o.y * o.w;

        // --- Posage : ancrage explicite de chaque élément ------------------

        /// <summary>Remet un panneau en sa bande centrale, comme une ligne de menu.</summary>
        private static void RangerDansLaBande(Image panneau, float x, float y, float largeur, float hauteur)
        {
            if (panneau == null) return;
            RectTransform rt = panneau.rectTransform;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(largeur, hauteur);
            rt.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>Pose une tuile pleine largeur ; rend l'ordonnée de la suivante.</summary>
        private static float TuilePleine(GameObject tuile, float y, float hauteur, int taille)
        {
            // An inactive tile takes up no row, and the next row stays at the same height.
            if (tuile == null || !tuile.activeSelf) return y;
            PoserTuile(tuile, 0f, y, BandeTelephone, hauteur, taille);
            // The next row starts below the tile, with a 14 gap.
            return y - hauteur - 14f;
        }

        /// <summary>Pose deux tuiles côte à côte sur la même ligne ; une seule venue, elle prend toute la bande.</summary>
        private static float TuilesParDeux(GameObject gauche, GameObject droite, float y, float hauteur, int taille)
        {
            bool a = gauche != null && gauche.activeSelf, b = droite != null && droite.activeSelf;
            if (!a && !b) return y;
            float largeur = 492f;
            // Two tiles of 492 centred at ±254 leave a 16 gap between them.
            if (a && b) { PoserTuile(gauche, -(largeur * 0.5f + 8f), y, largeur, hauteur, taille); PoserTuile(droite, largeur * 0.5f + 8f, y, largeur, hauteur, taille); }
            else PoserTuile(a ? gauche : droite, 0f, y, BandeTelephone, hauteur, taille);
            return y - hauteur - 14f;
        }

        private static void PoserTuile(GameObject tuile, float x, float y, float largeur, float hauteur, int taille)
        {
            if (tuile == null) return;
            RectTransform rt = (RectTransform)tuile.transform;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(largeur, hauteur);
            Transform titre = tuile.transform.Find("Titre");
            // Find looks for the child named "Titre", the name Tuile gives it. A tile without that
            // child keeps its font size.
            if (titre != null) titre.GetComponent<Text>().fontSize = taille;
        }

        /// <summary>Une tuile d'action du menu : le titre sur toute sa hauteur quand il n'y a pas de sous-titre,
        /// deux rangées sinon ; un filet d'or à gauche des actions secondaires, un contour qui respire sur l'action principale.</summary>
        private GameObject Tuile(Transform parent, string titre, string sousTitre, bool principal, UnityEngine.Events.UnityAction action)
        {
            // Un bouton au texte du plancher du doigt.
            GameObject tuile = Bouton(parent, titre, Vector2.zero, principal, action, new Vector2(420f, 120f), PlancherDuDoigt);
            // Le bouton repose dans sa colonne au posage de la bande : mesure fixée une bonne fois.
            Centrer((RectTransform)tuile.transform, Vector2.zero, new Vector2(420f, 120f));
            Text texteTitre = tuile.GetComponentInChildren<Text>();
            // PoserTuile finds the title by this name to change its size.
            texteTitre.gameObject.name = "Titre";
            if (!string.IsNullOrEmpty(sousTitre))
            {
                // The title takes the top 60 %; the subtitle keeps the bottom 38 %.
                Ancrer(texteTitre.rectTransform, new Vector2(0f, 0.40f), Vector2.one, Vector2.zero, new Vector2(0f, -4f));
                Text soustitre = Texte(tuile.transform, sousTitre, 21, FontStyle.Normal, TextAnchor.UpperCenter,
                    principal ? new Color(0.12f, 0.09f, 0.03f, 0.85f) : Pale);
                soustitre.gameObject.name = "Sous-titre";
                Ancrer(soustitre.rectTransform, Vector2.zero, new Vector2(1f, 0.38f), new Vector2(12f, 4f), new Vector2(-12f, 0f));
                // Le sous-titre se replie sur sa largeur et se coupe à sa hauteur.
                soustitre.horizontalOverflow = HorizontalWrapMode.Wrap;
                soustitre.verticalOverflow = VerticalWrapMode.Truncate;
            }
            if (!principal)
            {
                Image filet = Boite(tuile.transform, "Accent", Or);
                filet.sprite = null; filet.raycastTarget = false;
                Ancrer(filet.rectTransform, new Vector2(0f, 0.2f), new Vector2(0f, 0.8f), new Vector2(10f, 0f), new Vector2(15f, 0f));
            }
            else
            {
                // L'action principale respire : le contour d'or monte et descend, de l'éteint à l'allumé.
                AnimationBouton bouton = tuile.GetComponent<AnimationBouton>();
                if (bouton != null) bouton.respire = true;
            }
            return tuile;
        }

        private static void Centrer(RectTransform rt, Vector2 position, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;
        }

        /// <summary>Un écran : Rect plein cadre, Apparition et AjusterEcran.</summary>
        private GameObject Groupe(Transform parent, string nom)
        {
            GameObject o = new GameObject(nom, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            Ancrer((RectTransform)o.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            o.AddComponent<Apparition>();
            // Pivot en haut : l'écran se mesure depuis son bord haut.
            ((RectTransform)o.transform).pivot = new Vector2(0.5f, 1f);
            o.AddComponent<AjusterEcran>();
            // Sur écran tactile, l'écran défile sur sa surface et ne grossit pas.
            if (Ecran.Tactile)
            {
                o.AddComponent<DefilementMenu>().PoserSurface();
                // On touch screens, extra height scrolls instead of making the screen taller.
                o.GetComponent<AjusterEcran>().PeutGrossir = false;
            }
            return o;
        }

        // --- Widgets --------------------------------------------------------

        private GameObject Bouton(Transform parent, string etiquette, Vector2 position, bool principal,
            UnityEngine.Events.UnityAction action, Vector2? taille = null, int tailleTexte = 34)
        {
            Image fond = Boite(parent, etiquette, principal ? Or : StyleJeu.Verre);
            Placer(fond.rectTransform, new Vector2(0f, 1f), position, taille ?? new Vector2(560f, 84f));

            // Le contour vient de la peau du jeu.
            Image filet = StyleJeu.Habiller(fond, principal, false);

            Text texte = Texte(fond.transform, etiquette, tailleTexte, FontStyle.Bold, TextAnchor.MiddleCenter,
                principal ? Sombre : Encre);
            // Only texts of 20 or more get the title font.
            if (tailleTexte >= 20) texte.font = Polices.Titre;
            Ancrer(texte.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            fond.gameObject.AddComponent<AnimationBouton>().filet = filet;
            Button bouton = fond.gameObject.AddComponent<Button>();
            bouton.targetGraphic = fond;
            ColorBlock couleurs = bouton.colors;
            couleurs.highlightedColor = new Color(1f, 1f, 1f, 0.85f);
            couleurs.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            bouton.colors = couleurs;
            bouton.onClick.AddListener(action);
            return fond.gameObject;
        }

        private Image Boite(Transform parent, string nom, Color couleur)
        {
            GameObject o = new GameObject(nom, typeof(RectTransform), typeof(Image));
            o.transform.SetParent(parent, false);
            Image image = o.GetComponent<Image>();
            image.color = couleur;
            image.sprite = FormesInterface.Arrondi;
            image.type = Image.Type.Sliced;
            // La couleur de fond prend celle de la nuit et l'habillage de fond de la peau.
            if (couleur == Fond) { image.color = StyleJeu.Nuit; StyleJeu.Habiller(image, false, true); }
            return image;
        }

        /// <summary>Un texte du menu, sans rayon de clic, qui déborde de sa boîte.</summary>
        private Text Texte(Transform parent, string contenu, int taille, FontStyle style, TextAnchor alignement, Color couleur)
        {
            GameObject o = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            o.transform.SetParent(parent, false);
            Text texte = o.GetComponent<Text>();
            texte.text = contenu;
            // Sur écran tactile, aucun texte sous le plancher du doigt.
            if (Ecran.Tactile)
                taille = Mathf.Max(taille, PlancherDuDoigt);
            texte.fontSize = taille;
            Polices.Appliquer(texte, taille, style);
            texte.alignment = alignement;
            texte.color = couleur;
            texte.supportRichText = true;
            // Les lignes données par le serveur (leaderboard, profil, résultat) ont une longueur inconnue et n'ont
            // pas à être découpées : la boîte reste mesurée pour les hauteurs posées à la main, le texte déborde.
            texte.horizontalOverflow = HorizontalWrapMode.Overflow;
            texte.verticalOverflow = VerticalWrapMode.Overflow;
            // A text never intercepts a touch meant for the button underneath.
            texte.raycastTarget = false;
            return texte;
        }

        private static void Placer(RectTransform rt, Vector2 ancre, Vector2 position, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = ancre;
            rt.pivot = ancre;
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;
        }

        /// <summary>Largeur étirée sur toute la toile, haut au bord haut et hauteur expresse.</summary>
        private static void HautEtire(RectTransform rt, float marcheGauche, float marcheDroite, float y, float hauteur)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The offsets turn a top and a height, counted downward, into the bottom and top
            // edges.
            rt.offsetMin = new Vector2(marcheGauche, -y - hauteur);
            rt.offsetMax = new Vector2(-marcheDroite, -y);
        }

        private static void Ancrer(RectTransform rt, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }
    }
}
