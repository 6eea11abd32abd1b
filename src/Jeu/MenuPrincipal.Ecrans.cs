/*
 * Lays out the main menu's screens for portrait or landscape and switches which screen is shown.
 * It also adds a back bar on touch devices, builds and fills the legend-race screen, and starts
 * races by filling the static ParametresCourse before leaving for the race scene. AdapterEcran
 * snapshots each top-left box's first-seen position, scale and pivot in _placesMenu and each
 * background's size in _fondsMenu, so every re-layout starts from that first layout. It records
 * each zone's lowest left-column edge in _basGauche, which PlacerFiche then reads. Afficher calls
 * AdapterEcran before toggling screens, and AdapterEcran does real work only when the orientation
 * has changed since its last pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>
        /// Refreshes the stable screen: which horse to show, plus one summary line of career money,
        /// race counts, results and best reduction.
        /// </summary>
        private void RemplirEcurie()
        {
            DonneesCarriere d = Carriere.Donnees;
            // If the stable is already visible, the horse the player is browsing stays shown
            // instead of jumping back to the career horse.
            MontrerCheval(_ecurie != null && _ecurie.activeSelf ? _chevalRegarde : d.cheval);
            _statistiques.text = "Votre carrière : " + Carriere.Euros(d.argent) + " de gains  ·  " + d.courses
                + " courses  ·  " + d.victoires + " victoires  ·  " + d.podiums + " podiums  ·  " + d.disqualifications
                + " disqualifications  ·  meilleure réduction " + Carriere.Reduction(d.meilleureReduction);
        }

        /// <summary>
        /// Re-lays out every menu zone for the current orientation. Shared dispositions and
        /// centring come first, then each AjusterEcran zone's top-left boxes are moved, then the
        /// horse card, and last every zone recomputes.
        /// </summary>
        private void AdapterEcran()
        {
            // Nothing can be laid out before the scaler root and the veil exist.
            if (_echelle == null || _voile == null)
            {
                return;
            }
            bool portrait = Ecran.Portrait;
            // _portraitMenu holds the orientation last applied, so repeated calls with no rotation
            // cost nothing.
            if (_portraitMenu == portrait)
            {
                return;
            }
            _portraitMenu = portrait;
            Ecran.Adapter(_echelle, portrait, AgrandissementMenu(portrait));

            DisposerAccueil(portrait);
            DisposerEcurie(portrait);
            DisposerChoix(portrait);
            DisposerEnLigne(portrait);
            DisposerParametres(portrait);

            GameObject[] centres = { _choix, _boutique, _driver, _conditions, _profil, _classement, _pass, _evenements, _amis, _ecuries, _defis, _legendes };
            foreach (GameObject g in centres)
            {
                CentrerEcran(g, portrait);
            }
            GameObject[] deuxColonnes = { _profil, _boutique, _classement, _evenements, _amis };
            foreach (GameObject g in deuxColonnes)
            {
                DeuxColonnesCouche(g);
            }
            DisposerDriverCouche(portrait);
            // Only children anchored to the top-left corner take part in the two-column
            // rearrangement; other anchors are only measured.
            Vector2 hg = new Vector2(0f, 1f);
            var boites = new List<RectTransform>();
            // Passing true includes inactive zones, so screens that are hidden now are also ready
            // when shown.
            foreach (AjusterEcran bloc in _echelle.GetComponentsInChildren<AjusterEcran>(true))
            {
                Transform zone = bloc.transform;
                boites.Clear();
                float basGauche = 0f;
                // float.MinValue marks "no right-column box found", which later forces the
                // vertical shift to zero.
                float basDroite = float.MinValue;
                foreach (Transform enfant in zone)
                {
                    RectTransform r = enfant as RectTransform;
                    // The background panel may have been re-anchored to top-centre by an earlier
                    // touch-portrait pass. Its top-left anchor and original pivot are restored
                    // here, before the anchor test below, or it would be skipped and never put
                    // back.
                    if (r != null && r.name == "Panneau de l'écran" && _placesMenu.TryGetValue(r, out Vector3[] origine))
                    {
                        r.anchorMin = r.anchorMax = hg;
                        r.pivot = origine[2];
                    }
                    if (r == null || r == _ficheCheval || r.anchorMin != hg || r.anchorMax != hg)
                    {
                        continue;
                    }
                    {
                        if (!_placesMenu.ContainsKey(r))
                        {
                            // Recorded once and never overwritten, so positions are always derived
                            // from the first-seen layout and not from an already shifted one.
                            _placesMenu[r] = new[] { (Vector3)r.anchoredPosition, r.localScale, (Vector3)r.pivot };
                        }
                        boites.Add(r);
                    }
                }
                // From the original positions, basDroite becomes the highest top edge among
                // right-column boxes and basGauche the lowest bottom edge among left-column boxes.
                // Y grows upward and the positions here are negative. Example: a left box at y
                // -300, 200 high with pivot.y 1, has its bottom at -500.
                foreach (RectTransform r in boites)
                {
                    Vector2 position = (Vector2)_placesMenu[r][0];
                    if (ADroite(position, r.sizeDelta))
                    {
                        basDroite = Mathf.Max(basDroite, position.y + r.sizeDelta.y * (1f - r.pivot.y));
                    }
                    else
                    {
                        basGauche = Mathf.Min(basGauche, position.y - r.sizeDelta.y * r.pivot.y);
                    }
                }
                // Active children with any other anchor still push basGauche down if part of them
                // lies below the zone's top. Their bounds are measured relative to the zone.
                foreach (Transform enfant in zone)
                {
                    RectTransform r = enfant as RectTransform;
                    if (r == null || !r.gameObject.activeSelf || r.name == "Panneau de l'écran")
                    {
                        continue;
                    }
                    if (r.anchorMin == hg && r.anchorMax == hg)
                    {
                        continue;
                    }
                    {
                        Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(zone, r);
                        // Zero-width elements and elements lying entirely at or above y 0 do not
                        // affect the left column's bottom.
                        if (b.size.x <= 0f || b.min.y >= 0f)
                        {
                            continue;
                        }
                        basGauche = Mathf.Min(basGauche, b.min.y);
                    }
                }
                _basGauche[zone] = basGauche;
                // decalage is the vertical move that puts the right column 64 units under the left
                // one. Example: basGauche -700 and basDroite -300 give -700 - 64 + 300 = -464, so
                // a right box whose top was at -300 starts at -764.
                float decalage = basDroite > float.MinValue ? basGauche - 64f - basDroite : 0f;
                RectTransform fond = zone.Find("Panneau de l'écran") as RectTransform;
                if (fond != null)
                {
                    if (!_fondsMenu.ContainsKey(fond))
                    {
                        _fondsMenu[fond] = fond.sizeDelta;
                    }
                    Vector2 taille = _fondsMenu[fond];
                    // In portrait the background is capped at 1024 wide, or 1040 on touch when the
                    // zone may grow. It is lengthened by the amount the right column dropped (464
                    // in the example above). In landscape it returns to its stored size.
                    fond.sizeDelta = portrait
                        ? new Vector2(Mathf.Min(taille.x, Ecran.Tactile && bloc.PeutGrossir ? 1040f : 1024f), taille.y - Mathf.Min(0f, decalage))
                        : taille;
                }
                foreach (RectTransform r in boites)
                {
                    Vector3[] orig = _placesMenu[r];
                    Vector2 position = (Vector2)orig[0];
                    r.localScale = orig[1];
                    // On touch portrait with a growable zone, the background is re-anchored to
                    // top-centre so it sits in the middle horizontally.
                    if (r == fond && portrait && Ecran.Tactile && bloc.PeutGrossir)
                    {
                        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 1f);
                        r.anchoredPosition = new Vector2(0f, position.y);
                    }
                    else if (!portrait || r == fond)
                    {
                        r.anchoredPosition = position;
                    }
                    else if (ADroite(position, r.sizeDelta))
                    {
                        // In portrait, a right-column box moves 850 to the left, no further left
                        // than 32 and, where it fits, with its right edge no further than 1168. It
                        // then drops by decalage. Example: x 1000, width 500 gives max(32,150) =
                        // 150, then min(150, 668) = 150.
                        float x = Mathf.Max(32f, position.x - 850f);
                        x = Mathf.Min(x, Mathf.Max(32f, 1168f - r.sizeDelta.x));
                        r.anchoredPosition = new Vector2(x, position.y + decalage);
                    }
                    else
                    {
                        // For a left-column box, the overrun past x 1160 of any left box on the
                        // same row (y within 1 unit) is measured. Boxes starting at x 300 or more
                        // slide left by that amount, while the row's first box stays. Example: a
                        // row ending at 1300 shifts a box at 600 to 460.
                        float debordement = 0f;
                        foreach (RectTransform voisine in boites)
                        {
                            Vector2 place = (Vector2)_placesMenu[voisine][0];
                            if (Mathf.Abs(place.y - position.y) < 1f && !ADroite(place, voisine.sizeDelta))
                            {
                                debordement = Mathf.Max(debordement, place.x + voisine.sizeDelta.x - 1160f);
                            }
                        }
                        r.anchoredPosition = debordement > 0f && position.x >= 300f
                            ? new Vector2(position.x - debordement, position.y)
                            : position;
                    }
                }
            }
            // Must run after the loop, because it reads the _basGauche values just written.
            PlacerFiche();
            // A second pass, so each zone recomputes only after all of its boxes and its
            // background have their final places.
            foreach (AjusterEcran bloc in _echelle.GetComponentsInChildren<AjusterEcran>(true))
            {
                bloc.Recalculer();
            }
        }

        /// <summary>
        /// Scale that lets a box starting at x end by 1174, clamped between 0.5 and 1; a width of 1
        /// or less gives 1. Example: x 400, width 1000 gives 774/1000 = 0.774.
        /// </summary>
        private static float EchellePortrait(float x, float largeur)
        {
            return largeur <= 1f ? 1f : Mathf.Clamp((1174f - x) / largeur, 0.5f, 1f);
        }

        /// <summary>
        /// Same 850-unit left shift as right-column boxes in AdapterEcran, floored at
        /// MargePortrait; left-column positions are unchanged.
        /// </summary>
        private static float XPortrait(Vector2 p, Vector2 taille)
        {
            return ADroite(p, taille) ? Mathf.Max(MargePortrait, p.x - 850f) : p.x;
        }

        /// <summary>
        /// A box counts as right-column only if it is at least 200 wide and either starts at or
        /// past BandeTelephone, or starts at 780 or more while being at least 400 wide. Example: x
        /// 800, width 450 qualifies through the second test.
        /// </summary>
        private static bool ADroite(Vector2 position, Vector2 taille)
        {
            return taille.x >= 200f && (position.x >= BandeTelephone || (position.x >= 780f && taille.x >= 400f));
        }

        /// <summary>
        /// Places the horse card according to device and orientation. Touch landscape is handed to
        /// PoserFicheAuDoigt; touch portrait centres it in the stable; other portrait puts it under
        /// the left column; landscape uses fixed spots.
        /// </summary>
        private void PlacerFiche()
        {
            if (_ficheCheval == null)
            {
                return;
            }
            if (Ecran.Tactile && !Ecran.Portrait)
            {
                PoserFicheAuDoigt();
                return;
            }
            bool compacte = Ecran.Tactile && Ecran.Portrait;
            // The card is taller when the shoeing section is shown: 850 in compact touch portrait,
            // 868 otherwise, and 690 without it.
            Vector2 taillePrevue = new Vector2(820f, _ferrureMontree ? (compacte ? 850f : 868f) : 690f);
            if (Ecran.Portrait && Ecran.Tactile)
            {
                _ficheCheval.localScale = Vector3.one;
                CentrerEcurie(_ficheCheval, 0f, _basEcurieTelephone - 20f, BandeTelephone, taillePrevue.y);
                return;
            }
            if (Ecran.Portrait)
            {
                float echelle = EchellePortrait(MargePortrait, taillePrevue.x);
                _ficheCheval.localScale = Vector3.one * echelle;
                // Placed 30 below the lowest left-column edge AdapterEcran recorded for the card's
                // parent, or at -950 when that parent was not measured.
                float y = _basGauche.TryGetValue(_ficheCheval.parent, out float basGauche) ? basGauche : -950f;
                Placer(
                    _ficheCheval,
                    new Vector2(0f, 1f),
                    new Vector2(MargePortrait, y - 30f),
                    taillePrevue);
                return;
            }
            _ficheCheval.localScale = Vector3.one;
            if (Ecran.Tactile)
            {
                Placer(
                    _ficheCheval,
                    new Vector2(0f, 1f),
                    new Vector2(1520f, -292f),
                    new Vector2(790f, 770f));
                return;
            }
            Placer(
                _ficheCheval,
                new Vector2(0f, 1f),
                new Vector2(960f, _ferrureMontree ? -196f : -300f),
                taillePrevue);
        }

        /// <summary>
        /// Builds the bottom back bar, on touch devices only. The bar is 156 high and stretches
        /// across the screen. Its button fires the current screen's own RETOUR button if
        /// BrancherBarreRetour found one, and shows the home screen otherwise. The bar starts
        /// hidden.
        /// </summary>
        private void ConstruireBarreRetour(Transform racine)
        {
            if (!Ecran.Tactile)
            {
                return;
            }
            UnityEngine.UI.Image barre = Boite(racine, "Barre du bas", new Color(0.04f, 0.06f, 0.05f, 0.92f));
            RectTransform r = barre.rectTransform;
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.offsetMin = new Vector2(0f, 0f);
            r.offsetMax = new Vector2(0f, 156f);
            _barreRetour = barre.gameObject;
            GameObject retour = Bouton(barre.transform, "RETOUR", Vector2.zero, false, () =>
            {
                if (_barreRetourBouton != null)
                {
                    _barreRetourBouton.onClick.Invoke();
                }
                else
                {
                    Afficher(_accueil);
                }
            }, new Vector2(520f, 112f), 30);
            RectTransform r2 = retour.transform as RectTransform;
            r2.anchorMin = r2.anchorMax = r2.pivot = new Vector2(0.5f, 0.5f);
            r2.anchoredPosition = Vector2.zero;
            r2.sizeDelta = new Vector2(520f, 112f);
            _barreRetourTexte = retour.GetComponentInChildren<Text>();
            _barreRetour.SetActive(false);
        }

        /// <summary>
        /// Links the bar to a screen. Every button inside whose label, trimmed, is exactly "RETOUR"
        /// is hidden, including inactive ones, and the first one found becomes the click target.
        /// The bar shows only away from home and only when such a button exists.
        /// </summary>
        private void BrancherBarreRetour(GameObject ecran)
        {
            if (_barreRetour == null)
            {
                return;
            }
            bool accueil = ecran == _accueil;
            _barreRetourBouton = null;
            foreach (UnityEngine.UI.Button bouton in ecran.GetComponentsInChildren<
                UnityEngine.UI.Button>(true))
            {
                Text t = bouton.GetComponentInChildren<Text>(true);
                if (t == null || t.text.Trim() != "RETOUR")
                {
                    continue;
                }
                if (_barreRetourBouton == null)
                {
                    _barreRetourBouton = bouton;
                }
                bouton.gameObject.SetActive(false);
            }
            bool montrer = !accueil && _barreRetourBouton != null;
            if (_barreRetour.activeSelf != montrer)
            {
                _barreRetour.SetActive(montrer);
            }
        }

        /// <summary>
        /// Shows one screen: re-layout first, then only the screen equal to ecran among those
        /// listed is active. After that come the home labels, the back bar, the header, the list
        /// and lobby markers, and a recompute of the shown zone.
        /// </summary>
        private void Afficher(GameObject ecran)
        {
            AdapterEcran();
            // Leaving the stable for any other screen clears _avantCourse.
            if (ecran != _ecurie)
            {
                _avantCourse = false;
            }
            _accueil.SetActive(ecran == _accueil);
            _choix.SetActive(ecran == _choix);
            _ecurie.SetActive(ecran == _ecurie);
            _enLigne.SetActive(ecran == _enLigne);
            if (_conditions != null)
            {
                _conditions.SetActive(ecran == _conditions);
            }
            _salon.SetActive(ecran == _salon);
            _driver.SetActive(ecran == _driver);
            _parametres.SetActive(ecran == _parametres);
            _legendes.SetActive(ecran == _legendes);
            if (_boutique != null)
            {
                _boutique.SetActive(ecran == _boutique);
            }
            if (_profil != null)
            {
                _profil.SetActive(ecran == _profil);
            }
            if (_amis != null)
            {
                _amis.SetActive(ecran == _amis);
            }
            if (_classement != null)
            {
                _classement.SetActive(ecran == _classement);
            }
            if (_ecuries != null)
            {
                _ecuries.SetActive(ecran == _ecuries);
            }
            if (_defis != null)
            {
                _defis.SetActive(ecran == _defis);
            }
            if (_pass != null)
            {
                _pass.SetActive(ecran == _pass);
            }
            if (_evenements != null)
            {
                _evenements.SetActive(ecran == _evenements);
            }
            // The coin label is left untouched while a gift is pending or _piecePrenante is set.
            // Tokens are appended only when above zero.
            if (_accueilPieces != null && !LanmeRex.Reseau.CompteJoueur.CadeauAPrendre && !_piecePrenante)
            {
                _accueilPieces.text = Carriere.Donnees.pieces + " PIÈCES" +
                    (LanmeRex.Reseau.CompteJoueur.Jetons > 0
                        ? "   ·   " + LanmeRex.Reseau.CompteJoueur.Jetons + " JETONS" : "");
            }
            if (_accueilJoueur != null)
            {
                // Without a pseudonym the label invites account creation. Otherwise division and
                // team tag are appended only when present.
                _accueilJoueur.text = LanmeRex.Reseau.CompteJoueur.APseudo
                    ? LanmeRex.Reseau.CompteJoueur.Pseudo + "   ·   " +
                      "NIV. " + LanmeRex.Reseau.CompteJoueur.Niveau +
                      (LanmeRex.Reseau.CompteJoueur.Division > 0
                          ? "   ·   " + LanmeRex.Reseau.CompteJoueur.DivisionNom.ToUpperInvariant() : "") +
                      (LanmeRex.Reseau.CompteJoueur.EcurieTag.Length > 0
                          ? "   ·   " + LanmeRex.Reseau.CompteJoueur.EcurieTag : "")
                    : "CRÉER MON COMPTE";
            }
            BrancherBarreRetour(ecran);
            MontrerEntete(ecran);
            if (_panneauClassement != null)
            {
                _panneauClassement.gameObject.SetActive(false);
                _panneauServeur.gameObject.SetActive(false);
            }
            _versionListesVue = -1;
            _prochainesListes = 0f;
            _versionSalonVue = -1;
            if (ecran == _enLigne && _statutEnLigne != null)
            {
                _statutEnLigne.text = "";
                _statutEnLigne.color = Or;
            }
            // Recomputing after activation lets the zone measure its screen while it is visible.
            var zone = ecran != null ? ecran.GetComponent<AjusterEcran>() : null;
            if (zone != null)
            {
                zone.Recalculer();
            }
        }

        /// <summary>
        /// Copies an offer into the static ParametresCourse, closes any online session, silences
        /// the menu ambience and leaves for the race scene.
        /// </summary>
        private static void Lancer(Offre offre, bool regarder = false)
        {
            SessionEnLigne.Fermer();
            ParametresCourse.Definis = true;
            ParametresCourse.NomCourse = offre.nom;
            ParametresCourse.Hippodrome = offre.petite ? "Grand-Bois petite piste" : "Grand-Bois";
            ParametresCourse.Distance = offre.distance;
            ParametresCourse.DepartVolte = offre.volte;
            ParametresCourse.Partants = offre.partants;
            ParametresCourse.Allocation = offre.allocation;
            ParametresCourse.Nocturne = _nuitChoisie;
            ParametresCourse.Echauffement = EchauffementChoisi;
            ParametresCourse.Niveau = NiveauChoisi;
            // A terrain chosen beforehand is used once and then reset to -1, so the next race
            // draws a random terrain again.
            ParametresCourse.Terrain = _terrainAttendu >= 0
                ? _terrainAttendu
                : LanmeRex.Simulation.Ferrures.TirerTerrain(new System.Random());
            _terrainAttendu = -1;
            // As a spectator the shoeing is forced to 0. Usure carries the career deferreSuite
            // only when Ferrure is 3 and is 0 for every other value.
            ParametresCourse.Ferrure = regarder ? 0 : FerrureChoisie;
            ParametresCourse.Usure = ParametresCourse.Ferrure == 3 ? Carriere.Donnees.deferreSuite : 0;
            ParametresCourse.Legende = "";
            ParametresCourse.Monte = offre.monte;
            ParametresCourse.Spectateur = regarder;
            AmbianceMenu.Eteindre();
            LanmeRex.Jeu.AllerALaCourse.Partir(SceneCourse);
        }
        /// <summary>
        /// Builds the legend screen: at most 6 races on touch or 8 otherwise, from the shared
        /// legend list. There is a back button and a card whose texts MontrerLegende fills. The
        /// card sits right of the list on desktop and below it on touch.
        /// </summary>
        private void ConstruireLegendes(Transform racine)
        {
            _legendes = Groupe(racine, "Courses de légende");
            Transform s = _legendes.transform;
            Etiquette(s, Ecran.Tactile ? "ÉDITIONS D'HIVER" : "LES GRANDES ÉDITIONS D'HIVER, REJOUÉES AU GRAND-BOIS", -300f);
            int shown = Ecran.Tactile ? 6 : 8;
            for (int i = 0; i < LanmeRex.Simulation.Legendes.Toutes.Count && i < shown; i++)
            {
                // l is declared inside the loop, so each button's lambda captures its own race.
                LanmeRex.Simulation.CourseLegende l = LanmeRex.Simulation.Legendes.Toutes[i];
                float espace = Ecran.Tactile ? 112f : 66f;
                UnityEngine.UI.Text item = Bouton(s, l.Epoque.ToUpperInvariant() + "  ·  " + l.Titre,
                    new Vector2(110f, -338f - i * espace), false, () => MontrerLegende(l),
                    new Vector2(Ecran.Tactile ? LargeLigne : 720f, Ecran.Tactile ? HauteurAuDoigt : 56f), 22).GetComponentInChildren<Text>();
                item.alignment = TextAnchor.MiddleLeft;
                item.rectTransform.offsetMin = new Vector2(24f, 0f);
            }
            Bouton(s, "RETOUR", new Vector2(110f, -880f), false, () => Afficher(_accueil),
                new Vector2(260f, 70f), 28);
            UnityEngine.UI.Image fiche = Boite(s, "Fiche de la légende", Fond);
            Placer(fiche.rectTransform, new Vector2(0f, 1f), Ecran.Tactile ? new Vector2(110f, -1060f) : new Vector2(960f, -300f), Ecran.Tactile ? new Vector2(LargeLigne, 860f) : new Vector2(820f, 690f));
            Transform f = fiche.transform;
            _legendeEpoque = Texte(f, "", 24, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_legendeEpoque.rectTransform, new Vector2(0f, 1f), new Vector2(34f, -26f), new Vector2(750f, 32f));
            _legendeNom = Texte(f, "", 36, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
            Placer(_legendeNom.rectTransform, new Vector2(0f, 1f), new Vector2(34f, Ecran.Tactile ? -76f : -60f), new Vector2(750f, Ecran.Tactile ? 64f : 50f));
            _legendeConditions = Texte(f, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            Placer(_legendeConditions.rectTransform, new Vector2(0f, 1f), new Vector2(34f, Ecran.Tactile ? -150f : -116f), new Vector2(750f, Ecran.Tactile ? 48f : 30f));
            _legendeRecit = Texte(f, "", 23, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _legendeRecit.horizontalOverflow = HorizontalWrapMode.Wrap;
            _legendeRecit.lineSpacing = 1.1f;
            Placer(_legendeRecit.rectTransform, new Vector2(0f, 1f), new Vector2(34f, Ecran.Tactile ? -226f : -162f), new Vector2(752f, Ecran.Tactile ? 300f : 250f));
            _legendeChampion = Texte(f, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _legendeChampion.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_legendeChampion.rectTransform, new Vector2(0f, 1f), new Vector2(34f, Ecran.Tactile ? -520f : -424f), new Vector2(752f, Ecran.Tactile ? 160f : 100f));
            _legendeRecord = Texte(f, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _legendeRecord.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_legendeRecord.rectTransform, new Vector2(0f, 1f), new Vector2(34f, Ecran.Tactile ? -730f : -534f), new Vector2(752f, Ecran.Tactile ? 100f : 56f));
            // Both launch buttons do nothing until a race has been picked in the list.
            Bouton(f, "PILOTER LE CHAMPION", new Vector2(34f, Ecran.Tactile ? -800f : -600f), true, () =>
            {
                if (_legendeChoisie != null)
                {
                    LancerLegende(_legendeChoisie, true);
                }
            }, new Vector2(370f, 66f), 24);
            Bouton(f, "LE DÉFIER", new Vector2(420f, Ecran.Tactile ? -800f : -600f), false, () =>
            {
                if (_legendeChoisie != null)
                {
                    LancerLegende(_legendeChoisie, false);
                }
            }, new Vector2(366f, 66f), 24);
        }

        /// <summary>
        /// Fills the legend card. It is blanked with a placeholder title when l is null and left as
        /// is when the card was never built, though the choice is stored either way.
        /// </summary>
        private void MontrerLegende(LanmeRex.Simulation.CourseLegende l)
        {
            _legendeChoisie = l;
            if (_legendeNom == null)
            {
                return;
            }
            if (l == null)
            {
                _legendeEpoque.text = _legendeConditions.text = _legendeRecit.text = _legendeChampion.text = _legendeRecord.text = "";
                _legendeNom.text = "Aucune course de légende";
                return;
            }
            LanmeRex.Simulation.PartantLegende v = l.Champion;
            _legendeEpoque.text = (l.Epoque + "  ·  " + l.Nom).ToUpperInvariant();
            _legendeNom.text = l.Titre;
            // A terrain value above 1.05 is flagged as heavy.
            _legendeConditions.text = Metres(l.Distance) + "  ·  " + (l.Volte ? "départ volté" : "départ à l'autostart")
                + "  ·  " + l.Partants.Length + " partants" + (l.Terrain > 1.05 ? "  ·  terrain lourd" : "")
                + "  ·  " + Carriere.Euros(l.Allocation);
            _legendeRecit.text = l.Recit;
            _legendeChampion.text = v == null ? ""
                : "<b>Le champion : " + v.Nom + "</b>, " + v.Portrait
                + "\n<color=#F5F2E899>" + l.Defi + "</color>";
            // place 0 means never run. The player's time is turned into a per-kilometre reduction:
            // over 2700 m, 210 s becomes 210 / 2.7 ≈ 77.8 s, which is passed to Reduction.
            Carriere.RecordLegende(l.Id, out int place, out float temps);
            string modele = "Chrono de la légende : " + Carriere.Reduction(l.ReductionVainqueur);
            _legendeRecord.text = place > 0
                ? modele + "   ·   votre record : " + (place == 1 ? "1er" : place + "e")
                    + (temps > 0f ? ", " + Carriere.Reduction(temps / (l.Distance / 1000.0)) : "")
                : modele + "   ·   pas encore courue";
        }

        /// <summary>
        /// Truncates to whole metres and groups thousands the French way, so 2700.9 reads as 2 700
        /// m.
        /// </summary>
        private static string Metres(double metres)
        {
            return ((int)metres).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " m";
        }

        /// <summary>
        /// Starts a legend race under fixed conditions: day, no warm-up, shoeing 0, terrain 0, no
        /// wear. The player drives either the historical winner or the runner-up, chosen by index
        /// among the starters.
        /// </summary>
        private static void LancerLegende(LanmeRex.Simulation.CourseLegende l, bool champion)
        {
            SessionEnLigne.Fermer();
            ParametresCourse.Definis = true;
            ParametresCourse.NomCourse = l.Nom;
            ParametresCourse.Hippodrome = "Grand-Bois";
            ParametresCourse.Distance = (float)l.Distance;
            ParametresCourse.DepartVolte = l.Volte;
            ParametresCourse.Partants = l.Partants.Length;
            ParametresCourse.Spectateur = false;
            ParametresCourse.Allocation = l.Allocation;
            ParametresCourse.Nocturne = false;
            ParametresCourse.Echauffement = false;
            ParametresCourse.Ferrure = 0;
            ParametresCourse.Terrain = 0;
            ParametresCourse.Usure = 0;
            ParametresCourse.Legende = l.Id;
            ParametresCourse.PartantDuJoueur = champion ? l.IndexVainqueur : l.IndexDeuxieme;
            ParametresCourse.Monte = false;
            AmbianceMenu.Eteindre();
            LanmeRex.Jeu.AllerALaCourse.Partir(SceneCourse);
        }

        /// <summary>
        /// Centres a screen's content horizontally on a 1920-wide canvas, in landscape on non-touch
        /// devices only. The content's extent comes from its top-left children, using their stored
        /// original positions when known. The offset goes both to the Apparition animation and to
        /// the zone itself.
        /// </summary>
        private void CentrerEcran(GameObject ecran, bool portrait)
        {
            if (ecran == null)
            {
                return;
            }
            Apparition mouvement = ecran.GetComponent<Apparition>();
            if (mouvement == null)
            {
                return;
            }
            float borneG = float.MaxValue;
            float borneD = float.MinValue;
            Vector2 hg = new Vector2(0f, 1f);
            foreach (Transform enfant in ecran.transform)
            {
                RectTransform r = enfant as RectTransform;
                if (r == null || r.anchorMin != hg || r.anchorMax != hg)
                {
                    continue;
                }
                {
                    Vector3[] orig;
                    Vector2 p = _placesMenu.TryGetValue(r, out orig) ? (Vector2)orig[0] : r.anchoredPosition;
                    borneG = Mathf.Min(borneG, p.x);
                    borneD = Mathf.Max(borneD, p.x + r.sizeDelta.x);
                }
            }
            // No top-left child leaves the offset at 0, and a negative result is clamped to 0.
            // Example: content from 110 to 930 gives (1920 - 820) / 2 - 110 = 440.
            float decalage = portrait || Ecran.Tactile || borneG == float.MaxValue
                ? 0f
                : Mathf.Max(0f, (1920f - (borneD - borneG)) * 0.5f - borneG);
            mouvement.DecalageX = decalage;
            RectTransform zone = (RectTransform)ecran.transform;
            zone.anchoredPosition = new Vector2(decalage, zone.anchoredPosition.y);
        }
    }
}
