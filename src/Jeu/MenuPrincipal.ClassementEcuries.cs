/*
 * Builds and refreshes the season leaderboard, the division ladder with its end-of-season summary
 * card, and the stables tab of the main menu. The Construire methods create every widget once,
 * store them in preallocated arrays and hide them. The Remplir methods later fill and recolour
 * those widgets from the state cached on CompteJoueur. Each stable action runs a CompteJoueur
 * coroutine through Lancer, and its callback reports through Statut or _ecurieStatut, then redraws
 * with RemplirEcuries or RemplirDivisions. The fill methods return early until their widgets
 * exist, so the build steps must run first.
 */
using UnityEngine;
using UnityEngine.UI;
using LanmeRex.Reseau;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le menu principal : classements, divisions et écuries.
    /// </summary>
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>Remplit le classement : une ligne par jockey de saison, le vôtre surligné.</summary>
        private void RemplirClassement()
        {
            // Nothing can be filled until the leaderboard widgets have been built.
            if (_classement == null) return;
            for (var k = 0; k < _ongletsClassement.Length; k++)
            {
                // Tab index maps to a scope string: 0 gives the empty string, 1 gives "amis", and
                // any other index gives "pays". A tab is highlighted when its scope equals
                // _porteeClassement, so with "amis" only tab 1 is highlighted.
                var portee = k == 1 ? "amis" : k == 0 ? "" : "pays";
                var choisi = portee == _porteeClassement;
                var fond = _ongletsClassement[k].GetComponent<Image>();
                if (fond != null) fond.color = choisi ? new Color(Or.r, Or.g, Or.b, 0.16f) : new Color(1f, 1f, 1f, 0.04f);
                var texte = _ongletsClassement[k].GetComponentInChildren<Text>();
                if (texte != null) texte.color = choisi ? Or : Pale;
                // SetActive is called only when the underline's state actually differs.
                if (_soulignesClassement[k] != null && _soulignesClassement[k].activeSelf != choisi) _soulignesClassement[k].SetActive(choisi);
            }
            // The division ladder and season summary are refreshed on every leaderboard refresh.
            RemplirDivisions();
            _classementTitre.text = string.IsNullOrEmpty(CompteJoueur.SaisonTableau) ? "CLASSEMENT DE LA SAISON" : "SAISON " + CompteJoueur.SaisonTableau;
            var lignes = CompteJoueur.Tableau;
            // The number of slots is fixed by _lignesClassement. With 20 slots and 7 lines, rows
            // 0–6 are filled and rows 7–19 are hidden. Lines beyond the slot count are never
            // shown.
            for (var k = 0; k < _lignesClassement.Length; k++)
            {
                var occupee = k < lignes.Count;
                _lignesClassement[k].SetActive(occupee);
                if (!occupee) continue;
                var ligne = lignes[k];
                // The Id > 0 test stops an account without an id (0) from matching a line whose Id
                // is also 0.
                var moi = CompteJoueur.Id > 0 && ligne.Id == CompteJoueur.Id;
                _rangsClassement[k].text = ligne.Rang.ToString();
                _pseudosClassement[k].text = ligne.Machine ? ligne.Pseudo + "   (ordinateur)" : ligne.Pseudo;
                _divisionsClassement[k].text = ligne.DivisionNom;
                _notesClassement[k].text = ligne.Note.ToString();
                _coursesClassement[k].text = ligne.Courses.ToString();
                // The player's own row is inverted: dark text on a solid gold background, set at
                // 48. Other rows get light text on a faint translucent background.
                _rangsClassement[k].color = moi ? Sombre : Encre;
                _pseudosClassement[k].color = moi ? Sombre : (ligne.Machine ? Pale : Encre);
                _divisionsClassement[k].color = moi ? new Color(0.12f, 0.12f, 0.08f) : Pale;
                _notesClassement[k].color = moi ? Sombre : Or;
                _coursesClassement[k].color = moi ? new Color(0.12f, 0.12f, 0.08f) : Pale;
                var fond = _lignesClassement[k].GetComponent<Image>();
                if (fond != null) fond.color = moi ? Or : new Color(1f, 1f, 1f, 0.05f);
            }
            // The empty-list message is written only when the status is blank, so a message
            // already placed there is kept.
            if (lignes.Count == 0 && string.IsNullOrEmpty(_classementStatut.text))
                _classementStatut.text = _porteeClassement == "amis"
                    ? "Aucun de vos amis n'est encore classé : il faut cinq courses en réunion publique pour entrer au classement."
                    : "Personne n'est encore classé cette saison : il faut cinq courses en réunion publique pour y entrer.";
            // Three cases are checked in order: no pseudo, then placement races left (singular at
            // exactly 1), then rank. The rank suffix is "er" only for 1, so rank 3 reads "3e".
            _classementMoi.text = !CompteJoueur.APseudo ? "Créez votre compte depuis MON PROFIL pour être classé."
                : CompteJoueur.Placement > 0 ? "Encore " + (CompteJoueur.Placement > 1 ? CompteJoueur.Placement + " courses de placement" : "1 course de placement")
                    + " en réunion publique avant d'avoir une division."
                : "Vous êtes " + CompteJoueur.Rang + (CompteJoueur.Rang == 1 ? "er" : "e") + "  ·  " + CompteJoueur.DivisionNom + "  ·  " + CompteJoueur.Note + " points";
        }

        /// <summary>Construit les échelons et la lecture de fin de saison.</summary>
        private void ConstruireDivisions(Transform t)
        {
            // The season summary card starts hidden at 72. RemplirDivisions shows it only while
            // CompteJoueur.Bilan is non-null.
            var carteBilan = Boite(t, "Bilan de saison", new Color(Or.r, Or.g, Or.b, 0.14f));
            Placer(carteBilan.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -344f), new Vector2(470f, 150f));
            _bilanSaison = carteBilan.gameObject;
            _bilanTitre = Texte(_bilanSaison.transform, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_bilanTitre.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -12f), new Vector2(434f, 28f));
            _bilanTexte = Texte(_bilanSaison.transform, "", 19, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _bilanTexte.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_bilanTexte.rectTransform, new Vector2(0f, 1f), new Vector2(18f, -44f), new Vector2(434f, 56f));
            _boutonBilanVu = Bouton(_bilanSaison.transform, "J'AI VU", new Vector2(18f, -104f), true, MarquerBilanVu, new Vector2(180f, 40f), 16);
            _bilanSaison.SetActive(false);

            // On touch screens neither the heading nor any division row is built. That leaves
            // _nomsDivisions and _lignesDivisions null, and RemplirDivisions skips those entries
            // at 117.
            if (!Ecran.Tactile) EtiquetteEn(t, "LES DIVISIONS", 1040f, -512f);
            for (var k = 0; k < _lignesDivisions.Length; k++)
            {
                if (Ecran.Tactile) break;
                var carte = Boite(t, "Division", new Color(1f, 1f, 1f, 0.05f));
                // Rows are stacked 44 units apart, so row 2 sits at -546 - 88 = -634.
                Placer(carte.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -546f - k * 44), new Vector2(470f, 40f));
                _nomsDivisions[k] = Texte(carte.transform, "", 19, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
                Placer(_nomsDivisions[k].rectTransform, new Vector2(0f, 1f), new Vector2(16f, -2f), new Vector2(250f, 36f));
                _seuilsDivisions[k] = Texte(carte.transform, "", 18, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
                Placer(_seuilsDivisions[k].rectTransform, new Vector2(0f, 1f), new Vector2(276f, -2f), new Vector2(178f, 36f));
                _lignesDivisions[k] = carte.gameObject;
            }
        }

        /// <summary>
        /// Draws a section heading with a short gold underline 28 units below it.
        /// </summary>
        private void EtiquetteEn(Transform parent, string texte, float x, float y)
        {
            Placer(Texte(parent, texte, 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale).rectTransform, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(470f, 30f));
            var filet = Boite(parent, "Filet de section", new Color(Or.r, Or.g, Or.b, 0.45f));
            // The decorative underline is excluded from raycasts so it never takes clicks.
            filet.raycastTarget = false;
            Placer(filet.rectTransform, new Vector2(0f, 1f), new Vector2(x, y - 28f), new Vector2(56f, 3f));
        }

        private void MarquerBilanVu()
        {
            // The callback ignores its error and redraws the divisions either way. The card
            // therefore disappears only if the call cleared CompteJoueur.Bilan.
            CompteJoueur.Lancer(CompteJoueur.MarquerBilanLu(erreur => RemplirDivisions()));
        }

        private void RemplirDivisions()
        {
            if (_bilanSaison == null) return;
            var bilan = CompteJoueur.Bilan;
            // The card is toggled only when its visibility has to change.
            if (_bilanSaison.activeSelf != (bilan != null)) _bilanSaison.SetActive(bilan != null);
            if (bilan != null)
            {
                _bilanTitre.text = "SAISON " + bilan.Saison + " TERMINÉE";
                // The sign of Mouvement picks the sentence: above zero means a promotion, below
                // zero a relegation, and zero means staying in the same division.
                var mouvement = bilan.Mouvement > 0 ? "Vous montez : " + bilan.DivisionAvant + " → " + bilan.DivisionNom + "."
                    : bilan.Mouvement < 0 ? "Vous descendez : " + bilan.DivisionAvant + " → " + bilan.DivisionNom + "."
                    : "Vous vous maintenez en " + bilan.DivisionNom + ".";
                // For example, Rang 1, Note 120 and Courses 1 give "1er avec 120 points en 1
                // course." followed by the movement sentence.
                _bilanTexte.text = bilan.Rang + (bilan.Rang == 1 ? "er" : "e") + " avec " + bilan.Note + " points en " + bilan.Courses + (bilan.Courses > 1 ? " courses" : " course")
                    + ".   " + mouvement;
            }
            for (var k = 0; k < _lignesDivisions.Length; k++)
            {
                if (_nomsDivisions[k] == null) continue;
                _nomsDivisions[k].text = CompteJoueur.NomDeDivision(k);
                // Division 0 always shows the fixed five-race requirement. Higher divisions show
                // their point threshold from SeuilDeDivision.
                _seuilsDivisions[k].text = k == 0 ? 5 + " courses à faire" : "à partir de " + CompteJoueur.SeuilDeDivision(k) + " pts";
                // A division is highlighted only for an account with a pseudo whose Division
                // equals the row index.
                var courante = CompteJoueur.APseudo && CompteJoueur.Division == k;
                var fond = _lignesDivisions[k].GetComponent<Image>();
                // Non-current rows alternate between alpha 0.06 and 0.03 to stripe the ladder.
                if (fond != null) fond.color = courante ? Or : new Color(1f, 1f, 1f, k % 2 == 0 ? 0.06f : 0.03f);
                _nomsDivisions[k].color = courante ? Sombre : Encre;
                _seuilsDivisions[k].color = courante ? new Color(0.12f, 0.12f, 0.08f) : Pale;
            }
        }

        /// <summary>Remplit l'onglet ÉCURIES : votre écurie si vous en avez une, la liste et la création sinon.</summary>
        private void ConstruireEcuries(Transform racine)
        {
            // Both sub-panels, with and without a stable, are built inside this one group. The
            // whole group stays hidden until Afficher shows it.
            _ecuries = Groupe(racine, "Les écuries");
            var groupe = _ecuries.transform;
            PanneauEcran(groupe, 1450, 616);
            Etiquette(groupe, "LES ÉCURIES", -300f);
            _ecurieStatut = Texte(groupe, "", 21, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _ecurieStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_ecurieStatut.rectTransform, new Vector2(0f, 1f), new Vector2(700f, -924f), new Vector2(810f, 60f));
            // RETOUR goes back to the screen recorded by OuvrirEcuries, or to _accueil when none
            // was recorded.
            Bouton(groupe, "RETOUR", new Vector2(112f, -910f), false, () => Afficher(_retourDepuisEcuries != null ? _retourDepuisEcuries : _accueil), new Vector2(260f, 70f), 28);
            // On touch screens, ACTUALISER moves lower and takes the finger-sized height.
            Bouton(groupe, "ACTUALISER", new Vector2(392f, Ecran.Tactile ? -1050f : -910f), false, () => ChargerEcuries(true), new Vector2(280f, Ecran.Tactile ? HauteurAuDoigt : 70f), 24);
            ConstruireSansEcurie(groupe);
            ConstruireMonEcurie(groupe);
            _ecuries.SetActive(false);
        }

        private void ConstruireSansEcurie(Transform racine)
        {
            // Coin returns a zero-size container anchored at the parent's top-left, so child
            // offsets are measured from that corner.
            _sansEcurie = Coin(racine, "Sans écurie");
            var t = _sansEcurie.transform;
            _champRechercheEcurie = Champ(t, new Vector2(112f, -344f), new Vector2(430f, 66f), "", "Nom d'une écurie", 28, false);
            Bouton(t, "CHERCHER", new Vector2(556f, -344f), false, () => ChargerEcuries(true), new Vector2(240f, 66f), 24);
            for (var k = 0; k < _lignesEcuries.Length; k++)
            {
                // The index is copied because a C# for loop shares one variable across iterations.
                // Without the copy, every button would capture the final value of k.
                var i = k;
                var carte = Boite(t, "Écurie", new Color(1f, 1f, 1f, 0.05f));
                Placer(carte.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -430f - k * 62), new Vector2(880f, 56f));
                var nom = Texte(carte.transform, "", 21, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Ancrer(nom.rectTransform, Vector2.zero, Vector2.one, new Vector2(18f, 0f), new Vector2(-200f, 0f));
                // At click time the button calls RejoindreEcurie with its own slot index, which is
                // then looked up in _idsEcuries.
                _boutonsEcuries[k] = Bouton(carte.transform, "REJOINDRE", new Vector2(692f, -6f), true, () => RejoindreEcurie(i), new Vector2(174f, 44f), 16);
                _lignesEcuries[k] = carte.gameObject;
                _textesEcuries[k] = nom;
                carte.gameObject.SetActive(false);
            }
            // The no-stable message occupies the same spot as the first list row (y -430).
            _ecurieAucune = Texte(t, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _ecurieAucune.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_ecurieAucune.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -430f), new Vector2(880f, 90f));
            Placer(Texte(t, "FONDER MON ÉCURIE", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale).rectTransform, new Vector2(0f, 1f), new Vector2(112f, -790f), new Vector2(880f, Ecran.Tactile ? 52f : 30f));
            // Touch layout moves the founding row down to -862 and uses the finger-sized height
            // for each field and the button.
            _champNomEcurie = Champ(t, new Vector2(112f, Ecran.Tactile ? -862f : -824f), new Vector2(430f, Ecran.Tactile ? HauteurAuDoigt : 66f), "", "Nom de l'écurie", 28, false);
            _champTagEcurie = Champ(t, new Vector2(556f, Ecran.Tactile ? -862f : -824f), new Vector2(170f, Ecran.Tactile ? HauteurAuDoigt : 66f), "", "ABRÉV.", 5, true);
            Bouton(t, "FONDER", new Vector2(740f, Ecran.Tactile ? -862f : -824f), true, FonderEcurie, new Vector2(252f, Ecran.Tactile ? HauteurAuDoigt : 66f), 24);
        }

        private void ConstruireMonEcurie(Transform racine)
        {
            _monEcurie = Coin(racine, "Mon écurie");
            var t = _monEcurie.transform;
            // PlancherDuDoigt serves here as the title's font size and, at 215, as the spacing
            // between rival lines.
            _ecurieTitre = Texte(t, "", PlancherDuDoigt, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _ecurieTitre.font = Polices.Titre;
            Placer(_ecurieTitre.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -344f), new Vector2(900f, 52f));
            _ecurieDevise = Texte(t, "", 22, FontStyle.Normal, TextAnchor.MiddleLeft, Pale);
            Placer(_ecurieDevise.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -396f), new Vector2(900f, 32f));
            _ecurieChiffres = Texte(t, "", 24, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
            Placer(_ecurieChiffres.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -432f), new Vector2(900f, 34f));
            for (var k = 0; k < _lignesMembres.Length; k++)
            {
                var i = k;
                var carte = Boite(t, "Membre", new Color(1f, 1f, 1f, 0.05f));
                Placer(carte.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -486f - k * 56), new Vector2(880f, 50f));
                var nom = Texte(carte.transform, "", 20, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Ancrer(nom.rectTransform, Vector2.zero, Vector2.one, new Vector2(18f, 0f), new Vector2(-366f, 0f));
                // Each member row has two buttons. At click time, ActionMembre chooses between
                // _actionsMembresA and _actionsMembresB for that slot.
                _boutonsMembresA[k] = Bouton(carte.transform, "", new Vector2(526f, -4f), false, () => ActionMembre(i, true), new Vector2(176f, 42f), 15);
                _boutonsMembresB[k] = Bouton(carte.transform, "", new Vector2(710f, -4f), false, () => ActionMembre(i, false), new Vector2(156f, 42f), 15);
                _lignesMembres[k] = carte.gameObject;
                _textesMembres[k] = nom;
                carte.gameObject.SetActive(false);
            }
            Placer(Texte(t, "DEMANDES D'ENTRÉE", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale).rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -344f), new Vector2(470f, 30f));
            for (var k = 0; k < _lignesDemandesEcurie.Length; k++)
            {
                var i = k;
                var carte = Boite(t, "Demande", new Color(1f, 1f, 1f, 0.05f));
                Placer(carte.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -388f - k * 70), new Vector2(470f, 62f));
                var nom = Texte(carte.transform, "", 19, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Ancrer(nom.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 0f), new Vector2(-216f, 0f));
                // OUI and NON answer the request in the same slot through RepondreEcurie with true
                // or false.
                Bouton(carte.transform, "OUI", new Vector2(258f, -10f), true, () => RepondreEcurie(i, true), new Vector2(HauteurAuDoigt, 42f), 16);
                Bouton(carte.transform, "NON", new Vector2(360f, -10f), false, () => RepondreEcurie(i, false), new Vector2(HauteurAuDoigt, 42f), 16);
                _lignesDemandesEcurie[k] = carte.gameObject;
                _textesDemandesEcurie[k] = nom;
                carte.gameObject.SetActive(false);
            }
            _titreRivales = Texte(t, "RIVALES DE LA SAISON", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            Placer(_titreRivales.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -540f), new Vector2(470f, 30f));
            for (var k = 0; k < _lignesRivales.Length; k++)
            {
                _lignesRivales[k] = Texte(t, "", 20, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Placer(_lignesRivales[k].rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -576f - k * PlancherDuDoigt), new Vector2(470f, 34f));
            }
            _aucuneRivale = Texte(t, "", 19, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _aucuneRivale.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The no-rival message overlaps the first rival line at y -576.
            Placer(_aucuneRivale.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -576f), new Vector2(470f, 80f));
            _champDeviseEcurie = Champ(t, new Vector2(1040f, -724f), new Vector2(470f, 62f), "", "Devise de l'écurie", 60, false);
            _boutonDevise = Bouton(t, "ENREGISTRER LA DEVISE", new Vector2(1040f, -792f), false, EnregistrerDevise, new Vector2(470f, 58f), 20);
            // The open/closed toggle is created with an empty label.
            _boutonOuverture = Bouton(t, "", new Vector2(1040f, -856f), false, BasculerOuverture, new Vector2(470f, 58f), 20);
            _boutonQuitterEcurie = Bouton(t, "QUITTER L'ÉCURIE", new Vector2(112f, -830f), false, QuitterEcurie, new Vector2(340f, 66f), 24);
        }

        private GameObject Coin(Transform parent, string nom)
        {
            // The transform is created as a RectTransform and reparented without keeping world
            // position, so the anchors and pivot set below apply directly.
            var objet = new GameObject(nom, typeof(RectTransform));
            var rt = (RectTransform)objet.transform;
            rt.SetParent(parent, false);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            return objet;
        }

        private void OuvrirEcuries(GameObject retour)
        {
            // The return target is stored before the screen is shown, so RETOUR can use it.
            _retourDepuisEcuries = retour;
            _ecurieStatut.text = "";
            // The tab is filled first from cached state, then ChargerEcuries(false) refreshes it
            // from the server without the "Mise à jour…" notice.
            RemplirEcuries();
            Afficher(_ecuries);
            ChargerEcuries(false);
        }

        /// <summary>Va chercher sur le serveur où en est le compte : dans une écurie, ou pas.</summary>
        private void ChargerEcuries(bool direct)
        {
            // Without a pseudo no request is made. The tab is simply redrawn from cached state.
            if (!CompteJoueur.APseudo) { RemplirEcuries(); return; }
            if (direct) _ecurieStatut.text = "Mise à jour…";
            // Loading happens in two steps. It fetches the player's own stable first, and only
            // when there is none does it fetch the list filtered by the search field. A first-step
            // error is always shown in red. Otherwise, with direct false, the status line is left
            // untouched.
            CompteJoueur.Lancer(CompteJoueur.ChargerMonEcurie(erreur =>
            {
                if (erreur != null) { _ecurieStatut.text = erreur; _ecurieStatut.color = Rouge; RemplirEcuries(); return; }
                if (CompteJoueur.MonEcurie != null) { if (direct) _ecurieStatut.text = ""; RemplirEcuries(); return; }
                CompteJoueur.Lancer(CompteJoueur.ChargerEcuries(_champRechercheEcurie.Valeur, erreur2 =>
                {
                    if (direct) { _ecurieStatut.color = erreur2 != null ? Rouge : Or; _ecurieStatut.text = erreur2 ?? ""; }
                    RemplirEcuries();
                }));
            }));
        }

        private void FonderEcurie()
        {
            // A null field value becomes an empty string before trimming.
            var nom = (_champNomEcurie.Valeur ?? "").Trim();
            var tag = (_champTagEcurie.Valeur ?? "").Trim();
            // Lengths are checked after trimming, so "  Ab " becomes "Ab" (length 2) and is
            // rejected for the name but accepted for the tag.
            if (nom.Length < 3) { Statut("Donnez un nom d'au moins trois lettres à votre écurie.", true); return; }
            if (tag.Length < 2) { Statut("L'abréviation fait deux à cinq caractères : elle accompagnera votre nom.", true); return; }
            Statut("Création de l'écurie…", false);
            CompteJoueur.Lancer(CompteJoueur.CreerEcurie(nom, tag, "", true, erreur =>
            {
                // A null error means success, shown as the founding message in the normal colour.
                Statut(erreur ?? "Écurie " + nom + " fondée. Vous en êtes le patron.", erreur != null);
                RemplirEcuries();
            }));
        }

        private void RejoindreEcurie(int k)
        {
            // Out-of-range slots and slots without a positive id are ignored.
            if (k < 0 || k >= _idsEcuries.Length || _idsEcuries[k] <= 0) return;
            Statut("Demande en cours…", false);
            CompteJoueur.Lancer(CompteJoueur.RejoindreEcurie(_idsEcuries[k], erreur =>
            {
                if (erreur != null) { Statut(erreur, true); return; }
                // Une écurie ouverte accepte tout de suite ; sinon, la demande attend le patron.
                Statut(CompteJoueur.MonEcurie != null ? "Vous voilà dans l'écurie." : "Demande envoyée : le patron de l'écurie doit l'accepter.", false);
                RemplirEcuries();
            }));
        }

        private void RepondreEcurie(int k, bool accepte)
        {
            if (k < 0 || k >= _idsDemandesEcurie.Length || _idsDemandesEcurie[k] <= 0) return;
            // On success the status line is cleared with an empty string. Either way, the tab is
            // redrawn.
            CompteJoueur.Lancer(CompteJoueur.RepondreEcurie(_idsDemandesEcurie[k], accepte, erreur => { Statut(erreur ?? "", erreur != null); RemplirEcuries(); }));
        }

        private void ActionMembre(int k, bool premier)
        {
            if (k < 0 || k >= _idsMembres.Length || _idsMembres[k] <= 0) return;
            // An empty action string for that slot and button means there is nothing to send.
            var action = premier ? _actionsMembresA[k] : _actionsMembresB[k];
            if (action.Length == 0) return;
            CompteJoueur.Lancer(CompteJoueur.ActionMembreEcurie(_idsMembres[k], action, erreur => { Statut(erreur ?? "", erreur != null); RemplirEcuries(); }));
        }

        private void EnregistrerDevise()
        {
            var fiche = CompteJoueur.MonEcurie;
            if (fiche == null) return;
            // The current Ouverte flag is passed back unchanged so only the motto changes. A null
            // field is sent as an empty string.
            CompteJoueur.Lancer(CompteJoueur.ReglagesEcurie(_champDeviseEcurie.Valeur ?? "", fiche.Ouverte, erreur => { Statut(erreur ?? "Devise enregistrée.", erreur != null); RemplirEcuries(); }));
        }

        private void BasculerOuverture()
        {
            var fiche = CompteJoueur.MonEcurie;
            if (fiche == null) return;
            // The open flag is inverted. The motto resends the field value, or the stored Devise
            // only when the field value is null.
            var ouverte = !fiche.Ouverte;
            CompteJoueur.Lancer(CompteJoueur.ReglagesEcurie(_champDeviseEcurie.Valeur ?? fiche.Devise, ouverte,
                erreur => { Statut(erreur ?? (ouverte ? "L'écurie est ouverte à tous." : "L'écurie n'accepte plus que sur demande."), erreur != null); RemplirEcuries(); }));
        }
    }
}
