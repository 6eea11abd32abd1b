/*
 * Builds the settings panel of the main menu and places it for touch or non-touch screens,
 * portrait or landscape. Each row reads its value from Reglages.Actuels and saves changes through
 * Reglages.Enregistrer. On touch screens the rows are split into three columns shown one at a time
 * by tabs. Otherwise two columns sit side by side, or stacked in portrait, with a bottom block
 * placed under the lower one. Further methods stack the online meeting cards, their status text
 * and their buttons with the same RectTransform helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>
        /// Creates every settings row, the bottom note and buttons, and the hidden credits card,
        /// then builds the tabs and runs a first layout. Rows are positioned by running vertical
        /// cursors, so adding a row shifts every row after it in the same column.
        /// </summary>
        private void ConstruireParametres(Transform racine)
        {
            _parametres = Groupe(racine, "Paramètres");
            Transform p = _parametres.transform;
            _colonneGauche = Colonne(p, "Image et son");
            _colonneDroite = Colonne(p, "Conduite et jeu en ligne");
            _basParametres = Colonne(p, "Bas des paramètres");
            // gy and sy are cursors that start at 0 and grow more negative; each row helper lowers
            // them by reference, so rows stack downward from the column top.
            float gy = 0f;
            // Sur mobile, le son a son propre onglet.
            _colonneSon = Ecran.Tactile ? Colonne(p, "Le son") : _colonneGauche;
            float sy = 0f;
            TitreDeGroupe(_colonneSon, Ecran.Tactile ? "LE SON" : "IMAGE ET SON", ref sy);
            // The first argument of AvecVolume selects the volume: 0 general, 1 voice, 2 race
            // sounds, 3 menu ambience.
            Volume(_colonneSon, "VOLUME GÉNÉRAL", ref sy, () => Reglages.Actuels.VolumeGeneral, (float v) => Reglages.Enregistrer(Reglages.Actuels.AvecVolume(0, v)));
            Volume(_colonneSon, "VOIX DU COMMENTATEUR", ref sy, () => Reglages.Actuels.VolumeVoix, (float v) => Reglages.Enregistrer(Reglages.Actuels.AvecVolume(1, v)));
            Volume(_colonneSon, "SONS DE LA COURSE", ref sy, () => Reglages.Actuels.VolumeEffets, (float v) => Reglages.Enregistrer(Reglages.Actuels.AvecVolume(2, v)));
            Volume(_colonneSon, "AMBIANCE DU MENU", ref sy, () => Reglages.Actuels.VolumeMusique, (float v) => Reglages.Enregistrer(Reglages.Actuels.AvecVolume(3, v)));
            if (Ecran.Tactile)
            {
                TitreDeGroupe(_colonneGauche, "L'IMAGE", ref gy);
            }
            else
            {
                // Without tabs, the image rows go into the same column as the sound rows, so the
                // image cursor resumes where the sound cursor stopped.
                gy = sy;
            }
            Choix(_colonneGauche, "QUALITÉ DE L'IMAGE", ref gy, new string[] { "AUTO", "BASSE", "MOYENNE", "HAUTE", "MAX" }, () => Reglages.Actuels.ProfilQualite, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecProfil(i)));
            Choix(_colonneGauche, "LUMINOSITÉ", ref gy, Luminosite.Noms, () => Reglages.Actuels.Luminosite, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecLuminosite(i)));
            // This order must match the labels passed on the next Choix call; the list position is
            // what the control shows, and the enum value at that position is what gets saved.
            VueCourse[] vuesDepart = new VueCourse[]
            {
                VueCourse.Proche,
                VueCourse.Poursuite,
                VueCourse.Large,
                VueCourse.Peloton,
                VueCourse.Helico,
                VueCourse.Profil,
                VueCourse.Tele,
                VueCourse.Sulky
            };
            Choix(_colonneGauche, "CAMÉRA AU DÉPART", ref gy, new string[] { "PROCHE", "POURSUITE", "LARGE", "PELOTON", "HÉLICO", "PROFIL", "TÉLÉ", "SULKY" }, () =>
            {
                // Maps the saved camera value back to its list position; a saved value absent from
                // the list shows position 0, PROCHE.
                int posture = Reglages.Actuels.VueDepart;
                for (int i = 0; i < vuesDepart.Length; i++)
                    if ((int)vuesDepart[i] == posture) return i;
                return 0;
            }, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecCameraDepart((int)vuesDepart[i])));
            Choix(_colonneGauche, "COMMENTAIRES ÉCRITS", ref gy, new string[] { "AFFICHÉS", "MASQUÉS" }, () => Reglages.Actuels.CommentairesEcrits, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecCommentaires(i)));
            // gy is negative after the rows, so negating it gives the column height that
            // DisposerParametres uses to stack columns.
            _hauteurColonneGauche = -gy;
            gy = 0f;
            TitreDeGroupe(_colonneDroite, "CONDUITE", ref gy);
            Choix(_colonneDroite, "AFFICHAGE EN COURSE", ref gy, new string[] { "ESSENTIEL", "COMPLET" }, () => Reglages.Actuels.AffichageCourse, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecAffichage(i)));
            Choix(_colonneDroite, "CONDUITE ASSISTÉE", ref gy, new string[] { "NON", "OUI" }, () => Reglages.Actuels.Assistance, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecAssistance(i)));
            Choix(_colonneDroite, "COMMANDES AU DOIGT", ref gy, new string[] { "DROITIER", "GAUCHER" }, () => Reglages.Actuels.Manchot, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecManchot(i)));
            Choix(_colonneDroite, "TAILLE DES COMMANDES", ref gy, new string[] { "PETITES", "MOYENNES", "GRANDES" }, () => Reglages.Actuels.TailleCommandes, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecTailleCommandes(i)));
            if (Application.isMobilePlatform)
            {
                Choix(_colonneDroite, "IMAGES PAR SECONDE", ref gy, new string[] { "60 FLUIDE", "30 ÉCONOMIE" }, () => Reglages.Actuels.ImagesParSeconde, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecImages(i)));
            }
            // Les vibrations ne servent qu'aux appareils qui les ont.
            if (Application.isMobilePlatform || Gamepad.current != null)
            {
                // The gamepad test runs once, when the panel is built, so a gamepad connected
                // afterwards adds no row until the panel is built again.
                Choix(_colonneDroite, "VIBRATIONS", ref gy, new string[] { "OUI", "NON" }, () => Reglages.Actuels.Vibrations, (int i) => Reglages.Enregistrer(Reglages.Actuels.AvecVibrations(i)));
            }
            TitreDeGroupe(_colonneDroite, "EN LIGNE", ref gy);
            // The index is inverted relative to the flag: position 0 (OUI) means ChatActif is true
            // and position 1 means false.
            Choix(_colonneDroite, "CHAT DES RÉUNIONS", ref gy, new string[] { "OUI", "NON" }, () => Reglages.ChatActif ? 0 : 1, (int i) => Reglages.ChatActif = i == 0);
            // Reapplies the meeting masks through the online session first, then asks Reglages to
            // show every hidden player again.
            Bouton(_colonneDroite, "RÉAFFICHER LES JOUEURS MASQUÉS", new Vector2(0f, gy), false,
                () => { AppliquerMasquesReunion(true); ToutAfficher(); }, new Vector2(742f, 62f), 24);
            // The button is not moved by a row helper, so the cursor is lowered by hand: 62 for
            // the button plus an 18 gap.
            gy = gy - 80f;
            _hauteurColonneDroite = -gy;
            Text note = Texte(_basParametres, "La qualité choisie s'applique à la prochaine course. "
                + "En course : touche C ou bouton CAMÉRA pour changer de vue.",
                22, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(note.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(742f, 56f));
            // Both bottom buttons start at zero; DisposerParametres gives them their real
            // positions for the current screen shape.
            _boutonCredits = Bouton(_basParametres, "CRÉDITS", Vector2.zero, false, OuvrirCredits, new Vector2(300f, 70f), 28).transform as RectTransform;
            _boutonRetourParametres = Bouton(_basParametres, "RETOUR", Vector2.zero, false, RetourOptions, new Vector2(300f, 70f), 28).transform as RectTransform;
            _noteParametres = note.rectTransform;
            // The credits card is a child of the settings group, stays inactive until CRÉDITS is
            // pressed, and DisposerParametres resizes it later.
            _carteCredits = Boite(p, "Crédits", Fond).rectTransform;
            Centrer(_carteCredits, new Vector2(0f, -260f), new Vector2(LargeLigne, BandeEcran));
            string contenuCredits = "<b>CRÉDITS</b>\n\n"
                + "Relief et bâtiments du site : © IGN, données ouvertes, licence Etalab 2.0.\n\n"
                + "Tracé des pistes : © les contributeurs d'OpenStreetMap, licence ODbL "
                + "(tracés dérivés sur studio.example/donnees).\n\n"
                + "Voix du commentateur : voix de synthèse (IA), ElevenLabs.\n\n"
                + "Chevaux : Horse Animset Pro, Malbers Animations.\n\n"
                + "Main des commandes à l'écran : photo libre de droit (CC0, rawpixel via Openverse).\n\n"
                + "Hippodrome, chevaux, courses et personnages : inventés.\n\n"
                + "Conditions d'utilisation et confidentialité : studio.example";
            Text texteCredits = Texte(_carteCredits.transform, contenuCredits, 24, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            texteCredits.horizontalOverflow = HorizontalWrapMode.Wrap;
            texteCredits.lineSpacing = 1.1f;
            // Stretches the text over the whole card, with 36 margins on the sides, 86 at the
            // bottom to leave room for the FERMER button, and 28 at the top.
            Ancrer(texteCredits.rectTransform, Vector2.zero, Vector2.one, new Vector2(36f, 86f), new Vector2(-36f, -28f));
            Bouton(_carteCredits.transform, "FERMER", new Vector2(370f, -556f), false, FermerCredits, new Vector2(260f, 64f), 26);
            _carteCredits.gameObject.SetActive(false);
            // Tabs must exist before this layout call, because DisposerParametres chooses its
            // touch branch only when the first tab button is set.
            ConstruireOngletsParametres(p);
            DisposerParametres(Ecran.Portrait);
        }

        private void OuvrirCredits() => _carteCredits.gameObject.SetActive(true);

        private void FermerCredits() => _carteCredits.gameObject.SetActive(false);

        /// <summary>
        /// Closes the credits card before leaving, so it is not still open the next time the
        /// settings are shown.
        /// </summary>
        private void RetourOptions()
        {
            FermerCredits();
            Afficher(_accueil);
        }

        /// <summary>Les joueurs masqués reparaissent : la liste de ce poste se vide.</summary>
        private void ToutAfficher() => Reglages.ToutReafficher();

        /// <summary>La réunion en cours reprend les masques du poste : son chat se redessine.</summary>
        private void AppliquerMasquesReunion(bool masques)
        {
            // Does nothing when masques is false or when no online session instance exists.
            SessionEnLigne s = SessionEnLigne.Instance;
            if (masques && s != null) s.AppliquerMasques();
        }

        /// <summary>
        /// Makes an empty container anchored and pivoted at its parent's top-left with zero height;
        /// its children are placed from its top edge, and BasDuBloc measures its real extent. Touch
        /// columns are 1000 wide, other columns 742.
        /// </summary>
        private Transform Colonne(Transform parent, string nom)
        {
            GameObject colonne = new GameObject(nom, typeof(RectTransform));
            colonne.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)colonne.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(Ecran.Tactile ? 1000f : 742f, 0f);
            return colonne.transform;
        }

        private void ConstruireOngletsParametres(Transform t)
        {
            if (!Ecran.Tactile)
            {
                return;
            }
            string[] noms = { "LE SON", "L'IMAGE", "LA CONDUITE" };
            for (int i = 0; i < noms.Length; i++)
            {
                // Copies the loop index, because a lambda capturing i would see its final value,
                // 3, on every tab. Filling slots 0 to 2 requires _ongletsParametres to hold at
                // least three entries.
                int idx = i;
                _ongletsParametres[i] = Bouton(t, noms[i], Vector2.zero, false, () =>
                {
                    _ongletParametres = idx;
                    MontrerOngletParametres();
                }, new Vector2(320f, HauteurAuDoigt), 28);
            }
            MontrerOngletParametres();
        }

        /// <summary>
        /// Activates only the column of the selected tab (0 sound, 1 image, 2 driving), redraws the
        /// tabs with the selected one marked, then lays the panel out again. Without touch, or
        /// before the columns exist, it returns at once.
        /// </summary>
        private void MontrerOngletParametres()
        {
            if (!Ecran.Tactile || _colonneGauche == null)
            {
                return;
            }
            // Without a separate sound column, _colonneSon is the left column, and toggling it
            // here would fight the image tab below.
            if (_colonneSon != null && _colonneSon != _colonneGauche)
            {
                _colonneSon.gameObject.SetActive(_ongletParametres == 0);
            }
            _colonneGauche.gameObject.SetActive(_ongletParametres == 1);
            if (_colonneDroite != null)
            {
                _colonneDroite.gameObject.SetActive(_ongletParametres == 2);
            }
            string[] noms = { "LE SON", "L'IMAGE", "LA CONDUITE" };
            for (int i = 0; i < _ongletsParametres.Length; i++)
            {
                if (_ongletsParametres[i] != null)
                {
                    Basculer(_ongletsParametres[i], i == _ongletParametres, noms[i], false);
                }
            }
            DisposerParametres(Ecran.Portrait);
            ReposerBasParametres();
        }

        /// <summary>Place colonnes et boutons du bas selon le format d'écran.</summary>
        private void DisposerParametres(bool portrait)
        {
            // Returns early if the columns were never built. The touch branch applies whenever
            // tabs exist; the portrait argument is used only by the non-touch branch.
            if (_colonneGauche == null)
            {
                return;
            }
            if (Ecran.Tactile && _ongletsParametres[0] != null)
            {
                // A third of 1000: with i - 1, the three tabs are centred at -333.33, 0 and
                // 333.33, each 8 narrower than its slot to leave a gap.
                float grand = 333.33334f;
                for (int i = 0; i < _ongletsParametres.Length; i++)
                {
                    CentrerEcurie((RectTransform)_ongletsParametres[i].transform, (i - 1) * grand,
                        Ecran.Portrait ? -252f : -196f, grand - 8f, HauteurAuDoigt);
                }
                // Only the column of the selected tab is repositioned, so switching tabs must run
                // this method again, as MontrerOngletParametres does.
                RectTransform onglet = _ongletParametres == 0 ? (RectTransform)_colonneSon
                    : _ongletParametres == 1 ? (RectTransform)_colonneGauche
                    : (RectTransform)_colonneDroite;
                if (onglet != null)
                {
                    onglet.anchorMin = onglet.anchorMax = new Vector2(0.5f, 1f);
                    onglet.pivot = new Vector2(0f, 1f);
                    // Anchored at the top centre with a top-left pivot, so the column's left edge
                    // sits 500 left of the centre, under the tab row.
                    onglet.anchoredPosition = new Vector2(-500f, Ecran.Portrait ? -536f : -440f);
                    onglet.sizeDelta = new Vector2(BandeTelephone, onglet.sizeDelta.y);
                }
                RectTransform basEcran = (RectTransform)_basParametres;
                basEcran.anchorMin = basEcran.anchorMax = new Vector2(0.5f, 1f);
                basEcran.pivot = new Vector2(0f, 1f);
                // The bottom block sits between the tabs and the column, at -376 or -320, above
                // the column's top at -536 or -440; the note is hidden.
                basEcran.anchoredPosition = new Vector2(-500f, Ecran.Portrait ? -376f : -320f);
                if (_noteParametres != null)
                {
                    _noteParametres.gameObject.SetActive(false);
                }
                if (_boutonCredits != null)
                {
                    _boutonCredits.anchoredPosition = new Vector2(0f, -24f);
                }
                if (_boutonRetourParametres != null)
                {
                    _boutonRetourParametres.anchoredPosition = new Vector2(510f, -24f);
                }
                if (_carteCredits != null)
                {
                    _carteCredits.sizeDelta = new Vector2(LargeLigne, 900f);
                }
                OublierAeration(_parametres != null ? _parametres.transform : null);
                return;
            }
            RectTransform g = (RectTransform)_colonneGauche;
            RectTransform d = (RectTransform)_colonneDroite;
            RectTransform bas = (RectTransform)_basParametres;
            // Non-touch layout from stored heights. Example, landscape with left height 500 and
            // right 600: both columns start at -276 and the bottom block goes to -276 - 600 + 28 =
            // -848.
            float depart = portrait ? -300f : -276f;
            g.anchoredPosition = new Vector2(portrait ? 168f : 96f, depart);
            // In portrait the right column sits under the left one with a 40 gap; in landscape it
            // sits beside it, at x = BandeTelephone.
            d.anchoredPosition = portrait ? new Vector2(168f, depart - _hauteurColonneGauche - 40f) : new Vector2(BandeTelephone, depart);
            // Portrait example with heights 500 and 600: -300 - 500 - 40 - 600 + 28 = -1412, just
            // under the stacked columns.
            float basY = portrait
                ? depart - _hauteurColonneGauche - 40f - _hauteurColonneDroite + 28f
                : depart - Mathf.Max(_hauteurColonneGauche, _hauteurColonneDroite) + 28f;
            bas.anchoredPosition = new Vector2(portrait ? 168f : 96f, basY);
            if (_noteParametres != null)
            {
                _noteParametres.sizeDelta = new Vector2(742f, portrait ? 60f : 80f);
            }
            if (_boutonCredits != null)
            {
                // Portrait puts both buttons below the note, 330 apart; landscape puts them to the
                // right of the note, at 904 and 1234.
                _boutonCredits.anchoredPosition = portrait ? new Vector2(0f, -74f) : new Vector2(904f, 0f);
            }
            if (_boutonRetourParametres != null)
            {
                _boutonRetourParametres.anchoredPosition = portrait ? new Vector2(330f, -74f) : new Vector2(1234f, 0f);
            }
            if (_carteCredits != null)
            {
                _carteCredits.sizeDelta = portrait ? new Vector2(900f, 700f) : new Vector2(LargeLigne, BandeEcran);
            }
        }

        /// <summary>
        /// Corrects the non-touch layout from what the columns actually contain rather than from
        /// stored heights; it does nothing when touch tabs exist.
        /// </summary>
        private void ReposerBasParametres()
        {
            if (_basParametres == null || _colonneGauche == null)
            {
                return;
            }
            if (Ecran.Tactile && _ongletsParametres[0] != null)
            {
                return;
            }
            if (Ecran.Portrait && _colonneDroite != null)
            {
                RectTransform d = (RectTransform)_colonneDroite;
                // In portrait the right column is moved to 40 below the measured bottom of the
                // left column.
                d.anchoredPosition = new Vector2(d.anchoredPosition.x, BasDuBloc(_colonneGauche) - 40f);
            }
            // The bottom block goes 48 below the lower of the two columns; a missing right column
            // measures as 0 and so does not lower it.
            float bas = Mathf.Min(BasDuBloc(_colonneGauche), BasDuBloc(_colonneDroite));
            RectTransform b = (RectTransform)_basParametres;
            b.anchoredPosition = new Vector2(b.anchoredPosition.x, bas - 48f);
        }

        /// <summary>
        /// Stacks the online screen from measured bounds: public card under the private and code
        /// cards, then the status text, then the buttons. With touch tabs it does nothing.
        /// </summary>
        private void ReposerCartesEnLigne()
        {
            if (_cartePrivee == null || _enLigne == null)
            {
                return;
            }
            if (Ecran.Tactile && _ongletsReunion[0] != null)
            {
                // Les onglets conservent la pile propre à l'ouverture.
                return;
            }
            RectTransform racine = (RectTransform)_enLigne.transform;
            RectTransform[] cartes = { _cartePrivee, _carteCode, _cartePubliques };
            // Bounds are measured in the root's space, so cards with different anchors can be
            // compared.
            float bas = Mathf.Min(BasVu(racine, cartes[0]), BasVu(racine, cartes[1]));
            // Descendre subtracts its amount from y, so this puts the card's top exactly 44 below
            // bas, moving it down or, when the amount is negative, up.
            Descendre(cartes[2], HautVu(racine, cartes[2]) - (bas - 44f));
            bas = Mathf.Min(bas, BasVu(racine, cartes[2]));
            if (_statutEnLigne != null)
            {
                Descendre(_statutEnLigne.rectTransform, HautVu(racine, _statutEnLigne.rectTransform) - (bas - 40f));
                // Measured after the move, because the bounds are read from the current transform.
                bas = BasVu(racine, _statutEnLigne.rectTransform);
            }
            // float.MinValue marks that no button exists; otherwise it holds the highest button
            // top.
            float boutons = float.MinValue;
            foreach (GameObject bouton in new GameObject[] { _boutonRetourEnLigne, _boutonClassement, _boutonAmisEnLigne, _boutonClasseEnLigne, _boutonServeur })
            {
                if (bouton != null)
                {
                    boutons = Mathf.Max(boutons, HautVu(racine, (RectTransform)bouton.transform));
                }
            }
            if (boutons > float.MinValue)
            {
                // All buttons move by the same amount, so their arrangement is kept and only the
                // highest top lands 48 below the content.
                float decalage = boutons - (bas - 48f);
                foreach (GameObject bouton in new GameObject[] { _boutonRetourEnLigne, _boutonClassement, _boutonAmisEnLigne, _boutonClasseEnLigne, _boutonServeur })
                {
                    if (bouton != null)
                    {
                        Descendre((RectTransform)bouton.transform, decalage);
                    }
                }
            }
        }

        private void DisposerCartePrivee(bool portrait)
        {
            if (_cartePrivee == null || _boutonsNombreCourses[0] == null || !Ecran.Tactile)
            {
                return;
            }
            // Landscape options start in the card's right half, never nearer than 600. Example:
            // width 1860 gives (1860 - 56) * 0.5 + 28 = 930.
            float depart = Mathf.Max(600f, (_cartePrivee.sizeDelta.x - 56f) * 0.5f + 28f);
            Action<RectTransform, float, float, float, float> placer = (rt, x, y, w, hg) =>
            {
                if (rt == null)
                {
                    return;
                }
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, y);
                rt.sizeDelta = new Vector2(w, hg);
            };
            float gauche = portrait ? 28f : depart;
            float apres = portrait ? -400f : -152f;
            float choix = portrait ? HauteurAuDoigt : 88f;
            placer(_etCourses != null ? _etCourses.rectTransform : null, 28f, portrait ? -228f : -152f, 940f, portrait ? 56f : 44f);
            for (int i = 0; i < _boutonsNombreCourses.Length; i++)
            {
                // Square buttons of side choix; portrait spaces them 104 apart, landscape
                // HauteurAuDoigt apart.
                placer(_boutonsNombreCourses[i] != null ? (RectTransform)_boutonsNombreCourses[i].transform : null,
                    28f + i * (portrait ? 104f : HauteurAuDoigt), portrait ? -284f : -206f, choix, choix);
            }
            placer(_etOptions != null ? _etOptions.rectTransform : null, gauche, apres, 800f, portrait ? 56f : 44f);
            GameObject[] verrous = { _boutonReunionNuit, _boutonReunionEgale, _boutonReunionEchauffement };
            for (int i = 0; i < verrous.Length; i++)
            {
                // Option buttons stack under their label. Portrait example for i = 2: -400 - 56 -
                // 2 * 108 = -672.
                placer(verrous[i] != null ? (RectTransform)verrous[i].transform : null,
                    gauche, apres - (portrait ? 56f : 54f) - i * (portrait ? 108f : 102f), portrait ? 940f : 800f, choix);
            }
            placer(_boutonCreerPartie != null ? (RectTransform)_boutonCreerPartie.transform : null, 28f, portrait ? -790f : -318f, 940f, portrait ? 104f : HauteurAuDoigt);
            OublierAeration(_cartePrivee);
        }
        /// <summary>
        /// Touch layout of the online screen. _ongletsReunion entries, _lignePseudo, _statutEnLigne
        /// and _panneauClassement are used without null checks, so they must exist before this is
        /// called.
        /// </summary>
        private void DisposerReunionAuDoigt()
        {
            float grand = 333.33334f;
            for (int i = 0; i < _ongletsReunion.Length; i++)
            {
                CentrerEcurie((RectTransform)_ongletsReunion[i].transform, (i - 1) * grand,
                    Ecran.Portrait ? -252f : -190f, grand - 8f, Ecran.Portrait ? 104f : 88f);
            }
            _lignePseudo.anchorMin = _lignePseudo.anchorMax = new Vector2(0.5f, 1f);
            _lignePseudo.anchoredPosition = new Vector2(0f, Ecran.Portrait ? -372f : -286f);
            _lignePseudo.sizeDelta = new Vector2(BandeTelephone, Ecran.Portrait ? 104f : 80f);
            // All three cards get the same anchor, position and size; only the private card also
            // gets its inner layout.
            foreach (RectTransform carte in new RectTransform[] { _cartePrivee, _carteCode, _cartePubliques })
            {
                if (carte == null)
                {
                    continue;
                }
                carte.anchorMin = carte.anchorMax = new Vector2(0.5f, 1f);
                carte.pivot = new Vector2(0.5f, 1f);
                carte.anchoredPosition = new Vector2(0f, Ecran.Portrait ? -496f : -376f);
                // Landscape width is the usable width less 120, capped at 1860.
                carte.sizeDelta = Ecran.Portrait ? new Vector2(BandeTelephone, 860f) : new Vector2(Mathf.Min(1860f, Utile - 120f), 520f);
                if (carte == _cartePrivee)
                {
                    DisposerCartePrivee(Ecran.Portrait);
                }
            }
            float y = -1400f;
            _statutEnLigne.rectTransform.anchorMin = _statutEnLigne.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _statutEnLigne.rectTransform.anchoredPosition = new Vector2(0f, y);
            _statutEnLigne.rectTransform.sizeDelta = new Vector2(BandeTelephone, 120f);
            _statutEnLigne.horizontalOverflow = HorizontalWrapMode.Wrap;
            _statutEnLigne.alignment = TextAnchor.UpperCenter;
            y -= 116f;
            // Only active buttons are counted, so a hidden button leaves no hole in the grid.
            List<GameObject> actifs = new List<GameObject>();
            foreach (GameObject bouton in new GameObject[] { _boutonRetourEnLigne, _boutonClassement, _boutonAmisEnLigne, _boutonClasseEnLigne, _boutonServeur })
            {
                if (bouton != null && bouton.activeSelf)
                {
                    actifs.Add(bouton);
                }
            }
            for (int i = 0; i < actifs.Count; i++)
            {
                // Two buttons per row at x = -255 and 255, rows 116 apart. Example: the fifth
                // button (i = 4) lands at x -255, y -1516 - 2 * 116 = -1748.
                CentrerEcurie((RectTransform)actifs[i].transform, (i % 2 == 0 ? -1f : 1f) * 255f,
                    y - (i / 2) * 116f, 490f, 104f);
            }
            // Resets the leaderboard panel to full scale and puts it 300 under its anchor.
            _panneauClassement.localScale = Vector3.one;
            _panneauClassement.anchoredPosition = new Vector2(0f, -300f);
        }
        /// <summary>
        /// Positive amounts move down and negative amounts move up; shifts under one unit, and null
        /// targets, are ignored.
        /// </summary>
        private static void Descendre(RectTransform rt, float de)
        {
            if (rt == null || Mathf.Abs(de) < 1f)
            {
                return;
            }
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - de);
        }

        /// <summary>Position d'un élément dans le repère de sa feuille (Y vers le haut).</summary>
        private static float BasVu(RectTransform racine, RectTransform bloc)
        {
            // A missing block reads as 0, which keeps it from pulling a minimum down.
            return bloc == null ? 0f : RectTransformUtility.CalculateRelativeRectTransformBounds(racine, bloc).min.y;
        }

        private static float HautVu(RectTransform racine, RectTransform bloc)
        {
            // Same measurement as BasVu, but the top edge; 0 for a missing block.
            return bloc == null ? 0f : RectTransformUtility.CalculateRelativeRectTransformBounds(racine, bloc).max.y;
        }

        /// <summary>
        /// Returns the bottom of a column in its parent's coordinates, from the lowest top-anchored
        /// child. An empty or null column returns its own y, or 0.
        /// </summary>
        private static float BasDuBloc(Transform bloc)
        {
            if (bloc == null)
            {
                return 0f;
            }
            RectTransform rt = (RectTransform)bloc;
            float bas = 0f;
            foreach (Transform enfant in bloc)
            {
                RectTransform e = enfant as RectTransform;
                // Only children anchored at the top count, because their y is then an offset from
                // the column top.
                if (e == null || e.anchorMin.y < 0.99f)
                {
                    continue;
                }
                // Treats a child's y as its top edge. Example: child at -66, 46 high, gives -112;
                // in a column at -276 the result is -388.
                bas = Mathf.Min(bas, e.anchoredPosition.y - e.sizeDelta.y);
            }
            return rt.anchoredPosition.y + bas;
        }

        private void TitreDeGroupe(Transform parent, string nom, ref float y)
        {
            Text t = Texte(parent, nom, 30, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            t.font = Polices.Titre;
            Placer(t.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(560f, 46f));
            Image filet = Boite(parent, "Filet", StyleJeu.Filet);
            // With no sprite and no raycast target, the rule is a plain 742 by 2 line that lets
            // clicks through to the controls beneath.
            filet.sprite = null;
            filet.raycastTarget = false;
            Placer(filet.rectTransform, new Vector2(0f, 1f), new Vector2(0f, y - 30f), new Vector2(742f, 2f));
            // Each title takes 66: from y = 0 the title spans 0 to -46, the rule sits at -30, and
            // the next row starts at -66.
            y -= 66f;
        }
    }
}
