/*
 * Builds and fills three main-menu screens from the static state in CompteJoueur: the season pass,
 * the events leaderboard and the online terms. RemplirPass paints the pass header, the progress
 * gauge and a window of tier rows, and hands each reward tile to PoserTuilePass, which labels it
 * through Recompense. ConstruireEvenements creates the events widgets once and hides them.
 * OuvrirEvenements then records where RETOUR should lead, repaints from cached data, shows the
 * panel and starts a reload whose callback repaints again. Tab clicks change _evenementChoisi and
 * repaint at once, and the terms screen's accept button stores the acceptance before opening the
 * online screen.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using LanmeRex.Reseau;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>
        /// Maps known server error codes to French sentences. Any other string, null included,
        /// falls to the default and comes back unchanged, so an unknown code reaches the player as
        /// raw text.
        /// </summary>
        private static string Phrase(string erreur)
        {
            switch (erreur)
            {
                case "palier-pas-atteint": return "Ce palier n'est pas encore gagné : courez encore un peu.";
                case "deja-pris": return "Celui-là est déjà encaissé.";
                case "prestige-pas-ouvert": return "La voie prestige n'est pas ouverte.";
                default: return erreur;
            }
        }

        /// <summary>
        /// Only sets the status text and starts no purchase. When
        /// CompteJoueur.PassEncaissementOuvert is true it shows a pending message; otherwise it
        /// explains that the prestige track is not on sale.
        /// </summary>
        private void DemanderPrestige()
        {
            _passStatut.color = Or;
            _passStatut.text = CompteJoueur.PassEncaissementOuvert
                ? "Ouverture en cours…"
                : "La voie prestige n'est pas encore en vente : le paiement par l'App Store et Google Play n'est pas ouvert. Tout le reste du pass se gagne en courant.";
        }

        /// <summary>
        /// Reads a season tag whose first four characters are the year and whose characters 5 and 6
        /// are the month, with one separator in between. The season ends at midnight UTC on the
        /// first day of the following month.
        /// </summary>
        private static int JoursDeSaison(string saison)
        {
            // Empty or shorter tags, like tags that do not parse, give 0, which RemplirPass treats
            // as no countdown.
            if (string.IsNullOrEmpty(saison) || saison.Length < 7) return 0;
            int annee, mois;
            if (!int.TryParse(saison.Substring(0, 4), out annee)
                || !int.TryParse(saison.Substring(5, 2), out mois)) return 0;
            // AddMonths(1) carries December over into January of the next year.
            DateTime fin = new DateTime(annee, mois, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
            // Partial days round up, so 2.1 days left becomes 3, and a season already over clamps
            // to 0 instead of going negative.
            return Mathf.Max(0, (int)Math.Ceiling((fin - DateTime.UtcNow).TotalDays));
        }

        /// <summary>
        /// Returns early until the pass panel has been built. Without a pseudo, the header shows a
        /// generic line, the gauge background and tier rows are hidden, and the help text invites
        /// the player to create an account.
        /// </summary>
        private void RemplirPass()
        {
            if (_pass == null) return;
            bool pseudo = CompteJoueur.APseudo;
            _passTitre.text = pseudo
                ? "PALIER " + CompteJoueur.PassPalier + " / " + CompteJoueur.PassPaliers
                : "TRENTE PALIERS PAR SAISON";
            int jours = JoursDeSaison(CompteJoueur.PassSaison);
            // Zero days leaves the label empty rather than printing a zero countdown.
            _passSaison.text = jours > 0 ? "il reste " + jours + (jours > 1 ? " jours" : " jour") : "";
            _passPrestigeTexte.text = CompteJoueur.PassPrestige ? "PRESTIGE OUVERT" : "PRESTIGE FERMÉ";
            _passPrestigeTexte.color = CompteJoueur.PassPrestige ? Sombre : Pale;
            _passPastillePrestige.color = CompteJoueur.PassPrestige
                ? Or : new Color(1f, 1f, 1f, 0.06f);

            // Fill fraction of the gauge: 250 of 1000 points inside the current tier gives 0.25.
            // When the last tier is reached, or the points per tier are 0, the gauge is full,
            // which also avoids dividing by zero.
            float part = CompteJoueur.PassXpParPalier > 0 && CompteJoueur.PassPalier < CompteJoueur.PassPaliers
                ? Mathf.Clamp01(CompteJoueur.PassDansLePalier / (float)CompteJoueur.PassXpParPalier)
                : 1f;
            _passJauge.anchorMax = new Vector2(part, 1f);
            _passJaugeFond.gameObject.SetActive(pseudo);
            if (_passRondProchain != null) _passRondProchain.SetActive(pseudo);
            // Min caps the next-tier label at the last tier, so a finished 30/30 pass reads PALIER
            // 30 and not 31.
            _passProchain.text = pseudo
                ? "PALIER " + Mathf.Min(CompteJoueur.PassPaliers, CompteJoueur.PassPalier + 1)
                : "";
            _passAvancement.text = !pseudo
                ? "Créez votre compte depuis MON PROFIL : le pass suit vos courses."
                : CompteJoueur.PassPalier >= CompteJoueur.PassPaliers
                    ? "Pass terminé pour la saison.   ·   " + CompteJoueur.Jetons + " jetons en poche"
                    : CompteJoueur.PassDansLePalier + " / " + CompteJoueur.PassXpParPalier
                      + " points avant le palier suivant   ·   " + CompteJoueur.Jetons + " jetons";

            List<CompteJoueur.PalierPass> paliers = CompteJoueur.PassListe;
            // Rows form a sliding window: row i shows list entry _premierPalierMontre + i. Rows
            // past the end of the list are hidden, and so is every row when there is no pseudo.
            for (int i = 0; i < _lignesPass.Length; i++)
            {
                int idx = _premierPalierMontre + i;
                bool visible = pseudo && idx < paliers.Count;
                _tuilesLibrePass[i].SetActive(visible);
                _tuilesPrestigePass[i].SetActive(visible);
                _rondsPass[i].gameObject.SetActive(visible);
                if (!visible)
                {
                    // 0 marks a row that currently shows no tier; otherwise the entry holds that
                    // row's tier number.
                    _paliersMontres[i] = 0;
                    continue;
                }
                CompteJoueur.PalierPass palier = paliers[idx];
                _paliersMontres[i] = palier.Palier;
                _numerosPass[i].text = palier.Palier.ToString();
                _numerosPass[i].color = palier.Atteint ? Sombre : Pale;
                _rondsPass[i].color = palier.Atteint ? Or : new Color(1f, 1f, 1f, 0.08f);
                PoserTuilePass(_tuilesLibrePass[i], _textesLibrePass[i], palier.Libre, palier.Atteint, true);
                // A prestige tile counts as claimable only when its tier is reached and prestige
                // is open, so a reached tier still shows a dimmed prestige reward while the track
                // is closed.
                PoserTuilePass(_tuilesPrestigePass[i], _textesPrestigePass[i], palier.Prestige,
                    palier.Atteint && CompteJoueur.PassPrestige, false);
            }
            // The prestige button is offered only to account holders who do not have prestige yet.
            if (_boutonPrestige != null) _boutonPrestige.SetActive(pseudo && !CompteJoueur.PassPrestige);
        }

        /// <summary>Encaissée, atteinte (à prendre), à venir ou verrouillée prestige.</summary>
        private void PoserTuilePass(GameObject tuile, Text texte, CompteJoueur.DonPass don, bool possible, bool libre)
        {
            // The Image may be missing; the text is still written and only the background tint is
            // skipped.
            Image fond = tuile.GetComponent<Image>();
            string recompense = Recompense(don);
            // A reward already taken wins over every other state: it gets a check mark and a faint
            // background whether or not it is reachable.
            if (don.Pris)
            {
                texte.text = "✔   " + recompense;
                texte.color = Pale;
                if (fond != null) fond.color = new Color(1f, 1f, 1f, 0.05f);
                return;
            }
            texte.text = recompense;
            texte.color = possible ? Sombre : Pale;
            // Claimable free tiles turn green and claimable prestige tiles gold; rewards not yet
            // reachable stay almost transparent.
            if (fond != null)
                fond.color = possible
                    ? (libre ? new Color(0.45f, 0.72f, 0.49f, 0.95f) : Or)
                    : new Color(1f, 1f, 1f, 0.06f);
        }

        /// <summary>
        /// Joins the non-zero coins, the non-zero tokens and an item flag, adding a separator only
        /// after something already written. 50 coins and 2 tokens give "50 pièces  ·  2 jetons",
        /// and a reward with nothing in it shows a dash.
        /// </summary>
        private static string Recompense(CompteJoueur.DonPass don)
        {
            StringBuilder bilan = new StringBuilder();
            if (don.Pieces > 0) bilan.Append(don.Pieces).Append(" pièces");
            if (don.Jetons > 0)
            {
                if (bilan.Length > 0) bilan.Append("  ·  ");
                bilan.Append(don.Jetons).Append(" jetons");
            }
            // Article's Length is read directly, so Article must be non-null here; an empty string
            // means no item.
            if (don.Article.Length > 0)
            {
                if (bilan.Length > 0) bilan.Append("  ·  ");
                bilan.Append("un article");
            }
            return bilan.Length > 0 ? bilan.ToString() : "—";
        }

        /// <summary>
        /// Creates the events panel once: a row of tabs, a title, a description, the player's own
        /// standing and a fixed pool of leaderboard rows, then hides the whole panel.
        /// </summary>
        private void ConstruireEvenements(Transform racine)
        {
            _evenements = Groupe(racine, "Les événements");
            Transform t = _evenements.transform;
            PanneauEcran(t, 1060, 650);
            Etiquette(t, "ÉVÉNEMENTS", -300);
            for (int i = 0; i < _ongletsEvenement.Length; i++)
            {
                // The copy gives each delegate its own index. The for-loop variable is a single
                // shared variable, so capturing i directly would make every tab select the value i
                // has after the loop.
                int index = i;
                // Tabs sit 460 units apart from x = 112, so the second tab starts at 572.
                _ongletsEvenement[i] = Bouton(t, "", new Vector2(112 + i * 460, -344),
                    false, delegate { _evenementChoisi = index; RemplirEvenements(); },
                    new Vector2(446, 58), 20);
            }
            _evenementTitre = Texte(t, "", 34, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _evenementTitre.font = Polices.Titre;
            Placer(_evenementTitre.rectTransform, new Vector2(0f, 1f), new Vector2(112, -418), new Vector2(LargeLigne, 44));
            _evenementTexte = Texte(t, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _evenementTexte.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_evenementTexte.rectTransform, new Vector2(0f, 1f), new Vector2(112, -464), new Vector2(LargeLigne, 46));
            _evenementMoi = Texte(t, "", 22, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
            Placer(_evenementMoi.rectTransform, new Vector2(0f, 1f), new Vector2(112, -512), new Vector2(LargeLigne, 32));

            // Each row sits 46 units below the previous one, starting at y = -552, so the third
            // row is at -644. Rows stay hidden until RemplirEvenements fills them.
            for (int i = 0; i < _lignesEvenement.Length; i++)
            {
                Image ligne = Boite(t, "Ligne d'événement", new Color(1f, 1f, 1f, 0.05f));
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(112, -552 - i * 46), new Vector2(LargeLigne, 42));
                _rangsEvenement[i] = Texte(ligne.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleRight, Encre);
                Placer(_rangsEvenement[i].rectTransform, new Vector2(0f, 1f), new Vector2(0, -2), new Vector2(72, 38));
                _pseudosEvenement[i] = Texte(ligne.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
                Placer(_pseudosEvenement[i].rectTransform, new Vector2(0f, 1f), new Vector2(92, -2), new Vector2(480, 38));
                _pointsEvenement[i] = Texte(ligne.transform, "", 21, FontStyle.Bold, TextAnchor.MiddleRight, Or);
                Placer(_pointsEvenement[i].rectTransform, new Vector2(0f, 1f), new Vector2(600, -2), new Vector2(180, 38));
                _coursesEvenement[i] = Texte(ligne.transform, "", 19, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
                Placer(_coursesEvenement[i].rectTransform, new Vector2(0f, 1f), new Vector2(800, -2), new Vector2(180, 38));
                _lignesEvenement[i] = ligne.gameObject;
                ligne.gameObject.SetActive(false);
            }
            // The status line takes the same spot as the first row; RemplirEvenements shows it
            // only when there are no rows, so the two never overlap.
            _evenementStatut = Texte(t, "", 20, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _evenementStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_evenementStatut.rectTransform, new Vector2(0f, 1f), new Vector2(112, -552), new Vector2(LargeLigne, 70));
            Bouton(t, "RETOUR", new Vector2(112, -952), false,
                delegate { Afficher(_retourDepuisEvenements != null ? _retourDepuisEvenements : _accueil); },
                new Vector2(260, 70), 28);
            // On touch screens the refresh button moves lower and takes the finger-sized height.
            Bouton(t, "ACTUALISER", new Vector2(392, Ecran.Tactile ? -1086 : -952), false, ChargerEvenements,
                new Vector2(280, Ecran.Tactile ? HauteurAuDoigt : 70), 24);
            _evenements.SetActive(false);
        }

        /// <summary>
        /// The return target is stored first so RETOUR works as soon as the panel appears. Cached
        /// data is painted before the panel shows, then the reload refreshes it.
        /// </summary>
        private void OuvrirEvenements(GameObject retour)
        {
            _retourDepuisEvenements = retour;
            RemplirEvenements();
            Afficher(_evenements);
            ChargerEvenements();
        }

        /// <summary>
        /// Runs the loader through CompteJoueur.Lancer; the callback gets null on success or an
        /// error text.
        /// </summary>
        private void ChargerEvenements()
        {
            CompteJoueur.Lancer(CompteJoueur.ChargerEvenements(delegate(string erreur)
            {
                // A load error is written to the status line after the refill, so the empty-state
                // text cannot overwrite it. It stays visible only when no row is, because a filled
                // list hides the status.
                RemplirEvenements();
                if (erreur != null) _evenementStatut.text = erreur;
            }));
        }

        /// <summary>
        /// Returns early until the panel has been built. Tabs exist only for events in the list,
        /// and the chosen one is tinted gold.
        /// </summary>
        private void RemplirEvenements()
        {
            if (_evenements == null) return;
            List<CompteJoueur.Evenement> evenements = CompteJoueur.Evenements;
            for (int i = 0; i < _ongletsEvenement.Length; i++)
            {
                bool visible = i < evenements.Count;
                _ongletsEvenement[i].SetActive(visible);
                if (!visible) continue;
                bool choisi = i == _evenementChoisi;
                Image fond = _ongletsEvenement[i].GetComponent<Image>();
                if (fond != null) fond.color = choisi ? new Color(Or.r, Or.g, Or.b, 0.16f) : new Color(1f, 1f, 1f, 0.04f);
                Text nom = _ongletsEvenement[i].GetComponentInChildren<Text>();
                if (nom != null) { nom.text = evenements[i].Nom; nom.color = choisi ? Or : Pale; }
            }
            // If the list has shrunk below the selected index, the selection falls back to the
            // first event; an empty list leaves courant null and shows the no-event title.
            if (_evenementChoisi >= evenements.Count) _evenementChoisi = 0;
            CompteJoueur.Evenement courant = _evenementChoisi < evenements.Count ? evenements[_evenementChoisi] : null;
            _evenementTitre.text = courant != null ? courant.Nom : "Aucun événement en cours";
            _evenementTexte.text = courant != null ? courant.Explication : "";
            // MonRang 0 means the player has not scored yet. Rank 1 takes the "er" suffix and
            // every other rank takes "e", as in "3e".
            _evenementMoi.text = courant == null ? "" : !CompteJoueur.APseudo
                ? "Créez votre compte pour y figurer."
                : courant.MonRang > 0
                    ? "Vous êtes " + courant.MonRang + (courant.MonRang == 1 ? "er" : "e") + " avec " + courant.MesPoints + " points"
                    : "Vous n'avez pas encore marqué : courez une réunion publique.";
            for (int i = 0; i < _lignesEvenement.Length; i++)
            {
                bool visible = courant != null && i < courant.Lignes.Count;
                _lignesEvenement[i].SetActive(visible);
                if (!visible) continue;
                CompteJoueur.LigneEvenement ligne = courant.Lignes[i];
                // Highlights the player's own row; the Id > 0 test keeps a player without an id
                // from matching a row whose Joueur is 0.
                bool moi = CompteJoueur.Id > 0 && ligne.Joueur == CompteJoueur.Id;
                _rangsEvenement[i].text = ligne.Rang.ToString();
                _pseudosEvenement[i].text = ligne.Pseudo;
                _pointsEvenement[i].text = ligne.Points + " pts";
                _coursesEvenement[i].text = ligne.Courses + (ligne.Courses > 1 ? " courses" : " course");
                Image fond = _lignesEvenement[i].GetComponent<Image>();
                if (fond != null) fond.color = moi ? Or : new Color(1f, 1f, 1f, 0.05f);
                _rangsEvenement[i].color = moi ? Sombre : Encre;
                _pseudosEvenement[i].color = moi ? Sombre : Encre;
                _pointsEvenement[i].color = moi ? Sombre : Or;
                _coursesEvenement[i].color = moi ? new Color(0.12f, 0.12f, 0.08f) : Pale;
            }
            // The status line shows only when there is no event or no row, which is why a load
            // error stays visible only in that case.
            bool vide = courant == null || courant.Lignes.Count == 0;
            _evenementStatut.gameObject.SetActive(vide);
            if (vide) _evenementStatut.text = "Personne n'a encore marqué. Les points se gagnent en réunion publique : le championnat compte les places, le défi de la semaine sa propre règle.";
        }

        /// <summary>
        /// Builds the terms screen. J'ACCEPTE sets Reglages.ConditionsAcceptees before switching to
        /// the online screen, and the second button opens the full terms page in the system
        /// browser.
        /// </summary>
        private void ConstruireConditions(Transform racine)
        {
            _conditions = Groupe(racine, "Conditions d'utilisation");
            Transform t = _conditions.transform;
            Etiquette(t, "AVANT DE JOUER EN LIGNE", -320);
            Text texte = Texte(t,
                "Les réunions en ligne réunissent de vrais joueurs. En continuant, vous acceptez les conditions d'utilisation :\n\n"
                + "•  un pseudo correct : pas votre nom complet, rien d'insultant ;\n"
                + "•  du respect dans le chat : ni insulte, ni harcèlement, ni propos haineux, ni information personnelle ;\n"
                + "•  pas de triche ni de programme automatique.\n\n"
                + "Un joueur vous dérange ? En course, CHAT, puis MASQUER ou SIGNALER. Les signalements sont lus, et un joueur peut être exclu. Le chat se coupe dans PARAMÈTRES.",
                24, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            texte.horizontalOverflow = HorizontalWrapMode.Wrap;
            texte.lineSpacing = 1.1f;
            // On touch screens the text takes the full line width and a taller box, and both
            // action buttons move down to -1320 to clear it.
            Placer(texte.rectTransform, new Vector2(0f, 1f), new Vector2(112, -370),
                new Vector2(Ecran.Tactile ? LargeLigne : 700, Ecran.Tactile ? 900 : 420));
            Bouton(t, "J'ACCEPTE", new Vector2(110, Ecran.Tactile ? -1320 : -800), true, delegate
            {
                Reglages.ConditionsAcceptees = true;
                Afficher(_enLigne);
            }, new Vector2(320, 70), 28);
            Bouton(t, "LIRE LES CONDITIONS", new Vector2(450, Ecran.Tactile ? -1320 : -800), false, delegate
            {
                Application.OpenURL("https://editeur.example/conditions.html");
            }, new Vector2(360, 70), 22);
            // RETOUR keeps the same y = -890 position on both layouts and always leads to the home
            // screen.
            Bouton(t, "RETOUR", new Vector2(110, -890), false, delegate { Afficher(_accueil); }, new Vector2(260, 70), 28);
        }
    }
}
