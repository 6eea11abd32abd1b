using UnityEngine;
using UnityEngine.EventSystems;

namespace LanmeRex.Jeu
{
    /// <summary>Les gestes au doigt de la course.
    ///   · glisser vers le haut (ou le bas) : changer d'allure, d'un cran par glissement franc ;
    ///   · glisser à droite (ou à gauche) : changer de ligne ;
    ///   · double toucher : attaque ; appui long tenu : retenir, debout dans les étriers.
    ///
    /// La réception se fait sur une Image transparente qui couvre le Canvas : raycastTarget la
    /// rend touchable.</summary>
    public sealed class GestesTactiles : MonoBehaviour,
                                         IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        public static GestesTactiles Instance { get; private set; }

        const float SeuilAllure = 90f;     // en pixels d'écran à l'échelle du Canvas
        const float SeuilCote   = 70f;
        const float Immobile    = 28f;     // au-delà, le doigt tire une ligne et ne retient plus
        const float AppuiLong   = 0.35f;
        const float DoubleToucher = 0.32f;
        const float DureeAttaque  = 0.6f;
        /// <summary>
        /// This is a sentinel for "no finger tracked", chosen to stay apart from real pointer ids.
        /// </summary>
        const int Personne = int.MinValue;

        Canvas _canvas;
        int _doigt = Personne;
        int _impulsion;                     // -1 ralentir · 0 · +1 accélérer
        int _cote;                          // -1 gauche · 0 · +1 droite
        Vector2 _depart;
        Vector2 _dernierCran;               // où le doigt prenait l'allure pour la dernière fois
        float _dernierToucher = -9f;
        float _debut;
        float _attaqueJusqua = -9f;
        bool _bouge, _retient;
        int _coupsAttaque;                  // comptés un à un

        public bool TireGauche   => _cote   < 0;
        public bool TireDroite   => _cote   > 0;
        public bool Retient      => _retient;
        public bool Attaque      => Time.unscaledTime < _attaqueJusqua;
        /// <summary>Les attaques demandées depuis la dernière fois qu'on a vidé le compteur — une
        /// deuxième pendant la première n'est pas perdue.</summary>
        public int PrendreCoupsAttaque() { int n = _coupsAttaque; _coupsAttaque = 0; return n; }

        /// <summary>Le prochain palier, une seule fois par glissement tenu — comme la touche haute.</summary>
        public int PrendreImpulsion() { int i = _impulsion; _impulsion = 0; return i; }

        // ------------------------------------------------------- Construction

        public static GestesTactiles Construire(Transform canvas)
        {
            var go = new GameObject("Gestes au doigt",
                typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(canvas, false);
            // As the first sibling, the layer sits behind the other Canvas children, so they
            // receive raycasts before it does.
            go.transform.SetAsFirstSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            // transparente mais touchable
            var image = go.GetComponent<UnityEngine.UI.Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;
            return go.AddComponent<GestesTactiles>();
        }

        void Awake() => _canvas = GetComponentInParent<Canvas>();
        void OnEnable() => Instance = this;
        /// <summary>
        /// Releasing here clears a held lane or hold-back state, so it cannot stay stuck while the
        /// component is disabled.
        /// </summary>
        void OnDisable()
        {
            if (Instance == this) Instance = null;
            Relacher();
        }

        /// <summary>
        /// Gesture distances are divided by this factor so the thresholds are in Canvas units. When
        /// there is no Canvas or the factor is not positive, the distances are used as raw pixels.
        /// </summary>
        float Echelle => _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;

        // -------------------------------------------------------- Les gestes

        public void OnPointerDown(PointerEventData e)
        {
            // A second finger is ignored until the tracked one lifts or the component is disabled.
            if (_doigt != Personne) return;              // un seul doigt à la fois
            _doigt = e.pointerId;
            _depart = _dernierCran = e.position;
            _debut = Time.unscaledTime;
            _bouge = false;

            // The time is compared with the previous press whether or not that press became a
            // drag. Since _dernierToucher moves on each press, three quick taps count two attacks.
            if (Time.unscaledTime - _dernierToucher < DoubleToucher)
            {
                _attaqueJusqua = Time.unscaledTime + DureeAttaque;
                _coupsAttaque++;
            }
            _dernierToucher = Time.unscaledTime;
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.pointerId != _doigt) return;

            Vector2 tout  = (e.position - _depart) / Echelle;
            Vector2 depuis = (e.position - _dernierCran) / Echelle;

            // _bouge is only cleared on the next press. Once the finger has travelled 28 units, a
            // long hold cannot set _retient for the rest of that touch.
            if (tout.magnitude > Immobile) _bouge = true;

            // L'allure change une fois par glissement franc : comparer à l'ancre de l'allure, pas
            // au point de départ. La ligne, elle, suit le doigt à chaque instant : c'est un état
            // tenu, pas un événement.
            if (Mathf.Abs(depuis.y) > SeuilAllure && Mathf.Abs(depuis.y) > Mathf.Abs(depuis.x) * 1.3f)
            {
                _impulsion = depuis.y > 0 ? 1 : -1;
                _dernierCran = e.position;
            }
            // The lane uses the total offset from the start. Returning within 70 units, or moving
            // mostly vertically, sets it back to 0.
            _cote = Mathf.Abs(tout.x) > SeuilCote && Mathf.Abs(tout.x) > Mathf.Abs(tout.y)
                ? (tout.x > 0 ? 1 : -1) : 0;
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.pointerId == _doigt) Relacher();
        }

        void Relacher()
        {
            _doigt = Personne;
            _cote = 0;
            _retient = false;
        }

        void Update()
        {
            // _retient then stays true until Relacher runs, even if the finger moves after the
            // hold has started.
            if (_doigt != Personne && !_bouge && Time.unscaledTime - _debut > AppuiLong)
                _retient = true;
        }
    }
}
