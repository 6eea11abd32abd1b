/*
 * Builds the race HUD in code and lays it out again whenever the screen orientation or the number
 * of panels changes. Construire creates one overlay canvas with a scaler and a safe-area root,
 * then calls the panel builders in a fixed order, and each builder adds a named child under that
 * root. AdapterEcran records each root child's build-time placement the first time it sees that
 * child. In portrait it moves the children that PlaceEnPortrait knows by name and restores every
 * other child to its recorded placement. The track map and the radar share one spot, and
 * BasculerRadar flips the stored Reglages.Radar choice from a V-key label or a touch on either
 * panel.
 */
using UnityEngine;
using UnityEngine.UI;
using LanmeRex.Simulation;
using System;
using System.Linq;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le tableau de bord de la course.
    ///
    /// <para><b>Changer la position d'un panneau</b></para>
    /// Chaque panneau est posé avec <see cref="Placer"/>, c'est-à-dire par trois
    /// chiffres : l'ancre, le pivot et le décalage. Les changer déplace le panneau
    /// sur l'écran sans toucher à ses éléments.
    ///
    /// Le plan de la piste et le <b>radar</b> se choisissent d'une touche
    /// (<see cref="Reglages.Radar"/>, touche <b>V</b>).
    /// </summary>
    public sealed partial class InterfaceCourse : MonoBehaviour
    {
        /// <summary>
        /// Handed to the Celebration component that Construire adds, so it must be assigned before
        /// Start runs.
        /// </summary>
        public CourseJeu course;

        // --------------------------------------------------------------
        // Les éléments affichés
        // --------------------------------------------------------------

        Font _police;

        /// <summary>
        /// _place stays null until Construire runs, and Construire checks it to build the HUD only
        /// once.
        /// </summary>
        Text   _place, _placeSur, _distance;
        Text   _allure, _souffleValeur, _risqueTexte;
        Text   _risqueTitre, _reserveTexte, _etat, _moralTexte;
        Text   _chrono, _chronoTete, _chronoPartiel;
        CanvasGroup _commentaireGroupe;
        Text   _commentaireTexte;

        /// <summary>Le panneau du plan de la piste.</summary>
        RectTransform _plan, _poteauPlan;
        Course _coursePlan;
        float  _planXMin, _planZMin, _planEchelle;
        float  _planDecalX, _planDecalY;

        /// <summary>Le radar.</summary>
        RectTransform _radar, _radarPiste;
        RectTransform _alerteExterieur;
        Text _alerteExterieurTexte;
        Course _courseRadar;
        Coureur _joueurRadar;
        /// <summary>
        /// RadarLargeur is the width of the place, map, radar and left-column alert panels.
        /// RadarHauteur is the radar height and also the width of the distance text. RadarMarge
        /// insets the radar title and, on touch screens, the progress bar.
        /// </summary>
        const float RadarLargeur = 330f, RadarHauteur = 290f, RadarMarge = 14f;
        /// <summary>
        /// RadarHaut serves as the 32-unit inset from the left edge for the left column, and
        /// PlaceEnPortrait reuses it as a right-edge inset.
        /// </summary>
        const float RadarHaut = 32f, RadarBas = 24f, RadarDevant = 25f, RadarDerriere = 35f;
        const float RadarLignes = 5f;
        const float MarqueLargeur = 28f, MarqueHauteur = 24f;
        bool _alerteSousRadar;

        UnityEngine.UI.Image _cameraFond;
        Text   _cameraTexte;
        CameraCourse _cameraCourse;
        float  _prochaineRechercheCamera;

        GameObject _chatBouton, _chatSaisie, _chatRapides, _chatModeration;
        Text _moderationTitre;
        CanvasGroup _chatGroupe;
        Text   _chatTexte;
        ChampTexte _chatChamp;
        bool _chatOuvert;
        GameObject _emojiPalette;
        RectTransform _emojiReactions;
        EtiquettesJoueurs _etiquettesJoueurs;
        GameObject _chevalTire;
        CanvasScaler _echelle;
        /// <summary>
        /// Nullable so that the first AdapterEcran call always sees a change, because a bool never
        /// equals null.
        /// </summary>
        bool? _portraitApplique;
        /// <summary>
        /// The root's child count at the last layout pass; a new panel changes it and triggers a
        /// fresh pass.
        /// </summary>
        int    _panneauxVus;
        GestesTactiles _gestes;
        /// <summary>Le lieu de doigter, montré dans les contrôles tactiles.</summary>
        Text _aideDoigt;
        GameObject _aideBoite;
        Text _vitesseTexte;
        const bool AideAuDoigtVisible = false;
        Text   _chevalTireNom, _chevalTireFiche, _chevalTireTitre;
        Text   _terrain;
        CanvasGroup _piecesGroupe;
        Text   _piecesTexte;
        Image  _zoneRouge;
        Image  _repereRouge;
        GameObject _spectateur;
        Text   _spectateurTexte;
        Text   _photoFinish;

        RectTransform _progressionJoueur, _progressionFond;
        Image  _souffle, _risque, _reserve, _plafond, _moral;
        CanvasGroup _annonceGroupe, _frottementGroupe;

        float _penteSouffle;
        Course _courseSouffle;

        Image  _frottementBarre;
        Text   _frottementValeur;
        float  _frottementVisible;
        Text   _annonceTexte;

        RectTransform _annonce;
        GameObject _miseEnLigne;
        Text   _miseTitre, _miseEtat, _miseDetail, _compte;

        // --------------------------------------------------------------
        // Ce que le corps sent et que les chiffres ne montrent pas
        // --------------------------------------------------------------

        RawImage _lignesVitesse;
        /// <summary>
        /// Static, so one texture is shared by every instance of the class.
        /// </summary>
        static Texture2D _textureLignes;
        float _prochainesLignes;

        string _placeMesuree;
        RectTransform _legendePodium;
        Text _legendeNoms;
        float _compteDepuis, _topJusqua;
        bool _voltePrete;
        RectTransform _miseJauge;

        // --------------------------------------------------------------
        // Le classement
        // --------------------------------------------------------------

        GameObject _arrivee;
        float _prochainChrono, _prochainClassement;
        Course _coursePassages;

        Course _courseAffichee;

        // --------------------------------------------------------------

        Canvas _canvas;
        BlocRenes _renes;
        CommandesEcran _commandes;
        Transform _racineUI;
        bool _simple, _compact;
        float _depuisMiseEnPlace;
        Text _aide;
        Image _boutonMenu;
        Image _boutonProgramme;
        GameObject _relancePodium;
        GameObject _programme;
        GameObject _boutonCourir;
        RectTransform _programmePanneau;
        Image _voileProgramme;
        Text _programmeChargement;
        Text _programmeCompte;
        RectTransform _fermerProgramme;
        Text _programmeTitre, _programmeSousTitre;
        Course _programmeCourse;
        float _qualitesLargeur;
        bool _programmeMontre;
        bool _programmeVu;
        bool _derriereLeProgramme;
        float _programmeDepuis;
        Text _boutonMenuTexte;
        GameObject _boutonAutre;
        bool _enLigne;

        /// <summary>Le lexique du clavier.</summary>
        const string AideSolo =
            "C caméra    O déboucher les oreilles    V radar    A E ou clic droit : regarder    R recommencer    Échap menu";
        const string AideDoigt =
            "Tenez la main gauche ou la main droite pour tourner · ALLURE + et − pour le rythme · RETENIR et ATTAQUE · OREILLES pour le réveiller dans le final";
        const string AideEnLigne =
            "C caméra    O oreilles    V radar    T chat    1-0 émojis    A E ou clic droit : regarder    Échap quitter la réunion";
        float _horloge;
        /// <summary>
        /// Scales for shrunk panels on touch screens: 0.72 for place, chrono, radar and map, and
        /// 0.6 for the dashboard and standings.
        /// </summary>
        const float PetitPanneau = 0.72f, PanneauDiscret = 0.6f;

        /// <summary>
        /// Builds an array of n strings by calling faire once for each index from 0 to n-1; with n
        /// = 3 you get faire(0), faire(1) and faire(2).
        /// </summary>
        static string[] Textes(int n, Func<int, string> faire)
        {
            var t = new string[n];
            for (int i = 0; i < n; i++) t[i] = faire(i);
            return t;
        }

        /// <summary>Le texte tout fait de cette fraction (0 à 1), sans allocation.</summary>
        static string Pourcent(float fraction) =>
            Pourcents[Mathf.Clamp(Mathf.RoundToInt(fraction * 100f), 0, 100)];

        /// <summary>
        /// Construire is guarded, so an earlier explicit call makes this one do nothing.
        /// </summary>
        void Start()
        {
            Construire();
        }

        /// <summary>
        /// Le rend dans l'espace de la caméra donnée, pour que le post-process le
        /// couvre : <c>ScreenSpaceOverlay</c> ne participe pas au post-process.
        /// </summary>
        public void AfficherSur(Camera camera)
        {
            // Returns silently before Construire has made the canvas, so the camera has to be set
            // after the build.
            if (_canvas == null) return;
            _canvas.renderMode = RenderMode.ScreenSpaceCamera;
            _canvas.worldCamera = camera;
            // In camera space, objects closer to the camera than this plane distance can be drawn
            // over the HUD, so the plane sits one unit in front.
            _canvas.planeDistance = 1f;
        }

        /// <summary>Le tableau de bord se pose en <c>Start</c> ; voir <see cref="DemarreurCourse"/>.</summary>
        public void Construire()
        {
            // Repeated calls are harmless: once the place text exists, the whole build is skipped.
            if (_place != null) return;
            _police = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // The canvas lives on its own child object, parented without keeping world position so
            // it takes this transform's local space.
            var go = new GameObject("Interface de course");
            go.transform.SetParent(transform, false);

            var canvas = go.AddComponent<Canvas>();
            _canvas = canvas;
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Canvases with a lower sorting order are drawn beneath this one.
            canvas.sortingOrder = 10;

            var echelle = go.AddComponent<CanvasScaler>();
            echelle.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // AdapterEcran calls Ecran.Adapter again with the current orientation whenever the
            // layout changes.
            Ecran.Adapter(echelle, Ecran.Portrait, 0.75f);

            go.AddComponent<GraphicRaycaster>();

            // La racine sûre, à l'écart de l'encoche d'un téléphone couché.
            var racine = ZoneSure.Poser(go.transform);
            // Kept for AdapterEcran, which walks this root's direct children.
            _racineUI = racine;
            _echelle = echelle;
            bool tactile = Ecran.Tactile;
            _simple = Reglages.AffichageSimple;
            // Compact layout is tied to touch input, not to screen size.
            _compact = tactile;
            // Vertical offset of the map and radar, 460 on touch screens and 368 otherwise. It
            // must be set before ConstruirePlan reads it.
            _hautRadar = _compact ? 460f : 368f;
            if (tactile) _gestes = GestesTactiles.Construire(go.transform);

            // Order matters for ConstruirePlan's shrink loop. It looks panels up by name, so only
            // panels built before it (Place, Chrono and its own Radar) are found; Tableau de bord
            // and Classement don't exist yet and are skipped by its null check.
            ConstruirePlace(racine);
            ConstruireChrono(racine);
            ConstruirePlan(racine);
            ConstruireClassement(racine);
            ConstruireTableauDeBord(racine);
            ConstruireMiseEnLigne(racine);
            ConstruireCompteARebours(racine);
            ConstruireAnnonce(racine);
            ConstruireLignesVitesse(racine);
            ConstruireLegendePodium(racine);
            ConstruireFrottement(racine);
            ConstruireCommentaire(racine);
            ConstruireCamera(racine);
            ConstruirePieces(racine);
            // Adds a Celebration only when none is already on this object, and gives it the
            // current course.
            if (GetComponent<Celebration>() == null)
            {
                var fete = gameObject.AddComponent<Celebration>();
                fete.course = course;
            }
            ConstruireSpectateur(racine);
            ConstruireArrivee(racine);

            ConstruireAideDoigt(racine);
            // Touch screens get on-screen controls; otherwise the reins block and a keyboard help
            // line are built.
            if (tactile)
                _commandes = CommandesEcran.Construire(racine);
            else
            {
                _renes = BlocRenes.Construire(racine, false);

                // The help text is chosen from _enLigne at build time and isn't switched
                // afterwards here.
                _aide = Texte(racine, _enLigne ? AideEnLigne : AideSolo, 18,
                              FontStyle.Normal, TextAnchor.LowerCenter, Pale);
                Placer(_aide.rectTransform,
                       new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                       new Vector2(0f, 8f), new Vector2(900f, 26f));
            }

            ConstruireChevalTire(racine);
        }

        void AdapterEcran()
        {
            // Does nothing until Construire has made both the canvas and its scaler.
            if (_canvas == null || _echelle == null) return;

            bool portrait = Ecran.Portrait;

            // Falls back to the canvas transform when no safe-area root was stored.
            var racine = _racineUI != null ? _racineUI : _canvas.transform;

            // Example: rotating to portrait, or a builder adding a fifth child where four were
            // counted, gives true and triggers a full pass.
            bool change = portrait != _portraitApplique
                          || _panneauxVus != racine.childCount;

            // Le nombre d'enfants change dès qu'un panneau apparaît : le récompter suffit à
            // ne rien manquer.
            if (!change) return;

            _portraitApplique = portrait;
            _panneauxVus = racine.childCount;

            Ecran.Adapter(_echelle, portrait, 0.75f);

            // Runs on every layout change, before the children are placed.
            AjusterProgramme();

            // Un bloc plus large que l'écran est réduit à la largeur disponible.
            float tenir = Mathf.Max(200f, _echelle.referenceResolution.x - 56f);

            // Only direct children of the root are placed; nested elements move with their panel.
            foreach (Transform enfant in racine)
            {
                var r = enfant as RectTransform;

                if (r == null) continue;

                // The first time a child is seen, its current placement is saved as its landscape
                // placement. The Vector2 values are widened to Vector3 with z = 0 so that all five
                // fit in one array.
                if (!_placesPaysage.TryGetValue(r, out var paysage))
                {
                    paysage = new[]
                    {
                        (Vector3)r.anchorMin, (Vector3)r.anchorMax, (Vector3)r.pivot,
                        (Vector3)r.anchoredPosition, r.localScale
                    };

                    _placesPaysage[r] = paysage;
                }

                // A child moves to its portrait spot only when the screen is portrait and
                // PlaceEnPortrait returns true; in every other case its saved placement is
                // restored.
                if (portrait && PlaceEnPortrait(r.name, out var ancre, out var pivot,
                                                out var position, out var echelle))
                {
                    r.anchorMin = r.anchorMax = ancre;
                    r.pivot = pivot;
                    r.anchoredPosition = position;
                    r.localScale = Vector3.one * echelle;
                }
                else
                {
                    // The Vector3 entries convert back to Vector2 and drop z; only localScale
                    // keeps all three components.
                    r.anchorMin = paysage[0];
                    r.anchorMax = paysage[1];
                    r.pivot = paysage[2];
                    r.anchoredPosition = paysage[3];
                    r.localScale = paysage[4];
                }

                // Both branches above reset localScale, so the shrink below starts from a fresh
                // scale each pass and doesn't compound.
                float large = r.sizeDelta.x;

                // Only blocks with one horizontal anchor are checked, because only for them is
                // sizeDelta.x the real width. Stretched blocks and zero-width blocks are left
                // alone.
                if (large > 1f && r.anchorMin.x == r.anchorMax.x && large > tenir)
                {
                    // Example: a 1100-wide panel with tenir at 1024 gets k ≈ 0.93 on x and y,
                    // while z is forced to 1.
                    float k = tenir / large;

                    r.localScale = new Vector3(r.localScale.x * k, r.localScale.y * k, 1f);
                }
            }
        }

        /// <summary>
        /// Les panneaux et la position qu'ils reçoivent quand l'écran est plus
        /// haut que large.
        /// </summary>
        bool PlaceEnPortrait(string nom, out Vector2 ancre, out Vector2 pivot,
                             out Vector2 position, out float echelle)
        {
            // Defaults to top centre at unit scale, so a case only has to set what differs.
            echelle = 1f;
            ancre = pivot = new Vector2(0.5f, 1f);
            position = Vector2.zero;

            // In this method gauche is the bottom-left corner (0,0) and droite is the top-right
            // corner (1,1).
            var haut = new Vector2(0.5f, 1f);
            var bas = new Vector2(0.5f, 0f);
            var droite = new Vector2(1f, 1f);
            var gauche = new Vector2(0f, 0f);

            // Panels are matched by GameObject name, so renaming a panel in its builder drops its
            // portrait placement without any error.
            switch (nom)
            {
                case "Compte à rebours":
                    ancre = pivot = new Vector2(0.5f, 0.5f);
                    // The countdown sits at the centre, raised 520 units on touch screens and 60
                    // otherwise.
                    position = new Vector2(0f, _compact ? 520f : 60f);
                    return true;

                // On non-touch screens the left-column cases return false and keep their landscape
                // placement. On touch screens they stack at x = 24 at heights -134, -288, -456,
                // -712 and -900; the non-portrait branch lifts each one by 110.
                case "Place":
                    if (!_compact) return false;
                    ancre = pivot = new Vector2(0f, 1f);
                    position = new Vector2(24f, Ecran.Portrait ? -134f : -24f);
                    echelle = PetitPanneau;
                    return true;

                case "Tableau de bord":
                    if (!_compact) return false;
                    ancre = pivot = new Vector2(0f, 1f);
                    position = new Vector2(24f, Ecran.Portrait ? -288f : -178f);
                    echelle = PanneauDiscret;
                    return true;

                case "Chrono":
                    if (!_compact) return false;
                    ancre = pivot = new Vector2(0f, 1f);
                    position = new Vector2(24f, Ecran.Portrait ? -900f : -790f);
                    echelle = PetitPanneau;
                    return true;

                case "Radar":
                case "Plan de la piste":
                    if (!_compact) return false;
                    ancre = pivot = new Vector2(0f, 1f);
                    position = new Vector2(24f, Ecran.Portrait ? -456f : -346f);
                    echelle = PetitPanneau;
                    return true;

                case "Classement":
                    if (!_compact) return false;
                    ancre = pivot = new Vector2(0f, 1f);
                    position = new Vector2(24f, Ecran.Portrait ? -712f : -602f);
                    echelle = PanneauDiscret;
                    return true;

                case "Mise en ligne":
                    position = new Vector2(0f, -776f);
                    return true;

                case "Pièces gagnées":
                    position = new Vector2(0f, -800f);
                    return true;

                // Moderation and quick-message panels hang from the top-right corner, inset by
                // RadarHaut.
                case "Masquer ou signaler":
                    ancre = pivot = droite;
                    position = new Vector2(-RadarHaut, _compact ? -672f : -748f);
                    return true;

                case "Palette d'émojis":
                    ancre = pivot = bas;
                    position = new Vector2(0f, 760f);
                    return true;

                case "Messages rapides":
                    ancre = pivot = droite;
                    position = new Vector2(-RadarHaut, _compact ? -900f : -930f);
                    return true;

                // On touch screens the speaker goes to the top centre in portrait and to the
                // top-right corner otherwise; on other screens it sits 490 units above the bottom.
                case "Speaker":
                    if (_compact)
                    {
                        if (Ecran.Portrait)
                        {
                            ancre = pivot = haut;
                            position = new Vector2(0f, -24f);
                        }
                        else
                        {
                            ancre = pivot = droite;
                            position = new Vector2(-24f, -24f);
                        }
                        return true;
                    }

                    ancre = pivot = bas;
                    position = new Vector2(0f, 490f);
                    return true;

                case "Frottement":
                case "Spectateur":
                    ancre = pivot = bas;
                    position = new Vector2(0f, 560f);
                    return true;

                // Only moved on touch screens, to the top centre at BasColonne below the edge.
                case "Arrive à l'extérieur":
                    if (!_compact) return false;
                    position = new Vector2(0f, -BasColonne);
                    return true;

                // Only placed on non-touch screens, 470 units above the bottom.
                case "Aide au doigt":
                    if (_compact) return false;
                    ancre = pivot = bas;
                    position = new Vector2(0f, 470f);
                    return true;

                case "Légende du podium":
                    ancre = pivot = bas;
                    position = new Vector2(0f, 120f);
                    echelle = 0.95f;
                    return true;

                // Bottom-left corner on non-touch screens; touch screens keep the landscape
                // placement.
                case "Caméra":
                    if (_compact) return false;
                    ancre = pivot = gauche;
                    position = new Vector2(RadarHaut, 316f);
                    return true;

                // The finish panel is centred, and online it is raised to 400 and scaled to 0.9.
                case "Arrivée":
                    ancre = pivot = new Vector2(0.5f, 0.5f);
                    position = new Vector2(0f, _enLigne ? 400f : 20f);
                    echelle = _enLigne ? 0.9f : 1f;
                    return true;
            }

            // Any other name keeps its saved landscape placement.
            return false;
        }

        void ConstruirePlace(Transform racine)
        {
            // Top-left panel at (32, -32), 330 wide, and 212 tall on touch screens or 176
            // otherwise.
            var panneau = Panneau(racine, "Place", new Vector2(0f, 1f), new Vector2(0f, 1f),
                                  new Vector2(RadarHaut, -32f), new Vector2(RadarLargeur, _compact? 212f : 176f));

            // The dash and the "/ 12" text are placeholder texts shown until the race values are
            // written.
            _place = Texte(panneau, "—", 92, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(_place.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                   new Vector2(24f, -6f), new Vector2(170f, 104f));

            _placeSur = Texte(panneau, "/ 12", 36, FontStyle.Normal, TextAnchor.LowerLeft, Pale);
            Placer(_placeSur.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                   new Vector2(164f, -26f), new Vector2(150f, 60f));

            _terrain = Texte(panneau, "", 15, FontStyle.Bold, TextAnchor.UpperRight, Pale);
            Placer(_terrain.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                   new Vector2(170f, -12f), new Vector2(144f, 20f));

            _distance = Texte(panneau, "", 26, FontStyle.Normal, TextAnchor.MiddleLeft, Encre);
            Placer(_distance.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                   new Vector2(26f, -118f), new Vector2(RadarHauteur, 34f));

            // Progress track, 278 by 8, near the panel's bottom edge.
            _progressionFond = Boite(panneau, "Progression", FondClair).rectTransform;
            Placer(_progressionFond, new Vector2(0f, 0f), new Vector2(0f, 0f),
                   new Vector2(26f, _compact ? RadarMarge : 20f), new Vector2(RadarHauteur - 12f, 8f));

            // The fill spans the track's full height and starts at zero width. Its pivot is on the
            // left, so widening it grows the bar rightward from the start line.
            _progressionJoueur = Boite(_progressionFond, "Joueur", Or).rectTransform;
            _progressionJoueur.anchorMin = new Vector2(0f, 0f);
            _progressionJoueur.anchorMax = new Vector2(0f, 1f);
            _progressionJoueur.pivot = new Vector2(0f, 0.5f);
            _progressionJoueur.sizeDelta = new Vector2(0f, 0f);
        }

        /// <summary>
        /// Le plan de la piste et le radar, posés au même endroit. La touche <b>V</b>
        /// (ou un toucher) montre l'un ou l'autre.
        /// </summary>
        void ConstruirePlan(Transform racine)
        {
            // The map and the radar share the same anchor and offset and differ only in height:
            // 200 for the map and 290 for the radar.
            _plan = Panneau(racine, "Plan de la piste", new Vector2(0f, 1f), new Vector2(0f, 1f),
                            new Vector2(RadarHaut, -_hautRadar), new Vector2(RadarLargeur, 200f));

            _radar = Panneau(racine, "Radar", new Vector2(0f, 1f), new Vector2(0f, 1f),
                             new Vector2(RadarHaut, -_hautRadar), new Vector2(RadarLargeur, RadarHauteur));

            // The toggle labels follow the mobile-platform flag, not the touch flag behind
            // _compact.
            bool mobile = Application.isMobilePlatform;
            var basculer = Texte(_plan, mobile ? "TOUCHER : RADAR" : "V : RADAR", 14, FontStyle.Bold,
                                 TextAnchor.UpperRight, Pale);
            Placer(basculer.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                   new Vector2(-12f, -8f), new Vector2(200f, 20f));
            var titre = Texte(_radar, "RADAR", 15, FontStyle.Bold, TextAnchor.UpperLeft, Or);
            Placer(titre.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                   new Vector2(RadarMarge, -8f), new Vector2(100f, 20f));
            Placer(Texte(_radar, "↑ DEVANT", 13, FontStyle.Bold, TextAnchor.UpperCenter, Pale).rectTransform,
                   new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                   new Vector2(0f, -9f), new Vector2(120f, 20f));
            Placer(Texte(_radar, mobile ? "TOUCHER : PLAN" : "V : PLAN", 14, FontStyle.Bold,
                         TextAnchor.UpperRight, Pale).rectTransform,
                   new Vector2(1f, 1f), new Vector2(1f, 1f),
                   new Vector2(-12f, -8f), new Vector2(120f, 20f));

            // Both panels call BasculerRadar, so a touch on whichever one is showing switches
            // them.
            _plan.gameObject.AddComponent<ToucheSimple>().Action = BasculerRadar;
            _radar.gameObject.AddComponent<ToucheSimple>().Action = BasculerRadar;

            // Sur écran tactile, les panneaux du haut sont réduits.
            if (_compact)
            {
                // Shrinks by name whichever of these top panels already exist.
                foreach (var nom in new[] { "Place", "Tableau de bord", "Radar", "Classement", "Chrono" })
                {
                    var r = racine.Find(nom);

                    if (r == null) continue;

                    bool discret = nom == "Tableau de bord" || nom == "Classement";
                    r.localScale = Vector3.one * (discret ? PanneauDiscret : PetitPanneau);
                }
            }

            // The radar starts hidden, so the map is what shows first.
            _radar.gameObject.SetActive(false);

            // On touch screens the alert is centred at the top, 420 by 46. Otherwise it sits in
            // the left column below the radar, at -576.
            _alerteExterieur = _compact
                ? Panneau(racine, "Arrive à l'extérieur", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                          new Vector2(0f, Ecran.Portrait ? -BasColonne : -116f), new Vector2(420f, 46f))
                : Panneau(racine, "Arrive à l'extérieur", new Vector2(0f, 1f), new Vector2(0f, 1f),
                          new Vector2(RadarHaut, -576f), new Vector2(RadarLargeur, 42f));
            _alerteExterieurTexte = Texte(_alerteExterieur, "ARRIVE À L'EXTÉRIEUR", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Orange);
            Etirer(_alerteExterieurTexte.rectTransform);
            // The alert starts hidden.
            _alerteExterieur.gameObject.SetActive(false);

        }

        void BasculerRadar()
        {
            // The choice is kept in Reglages.Radar rather than in the panels themselves.
            Reglages.Radar = !Reglages.Radar;
            _horloge = 1f;
        }
    }
}
