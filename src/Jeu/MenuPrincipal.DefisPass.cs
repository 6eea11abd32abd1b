/*
 * Builds and fills three pages of the main menu: the player's club ("écurie"), the daily
 * challenges and achievements, and the Paddock Pass reward track. Each page follows the same
 * pattern. A Construire method creates a fixed pool of rows once and hides the page. An Ouvrir
 * method records where RETOUR leads, fills the page from data already cached in CompteJoueur,
 * shows it, and then starts a server load whose callback refills it. Rows beyond the data count
 * are hidden, and their id slots are reset to 0. Server work runs as a coroutine handed to
 * CompteJoueur.Lancer, with a callback that treats a null error string as success.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using LanmeRex.Reseau;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        // --- Ecurie : clan de joueurs --------------------------------------
        void QuitterEcurie()
        {
            // The callback handles one exact error code before anything else and returns, so the
            // club page is not reloaded while the player is still the boss. Every other outcome
            // reloads the clubs through ChargerEcuries.
            CompteJoueur.Lancer(CompteJoueur.QuitterEcurie(erreur =>
            {
                if (erreur == "patron-doit-passer-la-main")
                {
                    Statut("Vous êtes le patron : passez d'abord la main à un membre, ou excluez tout le monde.", true);
                    return;
                }
                // A null error shows the success sentence in gold. Any other error text is shown
                // as is, in red.
                Statut(erreur ?? "Vous avez quitté l'écurie.", erreur != null);
                ChargerEcuries(false);
            }));
        }

        /// <summary>
        /// Writes the club page status line, red for errors and gold otherwise.
        /// </summary>
        void Statut(string texte, bool rouge)
        {
            // Does nothing until the club page's status label has been built.
            if (_ecurieStatut == null) return;
            _ecurieStatut.color = rouge ? Rouge : Or;
            _ecurieStatut.text = texte;
        }

        /// <summary>
        /// La page des écuries : le classement quand le joueur n'en a pas, sinon
        /// son écurie avec ses membres, ses demandes et ses rivales — animée par
        /// le patron et son second.
        /// </summary>
        void RemplirEcuries()
        {
            // _ecuries stays null until the page is built, so a refresh can arrive before that
            // without touching missing widgets.
            if (_ecuries == null) return;
            CompteJoueur.FicheEcurie mon = CompteJoueur.MonEcurie;
            // Membership depends only on MonEcurie being non-null. It switches between the ranking
            // panel and the own-club panel.
            bool dansUneEcurie = mon != null;
            _sansEcurie.SetActive(!dansUneEcurie);
            _monEcurie.SetActive(dansUneEcurie);
            if (!dansUneEcurie)
            {
                List<CompteJoueur.LigneEcurie> lignes = CompteJoueur.Ecuries;
                // The loop runs over the fixed pool of rows, not over the list, so ranking entries
                // past _lignesEcuries.Length are not displayed.
                for (int l = 0; l < _lignesEcuries.Length; l++)
                {
                    bool visible = l < lignes.Count;
                    _lignesEcuries[l].SetActive(visible);
                    // An id of 0 marks a hidden slot with no club behind it.
                    if (!visible) { _idsEcuries[l] = 0L; continue; }
                    CompteJoueur.LigneEcurie ligne = lignes[l];
                    _idsEcuries[l] = ligne.Id;
                    // For example, rank 3 with 120 points, 1 member, 4 wins and 2 losses gives "3.
                    // Nom  (TAG)     120 pts     1 membre     4V 2D". " sur demande" is appended
                    // only for a closed club.
                    _textesEcuries[l].text = ligne.Rang + ".   " + ligne.Nom + "  (" + ligne.Tag + ")     " + ligne.Points + " pts     " + ligne.Membres + (ligne.Membres > 1 ? " membres" : " membre") + "     " + ligne.DuelsGagnes + "V " + ligne.DuelsPerdus + "D" + (ligne.Ouverte ? "" : "     sur demande");
                    Text tBouton = _boutonsEcuries[l].GetComponentInChildren<Text>();
                    // An open club offers REJOINDRE and a closed one offers DEMANDER. A row
                    // without a Text child keeps its old label.
                    if (tBouton != null) tBouton.text = ligne.Ouverte ? "REJOINDRE" : "DEMANDER";
                }
                // The empty-list message also serves as a hint. Its wording depends on whether the
                // player already has a pseudo.
                _ecurieAucune.gameObject.SetActive(lignes.Count == 0);
                _ecurieAucune.text = CompteJoueur.APseudo
                    ? "Aucune écurie pour le moment. Fondez la vôtre ci-dessous : vos courses en réunion publique lui rapporteront des points, et les écuries se classent entre elles chaque mois."
                    : "Créez d'abord votre compte depuis MON PROFIL : c'est lui qui porte votre écurie.";
                return;
            }
            _ecurieTitre.text = mon.Nom + "   (" + mon.Tag + ")";
            _ecurieDevise.text = string.IsNullOrEmpty(mon.Devise) ? "Sans devise" : mon.Devise;
            // Rank 1 takes the suffix "re" and every other rank takes "e", so rank 4 reads "4e
            // écurie". Member count and open state are spelled out the same way.
            _ecurieChiffres.text = mon.Points + " points  ·  " + mon.Rang + (mon.Rang == 1 ? "re" : "e") + " écurie  ·  " + mon.Membres.Count + (mon.Membres.Count > 1 ? " membres" : " membre") + "  ·  duels " + mon.DuelsGagnes + "V " + mon.DuelsPerdus + "D " + mon.DuelsNuls + "N  ·  " + (mon.Ouverte ? "entrée libre" : "entrée sur demande");
            for (int l2 = 0; l2 < _lignesMembres.Length; l2++)
            {
                bool visible = l2 < mon.Membres.Count;
                _lignesMembres[l2].SetActive(visible);
                if (!visible) { _idsMembres[l2] = 0L; continue; }
                CompteJoueur.MembreEcurie membre = mon.Membres[l2];
                _idsMembres[l2] = membre.Id;
                // The patron flag wins over the second flag if both are set. Plain members show no
                // role.
                string role = membre.EstPatron ? "patron" : (membre.EstSecond ? "second" : "");
                _textesMembres[l2].text = membre.Pseudo + (role.Length > 0 ? "  (" + role + ")" : "") + "     " + membre.Points + " pts     niv. " + membre.Niveau + (string.IsNullOrEmpty(membre.DivisionNom) ? "" : "     " + membre.DivisionNom) + (membre.EnLigne ? "     en ligne" : "");
                string actionA = "", actionB = "", libA = "", libB = "";
                // The player's own row never gets action buttons, whatever their role.
                bool moi = membre.Id == CompteJoueur.Id;
                // Roles are compared as exact strings. For the patron, a second can be demoted, a
                // plain member promoted, and anyone who is not the patron excluded.
                if (!moi && mon.MonRole == "patron")
                {
                    // Le patron gère tout le monde.
                    if (membre.EstSecond) { actionA = "retrograder"; libA = "RETIRER SECOND"; }
                    else if (!membre.EstPatron) { actionA = "promouvoir"; libA = "NOMMER SECOND"; }
                    if (!membre.EstPatron) { actionB = "exclure"; libB = "EXCLURE"; }
                }
                else if (!moi && mon.MonRole == "second" && !membre.EstPatron && !membre.EstSecond)
                {
                    // Le second ne peut qu'exclure les simples membres.
                    actionB = "exclure"; libB = "EXCLURE";
                }
                // Action codes are stored per slot so a slot index maps back to its action. An
                // empty string means no action, and the matching button is hidden.
                _actionsMembresA[l2] = actionA; _actionsMembresB[l2] = actionB;
                _boutonsMembresA[l2].SetActive(actionA.Length > 0);
                _boutonsMembresB[l2].SetActive(actionB.Length > 0);
                // Labels are written only on buttons that stay visible.
                if (actionA.Length > 0) _boutonsMembresA[l2].GetComponentInChildren<Text>().text = libA;
                if (actionB.Length > 0) _boutonsMembresB[l2].GetComponentInChildren<Text>().text = libB;
            }
            // Pending join requests fill their own row pool. Each visible row keeps the
            // requester's id, and hidden rows keep 0.
            for (int l3 = 0; l3 < _lignesDemandesEcurie.Length; l3++)
            {
                bool visible = l3 < mon.Demandes.Count;
                _lignesDemandesEcurie[l3].SetActive(visible);
                _idsDemandesEcurie[l3] = visible ? mon.Demandes[l3].Id : 0L;
                if (visible) _textesDemandesEcurie[l3].text = mon.Demandes[l3].Pseudo + "     niv. " + mon.Demandes[l3].Niveau;
            }
            // Rival rows are plain texts with no id or button. Their counts show wins, losses and
            // draws against that club.
            for (int l4 = 0; l4 < _lignesRivales.Length; l4++)
            {
                bool visible = l4 < mon.Rivales.Count;
                _lignesRivales[l4].gameObject.SetActive(visible);
                if (visible)
                {
                    CompteJoueur.RivaleEcurie r = mon.Rivales[l4];
                    _lignesRivales[l4].text = r.Nom + " (" + r.Tag + ")     " + r.Gagnes + "V  " + r.Perdus + "D  " + r.Nuls + "N";
                }
            }
            // The no-rival explanation is shown only when the rival list is empty.
            _aucuneRivale.gameObject.SetActive(mon.Rivales.Count == 0);
            _aucuneRivale.text = "Aucune rivale pour l'instant. Dès que des membres d'une autre écurie courent la même réunion publique que vous, les deux écuries s'affrontent : on compare la moyenne par coureur, pas le total.";
            // Le patron gère l'entrée et la devise.
            bool patron = mon.MonRole == "patron";
            // Only the patron sees the motto field and the two management buttons. Other members
            // get them hidden on every refill.
            _champDeviseEcurie.gameObject.SetActive(patron);
            _boutonDevise.SetActive(patron); _boutonOuverture.SetActive(patron);
            if (patron)
            {
                Text t = _boutonOuverture.GetComponentInChildren<Text>();
                if (t != null) t.text = mon.Ouverte ? "PASSER SUR DEMANDE" : "OUVRIR À TOUS";
                // The motto field is prefilled only when it is empty, so text the patron is typing
                // is not overwritten by each refresh.
                if (string.IsNullOrEmpty(_champDeviseEcurie.Valeur)) _champDeviseEcurie.Valeur = mon.Devise;
            }
        }

        // --- Les défis et succès --------------------------------------------

        void ConstruireDefis(Transform racine)
        {
            // Builds the page once. Positions are in units measured from the top-left anchor, with
            // y going down as it becomes more negative.
            _defis = Groupe(racine, "Défis et succès");
            Transform c = _defis.transform;
            PanneauEcran(c, 1360f, 676f);
            Etiquette(c, "DÉFIS DU JOUR", -300f);
            _defisJour = Texte(c, "", 22, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
            Placer(_defisJour.rectTransform, new Vector2(0f, 1f), new Vector2(592f, -300f), new Vector2(400f, 30f));
            // Each challenge row holds a title, a progress text and a gauge. Rows are 72 units
            // apart from -344, so row 2 sits at -488.
            for (int d = 0; d < _lignesDefis.Length; d++)
            {
                Image ligne = Boite(c, "Défi", new Color(1f, 1f, 1f, 0.05f));
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -344 - d * 72f), new Vector2(880f, 64f));
                _titresDefis[d] = Texte(ligne.transform, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
                Placer(_titresDefis[d].rectTransform, new Vector2(0f, 1f), new Vector2(20f, -8f), new Vector2(620f, 28f));
                _avancesDefis[d] = Texte(ligne.transform, "", 21, FontStyle.Bold, TextAnchor.MiddleRight, Or);
                Placer(_avancesDefis[d].rectTransform, new Vector2(0f, 1f), new Vector2(BandeEcran, -8f), new Vector2(220f, 28f));
                Image fond = Boite(ligne.transform, "Jauge du défi", new Color(1f, 1f, 1f, 0.12f));
                Placer(fond.rectTransform, new Vector2(0f, 1f), new Vector2(20f, -42f), new Vector2(840f, 12f));
                // The fill is anchored to the left edge with zero offsets, so its width follows
                // anchorMax.x alone. A value of 0.5 fills half the track.
                Image dedans = Boite(fond.transform, "Avancement", Or);
                dedans.rectTransform.anchorMin = new Vector2(0f, 0f); dedans.rectTransform.anchorMax = new Vector2(0f, 1f);
                dedans.rectTransform.pivot = new Vector2(0f, 0.5f);
                dedans.rectTransform.offsetMin = dedans.rectTransform.offsetMax = Vector2.zero;
                _jaugesDefis[d] = dedans.rectTransform;
                _lignesDefis[d] = ligne.gameObject;
                // Rows start hidden and are revealed by RemplirDefis only when a challenge exists
                // for them.
                ligne.gameObject.SetActive(false);
            }
            Etiquette(c, "SUCCÈS", -566f);
            for (int i = 0; i < _lignesSucces.Length; i++)
            {
                // Achievements form a grid five wide, 186 units apart across and 108 down. Index 7
                // lands in column 2, row 1, at x 484 and y -708.
                int col = i % 5, rangee = i / 5;
                float x = 112 + col * 186f, y = -600 - rangee * 108f;
                Image rond = Boite(c, "Succès", new Color(1f, 1f, 1f, 0.07f));
                // The 64-wide badge is offset by 43, which is (150 − 64) / 2. This centres it over
                // the 150-wide caption beneath.
                Placer(rond.rectTransform, new Vector2(0f, 1f), new Vector2(x + 43f, y), new Vector2(64f, 64f));
                Text lettre = Texte(rond.transform, "", 19, FontStyle.Bold, TextAnchor.MiddleCenter, Pale);
                lettre.font = Polices.Titre;
                Ancrer(lettre.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                _pastillesSucces[i] = rond; _valeursSucces[i] = lettre;
                _lignesSucces[i] = Texte(c, "", 15, FontStyle.Bold, TextAnchor.UpperCenter, Pale);
                _lignesSucces[i].horizontalOverflow = HorizontalWrapMode.Wrap;
                _lignesSucces[i].lineSpacing = 0.95f;
                Placer(_lignesSucces[i].rectTransform, new Vector2(0f, 1f), new Vector2(x, y - 68f), new Vector2(150f, 34f));
            }
            _defisSaisons = Texte(c, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _defisSaisons.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_defisSaisons.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -920f), new Vector2(880f, 40f));
            _defisStatut = Texte(c, "", 21, FontStyle.Bold, TextAnchor.MiddleRight, Or);
            _defisStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_defisStatut.rectTransform, new Vector2(0f, 1f), new Vector2(1010f, -920f), new Vector2(400f, 40f));
            // RETOUR goes back to the page passed to OuvrirDefis, or to the home page when none
            // was given.
            Bouton(c, "RETOUR", new Vector2(112f, -972f), false, () => Afficher(_retourDepuisDefis != null ? _retourDepuisDefis : _accueil), new Vector2(260f, 70f), 28);
            // On touch screens, ACTUALISER moves lower and takes the finger-sized height.
            Bouton(c, "ACTUALISER", new Vector2(392f, Ecran.Tactile ? -1104f : -972f), false, () => ChargerDefis(true), new Vector2(280f, Ecran.Tactile ? HauteurAuDoigt : 70f), 24);
            _defis.SetActive(false);
        }

        void OuvrirDefis(GameObject retour)
        {
            // Filling from cache before showing lets the page appear at once. The server load that
            // follows then corrects it.
            _retourDepuisDefis = retour;
            _defisStatut.text = "";
            RemplirDefis();
            Afficher(_defis);
            ChargerDefis(false);
        }

        /// <summary>
        /// Without a pseudo, no server call is made. The refill then shows the create-an-account
        /// prompt.
        /// </summary>
        void ChargerDefis(bool direct)
        {
            if (!CompteJoueur.APseudo) { RemplirDefis(); return; }
            // "Mise à jour…" appears only on a manual refresh. The automatic load on opening stays
            // silent.
            if (direct) _defisStatut.text = "Mise à jour…";
            // Challenges and seasons load as two separate calls. Each callback redraws the whole
            // page, so it is redrawn once per answer.
            CompteJoueur.Lancer(CompteJoueur.ChargerDefis(erreur =>
            {
                _defisStatut.color = erreur != null ? Rouge : Or;
                _defisStatut.text = erreur ?? "";
                RemplirDefis();
            }));
            // Errors from the seasons load are ignored. The page is simply redrawn with whatever
            // seasons are cached.
            CompteJoueur.Lancer(CompteJoueur.ChargerSaisons(erreur => RemplirDefis()));
        }

        void RemplirDefis()
        {
            if (_defis == null) return;
            // The "renewed daily" note appears only once a challenge day is known.
            _defisJour.text = string.IsNullOrEmpty(CompteJoueur.JourDesDefis) ? "" : "renouvelés chaque jour";
            List<CompteJoueur.Defi> liste = CompteJoueur.DefisDuJour;
            for (int i = 0; i < _lignesDefis.Length; i++)
            {
                bool visible = i < liste.Count;
                _lignesDefis[i].SetActive(visible);
                if (!visible) continue;
                CompteJoueur.Defi d = liste[i];
                // Challenges with mode "public" get a note saying they count only in public
                // meetings.
                _titresDefis[i].text = d.Titre + (d.Mode == "public" ? "   (en réunion publique)" : "");
                _titresDefis[i].color = d.Fait ? Or : Encre;
                // With progress 2, target 5 and 50 XP, this reads "2 / 5   +50". Once done, it
                // reads "FAIT   +50".
                _avancesDefis[i].text = d.Fait ? "FAIT   +" + d.Xp : d.Avance + " / " + d.Cible + "   +" + d.Xp;
                // A target of 0 leaves the gauge empty instead of dividing by zero. Progress past
                // the target is clamped, so 7 of 5 fills the gauge exactly.
                float f = d.Cible > 0 ? Mathf.Clamp01((float)d.Avance / d.Cible) : 0f;
                _jaugesDefis[i].anchorMax = new Vector2(f, 1f);
            }
            List<CompteJoueur.Succes> succes = CompteJoueur.MesSucces;
            for (int i = 0; i < _lignesSucces.Length; i++)
            {
                bool visible = i < succes.Count;
                _lignesSucces[i].gameObject.SetActive(visible);
                _pastillesSucces[i].gameObject.SetActive(visible);
                if (!visible) continue;
                CompteJoueur.Succes s = succes[i];
                _lignesSucces[i].text = s.Titre;
                _lignesSucces[i].color = s.Obtenu ? Encre : Pale;
                // An earned achievement shows a check mark in dark ink on a gold badge. An
                // unearned one shows its XP reward on a faint badge.
                _valeursSucces[i].text = s.Obtenu ? "✔" : "+" + s.Xp;
                _valeursSucces[i].color = s.Obtenu ? Sombre : Pale;
                _pastillesSucces[i].color = s.Obtenu ? Or : new Color(1f, 1f, 1f, 0.07f);
            }
            // Without a pseudo, the seasons line becomes the account prompt. The rows above are
            // still filled from whatever lists are cached.
            if (!CompteJoueur.APseudo) { _defisSaisons.text = "Créez votre compte depuis MON PROFIL : les défis du jour et les succès s'y rattachent."; return; }
            // Past seasons are joined with dots. Rank 1 takes "er" here, unlike the club's "re",
            // so rank 1 reads "1er" and rank 3 reads "3e".
            _defisSaisons.text = CompteJoueur.Saisons.Count == 0
                ? "Vos saisons passées apparaîtront ici au changement de mois."
                : "Saisons passées : " + string.Join("   ·   ", CompteJoueur.Saisons.ConvertAll(x => x.Saison + " : " + x.Rang + (x.Rang == 1 ? "er" : "e") + ", " + x.DivisionNom).ToArray());
        }

        // --- Le Paddock Pass ------------------------------------------------

        void ConstruirePass(Transform racine)
        {
            _pass = Groupe(racine, "Paddock Pass");
            Transform c = _pass.transform;
            // The panel is taller on touch screens to fit the taller rows and the bottom button
            // bar.
            PanneauEcran(c, 1060f, Ecran.Tactile ? 1100f : 650f);
            Etiquette(c, "PADDOCK PASS", -300f);
            _passTitre = Texte(c, "", 36, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _passTitre.font = Polices.Titre;
            Placer(_passTitre.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -376f : -342f), new Vector2(560f, Ecran.Tactile ? 60f : 44f));
            _passSaison = Texte(c, "", 19, FontStyle.Bold, TextAnchor.MiddleRight, Pale);
            Placer(_passSaison.rectTransform, new Vector2(0f, 1f), new Vector2(672f, -342f), new Vector2(200f, 44f));
            // L'état du prestige en un coup d'œil.
            Image pastille = Boite(c, "État du prestige", new Color(1f, 1f, 1f, 0.06f));
            Placer(pastille.rectTransform, new Vector2(0f, 1f), Ecran.Tactile ? new Vector2(480f, -424f) : new Vector2(884f, -348f), Ecran.Tactile ? new Vector2(340f, 64f) : new Vector2(228f, 34f));
            _passPastillePrestige = pastille;
            _passPrestigeTexte = Texte(pastille.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Pale);
            Ancrer(_passPrestigeTexte.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // The pass gauge uses the same left-anchored fill as the challenge gauges, driven by
            // anchorMax.x.
            Image fond = Boite(c, "Jauge du pass", StyleJeu.Verre);
            Placer(fond.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -398f), new Vector2(898f, 22f));
            _passJaugeFond = fond.rectTransform;
            Image dedans = Boite(fond.transform, "Avancement", Or);
            dedans.rectTransform.anchorMin = new Vector2(0f, 0f); dedans.rectTransform.anchorMax = new Vector2(0f, 1f);
            dedans.rectTransform.pivot = new Vector2(0f, 0.5f);
            dedans.rectTransform.offsetMin = dedans.rectTransform.offsetMax = Vector2.zero;
            _passJauge = dedans.rectTransform;
            // Le prochain palier en un coup d'œil.
            Image rondProchain = Boite(c, "Palier suivant", Or);
            _passRondProchain = rondProchain.gameObject;
            Placer(rondProchain.rectTransform, new Vector2(0f, 1f), new Vector2(Ecran.Tactile ? 880f : 1022f, Ecran.Tactile ? -440f : -388f), new Vector2(Ecran.Tactile ? 240f : 90f, Ecran.Tactile ? 64f : 42f));
            _passProchain = Texte(rondProchain.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Sombre);
            _passProchain.font = Polices.Titre;
            Ancrer(_passProchain.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _passAvancement = Texte(c, "", 20, FontStyle.Bold, TextAnchor.MiddleLeft, Pale);
            Placer(_passAvancement.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -600f : -428f), new Vector2(LargeLigne, Ecran.Tactile ? 56f : 28f));
            // Two column headers sit over the free lane at x 112 and the prestige lane at x 652,
            // each lane 400 wide.
            ColonnePass(c, "VOIE LIBRE", 112f, 400f, new Color(0.38f, 0.62f, 0.42f, 0.85f), Ecran.Tactile ? -700f : -462f);
            ColonnePass(c, "VOIE PRESTIGE", 652f, 400f, new Color(Or.r, Or.g, Or.b, 0.85f), Ecran.Tactile ? -700f : -462f);
            for (int i = 0; i < _lignesPass.Length; i++)
            {
                // The loop variable is copied so each button's lambda keeps its own row index.
                // Otherwise every button would see the final value.
                int copie = i;
                // Tactile : une rangée plus haute, qu'on touche du doigt sans viser.
                float hauteur = Ecran.Tactile ? 112f : 66f, h = Ecran.Tactile ? HauteurAuDoigt : 58f;
                // On desktop, row i sits at -498 − 66·i, so row 2 is at -630. Touch rows are 112
                // apart from -800.
                float y = (Ecran.Tactile ? -800f : -498f) - i * hauteur;
                // The tiles pass their row index, not a tier number. PrendrePalier translates it
                // through _paliersMontres.
                _tuilesLibrePass[i] = Bouton(c, "", new Vector2(112f, y), false, () => PrendrePalier(copie, false), new Vector2(400f, h), 17);
                _textesLibrePass[i] = _tuilesLibrePass[i].GetComponentInChildren<Text>();
                // Le numéro du palier, en pastille : où l'on est dans le chemin saute aux
                // yeux, le texte de la tuile garde le reste.
                Image rond = Boite(c, "Numéro du palier", new Color(1f, 1f, 1f, 0.08f));
                // The tier-number badge sits between the two lanes, at x 536, inset 4 units from
                // the row top.
                Placer(rond.rectTransform, new Vector2(0f, 1f), new Vector2(536f, y - 4f), new Vector2(92f, h - 8f));
                _rondsPass[i] = rond;
                _numerosPass[i] = Texte(rond.transform, "", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
                _numerosPass[i].font = Polices.Titre;
                Ancrer(_numerosPass[i].rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                _tuilesPrestigePass[i] = Bouton(c, "", new Vector2(652f, y), false, () => PrendrePalier(copie, true), new Vector2(400f, h), 17);
                _textesPrestigePass[i] = _tuilesPrestigePass[i].GetComponentInChildren<Text>();
                // _lignesPass keeps the free-lane tiles. Its length is the number of visible rows,
                // which GlisserPass uses for its scroll limit.
                _lignesPass[i] = _tuilesLibrePass[i]; // mémoire des rangées à l'affichage
            }
            _passStatut = Texte(c, "", 20, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _passStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_passStatut.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -898f), new Vector2(LargeLigne, 44f));
            Bouton(c, "RETOUR", new Vector2(112f, -952f), false, () => Afficher(_retourDepuisPass != null ? _retourDepuisPass : _accueil), new Vector2(260f, 70f), 28);
            // PLUS HAUT and PLUS BAS scroll the window by three tiers at a time.
            Bouton(c, "PLUS HAUT", Ecran.Tactile ? new Vector2(112f, -1250f) : new Vector2(392f, -952f), false, () => GlisserPass(-3), new Vector2(Ecran.Tactile ? 300f : 200f, Ecran.Tactile ? HauteurAuDoigt : 70f), 22);
            Bouton(c, "PLUS BAS", Ecran.Tactile ? new Vector2(432f, -1250f) : new Vector2(602f, -952f), false, () => GlisserPass(3), new Vector2(Ecran.Tactile ? 300f : 200f, Ecran.Tactile ? HauteurAuDoigt : 70f), 22);
            _boutonPrestige = Bouton(c, Ecran.Tactile ? "PRESTIGE" : "OUVRIR LE PRESTIGE", Ecran.Tactile ? new Vector2(752f, -1250f) : new Vector2(812f, -952f), true, DemanderPrestige, new Vector2(Ecran.Tactile ? 360f : 300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 20);
            _pass.SetActive(false);
        }

        void ColonnePass(Transform parent, string nom, float x, float largeur, Color couleur, float y)
        {
            Image fond = Boite(parent, "Colonne " + nom, couleur);
            // The header is centred on its lane: the lane's middle (x + largeur/2) minus half the
            // header width, 90 on desktop or 160 on touch.
            Placer(fond.rectTransform, new Vector2(0f, 1f), new Vector2(x + largeur / 2f - (Ecran.Tactile ? 160f : 90f), y), new Vector2(Ecran.Tactile ? 320f : 180f, Ecran.Tactile ? 56f : 30f));
            Text t = Texte(fond.transform, nom, 15, FontStyle.Bold, TextAnchor.MiddleCenter, Sombre);
            Ancrer(t.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }

        void OuvrirPass(GameObject retour)
        {
            _retourDepuisPass = retour;
            _passStatut.text = "";
            // The window starts at the first tier, so the cached track shows from the top until
            // the server answers.
            _premierPalierMontre = 0;
            RemplirPass();
            Afficher(_pass);
            ChargerPass();
        }

        void ChargerPass()
        {
            if (!CompteJoueur.APseudo) { RemplirPass(); return; }
            // The scroll position is recomputed even after an error, from whatever tier list is
            // cached.
            CompteJoueur.Lancer(CompteJoueur.ChargerPass(erreur =>
            {
                if (erreur != null) { _passStatut.color = Rouge; _passStatut.text = erreur; }
                // On se cale sur le prochain palier à récupérer.
                _premierPalierMontre = 0;
                // The window starts one row above the first reached tier whose free reward is
                // untaken. It starts three rows above the first tier not yet reached. With tiers 0
                // to 4 reached and taken, it starts at tier 2. If every tier is reached and taken,
                // it stays at 0.
                for (int p = 0; p < CompteJoueur.PassListe.Count; p++)
                {
                    CompteJoueur.PalierPass palier = CompteJoueur.PassListe[p];
                    // Only the free-lane reward is checked here. Untaken prestige rewards do not
                    // move the window.
                    if (palier.Atteint && !palier.Libre.Pris) { _premierPalierMontre = Mathf.Max(0, p - 1); break; }
                    if (!palier.Atteint) { _premierPalierMontre = Mathf.Max(0, p - 3); break; }
                }
                RemplirPass();
            }));
        }

        void GlisserPass(int pas)
        {
            // The highest start is the tier count minus the visible rows, never below 0. For
            // example, 30 tiers and 6 rows give 24, and fewer tiers than rows give 0.
            int max = Mathf.Max(0, CompteJoueur.PassListe.Count - _lignesPass.Length);
            _premierPalierMontre = Mathf.Clamp(_premierPalierMontre + pas, 0, max);
            RemplirPass();
        }

        void PrendrePalier(int k, bool prestige)
        {
            // Clicks are ignored when the row index is out of range or the row holds no positive
            // tier number, as with an empty row.
            if (k < 0 || k >= _paliersMontres.Length || _paliersMontres[k] <= 0) return;
            CompteJoueur.Lancer(CompteJoueur.RecupererPalier(_paliersMontres[k], prestige, erreur =>
            {
                _passStatut.color = erreur != null ? Rouge : Or;
                // Errors go through Phrase before being shown. Success shows a fixed confirmation
                // in gold.
                _passStatut.text = erreur == null ? "Récompense encaissée." : Phrase(erreur);
                // MiroirBoutique runs only after a successful claim. The pass is refilled in both
                // cases.
                if (erreur == null) MiroirBoutique();
                RemplirPass();
            }));
        }
    }
}
