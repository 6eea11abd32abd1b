using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Les commandes tactiles du cheval : à l'écran, du doigt.
    ///
    ///   - le cheval qui tourne : on tient une moitié de l'écran, il tourne de ce côté-là.
    ///     Pas un bouton gauche / droite, mais l'endroit où l'on pose le doigt ; on le
    ///     lâche, il revient droit.
    ///   - RETENIR : le bouton plein. Retenir, c'est l'ancre du navire.
    ///   - ATTAQUE, le bouton rond et rouge : on le tape, et ses anneaux montrent la
    ///     réserve qu'il reste et la cadence des coups.
    /// </summary>
    public sealed class CommandesEcran : MonoBehaviour
    {
        public static CommandesEcran Instance { get; private set; }

        /// <summary>
        /// Held means at least one pointer is down in that pad. A missing pad reads as not held.
        /// </summary>
        public bool TireGauche => _gauche != null && _gauche.Tenue;
        public bool TireDroite => _droite != null && _droite.Tenue;
        public bool Retient => _retenir != null && _retenir.zone.Tenue;
        public bool Attaque => _attaque != null && _attaque.zone.Tenue;

        const float BasDesCommandes = 24f;
        const float LigneDesOptions = 140f;

        Font _police;
        RectTransform _racine;

        Bouton _plus;
        Bouton _moins;
        Bouton _retenir;
        Bouton _attaque;
        Bouton _oreilles;

        Zone _gauche;
        Zone _droite;
        RectTransform _mainG;
        RectTransform _mainD;
        Text _allureTexte;
        Text _etat;
        Text _vitesseTexte;
        Text _modeEmploi;

        int _impulsion;
        bool _oreillesDemandees;
        bool _oreillesPossible;
        bool _retenirVoulu;
        bool _attaqueVoulue;
        int _dirVoulue;
        float _glisseG;
        float _glisseD;
        bool _momentAttaque;
        int _coupsAttaque;

        /// <summary>La conduite assistée est en marche : le mot de la situation le dit.</summary>
        public bool Assistee;

        // le halo autour d'ATTAQUE : la cadence y montre son pouls, la fermeture aussi.
        RectTransform _attaqueRonde;
        Image _halo;
        Image _anneauCadence;
        Image _anneauReserve;
        Text _attaqueConsigne;
        float _poulsAttaque;

        // la cadence rapportée par le cheval, et la barre qui la montre.
        Image _sprintBarre;
        float _sprintVu;

        /// <summary>
        /// Read-and-reset: each tap is handed over exactly once. Taps made between two reads add up
        /// rather than being lost.
        /// </summary>
        public int PrendreCoupsAttaque()
        {
            int coups = _coupsAttaque;
            _coupsAttaque = 0;
            return coups;
        }

        /// <summary>
        /// Read-and-reset: a request made once is reported once, then cleared.
        /// </summary>
        public bool PrendreOreilles()
        {
            bool demandees = _oreillesDemandees;
            _oreillesDemandees = false;
            return demandees;
        }

        public void MontrerOreilles(bool bouchons, bool possible)
        {
            _bouchons = bouchons;
            _oreillesPossible = possible;
        }

        public void MontrerSprint(float cadence, bool attaque)
        {
            // The shown cadence eases toward its target at 3 units per second of unscaled time, so
            // a full bar empties in about a third of a second. Outside an attack the target is 0
            // whatever cadence is reported. The cadence ring reads it even without the bar.
            _sprintVu = Mathf.MoveTowards(_sprintVu, attaque ? Mathf.Clamp01(cadence) : 0f,
                Time.unscaledDeltaTime * 3f);
            if (_sprintBarre == null) return;
            // The right edge runs from 6 % of the width at rest to 94 % at full cadence. For
            // example, 0.5 puts it at 0.06 + 0.44 = 0.50.
            _sprintBarre.rectTransform.anchorMax = new Vector2(0.06f + 0.88f * _sprintVu, 0f);
            // Under 0.01 the bar is fully transparent, so the residue left by the easing never
            // shows as a sliver. Above that it shades from pale gold to red as the cadence rises.
            _sprintBarre.color = _sprintVu <= 0.01f ? new Color(1f, 1f, 1f, 0f)
                : Color.Lerp(new Color(1f, 0.92f, 0.7f, 0.85f), new Color(1f, 0.35f, 0.2f, 1f),
                  _sprintVu);
        }

        /// <summary>
        /// Read-and-reset. Each press of ALLURE + or − overwrites the value instead of adding, so
        /// two presses before a read still give ±1, and the last one wins.
        /// </summary>
        public int PrendreImpulsion()
        {
            int impulsion = _impulsion;
            _impulsion = 0;
            return impulsion;
        }

        // les mains sur leurs pavés ne sont pas une illustration collée dans un coin : ce sont les
        // commandes, et la commande se voit quand on la tient. Elles glissent le long du pavé et
        // prennent la teinte de l'or quand le doigt du joueur est dessus.
        readonly System.Collections.Generic.List<Graphic> _piecesG = new System.Collections.Generic.List<Graphic>();
        readonly System.Collections.Generic.List<Graphic> _piecesD = new System.Collections.Generic.List<Graphic>();
        // les cinq crans du rythme.
        readonly Image[] _cransRythme = new Image[5];
        int _allure = 2;

        // Les noms des cinq crans.
        static readonly string[] NomsAllures = { "RETENU +", "RETENU", "TRAIN", "SOUTENU", "À FOND" };
        bool _bouchons = true;
        float _reserve = 1f;

        static readonly Color Fond = new Color(0.03f, 0.065f, 0.055f, 0.62f);
        // un voile un peu moins lourd pour les boutons d'allure et les oreilles :
        // pas celui d'un panneau modal qui occulte tout.
        static readonly Color Voile = new Color(0.03f, 0.065f, 0.055f, 0.30f);
        static readonly Color FondTenu = new Color(0.16f, 0.13f, 0.03f, 0.9f);
        static readonly Color Encre = new Color(0.98f, 0.97f, 0.93f);
        static readonly Color Pale = new Color(0.96f, 0.95f, 0.91f, 0.62f);
        static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        static readonly Color OrClair = new Color(1f, 0.88f, 0.52f);
        static readonly Color Rouge = new Color(0.9f, 0.33f, 0.29f);
        static readonly Color Gant = new Color(0.93f, 0.87f, 0.76f, 0.9f);
        static readonly Color GantTenu = new Color(1f, 0.84f, 0.42f);
        static readonly Color Sombre = new Color(0.08f, 0.08f, 0.1f);

        static void PoserDans(RectTransform rt, Vector2 coin, Vector2 position, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = coin;
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;
        }

        public void MontrerVitesse(int kmh) => _kmh = kmh;

        /// <summary>Ce que le cheval montre : la direction voulue, s'il retient, s'il attaque
        /// et l'allure choisie.</summary>
        public void Montrer(int direction, bool retenir, bool attaque, int allure)
        {
            _dirVoulue = direction;
            _retenirVoulu = retenir;
            _attaqueVoulue = attaque;
            // Keeps the pace a valid index into NomsAllures (0 to 4), whatever the horse sends.
            _allure = Mathf.Clamp(allure, 0, NomsAllures.Length - 1);
        }

        public void MontrerReserve(float reserve, bool moment)
        {
            // The reserve is held in [0, 1] because it feeds fillAmount directly.
            _reserve = Mathf.Clamp01(reserve);
            _momentAttaque = moment;
        }
        bool _decorEfface;
        float _finDeLaDemo;

        /// <summary>
        /// Le décor qui disait ce que chaque bouton fait : passé 5 s, le mode d'emploi,
        /// les mains et l'habillage des boutons d'allure sortent.
        /// </summary>
        void EffacerLeDecorLeMomentVenu()
        {
            // Runs its body once, and only after the five seconds counted from Monter.
            if (_decorEfface || Time.unscaledTime < _finDeLaDemo) return;
            _decorEfface = true;
            if (_modeEmploi != null) _modeEmploi.gameObject.SetActive(false);
            if (_mainG != null) _mainG.gameObject.SetActive(false);
            if (_mainD != null) _mainD.gameObject.SetActive(false);
            foreach (var bouton in new[] { _plus, _moins })
            {
                if (bouton == null || bouton.fond == null) continue;
                // The help buttons turn fully transparent but remain raycast targets, so + and −
                // still work once their look is gone.
                bouton.repos = new Color(0, 0, 0, 0);
                bouton.fond.sprite = null;
                bouton.fond.color = bouton.repos;
                bouton.fond.raycastTarget = true; // le bouton reste cliquable même invisible.
                foreach (var img in bouton.fond.GetComponentsInChildren<Image>(true))
                    if (img != bouton.fond) img.enabled = false;
                foreach (var txt in bouton.fond.GetComponentsInChildren<Text>(true)) txt.enabled = false;
                if (bouton.texte != null) bouton.texte.enabled = false;
            }
        }

        /// <summary>
        /// The most recently enabled instance becomes the shared one.
        /// </summary>
        void OnEnable() => Instance = this;

        /// <summary>
        /// Clears the shared reference only if it still points here, so disabling an older instance
        /// does not unset a newer one.
        /// </summary>
        void OnDisable() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The CanvasGroup is added on first use. Turning off blocksRaycasts together with alpha
        /// keeps hidden controls from catching touches.
        /// </summary>
        public void Montrer(bool visible)
        {
            if (_racine == null) return;
            CanvasGroup grp = _racine.GetComponent<CanvasGroup>();
            if (grp == null) grp = _racine.gameObject.AddComponent<CanvasGroup>();
            grp.alpha = visible ? 1f : 0f;
            grp.blocksRaycasts = visible;
        }

        public static CommandesEcran Construire(Transform canvas)
        {
            var go = new GameObject("Commandes au doigt", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            // A nested Canvas with its own GraphicRaycaster is what delivers pointer events to the
            // Zones below.
            go.AddComponent<Canvas>();
            go.AddComponent<GraphicRaycaster>();

            var racine = (RectTransform)go.transform;
            racine.anchorMin = Vector2.zero;
            racine.anchorMax = Vector2.one;
            racine.offsetMin = racine.offsetMax = Vector2.zero;

            var c = go.AddComponent<CommandesEcran>();
            c.Monter();
            return c;
        }

        /// <summary>
        /// Monte les commandes : la moitié gauche ou droite de l'écran EST le bouton de
        /// direction du cheval, un pavé de bout en bout ; on le tient, il tourne.
        /// </summary>
        void Monter()
        {
            _police = Polices.Gras;
            _racine = (RectTransform)transform;

            // en portrait, tout un cran plus petit.
            float k = Reglages.EchelleCommandes * (Ecran.Portrait ? 0.82f : 1f);
            // _k must be set before Pave, BoutonDe and Taille run, since they all read it for hand
            // scale and font sizes.
            _k = k;
            bool gaucher = Reglages.Gaucher;

            // Each steering pad is half the screen wide and at least 360 units tall. It starts
            // 250·k above the bottom, clear of the lower buttons.
            float l = _racine.rect.width * 0.5f;
            float hPave = Mathf.Max(360f, _racine.rect.height * 0.46f);
            float bas = 250f * k;
            _gauche = Pave("Direction gauche", new Vector2(0f, 0f), new Vector2(0f, bas), new Vector2(l, hPave),
                          true, out _mainG, _piecesG);
            _droite = Pave("Direction droite", new Vector2(1f, 0f), new Vector2(0f, bas), new Vector2(l, hPave),
                          false, out _mainD, _piecesD);

            // Les rythmes, de part et d'autre du centre.
            _plus = BoutonDe("ALLURE +", new Vector2(0.5f, 0f), new Vector2(250f * k, LigneDesOptions * k),
                            new Vector2(176f, 84f) * k, Or, Voile);
            _plus.zone.AuToucher = () => _impulsion = 1;
            _moins = BoutonDe("ALLURE −", new Vector2(0.5f, 0f), new Vector2(-250f * k, LigneDesOptions * k),
                              new Vector2(176f, 84f) * k, Or, Voile);
            _moins.zone.AuToucher = () => _impulsion = -1;

            // l'allure au centre, son nom en or à côté de la vitesse. C'est le rythme du
            // cheval, pas un compteur.
            var cadran = Boite(_racine, "Rythme", new Color(0.02f, 0.05f, 0.04f, 0.46f),
                               new Vector2(0.5f, 0f), new Vector2(0f, BasDesCommandes * k), new Vector2(296f, 100f) * k);
            cadran.raycastTarget = false;
            _allureTexte = Texte(cadran.rectTransform, "TRAIN", Taille(30), TextAnchor.MiddleLeft, Or);
            PoserDans(_allureTexte.rectTransform, new Vector2(0f, 1f), new Vector2(14f, -8f) * k,
                   new Vector2(168f, 44f) * k);
            _vitesseTexte = Texte(cadran.rectTransform, "", Taille(26), TextAnchor.MiddleRight, Or);
            PoserDans(_vitesseTexte.rectTransform, new Vector2(1f, 1f), new Vector2(-14f, -8f) * k,
                   new Vector2(120f, 44f) * k);
            // ses cinq crans, côte à côte.
            for (int i = 0; i < _cransRythme.Length; i++)
            {
                var cran = Boite(cadran.rectTransform, "Cran " + i, new Color(1f, 1f, 1f, 0.16f),
                                 new Vector2(0, 0), Vector2.zero, Vector2.zero);
                cran.raycastTarget = false;
                PoserDans(cran.rectTransform, new Vector2(0, 0), new Vector2(14f + i * 55f, 12f) * k,
                       new Vector2(48f, 20f) * k);
                _cransRythme[i] = cran;
            }
            Detacher(_allureTexte);

            // les options du bas : RETENIR d'un côté, ATTAQUE et les oreilles de l'autre,
            // inversés pour le gaucher.
            Vector2 coinR = gaucher ? new Vector2(1f, 0f) : new Vector2(0f, 0f);
            Vector2 coinO = gaucher ? new Vector2(0f, 0f) : new Vector2(1f, 0f);
            _retenir = BoutonDe("RETENIR", coinR, new Vector2((gaucher ? -24f : 24f) * k, BasDesCommandes * k),
                               new Vector2(212f, 96f) * k, Encre);
            MonterAttaque(coinO, gaucher, k, BasDesCommandes);
            _oreilles = BoutonDe("OREILLES", coinO,
                // en portrait, les oreilles remontent au-dessus d'ATTAQUE.
                Ecran.Portrait ? new Vector2((gaucher ? 26f : -26f) * k, 316f * k)
                               : new Vector2((gaucher ? 310f : -310f) * k, BasDesCommandes * k),
                new Vector2(208f, 88f) * k, OrClair, Voile);
            // These handlers are attached here because _attaque only exists once MonterAttaque has
            // run.
            _attaque.zone.AuToucher = () => { _coupsAttaque++; _poulsAttaque = 1f; };
            // A tap only records a request while the plugs are in and the horse allows it.
            // Otherwise it does nothing.
            _oreilles.zone.AuToucher = () =>
            { if (_bouchons && _oreillesPossible) _oreillesDemandees = true; };

            // le mot de la situation, au milieu.
            _etat = Texte(_racine, "", Taille(24), TextAnchor.MiddleCenter, Or);
            Placer(_etat.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 270f * k),
                   new Vector2(420f * k, 40f * k));

            // ce que l'on apprend : tenir une moitié de l'écran pour tourner, +/− pour la cadence.
            _modeEmploi = Texte(_racine, "TENEZ LA MOITIÉ GAUCHE OU DROITE DE L'ÉCRAN POUR TOURNER   ·   ALLURE + ET − POUR LE RYTHME",
                                Taille(26), TextAnchor.MiddleCenter, OrClair);
            _modeEmploi.horizontalOverflow = HorizontalWrapMode.Wrap;
            Placer(_modeEmploi.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 310f * k),
                   new Vector2(880f * k, 110f * k));

            // Counted in unscaled time, so a paused or slowed game does not hold back the fading
            // of the help.
            _finDeLaDemo = Time.unscaledTime + 5f;
            // dt = 0 makes the smoothing factor 1, so hands and labels start in their final state.
            MettreAJour(0f);
        }

        /// <summary>
        /// Le bouton ATTAQUE : un disque et deux anneaux. Le plus petit, d'or, montre la
        /// RÉSERVE qu'il reste ; le plus grand, rouge, montre la CADENCE des coups.
        /// </summary>
        void MonterAttaque(Vector2 coin, bool gaucher, float k, float hauteurBas)
        {
            float d = 268f * k;
            var go = new GameObject("Attaque", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_racine, false);
            var fond = go.GetComponent<Image>();
            fond.sprite = FormesInterface.Disque;
            fond.type = Image.Type.Simple;
            fond.color = new Color(0.3f, 0.07f, 0.07f, 0.72f);
            var rt = fond.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = coin;
            // The disc sits 26·k in from the outer edge and 12·k below the common bottom line. The
            // d·0 term adds nothing.
            rt.anchoredPosition = new Vector2((gaucher ? 26f : -26f) * k + (gaucher ? d * 0f : 0f), (hauteurBas - 12f) * k);
            rt.sizeDelta = new Vector2(d, d);
            _attaqueRonde = rt;

            // le halo, plus GRAND que le bouton et derrière lui : il pulse à chaque coup.
            _halo = Rondelle(rt, "Halo", FormesInterface.Disque, new Color(1f, 0.55f, 0.35f, 0f), 1.16f);
            // Placed first among the disc's children, so it draws behind the face and the rings.
            _halo.transform.SetAsFirstSibling();
            // les anneaux : d'or, la réserve ; de rouge, la cadence.
            _anneauReserve = Rondelle(rt, "Réserve", FormesInterface.Anneau, Or, 0.7f);
            _anneauReserve.type = Image.Type.Filled;
            _anneauReserve.fillMethod = Image.FillMethod.Radial360;
            // Both rings fill clockwise from the top, so a fill of 0.25 reaches three o'clock.
            _anneauReserve.fillOrigin = (int)Image.Origin360.Top;
            _anneauReserve.fillClockwise = true;
            _anneauCadence = Rondelle(rt, "Cadence", FormesInterface.Anneau, Rouge, 1f);
            _anneauCadence.type = Image.Type.Filled;
            _anneauCadence.fillMethod = Image.FillMethod.Radial360;
            _anneauCadence.fillOrigin = (int)Image.Origin360.Top;
            _anneauCadence.fillClockwise = true;

            _attaque = new Bouton { fond = fond, repos = fond.color };
            _attaque.zone = go.AddComponent<Zone>();
            // le mot, puis sous lui la consigne.
            _attaque.texte = Texte(rt, "ATTAQUE", Taille(30), TextAnchor.MiddleCenter, Encre);
            Placer(_attaque.texte.rectTransform, new Vector2(0.5f, 0.5f),
                   new Vector2(0f, 14f * k), new Vector2(d * 0.86f, 40f * k));
            _attaqueConsigne = Texte(rt, "TAPEZ VITE", Taille(21), TextAnchor.MiddleCenter, Or);
            Placer(_attaqueConsigne.rectTransform, new Vector2(0.5f, 0.5f),
                   new Vector2(0f, -22f * k), new Vector2(d * 0.86f, 34f * k));
        }

        /// <summary>Un élément rond d'un seul tenant, à la part de la ronde mère indiquée.</summary>
        Image Rondelle(RectTransform parent, string nom, Sprite forme, Color couleur, float part)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var g = go.GetComponent<Image>();
            g.sprite = forme;
            g.color = couleur;
            g.raycastTarget = false;
            var rt = g.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The size is taken once from the parent's sizeDelta at creation. For example, the
            // halo at 1.16 of a 268·k disc is about 311·k wide.
            rt.sizeDelta = parent.sizeDelta * part;
            return g;
        }

        /// <summary>Le pavé d'une main : son bord est le bouton du cheval. Le poing y est une image
        /// — une main réelle, découpée, d'abord ; à défaut, son dessin géométrique.</summary>
        Zone Pave(string nom, Vector2 ancre, Vector2 position, Vector2 taille, bool gauche,
                    out RectTransform main, System.Collections.Generic.List<Graphic> pieces)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_racine, false);
            var fond = go.GetComponent<Image>();
            // entièrement transparent : on ne voit que les mains, qui sont les commandes.
            fond.color = new Color(0f, 0f, 0f, 0f);
            var rt = fond.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = ancre;
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;

            var zone = go.AddComponent<Zone>();

            // la main, qui bouge sous le doigt.
            var coeur = new GameObject("Main", typeof(RectTransform));
            coeur.transform.SetParent(fond.rectTransform, false);
            main = (RectTransform)coeur.transform;
            main.anchorMin = main.anchorMax = new Vector2(0.5f, 0.5f);
            main.pivot = new Vector2(0.5f, 0.5f);
            main.sizeDelta = new Vector2(150f, 150f);
            main.anchoredPosition = new Vector2(0f, 14f) * _k;
            main.localScale = Vector3.one * _k; // l'échelle réglée vaut aussi pour la main.

            // −1 for the left pad and +1 for the right. This sign mirrors the fist and the reins
            // and sets the direction the hand slides.
            int v = gauche ? -1 : 1; // vers le bord extérieur de l'écran

            // l'image de la main, retournée selon le côté.
            var mainImg = new GameObject("Poing", typeof(RectTransform), typeof(Image));
            mainImg.transform.SetParent(main, false);
            var img = mainImg.GetComponent<Image>();
            img.sprite = FormeMain.Main;
            img.color = Gant;
            img.raycastTarget = false;
            img.preserveAspect = true;
            var iTr = img.rectTransform;
            iTr.anchorMin = iTr.anchorMax = iTr.pivot = new Vector2(0.5f, 0.5f);
            iTr.anchoredPosition = Vector2.zero;
            // une image large est un peu PLUS GRANDE, pour rester reconnaissable.
            float aspect = (img.sprite != null && img.sprite.rect.height > 1f)
                ? img.sprite.rect.width / img.sprite.rect.height : 1f;
            // A wide image gets a 228 width and keeps its ratio. For example, an aspect of 2 gives
            // 228 × 114 instead of the 150 × 150 square.
            iTr.sizeDelta = aspect > 1.2f ? new Vector2(228f, 228f / aspect) : new Vector2(150f, 150f);
            // A negative x scale mirrors the left fist, so one picture serves both sides.
            iTr.localScale = new Vector3(v, 1f, 1f);
            pieces.Add(img);

            // les rênes du dessin, tant que l'on n'a pas de photo de main : deux traits qui
            // descendent de chaque côté de la paume.
            if (!FormeMain.EstPhoto)
            {
                Color trait = new Color(0.72f, 0.5f, 0.24f, 0.95f); // le fauve du cuir.
                var rene = Doigt(main, "Rêne", new Vector2(v * 18f, 74f), new Vector2(9f, 92f), v * 10f);
                rene.color = trait;
                // The reins go first among the hand's children, so the fist draws over them.
                rene.transform.SetAsFirstSibling();
                var bout = Doigt(main, "Bout de rêne", new Vector2(v * -14f, -64f), new Vector2(9f, 56f), v * 10f);
                bout.color = trait;
                bout.transform.SetAsFirstSibling();
            }

            return zone;
        }

        /// <summary>Un petit trait arrondi, tourné de l'angle donné.</summary>
        Image Doigt(Transform parent, string nom, Vector2 position, Vector2 taille, float angle)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = FormesInterface.Arrondi;
            img.type = Image.Type.Sliced;
            img.color = Gant;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;
            rt.localEulerAngles = new Vector3(0, 0, angle);
            return img;
        }

        Bouton BoutonDe(string nom, Vector2 ancre, Vector2 position, Vector2 taille, Color couleur,
                        Color? fond = null)
        {
            var b = new Bouton { repos = fond ?? Fond };
            b.fond = Boite(_racine, nom, b.repos, ancre, position, taille);
            b.zone = b.fond.gameObject.AddComponent<Zone>();

            // Buttons at least 90·k tall get a 34 font, the rest 28. Of the buttons built here,
            // only RETENIR (96·k) gets 34.
            b.texte = Texte(b.fond.rectTransform, nom, Taille(taille.y >= 90f * _k ? 34 : 28),
                            TextAnchor.MiddleCenter, couleur);
            Etirer(b.texte.rectTransform);
            return b;
        }

        Image Boite(Transform parent, string nom, Color couleur,
                    Vector2 ancre, Vector2 position, Vector2 taille)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = FormesInterface.Arrondi;
            img.type = Image.Type.Sliced;
            img.color = couleur;

            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = ancre;
            rt.pivot = ancre;
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;

            // le bouton prend l'habillage commun du jeu.
            StyleJeu.Habiller(img, false, true);
            return img;
        }

        Text Texte(Transform parent, string contenu, int taille, TextAnchor cadrage, Color couleur)
        {
            var go = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            // Falls back to the bold font if this runs before _police is set.
            t.font = _police ?? Polices.Gras;
            t.text = contenu;
            t.fontSize = taille;
            t.fontStyle = FontStyle.Bold;
            t.alignment = cadrage;
            t.color = couleur;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        static void Detacher(Text t)
        {
            var o = t.gameObject.AddComponent<UnityEngine.UI.Shadow>();
            o.effectColor = new Color(0f, 0f, 0f, 0.85f);
            o.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>Les tailles sont prévues pour le paysage ; elles suivent l'échelle des
        /// commandes.</summary>
        float _k = 1f;
        /// <summary>
        /// Rounded to whole points: 26 × 0.82 = 21.32 → 21.
        /// </summary>
        int Taille(float points) => Mathf.RoundToInt(points * _k);

        /// <summary>La vitesse rapportée par le cheval, en km/h.</summary>
        int _kmh;

        void Placer(RectTransform rt, Vector2 ancre, Vector2 position, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = ancre;
            rt.pivot = ancre;
            rt.anchoredPosition = position;
            rt.sizeDelta = taille;
        }

        void Etirer(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        void Update() => MettreAJour(Time.unscaledDeltaTime);

        void MettreAJour(float dt)
        {
            EffacerLeDecorLeMomentVenu();
            // This is a frame-rate independent smoothing factor. At 60 fps, dt ≈ 0.0167 gives 1 −
            // e^(−0.233) ≈ 0.21 of the remaining gap per frame. A dt of zero or less snaps
            // straight to the target, which is how the first call from Monter places everything at
            // once.
            float s = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt * 14f);

            // The hands follow either the finger or the direction the horse reports, so assisted
            // steering moves them too.
            bool g = TireGauche || _dirVoulue < 0;
            bool d = TireDroite || _dirVoulue > 0;
            // les mains glissent et se resserrent quand on les tient : la main elle-même
            // répond, pas une case qui s'allume.
            _glisseG = Mathf.Lerp(_glisseG, g ? 1f : 0f, s);
            _glisseD = Mathf.Lerp(_glisseD, d ? 1f : 0f, s);
            Animer(_mainG, _piecesG, _glisseG, -1f);
            Animer(_mainD, _piecesD, _glisseD, 1f);

            Allumer(_retenir, _retenirVoulu, Encre);
            AnimerAttaque(dt);
            // les oreilles : « OREILLES » tant que les bouchons sont en place,
            // « OREILLES ÔTÉES » ensuite ; le bouton est vif quand on peut les ôter.
            if (_oreilles != null)
            {
                _oreilles.texte.text = _bouchons ? "OREILLES" : "OREILLES ÔTÉES";
                _oreilles.texte.fontSize = Taille(_bouchons ? 28 : 22);
                Allumer(_oreilles, false, (_bouchons && _oreillesPossible) ? OrClair : Pale);
            }
            Allumer(_plus, _plus.zone.Tenue, Or);
            Allumer(_moins, _moins.zone.Tenue, Or);

            // While attacking, the pace name gives way to the word ATTAQUE in red. The faster
            // paces (index 3 and up) are shown in gold.
            _allureTexte.text = _attaqueVoulue ? "ATTAQUE" : NomsAllures[_allure];
            _allureTexte.color = _attaqueVoulue ? Rouge : (_allure >= 3 ? Or : Encre);
            if (_vitesseTexte != null) _vitesseTexte.text = _kmh > 0 ? _kmh.ToString() + " km/h" : "—";
            // les crans du rythme, jusqu'à l'allure atteinte.
            for (int i = 0; i < _cransRythme.Length; i++)
            {
                if (_cransRythme[i] == null) continue;
                // Notches are lit up to and including the current pace. Pace 2 lights three of the
                // five.
                bool atteint = i <= _allure;
                _cransRythme[i].color = atteint
                    ? (_attaqueVoulue ? Rouge : Or)
                    : new Color(1f, 1f, 1f, 0.16f);
            }

            // The status word follows a priority order: attack, then holding back, then turning,
            // then assisted driving. When none applies it is empty.
            _etat.text = _attaqueVoulue ? "ATTAQUE"
                       : _retenirVoulu ? "RETIENT"
                       : (g ? "TOURNE À GAUCHE" : d ? "TOURNE À DROITE"
                       : (Assistee ? "CONDUITE ASSISTÉE" : ""));
            _etat.color = _attaqueVoulue ? Rouge : Or;
        }

        /// <summary>
        /// L'état vif d'ATTAQUE : le halo qui pulse à chaque coup, le fond qui s'allume,
        /// les anneaux de cadence et de réserve, et la consigne au milieu.
        /// </summary>
        void AnimerAttaque(float dt)
        {
            if (_attaqueRonde == null) return;
            // The pulse set to 1 by each tap decays at 5 per second and dies out in 0.2 s. Faster
            // taps keep it high.
            _poulsAttaque = Mathf.Max(0f, _poulsAttaque - dt * 5f);

            // The disc swells up to 9 % with a fresh tap, plus 3 % while a finger is on it, so at
            // most 1.12.
            float souffle = 1f + 0.09f * _poulsAttaque + (_attaque.zone.Tenue ? 0.03f : 0f);
            _attaqueRonde.localScale = new Vector3(souffle, souffle, 1f);

            // A 0-to-1 wave on unscaled time with a period of 2π/6 ≈ 1.05 s. It drives the flicker
            // of the fire and of the "right moment" green.
            float braise = Mathf.Sin(Time.unscaledTime * 6f) * 0.5f + 0.5f;
            if (_halo != null)
                _halo.color = new Color(1f, 0.55f, 0.35f, 0.42f * _poulsAttaque);
            if (_attaque.fond != null)
                _attaque.fond.color = _attaqueVoulue
                    // en attaque, le fond flambe ; au bon moment, il s'éclaire ; sinon il reste sourd.
                    ? Color.Lerp(new Color(0.55f, 0.11f, 0.09f, 0.92f), new Color(0.72f, 0.16f, 0.12f, 0.95f), braise)
                    : (_momentAttaque ? new Color(0.30f, 0.13f, 0.07f, 0.8f) : _attaque.repos);

            // la CADENCE, plus foncée au calme ; la RÉSERVE, plus claire, qui se vide.
            if (_anneauCadence != null)
            {
                _anneauCadence.fillAmount = Mathf.Clamp01(_sprintVu);
                // There are three cadence bands. Above 0.75 the ring turns yellow-gold, above 0.35
                // it is plain red, and below that it is red at 55 % alpha.
                _anneauCadence.color = _sprintVu > 0.75f ? new Color(1f, 0.85f, 0.35f)
                    : (_sprintVu > 0.35f ? Rouge : new Color(Rouge.r, Rouge.g, Rouge.b, 0.55f));
            }
            if (_anneauReserve != null)
            {
                _anneauReserve.fillAmount = Mathf.Clamp01(_reserve);
                // The reserve ring goes pale below 15 %, while the hint text switches to "out of
                // juice" only below 12 %. The two thresholds differ.
                _anneauReserve.color = _reserve < 0.15f ? Pale
                    : (_momentAttaque ? Color.Lerp(Or, new Color(0.34f, 0.76f, 0.48f), braise) : Or);
            }
            if (_attaqueConsigne != null)
            {
                // The hint priority is: empty reserve first, then attack under way (split at a 0.7
                // cadence), then the right moment, then the default call to tap.
                _attaqueConsigne.text = _reserve < 0.12f ? "PLUS DE JUS"
                    : (_attaqueVoulue ? (_sprintVu > 0.7f ? "À FOND !" : "PLUS VITE !")
                    : (_momentAttaque ? "C'EST LE MOMENT" : "TAPEZ VITE"));
                _attaqueConsigne.color = _reserve < 0.12f ? Pale
                    : (_attaqueVoulue ? new Color(1f, 0.88f, 0.52f)
                    : (_momentAttaque ? Color.Lerp(Or, new Color(0.34f, 0.76f, 0.48f), braise) : Or));
            }
        }

        /// <summary>La main glisse vers le bord et descend un peu, un peu plus petite quand
        /// elle tient ; mouvement doux.</summary>
        void Animer(RectTransform main, System.Collections.Generic.List<Graphic> pieces,
                    float tire, float cote)
        {
            if (main == null) return;
            // Held fully on the right, the hand shifts 10 units outward and down from 14 to −4,
            // all times _k.
            main.anchoredPosition = new Vector2(cote * 10f * tire, 14f - 18f * tire) * _k;
            // It shrinks by up to 6 % while held, on top of the control scale.
            float e = _k * (1f - 0.06f * tire);
            main.localScale = new Vector3(e, e, 1f);
            // la main prend des tons plus chauds quand le doigt la tient — c'est l'objet
            // lui-même qui répond.
            Color c = Color.Lerp(Gant, GantTenu, tire);
            for (int i = 0; i < pieces.Count; i++) pieces[i].color = c;
        }

        void Allumer(Bouton b, bool actif, Color couleur)
        {
            if (b == null) return;
            // A button is lit either by what the horse reports or by a finger on it.
            bool vif = actif || b.zone.Tenue;
            b.fond.color = vif ? FondTenu : b.repos;
            b.texte.color = vif ? couleur : Color.Lerp(couleur, Pale, 0.45f);
        }

        sealed class Zone : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public System.Action AuToucher;
            readonly System.Collections.Generic.HashSet<int> _pointeurs =
                new System.Collections.Generic.HashSet<int>();

            /// <summary>
            /// Held as long as at least one pointer that went down here has not come up or left.
            /// The set ignores a repeated id, so one finger counts once.
            /// </summary>
            public bool Tenue => _pointeurs.Count > 0;

            public void OnPointerDown(PointerEventData e)
            {
                _pointeurs.Add(e.pointerId);
                if (AuToucher != null) AuToucher();
            }

            public void OnPointerUp(PointerEventData e) => _pointeurs.Remove(e.pointerId);

            /// <summary>
            /// Sliding a finger out of the zone releases it. Sliding back in does not hold it again
            /// until a new press.
            /// </summary>
            public void OnPointerExit(PointerEventData e) => _pointeurs.Remove(e.pointerId);

            // un doigt qui échappe à la zone (écran qui se bloque, appel) ne doit pas
            // laisser un bouton tenu que personne ne tient plus.
            void OnDisable() => _pointeurs.Clear();
        }

        sealed class Bouton
        {
            public Image fond;
            public Text texte;
            public Zone zone;
            public Color repos;
        }
    }
}
