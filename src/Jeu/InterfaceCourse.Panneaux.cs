/*
 * Builds and drives the race screen's dashboard panels: each Construire… method creates one panel
 * under the given root, fills fields of the partial class with its texts, images and groups, and
 * usually leaves it hidden until the refresh shows it. Update runs every frame, refreshes the
 * display through Rafraichir, then reads the keyboard shortcuts unless a text field has focus.
 * PasserEnLigne switches the same screen to a meeting: it sets the online flag before rebuilding,
 * so the panels built afterwards read it, and then adds chat and emojis. Shared helpers (Ligne,
 * Jauge, BoutonAutreCourse, TextureDesLignes) are reused by several panels, and
 * RafraichirCompteARebours animates the start countdown from the race's phase and start data.
 */
using System;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Les panneaux du tableau de bord que <see cref="Construire"/> pose, chacun nommé comme
    /// <see cref="PlaceEnPortrait"/> le cherche, et ce qui le fait vivre : le rafraîchissement à
    /// chaque image, les touches de l'aide, le passage en réunion.
    /// </summary>
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame. The display is refreshed first, even when no keyboard is available,
        /// so panels keep updating while a text field takes the input.
        /// </summary>
        void Update()
        {
            // Refreshes every panel before the keys are read, so a toggle made this frame shows
            // from the next refresh onward.
            Rafraichir();
            // Les touches que l'aide annonce ; rien pendant qu'un champ prend la saisie.
            Keyboard clavier = ChampTexte.Saisie ? null : Keyboard.current;
            // _horloge compte la seconde qui suit une bascule (radar ou caméra) : la touche V attend
            // qu'elle soit passée, une bascule à la fois.
            _horloge = Mathf.Max(0f, _horloge - Time.unscaledDeltaTime);
            // Without a keyboard, or before the placement object exists, no shortcut is read. The
            // cooldown above has still been counted down by this point.
            if (clavier == null || _place == null) return;
            // V is ignored while the cooldown is above zero. Example: with the cooldown at 0.4 s
            // and 16 ms frames, the key works again after about 25 frames.
            if (clavier.vKey.wasPressedThisFrame && _horloge <= 0f) BasculerRadar();
            // Everything below applies only to a meeting played online; offline, the keyboard
            // stops at the radar key.
            if (!_enLigne) return;
            // T opens the chat only when it is closed, so holding or repeating T does not reopen
            // it.
            if (clavier.tKey.wasPressedThisFrame && !_chatOuvert) OuvrirChat();
            // The ten digit keys map to emoji indexes 0 to 9 through ToucheChiffre, and only once
            // the palette exists.
            if (_emojiPalette != null)
                for (int i = 0; i < 10; i++)
                    if (ToucheChiffre(clavier, i).wasPressedThisFrame) EnvoyerEmoji(i);
        }

        /// <summary>
        /// La course se court en réunion (appelé par <see cref="InterfaceReunion"/>) : l'aide du
        /// clavier en ligne, le chat et les émojis ; pas d'autre course à relancer d'ici.
        /// </summary>
        public void PasserEnLigne()
        {
            // The flag is set before Construire so the panels it builds, such as the finish panel
            // whose replay button is shown only offline, already see the online state.
            _enLigne = true;
            Construire();
            // The online help text replaces whatever Construire wrote there.
            if (_aide != null) _aide.text = AideEnLigne;
            // The replay button is hidden here as well, because no other race can be started from
            // this screen during a meeting.
            if (_boutonAutre != null) _boutonAutre.SetActive(false);
            // Chat and emojis hang off the same UI root as the other panels, and only in online
            // mode.
            ConstruireChat(_racineUI);
            ConstruireEmojis(_racineUI);
        }

        /// <summary>Une autre course, comme la touche R : hors ligne seulement.</summary>
        void Relancer()
        {
            // Does nothing with no race, or with an online race. The podium and finish buttons are
            // wired to this method, so clicking them during a meeting has no effect.
            if (course != null && !course.EnLigne) course.Preparer();
        }

        void ConstruireChrono(Transform racine)
        {
            // Sur tactile, le bas de la colonne de gauche ; sinon en haut à droite.
            RectTransform panneau = _compact
                ? Panneau(racine, "Chrono", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarHaut, -790f), new Vector2(RadarLargeur, 124f))
                : Panneau(racine, "Chrono", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-RadarHaut, -32f), new Vector2(RadarLargeur, 124f));
            // Starts the timer at zero and uses the title font for the large digits.
            _chrono = Texte(panneau, Chrono(0), 44, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
            _chrono.font = Polices.Titre;
            Placer(_chrono.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -6f), new Vector2(290f, 52f));
            // The second line starts empty and is filled by the refresh.
            _chronoTete = Texte(panneau, "", 16, FontStyle.Normal, TextAnchor.UpperLeft, Pale);
            Placer(_chronoTete.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -62f), new Vector2(290f, 22f));
            // The split line is drawn in gold, which sets it apart from the pale second line.
            _chronoPartiel = Texte(panneau, "", 16, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_chronoPartiel.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(22f, -90f), new Vector2(290f, 22f));
        }

        /// <summary>Les cinq premiers, puis une sixième ligne pour le joueur quand il est plus loin.</summary>
        void ConstruireClassement(Transform racine)
        {
            // In compact mode the panel sits in the left column above the timer; otherwise it sits
            // under the timer on the right. Both placements keep the same 440 by 246 size.
            RectTransform panneau = _compact
                ? Panneau(racine, "Classement", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarHaut, -602f), new Vector2(440f, 246f))
                : Panneau(racine, "Classement", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-RadarHaut, -164f), new Vector2(440f, 246f));
            // Only the compact layout is shrunk by PanneauDiscret; the wide layout keeps full
            // scale.
            if (_compact) panneau.localScale = Vector3.one * PanneauDiscret;
            Placer(Texte(panneau, "CLASSEMENT", 15, FontStyle.Bold, TextAnchor.UpperLeft, Or).rectTransform,
                   new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarMarge, -8f), new Vector2(200f, 20f));
            // Six rows 34 px apart, starting 34 px below the top: y = -34, -68, …, -204, each 32
            // px tall, so the last row ends at -236 inside the 246 px panel.
            for (int i = 0; i < 6; i++) _classement.Add(Ligne(panneau, -34f - i * 34f, 32f, 17));
        }

        /// <summary>Une ligne de tableau sous le haut du panneau : place, casaque, nom, écart, réduction.</summary>
        LigneClassement Ligne(RectTransform panneau, float y, float hauteur, int taille)
        {
            // Builds one table row. Each row is a fully transparent image stretched across the
            // panel, with a 20 px inset, and its texts are children of that image.
            var l = new LigneClassement();
            // The alpha is zero, so the row background is invisible until the refresh gives it a
            // colour. It still serves as the row's parent and its root object.
            l.fond = Boite(panneau, "Ligne", new Color(1f, 1f, 1f, 0f));
            // The root is the object that gets switched on and off, which shows or hides the whole
            // row at once.
            l.racine = l.fond.gameObject;
            Placer(l.fond.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, y), new Vector2(-20f, hauteur));
            Transform ligne = l.fond.transform;
            l.place = Texte(ligne, "", taille, FontStyle.Bold, TextAnchor.MiddleRight, Encre);
            // The place number is right-aligned in a 36 px column, so numbers with one digit and
            // with two digits line up.
            Placer(l.place.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(4f, 0f), new Vector2(36f, 0f));
            // The silk swatch is a 16 px square centred vertically, 48 px from the left edge,
            // between the place column and the name.
            l.casaque = Boite(ligne, "Casaque", Or);
            Placer(l.casaque.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(48f, 0f), new Vector2(16f, 16f));
            l.nom = Texte(ligne, "", taille, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            Etirer(l.nom.rectTransform);
            // The name stretches between a 74 px left inset and a 176 px right inset. The right
            // inset leaves room for the two 80 px columns at the right edge.
            l.nom.rectTransform.offsetMin = new Vector2(74f, 0f);
            l.nom.rectTransform.offsetMax = new Vector2(-176f, 0f);
            // The gap and the reduction use a font two points smaller than the row and the pale
            // colour, so the name stays the main text.
            l.ecart = Texte(ligne, "", taille - 2, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
            Placer(l.ecart.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-92f, 0f), new Vector2(80f, 0f));
            l.reduction = Texte(ligne, "", taille - 2, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
            Placer(l.reduction.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-6f, 0f), new Vector2(80f, 0f));
            // Every row starts hidden; a row with nothing to show stays hidden.
            l.racine.SetActive(false);
            return l;
        }

        /// <summary>L'allure et ses cinq crans, les jauges du souffle, du risque, de la réserve et du moral, l'état.</summary>
        void ConstruireTableauDeBord(Transform racine)
        {
            // In compact mode the dashboard goes at the top of the left column; otherwise it is
            // anchored to the bottom left corner.
            RectTransform panneau = _compact
                ? Panneau(racine, "Tableau de bord", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(RadarHaut, -178f), new Vector2(480f, 292f))
                : Panneau(racine, "Tableau de bord", new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(RadarHaut, 32f), new Vector2(480f, 292f));
            if (_compact) panneau.localScale = Vector3.one * PanneauDiscret;

            // Opens on the name at index 2 of NomsAllures until the refresh sets the real pace.
            _allure = Texte(panneau, NomsAllures[2], 28, FontStyle.Bold, TextAnchor.UpperLeft, Encre);
            Placer(_allure.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -10f), new Vector2(440f, 36f));
            // Only the compact layout gets its own speed text, right-aligned on the pace line.
            if (_compact)
            {
                _vitesseTexte = Texte(panneau, "", 28, FontStyle.Bold, TextAnchor.UpperRight, Encre);
                Placer(_vitesseTexte.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-20f, -10f), new Vector2(160f, 36f));
            }
            // The pace steps are 80 px bars spaced 88 px apart. With five steps, step i = 4 starts
            // at x = 372 and ends at 452, inside the 480 px panel.
            for (int i = 0; i < _crans.Length; i++)
            {
                _crans[i] = Boite(panneau, "Cran " + (i + 1), FondClair);
                Placer(_crans[i].rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f + i * 88f, -52f), new Vector2(80f, 8f));
            }

            // The gauges are 46 px apart (-66, -112, -158, -204). The souffle title text is
            // discarded because it never changes.
            _souffle = Jauge(panneau, "SOUFFLE", -66f, out _, out _souffleValeur);
            // The ceiling marker is parented to the souffle bar's background, the parent of the
            // fill that Jauge returns, so it shares the bar's anchor space.
            _plafond = Boite(_souffle.transform.parent, "Plafond", Encre);
            // The risk gauge is the only one that keeps its title text, so the refresh can change
            // it.
            _risque = Jauge(panneau, "RISQUE DE FAUTE", -112f, out _risqueTitre, out _risqueTexte);
            // Le rouge du risque commence à 0,7 : la zone sous la barre, le repère par-dessus.
            _zoneRouge = Boite(_risque.transform.parent, "Zone rouge", new Color(RougeVif.r, RougeVif.g, RougeVif.b, 0.3f));
            // The zone is stretched to the whole bar, then its left anchor is moved to 0.7, so it
            // covers the last 30% of the bar whatever its width.
            Etirer(_zoneRouge.rectTransform);
            _zoneRouge.rectTransform.anchorMin = new Vector2(0.7f, 0f);
            _zoneRouge.transform.SetAsFirstSibling();
            // A 3 px wide mark at 70% of the bar's width, added after the fill so it is drawn over
            // it.
            _repereRouge = Boite(_risque.transform.parent, "Repère rouge", RougeVif);
            Placer(_repereRouge.rectTransform, new Vector2(0.7f, 0.5f), new Vector2(0.7f, 0.5f), Vector2.zero, new Vector2(3f, 20f));
            // The reserve and moral titles are discarded the same way as the souffle title.
            _reserve = Jauge(panneau, "RÉSERVE", -158f, out _, out _reserveTexte);
            _moral = Jauge(panneau, "MORAL", -204f, out _, out _moralTexte);

            // The status line sits below the last gauge, 252 px from the top.
            _etat = Texte(panneau, "", 17, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Placer(_etat.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, -252f), new Vector2(440f, 28f));
        }

        /// <summary>Une jauge du tableau de bord : son titre, sa valeur à droite, sa barre ; rend le remplissage, que <c>anchorMax.x</c> règle.</summary>
        Image Jauge(RectTransform panneau, string titre, float y, out Text titreTexte, out Text valeur)
        {
            // The title and the value share the same row y; the bar background sits 24 px lower
            // and is 12 px tall.
            titreTexte = Texte(panneau, titre, 14, FontStyle.Bold, TextAnchor.UpperLeft, Pale);
            Placer(titreTexte.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(20f, y), new Vector2(260f, 20f));
            valeur = Texte(panneau, "", 15, FontStyle.Bold, TextAnchor.UpperRight, Encre);
            Placer(valeur.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-20f, y), new Vector2(200f, 20f));
            // The bar background is named after the gauge title, which keeps each gauge's parts
            // apart in the hierarchy.
            RectTransform fond = Boite(panneau, titre, FondClair).rectTransform;
            // Stretched across the panel, 20 px from each side (the width is -40).
            Placer(fond, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, y - 24f), new Vector2(-40f, 12f));
            Image plein = Boite(fond, "Remplissage", Or);
            // The fill is stretched to the full bar, so a fraction such as 0.35 set on anchorMax.x
            // draws a bar 35% full.
            Etirer(plein.rectTransform);
            return plein;
        }

        /// <summary>La mise en ligne du départ : le temps qui reste, la place par rapport à l'aile ou à l'élastique, un curseur.</summary>
        void ConstruireMiseEnLigne(Transform racine)
        {
            // Centred at the top of the screen, 700 px wide. All its parts are children, so
            // switching _miseEnLigne shows or hides the whole block.
            RectTransform panneau = Panneau(racine, "Mise en ligne", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                                            new Vector2(0f, -32f), new Vector2(700f, 176f));
            _miseEnLigne = panneau.gameObject;
            _miseTitre = Texte(panneau, "", 20, FontStyle.Bold, TextAnchor.UpperCenter, Pale);
            Placer(_miseTitre.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -12f), new Vector2(-40f, 26f));
            // Uses the title font at 40 points, the largest text in this panel.
            _miseEtat = Texte(panneau, "", 40, FontStyle.Bold, TextAnchor.MiddleCenter, Vert);
            _miseEtat.font = Polices.Titre;
            Placer(_miseEtat.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -42f), new Vector2(-40f, 52f));
            _miseDetail = Texte(panneau, "", 18, FontStyle.Normal, TextAnchor.UpperCenter, Encre);
            Placer(_miseDetail.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -100f), new Vector2(-40f, 24f));
            // A thin track 10 px high near the bottom of the panel, 40 px in from each side.
            RectTransform jauge = Boite(panneau, "Jauge", FondClair).rectTransform;
            Placer(jauge, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 22f), new Vector2(-80f, 10f));
            _miseJauge = Boite(jauge, "Curseur", Or).rectTransform;
            // The cursor's pivot is its centre, so the position the refresh gives it marks its
            // middle, not its left edge.
            _miseJauge.pivot = new Vector2(0.5f, 0.5f);
            _miseJauge.sizeDelta = new Vector2(8f, 10f);
            // Hidden until the start's lining-up phase.
            _miseEnLigne.SetActive(false);
        }

        void ConstruireCompteARebours(Transform racine)
        {
            // A bare RectTransform with no background box, unlike the panels built through
            // Panneau, so only the digits show over the scene.
            var panneau = new GameObject("Compte à rebours", typeof(RectTransform)).GetComponent<RectTransform>();
            panneau.SetParent(racine, false);
            Placer(panneau, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(600f, 220f));
            _compte = Texte(panneau, "", 150, FontStyle.Bold, TextAnchor.MiddleCenter, Or);
            _compte.font = Polices.Titre;
            Etirer(_compte.rectTransform);
            // Starts hidden; RafraichirCompteARebours switches it on only when it has text to
            // show.
            panneau.gameObject.SetActive(false);
        }

        /// <summary>
        /// Les dernières secondes avant le lâcher en grands chiffres, puis « TOP ! » au lâcher. Le
        /// compte s'arme pendant la mise en place : une course prise déjà lancée n'a pas de top.
        /// </summary>
        void RafraichirCompteARebours(float dt)
        {
            // An empty text stands for no countdown, and it hides the panel below.
            string texte = "";
            Depart depart = course.LeDepart;
            if (course.Phase == PhaseCourse.MiseEnPlace && depart != null && !course.EnPresentation)
            {
                // The TOP is armed only while the start is being set up. A race joined after that
                // never arms it.
                _voltePrete = true;
                // Le même compte que la mise en ligne ; voiture à l'arrêt (la volte), pas de chiffre.
                double reste = depart.V >= 0.1 ? Math.Max(0, -depart.CarX / Math.Max(1, depart.V)) : 99;
                // Example: CarX = -25 and V = 10 give 2.5 s, which rounds up to "3". At the line
                // (reste = 0) the rounding gives 0, and Max keeps it at "1". Above 3 s nothing
                // shows.
                if (reste <= 3) texte = Mathf.Max(1, Mathf.CeilToInt((float)reste)).ToString();
            }
            else if (_voltePrete && course.Phase == PhaseCourse.Course)
            {
                // The flag is cleared at once, so the TOP is triggered only once per start.
                _voltePrete = false;
                // Unscaled time keeps the 1.2 s display the same length even if the game's time
                // scale changes.
                _topJusqua = Time.unscaledTime + 1.2f;
            }
            // The TOP text overrides any digit, and only during the Course phase.
            if (course.Phase == PhaseCourse.Course && Time.unscaledTime < _topJusqua) texte = "TOP !";
            // The timer restarts on every change of text, so each new digit gets its own grow
            // animation.
            if (_compte.text != texte) { _compte.text = texte; _compteDepuis = 0f; }
            _compteDepuis += dt;
            GameObject panneau = _compte.transform.parent.gameObject;
            // The countdown is hidden while _programmeMontre is set, even when there is text.
            bool montrer = texte.Length > 0 && !_programmeMontre;
            // The object is switched only when its state differs, so nothing is toggled on frames
            // where it stays the same.
            if (panneau.activeSelf != montrer) panneau.SetActive(montrer);
            // Chaque chiffre arrive en grand et se pose en un quart de seconde.
            _compte.rectTransform.localScale = Vector3.one * (1f + 0.5f * (1f - Mathf.Clamp01(_compteDepuis / 0.25f)));
        }

        void ConstruireAnnonce(Transform racine)
        {
            // A 1120 by 72 banner at the top centre of the screen.
            _annonce = Panneau(racine, "Annonce", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(1120f, 72f));
            _annonceGroupe = _annonce.gameObject.AddComponent<CanvasGroup>();
            // The group's alpha starts at zero and it never blocks raycasts, so the invisible
            // banner cannot catch clicks meant for what lies beneath.
            _annonceGroupe.blocksRaycasts = false;
            _annonceGroupe.alpha = 0f;
            _annonceTexte = Texte(_annonce, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            // The text wraps inside the banner instead of running past its edges, with 24 px side
            // margins and 4 px at top and bottom.
            _annonceTexte.horizontalOverflow = HorizontalWrapMode.Wrap;
            Etirer(_annonceTexte.rectTransform);
            _annonceTexte.rectTransform.offsetMin = new Vector2(24f, 4f);
            _annonceTexte.rectTransform.offsetMax = new Vector2(-24f, -4f);
        }

        /// <summary>Les lignes de vitesse de l'attaque : des rayons sur tout l'écran, sous les panneaux.</summary>
        void ConstruireLignesVitesse(Transform racine)
        {
            // The texture is built once and reused whenever the panels are rebuilt.
            if (_textureLignes == null) _textureLignes = TextureDesLignes();
            var go = new GameObject("Lignes de vitesse", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(racine, false);
            // Placed as the root's first child, it draws behind every panel added to that root.
            go.transform.SetAsFirstSibling();
            _lignesVitesse = go.GetComponent<RawImage>();
            _lignesVitesse.texture = _textureLignes;
            // The rays must not take pointer events, because they cover the whole screen.
            _lignesVitesse.raycastTarget = false;
            // Assez grand pour couvrir l'écran sous n'importe quel angle.
            Etirer(_lignesVitesse.rectTransform);
            _lignesVitesse.rectTransform.offsetMin = new Vector2(-1200f, -1200f);
            _lignesVitesse.rectTransform.offsetMax = new Vector2(1200f, 1200f);
            // Hidden by default; the refresh shows it during the attack.
            go.SetActive(false);
        }

        /// <summary>Des rayons blancs partis du centre, transparents au milieu, nets vers les bords.</summary>
        static Texture2D TextureDesLignes()
        {
            // The texture is 256 px square. r is 0 at the centre and 1 at the middle of each edge,
            // about 1.41 in the corners.
            const int n = 256;
            // Clamp keeps the edge pixels from wrapping onto the opposite side, and DontSave keeps
            // the runtime texture out of saved scene data.
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x - n / 2f, dy = y - n / 2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (n / 2f);
                    // Un secteur de deux degrés sur sept porte un rayon.
                    int secteur = (int)((Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 180f) / 2f);
                    bool rayon = secteur % 7 == 0;
                    // The alpha is 0 up to r = 0.55 and climbs to 255 at r = 1. Example: r = 0.775
                    // gives 0.5, that is alpha 127. Corners clamp at 255.
                    byte a = rayon ? (byte)(255f * Mathf.Clamp01((r - 0.55f) / 0.45f)) : (byte)0;
                    pixels[y * n + x] = new Color32(255, 255, 255, a);
                }
            texture.SetPixels32(pixels);
            // No mipmaps are generated, and the pixel data stays readable after upload.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>Pendant la cérémonie : les trois premiers du podium, et de quoi courir une autre course.</summary>
        void ConstruireLegendePodium(Transform racine)
        {
            // A bottom-centre band, 1200 px wide, 120 px above the bottom edge.
            _legendePodium = Panneau(racine, "Légende du podium", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                     new Vector2(0f, 120f), new Vector2(1200f, 120f));
            Placer(Texte(_legendePodium, "LE PODIUM", 15, FontStyle.Bold, TextAnchor.UpperLeft, Pale).rectTransform,
                   new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -10f), new Vector2(300f, 20f));
            _legendeNoms = Texte(_legendePodium, "", 26, FontStyle.Bold, TextAnchor.MiddleLeft, Or);
            Etirer(_legendeNoms.rectTransform);
            _legendeNoms.rectTransform.offsetMin = new Vector2(24f, 8f);
            // The names stop 400 px from the right edge, which keeps them clear of the 360 px
            // button placed 18 px from that edge.
            _legendeNoms.rectTransform.offsetMax = new Vector2(-400f, -34f);
            // A second replay button belongs to this legend; it is kept apart from _boutonAutre,
            // the one on the finish panel.
            _relancePodium = BoutonAutreCourse(_legendePodium, new Vector2(1f, 0.5f), new Vector2(-18f, 0f), new Vector2(360f, 64f));
            _legendePodium.gameObject.SetActive(false);
        }

        GameObject BoutonAutreCourse(RectTransform parent, Vector2 ancre, Vector2 position, Vector2 taille)
        {
            // Dark text on a gold box. The box is both the button's graphic and its click target.
            Image fond = Boite(parent, "Courir une autre course", Or);
            Placer(fond.rectTransform, ancre, ancre, position, taille);
            Etirer(Texte(fond.transform, "COURIR UNE AUTRE COURSE", 20, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.05f, 0.07f, 0.06f)).rectTransform);
            Button b = fond.gameObject.AddComponent<Button>();
            b.targetGraphic = fond;
            // Every replay button built here calls Relancer, so each one does nothing online.
            b.onClick.AddListener(Relancer);
            // The object is returned so the caller can show or hide the button.
            return fond.gameObject;
        }

        void ConstruireFrottement(Transform racine)
        {
            RectTransform panneau = Panneau(racine, "Frottement", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                            new Vector2(0f, 110f), new Vector2(440f, 62f));
            // Same invisible-until-faded setup as the announcement: alpha 0 and no raycast
            // blocking.
            _frottementGroupe = panneau.gameObject.AddComponent<CanvasGroup>();
            _frottementGroupe.blocksRaycasts = false;
            _frottementGroupe.alpha = 0f;
            // Reuses a dashboard gauge inside a 62 px panel. The title text is discarded, and the
            // bar and the value are kept for the refresh.
            _frottementBarre = Jauge(panneau, "FROTTEMENT", -8f, out _, out _frottementValeur);
        }

        /// <summary>Le commentaire écrit du speaker.</summary>
        void ConstruireCommentaire(Transform racine)
        {
            RectTransform panneau = Panneau(racine, "Speaker", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                            new Vector2(0f, 250f), new Vector2(1000f, 52f));
            // Starts fully transparent and lets clicks pass through, like the announcement and
            // rubbing panels.
            _commentaireGroupe = panneau.gameObject.AddComponent<CanvasGroup>();
            _commentaireGroupe.blocksRaycasts = false;
            _commentaireGroupe.alpha = 0f;
            // Italic sets the commentary apart from the other bottom texts, with 18 px side
            // insets.
            _commentaireTexte = Texte(panneau, "", 21, FontStyle.Italic, TextAnchor.MiddleCenter, Encre);
            Etirer(_commentaireTexte.rectTransform);
            _commentaireTexte.rectTransform.offsetMin = new Vector2(18f, 0f);
            _commentaireTexte.rectTransform.offsetMax = new Vector2(-18f, 0f);
        }

        /// <summary>Le bandeau du cheval regardé ; le toucher passe au cheval suivant.</summary>
        void ConstruireSpectateur(Transform racine)
        {
            RectTransform panneau = Panneau(racine, "Spectateur", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                            new Vector2(0f, 180f), new Vector2(1100f, 48f));
            _spectateurTexte = Texte(panneau, "", 19, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            Etirer(_spectateurTexte.rectTransform);
            // The whole band is a touch target. The null check matters because the tap can come
            // when no race is bound.
            panneau.gameObject.AddComponent<ToucheSimple>().Action = () => { if (course != null) course.DemanderSuivant(); };
            _spectateur = panneau.gameObject;
            // Shown only when watching; it starts hidden.
            _spectateur.SetActive(false);
        }

        /// <summary>L'arrivée : le podium des trois premiers, le photo-finish, les suivants avec leur réduction.</summary>
        void ConstruireArrivee(Transform racine)
        {
            // With 13 rows the panel is 212 + 13 × 30 + 96 = 698 px tall: the podium area, the
            // rows, then room for the button.
            const int lignes = 13;
            RectTransform panneau = Panneau(racine, "Arrivée", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                            new Vector2(0f, 20f), new Vector2(820f, 212f + lignes * 30f + 96f));
            _arrivee = panneau.gameObject;

            Text titre = Texte(panneau, "ARRIVÉE", 34, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            titre.font = Polices.Titre;
            Placer(titre.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(28f, -14f), new Vector2(300f, 44f));
            // The photo-finish note sits on the title's line, right-aligned and orange, and starts
            // empty.
            _photoFinish = Texte(panneau, "", 22, FontStyle.Bold, TextAnchor.UpperRight, Orange);
            Placer(_photoFinish.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-28f, -22f), new Vector2(300f, 30f));

            // Le premier au milieu et plus haut, le deuxième à sa gauche, le troisième à sa droite.
            float[] colonnes = { 0f, -260f, 260f };
            for (int p = 0; p < 3; p++)
            {
                RectTransform marche = Boite(panneau, "Podium " + (p + 1), FondClair).rectTransform;
                // Columns 0, -260 and 260 for places 1 to 3. The first step is placed 20 px higher
                // (-66 against -86).
                Placer(marche, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(colonnes[p], p == 0 ? -66f : -86f), new Vector2(250f, 124f));
                // Labels come from Places[1] to Places[3], so index 0 of that table is not used
                // here.
                Placer(Texte(marche, Places[p + 1], 24, FontStyle.Bold, TextAnchor.UpperLeft, Or).rectTransform,
                       new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14f, -8f), new Vector2(80f, 30f));
                _podiumCasaques[p] = Boite(marche, "Casaque", Or);
                Placer(_podiumCasaques[p].rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14f, -10f), new Vector2(28f, 28f));
                // Names start as a dash until the refresh fills the podium.
                _podiumNoms[p] = Texte(marche, "—", 19, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
                Placer(_podiumNoms[p].rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -52f), new Vector2(-16f, 28f));
                _podiumTemps[p] = Texte(marche, "", 17, FontStyle.Normal, TextAnchor.MiddleCenter, Pale);
                Placer(_podiumTemps[p].rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -86f), new Vector2(-16f, 24f));
            }

            // Results rows are 30 px apart from y = -222; the last row (i = 12) sits at -582 and
            // is 28 px tall.
            for (int i = 0; i < lignes; i++) _resultats.Add(Ligne(panneau, -222f - i * 30f, 28f, 18));

            _boutonAutre = BoutonAutreCourse(panneau, new Vector2(0.5f, 0f), new Vector2(0f, 18f), new Vector2(420f, 64f));
            // The button is shown only offline, which is why PasserEnLigne sets _enLigne before
            // rebuilding.
            _boutonAutre.SetActive(!_enLigne);
            _arrivee.SetActive(false);
        }

        /// <summary>L'aide au doigt des contrôles tactiles, tant qu'elle est voulue (<see cref="AideAuDoigtVisible"/>).</summary>
        void ConstruireAideDoigt(Transform racine)
        {
            // When the help is not wanted, neither the panel nor _aideDoigt nor _aideBoite is
            // created here, so other code must tolerate them being absent.
            if (!AideAuDoigtVisible) return;
            RectTransform panneau = Panneau(racine, "Aide au doigt", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                            new Vector2(0f, 320f), new Vector2(1000f, 80f));
            // The text wraps within 20 px side margins and 6 px top and bottom margins.
            _aideDoigt = Texte(panneau, AideDoigt, 18, FontStyle.Normal, TextAnchor.MiddleCenter, Encre);
            _aideDoigt.horizontalOverflow = HorizontalWrapMode.Wrap;
            Etirer(_aideDoigt.rectTransform);
            _aideDoigt.rectTransform.offsetMin = new Vector2(20f, 6f);
            _aideDoigt.rectTransform.offsetMax = new Vector2(-20f, -6f);
            _aideBoite = panneau.gameObject;
            // Built hidden; _aideBoite is the object that gets toggled later.
            _aideBoite.SetActive(false);
        }
    }
}
