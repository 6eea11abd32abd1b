/*
 * Builds and refreshes the main menu's profile, friends and ranked-leaderboard screens from the
 * static state held in CompteJoueur. Each Construire method creates its widgets once, hidden, and
 * stores per-row pieces in parallel arrays indexed by row. The matching Remplir method rewrites
 * those widgets from CompteJoueur's cached data. Each Charger method passes a request to
 * CompteJoueur.Lancer, and its callback sets a status line and then calls Remplir again. Friend
 * rows keep an action string for each of their two buttons, which ActionAmi dispatches. SuivreAmis
 * counts down _prochainsAmis so that the friend list reloads on its own.
 */
using System;
using System.Collections.Generic;
using LanmeRex.Jeu;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>
        /// Builds the ranked line of the profile; the checks run in order of priority. Remaining
        /// placement races come first, then the case with no ranked race, then division, points and
        /// rank. For example, Placement 1 gives "encore 1 course", and Placement 3 gives "encore 3
        /// courses".
        /// </summary>
        static string LigneDuClasse()
        {
            // Checked before CoursesClassees, so a player who is still in placement sees the
            // placement message even when they have ranked races.
            if (CompteJoueur.Placement > 0)
            {
                return "Classé : encore " + CompteJoueur.Placement
                       + (CompteJoueur.Placement > 1 ? " courses" : " course") + " de placement en réunion publique";
            }
            if (CompteJoueur.CoursesClassees <= 0)
            {
                return "Classé : aucune course en réunion publique";
            }
            string ligne = "Classé : " + CompteJoueur.DivisionNom + "  ·  " + CompteJoueur.Note + " points";
            // A rank of zero or less is left out. Rank 1 gets the suffix "er" ("1er"); every other
            // rank gets "e" ("2e", "15e").
            if (CompteJoueur.Rang > 0)
            {
                ligne += "  ·  " + CompteJoueur.Rang + (CompteJoueur.Rang == 1 ? "er" : "e");
            }
            return ligne + (string.IsNullOrEmpty(CompteJoueur.Saison) ? "" : "  (saison " + CompteJoueur.Saison + ")");
        }

        static string LigneDeLEcurie()
        {
            // An EcurieId of zero or below means the player has no team, so the name and tag are
            // not read.
            return CompteJoueur.EcurieId <= 0
                ? "Écurie : aucune pour le moment"
                : "Écurie : " + CompteJoueur.EcurieNom + "  (" + CompteJoueur.EcurieTag + ")";
        }

        /// <summary>
        /// Does nothing until the profile panel has been built. Without a pseudo, the panel
        /// switches to the "create an account" form: stats show dashes, the XP bar is hidden and
        /// the create button replaces the change button.
        /// </summary>
        void RemplirProfil()
        {
            if (_profil == null)
            {
                return;
            }
            bool compte = CompteJoueur.APseudo;
            _profilTitre.text = compte ? CompteJoueur.Pseudo : "Pas encore de compte";
            _profilNiveau.text = compte
                ? "NIVEAU " + CompteJoueur.Niveau + (CompteJoueur.Connecte ? "" : "   ·   hors ligne")
                : "";
            _profilJaugeFond.gameObject.SetActive(compte);
            if (compte && _profilJauge != null)
            {
                // The bar fraction is the XP earned in the current level divided by the XP that
                // level needs. For example, Acquis 150 and Marche 400 give 0.375. A Marche of 0 is
                // treated as the maximum level: the bar is full and no division by zero happens.
                float part = CompteJoueur.Marche > 0
                    ? Mathf.Clamp01((float)CompteJoueur.Acquis / CompteJoueur.Marche)
                    : 1f;
                // The fill's right anchor is set to that fraction, so the fill spans that share of
                // its parent's width.
                _profilJauge.anchorMax = new Vector2(part, 1f);
                _profilXp.text = CompteJoueur.Marche > 0
                    ? CompteJoueur.Acquis + " / " + CompteJoueur.Marche + " points d'expérience — total " + CompteJoueur.Xp
                    : "Niveau maximum — total " + CompteJoueur.Xp;
            }
            else
            {
                _profilXp.text = "";
            }
            // The three figures are written only when at least three text slots exist; a shorter
            // array leaves them untouched.
            if (_profilChiffres != null && _profilChiffres.Length >= 3)
            {
                _profilChiffres[0].text = compte ? CompteJoueur.Courses.ToString() : "—";
                _profilChiffres[1].text = compte ? CompteJoueur.Victoires.ToString() : "—";
                _profilChiffres[2].text = compte ? CompteJoueur.Podiums.ToString() : "—";
            }
            // The "0.#" format keeps at most one decimal, so 66.666 shows as "66.7" and 50 shows
            // as "50". The best reduction is shown only when it is positive.
            _profilPalmares.text = compte
                ? "Taux de victoire : " + CompteJoueur.TauxVictoire.ToString("0.#") + " %"
                  + (CompteJoueur.MeilleureReduction > 0
                      ? "   ·   meilleure réduction " + Carriere.Reduction(CompteJoueur.MeilleureReduction)
                      : "")
                  + "\n" + LigneDuClasse() + "\n" + LigneDeLEcurie()
                : "Un compte garde votre niveau, votre expérience et votre palmarès sur le serveur. "
                  + "Il vous suivra sur vos autres appareils, et servira aux classements.";
            _profilCreer.SetActive(!compte);
            _profilChanger.SetActive(compte);
            // Pre-fills the account field with the current pseudo only when the field is empty, so
            // text the player has already typed is not overwritten.
            if (compte && string.IsNullOrEmpty(_champCompte.Valeur))
            {
                _champCompte.Valeur = CompteJoueur.Pseudo;
            }
        }

        /// <summary>
        /// Creates every friend and invitation row up front, hidden. RemplirAmis later only toggles
        /// and relabels these rows, so the number of visible friends is capped by
        /// _lignesAmis.Length.
        /// </summary>
        void ConstruireAmis(Transform racine)
        {
            _amis = Groupe(racine, "Mes amis");
            Transform t = _amis.transform;
            PanneauEcran(t, 1450f, 616f);
            Etiquette(t, "MES AMIS", -300f);

            _champAmi = Champ(t, new Vector2(112f, -344f), new Vector2(430f, 66f), "",
                              "Pseudo de l'ami", 18, false);
            Bouton(t, "AJOUTER", new Vector2(556f, -344f), true, AjouterAmi, new Vector2(240f, 66f), 24);
            _amisStatut = Texte(t, "", 21, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _amisStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_amisStatut.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -420f), new Vector2(880f, 44f));

            for (int i = 0; i < _lignesAmis.Length; i++)
            {
                // A fresh copy of the index for each pass. Without it, every button lambda would
                // capture the shared loop variable and act on the last index.
                int k = i;
                Image ligne = Boite(t, "Ami", new Color(1f, 1f, 1f, 0.05f));
                // Rows are 62 px apart: row 0 sits at y -472 and row 1 at -534.
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -472f - i * 62f), new Vector2(880f, 56f));
                Text texte = Texte(ligne.transform, "", 21, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Ancrer(texte.rectTransform, Vector2.zero, Vector2.one, new Vector2(18f, 0f), new Vector2(-386f, 0f));
                _boutonsAmisA[i] = Bouton(ligne.transform, "", new Vector2(506f, -6f), true,
                                          () => ActionAmi(k, true), new Vector2(182f, 44f), 16);
                _boutonsAmisB[i] = Bouton(ligne.transform, "", new Vector2(700f, -6f), false,
                                          () => ActionAmi(k, false), new Vector2(166f, 44f), 16);
                _lignesAmis[i] = ligne.gameObject;
                _textesAmis[i] = texte;
                ligne.gameObject.SetActive(false);
            }

            _amisAide = Texte(t, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _amisAide.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Sits where the first friend row would be. It is shown only when no friend row is
            // visible, so the two never appear together.
            Placer(_amisAide.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -472f), new Vector2(880f, 120f));

            _amisTitreInvitations = Texte(t, "INVITATIONS REÇUES", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            // On touch screens the invitations block is stacked below the friend list; otherwise
            // it sits in a right-hand column at x 1040.
            Placer(_amisTitreInvitations.rectTransform, new Vector2(0f, 1f),
                   Ecran.Tactile ? new Vector2(112f, -1060f) : new Vector2(1040f, -300f),
                   new Vector2(Ecran.Tactile ? LargeLigne : 470f, Ecran.Tactile ? 52f : 30f));
            _amisAucuneInvitation = Texte(t, "Aucune invitation pour le moment. Quand un ami vous invite "
                                           + "dans sa réunion, son code apparaît ici.",
                                           20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _amisAucuneInvitation.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_amisAucuneInvitation.rectTransform, new Vector2(0f, 1f),
                   Ecran.Tactile ? new Vector2(112f, -1124f) : new Vector2(1040f, -344f),
                   new Vector2(Ecran.Tactile ? LargeLigne : 470f, Ecran.Tactile ? 140f : 100f));
            // Each invitation row's REJOINDRE button captures its own index k and reads the code
            // stored for that row at the last repaint.
            for (int i = 0; i < _lignesInvitations.Length; i++)
            {
                int k = i;
                Image ligne = Boite(t, "Invitation", new Color(1f, 1f, 1f, 0.05f));
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(1040f, -344f - i * 70f), new Vector2(470f, 62f));
                Text texte = Texte(ligne.transform, "", 20, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
                Ancrer(texte.rectTransform, Vector2.zero, Vector2.one, new Vector2(16f, 0f), new Vector2(-170f, 0f));
                Bouton(ligne.transform, "REJOINDRE", new Vector2(306f, -9f), true,
                       () => RejoindreInvitation(k), new Vector2(150f, 44f), 16);
                _lignesInvitations[i] = ligne.gameObject;
                _textesInvitations[i] = texte;
                ligne.gameObject.SetActive(false);
            }
            Bouton(t, "RETOUR", new Vector2(112f, -910f), false,
                   () => Afficher(_retourAmis == null ? _accueil : _retourAmis), new Vector2(260f, 70f), 28);
            Bouton(t, "ACTUALISER", new Vector2(392f, Ecran.Tactile ? -960f : -910f), false,
                   () => ChargerAmis(true), new Vector2(280f, Ecran.Tactile ? HauteurAuDoigt : 70f), 24);
            _amis.SetActive(false);
        }

        /// <summary>
        /// Paints from the cached lists first, so the screen is not blank while the reload runs.
        /// The reload is the silent kind, so it does not overwrite the freshly cleared status line.
        /// </summary>
        void OuvrirAmis(GameObject retour)
        {
            _retourAmis = retour;
            _amisStatut.text = "";
            RemplirAmis();
            Afficher(_amis);
            ChargerAmis(false);
        }

        /// <summary>
        /// Resets the poll timer to 20 s on every call, whether the load is manual or automatic.
        /// When direct is true (ACTUALISER was pressed), it shows "Mise à jour…" and clears that
        /// text on success; a silent load leaves the status untouched unless an error comes back.
        /// Without an account it only repaints.
        /// </summary>
        void ChargerAmis(bool direct)
        {
            _prochainsAmis = 20f;
            if (!CompteJoueur.APseudo)
            {
                RemplirAmis();
                return;
            }
            if (direct)
            {
                _amisStatut.text = "Mise à jour…";
            }
            CompteJoueur.Lancer(CompteJoueur.ChargerAmis(erreur =>
            {
                // An error message replaces the status in red. In both cases the callback ends by
                // repainting from whatever CompteJoueur now holds.
                if (erreur != null)
                {
                    _amisStatut.text = erreur;
                    _amisStatut.color = Rouge;
                }
                else if (direct)
                {
                    _amisStatut.text = "";
                }
                RemplirAmis();
            }));
        }

        void AjouterAmi()
        {
            // A null field counts as empty. Whitespace is trimmed before the length check, so "
            // ab " becomes "ab" and is rejected locally without any request.
            string pseudo = (_champAmi.Valeur ?? "").Trim();
            if (pseudo.Length < 3)
            {
                _amisStatut.text = "Entrez le pseudo exact de votre ami.";
                _amisStatut.color = Rouge;
                return;
            }
            _amisStatut.text = "Envoi de la demande…";
            _amisStatut.color = Or;
            CompteJoueur.Lancer(CompteJoueur.DemanderAmi(pseudo, erreur =>
            {
                _amisStatut.color = erreur != null ? Rouge : Or;
                _amisStatut.text = erreur ?? "Demande envoyée à " + pseudo + ".";
                // The field is cleared only on success, so a mistyped pseudo stays in place to be
                // corrected.
                if (erreur == null)
                {
                    _champAmi.Valeur = "";
                }
                RemplirAmis();
            }));
        }

        /// <summary>
        /// The k and premier arguments choose between row k's A and B action strings, as written by
        /// RemplirAmis. Hidden rows have their id set to 0, so a click that arrives for an emptied
        /// row is ignored.
        /// </summary>
        void ActionAmi(int k, bool premier)
        {
            if (k < 0 || k >= _idsAmis.Length || _idsAmis[k] <= 0)
            {
                return;
            }
            string action = premier ? _actionsAmisA[k] : _actionsAmisB[k];
            long id = _idsAmis[k];
            _amisStatut.color = Or;
            if (action == "accepter")
            {
                _amisStatut.text = "…";
                CompteJoueur.Lancer(CompteJoueur.RepondreAmi(id, true, ReponseAmi));
                return;
            }
            if (action == "refuser")
            {
                _amisStatut.text = "…";
                CompteJoueur.Lancer(CompteJoueur.RepondreAmi(id, false, ReponseAmi));
                return;
            }
            // Removing an accepted friend and cancelling a request you sent both go through
            // RetirerAmi with the row's id.
            if (action == "retirer" || action == "annuler")
            {
                _amisStatut.text = "…";
                CompteJoueur.Lancer(CompteJoueur.RetirerAmi(id, ReponseAmi));
                return;
            }
            if (action == "inviter")
            {
                // Inviting needs the current session's lobby code. A missing session or lobby
                // yields "", which fails the three-character check.
                SessionEnLigne s = SessionEnLigne.Instance;
                string code = s != null && s.Salon != null ? s.Salon.Code : "";
                if (code.Length < 3)
                {
                    _amisStatut.text = "Vous n'êtes dans aucune réunion.";
                    _amisStatut.color = Rouge;
                    return;
                }
                _amisStatut.text = "Invitation envoyée…";
                // This callback only updates the status text and does not repaint the friend list.
                CompteJoueur.Lancer(CompteJoueur.InviterAmi(id, code, erreur =>
                {
                    _amisStatut.color = erreur != null ? Rouge : Or;
                    _amisStatut.text = erreur ?? "Invitation envoyée : votre ami voit le code dans son écran des amis.";
                }));
                return;
            }
            if (action == "rejoindre")
            {
                // Uses the lobby code stored for this row at the last repaint, which can be stale.
                // RejoindreCode rejects it if it is too short.
                RejoindreCode(_reunionsAmis[k]);
            }
        }

        /// <summary>
        /// The shared callback for accept, refuse, remove and cancel. On success it clears the
        /// status, and in every case it repaints so the row's new relationship shows.
        /// </summary>
        void ReponseAmi(string erreur)
        {
            _amisStatut.color = erreur != null ? Rouge : Or;
            _amisStatut.text = erreur ?? "";
            RemplirAmis();
        }

        void RejoindreInvitation(int k)
        {
            // Only the index is checked here. An empty code, which hidden invitation rows carry,
            // is rejected by RejoindreCode with the "no longer open" message.
            if (k < 0 || k >= _codesInvitations.Length)
            {
                return;
            }
            RejoindreCode(_codesInvitations[k]);
        }

        void RejoindreCode(string code)
        {
            // The null test also keeps code.Length from being read on a null string.
            if (string.IsNullOrEmpty(code) || code.Length < 3)
            {
                _amisStatut.text = "Cette réunion n'est plus ouverte.";
                _amisStatut.color = Rouge;
                return;
            }
            // The code is upper-cased with the invariant culture, so "ab12" becomes "AB12"
            // whatever the device locale. The online screen's code field is filled and that screen
            // shown before Rejoindre is called.
            _champCode.Valeur = code.ToUpperInvariant();
            Afficher(_enLigne);
            Rejoindre();
        }

        void RemplirAmis()
        {
            if (_amis == null)
            {
                return;
            }
            SessionEnLigne s = SessionEnLigne.Instance;
            // The player counts as in a lobby while a session lobby exists and its state is not
            // Terminee. This choice decides whether friend rows offer INVITER.
            bool dedans = s != null && s.Salon != null && s.Salon.Etat != EtatReunion.Terminee;
            List<CompteJoueur.Ami> amis = CompteJoueur.Amis;
            for (int i = 0; i < _lignesAmis.Length; i++)
            {
                // A row is shown only with an account and a matching entry. Friends beyond the row
                // count are not displayed, and rows without an entry get id 0 so that ActionAmi
                // ignores them.
                bool present = CompteJoueur.APseudo && i < amis.Count;
                _lignesAmis[i].SetActive(present);
                if (!present)
                {
                    _idsAmis[i] = 0;
                    continue;
                }
                CompteJoueur.Ami ami = amis[i];
                _idsAmis[i] = ami.Id;
                _reunionsAmis[i] = ami.Reunion;
                // The status text checks the relationship first (received request, then sent
                // request). Only accepted friends show online or offline, and the lobby code
                // appears only when it has at least three characters.
                string lien = ami.Lien == "demande-recue" ? "vous demande en ami"
                            : ami.Lien == "demande-envoyee" ? "demande envoyée, en attente"
                            : ami.EnLigne
                                ? (ami.Reunion.Length >= 3 ? "en ligne  ·  réunion " + ami.Reunion : "en ligne")
                                : "hors ligne";
                _textesAmis[i].text = ami.Pseudo + "     niv. " + ami.Niveau + "     " + lien;

                // Button table: for a received request, A is accept and B is refuse. For a sent
                // request, only B is used, to cancel. For a friend, A is invite when you are in a
                // lobby, or join when the friend is online in a lobby; otherwise A is hidden. B is
                // always remove.
                string action1 = "", action2 = "", libelle1 = "", libelle2 = "";
                if (ami.Lien == "demande-recue")
                {
                    action1 = "accepter"; libelle1 = "ACCEPTER";
                    action2 = "refuser"; libelle2 = "REFUSER";
                }
                else if (ami.Lien == "demande-envoyee")
                {
                    action2 = "annuler"; libelle2 = "ANNULER";
                }
                else
                {
                    // Inviting takes precedence over joining: while you are in a lobby, you cannot
                    // jump into a friend's lobby from here.
                    if (dedans)
                    {
                        action1 = "inviter"; libelle1 = "INVITER";
                    }
                    else if (ami.EnLigne && ami.Reunion.Length >= 3)
                    {
                        action1 = "rejoindre"; libelle1 = "LE REJOINDRE";
                    }
                    action2 = "retirer"; libelle2 = "RETIRER";
                }
                _actionsAmisA[i] = action1;
                _actionsAmisB[i] = action2;
                // A button with an empty action is hidden. Its label is written on the Text child
                // created by Bouton.
                _boutonsAmisA[i].SetActive(action1.Length > 0);
                _boutonsAmisB[i].SetActive(action2.Length > 0);
                if (action1.Length > 0)
                {
                    _boutonsAmisA[i].GetComponentInChildren<Text>().text = libelle1;
                }
                if (action2.Length > 0)
                {
                    _boutonsAmisB[i].GetComponentInChildren<Text>().text = libelle2;
                }
            }

            List<CompteJoueur.InvitationAmi> invitations = CompteJoueur.InvitationsRecues;
            for (int i = 0; i < _lignesInvitations.Length; i++)
            {
                bool present = CompteJoueur.APseudo && i < invitations.Count;
                _lignesInvitations[i].SetActive(present);
                // Hidden invitation rows get an empty code, so a stale click on them is turned
                // away by RejoindreCode.
                _codesInvitations[i] = present ? invitations[i].Code : "";
                if (present)
                {
                    _textesInvitations[i].text = invitations[i].Pseudo + "     code " + invitations[i].Code;
                }
            }

            // The placeholders appear when there is no account or the matching list is empty. The
            // help text switches between "add a friend" and "create an account first".
            _amisAucuneInvitation.gameObject.SetActive(!CompteJoueur.APseudo || invitations.Count == 0);
            _amisAide.gameObject.SetActive(!CompteJoueur.APseudo || amis.Count == 0);
            _amisAide.text = CompteJoueur.APseudo
                ? "Personne pour le moment. Entrez le pseudo d'un joueur ci-dessus pour lui demander d'être "
                  + "votre ami : vous verrez ensuite quand il est en ligne, et vous pourrez l'inviter dans vos réunions."
                : "Créez d'abord votre compte depuis MON PROFIL : c'est lui qui porte vos amis, "
                  + "votre niveau et votre expérience.";
            // Refreshes the pending-count badge on the menu button after every repaint.
            MarquerAmis();
        }

        /// <summary>
        /// Uses unscaled time, so the countdown keeps running even when the time scale is zero. The
        /// countdown only runs with an account.
        /// </summary>
        void SuivreAmis()
        {
            if (_amis == null || !CompteJoueur.APseudo)
            {
                return;
            }
            _prochainsAmis -= Time.unscaledDeltaTime;
            if (_prochainsAmis > 0f)
            {
                return;
            }
            // ChargerAmis sets the timer back to 20 s. When the friends screen is hidden, that is
            // overridden to 90 s, so polling is frequent only while the screen is visible.
            ChargerAmis(false);
            if (!_amis.activeSelf)
            {
                _prochainsAmis = 90f;
            }
        }

        /// <summary>
        /// The badge sums pending friend requests and received invitations. For example, 2 requests
        /// plus 1 invitation shows "MES AMIS (3)", and zero shows the bare label.
        /// </summary>
        void MarquerAmis()
        {
            if (_boutonAmisEnLigne == null)
            {
                return;
            }
            int attente = CompteJoueur.DemandesEnAttente + CompteJoueur.InvitationsRecues.Count;
            Text libelle = _boutonAmisEnLigne.GetComponentInChildren<Text>();
            if (libelle != null)
            {
                libelle.text = attente > 0 ? "MES AMIS (" + attente + ")" : "MES AMIS";
            }
        }

        /// <summary>
        /// Builds the leaderboard screen: three scope tabs, a header row, the ranking rows with
        /// five columns each, a status line and a line about the player. Sizes and positions differ
        /// for touch screens.
        /// </summary>
        void ConstruireClassement(Transform racine)
        {
            _classement = Groupe(racine, "Le classé");
            Transform t = _classement.transform;
            PanneauEcran(t, Ecran.Tactile ? 1060f : 1450f, Ecran.Tactile ? 1360f : 712f);
            ConstruireDivisions(t);
            Etiquette(t, "LE CLASSÉ", -300f);
            _classementTitre = Texte(t, "", PlancherDuDoigt, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _classementTitre.font = Polices.Titre;
            Placer(_classementTitre.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -390f : -344f), new Vector2(900f, Ecran.Tactile ? 64f : 52f));

            // The scope codes and tab labels run in parallel with _ongletsClassement. The loop is
            // bounded by that array's length, so both string arrays must be at least that long.
            string[] portees = { "", "amis", "pays" };
            string[] libelles = { "TOUT LE MONDE", "MES AMIS", "MON PAYS" };
            for (int i = 0; i < _ongletsClassement.Length; i++)
            {
                int k = i;
                // Tabs step 300 px apart on desktop (x 112, 412, 712) and 332 px apart on touch
                // screens. Each tab reloads with its own scope code.
                _ongletsClassement[i] = Bouton(t, libelles[i], new Vector2(112f + i * (Ecran.Tactile ? 332f : 300f), Ecran.Tactile ? -480f : -412f), false,
                                               () => ChoisirPortee(portees[k]), new Vector2(Ecran.Tactile ? 320f : 286f, Ecran.Tactile ? HauteurAuDoigt : 58f), 20);
                Image souligne = Boite(t, "Onglet choisi", Or);
                souligne.raycastTarget = false;
                // The underline always uses the desktop spacing and y position, and starts hidden.
                Placer(souligne.rectTransform, new Vector2(0f, 1f), new Vector2(112f + i * 300f, -470f), new Vector2(286f, 4f));
                souligne.gameObject.SetActive(false);
                _soulignesClassement[i] = souligne.gameObject;
            }

            // On touch screens the DIVISION and COURSES headers are blank strings, but all five
            // columns are still created in every row.
            string[] entetes = Ecran.Tactile
                ? new[] { "RANG", "JOUEUR", "", "NOTE", "" }
                : new[] { "RANG", "JOUEUR", "DIVISION", "NOTE", "COURSES" };
            TextAnchor[] cotes = { TextAnchor.MiddleRight, TextAnchor.MiddleLeft, TextAnchor.MiddleLeft,
                                   TextAnchor.MiddleRight, TextAnchor.MiddleRight };
            for (int c = 0; c < entetes.Length; c++)
            {
                Placer(Texte(t, entetes[c], 17, FontStyle.Bold, cotes[c], Pale).rectTransform, new Vector2(0f, 1f),
                       new Vector2(112f + ColonnesX[c], Ecran.Tactile ? -600f : -484f),
                       new Vector2(ColonnesLargeur[c], Ecran.Tactile ? 48f : MargePortrait));
            }
            for (int i = 0; i < _lignesClassement.Length; i++)
            {
                Image ligne = Boite(t, "Ligne du classement", new Color(1f, 1f, 1f, 0.05f));
                // Row y positions are -514 - i*54 on desktop and -660 - i*96 on touch screens. For
                // example, row 2 sits at -622 on desktop.
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(112f, (Ecran.Tactile ? -660f : -514f) - i * (Ecran.Tactile ? 96f : 54f)), new Vector2(LargeLigne, Ecran.Tactile ? 88f : 48f));
                _rangsClassement[i] = Colonne(ligne.transform, 0, 21, FontStyle.Bold, cotes[0], Encre);
                _pseudosClassement[i] = Colonne(ligne.transform, 1, 21, FontStyle.Bold, cotes[1], Encre);
                _divisionsClassement[i] = Colonne(ligne.transform, 2, 20, FontStyle.Normal, cotes[2], Pale);
                _notesClassement[i] = Colonne(ligne.transform, 3, 22, FontStyle.Bold, cotes[3], Or);
                _coursesClassement[i] = Colonne(ligne.transform, 4, 19, FontStyle.Normal, cotes[4], Pale);
                _lignesClassement[i] = ligne.gameObject;
                ligne.gameObject.SetActive(false);
            }

            _classementStatut = Texte(t, "", 21, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _classementStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_classementStatut.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -1264f : -908f), new Vector2(LargeLigne, Ecran.Tactile ? 130f : 60f));
            _classementMoi = Texte(t, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _classementMoi.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_classementMoi.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -1404f : -952f), new Vector2(LargeLigne, Ecran.Tactile ? 96f : 44f));
            Bouton(t, "RETOUR", new Vector2(112f, -974f), false,
                   () => Afficher(_retourDepuisClassement == null ? _accueil : _retourDepuisClassement),
                   new Vector2(260f, 70f), 28);
            Bouton(t, "ACTUALISER", new Vector2(392f, Ecran.Tactile ? -1520f : -974f), false, ChargerClassement,
                   new Vector2(280f, Ecran.Tactile ? HauteurAuDoigt : 70f), 24);
            _classement.SetActive(false);
        }

        /// <summary>
        /// Places a cell using the same ColonnesX and ColonnesLargeur entries as the header, so
        /// every cell lines up under its column title.
        /// </summary>
        Text Colonne(Transform ligne, int colonne, int taille, FontStyle style, TextAnchor cote, Color couleur)
        {
            Text texte = Texte(ligne, "", taille, style, cote, couleur);
            Placer(texte.rectTransform, new Vector2(0f, 1f), new Vector2(ColonnesX[colonne], -2f), new Vector2(ColonnesLargeur[colonne], 44f));
            return texte;
        }

        /// <summary>
        /// Follows the same order as OuvrirAmis: remember the return target, paint from cached
        /// data, show the screen, then request fresh data.
        /// </summary>
        void OuvrirClassement(GameObject retour)
        {
            _retourDepuisClassement = retour;
            RemplirClassement();
            Afficher(_classement);
            ChargerClassement();
        }

        /// <summary>
        /// The friends scope is ignored without an account. Any other scope is stored and reloaded
        /// at once, so later ACTUALISER presses keep it.
        /// </summary>
        void ChoisirPortee(string portee)
        {
            if (portee == "amis" && !CompteJoueur.APseudo)
            {
                return;
            }
            _porteeClassement = portee;
            ChargerClassement();
        }

        void ChargerClassement()
        {
            // The loading text is replaced in the callback by the error message, or cleared on
            // success, before the table is repainted.
            _classementStatut.text = "Chargement du classement…";
            CompteJoueur.Lancer(CompteJoueur.ChargerClassement(_porteeClassement, erreur =>
            {
                _classementStatut.text = erreur ?? "";
                RemplirClassement();
            }));
        }
    }
}
