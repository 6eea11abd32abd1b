/*
 * Refreshes parts of the main menu and runs its online flow. It fills the shop rows, and on
 * landscape touch screens it re-lays tall screens into two columns. It also builds panels, section
 * labels, stat rows and input fields, and drives the lobby: identity, session reuse, create, join,
 * ranked and quick race, and the horse, gear and horseshoe card. The dictionary
 * `_avantDeuxColonnes` keeps each element's first position and width, so repeated relayouts start
 * from the same baseline. `CourseRapide` sets the quick-race flag and timer, which
 * `SuivreCourseRapide` then polls. `Identite` has to succeed before any session call is made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LanmeRex.Simulation;
using LanmeRex.Reseau;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal
    {
        /// <summary>Remplit la boutique : soldes, onglets, articles de la famille montrée et boutons.</summary>
        private void RemplirBoutique()
        {
            // Nothing is filled until the shop screen exists. The coin and token labels are
            // optional and each one is null-checked.
            if (_boutique == null) return;
            if (_boutiquePieces != null) _boutiquePieces.text = Carriere.Donnees.pieces + " PIÈCES";
            // A real token count appears only when the account has a pseudo; without one, the
            // label just says the balance is kept on this device.
            if (_boutiqueJetons != null) _boutiqueJetons.text = CompteJoueur.APseudo
                ? CompteJoueur.Jetons + " jetons   ·   solde tenu par le serveur"
                : "solde tenu sur cet appareil";

            // Only the tab whose index equals `_familleBoutique` gets the translucent gold fill
            // and gold text. Every other tab goes back to a faint white fill with pale text.
            for (int o = 0; o < _ongletsBoutique.Length; o++)
            {
                bool actif = o == _familleBoutique;
                var fond = _ongletsBoutique[o].GetComponent<Image>();
                if (fond != null) fond.color = actif ? new Color(Or.r, Or.g, Or.b, 0.16f) : new Color(1f, 1f, 1f, 0.04f);
                var libelle = _ongletsBoutique[o].GetComponentInChildren<Text>();
                if (libelle != null) libelle.color = actif ? Or : Pale;
            }

            // Rows are reused across families. Rows past the article count are hidden and their
            // code is cleared, so a row never keeps the previous family's code.
            var articles = FamilleMontree();
            for (int i = 0; i < _lignesBoutique.Length; i++)
            {
                bool presente = i < articles.Count;
                _lignesBoutique[i].SetActive(presente);
                if (!presente) { _codesBoutique[i] = ""; continue; }
                var a = articles[i];
                _codesBoutique[i] = a.Code;
                // An article with Maximum above 1 is stackable, and its held count is read from
                // `entrainement`. Any other article is owned or not, counted as 1 or 0. Example:
                // Maximum 5 and entrainement 3 gives "Name   3 / 5", not complete, with the price
                // shown.
                bool stock = a.Maximum > 1;
                int detenu = stock ? Carriere.Donnees.entrainement : (Carriere.Possede(a.Code) ? 1 : 0);
                bool complet = detenu >= a.Maximum;
                _nomsBoutique[i].text = a.Nom + (stock ? "   " + detenu + " / " + a.Maximum : "");
                _detailsBoutique[i].text = a.Description;
                _nomsBoutique[i].color = complet ? Or : Encre;
                var libelle = _boutonsBoutique[i].GetComponentInChildren<Text>();
                // An item is affordable only if it is not complete and coins are at least the
                // price. Example: 120 coins against a price of 150 gives pale text on a dim gold
                // button.
                bool abordable = !complet && Carriere.Donnees.pieces >= a.Prix;
                if (libelle != null)
                {
                    libelle.text = complet ? (stock ? "AU MAXIMUM" : "ACHETÉ ✓") : a.Prix + " PIÈCES";
                    libelle.color = complet ? Encre : (abordable ? Sombre : Pale);
                }
                var fond = _boutonsBoutique[i].GetComponent<Image>();
                if (fond != null) fond.color = complet ? StyleJeu.Verre : (abordable ? Or : new Color(0.95f, 0.76f, 0.31f, 0.30f));
            }

            if (_boutonChanger != null)
            {
                var lib = _boutonChanger.GetComponentInChildren<Text>();
                if (lib != null) lib.text = "CHANGER UN JETON  ·  +" + CompteJoueur.PiecesParJeton + " PIÈCES";
            }
            if (_boutonPub != null)
            {
                // The ad button shows only with a pseudo and an open ad offer. `SetActive` is
                // called only when visibility actually changes.
                bool visible = CompteJoueur.APseudo && CompteJoueur.PubOuverte;
                if (_boutonPub.activeSelf != visible) _boutonPub.SetActive(visible);
                if (visible)
                {
                    var lib = _boutonPub.GetComponentInChildren<Text>();
                    if (lib != null) lib.text = CompteJoueur.PubReste > 0
                        ? "REGARDER UNE RÉCLAME  ·  +" + CompteJoueur.PubPieces + " PIÈCES  (" + CompteJoueur.PubReste + " aujourd'hui)"
                        : "PLUS DE RÉCLAME AUJOURD'HUI";
                }
            }

            // The default help text is written only when the status is empty, so a message left
            // there by another action stays on screen.
            if (string.IsNullOrEmpty(_boutiqueStatut.text))
            {
                _boutiqueStatut.color = Pale;
                _boutiqueStatut.text = "Les pièces se gagnent en course : 25 pour une victoire en réunion publique, 8 pour un podium.  Les jetons viennent du Paddock Pass et des événements — ils ne s'achètent pas.";
            }
        }

        // ------------------------------------------------------------- deux colonnes -----------------

        private float PasDesColonnes
        {
            // The column step is the smaller of half the usable width minus margins and the usable
            // width minus a line's width, but never under 600. Example: Utile 1920 and LargeLigne
            // 700 give min(872, 996) = 872.
            get { return Mathf.Max(600f, Mathf.Min((Utile - 176f) * 0.5f, Utile - 224f - LargeLigne)); }
        }

        private void DeuxColonnesCouche(GameObject ecran)
        {
            if (ecran == null) return;
            DeuxColonnesCouche(ecran.transform, PasDesColonnes);
        }

        /// <summary>Remet chaque élément à sa place d'origine, puis, seulement si l'écran déborde
        ///   du tapis et que la feuille est assez large, le partage en deux colonnes.</summary>
        private void DeuxColonnesCouche(Transform ecran, float colonne)
        {
            // The rest of the relayout expects a `RectTransform` tree; with no screen there is
            // nothing to do.
            if (ecran == null) return;
            // Outside landscape touch screens, this returns before the restore step, so elements
            // keep whatever positions they currently have.
            if (!Ecran.Tactile || Ecran.Portrait) return;
            // Seuls les enfants ancrés au coin haut gauche sont concernés.
            var topGauche = new Vector2(0f, 1f);
            var boites = new List<RectTransform>();
            var sorties = new List<RectTransform>();
            RectTransform support = null;
            bool largeur = false;
            foreach (Transform enfant in ecran)
            {
                var rt = enfant as RectTransform;
                if (rt == null || rt.anchorMin != topGauche || rt.anchorMax != topGauche) continue;
                // The panel created by `PanneauEcran` is identified by its name. It is resized
                // afterwards, never moved.
                if (rt.name == "Panneau de l'écran") { support = rt; continue; }
                // Exit buttons are set aside and placed under both columns at the end.
                if (EstUneSortie(rt)) { sorties.Add(rt); continue; }
                Vector3 avant;
                // On first sight, the position goes in x,y and the width in z. Every later call
                // restores from this record, so running the relayout twice does not shift things
                // twice.
                if (!_avantDeuxColonnes.TryGetValue(rt, out avant))
                {
                    avant = new Vector3(rt.anchoredPosition.x, rt.anchoredPosition.y, rt.sizeDelta.x);
                    _avantDeuxColonnes[rt] = avant;
                }
                rt.anchoredPosition = new Vector2(avant.x, avant.y);
                rt.sizeDelta = new Vector2(avant.z, rt.sizeDelta.y);
                // Inactive children are still restored to their original place but take no part in
                // the split.
                if (!rt.gameObject.activeSelf) continue;
                // One element nearly as wide as a column blocks the split. Example: with colonne
                // 872, a width of 860 exceeds 848, so the screen stays single-column.
                if (avant.z > colonne - 24f && avant.z > 200f) largeur = true;
                boites.Add(rt);
            }
            if (support != null)
            {
                Vector3 avant;
                if (!_avantDeuxColonnes.TryGetValue(support, out avant))
                {
                    // For the panel, the record holds its original width and height. The z slot
                    // repeats the width.
                    avant = new Vector3(support.sizeDelta.x, support.sizeDelta.y, support.sizeDelta.x);
                    _avantDeuxColonnes[support] = avant;
                }
                support.sizeDelta = new Vector2(avant.x, avant.y);
            }
            // Fewer than four visible elements is too few to be worth splitting.
            if (boites.Count < 4 || largeur) return;
            // Positions go negative downward, so sorting by descending y orders the elements from
            // top to bottom.
            boites.Sort((a, b) => b.anchoredPosition.y.CompareTo(a.anchoredPosition.y));
            float descente = 0f;
            // `descente` ends as the lowest bottom edge. Example: y −700 with height 300 gives
            // −1000.
            foreach (var rt in boites) descente = Mathf.Min(descente, rt.anchoredPosition.y - rt.sizeDelta.y);
            // The split happens only if content reaches further than 900 below the top.
            if (-descente <= 900f) return;
            // D'abord une coupure posée sur un filet (Etiquette) dans la moitié centrale de la
            // hauteur : le premier trouvé l'emporte.
            int coupure = -1;
            for (int i = 1; i < boites.Count; i++)
            {
                float y = boites[i].anchoredPosition.y;
                // Candidates must start between 25% and 75% of the depth. With descente −1000, y
                // must lie in [−750, −250]. An element carrying a "Filet de section" child, which
                // is a label built by `Etiquette`, wins outright.
                if (y <= descente * 0.25f && y >= descente * 0.75f && boites[i].Find("Filet de section") != null)
                { coupure = i; break; }
            }
            // Sinon : le passage des éléments entre les deux colonnes qui équilibre le
            // mieux les deux moitiés.
            if (coupure < 0)
            {
                float meilleur = float.MaxValue;
                for (int i = 1; i < boites.Count; i++)
                {
                    float y = boites[i].anchoredPosition.y;
                    if (y > descente * 0.25f || y < descente * 0.75f) continue;
                    // A cut is skipped where the previous element ends less than 4 above this one,
                    // so overlapping or touching rows are never split apart.
                    if (boites[i - 1].anchoredPosition.y - boites[i - 1].sizeDelta.y - y < 4f) continue;
                    float a = 0f, b = 0f;
                    for (int j = 0; j < boites.Count; j++)
                    {
                        // `bas` is an element's bottom measured from the top. Elements on the
                        // right are measured from the cut element's y, which gives their height
                        // once moved up.
                        float bas = -boites[j].anchoredPosition.y + boites[j].sizeDelta.y;
                        if (j < i) a = Mathf.Max(a, bas);
                        else b = Mathf.Max(b, bas + boites[i].anchoredPosition.y);
                    }
                    float grand = Mathf.Max(a, b);
                    // The cut that keeps the taller column shortest is kept.
                    if (grand < meilleur) { meilleur = grand; coupure = i; }
                }
            }
            // Still −1 means no candidate fell within the middle window.
            if (coupure <= 0) return;
            // La moitié de droite remonte à la hauteur du sommet de la colonne de gauche.
            float colonneTop = boites[0].anchoredPosition.y;
            float colonneBas = boites[coupure].anchoredPosition.y;
            float hauteurGauche = 0f, hauteurDroite = 0f;
            for (int i = 0; i < boites.Count; i++)
            {
                var rt = boites[i];
                // Right-hand elements shift by one column step and rise by colonneTop −
                // colonneBas. Example: a top at −320 and a cut at −800 lift them by 480.
                if (i >= coupure) rt.anchoredPosition = new Vector2(rt.anchoredPosition.x + colonne, rt.anchoredPosition.y - colonneBas + colonneTop);
                float bas = -rt.anchoredPosition.y + rt.sizeDelta.y;
                if (i < coupure) hauteurGauche = Mathf.Max(hauteurGauche, bas);
                else hauteurDroite = Mathf.Max(hauteurDroite, bas);
            }
            // La moitié de droite peut encore dépasser le pied du tapis : on compacte
            // ses espaces entre rangées, proportionnellement au dépassement.
            if (hauteurDroite > 900f)
            {
                var moitie = new List<List<RectTransform>>();
                for (int i = coupure; i < boites.Count; i++)
                {
                    // Elements whose y values differ by under 3 are treated as one row. Each row
                    // keeps its first element as the reference.
                    if (moitie.Count > 0 && Mathf.Abs(moitie[moitie.Count - 1][0].anchoredPosition.y - boites[i].anchoredPosition.y) < 3f)
                        moitie[moitie.Count - 1].Add(boites[i]);
                    else moitie.Add(new List<RectTransform> { boites[i] });
                }
                float depasse = hauteurDroite - 900f;
                float espaceTotal = 0f;
                var espace = new float[moitie.Count];
                for (int i = 1; i < moitie.Count; i++)
                {
                    float hauteurPrev = 0f;
                    foreach (var a in moitie[i - 1]) hauteurPrev = Mathf.Max(hauteurPrev, a.sizeDelta.y);
                    // A gap runs from the bottom of the previous row's tallest element to the top
                    // of this row.
                    espace[i] = moitie[i - 1][0].anchoredPosition.y - hauteurPrev - moitie[i][0].anchoredPosition.y;
                    // Only the part of each gap above 8 can be squeezed, so rows always keep at
                    // least 8 between them.
                    espaceTotal += Mathf.Max(0f, espace[i] - 8f);
                }
                // The squeeze fraction is the overflow over the squeezable total, capped at 1.
                // Example: 60 over 200 gives 0.3, so a gap of 40 becomes 40 − 32×0.3 = 30.4.
                float poids = espaceTotal > 1f ? Mathf.Clamp01(depasse / espaceTotal) : 0f;
                // Rows are restacked downward from the first right-hand row, which stays put,
                // while the right column's height is recomputed.
                float y = moitie[0][0].anchoredPosition.y;
                hauteurDroite = 0f;
                foreach (var a in moitie[0]) hauteurDroite = Mathf.Max(hauteurDroite, -a.anchoredPosition.y + a.sizeDelta.y);
                for (int i = 1; i < moitie.Count; i++)
                {
                    float hauteurPrev = 0f;
                    foreach (var a in moitie[i - 1]) hauteurPrev = Mathf.Max(hauteurPrev, a.sizeDelta.y);
                    float gap = espace[i] - Mathf.Max(0f, espace[i] - 8f) * poids;
                    y = y - hauteurPrev - gap;
                    foreach (var a in moitie[i])
                    {
                        a.anchoredPosition = new Vector2(a.anchoredPosition.x, y);
                        hauteurDroite = Mathf.Max(hauteurDroite, -y + a.sizeDelta.y);
                    }
                }
            }
            // The panel widens by one column, capped at Utile − 176. Its height covers the lower
            // column's bottom from the panel's own top, plus 40, and is at least 200.
            if (support != null)
                support.sizeDelta = new Vector2(Mathf.Min(support.sizeDelta.x + colonne, Utile - 176f), Mathf.Max(Mathf.Max(hauteurGauche, hauteurDroite) - -support.anchoredPosition.y + 40f, 200f));
            // Les sorties (RETOUR, FERMER) se rangent sous le bas des deux colonnes.
            float basGauche = Mathf.Max(hauteurGauche, hauteurDroite);
            // Exits form one row, 20 under the lowest column. Each step uses that button's own
            // width plus 16.
            for (int i = 0; i < sorties.Count; i++)
                sorties[i].anchoredPosition = new Vector2(112f + i * (sorties[i].sizeDelta.x + 16f), -basGauche - 20f);
            OublierAeration(ecran.transform);
        }

        /// <summary>
        /// A button counts as an exit when its label, searched in inactive children too, contains
        /// RETOUR or FERMER once upper-cased, in any case.
        /// </summary>
        private static bool EstUneSortie(RectTransform rt)
        {
            if (rt.GetComponent<Button>() == null) return false;
            var libelle = rt.GetComponentInChildren<Text>(true);
            if (libelle == null || string.IsNullOrEmpty(libelle.text)) return false;
            string texte = libelle.text.ToUpperInvariant();
            return texte.Contains("RETOUR") || texte.Contains("FERMER");
        }

        // ------------------------------------------------------------------ en ligne -------------------

        private void PanneauEcran(Transform parent, float largeur, float hauteur)
        {
            var feuille = Boite(parent, "Panneau de l'écran", Fond);
            // The name "Panneau de l'écran" is what `DeuxColonnesCouche` looks for to find the
            // panel it resizes.
            Placer(feuille.rectTransform, new Vector2(0f, 1f), new Vector2(88f, -286f), new Vector2(largeur, hauteur));
        }

        private Text Etiquette(Transform parent, string texte, float y)
        {
            var t = Texte(parent, texte, 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            // Labels are taller on touch screens. The gold rule below follows suit at −50 rather
            // than −28.
            Placer(t.rectTransform, new Vector2(0f, 1f), new Vector2(112f, y), new Vector2(700f, Ecran.Tactile ? 48f : 30f));
            // Filet d'or sous l'étiquette.
            var filet = Boite(t.transform, "Filet de section", new Color(Or.r, Or.g, Or.b, 0.45f));
            // The rule is decoration only and must not catch pointer hits meant for controls.
            filet.raycastTarget = false;
            Placer(filet.rectTransform, new Vector2(0f, 1f), new Vector2(0f, Ecran.Tactile ? -50f : -28f), new Vector2(56f, 3f));
            return t;
        }

        /// <summary>Rangée de grands chiffres, chacun avec son intitulé dessous.</summary>
        private void BandeauStats(Transform parent, float y, out Text[] valeurs, params string[] intitules)
        {
            valeurs = new Text[intitules.Length];
            // The band width is shared evenly. Max(1, …) avoids dividing by zero on an empty list.
            // Example: width 1200 with three captions gives a step of 400 and items 380 wide.
            float pas = BandeTelephone / Mathf.Max(1, intitules.Length);
            for (int i = 0; i < intitules.Length; i++)
            {
                float x = 112f + i * pas;
                var valeur = Texte(parent, "", 42, FontStyle.Bold, TextAnchor.LowerLeft, Or);
                valeur.font = Polices.Titre;
                Placer(valeur.rectTransform, new Vector2(0f, 1f), new Vector2(x, y), new Vector2(pas - 20f, 50f));
                var legende = Texte(parent, intitules[i], 16, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
                // Each caption sits 52 below its number, directly under the 50-high value box.
                Placer(legende.rectTransform, new Vector2(0f, 1f), new Vector2(x, y - 52f), new Vector2(pas - 20f, 24f));
                valeurs[i] = valeur;
            }
        }

        // -------------------------------------------------------------- saisie ---------------------

        /// <summary>Champ de saisie : un encadré et une ligne de texte, tenus par un ChampTexte.</summary>
        private ChampTexte Champ(Transform parent, Vector2 position, Vector2 taille, string valeur, string indication, int longueur, bool majuscules)
        {
            var fond = Boite(parent, "Champ " + indication, new Color(1f, 1f, 1f, 0.10f));
            Placer(fond.rectTransform, new Vector2(0f, 1f), position, taille);
            var texte = Texte(fond.transform, valeur, 30, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            Ancrer(texte.rectTransform, Vector2.zero, Vector2.one, new Vector2(22f, 0f), new Vector2(-16f, 0f));
            var champ = fond.gameObject.AddComponent<ChampTexte>();
            champ.texte = texte;
            champ.fond = fond;
            // A null starting value becomes an empty string.
            champ.Valeur = valeur ?? "";
            champ.Indication = indication;
            champ.LongueurMax = longueur;
            champ.Majuscules = majuscules;
            return champ;
        }

        /// <summary>Le pseudo saisi, et l'adresse du serveur en ligne ; faux sans pseudo.</summary>
        private bool Identite(out string pseudo, out string adresse)
        {
            pseudo = (_champPseudo.Valeur ?? "").Trim();
            // An empty or blank address falls back to `SessionEnLigne.AdresseInternet`. Otherwise
            // the trimmed entry is used.
            adresse = string.IsNullOrEmpty((_champAdresse.Valeur ?? "").Trim()) ? SessionEnLigne.AdresseInternet : _champAdresse.Valeur.Trim();
            // With an empty pseudo, the error goes into the online status, focus moves to the
            // pseudo field, and nothing is remembered.
            if (pseudo.Length == 0)
            {
                _statutEnLigne.text = "Choisissez d'abord un pseudo : c'est le nom que verront les autres joueurs.";
                _statutEnLigne.color = Rouge;
                _champPseudo.Activer();
                return false;
            }
            // Pseudo and address are remembered only after a non-empty pseudo has been checked.
            SessionEnLigne.PseudoMemorise = pseudo;
            SessionEnLigne.AdresseMemorisee = adresse;
            return true;
        }

        /// <summary>Cette session-là, ou une nouvelle si l'adresse, le pseudo ou la session
        ///   ont changé entre-temps.</summary>
        private SessionEnLigne Session(string pseudo, string adresse)
        {
            var s = SessionEnLigne.Instance;
            // The current session is reused unless it is missing or lost, targets another address
            // or pseudo, or is neither connected nor connecting.
            if (s == null || s.Perdue || s.Adresse != adresse || s.Pseudo != pseudo
                || (!s.Connecte && !s.ConnexionEnCours))
                s = SessionEnLigne.Ouvrir(pseudo, adresse);
            // The error is cleared on both paths, so a stale error from a reused session does not
            // linger.
            s.OublierErreur();
            return s;
        }

        /// <summary>Crée une réunion avec les options choisies.</summary>
        private void Creer(int nombre, bool privee)
        {
            if (!Identite(out var pseudo, out var adresse)) return;
            // The privacy choice is stored in `_reunionPrivee`. Night, equal-arms and warm-up
            // options come from the menu's current fields.
            _reunionPrivee = privee;
            Session(pseudo, adresse).Creer(nombre, _reunionDeNuit, _reunionPrivee, _reunionEgale, _reunionEchauffement);
        }

        /// <summary>Partie classée : les conditions d'abord, puis la recherche d'adversaires.</summary>
        private void PartieClassee()
        {
            // Until the terms are accepted, the terms screen is shown and no search begins.
            if (!Reglages.ConditionsAcceptees && _conditions != null) { Afficher(_conditions); return; }
            // The online screen is shown even on failure, so the pseudo error written there can be
            // seen.
            if (!Identite(out var pseudo, out var adresse)) { Afficher(_enLigne); return; }
            Afficher(_enLigne);
            _statutEnLigne.color = Or;
            _statutEnLigne.text = "Recherche d'adversaires pour une partie classée…";
            var s = Session(pseudo, adresse);
            s.OublierErreur();
            // Clearing the quick-race flag keeps `SuivreCourseRapide` from reacting to this ranked
            // search.
            _courseRapide = false;
            s.Classee();
        }

        /// <summary>Course rapide : rejoint n'importe quelle partie publique ouverte.</summary>
        private void CourseRapide()
        {
            if (!Identite(out var pseudo, out var adresse)) return;
            var s = Session(pseudo, adresse);
            s.OublierErreur();
            _statutEnLigne.text = "Recherche d'une partie publique…";
            _statutEnLigne.color = Or;
            // The timer restarts at zero. "*" asks to join any open public meeting.
            _courseRapide = true;
            _courseRapideDepuis = 0f;
            s.Rejoindre("*");
        }

        /// <summary>Suit la course rapide : elle s'arrête dès qu'un salon est trouvé ; sans
        ///   partie ouverte, on ouvre la sienne ; au bout de quinze secondes, on abandonne.</summary>
        private void SuivreCourseRapide()
        {
            if (!_courseRapide) return;
            SessionEnLigne s = SessionEnLigne.Instance;
            if (s == null) { _courseRapide = false; return; }
            if (s.Salon != null) { _courseRapide = false; return; }
            // Unscaled time keeps the 15-second limit running even if the time scale is changed.
            _courseRapideDepuis += Time.unscaledDeltaTime;
            // Aucune partie publique en attente : on ouvre tout de suite une réunion publique.
            if (s.Erreur != null && s.Erreur.Contains("Aucune réunion ouverte"))
            {
                _courseRapide = false;
                s.OublierErreur();
                _statutEnLigne.text = "Aucune partie en attente : la vôtre est ouverte, les autres peuvent la rejoindre.";
                _statutEnLigne.color = Or;
                Creer(_nombreCoursesChoisi, false);
                return;
            }
            // After 15 seconds the flag simply drops, and no status message is written.
            if (_courseRapideDepuis > 15f) _courseRapide = false;
        }

        /// <summary>Se joint à la réunion dont on détient le code.</summary>
        private void Rejoindre()
        {
            if (!Identite(out var pseudo, out var adresse)) return;
            // The code is trimmed and upper-cased, then must be exactly 5 characters long.
            string code = (_champCode.Valeur ?? "").Trim().ToUpperInvariant();
            if (code.Length != 5)
            {
                _statutEnLigne.text = "Entrez le code de la réunion : 5 caractères, donnés par celui qui l'a créée.";
                _statutEnLigne.color = Rouge;
                _champCode.Activer();
                return;
            }
            Session(pseudo, adresse).Rejoindre(code);
        }

        // ---------------------------------------------------------------- salon des engagés ---------

        /// <summary>Ouvre l'écurie pour choisir le cheval de la réunion ; le retour mène au salon.</summary>
        private void OuvrirEcuriePourReunion()
        {
            // The stable opens in meeting mode, and its back button returns to the lobby screen.
            _chevalPourReunion = true;
            _avantCourse = false;
            _ecranPrecedent = _salon;
            Afficher(_ecurie);
            MontrerCheval(Carriere.Donnees.cheval);
            RemplirEcurie();
        }

        /// <summary>Ouvre la tenue du driver pour la réunion en cours.</summary>
        private void OuvrirTenuePourReunion()
        {
            _tenuePourReunion = true;
            RemplirDriver();
            Onglet(false);
            Afficher(_driver);
        }

        private void MontrerMonChevalDeReunion(InfoSalon salon)
        {
            if (_salonCheval == null) return;
            // Equal arms is off when there is no lobby.
            bool armesEgales = salon != null && salon.ArmesEgales;
            var sessionCheval = SessionEnLigne.Instance;
            ChevalEcurie tire = sessionCheval != null ? sessionCheval.MonChevalTire : null;
            if (_titreCarteCheval != null)
                _titreCarteCheval.text = tire != null ? "VOTRE CHEVAL, TIRÉ AU SORT PAR LE SERVEUR" : "VOTRE CHEVAL ET VOTRE TENUE";
            // The profile font is smaller when a server-drawn horse is shown.
            _salonChevalProfil.fontSize = tire != null ? 17 : 22;
            if (tire != null)
            {
                // Le cheval du tirage, pas une race de la carrière solo.
                _salonCheval.text = tire.Nom;
                _salonChevalProfil.text = Catalogue.Fiche(tire);
            }
            else
            {
                var d = Carriere.Donnees;
                var sur = Carriere.Cheval(d.cheval);
                _salonCheval.text = armesEgales ? "Le même cheval pour tous" : Carriere.NomDuCheval(d.cheval);
                // With equal arms, a fixed explanation is shown. Otherwise a drawn stable horse
                // shows its level out of 100 and any other shows its profile, followed in both
                // cases by its best distance.
                _salonChevalProfil.text = armesEgales ? "Armes égales : tout le monde court sur le même cheval, seule la conduite compte."
                    : (d.cheval == Ecurie.IndexTirage ? "Tiré au sort  ·  niveau " + Ecurie.Niveau(sur) + " / 100" : sur.Profil) + "\nÀ son meilleur sur " + Metres(sur.DistancePreferee);
            }
            // Le cheval et la tenue ne se changent plus une fois la course lancée ou terminée.
            bool peutChanger = tire == null && salon != null && !armesEgales && salon.Etat != EtatReunion.Course && salon.Etat != EtatReunion.Terminee;
            // The horse can be changed only with no server-drawn horse, a lobby present, equal
            // arms off, and no race running or finished. Visibility is toggled only on change.
            if (_boutonChangerCheval.activeSelf != peutChanger) _boutonChangerCheval.SetActive(peutChanger);
            bool peutChangerTenue = salon != null && salon.Etat != EtatReunion.Course && salon.Etat != EtatReunion.Terminee;
            if (_boutonChangerTenue != null && _boutonChangerTenue.activeSelf != peutChangerTenue)
                _boutonChangerTenue.SetActive(peutChangerTenue);
            // Choix de la ferrure, seulement quand on est engagé dans le salon.
            var sessionFerrure = SessionEnLigne.Instance;
            // Horseshoe choice also requires the player to be engaged in the lobby.
            bool avecFerrure = peutChangerTenue && sessionFerrure != null && sessionFerrure.Moi != null;
            if (_ferrureReunionTitre != null)
            {
                // Without a drawn horse, the feet score shown is 60.
                double pieds = tire != null ? tire.Pieds : 60;
                _ferrureReunionTitre.gameObject.SetActive(avecFerrure);
                // The terrain index is clamped to 0–3 before it indexes the terrain names.
                _ferrureReunionTitre.text = "FERRURE  ·  TERRAIN "
                    + Ferrures.NomsTerrain[Mathf.Clamp(sessionFerrure != null ? sessionFerrure.TerrainProchain : 0, 0, 3)].ToUpperInvariant()
                    + "  ·  PIEDS " + ((int)pieds) + " / 100";
                int maFerrure = sessionFerrure != null ? sessionFerrure.MaFerrure : 0;
                for (int i = 0; i < _boutonsFerrureReunion.Length; i++)
                {
                    if (_boutonsFerrureReunion[i].activeSelf != avecFerrure) _boutonsFerrureReunion[i].SetActive(avecFerrure);
                    // Only the button whose index equals the current `MaFerrure` is marked
                    // selected.
                    Basculer(_boutonsFerrureReunion[i], maFerrure == i, Ferrures.BoutonsCourts[i], true);
                }
            }
        }

        /// <summary>Inverse l'état « prêt » du joueur dans la réunion.</summary>
        private void BasculerPret()
        {
            var s = SessionEnLigne.Instance;
            if (s == null) return;
            var moi = s.Moi;
            // With no entry for the player, this sends ready = true. Otherwise it sends the
            // opposite of the current state.
            s.Pret(moi == null || !moi.Pret);
        }
    }
}
