/*
 * Builds and refreshes the "Mon driver" screen of the main menu, and keeps the online lobby lists
 * shown on the menu current. SuivreListes is driven by a countdown: it opens or reuses the
 * SessionEnLigne singleton, asks it for lists, and rebuilds the rows and rankings only when the
 * session's list version changes. ConstruireDriver creates the colour and equipment tabs once.
 * Each chip or button then writes the choice into Carriere.Donnees, saves, and calls
 * RemplirDriver. RemplirDriver redraws outlines, lock veils, preview textures and captions from
 * the saved outfit. The _pastilles and _verrous lists are filled during construction and read on
 * every refresh.
 */
using System;
using System.Collections.Generic;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Menu d'accueil de « LanmeRex » et gestion du driver du joueur.
    /// Le driver : couleurs (casaque, motifs, toque), équipement (bonnet, guêtres,
    /// œillères, sulky).
    /// </summary>
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        void SuivreListes()
        {
            // Does nothing while the online panel is missing or hidden, so the countdown is frozen
            // and no session is opened from other screens.
            if (_enLigne == null || !_enLigne.activeSelf) return;
            // Unscaled time keeps the polling going even when Time.timeScale is zero.
            _prochainesListes -= Time.unscaledDeltaTime;
            if (_prochainesListes <= 0f)
            {
                // Polls every 3 seconds; a lost session pushes the next try to 10 seconds further
                // down.
                _prochainesListes = 3f;
                SessionEnLigne session = SessionEnLigne.Instance;
                // An empty or blank address field falls back to SessionEnLigne.AdresseInternet;
                // otherwise the trimmed field value is used.
                string adresse = string.IsNullOrEmpty((_champAdresse.Valeur ?? "").Trim())
                    ? SessionEnLigne.AdresseInternet : _champAdresse.Valeur.Trim();
                // A session that is auto-piloting, in a lobby, connecting or resuming must not be
                // replaced, whatever its address.
                bool occupee = session != null && (session.PiloteAuto || session.Salon != null ||
                                                session.ConnexionEnCours || session.Reprise);
                // A new session is opened only when none exists, the current one is lost, or the
                // address differs. A blank nickname becomes "Visiteur".
                if (!occupee && (session == null || session.Perdue || session.Adresse != adresse))
                {
                    string pseudo = (_champPseudo.Valeur ?? "").Trim();
                    session = SessionEnLigne.Ouvrir(pseudo.Length > 0 ? pseudo : "Visiteur", adresse);
                }
                session.DemanderListes();
                // Checked after DemanderListes, so a session found lost on this call backs off for
                // 10 seconds instead of 3.
                if (session.Perdue) _prochainesListes = 10f;
            }
            SessionEnLigne reseau = SessionEnLigne.Instance;
            // The version check makes the rest run once per new batch of lists, not every frame.
            if (reseau == null || reseau.VersionListes == _versionListesVue) return;
            _versionListesVue = reseau.VersionListes;
            List<ReunionOuverte> reunions = reseau.ReunionsOuvertes;
            // Shows one row per open meeting up to the number of prebuilt rows. Extra meetings are
            // not shown, and surplus rows are hidden with their code cleared to null.
            for (int i = 0; i < _lignesOuvertes.Length; i++)
            {
                bool visible = i < reunions.Count;
                _lignesOuvertes[i].SetActive(visible);
                _codesOuverts[i] = visible ? reunions[i].Code : null;
                if (visible)
                {
                    ReunionOuverte reunion = reunions[i];
                    _textesOuvertes[i].text =
                        "<b>" + reunion.Hote + "</b>" +
                        (reunion.EnCours ? "   <color=#F2C24F>EN COURS</color>" : "") +
                        "\n<size=15><color=#F5F2E8A0>" + reunion.Joueurs + (reunion.Joueurs > 1 ? " joueurs" : " joueur") +
                        "  ·  " + reunion.Courses + " courses" + (reunion.Nocturne ? " de nuit" : "") +
                        "  ·  " + reunion.Code + "</color></size>";
                    // The running flag and code are kept per row, so the row's button can tell
                    // watching from joining without re-reading the list.
                    _enCoursOuverts[i] = reunion.EnCours;
                    _boutonsOuverts[i].GetComponentInChildren<Text>().text =
                        reunion.EnCours ? "REGARDER" : "REJOINDRE";
                }
            }
            _aucuneReunion.text = reunions.Count == 0
                ? "Aucune partie publique pour le moment. Créez la vôtre, ou une partie privée pour jouer entre amis."
                : "";
            List<LigneClassementGeneral> classement = reseau.ClassementDuServeur;
            var texte = new System.Text.StringBuilder();
            // The general ranking is capped at 12 lines, numbered from 1.
            for (int i = 0; i < classement.Count && i < 12; i++)
            {
                LigneClassementGeneral ligne = classement[i];
                texte.Append((i + 1) + ".  <b>" + ligne.Pseudo + "</b>   " + ligne.Points + " pts   ·   " +
                             ligne.Championnats + (ligne.Championnats > 1 ? " titres" : " titre") + "   ·   " +
                             ligne.Victoires + (ligne.Victoires > 1 ? " victoires" : " victoire") + "   ·   " +
                             ligne.Reunions + " réunion" + (ligne.Reunions > 1 ? "s" : "") + "\n");
            }
            _classementGeneral.text = classement.Count == 0
                ? "<color=#F5F2E899>Personne encore : la première réunion terminée ouvre le classement.</color>"
                : texte.ToString();
            // When the per-player ranking has entries, it replaces the general ranking text built
            // just above; otherwise the general text stays.
            List<LigneClassementJoueur> secteur = reseau.ClassementJoueurs;
            if (secteur.Count > 0)
            {
                var texteSecteur = new System.Text.StringBuilder();
                for (int i = 0; i < secteur.Count && i < 12; i++)
                {
                    LigneClassementJoueur ligne = secteur[i];
                    // The player's rating is rounded to the nearest whole number and shown out of
                    // 100.
                    texteSecteur.Append((i + 1) + ".  <b>" + ligne.Pseudo + "</b>   <color=#F2C24F><b>" +
                                        Mathf.RoundToInt(ligne.Note) + "</b> / 100</color>   ·   " +
                                        ligne.Courses + (ligne.Courses > 1 ? " courses" : " course") + "   ·   " +
                                        ligne.Victoires + (ligne.Victoires > 1 ? " victoires" : " victoire") + "   ·   " +
                                        ligne.Podiums + " podium" + (ligne.Podiums > 1 ? "s" : "") + "\n");
                }
                _classementGeneral.text = texteSecteur.ToString();
            }
            // The title, font size and toggle button label all follow _voirRecords, so the button
            // always names the other view.
            _titreTableau.text = _voirRecords ? "RECORDS DE LA PISTE" : "CLASSEMENT DES JOUEURS";
            _classementGeneral.fontSize = _voirRecords ? 21 : 24;
            _boutonRecords.GetComponentInChildren<Text>().text = _voirRecords ? "LE CLASSEMENT" : "LES RECORDS";
            if (_voirRecords)
            {
                List<LigneRecord> records = reseau.RecordsDeLaPiste;
                var texteRecords = new System.Text.StringBuilder();
                int montre = 0;
                foreach (LigneRecord record in records)
                {
                    // Only first-ranked records are listed, at most 8. Later entries are skipped
                    // rather than breaking, so the whole list is still walked.
                    if (record.Rang != 1 || montre >= 8) continue;
                    texteRecords.Append(record.Parcours + "   <color=#F2C24F><b>" + Carriere.Reduction(record.Reduction) +
                                        "</b></color>   <b>" + record.Pseudo + "</b><color=#F5F2E899>  ·  " +
                                        record.Cheval + "</color>\n");
                    montre++;
                }
                // With records on, this text overrides both rankings written above.
                _classementGeneral.text = montre == 0
                    ? "<color=#F5F2E899>Aucun record encore : finissez une course de réunion en ligne pour inscrire le premier.</color>"
                    : texteRecords.ToString();
            }
        }

        /// <summary>
        /// Unpacks the stored outfit on each read. Callers that change it must pack and save it
        /// back, as ChangerTenue does.
        /// </summary>
        static Tenue TenueChoisie => Tenue.Deballer(Carriere.Donnees.tenue);

        /// <summary>
        /// The change works on a freshly unpacked outfit, and only the value it returns is packed,
        /// so each lambda must return its argument. The order is: save the horse name, change,
        /// pack, save the career, then refresh the screen.
        /// </summary>
        void ChangerTenue(Func<Tenue, Tenue> changement)
        {
            EnregistrerCheval();
            Tenue tenue = changement(TenueChoisie);
            Carriere.Donnees.tenue = tenue.Emballer();
            Carriere.Enregistrer();
            RemplirDriver();
        }

        /// <summary>
        /// Main casaque and toque colours live directly in Carriere.Donnees, not in the packed
        /// outfit; second colours and motifs go through ChangerTenue instead.
        /// </summary>
        void ChoisirCouleur(bool toque, int numero)
        {
            EnregistrerCheval();
            if (toque) Carriere.Donnees.toque = numero;
            else Carriere.Donnees.casaque = numero;
            Carriere.Enregistrer();
            RemplirDriver();
        }

        /// <summary>
        /// En couché, l'aperçu de la tenue passe à droite du panneau : les deux colonnes de choix
        /// cessent de prendre toute la page.
        /// </summary>
        void DisposerDriverCouche(bool portrait)
        {
            // Only touch screens are rearranged; the desktop layout keeps the positions from
            // ConstruireDriver.
            if (_driver == null || !Ecran.Tactile) return;
            if (_aideEquipement != null) _aideEquipement.gameObject.SetActive(portrait);
            if (_apercuTenue != null)
            {
                // In landscape the preview is anchored 524 units from the usable width, matching
                // the landscape column width computed below.
                _apercuTenue.anchoredPosition = portrait ? new Vector2(980f, -300f) : new Vector2(Utile - 524f, -300f);
                _apercuTenue.sizeDelta = portrait ? new Vector2(560f, 580f) : new Vector2(500f, 580f);
                OublierAeration(_apercuTenue);
            }
            if (portrait) return;
            // Columns get what remains after the preview and margins, but never less than 700.
            // Example: with Utile 2000 the remainder is 2000 - 524 - 110 - 830 = 536, so 700 is
            // used.
            float largeur = Mathf.Max(700f, Utile - 524f - 110f - 830f);
            if (_ongletCouleurs != null) DeuxColonnesCouche(_ongletCouleurs.transform, largeur);
            if (_ongletEquipement != null) DeuxColonnesCouche(_ongletEquipement.transform, largeur);
        }

        /// <summary>
        /// Built once. Positions differ between touch and desktop, and the touch rows are spaced
        /// further apart for finger-sized controls.
        /// </summary>
        void ConstruireDriver(Transform racine)
        {
            _driver = Groupe(racine, "Mon driver");
            Transform d = _driver.transform;

            // L'onglet des couleurs du driver.
            _ongletCouleurs = Groupe(d, "Couleurs");
            Transform cl = _ongletCouleurs.transform;
            Etiquette(cl, "NOM DU CHEVAL DE LA MAISON", -300f);
            // The horse name field is limited to 16 characters, and only VALIDER or another
            // handler that calls EnregistrerCheval stores it.
            _champCheval = Champ(cl, new Vector2(110f, Ecran.Tactile ? -356f : -330f),
                                 new Vector2(560f, Ecran.Tactile ? HauteurAuDoigt : 62f), Carriere.Donnees.nomCheval, "Nom de votre cheval", 16, false);
            Bouton(cl, "VALIDER", new Vector2(690f, Ecran.Tactile ? -356f : -330f), true, () =>
            {
                EnregistrerCheval();
                RemplirDriver();
            }, new Vector2(Ecran.Tactile ? 240f : 160f, Ecran.Tactile ? HauteurAuDoigt : 62f), 26);

            Etiquette(cl, Ecran.Tactile ? "CASAQUE" : "CASAQUE : COULEUR, SECONDE COULEUR, MOTIF", Ecran.Tactile ? -474f : -400f);
            // Main casaque row and second casaque row: the first writes Donnees.casaque, the
            // second writes Casaque2 into the packed outfit.
            Couleurs(cl, Ecran.Tactile ? -524f : -434f, null, () => Carriere.Donnees.casaque, (n) => ChoisirCouleur(false, n));
            Couleurs(cl, Ecran.Tactile ? -630f : -540f, null, () => TenueChoisie.Casaque2,
                     (n) => ChangerTenue((x) => { x.Casaque2 = n; return x; }));
            // The motif button cycles with MotifSuivant, so locked motifs are skipped. Its caption
            // is kept to be filled by RemplirDriver.
            _texteMotifCasaque = Bouton(cl, "", new Vector2(110f, Ecran.Tactile ? -736f : -646f), false,
                     () => ChangerTenue((x) => { x.MotifCasaque = MotifSuivant(x.MotifCasaque, MotifsTenue.NomsCasaque.Length, true); return x; }),
                     new Vector2(460f, 48f), 24).GetComponentInChildren<Text>();

            Etiquette(cl, Ecran.Tactile ? "TOQUE" : "TOQUE : COULEUR, SECONDE COULEUR, MOTIF", Ecran.Tactile ? -830f : -700f);
            Couleurs(cl, Ecran.Tactile ? -880f : -734f, null, () => Carriere.Donnees.toque, (n) => ChoisirCouleur(true, n));
            Couleurs(cl, Ecran.Tactile ? -986f : -840f, null, () => TenueChoisie.Toque2,
                     (n) => ChangerTenue((x) => { x.Toque2 = n; return x; }));
            _texteMotifToque = Bouton(cl, "", new Vector2(110f, Ecran.Tactile ? -1092f : -946f), false,
                     () => ChangerTenue((x) => { x.MotifToque = MotifSuivant(x.MotifToque, MotifsTenue.NomsToque.Length, false); return x; }),
                     new Vector2(460f, 48f), 24).GetComponentInChildren<Text>();

            Bouton(cl, "ÉQUIPEMENT  ›", new Vector2(390f, Ecran.Tactile ? -1190f : -1006f), false,
                () => Onglet(true), new Vector2(300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);

            // L'onglet de l'équipement : le bonnet, les guêtres, les œillères et le sulky.
            _ongletEquipement = Groupe(d, "Équipement");
            Transform eq = _ongletEquipement.transform;
            Etiquette(eq, "BONNET DU CHEVAL", -300f);
            // Bonnet and gaiters get a "SANS" chip that stores 0, meaning none.
            Couleurs(eq, Ecran.Tactile ? -396f : -330f, "SANS", () => TenueChoisie.Bonnet,
                     (n) => ChangerTenue((x) => { x.Bonnet = n; return x; }));
            Etiquette(eq, "GUÊTRES", Ecran.Tactile ? -520f : -414f);
            Couleurs(eq, Ecran.Tactile ? -616f : -444f, "SANS", () => TenueChoisie.Guetres,
                     (n) => ChangerTenue((x) => { x.Guetres = n; return x; }));
            Etiquette(eq, "ŒILLÈRES", Ecran.Tactile ? -740f : -528f);
            // Blinkers toggle on each press; the caption shows the current state.
            _texteOeilleres = Bouton(eq, "", new Vector2(110f, Ecran.Tactile ? -806f : -558f), false,
                     () => ChangerTenue((x) => { x.Oeilleres = !x.Oeilleres; return x; }),
                     new Vector2(460f, 52f), 24).GetComponentInChildren<Text>();
            Etiquette(eq, Ecran.Tactile ? "SULKY" : "FLASQUES ET ROUES DU SULKY", Ecran.Tactile ? -906f : -642f);
            // For the sulky, chip 0 means "use the casaque colour", as the preview caption also
            // writes out.
            Couleurs(eq, Ecran.Tactile ? -1000f : -672f, Ecran.Tactile ? "IDEM" : "CASAQUE", () => TenueChoisie.Sulky,
                     (n) => ChangerTenue((x) => { x.Sulky = n; return x; }));

            // L'aide de l'équipement, sous ses choix.
            Text aide = Texte(eq, "Le bonnet couvre les oreilles, les guêtres protègent les canons, les œillères gardent le cheval concentré. Tout se voit en course, en solo comme en réunion en ligne.",
                21, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            aide.horizontalOverflow = HorizontalWrapMode.Wrap;
            Bouton(eq, "‹  COULEURS", new Vector2(390f, Ecran.Tactile ? -1136f : -996f), false,
                () => Onglet(false), new Vector2(300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
            // The help text is placed after the back button is created; only its rectangle matters
            // for layout.
            Placer(aide.rectTransform, new Vector2(0, 1), new Vector2(112f, Ecran.Tactile ? -1256f : -752f),
                   new Vector2(740f, Ecran.Tactile ? 140f : 90f));
            // Kept so DisposerDriverCouche can hide it in landscape.
            _aideEquipement = aide;

            // L'aperçu de la tenue : la casaque et la toque, en grand, telles qu'on les verra en course.
            Image aperçu = Boite(d, "Aperçu de la tenue", Fond);
            Placer(aperçu.rectTransform, new Vector2(0, 1), new Vector2(980f, -300f), new Vector2(560f, 580f));
            _apercuTenue = aperçu.rectTransform;
            // The toque and casaque previews are RawImages filled with textures generated in
            // RemplirDriver.
            _apercuToque = Apercu(aperçu.transform, new Vector2(200f, -30f), new Vector2(160f, 100f));
            _apercuCasaque = Apercu(aperçu.transform, new Vector2(120f, -130f), new Vector2(320f, 260f));
            _texteCouleurs = Texte(aperçu.transform, "", 24, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _texteCouleurs.lineSpacing = 1.15f;
            _texteCouleurs.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_texteCouleurs.rectTransform, new Vector2(0, 1), new Vector2(30f, -410f), new Vector2(500f, 160f));

            // If the outfit screen was opened for a meeting and a lobby still exists, it returns
            // to the lobby after choosing the horse. Otherwise a session with no lobby is closed
            // and the home screen is shown. The flag is reset on both paths.
            Bouton(d, "RETOUR", new Vector2(110f, Ecran.Tactile ? -880f : -1006f), false, () =>
            {
                EnregistrerCheval();
                SessionEnLigne reseau = SessionEnLigne.Instance;
                if (_tenuePourReunion && reseau != null && reseau.Salon != null)
                {
                    _tenuePourReunion = false;
                    reseau.ChoisirCheval();
                    Afficher(_salon);
                    MontrerMonChevalDeReunion(reseau.Salon);
                    return;
                }
                _tenuePourReunion = false;
                if (reseau != null && reseau.Salon == null) SessionEnLigne.Fermer();
                Afficher(_accueil);
            }, new Vector2(260f, 70f), 28);
            // Starts on the colours tab.
            Onglet(false);
        }

        /// <summary>
        /// Raycasts are off so the preview never swallows clicks meant for controls beneath it.
        /// </summary>
        UnityEngine.UI.RawImage Apercu(Transform parent, Vector2 position, Vector2 taille)
        {
            var aperçu = new GameObject("Aperçu", typeof(RectTransform), typeof(UnityEngine.UI.RawImage)).GetComponent<UnityEngine.UI.RawImage>();
            aperçu.transform.SetParent(parent, false);
            aperçu.raycastTarget = false;
            Placer(aperçu.rectTransform, new Vector2(0, 1), position, taille);
            return aperçu;
        }

        /// <summary>
        /// Les deux sections du driver : les couleurs d'un côté, l'équipement de l'autre.
        /// </summary>
        void Onglet(bool equipement)
        {
            // Exactly one tab is active at a time; null tabs are ignored before construction.
            if (_ongletCouleurs != null) _ongletCouleurs.SetActive(!equipement);
            if (_ongletEquipement != null) _ongletEquipement.SetActive(equipement);
        }

        /// <summary>
        /// Une rangée de pastilles de couleurs numérotées, avec un filet doré sur celle qu'on porte.
        /// </summary>
        void Couleurs(Transform parent, float y, string sansCouleur, Func<int> choisie, Action<int> choisir)
        {
            // With a "none" chip, it takes value 0 and is 110 wide, and the palette starts 118
            // further right.
            float x = 110f;
            if (sansCouleur != null)
            {
                Image sans = Pastille(parent, new Vector2(x, y), new Color(0.30f, 0.30f, 0.32f), () => choisir(0), 110f);
                Ancrer(Texte(sans.transform, sansCouleur, Ecran.Tactile ? 11 : 16, FontStyle.Bold, TextAnchor.MiddleCenter, Encre).rectTransform,
                       Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                Suivre(sans, () => choisie() == 0);
                x += 118f;
            }
            for (int i = 0; i < CouleursDriver.Palette.Length; i++)
            {
                // Palette chips are numbered from 1 so that 0 stays free for "none".
                int numero = i + 1;
                string article = CouleursDriver.Article(numero);
                // Twelve chips per row, 58 apart horizontally and 54 apart vertically. Example:
                // index 13 lands in column 1 of row 1, at x + 58, y - 54.
                Vector2 position = new Vector2(x + (i % 12) * 58, y - (i / 12) * 54);
                Image pastille = Pastille(parent, position, CouleursDriver.Palette[i],
                    () =>
                    {
                        // Une couleur verrouillée ouvre la boutique.
                        if (article.Length > 0 && !Carriere.Possede(article)) { Afficher(_boutique); RemplirBoutique(); }
                        else choisir(numero);
                    }, 50f);
                // A veil is added only to colours tied to an article; it is registered so
                // RemplirDriver can hide it once the article is owned.
                if (article.Length > 0)
                {
                    Image voile = Boite(pastille.transform, "Verrou", new Color(0.04f, 0.06f, 0.08f, 0.80f));
                    // The veil must not catch clicks, or the chip's button would never open the
                    // shop.
                    voile.raycastTarget = false;
                    Ancrer(voile.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                    _verrous.Add(new PastilleVerrou { voile = voile, article = article });
                }
                // The outline predicate compares the saved choice with this chip's number, so
                // exactly the matching chip is outlined.
                Suivre(pastille, () => choisie() == numero);
            }
        }

        /// <summary>
        /// L'article à posséder pour porter un motif ; sans article, le motif est libre.
        /// </summary>
        static string ArticleMotif(int motif, bool casaque)
        {
            // Casaque motifs 0, 1, 2 and any number not listed are free; the same goes for toque
            // motifs 0, 1 and those not listed. Several articles unlock motifs for both parts.
            if (casaque)
                switch (motif)
                {
                    case 3: case 4: case 5: case 6: return "tenues-classiques";
                    case 7: case 8: return "motifs-pois";
                    case 9: case 10: return "motifs-chevrons";
                    case 11: case 12: case 17: return "tenues-geometriques";
                    case 13: case 14: case 15: return "tenues-bandes";
                    case 16: case 18: return "tenues-prestige";
                    default: return "";
                }
            switch (motif)
            {
                case 2: case 3: return "tenues-classiques";
                case 4: case 5: return "motifs-toque";
                case 6: case 7: return "tenues-geometriques";
                case 8: return "tenues-bandes";
                case 9: return "tenues-prestige";
                default: return "";
            }
        }

        /// <summary>
        /// Le motif suivant que le driver porte : on saute ceux qu'il n'a pas achetés, et on revient
        /// au premier motif quand il les a tous parcourus.
        /// </summary>
        static int MotifSuivant(int motif, int nombre, bool casaque)
        {
            // Tries at most nombre candidates, so one full lap at most. Example: with nothing
            // bought, casaque motif 1 moves to 2, which has no article, and stops there.
            for (int i = 0; i < nombre; i++)
            {
                // Wraps modulo nombre, so motif 0 is always reachable; the last motif steps to 0,
                // and 0 has no article for either part, so the loop normally stops there at the
                // latest.
                motif = (motif + 1) % nombre;
                string article = ArticleMotif(motif, casaque);
                if (article.Length == 0 || Carriere.Possede(article)) return motif;
            }
            return 0;
        }

        /// <summary>
        /// Une pastille de couleur cliquable.
        /// Le contour doré qui marque le choix est ajouté par <see cref="Suivre"/>.
        /// </summary>
        Image Pastille(Transform parent, Vector2 position, Color couleur, UnityEngine.Events.UnityAction action, float largeur)
        {
            // Every chip is 50 high; only the width varies, 110 for "none" and 50 for colours.
            Image pastille = Boite(parent, "Couleur", couleur);
            Placer(pastille.rectTransform, new Vector2(0, 1), position, new Vector2(largeur, 50f));
            Button b = pastille.gameObject.AddComponent<Button>();
            b.targetGraphic = pastille;
            b.onClick.AddListener(action);
            return pastille;
        }

        /// <summary>
        /// Encadre la couleur choisie d'un filet doré, mis à jour quand le choix change.
        /// </summary>
        void Suivre(Image pastille, Func<bool> choisie)
        {
            // The outline is added enabled; RemplirDriver switches it according to the predicate
            // stored with it.
            var contour = pastille.gameObject.AddComponent<Outline>();
            contour.effectColor = Or;
            contour.effectDistance = new Vector2(4f, -4f);
            _pastilles.Add(new PastilleChoix { contour = contour, choisie = choisie });
        }

        static void Jeter(UnityEngine.Object objet)
        {
            // Unity's overloaded equality also treats already destroyed objects as null here.
            if (objet == null) return;
            // Destroy is for play mode; in the editor only DestroyImmediate can remove the object.
            if (Application.isPlaying) Destroy(objet);
            else DestroyImmediate(objet);
        }

        void RemplirDriver()
        {
            // Names the second colour when one is chosen. Otherwise a light main colour, with
            // grayscale above 0.7, is described as "marine" and a darker one as "blanc".
            string Seconde(int numero, Color principale)
            {
                if (CouleursDriver.Choisie(numero)) return CouleursDriver.Nom(numero);
                return principale.grayscale > 0.7f ? "marine" : "blanc";
            }

            DonneesCarriere d = Carriere.Donnees;
            Tenue tenue = TenueChoisie;
            if (_champCheval != null) _champCheval.Valeur = d.nomCheval;
            // Re-evaluates every outline from saved data, so outlines and choices cannot drift
            // apart.
            foreach (var pastille in _pastilles) pastille.contour.enabled = pastille.choisie();

            // Les pastilles des couleurs portent un voile tant que l'article n'est pas acheté.
            foreach (var verrou in _verrous)
                verrou.voile.gameObject.SetActive(!Carriere.Possede(verrou.article));

            Color casaque = CouleursDriver.Couleur(d.casaque);
            Color toque = CouleursDriver.Couleur(d.toque);

            // L'aperçu en grand : la tenue, avec ses couleurs secondes et ses motifs.
            if (_apercuCasaque != null)
            {
                // Each refresh creates new textures, so the previous ones are destroyed first to
                // avoid piling them up.
                Jeter(_textureCasaque);
                _textureCasaque = MotifsTenue.ApercuCasaque(casaque, MotifsTenue.SecondeCouleur(casaque, tenue.Casaque2), tenue.MotifCasaque);
                _apercuCasaque.texture = _textureCasaque;
            }
            if (_apercuToque != null)
            {
                Jeter(_textureToque);
                _textureToque = MotifsTenue.ApercuToque(toque, MotifsTenue.SecondeCouleur(toque, tenue.Toque2), tenue.MotifToque);
                _apercuToque.texture = _textureToque;
            }
            // Motif numbers index the name arrays directly, so a stored motif must stay below
            // their lengths.
            if (_texteMotifCasaque != null) _texteMotifCasaque.text = "MOTIF : " + MotifsTenue.NomsCasaque[tenue.MotifCasaque].ToUpperInvariant() + "   ›";
            if (_texteMotifToque != null) _texteMotifToque.text = "MOTIF : " + MotifsTenue.NomsToque[tenue.MotifToque].ToUpperInvariant() + "   ›";
            if (_texteOeilleres != null) _texteOeilleres.text = tenue.Oeilleres ? "AVEC ŒILLÈRES   ›" : "SANS ŒILLÈRES   ›";

            // La couleur seconde s'affiche en clair, avec ce qui se porte : bonnet, guêtres, sulky.
            if (_texteCouleurs == null) return;
            // Motif 0 is left out of the caption together with its second colour; any other motif
            // adds its name and the second colour.
            string preCasaque = "Casaque " + CouleursDriver.Nom(d.casaque) +
                                (tenue.MotifCasaque > 0 ? ", " + MotifsTenue.NomsCasaque[tenue.MotifCasaque] + " " + Seconde(tenue.Casaque2, casaque) : "");
            string preToque = "toque " + CouleursDriver.Nom(d.toque) +
                              (tenue.MotifToque > 0 ? ", " + MotifsTenue.NomsToque[tenue.MotifToque] + " " + Seconde(tenue.Toque2, toque) : "");
            var equipement = new List<string>();
            if (tenue.Bonnet > 0) equipement.Add("bonnet " + CouleursDriver.Nom(tenue.Bonnet));
            if (tenue.Guetres > 0) equipement.Add("guêtres " + CouleursDriver.Nom(tenue.Guetres));
            if (tenue.Oeilleres) equipement.Add("œillères");
            // The sulky is always listed; 0 is written as taking the casaque colours.
            equipement.Add("sulky " + (tenue.Sulky > 0 ? CouleursDriver.Nom(tenue.Sulky) : "aux couleurs de la casaque"));
            _texteCouleurs.text =
                "<b>" + d.nomCheval + "</b>\n" +
                preCasaque + " ;\n" + preToque + "\n" +
                "<size=21><color=#F5F2E899>" + string.Join(", ", equipement.ToArray()) + ".</color></size>";
        }
    }
}
