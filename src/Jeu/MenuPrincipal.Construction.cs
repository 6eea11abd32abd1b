/*
 * Builds the main menu's interface once, in code: screen-wide backgrounds, the title, the home
 * tiles, the coin badge and player banner, the race-setup screen and the profile screen.
 * ConstruireInterface first reopens the player account, subscribes RemplirProfil to its Change
 * event and starts the career sync and the daily-gift check. It then creates an overlay canvas
 * scaled to the screen. Decorations go straight on the canvas, but every touchable element and
 * every later panel goes inside the safe zone. Buttons switch screens by passing a group to
 * Afficher, and the profile buttons start account calls whose callbacks write the outcome back
 * into the profile texts.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LanmeRex.Reseau;
using LanmeRex.Simulation;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le menu, le choix de la course, la boutique et le salon.
    /// </summary>
    public sealed partial class MenuPrincipal : MonoBehaviour
    {
        #region Construction

        /// <summary>
        /// Builds every screen in one pass, and the order of creation matters: Unity UI draws later
        /// siblings on top, so the veil, gradients and vignette made first stay beneath all the
        /// content made after them.
        /// </summary>
        private void ConstruireInterface()
        {
            _police = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            AmbianceMenu.Fabriquer(transform);
            // Le compte du joueur se ranime avant l'écran, pour que le
            // pseudo soit déjà là quand le menu s'affiche.
            CompteJoueur.Ouvrir();
            // From here RemplirProfil reruns whenever the account raises Change, so the banner and
            // profile texts follow the account without polling.
            CompteJoueur.Change += RemplirProfil;
            ChargerBoutique();
            // The career sync is started through Lancer with a null argument, and the build
            // carries on without waiting for it.
            CompteJoueur.Lancer(CompteJoueur.SynchroniserCarriere(null));
            // La pièce du jour est regardée à l'ouverture du menu.
            CompteJoueur.Lancer(CompteJoueur.RegarderLeCadeau(erreur => MontrerPieceDuJour()));

            // The GraphicRaycaster is what lets the menu's buttons receive clicks and taps.
            var gcanvas = new GameObject("Interface du menu", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            gcanvas.transform.SetParent(transform, false);
            _canvas = gcanvas.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = gcanvas.GetComponent<CanvasScaler>();
            // The scale mode is set before Ecran.Adapter because a CanvasScaler's reference
            // resolution only takes effect in ScaleWithScreenSize mode; Adapter gets the
            // orientation and the menu's enlargement for it.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Ecran.Adapter(scaler, Ecran.Portrait, AgrandissementMenu(Ecran.Portrait));
            var canvas = gcanvas.transform;

            // Voile posé sur tout l'écran, pour que le menu tienne sur la
            // scène du fond.
            var voile = Boite(canvas, "Voile", new Color(0.01f, 0.02f, 0.02f, 0.28f));
            // With no sprite the box draws a flat tint, and turning off raycastTarget keeps this
            // full-screen image from catching taps meant for anything else.
            voile.sprite = null;
            voile.raycastTarget = false;
            // Anchors from (0,0) to (1,1) with zero offsets stretch the image over the whole
            // canvas, whatever the screen size.
            Ancrer(voile.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _voile = voile.rectTransform;
            _echelle = scaler;

            var bas = Boite(canvas, "Dégradé du bas", new Color(0.01f, 0.03f, 0.025f, 0.94f));
            bas.sprite = StyleJeu.Degrade;
            bas.type = Image.Type.Simple;
            bas.raycastTarget = false;
            // The bottom gradient covers the lower 66% of the screen height and the top one covers
            // from 70% upward, so a thin band between 66% and 70% has neither.
            Ancrer(bas.rectTransform, Vector2.zero, new Vector2(1f, 0.66f),
                Vector2.zero, Vector2.zero);
            // A Y scale of -1 mirrors the Degrade sprite vertically, so this strip runs the
            // opposite way to the top one, which uses the same sprite unflipped.
            bas.rectTransform.localScale = new Vector3(1f, -1f, 1f);

            var haut = Boite(canvas, "Dégradé du haut", new Color(0.01f, 0.03f, 0.025f, 0.75f));
            haut.sprite = StyleJeu.Degrade;
            haut.type = Image.Type.Simple;
            haut.raycastTarget = false;
            Ancrer(haut.rectTransform, new Vector2(0f, 0.7f), Vector2.one, Vector2.zero, Vector2.zero);

            var vignette = Boite(canvas, "Vignette", new Color(0f, 0f, 0f, 0.6f));
            vignette.sprite = StyleJeu.Vignette;
            vignette.type = Image.Type.Simple;
            vignette.raycastTarget = false;
            Ancrer(vignette.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // Tout ce qui ne se touche pas vit dans la zone sûre, pour ne
            // jamais passer sous l'entaille ni sous la barre des boutons ;
            // les dégradés et la vignette, eux, couvrent l'écran entier.
            _zoneSure = ZoneSure.Poser(gcanvas.transform);
            // From here on, canvas means the safe zone: the logo, the tiles and every panel built
            // by the Construire methods below are laid out inside it.
            canvas = _zoneSure;

            // Le titre « PADDOCK KINGS » en couleur d'or.
            _logo = Texte(canvas, "PADDOCK KINGS", 142, FontStyle.Bold, TextAnchor.MiddleCenter, Or);
            _logo.font = Polices.Titre;
            // In portrait the logo is centred and 1400 wide; in landscape it is shifted 90 to the
            // left and takes LargeurPortrait as its width.
            Centrer(_logo.rectTransform, new Vector2(Ecran.Portrait ? 0f : -90f, -96f), new Vector2(Ecran.Portrait ? 1400f : LargeurPortrait, 160f));
            // A Shadow and an Outline are stacked on the logo: the shadow drops 7 units straight
            // down, and the outline adds a 2-unit dark-gold edge.
            var ombreLogo = _logo.gameObject.AddComponent<Shadow>();
            ombreLogo.effectColor = new Color(0, 0, 0, 0.7f);
            ombreLogo.effectDistance = new Vector2(0f, -7f);
            var contourLogo = _logo.gameObject.AddComponent<Outline>();
            contourLogo.effectColor = new Color(0.30f, 0.19f, 0.02f, 0.85f);
            contourLogo.effectDistance = new Vector2(2f, -2f);

            var tactile = Ecran.Tactile;
            // Touch screens get the shorter subtitle at size 46 instead of 26, so it stays
            // readable at arm's length.
            _sousTitre = Texte(canvas, tactile ? "HIPPODROME DU GRAND-BOIS" : "TROT ATTELÉ  ·  HIPPODROME DU GRAND-BOIS", tactile ? 46 : 26,
                FontStyle.Bold, TextAnchor.MiddleCenter, Pale);
            Centrer(_sousTitre.rectTransform, new Vector2(0f, -262f), new Vector2(tactile ? 1060 : 760, tactile ? 62 : PlancherDuDoigt));

            var filetGauche = Boite(canvas, "Filet gauche", StyleJeu.Filet);
            filetGauche.sprite = null;
            filetGauche.raycastTarget = false;
            // The two rules sit at x = ±470 and y = -255, flanking the subtitle, which is centred
            // at y = -262.
            Centrer(filetGauche.rectTransform, new Vector2(-470f, -255f), new Vector2(150f, 3f));
            _filetGauche = filetGauche.gameObject;
            var filetDroit = Boite(canvas, "Filet droit", StyleJeu.Filet);
            filetDroit.sprite = null;
            filetDroit.raycastTarget = false;
            Centrer(filetDroit.rectTransform, new Vector2(470f, -255f), new Vector2(150f, 3f));
            _filetDroit = filetDroit.gameObject;

            // The screen name starts empty and sits almost where the logo does (-92 against -96).
            _nomEcran = Texte(canvas, "", 64, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            _nomEcran.font = Polices.Titre;
            Centrer(_nomEcran.rectTransform, new Vector2(0f, -92f), new Vector2(1400f, 80f));
            var ombreNom = _nomEcran.gameObject.AddComponent<Shadow>();
            ombreNom.effectColor = new Color(0, 0, 0, 0.6f);
            ombreNom.effectDistance = new Vector2(0f, -4f);

            #region Boutons du menu

            _accueil = Groupe(canvas, "Accueil");
            var racineAccueil = _accueil.transform;

            // JOUER races Courses[0] as it is, with its own number of runners; COURIR on the setup
            // screen first overwrites the runners with the chosen count.
            _tuileJouer = Tuile(racineAccueil, "JOUER", "Tout de suite  ·  2 700 m au Grand-Bois", true,
                () => AvantLaCourse(Courses[0]));

            _tuileEnLigne = Tuile(racineAccueil, "JOUER EN LIGNE", "Parties privées entre amis", false,
                delegate { AllerEnLigne(); });

            // Reopens the last legend chosen; failing that, the first one; and when the list is
            // empty, MontrerLegende is called with null.
            _tuileLegendes = Tuile(racineAccueil, "COURSES DE LÉGENDE", "Rejouez les grandes éditions", false,
                () => { MontrerLegende(_legendeChoisie ?? (Legendes.Toutes.Count > 0 ? Legendes.Toutes[0] : null)); Afficher(_legendes); });

            _tuileChoix = Tuile(racineAccueil, "PARTIE RAPIDE", "Contre l'ordinateur  ·  distance et départ", true,
                () => { ChoisirFormat(_formatChoisi, true); Afficher(_choix); });
            // PeutGrossir is set on the home group's AjusterEcran only when that component exists;
            // the setup screen gets the same treatment further down.
            var ajustement = _accueil.GetComponent<AjusterEcran>();
            if (ajustement != null) ajustement.PeutGrossir = true;
            // Both flags are cleared so the stable opens for ordinary browsing rather than in the
            // mode set elsewhere for a meeting or a windowed sheet.
            _tuileEcurie = Tuile(racineAccueil, "MES CHEVAUX", "Choisir sa monture et l'entraîner", false,
                delegate { _chevalPourReunion = false; _ficheEnFenetre = false; RemplirEcurie(); Afficher(_ecurie); MontrerListeEcurie(); });
            _tuileDriver = Tuile(racineAccueil, "MON DRIVER", "", false,
                delegate { _tenuePourReunion = false; RemplirDriver(); Onglet(false); Afficher(_driver); });
            _tuileBoutique = Tuile(racineAccueil, "BOUTIQUE", "Couleurs, motifs, célébrations, cheval", false,
                delegate { ChargerBoutique(); RemplirBoutique(); Afficher(_boutique); });
            _tuileClasse = Tuile(racineAccueil, "PARTIE CLASSÉE", "En ligne, pour votre division", false, PartieClassee);
            _tuilePass = Tuile(racineAccueil, "PADDOCK PASS", "Trente paliers par saison", false,
                () => OuvrirPass(_accueil));
            _tuileEvenements = Tuile(racineAccueil, "ÉVÉNEMENTS", "Championnat du mois et défi de la semaine", false,
                () => OuvrirEvenements(_accueil));
            _tuileParametres = Tuile(racineAccueil, "PARAMÈTRES", "", false,
                delegate { RemplirParametres(); Afficher(_parametres); });
            // The quit tile is only built away from mobile and WebGL; on those platforms
            // _tuileQuitter is left as it was.
            if (!Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer)
                _tuileQuitter = Tuile(racineAccueil, "QUITTER", "", false, Application.Quit);

            // Ces planches sont construites mais cachées de l'accueil.
            if (_tuileJouer != null) _tuileJouer.SetActive(false);
            // These tiles still exist and keep their actions; they are only switched off on the
            // home screen.
            if (_tuileLegendes != null) _tuileLegendes.SetActive(false);

            if (_tuilePass != null) _tuilePass.SetActive(false);
            if (_tuileEvenements != null) _tuileEvenements.SetActive(false);

            // La mise à jour est reléguée en petit bouton en haut à gauche,
            // caché tant qu'il n'y a pas de nouvelle version.
            _miseAJour = Bouton(racineAccueil, "NOUVELLE VERSION  ·  TÉLÉCHARGER", new Vector2(40f, -30f), true,
                () => Application.OpenURL(MiseAJour.Page), new Vector2(460f, 60f), 22);
            // The update button stays hidden until it is activated elsewhere; a tap opens
            // MiseAJour.Page in the system browser.
            _miseAJour.SetActive(false);

            #endregion

            #region Pièces

            // La monnaie du jeu, haut à droite.
            var pastille = Boite(racineAccueil, "Pièces", Fond);
            // On a touch screen in portrait the badge drops to y = -336 and grows to
            // HauteurAuDoigt high; elsewhere it sits at (-40, -30) and is 62 high.
            Placer(pastille.rectTransform, new Vector2(1f, 1f), Ecran.Tactile && Ecran.Portrait ? new Vector2(-40f, -336f) : new Vector2(-40f, -30f), Ecran.Tactile ? new Vector2(300f, HauteurAuDoigt) : new Vector2(260f, 62f));
            var piece = Boite(pastille.transform, "Pièce", Color.white);
            piece.sprite = Emojis.Piece; piece.type = Image.Type.Simple; piece.raycastTarget = false;
            Placer(piece.rectTransform, new Vector2(1f, 0.5f), new Vector2(-14f, 0f), new Vector2(42f, 42f));
            _accueilPieces = Texte(pastille.transform, "", 28, FontStyle.Bold, TextAnchor.MiddleRight, Or);
            _accueilPieces.font = Polices.Titre;
            // The count stretches across the badge, but its right inset of 66 leaves room for the
            // 42-wide coin placed 14 in from the right edge.
            Ancrer(_accueilPieces.rectTransform, Vector2.zero, Vector2.one, new Vector2(16f, 0f), new Vector2(-66f, 0f));
            _pastillePieces = pastille;
            var cliquePieces = pastille.gameObject.AddComponent<Button>();
            cliquePieces.targetGraphic = pastille;
            cliquePieces.onClick.AddListener(delegate
            {
                // A tap collects the daily coin only when a gift is waiting and its amount is
                // above zero; in every other case it reloads and opens the shop.
                if (CompteJoueur.CadeauAPrendre && CompteJoueur.CadeauAttendu > 0) PrendreLaPieceDuJour();
                else { ChargerBoutique(); RemplirBoutique(); Afficher(_boutique); }
            });

            // À côté, le bandeau du joueur, qui ouvre son profil.
            _bandeauJoueur = Boite(racineAccueil, "Joueur", Fond);
            var bandeau = _bandeauJoueur;
            // The banner uses the same top-right anchor as the coin badge, but its larger leftward
            // offset (-340, or -360 on touch portrait) places it to the left of the badge.
            Placer(bandeau.rectTransform, new Vector2(1f, 1f), Ecran.Tactile && Ecran.Portrait ? new Vector2(-360f, -336f) : new Vector2(-340f, -30f), Ecran.Tactile ? new Vector2(320f, HauteurAuDoigt) : new Vector2(430f, 62f));
            _accueilJoueur = Texte(bandeau.transform, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            _accueilJoueur.font = Polices.Titre;
            Ancrer(_accueilJoueur.rectTransform, Vector2.zero, Vector2.one, new Vector2(14f, 0f), new Vector2(-14f, 0f));
            // Le filet du pseudo s'anime, pour qu'on remarque le profil.
            var filet = bandeau.transform.Find("Filet");
            if (filet != null)
            {
                var anim = bandeau.gameObject.AddComponent<AnimationBouton>();
                anim.filet = filet.GetComponent<Image>();
            }
            var clique = bandeau.gameObject.AddComponent<Button>();
            clique.targetGraphic = bandeau;
            // The profile is filled and shown straight away, then the account is refreshed; if
            // that refresh raises Change, the subscribed RemplirProfil fills the texts again.
            clique.onClick.AddListener(delegate { RemplirProfil(); Afficher(_profil); CompteJoueur.Lancer(CompteJoueur.Rafraichir()); });

            // The home layout runs only after every tile and the update button exist, so it covers
            // all of them.
            DisposerAccueil(false);
            ConstruireProfil(canvas);
            ConstruireAmis(canvas);
            ConstruireClassement(canvas);
            ConstruireEcuries(canvas);
            ConstruireDefis(canvas);
            ConstruirePass(canvas);
            ConstruireEvenements(canvas);
            ConstruireBoutique(canvas);

            #endregion

            #region Choix de la course

            _choix = Groupe(canvas, "Choix de la course");
            var aj = _choix.GetComponent<AjusterEcran>();
            if (aj != null) aj.PeutGrossir = true;
            var racine = _choix.transform;

            _etDiscipline = Etiquette(racine, "DISCIPLINE", -300);
            // Each discipline button sets its flag and then calls ChoisirFormat with -1 and false;
            // the track buttons below work the same way.
            _boutonAttele = Bouton(racine, "", new Vector2(110f, -332f), false, () => { _monteChoisi = false; ChoisirFormat(-1, false); }, new Vector2(290f, 58f), 24);
            _boutonMonte = Bouton(racine, "", new Vector2(412f, -332f), false, () => { _monteChoisi = true; ChoisirFormat(-1, false); }, new Vector2(290f, 58f), 24);

            _etPiste = Etiquette(racine, "PISTE", -408);
            _boutonGrande = Bouton(racine, "", new Vector2(110f, -440f), false, () => { _petiteChoisie = false; ChoisirFormat(-1, false); }, new Vector2(290f, 58f), 24);
            _boutonPetite = Bouton(racine, "", new Vector2(412f, -440f), false, () => { _petiteChoisie = true; ChoisirFormat(-1, false); }, new Vector2(290f, 58f), 24);

            _etDistance = Etiquette(racine, "DISTANCE ET DÉPART", -516);
            for (var i = 0; i < _boutonsDistance.Length; i++)
            {
                // The loop index is copied first because a C# for variable is shared by every
                // lambda; capturing i itself would leave every button holding its final value,
                // _boutonsDistance.Length.
                var indice = i;
                // Buttons are spaced 146 apart from x = 110 (110, 256, 402, …); slot i selects the
                // format stored at _indexDistances[i], not format i.
                _boutonsDistance[i] = Bouton(racine, "", new Vector2(110f + i * 146f, -548f), false, () => ChoisirFormat(_indexDistances[indice], false), new Vector2(138f, 58f), 18);
            }
            _etPartants = Etiquette(racine, "PARTANTS", -624);
            for (var i = 0; i < PartantsPossibles.Length; i++)
            {
                var valeur = PartantsPossibles[i];
                // valeur is copied per iteration for the same capture reason; picking a count
                // stores it and then reselects the current format with true.
                _boutonsPartants[i] = Bouton(racine, valeur.ToString(), new Vector2(110f + i * 120f, -656f), false,
                    () => { _partantsChoisis = valeur; ChoisirFormat(_formatChoisi, true); },
                    new Vector2(110f, 58f), 24);
            }

            _resumeCourse = Texte(racine, "", 23, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            _resumeCourse.horizontalOverflow = HorizontalWrapMode.Wrap;
            _resumeCourse.lineSpacing = 1.1f;
            Placer(_resumeCourse.rectTransform, new Vector2(0f, 1f), new Vector2(112f, -728f), new Vector2(720f, 66f));

            _boutonCourir = Bouton(racine, "COURIR", new Vector2(110f, -800f), true,
                () => { var offre = Courses[_formatChoisi]; offre.partants = _partantsChoisis; AvantLaCourse(offre); }, new Vector2(300f, 66f), 28);
            _boutonNuit = Bouton(racine, "", new Vector2(420f, -800f), false,
                () => { _nuitChoisie = !_nuitChoisie; MontrerNuit(); }, new Vector2(300f, 66f), 22);
            // The child Text of the night button is kept so its label can be rewritten; the
            // warm-up button's text is kept the same way.
            _texteNuit = _boutonNuit.GetComponentInChildren<Text>();
            _boutonChauffe = Bouton(racine, "", new Vector2(730f, -800f), false,
                () => { EchauffementChoisi = !EchauffementChoisi; MontrerNuit(); }, new Vector2(300f, 66f), 22);
            _texteEchauffement = _boutonChauffe.GetComponentInChildren<Text>();

            _etNiveau = Etiquette(racine, "NIVEAU DE L'ORDINATEUR", -962);
            for (var i = 0; i < _boutonsNiveau.Length; i++)
            {
                var indice = i;
                // The level buttons use the same 146 spacing as the distance buttons; picking one
                // stores the index in NiveauChoisi and refreshes the option labels through
                // MontrerNuit.
                _boutonsNiveau[i] = Bouton(racine, NomsNiveaux[i], new Vector2(110f + i * 146f, -994f), false, () =>
                {
                    NiveauChoisi = indice; MontrerNuit();
                }, new Vector2(138f, 52f), 18);
            }

            // Called once after the night, warm-up and level buttons all exist, so their labels
            // show the starting state before any tap.
            MontrerNuit();

            // RETOUR is placed at y = -880, between the COURIR row (-800) and the level label
            // (-962).
            _retourChoix = Bouton(racine, "RETOUR", new Vector2(110f, -880f), false, () => Afficher(_accueil), new Vector2(260f, 70f), 28);
            _boutonRegarder = Bouton(racine, "REGARDER CETTE COURSE", new Vector2(390f, -880f), false,
                () => { var offre = Courses[_formatChoisi]; offre.partants = _partantsChoisis; Lancer(offre, true); }, new Vector2(420f, 70f), 26);
            // The initial selection runs only after every distance and runner button exists, so
            // they can all reflect it.
            ChoisirFormat(_formatChoisi, true);
            ConstruireEcurie(canvas);
            ConstruireEnLigne(canvas);
            ConstruireConditions(canvas);
            ConstruireSalon(canvas);
            ConstruireDriver(canvas);
            ConstruireParametres(canvas);
            ConstruireLegendes(canvas);
            ConstruireBarreRetour(canvas);

            #endregion
        }

        private void AllerEnLigne()
        {
            // The online screen opens directly once the conditions have been accepted, and also
            // when no conditions screen was built.
            if (Reglages.ConditionsAcceptees || _conditions == null) Afficher(_enLigne);
            else Afficher(_conditions);
        }

        #endregion
        #region Profil du joueur

        /// <summary>
        /// L'écran du joueur : niveau, victoires, et la création du compte
        /// ou le changement de pseudo.
        /// </summary>
        private void ConstruireProfil(Transform racine)
        {
            _profil = Groupe(racine, "Profil");
            var r = _profil.transform;
            PanneauEcran(r, 1060f, Ecran.Tactile ? 1080f : 650f);

            Etiquette(r, "MON PROFIL", -300f);
            _profilTitre = Texte(r, "", 46, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            _profilTitre.font = Polices.Titre;
            Placer(_profilTitre.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -390f : -360f), new Vector2(760f, Ecran.Tactile ? 68f : 60f));
            _profilNiveau = Texte(r, "", 28, FontStyle.Bold, TextAnchor.MiddleLeft, Encre);
            Placer(_profilNiveau.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -466f : -420f), new Vector2(760f, Ecran.Tactile ? 56f : 40f));

            var fond = Boite(r, "Jauge d'expérience", StyleJeu.Verre);
            // The track is 700 wide; the bar inside is anchored to its left edge with a left
            // pivot, so any width given to it grows to the right.
            Placer(fond.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -532f : -466f), new Vector2(700f, MargePortrait));
            _profilJaugeFond = fond.rectTransform;
            var barre = Boite(fond.transform, "Expérience", Or);
            barre.rectTransform.anchorMin = new Vector2(0f, 0f);
            barre.rectTransform.anchorMax = new Vector2(0f, 1f);
            barre.rectTransform.pivot = new Vector2(0f, 0.5f);
            // Both X anchors are 0 and both offsets are zero, so the bar starts with zero width
            // and the full height of the track.
            barre.rectTransform.offsetMin = barre.rectTransform.offsetMax = Vector2.zero;
            _profilJauge = barre.rectTransform;
            _profilXp = Texte(r, "", 22, FontStyle.Bold, TextAnchor.MiddleRight, Pale);
            Placer(_profilXp.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -556f : -500f), new Vector2(700f, Ecran.Tactile ? 52f : 30f));

            // BandeauStats returns the text fields for the three figures through _profilChiffres.
            BandeauStats(r, Ecran.Tactile ? -650f : -560f, out _profilChiffres, "COURSES", "VICTOIRES", "PODIUMS");
            _profilPalmares = Texte(r, "", 22, FontStyle.Normal, TextAnchor.UpperLeft, Encre);
            _profilPalmares.horizontalOverflow = HorizontalWrapMode.Wrap;
            _profilPalmares.lineSpacing = 1.35f;
            Placer(_profilPalmares.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -800f : -648f), new Vector2(LargeLigne, Ecran.Tactile ? 240f : 150f));
            _profilEtat = Texte(r, "", 22, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            _profilEtat.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_profilEtat.rectTransform, new Vector2(0f, 1f), new Vector2(112f, Ecran.Tactile ? -1170f : -882f), new Vector2(LargeLigne, Ecran.Tactile ? 110f : 50f));

            _champCompte = Champ(r, new Vector2(112f, Ecran.Tactile ? -1060f : -806f),
                new Vector2(420f, Ecran.Tactile ? HauteurAuDoigt : 66f), SessionEnLigne.PseudoMemorise, "Votre pseudo", 18, false);
            _profilCreer = Bouton(r, "CRÉER MON COMPTE", new Vector2(552f, Ecran.Tactile ? -1060f : -806f), true, () =>
            {
                // A null field value is treated as empty and then trimmed, so "  Rex " is sent as
                // "Rex".
                var pseudo = (_champCompte.Valeur ?? "").Trim();
                // The country sent is the system region's two-letter code, or an empty string when
                // there is no current region; a null erreur in the callback means success.
                _profilEtat.text = "Création du compte…";
                // Le pays suit la région du système.
                CompteJoueur.Lancer(CompteJoueur.Creer(pseudo,
                    System.Globalization.RegionInfo.CurrentRegion != null ? System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName : "",
                    erreur => { _profilEtat.text = erreur ?? "Compte créé. Bonne chance !"; RemplirProfil(); }));
            }, new Vector2(Ecran.Tactile ? 460f : 300f, Ecran.Tactile ? HauteurAuDoigt : 66f), 24);
            // This button takes the same spot as CRÉER MON COMPTE (x = 552), so the two overlap.
            _profilChanger = Bouton(r, "CHANGER DE PSEUDO", new Vector2(552f, Ecran.Tactile ? -1060f : -806f), false, () =>
            {
                var pseudo = (_champCompte.Valeur ?? "").Trim();
                _profilEtat.text = "Changement en cours…";
                CompteJoueur.Lancer(CompteJoueur.ChangerPseudo(pseudo, erreur => { _profilEtat.text = erreur ?? "Pseudo changé."; RemplirProfil(); }));
            }, new Vector2(300f, 66f), 22);

            Bouton(r, "RETOUR", new Vector2(112f, -944f), false, () => Afficher(_accueil), new Vector2(260f, 70f), 28);
            // On touch screens these four buttons form a 2×2 grid at y = -1186 and -1294;
            // otherwise they sit in one row at y = -944, starting at 392 and spaced 320 apart.
            Bouton(r, "MES AMIS", Ecran.Tactile ? new Vector2(112f, -1186f) : new Vector2(392f, -944f), true, () => OuvrirAmis(_profil), new Vector2(Ecran.Tactile ? 460f : 300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
            Bouton(r, "LE CLASSÉ", Ecran.Tactile ? new Vector2(592f, -1186f) : new Vector2(712f, -944f), false, () => OuvrirClassement(_profil), new Vector2(Ecran.Tactile ? 460f : 300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
            Bouton(r, "MON ÉCURIE", Ecran.Tactile ? new Vector2(112f, -1294f) : new Vector2(1032f, -944f), false, () => OuvrirEcuries(_profil), new Vector2(Ecran.Tactile ? 460f : 300f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
            Bouton(r, "DÉFIS", Ecran.Tactile ? new Vector2(592f, -1294f) : new Vector2(1352f, -944f), false, () => OuvrirDefis(_profil), new Vector2(Ecran.Tactile ? 460f : 260f, Ecran.Tactile ? HauteurAuDoigt : 70f), 28);
            // The profile is built hidden and is only shown when a button passes it to Afficher.
            _profil.SetActive(false);
        }
        #endregion
    }
}
