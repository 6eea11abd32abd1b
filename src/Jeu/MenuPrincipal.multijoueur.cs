/*
 * Builds and lays out the online tab of the main menu: a name field, a private-game card with a
 * race-count choice and three option toggles, a join-by-code card, a public-games card with a
 * fixed pool of rows, ranking and server panels, and a bottom row of buttons. ConstruireEnLigne
 * creates every widget once and stores it in fields of the partial class. Click handlers change a
 * field, then call MontrerOptionsReunion or Basculer to repaint colours and labels. On touch
 * screens the three cards become tabs shown one at a time; otherwise DisposerEnLigne places them
 * side by side, or stacked in portrait. A listed public game is joined or watched by copying its
 * code into the code field and reusing the manual path.
 */
using System;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>Morceau partiel de <see cref="MenuPrincipal"/> : l'onglet « Réunion en ligne ».</summary>
    public sealed partial class MenuPrincipal
    {
        /// <summary>
        /// Must run before any layout or tab call: DisposerEnLigne and MontrerOngletReunion return
        /// early while _cartePrivee is still null.
        /// </summary>
        void ConstruireEnLigne(Transform racine)
        {
            _enLigne = Groupe(racine, "Réunion en ligne");
            Transform parent = _enLigne.transform;

            // Le nom affiché.
            _lignePseudo = new GameObject("Pseudo", typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false to SetParent keeps the local layout values instead of preserving the
            // world position, so the offsets set next are relative to the tab.
            _lignePseudo.SetParent(parent, false);
            Centrer(_lignePseudo, new Vector2(0f, -196f), new Vector2(880f, 66f));
            // The label is right-aligned and its width leaves a 20-unit gap before the field: 460
            // against a field at x 480 on touch screens, 330 against 350 otherwise.
            Placer(Texte(_lignePseudo, "VOTRE NOM DE DRIVER", 24, FontStyle.Bold, TextAnchor.MiddleRight, Pale).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, 0f),
                new Vector2(Ecran.Tactile ? 460f : 330f, Ecran.Tactile ? HauteurAuDoigt : 66f));
            // Starts with the remembered name as its value and "Votre pseudo" as the placeholder.
            _champPseudo = Champ(_lignePseudo, new Vector2(Ecran.Tactile ? 480f : 350f, 0f),
                new Vector2(520f, Ecran.Tactile ? HauteurAuDoigt : 66f), SessionEnLigne.PseudoMemorise, "Votre pseudo", 16, false);

            // Partie privée
            _cartePrivee = Carte(parent, "Partie privée", "CRÉER UNE PARTIE PRIVÉE",
                "Elle n'apparaît dans aucune liste : vos amis la rejoignent avec son code.", true);
            Transform carte = _cartePrivee.transform;
            // The label's Text is kept in a field so it can be reached later; EtiquetteDans alone
            // returns nothing.
            _etCourses = EtiquetteDansRetenue(carte, "NOMBRE DE COURSES", Ecran.Tactile ? -228f : -134f);
            // Bounded by both arrays, so a format without a slot gets no button and a slot without
            // a format stays null, which Basculer ignores. Button i sits at x = 28 + 104·i on
            // touch screens (28, 132, 236…) and 28 + 52·i otherwise.
            for (int i = 0; i < Reunion.Formats.Length && i < _boutonsNombreCourses.Length; i++)
            {
                // The value is copied into a local so each lambda captures its own count;
                // capturing the shared loop variable i would give every button the value it has
                // after the loop.
                int nombre = Reunion.Formats[i];
                _boutonsNombreCourses[i] = Bouton(carte, nombre.ToString(), new Vector2(28f + i * (Ecran.Tactile ? 104f : 52f), Ecran.Tactile ? -284f : -166f), false,
                    () => { _nombreCoursesChoisi = nombre; MontrerOptionsReunion(); },
                    Ecran.Tactile ? new Vector2(HauteurAuDoigt, HauteurAuDoigt) : new Vector2(46f, 56f), 26);
            }
            _etOptions = EtiquetteDansRetenue(carte, "OPTIONS", Ecran.Tactile ? -400f : -244f);
            // Each option toggle flips its flag and repaints all options; its label is left empty
            // here because MontrerOptionsReunion writes it.
            bool tactile = Ecran.Tactile;
            // Touch screens stack the three options as full-width rows 108 units apart; otherwise
            // they sit side by side at x 28, 186 and 344, 158 apart for 150-wide buttons.
            Vector2 tailleOption = tactile ? new Vector2(940f, HauteurAuDoigt) : new Vector2(150f, 50f);
            _boutonReunionNuit = Bouton(carte, "", tactile ? new Vector2(28f, -462f) : new Vector2(28f, -276f), false,
                () => { _reunionDeNuit = !_reunionDeNuit; MontrerOptionsReunion(); }, tailleOption, 18);
            _boutonReunionEgale = Bouton(carte, "", tactile ? new Vector2(28f, -570f) : new Vector2(186f, -276f), false,
                () => { _reunionEgale = !_reunionEgale; MontrerOptionsReunion(); }, tailleOption, 18);
            _boutonReunionEchauffement = Bouton(carte, "", tactile ? new Vector2(28f, -678f) : new Vector2(344f, -276f), false,
                () => { _reunionEchauffement = !_reunionEchauffement; MontrerOptionsReunion(); }, tailleOption, 18);
            Text aideOptions = Texte(carte, "Nocturne : sous les projecteurs.   Armes égales : tout le monde sur le même cheval.   Échauffement : une minute avant chaque course.", 18, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            aideOptions.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The help text is hidden on touch screens, where the stacked option rows take its
            // place.
            aideOptions.gameObject.SetActive(!Ecran.Tactile);
            Placer(aideOptions.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -340f), new Vector2(466f, 80f));
            // True marks the game as private; the public-game button further down passes false
            // with the same race count.
            _boutonCreerPartie = Bouton(carte, "CRÉER LA PARTIE", Ecran.Tactile ? new Vector2(28f, -790f) : new Vector2(28f, -448f), true, () => Creer(_nombreCoursesChoisi, true),
                new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? 104f : 84f), 34);
            // First repaint, so the option buttons show their labels and the selected race count
            // from the start.
            MontrerOptionsReunion();

            // Rejoindre par code
            _carteCode = Carte(parent, "Rejoindre avec un code", "REJOINDRE AVEC UN CODE",
                "Un ami vous a donné le code de sa partie ? Entrez ses 5 caractères.", false);
            Transform carteCode = _carteCode.transform;
            _champCode = Champ(carteCode, new Vector2(28f, Ecran.Tactile ? -200f : -150f),
                new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? 120f : 100f), "", "CODE", 5, true);
            // The 5-character code field is restyled after creation: large title font, centred.
            _champCode.texte.fontSize = 56;
            _champCode.texte.font = Polices.Titre;
            _champCode.texte.alignment = TextAnchor.MiddleCenter;
            Bouton(carteCode, "REJOINDRE", new Vector2(28f, Ecran.Tactile ? -348f : -276f), true, Rejoindre,
                new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? 104f : 84f), 34);
            Bouton(carteCode, "REGARDER SANS COURIR", new Vector2(28f, Ecran.Tactile ? -468f : -376f), false, Regarder,
                new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? HauteurAuDoigt : 64f), 24);
            Bouton(carteCode, "REJOINDRE UNE PARTIE PUBLIQUE", new Vector2(28f, Ecran.Tactile ? -580f : -460f), true, CourseRapide,
                new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? 104f : 74f), 24);

            _cartePubliques = Carte(parent, "Parties publiques", "PARTIES PUBLIQUES",
                "Rejoignez une réunion ouverte à tous, ou regardez celles déjà lancées.", false);
            Transform carteParties = _cartePubliques.transform;
            _aucuneReunion = Texte(carteParties, "", 21, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _aucuneReunion.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_aucuneReunion.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -140f), new Vector2(466f, 80f));
            // These arrays take their length from _lignesOuvertes, so one index k names the same
            // row, button and running flag; _codesOuverts is sized separately, which is why the
            // handlers check its length.
            _boutonsOuverts = new GameObject[_lignesOuvertes.Length];
            _enCoursOuverts = new bool[_lignesOuvertes.Length];
            for (int i = 0; i < _lignesOuvertes.Length; i++)
            {
                // Per-row copy of the index, for the same capture reason as the race-count
                // buttons.
                int k = i;
                Image ligne = Boite(carteParties, "Réunion ouverte", new Color(1f, 1f, 1f, 0.05f));
                // Rows are 56 high and stacked 62 apart from y −134, so row 2 starts at −134 −
                // 2·62 = −258, leaving 6 units between rows.
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(20f, -134 - i * 62), new Vector2(480f, 56f));
                Text libelleLigne = Texte(ligne.transform, "", 18, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                libelleLigne.lineSpacing = 0.95f;
                // The text fills the row except a 136-unit right margin, which holds the 116-wide
                // button placed at x 356 (ending at 472 of the row's 480).
                Ancrer(libelleLigne.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 0f), new Vector2(-136f, 0f));
                _boutonsOuverts[i] = Bouton(ligne.transform, "REJOINDRE", new Vector2(356f, -6f), true, () => ActionOuverte(k),
                    new Vector2(116f, 44f), 17);
                _lignesOuvertes[i] = ligne.gameObject;
                _textesOuvertes[i] = libelleLigne;
                // Rows start hidden and empty; nothing here fills or shows them.
                ligne.gameObject.SetActive(false);
            }
            Bouton(carteParties, "CRÉER UNE PARTIE PUBLIQUE", new Vector2(28f, -460f), false, () => Creer(_nombreCoursesChoisi, false),
                new Vector2(466f, 64f), 24);

            _statutEnLigne = Texte(parent, "", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Or);
            Centrer(_statutEnLigne.rectTransform, new Vector2(0f, -870f), new Vector2(1600f, 40f));
            // The online session is closed before returning home, so leaving the tab does not
            // leave it open.
            _boutonRetourEnLigne = Bouton(parent, "RETOUR", Vector2.zero, false, () => { SessionEnLigne.Fermer(); Afficher(_accueil); },
                new Vector2(300f, 64f), 26);
            // Opening the ranking panel always hides the server panel. The server button toggles
            // its own panel and also hides the ranking panel, so the two are never visible
            // together through these buttons.
            _boutonClassement = Bouton(parent, Ecran.Tactile ? "CLASSEMENT" : "CLASSEMENT ET RECORDS", Vector2.zero, false,
                () => { _panneauClassement.gameObject.SetActive(true); _panneauServeur.gameObject.SetActive(false); },
                new Vector2(400f, 64f), 26);
            // Dans un navigateur, le bouton « SERVEUR » est masqué.
            bool dansNavigateur = Application.platform == RuntimePlatform.WebGLPlayer;
            // The bottom-row buttons are created at the origin; DisposerEnLigne moves them with
            // PoserEnBas.
            _boutonAmisEnLigne = Bouton(parent, "MES AMIS", Vector2.zero, false, () => OuvrirAmis(_enLigne), new Vector2(300f, 64f), 26);
            _boutonClasseEnLigne = Bouton(parent, "LE CLASSÉ", Vector2.zero, false, () => OuvrirClassement(_enLigne), new Vector2(300f, 64f), 26);
            _boutonServeur = Bouton(parent, "SERVEUR", Vector2.zero, false,
                () => { _panneauServeur.gameObject.SetActive(!_panneauServeur.gameObject.activeSelf); _panneauClassement.gameObject.SetActive(false); },
                new Vector2(300f, 64f), 26);
            // On WebGL the server button is hidden, so the address panel cannot be opened from the
            // browser build.
            if (dansNavigateur)
            {
                _boutonServeur.SetActive(false);
            }

            Image panneauClassement = Boite(parent, "Classement général", Fond);
            _panneauClassement = panneauClassement.rectTransform;
            Centrer(_panneauClassement, new Vector2(0f, -250f), new Vector2(1100f, 660f));
            _titreTableau = Texte(panneauClassement.transform, "CLASSEMENT DES JOUEURS", PlancherDuDoigt, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _titreTableau.font = Polices.Titre;
            Placer(_titreTableau.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -26f), new Vector2(560f, 52f));
            // Besides flipping between players and records, the toggle sets _versionListesVue to
            // −1.
            _boutonRecords = Bouton(panneauClassement.transform, "LES RECORDS", new Vector2(620f, -26f), false,
                () => { _voirRecords = !_voirRecords; _versionListesVue = -1; }, new Vector2(210f, 52f), 20);
            Bouton(panneauClassement.transform, "FERMER", new Vector2(850f, -26f), true, () => _panneauClassement.gameObject.SetActive(false), new Vector2(210f, 52f), 20);
            _classementGeneral = Texte(panneauClassement.transform, "", 24, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _classementGeneral.lineSpacing = 1.15f;
            Placer(_classementGeneral.rectTransform, new Vector2(0f, 1f), new Vector2(40f, -104f), new Vector2(1020f, 520f));
            // Both panels start hidden and are only shown by the buttons above.
            panneauClassement.gameObject.SetActive(false);

            Image panneauServeur = Boite(parent, "Serveur", Fond);
            _panneauServeur = panneauServeur.rectTransform;
            Centrer(_panneauServeur, new Vector2(0f, -330f), new Vector2(760f, 280f));
            Text sTitre = Texte(panneauServeur.transform, "SERVEUR", 36, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            sTitre.font = Polices.Titre;
            Placer(sTitre.rectTransform, new Vector2(0f, 1f), new Vector2(36f, -24f), new Vector2(400f, 48f));
            // Starts with the remembered address as its value and SessionEnLigne.AdresseInternet
            // as the placeholder text.
            _champAdresse = Champ(panneauServeur.transform, new Vector2(36f, -88f), new Vector2(688f, 60f), SessionEnLigne.AdresseMemorisee, SessionEnLigne.AdresseInternet, 64, false);
            Text sNote = Texte(panneauServeur.transform, "Laissez vide pour le serveur Paddock Kings. « localhost » : la partie se joue sur cet appareil.", 19, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            sNote.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(sNote.rectTransform, new Vector2(0f, 1f), new Vector2(36f, -162f), new Vector2(470f, 70f));
            Bouton(panneauServeur.transform, "FERMER", new Vector2(534f, -184f), true,
                () => _panneauServeur.gameObject.SetActive(false), new Vector2(190f, 56f), 20);
            panneauServeur.gameObject.SetActive(false);

            // Tabs are built before the first layout so that, on touch screens, DisposerEnLigne
            // finds _ongletsReunion[0] set and hands over to the touch layout; on other screens
            // this call applies the landscape layout.
            ConstruireOngletsReunion(parent);
            DisposerEnLigne(false);
        }

        /// <summary>
        /// Only touch screens get tabs; elsewhere _ongletsReunion is not filled here, and
        /// DisposerEnLigne uses the card layout.
        /// </summary>
        void ConstruireOngletsReunion(Transform t)
        {
            if (!Ecran.Tactile)
            {
                return;
            }
            string[] noms = NomsOngletsReunion;
            for (int i = 0; i < noms.Length; i++)
            {
                int k = i;
                // Each tab captures its own index k, stores it as the current tab and refreshes
                // visibility and layout.
                _ongletsReunion[i] = Bouton(t, noms[i], Vector2.zero, false, () => { _ongletReunion = k; MontrerOngletReunion(); },
                    new Vector2(320f, 104f), 30);
            }
            MontrerOngletReunion();
        }

        /// <summary>
        /// The card order private, code, public must match tab indices 0, 1 and 2, and
        /// _ongletsReunion needs at least three slots. Only the selected card stays active, and its
        /// tab is lit without a check mark.
        /// </summary>
        void MontrerOngletReunion()
        {
            if (!Ecran.Tactile || _cartePrivee == null)
            {
                return;
            }
            RectTransform[] actives = new[] { _cartePrivee, _carteCode, _cartePubliques };
            for (int i = 0; i < actives.Length; i++)
            {
                if (actives[i] != null)
                {
                    actives[i].gameObject.SetActive(i == _ongletReunion);
                }
                if (_ongletsReunion[i] != null)
                {
                    Basculer(_ongletsReunion[i], i == _ongletReunion, NomsOngletsReunion[i], false);
                }
            }
            // Ecran.Tactile is true at this point, so true is always passed; DisposerEnLigne then
            // takes the touch branch as soon as the first tab exists.
            DisposerEnLigne(Ecran.Portrait || Ecran.Tactile);
        }

        /// <summary>
        /// Landscape puts the three cards in a row at x −560, 0 and 560; 520-wide cards leave 40
        /// units between them. Portrait puts the private and code cards at x ±266 and the public
        /// card below at y −880, all scaled to 0.98.
        /// </summary>
        void DisposerEnLigne(bool portrait)
        {
            if (_cartePrivee == null)
            {
                return;
            }
            // Touch screens with tabs use their own layout and skip all the positions below.
            if (Ecran.Tactile && _ongletsReunion[0] != null)
            {
                DisposerReunionAuDoigt();
                return;
            }
            float echelle = portrait ? 0.98f : 1f;
            PoserCarte(_cartePrivee, portrait ? -266 : -560, -300f, echelle);
            PoserCarte(_carteCode, portrait ? 266 : 0, -300f, echelle);
            PoserCarte(_cartePubliques, portrait ? 0 : 560, portrait ? -880 : -300, echelle);
            _lignePseudo.anchoredPosition = new Vector2(portrait ? -60 : 0, portrait ? -196 : -196);
            // The bottom row sits at y −920 in landscape and −1500 in portrait. In portrait the
            // friends and ranked buttons drop 74 units lower, to −1574, forming a second row.
            float yRangee = portrait ? -1500 : -920;
            _statutEnLigne.rectTransform.anchoredPosition = new Vector2(0f, portrait ? -1450 : -870);
            _statutEnLigne.rectTransform.sizeDelta = new Vector2(portrait ? 1000 : 1600, portrait ? 60 : PlancherDuDoigt);
            // The portrait status line is narrower, so it wraps; in landscape it may overflow on
            // one line.
            _statutEnLigne.horizontalOverflow = portrait ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            PoserEnBas(_boutonRetourEnLigne, portrait ? -360 : -660, yRangee);
            PoserEnBas(_boutonClassement, portrait ? 0 : -330, yRangee);
            PoserEnBas(_boutonAmisEnLigne, portrait ? -180 : 0, portrait ? yRangee - 74 : yRangee);
            PoserEnBas(_boutonClasseEnLigne, portrait ? 180 : 330, portrait ? yRangee - 74 : yRangee);
            PoserEnBas(_boutonServeur, portrait ? 360 : 660, yRangee);
            _panneauClassement.localScale = Vector3.one * (portrait ? 0.95f : 1f);
            _panneauClassement.anchoredPosition = new Vector2(0f, portrait ? -300 : -250);
        }

        /// <summary>
        /// Moves and scales a card. The scale applies around the card's own pivot, so a 520-wide
        /// card at 0.98 takes about 510 units.
        /// </summary>
        static void PoserCarte(RectTransform carte, float x, float y, float echelle)
        {
            carte.anchoredPosition = new Vector2(x, y);
            carte.localScale = Vector3.one * echelle;
        }

        /// <summary>
        /// Gives the button a top-centre pivot and anchor, so x is measured from the parent's
        /// centre and y from its top edge down to the button's top. A null button is skipped.
        /// </summary>
        static void PoserEnBas(GameObject bouton, float x, float y)
        {
            if (bouton == null)
            {
                return;
            }
            RectTransform r = (RectTransform)bouton.transform;
            r.pivot = new Vector2(0.5f, 1f);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Returns the card's root, centred at the origin with size 520×560 until PoserCarte moves
        /// it. A highlighted card gets a gold title, and its child named "Filet" is recoloured only
        /// if that child exists.
        /// </summary>
        RectTransform Carte(Transform parent, string nom, string titre, string description, bool miseEnAvant)
        {
            Image carte = Boite(parent, nom, Fond);
            RectTransform racine = carte.rectTransform;
            Centrer(racine, Vector2.zero, new Vector2(520f, 560f));
            if (miseEnAvant)
            {
                Transform filet = carte.transform.Find("Filet");
                if (filet != null)
                {
                    filet.GetComponent<Image>().color = new Color(Or.r, Or.g, Or.b, 0.75f);
                }
            }
            // Title width: 940 on portrait touch screens, 1800 on landscape touch screens, 470
            // otherwise; the description is 4 units narrower.
            float largeur = Ecran.Tactile ? (Ecran.Portrait ? 940f : 1800f) : 470f;
            Text t = Texte(carte.transform, titre, 38, FontStyle.Bold, TextAnchor.UpperLeft, miseEnAvant ? Or : Encre);
            t.font = Polices.Titre;
            Placer(t.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -22f), new Vector2(largeur, Ecran.Tactile ? 64f : 48f));
            Text d = Texte(carte.transform, description, 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            d.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(d.rectTransform, new Vector2(0f, 1f), new Vector2(28f, Ecran.Tactile ? -96f : -72f), new Vector2(largeur - 4f, Ecran.Tactile ? 100f : 56f));
            return racine;
        }

        /// <summary>Pose une étiquette et rend le texte ainsi créé.</summary>
        Text EtiquetteDansRetenue(Transform parent, string texte, float y)
        {
            // The new label is found again by its text among parent's direct children. The loop
            // keeps the last match and returns null when none matches.
            EtiquetteDans(parent, texte, y);
            Text creee = null;
            foreach (Transform enfant in parent)
            {
                Text t = enfant.GetComponent<Text>();
                if (t != null && t.text == texte)
                {
                    creee = t;
                }
            }
            return creee;
        }

        void EtiquetteDans(Transform parent, string texte, float y)
        {
            Text t = Texte(parent, texte, 18, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            // On touch screens labels take the full 940-unit width and a 56-unit height; otherwise
            // MargePortrait gives the height.
            Placer(t.rectTransform, new Vector2(0f, 1f), new Vector2(28f, y), new Vector2(Ecran.Tactile ? 940f : 466f, Ecran.Tactile ? 56f : MargePortrait));
        }

        /// <summary>
        /// Gathers the indices of Courses matching the chosen harness/ridden mode and track size
        /// into _indexDistances, stopping when that array is full. An index that is out of range or
        /// does not match falls back to the first match, or to 0 if there is none, and disables
        /// garderPartants.
        /// </summary>
        void ChoisirFormat(int index, bool garderPartants = false)
        {
            int possibles = 0;
            for (int i = 0; i < Courses.Length && possibles < _indexDistances.Length; i++)
            {
                if (Courses[i].monte == _monteChoisi && Courses[i].petite == _petiteChoisie)
                {
                    _indexDistances[possibles++] = i;
                }
            }
            if (index < 0 || index >= Courses.Length || Courses[index].monte != _monteChoisi || Courses[index].petite != _petiteChoisie)
            {
                index = possibles > 0 ? _indexDistances[0] : 0;
                garderPartants = false;
            }
            // The number of starters resets to the course's default unless garderPartants is true
            // and the format is unchanged. With _formatChoisi at 3, ChoisirFormat(3, true) keeps
            // _partantsChoisis, while ChoisirFormat(5, true) takes Courses[5].partants.
            if (!garderPartants || index != _formatChoisi)
            {
                _partantsChoisis = Courses[index].partants;
            }
            _formatChoisi = index;
            // The selection is stored even before the buttons exist; repainting stops here until
            // they are built.
            if (_boutonAttele == null)
            {
                return;
            }
            Basculer(_boutonAttele, !_monteChoisi, "ATTELÉ");
            Basculer(_boutonMonte, _monteChoisi, "MONTÉ");
            Basculer(_boutonGrande, !_petiteChoisie, "GRANDE PISTE");
            Basculer(_boutonPetite, _petiteChoisie, "PETITE PISTE");
            // Distance button i shows course _indexDistances[i], and buttons past the number of
            // matches are hidden. With two matching courses, only buttons 0 and 1 stay visible.
            for (int i = 0; i < _boutonsDistance.Length; i++)
            {
                GameObject bouton = _boutonsDistance[i];
                bouton.SetActive(i < possibles);
                if (i >= possibles)
                {
                    continue;
                }
                Offre o = Courses[_indexDistances[i]];
                bool actif = _indexDistances[i] == index;
                bouton.GetComponent<Image>().color = actif ? Or : StyleJeu.Verre;
                Text libelle = bouton.GetComponentInChildren<Text>();
                libelle.text = Metres(o.distance) + "\n" + (o.volte ? "volté" : "autostart");
                libelle.color = actif ? Sombre : Encre;
            }
            for (int i = 0; i < _boutonsPartants.Length; i++)
            {
                // PartantsPossibles is read with the button index, so it must have at least as
                // many entries as _boutonsPartants.
                bool actif = PartantsPossibles[i] == _partantsChoisis;
                _boutonsPartants[i].GetComponent<Image>().color = actif ? Or : StyleJeu.Verre;
                _boutonsPartants[i].GetComponentInChildren<Text>().color = actif ? Sombre : Encre;
            }
            Offre offre = Courses[index];
            // The second summary line uses a rich-text colour tag so the prize and horse name
            // appear in a translucent colour.
            _resumeCourse.text = offre.nom + "  ·  " + Metres(offre.distance) + "  ·  " + (offre.volte ? "départ volté" : "autostart")
                + "  ·  " + (offre.petite ? "petite piste" : "grande piste") + (offre.monte ? "  ·  trot monté" : "")
                + "\n<color=#F5F2E8CC>Allocation " + Carriere.Euros(offre.allocation) + "  ·  avec " + Carriere.NomDuCheval(Carriere.Donnees.cheval) + "</color>";
        }

        void MontrerChauffeEcurie()
        {
            if (_boutonChauffeEcurie == null)
            {
                return;
            }
            // The warm-up button is only visible while _avantCourse is true, and it is repainted
            // whatever its visibility.
            _boutonChauffeEcurie.SetActive(_avantCourse);
            Basculer(_boutonChauffeEcurie, EchauffementChoisi, "ÉCHAUFFEMENT");
        }

        void MontrerNuit()
        {
            if (_texteNuit != null)
            {
                _texteNuit.text = _nuitChoisie ? "COURSE EN NOCTURNE" : "COURSE DE JOUR";
            }
            if (_texteEchauffement != null)
            {
                _texteEchauffement.text = EchauffementChoisi ? "ÉCHAUFFEMENT ✓" : "SANS ÉCHAUFFEMENT";
            }
            // Level buttons are lit by comparing their index with NiveauChoisi, so NomsNiveaux
            // must follow the same order.
            for (int i = 0; i < _boutonsNiveau.Length; i++)
            {
                if (_boutonsNiveau[i] != null)
                {
                    Basculer(_boutonsNiveau[i], NiveauChoisi == i, NomsNiveaux[i]);
                }
            }
        }

        /// <summary>
        /// Race-count buttons are marked by colour only (no check mark), and only the one whose
        /// format equals _nombreCoursesChoisi is lit; if no format matches, none is lit.
        /// </summary>
        void MontrerOptionsReunion()
        {
            for (int i = 0; i < _boutonsNombreCourses.Length && i < Reunion.Formats.Length; i++)
            {
                Basculer(_boutonsNombreCourses[i], Reunion.Formats[i] == _nombreCoursesChoisi, Reunion.Formats[i].ToString(), false);
            }
            Basculer(_boutonReunionNuit, _reunionDeNuit, "NOCTURNE");
            Basculer(_boutonReunionEgale, _reunionEgale, "ARMES ÉGALES");
            Basculer(_boutonReunionEchauffement, _reunionEchauffement, "ÉCHAUFFEMENT");
        }

        /// <summary>Une option signalée par sa couleur + une coche (la couleur seule n'étant pas lisible partout).</summary>
        void Basculer(GameObject bouton, bool actif, string etiquette, bool coche = true)
        {
            if (bouton == null)
            {
                return;
            }
            bouton.GetComponent<Image>().color = actif ? Or : StyleJeu.Verre;
            Text libelle = bouton.GetComponentInChildren<Text>();
            libelle.text = actif && coche ? etiquette + " ✓" : etiquette;
            libelle.color = actif ? Sombre : Encre;
        }

        /// <summary>Le bouton d'une réunion publique : il la regarde si elle court, sinon il la rejoint.</summary>
        void ActionOuverte(int k)
        {
            if (k < 0 || k >= _codesOuverts.Length || string.IsNullOrEmpty(_codesOuverts[k]))
            {
                return;
            }
            if (_enCoursOuverts != null && k < _enCoursOuverts.Length && _enCoursOuverts[k])
            {
                _champCode.Valeur = _codesOuverts[k];
                Regarder();
                return;
            }
            RejoindreOuverte(k);
        }

        /// <summary>
        /// Stops if Identite fails. The code is trimmed and uppercased, so " ab12c " becomes
        /// "AB12C"; any length other than 5 shows a red message and focuses the field instead of
        /// contacting the session.
        /// </summary>
        void Regarder()
        {
            if (!Identite(out string pseudo, out string equipe))
            {
                return;
            }
            string code = (_champCode.Valeur ?? "").Trim().ToUpperInvariant();
            if (code.Length != 5)
            {
                _statutEnLigne.text = "Entrez le code de la réunion à regarder : 5 caractères.";
                _statutEnLigne.color = Rouge;
                _champCode.Activer();
                return;
            }
            Session(pseudo, equipe).Regarder(code);
        }

        /// <summary>
        /// Repeats ActionOuverte's bounds check because it can also be called on its own. It then
        /// joins through Rejoindre, which reads the code from the field like a typed code.
        /// </summary>
        void RejoindreOuverte(int k)
        {
            if (k < 0 || k >= _codesOuverts.Length || string.IsNullOrEmpty(_codesOuverts[k]))
            {
                return;
            }
            _champCode.Valeur = _codesOuverts[k];
            Rejoindre();
        }
    }
}
