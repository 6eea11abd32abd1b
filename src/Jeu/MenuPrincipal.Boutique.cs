/*
 * Builds and drives part of the main menu: settings rows, the online lobby panel and the shop, and
 * keeps the local career in step with the player account. Each settings row registers a refresh
 * closure in _rafraichirParametres, and RemplirParametres replays them so every label shows its
 * current value. Shop buttons go through AcheterLigne to AcheterAuService. Without an account that
 * call changes Carriere directly; with one it sends a request whose callback runs MiroirBoutique,
 * which copies the account's coins, items and training into Carriere and redraws the shop.
 * ChargerBoutique loads shop and ad state, uploading existing local progress once before the first
 * mirror.
 */
using System.Collections.Generic;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        /// <summary>
        /// Places a bold, left-aligned label at height y. It is 520 wide on touch screens and 340
        /// otherwise, and 92 high on touch portrait, 80 on touch landscape and 58 on desktop.
        /// </summary>
        private void NomDuReglage(Transform parent, string nom, float y)
        {
            Placer(Texte(parent, nom, 27, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform,
                new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(Ecran.Tactile ? 520f : 340f, Ecran.Tactile ? (Ecran.Portrait ? 92f : 80f) : 58f));
        }

        /// <summary>
        /// Builds a volume row with a label, a percentage readout and − / + buttons that step in
        /// tenths. y is passed by ref and lowered after the row, so successive calls stack rows
        /// downward.
        /// </summary>
        private void Volume(Transform parent, string nom, ref float y, System.Func<float> lire, System.Action<float> ecrire)
        {
            NomDuReglage(parent, nom, y);
            var tactile = Ecran.Tactile;
            var valeur = Texte(parent, "", 30, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            Placer(valeur.rectTransform, new Vector2(0f, 1f), new Vector2(tactile ? 690f : 432f, y), new Vector2(200f, tactile ? (Ecran.Portrait ? 92f : 80f) : 58f));
            // Example: a reader returning 0.72 displays "72 %".
            System.Action rafraichir = () => valeur.text = Mathf.RoundToInt(lire() * 100f) + " %";
            var tailleVolume = tactile ? new Vector2(HauteurAuDoigt, Ecran.Portrait ? 92f : 80f) : new Vector2(70f, 58f);
            Bouton(parent, "−", new Vector2(tactile ? 570f : 356f, y), false, () =>
            {
                // The value is rounded to the nearest tenth before stepping, so an off-grid value
                // snaps onto the grid. For example, 0.72 gives Round(7.2) = 7, then 6 / 10 = 0.6.
                // At 0, the result −0.1 is clamped back to 0.
                ecrire(Mathf.Clamp01((Mathf.Round(lire() * 10f) - 1f) / 10f));
                rafraichir();
            }, tailleVolume, 36);
            Bouton(parent, "+", new Vector2(tactile ? 900f : 640f, y), false, () =>
            {
                // Example: 0.72 becomes 8 / 10 = 0.8. At 1.0 the result 1.1 is clamped to 1.
                ecrire(Mathf.Clamp01((Mathf.Round(lire() * 10f) + 1f) / 10f));
                rafraichir();
            }, tailleVolume, 36);
            // The readout starts empty. It gets its text only when this closure runs, either from
            // a button press or from RemplirParametres.
            _rafraichirParametres.Add(rafraichir);
            // The row step is 112 on touch portrait, HauteurAuDoigt on touch landscape and 80 on
            // desktop.
            y -= Ecran.Tactile ? (Ecran.Portrait ? 112f : HauteurAuDoigt) : 80f;
        }

        /// <summary>
        /// Builds a cyclic selector whose stored value is an index into options. The arrows wrap
        /// around at both ends.
        /// </summary>
        private void Choix(Transform parent, string nom, ref float y, string[] options, System.Func<int> lire, System.Action<int> ecrire)
        {
            NomDuReglage(parent, nom, y);
            var tactile = Ecran.Tactile;
            var valeur = Texte(parent, "", 26, FontStyle.Bold, TextAnchor.MiddleCenter, Or);
            valeur.font = Polices.Titre;
            Placer(valeur.rectTransform, new Vector2(0f, 1f), new Vector2(tactile ? 676f : 432f, y), new Vector2(tactile ? 228f : 206f, tactile ? (Ecran.Portrait ? 92f : 80f) : 58f));
            // The clamp keeps an out-of-range stored index from throwing; the display falls back
            // to the first or last option.
            System.Action rafraichir = () => valeur.text = options[Mathf.Clamp(lire(), 0, options.Length - 1)];
            int n = options.Length;
            var tailleBascule = tactile ? new Vector2(HauteurAuDoigt, Ecran.Portrait ? 92f : 80f) : new Vector2(70f, 58f);
            Bouton(parent, "‹", new Vector2(tactile ? 570f : 356f, y), false, () =>
            {
                // Adding n before the second modulo keeps the result non-negative, because C# %
                // keeps the sign of the dividend. With n = 3 and index 0, (−1 % 3 + 3) % 3 = 2,
                // which wraps to the last option.
                ecrire(((lire() - 1) % n + n) % n);
                rafraichir();
            }, tailleBascule, PlancherDuDoigt);
            Bouton(parent, "›", new Vector2(tactile ? 900f : 640f, y), false, () =>
            {
                // From the last index n − 1 this wraps back to 0.
                ecrire((lire() + 1) % n);
                rafraichir();
            }, tailleBascule, PlancherDuDoigt);
            _rafraichirParametres.Add(rafraichir);
            y -= Ecran.Tactile ? 72f : 80f;
        }

        /// <summary>
        /// Runs every registered refresh closure, so each row shows whatever its reader returns
        /// now.
        /// </summary>
        private void RemplirParametres()
        {
            foreach (var rafraichir in _rafraichirParametres) rafraichir();
        }

        /// <summary>
        /// Saves the horse name from the input field, or does nothing if the field was never built.
        /// Blank or whitespace-only input is replaced by the default name before the career is
        /// saved.
        /// </summary>
        private void EnregistrerCheval()
        {
            if (_champCheval == null) return;
            string texte = (_champCheval.Valeur ?? "").Trim();
            if (texte.Length == 0) texte = "Paddock King";
            Carriere.Donnees.nomCheval = texte; Carriere.Enregistrer();
        }

        /// <summary>
        /// Builds the online lobby panel. It holds the room code with a copy button, a detail line,
        /// the player list, a horse card with shoeing buttons, and the ready, launch, invite and
        /// quit buttons. Most texts start empty and are kept in fields so they can be filled later.
        /// </summary>
        private void ConstruireSalon(Transform racine)
        {
            _salon = Groupe(racine, "Salon de la réunion");
            var p = _salon.transform;
            _salonCode = Texte(p, "", 64, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _salonCode.font = Polices.Titre;
            Placer(_salonCode.rectTransform, new Vector2(0f, 1f), new Vector2(260f, -300f), new Vector2(740f, 80f));
            // The copy happens only when a session with a room exists; otherwise the click changes
            // nothing, including the help line.
            Bouton(p, "COPIER LE CODE", new Vector2(BandeTelephone, -306f), false, () =>
            {
                var s = SessionEnLigne.Instance;
                if (s != null && s.Salon != null)
                {
                    GUIUtility.systemCopyBuffer = s.Salon.Code;
                    _salonAide.text = "Code copié : collez-le dans un message à vos amis.";
                }
            }, new Vector2(300f, 64f), 24);
            _salonDetail = Texte(p, "", 24, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            Placer(_salonDetail.rectTransform, new Vector2(0f, 1f), new Vector2(262f, -388f), new Vector2(1300f, 36f));

            var liste = Boite(p, "Joueurs", Fond);
            Placer(liste.rectTransform, new Vector2(0f, 1f), new Vector2(260f, -440f), new Vector2(700f, 330f));
            _salonJoueurs = Texte(liste.transform, "", 26, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _salonJoueurs.lineSpacing = 1.1f;
            Placer(_salonJoueurs.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -20f), new Vector2(650f, 300f));

            var cheval = Boite(p, "Mon cheval", Fond);
            _carteCheval = cheval.gameObject;
            Placer(cheval.rectTransform, new Vector2(0f, 1f), new Vector2(BandeTelephone, -440f), new Vector2(560f, 392f));
            _titreCarteCheval = Texte(cheval.transform, "VOTRE CHEVAL ET VOTRE TENUE", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            Placer(_titreCarteCheval.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -22f), new Vector2(500f, 30f));
            _salonCheval = Texte(cheval.transform, "", PlancherDuDoigt, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
            Placer(_salonCheval.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -60f), new Vector2(510f, 52f));
            _salonChevalProfil = Texte(cheval.transform, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            _salonChevalProfil.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_salonChevalProfil.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -122f), new Vector2(510f, 96f));
            _ferrureReunionTitre = Texte(cheval.transform, "", 17, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_ferrureReunionTitre.rectTransform, new Vector2(0f, 1f), new Vector2(28f, -224f), new Vector2(510f, 24f));
            // Adds one button per slot of _boutonsFerrureReunion. Each is labelled from
            // Ferrures.BoutonsCourts at the same index and placed 128 units to the right of the
            // previous one.
            for (int i = 0; i < _boutonsFerrureReunion.Length; i++)
            {
                // The for variable is shared across iterations, so closures capturing it directly
                // would all see its final value. This per-iteration copy gives each button its own
                // index.
                int paire = i;
                _boutonsFerrureReunion[i] = Bouton(cheval.transform, Ferrures.BoutonsCourts[i],
                    new Vector2(28f + i * 128f, -252f), false, () =>
                    {
                        var session = SessionEnLigne.Instance;
                        if (session != null) session.ChoisirFerrure(paire);
                    }, new Vector2(122f, 46f), 15);
            }
            _boutonChangerCheval = Bouton(cheval.transform, "MON CHEVAL", new Vector2(28f, -312f), true, OuvrirEcuriePourReunion, new Vector2(250f, 62f), 26);
            _boutonChangerTenue = Bouton(cheval.transform, "MA TENUE", new Vector2(290f, -312f), true, OuvrirTenuePourReunion, new Vector2(240f, 62f), 26);

            _salonAide = Texte(p, "", 21, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            Placer(_salonAide.rectTransform, new Vector2(0f, 1f), new Vector2(262f, -782f), new Vector2(760f, 30f));
            _boutonPret = Bouton(p, "JE SUIS PRÊT", new Vector2(260f, -820f), true, BasculerPret, new Vector2(330f, 70f), 28);
            // The button's label Text is kept in a field so its wording can be updated later
            // without searching again.
            _textePret = _boutonPret.GetComponentInChildren<Text>();
            _boutonLancer = Bouton(p, "LANCER LA RÉUNION", new Vector2(610f, -820f), true, () =>
            {
                var s = SessionEnLigne.Instance;
                if (s != null) s.Lancer();
            }, new Vector2(350f, 70f), 28);
            _texteLancer = _boutonLancer.GetComponentInChildren<Text>();
            _salonStatut = Texte(p, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Rouge);
            Placer(_salonStatut.rectTransform, new Vector2(0f, 1f), new Vector2(262f, -900f), new Vector2(760f, 30f));
            Bouton(p, "INVITER DES AMIS", new Vector2(BandeTelephone, -820f), false, () => OuvrirAmis(_salon), new Vector2(330f, 70f), 26);
            // The session is closed before the online screen is shown again.
            Bouton(p, "QUITTER LA RÉUNION", new Vector2(260f, -940f), false, () =>
            {
                SessionEnLigne.Fermer();
                Afficher(_enLigne);
            }, new Vector2(350f, 62f), 26);
        }

        /// <summary>
        /// Builds the shop screen: the coin count, a token line, one tab per family, a fixed pool
        /// of article rows, and the token-exchange and ad buttons. Each row's name, details and buy
        /// button are stored in parallel arrays indexed by row. All rows start inactive.
        /// </summary>
        private void ConstruireBoutique(Transform racine)
        {
            _boutique = Groupe(racine, "Boutique");
            var p = _boutique.transform;
            PanneauEcran(p, 1060f, Ecran.Tactile ? 1030f : 800f);
            Etiquette(p, "BOUTIQUE", -300f);

            var piece = Boite(p, "Pièce", Color.white);
            piece.sprite = Emojis.Piece;
            piece.type = Image.Type.Simple;
            piece.raycastTarget = false;
            Placer(piece.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -372f : -340f), new Vector2(46f, 46f));
            _boutiquePieces = Texte(p, "", 34, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _boutiquePieces.font = Polices.Titre;
            Placer(_boutiquePieces.rectTransform, new Vector2(0f, 1f), new Vector2(168f, Ecran.Tactile ? -370f : -338f), new Vector2(460f, Ecran.Tactile ? 60f : 50f));
            _boutiqueJetons = Texte(p, "", 19, FontStyle.Bold, TextAnchor.MiddleRight, Pale);
            Placer(_boutiqueJetons.rectTransform, new Vector2(0f, 1f), new Vector2(632f, Ecran.Tactile ? -370f : -338f),
                new Vector2(Ecran.Tactile ? 540f : 480f, Ecran.Tactile ? HauteurAuDoigt : 50f));

            for (int i = 0; i < _ongletsBoutique.Length; i++)
            {
                int k = i;
                var paysage = Ecran.Tactile && !Ecran.Portrait;
                // Touch screens use the short family labels. Touch landscape packs the tabs
                // tighter (212 apart, 200 wide) than other layouts (252 apart, 240 wide).
                _ongletsBoutique[i] = Bouton(p, Ecran.Tactile ? FamillesCourtes[i] : FamillesBoutique[i],
                    new Vector2(112f + i * (paysage ? 212f : 252f), Ecran.Tactile ? -456f : -400f), false, () =>
                    {
                        // A tab press records the family index and redraws the shop.
                        _familleBoutique = k;
                        RemplirBoutique();
                    }, new Vector2(paysage ? 200f : 240f, 54f), 18);
            }

            for (int i = 0; i < _lignesBoutique.Length; i++)
            {
                int k = i;
                var ligne = Boite(p, "Article", new Color(1f, 1f, 1f, 0.05f));
                // Row i sits below the tabs at a fixed pitch of 160 on touch and 74 otherwise. For
                // example, desktop row 2 starts at −466 − 2 × 74 = −614.
                Placer(ligne.rectTransform, new Vector2(0f, 1f), new Vector2(112f, (Ecran.Tactile ? -496f : -466f) - i * (Ecran.Tactile ? 160f : 74f)),
                    new Vector2(LargeLigne, Ecran.Tactile ? 152f : 68f));
                _nomsBoutique[i] = Texte(ligne.transform, "", 21, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
                Placer(_nomsBoutique[i].rectTransform, new Vector2(0f, 1f), new Vector2(18f, -12f),
                    new Vector2(Ecran.Tactile ? 700f : 740f, Ecran.Tactile ? 48f : MargePortrait));
                _detailsBoutique[i] = Texte(ligne.transform, "", 17, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
                _detailsBoutique[i].horizontalOverflow = HorizontalWrapMode.Wrap;
                Placer(_detailsBoutique[i].rectTransform, new Vector2(0f, 1f), new Vector2(18f, Ecran.Tactile ? -68f : -38f),
                    new Vector2(Ecran.Tactile ? 700f : 740f, Ecran.Tactile ? 78f : 34f));
                // The buy button passes its row index; AcheterLigne then looks the article up
                // through _codesBoutique[k].
                _boutonsBoutique[i] = Bouton(ligne.transform, "", new Vector2(Ecran.Tactile ? 744f : 778f, Ecran.Tactile ? -18f : -8f), true, () => AcheterLigne(k), new Vector2(Ecran.Tactile ? 238f : 204f, Ecran.Tactile ? 88f : 58f), 18);
                _lignesBoutique[i] = ligne.gameObject;
                ligne.gameObject.SetActive(false);
            }

            _boutonChanger = Bouton(p, "", new Vector2(112f, Ecran.Tactile ? -1000f : -862f), false, ChangerDesJetons, new Vector2(Ecran.Tactile ? 540f : 420f, Ecran.Tactile ? HauteurAuDoigt : 62f), 19);
            _boutonPub = Bouton(p, "", new Vector2(Ecran.Tactile ? 672f : 552f, Ecran.Tactile ? -1000f : -866f), false, RegarderUneReclame, new Vector2(Ecran.Tactile ? 440f : 560f, Ecran.Tactile ? HauteurAuDoigt : 62f), 19);
            // The ad button starts hidden.
            _boutonPub.SetActive(false);
            _boutiqueStatut = Texte(p, "", 19, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _boutiqueStatut.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_boutiqueStatut.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -1120f : -940f), new Vector2(LargeLigne, Ecran.Tactile ? 130f : 60f));

            Bouton(p, "RETOUR", new Vector2(112f, Ecran.Tactile ? -1180f : -1000f), false, () => Afficher(_accueil), new Vector2(260f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
        }

        /// <summary>
        /// Returns the catalogue articles whose Famille string equals the selected family name, in
        /// catalogue order. The clamp makes an out-of-range tab index fall back to the first or
        /// last family.
        /// </summary>
        private List<ArticleBoutique> FamilleMontree()
        {
            var articles = new List<ArticleBoutique>();
            string famille = FamillesBoutique[Mathf.Clamp(_familleBoutique, 0, FamillesBoutique.Length - 1)];
            foreach (var article in CatalogueBoutique)
                if (article.Famille == famille) articles.Add(article);
            return articles;
        }

        /// <summary>
        /// Buys the article shown in row k. A row with no code, or with a code missing from the
        /// catalogue, is ignored. Coins are checked first: with 40 coins and a price of 100, the
        /// status reads "Il vous manque 60 pièces" and nothing is bought.
        /// </summary>
        private void AcheterLigne(int k)
        {
            if (k < 0 || k >= _codesBoutique.Length || string.IsNullOrEmpty(_codesBoutique[k])) return;
            var article = System.Array.Find(CatalogueBoutique, a => a.Code == _codesBoutique[k]);
            if (article == null) return;
            if (Carriere.Donnees.pieces < article.Prix)
            {
                _boutiqueStatut.color = Rouge;
                _boutiqueStatut.text = "Il vous manque " + (article.Prix - Carriere.Donnees.pieces) + " pièces. Elles se gagnent en course.";
                return;
            }
            _boutiqueStatut.color = Or;
            _boutiqueStatut.text = "";
            // Training goes through Carriere.Entrainer and every other item through
            // Carriere.Acheter. These lambdas run only without an account. The shop is redrawn at
            // once; with an account this happens before the server has answered.
            if (article.Code == "entrainement") AcheterAuService("entrainement", article.Prix, () => Carriere.Entrainer(article.Prix));
            else AcheterAuService(article.Code, article.Prix, () => Carriere.Acheter(article.Code, article.Prix));
            RemplirBoutique();
        }

        /// <summary>
        /// Trades one token for coins on the account server. It needs an account name and at least
        /// one token, and each refusal is explained in the status line.
        /// </summary>
        private void ChangerDesJetons()
        {
            if (!CompteJoueur.APseudo)
            {
                _boutiqueStatut.color = Rouge;
                _boutiqueStatut.text = "Créez votre compte depuis MON PROFIL : les jetons s'y rattachent.";
                return;
            }
            if (CompteJoueur.Jetons <= 0)
            {
                _boutiqueStatut.color = Pale;
                _boutiqueStatut.text = "Vous n'avez pas de jeton. Ils se gagnent au Paddock Pass et aux événements — on n'en achète pas.";
                return;
            }
            // The callback gets null on success and error text otherwise, shown in red. Only a
            // success re-mirrors the account into the career, but the shop is redrawn either way.
            CompteJoueur.Lancer(CompteJoueur.ChangerDesJetons(1, erreur =>
            {
                _boutiqueStatut.color = erreur == null ? Or : Rouge;
                _boutiqueStatut.text = erreur == null
                    ? "Un jeton changé contre " + CompteJoueur.PiecesParJeton + " pièces."
                    : erreur;
                if (erreur == null) MiroirBoutique();
                RemplirBoutique();
            }));
        }

        /// <summary>
        /// Asks for an ad reward only when an account exists and PubOuverte is true; otherwise the
        /// click is silently ignored.
        /// </summary>
        private void RegarderUneReclame()
        {
            if (!CompteJoueur.APseudo || !CompteJoueur.PubOuverte) return;
            CompteJoueur.Lancer(CompteJoueur.RecompensePub(erreur =>
            {
                if (erreur == null) MiroirBoutique();
                RemplirBoutique();
            }));
        }

        /// <summary>
        /// Updates the home coin badge. While a claim is running it shows "…". When a positive
        /// daily gift is waiting, it is highlighted and shows "+N". Otherwise it shows the current
        /// coin total. Nothing happens if the badge was not built.
        /// </summary>
        private void MontrerPieceDuJour()
        {
            if (_pastillePieces == null || _accueilPieces == null) return;
            bool disponible = CompteJoueur.CadeauAPrendre && CompteJoueur.CadeauAttendu > 0;
            _pastillePieces.color = disponible ? new Color(0.95f, 0.76f, 0.31f, 0.34f) : Fond;
            _accueilPieces.text = _piecePrenante ? "…" : disponible ? "+" + CompteJoueur.CadeauAttendu : Carriere.Donnees.pieces + " PIÈCES";
        }

        /// <summary>
        /// Claims the daily gift. _piecePrenante blocks a second claim until the server answers and
        /// makes the badge show "…" in the meantime.
        /// </summary>
        private void PrendreLaPieceDuJour()
        {
            if (_piecePrenante) return;
            _piecePrenante = true;
            MontrerPieceDuJour();
            CompteJoueur.Lancer(CompteJoueur.PrendreLeCadeau(erreur =>
            {
                _piecePrenante = false;
                // On error only the badge is redrawn; the career is not re-mirrored.
                if (erreur != null) { MontrerPieceDuJour(); return; }
                // The mirror runs before the badge redraw, so the badge shows the updated coin
                // total.
                MiroirBoutique();
                MontrerPieceDuJour();
            }));
        }

        /// <summary>
        /// Copies the account into the local career: its coin count, the codes of items with a
        /// positive quantity, and the training level. Training starts from
        /// CompteJoueur.Entrainement, but an "entrainement" entry among the articles overrides it
        /// with that entry's quantity. That entry is never added to achats. Nothing happens without
        /// an account.
        /// </summary>
        private void MiroirBoutique()
        {
            if (!CompteJoueur.APseudo) return;
            var achats = new List<string>();
            int entrainement = CompteJoueur.Entrainement;
            foreach (var article in CompteJoueur.Articles)
            {
                if (article.Code == "entrainement") entrainement = article.Quantite;
                else if (article.Quantite > 0) achats.Add(article.Code);
            }
            Carriere.PoserDepuisServeur(CompteJoueur.Pieces, achats.ToArray(), entrainement);
            RemplirBoutique();
        }

        /// <summary>
        /// Starts the ad and shop requests together; the ad callback only redraws. If the shop load
        /// fails, the local career is left as it is.
        /// </summary>
        private void ChargerBoutique()
        {
            if (!CompteJoueur.APseudo) return;
            CompteJoueur.Lancer(CompteJoueur.ChargerPub(erreur => RemplirBoutique()));
            CompteJoueur.Lancer(CompteJoueur.ChargerBoutique(erreur =>
            {
                if (erreur != null) return;
                // Le pari local comptait déjà des pièces avant le premier passage au compte :
                // il est apporté ici, une seule fois, au serveur.
                if (!CompteJoueur.BoutiqueReprise && (Carriere.Donnees.pieces > 0 || Carriere.Donnees.entrainement > 0
                    || (Carriere.Donnees.achats != null && Carriere.Donnees.achats.Length > 0)))
                {
                    // Mirroring waits for the upload callback and runs whether or not that
                    // callback reports an error.
                    var d = Carriere.Donnees;
                    CompteJoueur.Lancer(CompteJoueur.RepriseBoutique(d.pieces, d.entrainement, d.achats, erreur2 => MiroirBoutique()));
                }
                else MiroirBoutique();
            }));
        }

        /// <summary>
        /// Un achat passe par le serveur dès qu'un compte est ouvert : l'effet est calculé de
        /// l'autre côté, et le miroir local suit la réponse. Sans compte, l'appareil reste
        /// seul à son bord.
        /// </summary>
        private bool AcheterAuService(string code, int prix, System.Func<bool> local)
        {
            // Without an account, the local function decides and its result is returned unchanged.
            if (!CompteJoueur.APseudo) return local();
            // With an account, the coin check uses the local mirror. A true result means only that
            // the request was sent. The career changes later, when MiroirBoutique runs in the
            // callback, whether the server reports success or an error.
            if (Carriere.Donnees.pieces < prix) return false;
            CompteJoueur.Lancer(CompteJoueur.AcheterArticle(code, erreur => MiroirBoutique()));
            return true;
        }
    }
}
