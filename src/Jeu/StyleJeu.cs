/*
 * Styles and animates the race interface, records a finished solo race in the career, and turns
 * the sulky's wheels. StyleJeu draws its sprites once, on first access, and caches them in static
 * fields for every later caller. Habiller uses those sprites to add a reflection, an edge line and
 * a shadow to a panel. AnimationBouton and Apparition animate on unscaled time, so they keep
 * moving while the game is paused. SuiviCarriere watches its CourseJeu every frame and records
 * each race once, when it reaches the arrival phase. SulkyVisuel.Initialiser must run before
 * Tourner, because Tourner does nothing until the rest rotations exist.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    // Le vocabulaire visuel du jeu : un liseré léger, une carte de verre, un or chaud. Les panneaux
    // gagnent un reflet par le haut, un liseré et une ombre portée.
    public static class StyleJeu
    {
        public static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        public static readonly Color OrClair = new Color(1f, 0.88f, 0.52f);
        public static readonly Color Nuit = new Color(0.03f, 0.065f, 0.055f, 0.88f);
        public static readonly Color Verre = new Color(0.07f, 0.12f, 0.1f, 0.78f);
        /// <summary>
        /// The resting edge colour is the gold of Or at 0.32 opacity; FiletFort is the colour
        /// AnimationBouton blends towards while the pointer is over the button.
        /// </summary>
        public static readonly Color Filet = new Color(0.95f, 0.76f, 0.31f, 0.32f);
        public static readonly Color FiletFort = new Color(1f, 0.85f, 0.45f, 0.95f);

        // Un contour fin (bordure de 14 px), un dégradé et une vignette, créés à la demande.
        static Sprite _contour;
        /// <summary>
        /// Each sprite stays null until its property is first read, and is built only once after
        /// that.
        /// </summary>
        static Sprite _degrade;
        static Sprite _vignette;
        public static Sprite Contour
        {
            get
            {
                if (_contour != null) return _contour;
                const int t = 48;
                var texture = Texture(t, t);
                var pixels = new Color32[t * t];
                for (var y = 0; y < t; y++)
                    for (var x = 0; x < t; x++)
                    {
                        var p = new Vector2(x + 0.5f, y + 0.5f);
                        // Clamping the pixel into the inner square from 14 to 34 gives the nearest
                        // point of that square, so measuring distance from it rounds the corners
                        // with a 14-pixel radius.
                        var près = new Vector2(Mathf.Clamp(p.x, 14f, 34f), Mathf.Clamp(p.y, 14f, 34f));
                        var marge = 14f - Vector2.Distance(p, près);
                        // The first factor fades the alpha out beyond the outer edge, and the
                        // second fades it out about 2.2 pixels further in. At x=0.5 the margin is
                        // 0.5 and alpha is 1. At x=2.5 the margin is 2.5 and alpha is 0.2. At the
                        // centre the margin is 14 and alpha is 0.
                        var alpha = Mathf.Clamp01(marge + 0.5f) * Mathf.Clamp01(2.2f - marge + 0.5f);
                        pixels[y * t + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                    }
                texture.SetPixels32(pixels);
                // The arguments skip mipmap generation and drop the CPU-side copy of the pixels,
                // so the texture can't be read or edited again after this call.
                texture.Apply(false, true);
                // The 14-pixel border on every side matches the corner radius, so sliced drawing
                // stretches only the straight middle and keeps the corners the same size.
                _contour = Sprite.Create(texture, new Rect(0, 0, t, t), new Vector2(0.5f, 0.5f), 100f,
                    0, SpriteMeshType.FullRect, new Vector4(14f, 14f, 14f, 14f));
                _contour.hideFlags = HideFlags.DontSave;
                return _contour;
            }
        }
        /// <summary>
        /// The alpha follows a smoothstep from fully transparent on the bottom row (y=0) to opaque
        /// on the top row (y=63). As the reflection in Habiller, this makes the panel brighter
        /// towards its top.
        /// </summary>
        public static Sprite Degrade
        {
            get
            {
                if (_degrade != null) return _degrade;
                const int hauteur = 64;
                var texture = Texture(4, hauteur);
                var pixels = new Color32[4 * hauteur];
                for (var y = 0; y < hauteur; y++)
                {
                    var a = Mathf.SmoothStep(0f, 1f, y / (float)(hauteur - 1));
                    for (var x = 0; x < 4; x++) pixels[y * 4 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
                texture.SetPixels32(pixels);
                texture.Apply(false, true);
                _degrade = Sprite.Create(texture, new Rect(0, 0, 4, hauteur), new Vector2(0.5f, 0.5f), 100f);
                _degrade.hideFlags = HideFlags.DontSave;
                return _degrade;
            }
        }
        /// <summary>
        /// Each pixel is mapped to the range -1 to 1. The sprite stays transparent within 0.45 of
        /// the centre and becomes opaque at a distance of 1.4, which is near the corners. At the
        /// middle of an edge the distance is 1, the ramp value is 0.579, and the smoothstep gives
        /// an alpha of about 157.
        /// </summary>
        public static Sprite Vignette
        {
            get
            {
                if (_vignette != null) return _vignette;
                const int t = 128;
                var texture = Texture(t, t);
                var pixels = new Color32[t * t];
                for (var y = 0; y < t; y++)
                    for (var x = 0; x < t; x++)
                    {
                        var px = (x + 0.5f) / t * 2f - 1f;
                        var py = (y + 0.5f) / t * 2f - 1f;
                        var au_bord = Mathf.Clamp01((Mathf.Sqrt(px * px + py * py) - 0.45f) / 0.95f);
                        pixels[y * t + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.SmoothStep(0f, 1f, au_bord) * 255f));
                    }
                texture.SetPixels32(pixels);
                texture.Apply(false, true);
                _vignette = Sprite.Create(texture, new Rect(0, 0, t, t), new Vector2(0.5f, 0.5f), 100f);
                _vignette.hideFlags = HideFlags.DontSave;
                return _vignette;
            }
        }
        /// <summary>
        /// Clamp wrapping stops bilinear filtering from mixing the opposite edge into the border
        /// pixels. DontSave keeps these runtime textures out of saved scenes.
        /// </summary>
        static Texture2D Texture(int l, int h)
        {
            var texture = new Texture2D(l, h, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.DontSave;
            return texture;
        }

        // Un panneau prend un reflet par le haut, un liseré et une ombre portée.
        public static Image Habiller(Image fond, bool principal, bool panneau)
        {
            // Reflection opacity is 0.28 for a main panel, otherwise 0.05 for a panel and 0.09 for
            // anything else. It covers the upper 55% of the background, set 3 pixels in from the
            // sides and the top.
            var reflet = Enfant(fond.transform, "Reflet", Degrade, new Color(1f, 1f, 1f, principal ? 0.28f : panneau ? 0.05f : 0.09f));
            var r = reflet.rectTransform;
            r.anchorMin = new Vector2(0f, 0.45f);
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(3f, 0f);
            r.offsetMax = new Vector2(-3f, -3f);
            // Enfant places each new child first, so the edge line ends up below the reflection.
            // Both are drawn above the background but behind any children the background already
            // had.
            var filet = Enfant(fond.transform, "Filet", Contour,
                                principal ? new Color(1f, 0.93f, 0.7f, 0.9f) : Filet);
            // Sliced drawing relies on the 14-pixel border of Contour to keep the rounded corners
            // sharp at any panel size.
            filet.type = Image.Type.Sliced;
            var cadreFilet = filet.rectTransform;
            cadreFilet.anchorMin = Vector2.zero;
            cadreFilet.anchorMax = Vector2.one;
            cadreFilet.offsetMin = cadreFilet.offsetMax = Vector2.zero;

            // The shadow falls straight down, 6 pixels for a panel and 4 otherwise.
            var ombre = fond.gameObject.AddComponent<Shadow>();
            ombre.effectColor = new Color(0f, 0f, 0f, panneau ? 0.45f : 0.5f);
            ombre.effectDistance = new Vector2(0f, panneau ? -6f : -4f);
            // Returns the edge line, not the background, because it is the image whose colour a
            // caller may animate later.
            return filet;
        }

        /// <summary>
        /// The child is parented without keeping world position, so its layout is local to the
        /// parent. Because raycasting is off, it never catches clicks meant for the panel.
        /// </summary>
        static Image Enfant(Transform parent, string nom, Sprite sprite, Color couleur)
        {
            var obj = new GameObject(nom, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            obj.transform.SetAsFirstSibling();
            var image = obj.GetComponent<Image>();
            image.sprite = sprite;
            image.color = couleur;
            image.raycastTarget = false;
            return image;
        }
    }

    // Un bouton qui répond : il pâlit sous la souris, il s'enfonce à l'appui.
    public sealed class AnimationBouton : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
    {
        public Image filet;
        /// <summary>
        /// When set, the button slowly swells and shrinks while the pointer is away.
        /// </summary>
        public bool respire;
        Color _repos;
        float _echelle = 1f;
        float _lueur;
        bool _dessus, _appuye;

        void Start()
        {
            // The colour saved here is where the edge returns to once the glow fades.
            if (filet != null) _repos = filet.color;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) => _dessus = true;
        /// <summary>
        /// Leaving the button also cancels the press, so a button released outside it doesn't stay
        /// shrunk.
        /// </summary>
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { _dessus = false; _appuye = false; }
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) => _appuye = true;
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e) => _appuye = false;

        void OnDisable()
        {
            // Un bouton caché en plein survol revient aussitôt à sa taille de repos.
            _dessus = _appuye = false;
            _echelle = 1f;
            transform.localScale = Vector3.one;
        }

        void Update()
        {
            var dt = Time.unscaledDeltaTime;
            // Sine plus 1 runs from 0 to 2, so the breathing adds 0 to 0.024 to the scale, with a
            // period of about 2.6 seconds. It stops while the pointer is over the button.
            var respiration = respire && !_dessus ? 0.012f * (Mathf.Sin(Time.unscaledTime * 2.4f) + 1f) : 0f;
            // A press beats hover, and hover beats rest: 0.96, then 1.045, then 1 plus the
            // breathing.
            var cible = _appuye ? 0.96f : _dessus ? 1.045f : 1f + respiration;
            // The exponential factor keeps the easing the same at any frame rate. At 60 fps it is
            // about 0.23, so each frame closes about 23% of the remaining gap.
            _echelle = Mathf.Lerp(_echelle, cible, 1f - Mathf.Exp(-dt * 16f));
            transform.localScale = new Vector3(_echelle, _echelle, 1f);

            // The glow eases in at rate 12, slightly slower than the scale, and fades out again
            // when the pointer leaves.
            _lueur = Mathf.Lerp(_lueur, _dessus ? 1f : 0f, 1f - Mathf.Exp(-dt * 12f));
            if (filet != null) filet.color = Color.Lerp(_repos, StyleJeu.FiletFort, _lueur);
        }
    }

    // Une bannière, une nouvelle, un panneau qui s'ouvre : opacité et léger glissement, sans UI Animator.
    public sealed class Apparition : MonoBehaviour
    {
        /// <summary>
        /// The panel fades in over 0.24 seconds while rising 26 units into place.
        /// </summary>
        const float Duree = 0.24f;
        const float Glissement = 26f;

        // Un décalage horizontal durable, pour les petits panneaux qui ne sont pas centrés.
        public float DecalageX;

        CanvasGroup _groupe;
        float _t;

        /// <summary>
        /// The CanvasGroup is reused if one exists, otherwise added. Each enable restarts the
        /// animation; outside play mode it jumps straight to the end state.
        /// </summary>
        void OnEnable()
        {
            if (_groupe == null) _groupe = GetComponent<CanvasGroup>();
            if (_groupe == null) _groupe = gameObject.AddComponent<CanvasGroup>();
            _t = Application.isPlaying ? 0f : Duree;
            Poser();
        }

        void Update()
        {
            // Once the time reaches Duree, Update does nothing more until the next enable.
            if (_t >= Duree) return;
            _t = Mathf.Min(Duree, _t + Time.unscaledDeltaTime);
            Poser();
        }

        void Poser()
        {
            // At t=0 the alpha is 0 and y is -26. At t=0.12 both reach halfway, so y is -13. At
            // the end the panel sits at (DecalageX, 0).
            var x = Mathf.SmoothStep(0f, 1f, _t / Duree);
            // The whole anchoredPosition is rewritten each frame, so any other position set on
            // this object is replaced until the animation ends.
            _groupe.alpha = x;
            ((RectTransform)transform).anchoredPosition = new Vector2(DecalageX, -Glissement * (1f - x));
        }
    }

    // À l'arrivée d'une course solo, le résultat s'inscrit dans la carrière et un bandeau affiche le gain.
    [RequireComponent(typeof(CourseJeu))]
    public sealed class SuiviCarriere : MonoBehaviour
    {
        /// <summary>
        /// The same name is used for the scene to load and for the menu button's object.
        /// </summary>
        public const string SceneMenu = "Menu";
        CourseJeu _jeu;
        /// <summary>
        /// Holds the race being watched, so a new race instance resets the recorded flag.
        /// </summary>
        LanmeRex.Simulation.Course _courseSuivie;
        bool _inscrit;
        GameObject _panneau;
        Text _gain, _total;

        void Awake()
        {
            // RequireComponent guarantees this lookup finds a CourseJeu.
            _jeu = GetComponent<CourseJeu>();
            // En ligne, c'est le serveur qui fait foi : les paramètres du menu solo ne valent que hors ligne.
            if (ParametresCourse.Definis && SessionEnLigne.Instance == null)
            {
                _jeu.hippodrome = ParametresCourse.Hippodrome;
                _jeu.distance = ParametresCourse.Distance;
                _jeu.departVolte = ParametresCourse.DepartVolte;
                _jeu.partants = ParametresCourse.Partants;
                _jeu.nocturne = ParametresCourse.Nocturne;
                _jeu.legende = ParametresCourse.Legende ?? "";
                _jeu.partantDuJoueur = ParametresCourse.PartantDuJoueur;
                _jeu.monte = ParametresCourse.Monte;
                _jeu.echauffement = ParametresCourse.Echauffement;
                _jeu.spectateur = ParametresCourse.Spectateur;
            }
        }

        void Start()
        {
            // The panel is built in Start and stays hidden until an arrival is recorded.
            ConstruirePanneau();
        }

        void Update()
        {
            // Échap quitte sans attendre l'arrivée.
            var clavier = UnityEngine.InputSystem.Keyboard.current;
            // Escape is ignored while ChampTexte.Saisie is set, so typing in a text field doesn't
            // leave the race.
            if (clavier != null && !ChampTexte.Saisie && clavier.escapeKey.wasPressedThisFrame)
            {
                SessionEnLigne.Fermer();   // Échap quitte aussi une partie en ligne, pas seulement l'arrivée
                RetourMenu();
            }

            var course = _jeu.LaCourse;
            var joueur = _jeu.Joueur;
            if (course == null || joueur == null) return;
            // A new race clears the flag and hides the previous banner.
            if (course != _courseSuivie) { _courseSuivie = course; _inscrit = false; if (_panneau != null) _panneau.SetActive(false); }
            // Only offline, non-spectator races are recorded, and only once the arrival phase is
            // reached.
            if (_inscrit || _jeu.EnLigne || _jeu.Spectateur || _jeu.Phase != LanmeRex.Simulation.PhaseCourse.Arrivee) return;
            _inscrit = true;

            // Chrono is Fini divided by the distance in kilometres: 150 over 2100 m gives about
            // 71.43. A disqualification, a negative time or a time of 1e8 or more counts as 0.
            var chrono = !joueur.Disqualifie && joueur.Fini >= 0 && joueur.Fini < 1e8 ? joueur.Fini / (course.Distance / 1000.0) : 0.0;
            var gain = Carriere.InscrireResultat(joueur.Place, joueur.Disqualifie, chrono, ParametresCourse.Allocation);
            var legende = _jeu.Legende;
            // Because of the short-circuit, InscrireLegende is called only when the race has a
            // legend.
            var record = legende != null && Carriere.InscrireLegende(legende.Id, joueur.Place, joueur.Disqualifie, joueur.Fini);
            // Une victoire sur une légende vaut 10 pièces, sinon selon le niveau ; un podium en vaut 3.
            var pieces = joueur.Disqualifie ? 0 : joueur.Place == 1
                ? (legende != null ? 10 : new[] { 5, 10, 15, 25 }[Mathf.Clamp(ParametresCourse.Niveau, 0, 3)])
                : joueur.Place >= 2 && joueur.Place <= 3 ? 3 : 0;
            // Examples: a win at Niveau 2 without a legend gives 15 pieces; Niveau 7 clamps to 3
            // and gives 25; third place gives 3. GagnerPieces is called even with 0, and every
            // non-win is labelled podium.
            Carriere.GagnerPieces(pieces, joueur.Place == 1 ? "victoire" : "podium");
            // The counter goes up only in non-legend races where Ferrure is 3; any other race
            // resets it to 0.
            Carriere.Donnees.deferreSuite = legende == null && ParametresCourse.Ferrure == 3 ? Carriere.Donnees.deferreSuite + 1 : 0;
            // Saving comes after every change to Carriere.Donnees in this frame, so the whole
            // result is stored together.
            Carriere.Enregistrer();
            // The result is sent even when there is no panel, with a finish time of 0 when it
            // isn't valid.
            LanmeRex.Reseau.CompteJoueur.EnvoyerSolo(_jeu.hippodrome.ToString(), course.Distance, course.Coureurs.Count,
                joueur.Place, joueur.Fini >= 0 && joueur.Fini < 1e8 ? joueur.Fini : 0, joueur.X, _jeu.Depassements, joueur.Disqualifie);

            // By this point the career is already updated, so a missing panel affects only the
            // display.
            if (_panneau == null) return;
            _panneau.SetActive(true);
            _gain.text = joueur.Disqualifie ? "DISQUALIFIÉ · AUCUN GAIN"
                : gain > 0 ? "GAIN  " + Carriere.Euros(gain) : "HORS DES PLACES · AUCUN GAIN";
            _total.text = "Gains de l'écurie : " + Carriere.Euros(Carriere.Donnees.argent) + "   ·   " + Carriere.Donnees.victoires + " victoire(s)";
            // In a legend race, the second line shows the comparison with the legend instead of
            // the stable's totals.
            if (legende != null)
            {
                var chronoEcart = joueur.Disqualifie ? "disqualifié" : chrono > 0 ? Carriere.Reduction(chrono) : "—";
                // CHRONO BATTU needs a margin of more than 0.05. Against 72.30, a time of 72.20
                // shows it, but 72.28 does not.
                _total.text = "Légende : " + Carriere.Reduction(legende.ReductionVainqueur) + "   ·   vous : " + chronoEcart
                    + (!joueur.Disqualifie && chrono > 0 && chrono < legende.ReductionVainqueur - 0.05 ? "   ·   CHRONO BATTU" : "")
                    + (record ? "   ·   nouveau record" : "");
            }
            // The pieces are prepended last, so they come first in either version of the second
            // line.
            if (pieces > 0) _total.text = "+" + pieces + " pièces (" + Carriere.Donnees.pieces + ")   ·   " + _total.text;
        }

        /// <summary>
        /// Both Escape and the MENU button call this.
        /// </summary>
        public static void RetourMenu()
        {
            // Sans scène Menu dans la build, le bouton ne fait rien : on reste dans l'arrivée.
            if (!Application.CanStreamedLevelBeLoaded(SceneMenu)) return;
            // Time.timeScale is global and survives a scene load, so it is reset to 1 here to keep
            // a paused race from freezing the menu.
            Time.timeScale = 1f;
            UnityEngine.SceneManagement.SceneManager.LoadScene(SceneMenu);
        }

        void ConstruirePanneau()
        {
            var police = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var ecran = new GameObject("Carrière", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            ecran.transform.SetParent(transform, false);
            var canvas = ecran.GetComponent<Canvas>();
            // With sorting order 11, this overlay draws above overlay canvases with a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 11;
            var scaler = ecran.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Ecran.Adapter(scaler, Ecran.Portrait, 1f);
            ecran.AddComponent<EchelleSelonEcran>();
            var zone = ZoneSure.Poser(ecran.transform);

            // Le bandeau couvre la zone sûre et s'ajuste à l'écran.
            var bandeau = new GameObject("Bandeau", typeof(RectTransform));
            bandeau.transform.SetParent(zone, false);
            var rtB = (RectTransform)bandeau.transform;
            // The banner fills the safe zone, with its pivot at the top.
            rtB.anchorMin = Vector2.zero; rtB.anchorMax = Vector2.one; rtB.offsetMax = rtB.offsetMin = Vector2.zero; rtB.pivot = new Vector2(0.5f, 1f);
            bandeau.AddComponent<AjusterEcran>().Entete = 0f;

            // The panel is 960 by 130, anchored at the top centre and 32 units below it.
            _panneau = Boite(bandeau.transform, "Gain", new Color(0.04f, 0.06f, 0.08f, 0.85f));
            var rt = _panneau.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -32f);
            rt.sizeDelta = new Vector2(960f, 130f);
            _gain = Texte(_panneau.transform, police, 44, new Color(0.95f, 0.76f, 0.31f), TextAnchor.MiddleLeft,
                          new Vector2(30f, -8f), new Vector2(640f, 64f));
            _total = Texte(_panneau.transform, police, 24, new Color(0.96f, 0.95f, 0.91f, 0.8f), TextAnchor.MiddleLeft,
                           new Vector2(30f, -74f), new Vector2(700f, 40f));

            // The button sits on the right edge of the panel, centred vertically, 24 units in.
            var bouton = Boite(_panneau.transform, SceneMenu, new Color(0.96f, 0.95f, 0.91f, 0.92f));
            var rtBouton = bouton.GetComponent<RectTransform>();
            rtBouton.anchorMin = rtBouton.anchorMax = new Vector2(1f, 0.5f);
            rtBouton.pivot = new Vector2(1f, 0.5f);
            rtBouton.anchoredPosition = new Vector2(-24f, 0f);
            rtBouton.sizeDelta = new Vector2(200f, 72f);
            var txt = Texte(bouton.transform, police, 28, new Color(0.08f, 0.08f, 0.1f), TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero);
            txt.text = "MENU";
            var rtT = txt.rectTransform;
            // The label is re-anchored to fill the button, replacing the zero size Texte gave it.
            rtT.anchorMin = Vector2.zero; rtT.anchorMax = Vector2.one; rtT.offsetMin = rtT.offsetMax = Vector2.zero;
            var b = bouton.AddComponent<Button>();
            b.targetGraphic = bouton.GetComponent<Image>();
            b.onClick.AddListener(RetourMenu);
            // The button is hidden when the menu scene can't be loaded, and on touch screens.
            bouton.SetActive(Application.CanStreamedLevelBeLoaded(SceneMenu) && !Ecran.Tactile);

            _panneau.SetActive(false);
        }

        static GameObject Boite(Transform parent, string nom, Color couleur)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = couleur;
            return go;
        }

        /// <summary>
        /// Every text is anchored top-left, bold, and allowed to overflow horizontally instead of
        /// wrapping.
        /// </summary>
        static Text Texte(Transform parent, Font police, int taille, Color couleur, TextAnchor alignement, Vector2 position, Vector2 dimension)
        {
            var go = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var txt = go.GetComponent<Text>();
            txt.fontSize = taille;
            Polices.Appliquer(txt, taille, FontStyle.Bold);
            txt.color = couleur;
            txt.alignment = alignement;
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.raycastTarget = false;
            var rt = txt.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimension;
            return txt;
        }
    }

    // Le sulky : ses flasques prennent la couleur de l'écurie, ses roues tournent avec la distance parcourue.
    public sealed class SulkyVisuel : MonoBehaviour
    {
        /// <summary>
        /// Each wheel turns about the sulky's right axis, expressed in the wheel's parent.
        /// </summary>
        public Transform[] roues = new Transform[0];
        [Tooltip("Les maillages teints à la couleur de l'écurie")]
        public Renderer[] flasques = new Renderer[0];
        /// <summary>
        /// Wheel radius in the sulky's units; it sets both the turning rate and the size of the
        /// spokes.
        /// </summary>
        public float rayonRoue = 0.33f;
        [Tooltip("Là où se pose le bassin du driver")]
        public Transform siege;
        [Tooltip("Là où le driver pose les pieds")]
        public Transform etrierGauche, etrierDroit;
        [Tooltip("Vrai : les flasques pleines restent en place. Faux (par défaut) : des roues à rayons, comme sur un sulky de course.")]
        public bool flasquesPleines;

        /// <summary>
        /// Rest rotations and axes, filled by Initialiser; until then they are null and Tourner
        /// returns early.
        /// </summary>
        Quaternion[] _repos;
        Vector3[] _axes;
        /// <summary>
        /// One spoke mesh, built once and shared by every sulky.
        /// </summary>
        static Mesh _maillageRayons;

        public void Initialiser(Color couleur)
        {
            // The property block recolours each renderer without creating a material instance.
            // Reading the block first keeps other overrides, and clearing it stops one side
            // panel's values reaching the next.
            var bloc = new MaterialPropertyBlock();
            foreach (var flasque in flasques)
            {
                if (flasque == null) continue;
                flasque.GetPropertyBlock(bloc);
                bloc.SetColor("_BaseColor", couleur);
                flasque.SetPropertyBlock(bloc);
                bloc.Clear();
            }
            _repos = new Quaternion[roues.Length];
            _axes = new Vector3[roues.Length];
            PoserRayons();
            for (var i = 0; i < roues.Length; i++)
            {
                if (roues[i] == null) continue;
                _repos[i] = roues[i].localRotation;
                // L'axe de chaque roue, exprimé dans son parent : c'est là qu'on la fait tourner.
                _axes[i] = roues[i].parent != null ? roues[i].parent.InverseTransformDirection(transform.right) : Vector3.right;
            }
        }

        // Des roues à rayons : les flasques pleines sont masquées, et chaque roue qui n'en a pas encore
        // reçoit un maillage de rayons au matériau de la première flasque.
        void PoserRayons()
        {
            // The spokes are skipped when solid side panels are wanted or there are no wheels.
            if (flasquesPleines || roues == null) return;
            Material materiau = null;
            foreach (var flasque in flasques)
            {
                if (flasque == null) continue;
                if (materiau == null) materiau = flasque.sharedMaterial;
                flasque.enabled = false;
            }
            // Without any non-null side panel there is no material, and no spokes are added.
            if (materiau == null) return;
            if (_maillageRayons == null) _maillageRayons = FabriquerRayons();
            foreach (var roue in roues)
            {
                // The name check keeps a repeated Initialiser from adding a second set of spokes.
                if (roue == null || roue.Find("Rayons") != null) continue;
                var enfant = new GameObject("Rayons");
                enfant.transform.SetParent(roue, false);
                // Le maillage est dans le plan XY : son axe Z s'aligne sur l'axe de la roue.
                var axe = roue.InverseTransformDirection(transform.right);
                // A near-zero axis falls back to local X, so the normalisation below stays
                // defined.
                if (axe.sqrMagnitude < 1e-6f) axe = Vector3.right;
                enfant.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, axe.normalized);
                // The scale cancels the wheel's size relative to the sulky, so the spoke tips at
                // 0.97 end just inside rayonRoue. With a radius of 0.33 and a wheel scaled twice
                // the sulky, the local scale is 0.165.
                enfant.transform.localScale = Vector3.one * (rayonRoue / Mathf.Max(0.001f, roue.lossyScale.x / transform.lossyScale.x));
                enfant.AddComponent<MeshFilter>().sharedMesh = _maillageRayons;
                var rendu = enfant.AddComponent<MeshRenderer>();
                rendu.sharedMaterial = materiau;
                // Shadow casting is off for the spokes.
                rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Seize rayons partant du moyeu, et un axe transversal.
        static Mesh FabriquerRayons()
        {
            // The mesh has 16 spokes from radius 0.12 to 0.97 plus one hub bar, 17 boxes in all:
            // 136 vertices and 204 triangles.
            var sommets = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var i = 0; i < 16; i++)
            {
                var angle = i * Mathf.PI * 2f / 16f;
                var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var travers = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                Barre(sommets, triangles, direction * 0.12f, direction * 0.97f, travers * 0.014f, Vector3.forward * 0.012f);
            }
            // Le moyeu : un axe transversal dépasse de part et d'autre, comme sur une roue de course.
            Barre(sommets, triangles, new Vector3(-0.13f, 0f, 0f), new Vector3(0.13f, 0f, 0f), new Vector3(0f, 0.045f, 0f), Vector3.forward * 0.045f);
            var mesh = new Mesh { name = "Rayons de sulky" };
            mesh.SetVertices(sommets);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Barre(System.Collections.Generic.List<Vector3> sommets, System.Collections.Generic.List<int> triangles,
            Vector3 a, Vector3 b, Vector3 large, Vector3 epais)
        {
            // Offset o makes this box's indices point at its own 8 corners.
            var o = sommets.Count;
            sommets.Add(a - large - epais); sommets.Add(a + large - epais); sommets.Add(b + large - epais); sommets.Add(b - large - epais);
            sommets.Add(a - large + epais); sommets.Add(a + large + epais); sommets.Add(b + large + epais); sommets.Add(b - large + epais);
            // Twelve triangles, two for each of the six faces of the box.
            int[] faces = { 0, 1, 2, 0, 2, 3, 5, 4, 7, 5, 7, 6, 4, 5, 1, 4, 1, 0, 3, 2, 6, 3, 6, 7, 1, 5, 6, 1, 6, 2, 4, 0, 3, 4, 3, 7 };
            foreach (var i in faces) triangles.Add(o + i);
        }

        /// <summary>
        /// Distance over radius gives the rolling angle in radians. With a distance of 1 and a
        /// radius of 0.33, that is about 3.03 radians, or 173.6 degrees.
        /// </summary>
        public void Tourner(double distance)
        {
            if (_repos == null) return;
            // Angle en degrés ; le modulo garde le chiffre petit sans changer le résultat de la rotation.
            var angle = (float)(distance / rayonRoue * Mathf.Rad2Deg % 360d);
            for (var i = 0; i < roues.Length; i++)
            {
                if (roues[i] != null)
                    roues[i].localRotation = Quaternion.AngleAxis(angle, _axes[i]) * _repos[i];
            }
        }
    }

    // Un simple clic gauche, relayé par le système d'événements de l'interface.
    public sealed class ToucheSimple : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        /// <summary>
        /// May be null, in which case a click does nothing.
        /// </summary>
        public System.Action Action;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            // Only the left button triggers the action; other buttons are ignored.
            if (e.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) Action?.Invoke();
        }
    }
}
