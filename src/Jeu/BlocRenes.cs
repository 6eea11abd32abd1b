/*
 * Builds a reins control panel in the bottom-right of a Unity UI canvas and keeps it animated. Its
 * buttons and invisible hold zones collect pointer input, and a drawn horse head, rings, hands and
 * two-piece straps show the state the game pushes in. Construire creates the object, attaches the
 * component and calls Monter, which lays out every child; after that, Update calls MettreAJour
 * each frame. Game code reads held inputs through the boolean properties and drains one-shot
 * inputs with the Prendre methods, which return the stored value and reset it. The Montrer methods
 * only store targets that the next MettreAJour eases toward.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace LanmeRex.Jeu
{
    public sealed class BlocRenes : MonoBehaviour
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only while it still points to this panel, so
        /// disabling an older panel after a newer one was enabled does not erase the newer
        /// reference.
        /// </summary>
        public static BlocRenes Instance { get; private set; }

        /// <summary>
        /// True while at least one pointer holds the invisible side zone; false before Monter has
        /// created it.
        /// </summary>
        public bool TireGauche => _gauche != null && _gauche.Tenue;
        public bool TireDroite => _droite != null && _droite.Tenue;
        public bool Retient => _retenir != null && _retenir.zone.Tenue;
        public bool Attaque => _attaque != null && _attaque.zone.Tenue;
        /// <summary>
        /// Returns the ATTAQUE presses counted since the last call and resets the count, so each
        /// press is consumed once; two taps between reads yield 2, then 0.
        /// </summary>
        public int PrendreCoupsAttaque() { int c = _coupsAttaque; _coupsAttaque = 0; return c; }
        /// <summary>
        /// True once after an accepted OREILLES press, then false until the next accepted press.
        /// </summary>
        public bool PrendreOreilles() { bool o = _oreillesDemandees; _oreillesDemandees = false; return o; }
        /// <summary>
        /// bouchons picks the button label; only when both values are true is a press accepted and
        /// the label drawn bright.
        /// </summary>
        public void MontrerOreilles(bool bouchons, bool possible)
        {
            _bouchons = bouchons;
            _oreillesPossible = possible;
        }

        // −1, 0 ou +1 selon les boutons − / +.
        public int PrendreImpulsion()
        {
            // Each press overwrites rather than adds, so pressing + then − before a read yields
            // −1, not 0.
            int i = _impulsion;
            _impulsion = 0;
            return i;
        }

        // Ce que l'état de la partie veut voir apparaître (animé à l'affichage).
        public void Montrer(int direction, bool retenir, bool attaque, int allure)
        {
            // The sign of direction drives the arrows and the label, while the hand pose uses it
            // clamped to ±1; allure values of 0 or less, 1, 2, 3, and 4 or more each give a
            // different rest pose.
            _dirVoulue = direction;
            _retenirVoulu = retenir;
            _attaqueVoulue = attaque;
            _allure = allure;
        }

        public void MontrerReserve(float reserve, bool moment)
        {
            // Clamped because the value directly scales the bar width; moment makes the bar pulse
            // unless attack is shown.
            _reserve = Mathf.Clamp01(reserve);
            _momentAttaque = moment;
        }

        void OnEnable() => Instance = this;
        void OnDisable() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The added Canvas and GraphicRaycaster let the panel's zones receive pointer raycasts;
        /// tactile drops the keyboard hints from labels.
        /// </summary>
        public static BlocRenes Construire(Transform canvas, bool tactile)
        {
            var obj = new GameObject("Rênes", typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(canvas, false);
            obj.AddComponent<Canvas>();
            obj.AddComponent<GraphicRaycaster>();
            var bloc = obj.AddComponent<BlocRenes>();
            bloc.Monter(tactile);
            return bloc;
        }

        /// <summary>
        /// Lays children out in a 440×428 space measured from the top-left, with y growing
        /// downward.
        /// </summary>
        private void Monter(bool tactile)
        {
            // Forme parents every shape to _racine, so this assignment must come before any shape
            // is created.
            _racine = (RectTransform)transform;
            var fond = GetComponent<Image>();
            fond.color = Fond;
            fond.sprite = FormesInterface.Arrondi;
            fond.type   = Image.Type.Sliced;
            fond.raycastTarget = false;

            // With anchor and pivot at the bottom-right, (-32, 34) sets the panel 32 units in from
            // the right edge and 34 up from the bottom.
            _racine.anchorMin = _racine.anchorMax = new Vector2(1f, 0f);
            _racine.pivot = new Vector2(1f, 0f);
            _racine.anchoredPosition = new Vector2(-32, 34);   // en bas à droite, loin du pouce
            _racine.sizeDelta = new Vector2(Largeur, Hauteur);

            // ----- en-tête -----
            Placer(Texte(_racine, "RÊNES", 20, FontStyle.Bold, TextAnchor.MiddleLeft, Pale).rectTransform,
                   new Vector2(22, 12), new Vector2(160, 30));
            _etat = Texte(_racine, "", 20, FontStyle.Bold, TextAnchor.MiddleRight, Or);
            Placer(_etat.rectTransform, new Vector2(170, 12), new Vector2(248, 30));

            // ----- allure -----
            _allureMoins = PastilleDe("− ALLURE", tactile ? "" : "↓", new Vector2(22, 50), new Vector2(190, 46));
            // The callbacks only write fields; the game sees them when it calls a Prendre method.
            _allureMoins.zone.AuToucher = () => _impulsion = -1;
            _allurePlus  = PastilleDe("ALLURE +", tactile ? "" : "↑", new Vector2(228, 50), new Vector2(190, 46));
            _allurePlus.zone.AuToucher  = () => _impulsion = +1;

            // ----- les deux rênes -----
            _gauche = ZoneDe("Tirer à gauche", new Vector2(0, 104), new Vector2(150, 204));
            // Both steering zones are transparent raycast targets spanning x 0–150 and 290–440, so
            // holding either side of the panel pulls that rein.
            _droite = ZoneDe("Tirer à droite", new Vector2(290, 104), new Vector2(150, 204));

            _flecheG = Texte(_racine, tactile ? "◀" : "◀  ←", 26, FontStyle.Bold, TextAnchor.MiddleLeft, Pale);
            Placer(_flecheG.rectTransform, new Vector2(20, 150), new Vector2(110, 40));
            _flecheD = Texte(_racine, tactile ? "▶" : "→  ▶", 26, FontStyle.Bold, TextAnchor.MiddleRight, Pale);
            Placer(_flecheD.rectTransform, new Vector2(310, 150), new Vector2(110, 40));

            // la tête du cheval, entre les mains, oreilles en pointe
            var oreilleG = Forme("Oreille", Robe, new Vector2(200, 112), new Vector2(16, 34));
            oreilleG.rectTransform.localEulerAngles = new Vector3(0, 0, 14);
            var oreilleD = Forme("Oreille", Robe, new Vector2(240, 112), new Vector2(16, 34));
            oreilleD.rectTransform.localEulerAngles = new Vector3(0, 0, -14);
            Forme("Tête", Robe, new Vector2(220, 162), new Vector2(64, 92));
            // Created after the head, so it draws on top of it.
            Forme("Liste", new Color(0.93f, 0.9f, 0.84f), new Vector2(220, 170), new Vector2(12, 58));

            // les lanières tracées à la main (deux morceaux, pour le pli de la main)
            for (int i = 0; i < 4; i += 1)
            {
                // Indices 0–1 form the left rein and 2–3 the right; the bottom-centre pivot lets
                // Segment place each piece by its start point.
                _lanieres[i] = Forme("Lanière", Cuir, Vector2.zero, new Vector2(12, 10));
                _lanieres[i].rectTransform.pivot = new Vector2(0.5f, 0f);
            }

            // les anneaux des rênes
            Forme("Anneau", Metal, AnneauGauche, new Vector2(18, 18));
            // Rings and then hands are created after the straps, so they cover the strap ends.
            Forme("Anneau", Metal, AnneauDroit, new Vector2(18, 18));

            // les mains
            _mainG = Forme("Main gauche", Gant, MainGauche, new Vector2(38, 30));
            _mainD = Forme("Main droite", Gant, MainDroite, new Vector2(38, 30));

            _oreilles = PastilleDe("OREILLES", tactile ? "" : "O", new Vector2(22, 372), new Vector2(396, 44));
            // Presses made while the action is unavailable are dropped, not queued.
            _oreilles.zone.AuToucher = () => { if (_bouchons && _oreillesPossible) _oreillesDemandees = true; };

            // RETENIR has no press callback; it is read only as a hold, through Retient.
            _retenir = PastilleDe("RETENIR", tactile ? "" : "Maj", new Vector2(22, 316), new Vector2(190, 46));
            _attaque = PastilleDe("ATTAQUE", tactile ? "" : "Espace", new Vector2(228, 316), new Vector2(190, 46));
            // Presses accumulate until PrendreCoupsAttaque drains them.
            _attaque.zone.AuToucher = () => _coupsAttaque += 1;

            // la réserve d'attaque : une barre au bas du bouton
            var barreObj = new GameObject("Réserve d'attaque", typeof(RectTransform), typeof(Image));
            // Parented to the ATTAQUE background, so its anchors are relative to that button.
            barreObj.transform.SetParent(_attaque.fond.transform, false);
            _reserveBarre = barreObj.GetComponent<Image>();
            _reserveBarre.raycastTarget = false;
            var brt = _reserveBarre.rectTransform;
            // The anchors span 6% to 94% of the button width, and MettreAJour moves anchorMax.x to
            // 0.06 + 0.88 × reserve: reserve 0 collapses the bar, 0.5 reaches 0.5, and 1 fills the
            // span. The offsets make it a strip 5 units tall, sitting 5 units above the bottom
            // edge.
            brt.anchorMin = new Vector2(0.06f, 0f); brt.anchorMax = new Vector2(0.94f, 0f);
            brt.pivot = new Vector2(0f, 0f);
            brt.offsetMin = new Vector2(0f, 5f);
            brt.offsetMax = new Vector2(0f, 10f);

            // A dt of 0 snaps every eased value to its target, so the first frame already shows a
            // settled pose.
            MettreAJour(0f);
        }

        /// <summary>
        /// Unscaled time keeps the panel animating even when the game time scale is 0.
        /// </summary>
        private void Update() => MettreAJour(Time.unscaledDeltaTime);

        private void MettreAJour(float dt)
        {
            // Frame-rate independent easing with k = 1 − e^(−12·dt). At dt 1/60, k ≈ 0.18, so each
            // value closes about 18% of its remaining gap per frame; a dt of 0 or less gives k =
            // 1.
            float k = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt * 12f);
            _direction = Mathf.Lerp(_direction, _dirVoulue, k);
            // Hold-back amount: retenir forces 1; otherwise allure ≤ 0 gives 0.55, allure 1 gives
            // 0.3, and 2 or more gives 0.
            float retenue = _retenirVoulu ? 1f : _allure <= 0 ? 0.55f : _allure == 1 ? 0.3f : 0f;
            // Release amount: attaque forces 1; otherwise allure ≥ 4 gives 0.6, allure 3 gives
            // 0.3, and lower gives 0. Allure 2 is therefore the neutral pose.
            float rendue  = _attaqueVoulue ? 1f : _allure >= 4 ? 0.6f : _allure == 3 ? 0.3f : 0f;
            _retenue = Mathf.Lerp(_retenue, retenue, k);
            _rendue  = Mathf.Lerp(_rendue , rendue , k);

            // Each hand pulls by the larger of the general hold-back and its own side's steering,
            // and the opposite hand yields by half the steering; direction −1 gives gauche 1 and
            // relDroite 0.5.
            float gauche = Mathf.Max(_retenue, Mathf.Clamp01(-_direction));
            float droite = Mathf.Max(_retenue, Mathf.Clamp01( _direction));
            float relGauche = Mathf.Max(_rendue, Mathf.Clamp01( _direction) * 0.5f);
            float relDroite = Mathf.Max(_rendue, Mathf.Clamp01(-_direction) * 0.5f);

            // In the y-down space, pulling moves a hand outward and down, and releasing moves it
            // inward and up; a full left pull with no release puts the left hand at (98, 310).
            var ptG = MainGauche + new Vector2(-14f * gauche, 20f * gauche) + new Vector2(10f * relGauche, -34f * relGauche);
            var ptD = MainDroite + new Vector2(14f * droite, 20f * droite) - new Vector2(10f * relDroite, 34f * relDroite);
            Poser(_mainG.rectTransform, ptG);
            Poser(_mainD.rectTransform, ptD);

            // cote −1 bends the left rein outward to the left, and +1 bends the right rein to the
            // right.
            Laniere(0, AnneauGauche, ptG, gauche, relGauche, -1f);
            Laniere(2, AnneauDroit, ptD, droite, relDroite, +1f);

            // Arrows and label use the target direction rather than the eased one, so they switch
            // at once while the hands are still moving.
            bool aGauche = _dirVoulue < 0, aDroite = _dirVoulue > 0;
            _flecheG.color = aGauche ? Or : Pale;
            _flecheD.color = aDroite ? Or : Pale;

            Allumer(_retenir, _retenirVoulu, Or);
            Allumer(_attaque, _attaqueVoulue, Rouge);

            // la réserve d'attaque, dans le bouton
            if (_reserveBarre != null)
            {
                _reserveBarre.rectTransform.anchorMax = new Vector2(0.06f + 0.88f * _reserve, 0f);
                // Oscillates between 0 and 1 at 6 rad/s, a period of about 1.05 s.
                float battement = Mathf.Sin(Time.unscaledTime * 6f) * 0.5f + 0.5f;
                // Priority: attack shown gives dark, the attack moment gives a gold-to-green
                // pulse, reserve below 0.15 gives pale, and anything else gives gold.
                _reserveBarre.color = _attaqueVoulue ? Sombre
                    : _momentAttaque ? Color.Lerp(Or, new Color(0.34f, 0.76f, 0.48f), battement)
                    : _reserve < 0.15f ? Pale : Or;
            }

            if (_oreilles != null)
            {
                _oreilles.texte.text = _bouchons ? "DÉBOUCHER LES OREILLES" : "OREILLES DÉBOUCHÉES";
                _oreilles.texte.color = _bouchons && _oreillesPossible ? Encre : Pale;
                // The background never lights; only the label colour shows whether a press would
                // be accepted.
                Allumer(_oreilles, false, Or);
            }
            // These buttons light from their own zones while held, not from game state.
            Allumer(_allureMoins, _allureMoins.zone.Tenue, Or);
            Allumer(_allurePlus, _allurePlus.zone.Tenue, Or);

            // The first matching case wins, so attack outranks holding back, which outranks
            // steering, which outranks the gait label.
            _etat.text = _attaqueVoulue ? "ATTAQUE"
                       : _retenirVoulu  ? "RETIENT"
                       : aGauche        ? "TIRE À GAUCHE"
                       : aDroite        ? "TIRE À DROITE"
                       : _allure >= 3   ? "MAIN RENDUE"
                       : _allure <= 1   ? "CHEVAL TENU"
                       : "RÊNES AJUSTÉES";
            _etat.color = _attaqueVoulue ? Rouge : Or;
        }

        // une lanière de l'anneau à la main, en deux morceaux qui font un pli entre les deux.
        // tire la tend et l'éclaircit ; rendue la laisse pendre davantage.
        private void Laniere(int indice, Vector2 anneau, Vector2 main, float tire, float rendue, float cote)
        {
            // Base tautness is 0.45, raised by pulling and lowered by releasing: tire 1 gives 1
            // (straight), and rendue 0.6 alone gives 0.09. The midpoint then sags by (cote·22,
            // 16)·(1 − pli).
            float pli = Mathf.Clamp01(0.45f + 0.55f * tire - 0.6f * rendue);
            var milieu = Vector2.Lerp(anneau, main, 0.5f) + new Vector2(cote * 22f, 16f) * (1f - pli);
            var couleur = Color.Lerp(Cuir, CuirTendu, Mathf.Clamp01(tire));
            Segment(_lanieres[indice], anneau, milieu, couleur);
            Segment(_lanieres[indice + 1], milieu, main, couleur);
        }

        private void Segment(Image img, Vector2 de, Vector2 a, Color couleur)
        {
            // Negates y to turn the top-left, y-down points into anchored positions.
            var d = new Vector2(de.x, -de.y);
            var f = new Vector2(a.x, -a.y);
            var seg = f - d;
            var rt = img.rectTransform;
            rt.anchoredPosition = d;
            // The extra 4 units make neighbouring pieces overlap at the bend; the width of 10
            // replaces the 12 set at creation.
            rt.sizeDelta = new Vector2(10f, seg.magnitude + 4f);
            // atan2(−x, y) is 0 for a segment pointing straight up the screen and positive when it
            // leans left, turning the local up axis toward the end point.
            rt.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(-seg.x, seg.y) * Mathf.Rad2Deg);
            img.color = couleur;
        }

        private void Allumer(Pastille p, bool actif, Color couleur)
        {
            // Lit buttons take the given colour with dark text; unlit ones return to the faint
            // background.
            p.fond.color = actif ? couleur : FondClair;
            p.texte.color = actif ? Sombre : Encre;
            if (p.touche != null) p.touche.color = actif ? new Color(Sombre.r, Sombre.g, Sombre.b, 0.6f) : Pale;
        }

        /// <summary>
        /// position is the top-left corner, so the shape's centre is position plus half the size.
        /// An empty hint leaves the label centred and touche null, which Allumer checks.
        /// </summary>
        private Pastille PastilleDe(string etiquette, string touche, Vector2 position, Vector2 taille)
        {
            var p = new Pastille();
            p.fond = Forme(etiquette, FondClair, position + taille * 0.5f, taille);
            p.fond.raycastTarget = true;
            p.zone = p.fond.gameObject.AddComponent<Zone>();
            p.texte = Texte(p.fond.rectTransform, etiquette, 20, FontStyle.Bold, TextAnchor.MiddleCenter, Encre);
            Etirer(p.texte.rectTransform);
            if (!string.IsNullOrEmpty(touche))
            {
                p.texte.alignment = TextAnchor.MiddleLeft;
                p.texte.rectTransform.offsetMin = new Vector2(16, 0);
                p.touche = Texte(p.fond.rectTransform, touche, 17, FontStyle.Normal, TextAnchor.MiddleRight, Pale);
                Etirer(p.touche.rectTransform);
                p.touche.rectTransform.offsetMax = new Vector2(-14, 0);
            }
            return p;
        }

        private Zone ZoneDe(string nom, Vector2 position, Vector2 taille)
        {
            var img = Forme(nom, new Color(1f, 1f, 1f, 0f), position + taille * 0.5f, taille);
            img.raycastTarget = true;
            // Fully transparent, yet a raycast target, so it catches pointers without being seen.
            return img.gameObject.AddComponent<Zone>();
        }

        private Image Forme(string nom, Color couleur, Vector2 centre, Vector2 taille)
        {
            var obj = new GameObject(nom, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(_racine, false);
            var img = obj.GetComponent<Image>();
            img.color = couleur;
            img.sprite = FormesInterface.Arrondi;
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            // Anchored at the root's top-left and centred on the given point, using the same
            // y-down coordinates as Poser.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = taille;
            Poser(rt, centre);
            return img;
        }

        private static void Poser(RectTransform rt, Vector2 centre) =>
            rt.anchoredPosition = new Vector2(centre.x, -centre.y);

        private Text Texte(RectTransform parent, string contenu, int taille, FontStyle style, TextAnchor alignement, Color couleur)
        {
            var obj = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            obj.transform.SetParent(parent, false);
            var texte = obj.GetComponent<Text>();
            texte.text = contenu;
            texte.fontSize = taille;
            Polices.Appliquer(texte, taille, style);
            texte.alignment = alignement;
            texte.color = couleur;
            // Overflow lets labels spill past their rect without wrapping; raycastTarget false
            // keeps labels from blocking presses on the button beneath.
            texte.horizontalOverflow = HorizontalWrapMode.Overflow;
            texte.verticalOverflow = VerticalWrapMode.Overflow;
            texte.raycastTarget = false;
            return texte;
        }

        private static void Placer(RectTransform rt, Vector2 coinHautGauche, Vector2 taille)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // Unlike Forme, the top-left corner is placed here, not the centre.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(coinHautGauche.x, -coinHautGauche.y);
            rt.sizeDelta = taille;
        }

        private static void Etirer(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        // --- une zone tenue, souris ou doigt ---
        private sealed class Zone : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            /// <summary>
            /// Each pointer id is stored once, so several fingers can hold a zone and it counts as
            /// held until the last one lifts or leaves.
            /// </summary>
            private readonly System.Collections.Generic.HashSet<int> _pointeurs = new();

            public System.Action AuToucher;
            public bool Tenue => _pointeurs.Count > 0;

            public void OnPointerDown(PointerEventData e)
            {
                _pointeurs.Add(e.pointerId);
                // Fires on every press, even when another pointer already holds the zone.
                AuToucher?.Invoke();
            }

            public void OnPointerUp(PointerEventData e) => _pointeurs.Remove(e.pointerId);
            /// <summary>
            /// Leaving the zone counts as release, so dragging a finger off lets the rein go.
            /// </summary>
            public void OnPointerExit(PointerEventData e) => _pointeurs.Remove(e.pointerId);
            /// <summary>
            /// Clearing on disable stops a zone from staying held if it is disabled before a
            /// pointer lifts.
            /// </summary>
            private void OnDisable() => _pointeurs.Clear();
        }

        private sealed class Pastille
        {
            public Image fond;
            public Text texte;
            public Text touche;
            public Zone zone;
        }

        private static readonly Color Fond = new Color(0.040f, 0.060f, 0.080f, 0.74f);
        private static readonly Color FondClair = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color Encre = new Color(0.96f, 0.95f, 0.91f);
        private static readonly Color Pale = new Color(0.96f, 0.95f, 0.91f, 0.55f);
        private static readonly Color Or = new Color(0.95f, 0.76f, 0.31f);
        private static readonly Color Rouge = new Color(0.90f, 0.33f, 0.29f);
        private static readonly Color Sombre = new Color(0.08f, 0.08f, 0.10f);
        private static readonly Color Cuir = new Color(0.52f, 0.32f, 0.17f);
        private static readonly Color CuirTendu = new Color(0.86f, 0.62f, 0.30f);
        private static readonly Color Robe = new Color(0.27f, 0.15f, 0.08f);
        private static readonly Color Metal = new Color(0.78f, 0.79f, 0.80f);
        private static readonly Color Gant = new Color(0.10f, 0.10f, 0.11f);
        /// <summary>
        /// Fixed points in the top-left, y-down space, shared by the drawing code and the
        /// animation.
        /// </summary>
        private static readonly Vector2 AnneauGauche = new Vector2(190f, 196f);
        private static readonly Vector2 AnneauDroit = new Vector2(250f, 196f);
        private static readonly Vector2 MainGauche = new Vector2(112f, 290f);
        private static readonly Vector2 MainDroite = new Vector2(328f, 290f);

        private const float Largeur = 440f, Hauteur = 428f;

        private RectTransform _racine;
        private UnityEngine.UI.Text _etat;
        private Pastille _allureMoins, _allurePlus, _retenir, _attaque, _oreilles;
        private Zone _gauche, _droite;
        private Image _mainG, _mainD;
        private readonly Image[] _lanieres = new Image[4];
        private Text _flecheG, _flecheD;
        /// <summary>
        /// Starts full so the bar shows complete before the first MontrerReserve.
        /// </summary>
        private float _reserve = 1f;
        private int _impulsion;
        private float _direction, _retenue, _rendue;
        private int _dirVoulue;
        /// <summary>
        /// Starts at 2, the neutral pose with neither hold-back nor release.
        /// </summary>
        private int _allure = 2;
        /// <summary>
        /// Plugs start shown, so the OREILLES label offers unplugging until MontrerOreilles says
        /// otherwise.
        /// </summary>
        private bool _retenirVoulu, _attaqueVoulue, _bouchons = true;
        private Image _reserveBarre;
        private bool _momentAttaque, _oreillesDemandees;
        private bool _oreillesPossible;
        private int _coupsAttaque;
    }
}
