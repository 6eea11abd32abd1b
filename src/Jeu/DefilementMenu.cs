using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le pouce du menu : on glisse le contenu verticalement, et il continue sur sa lancée. Sur une
    /// page qui tient tout entière dans la fenêtre, rien ne défile : le glissement ne fait rien.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class DefilementMenu : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _rt;
        private Image _surface;
        private float _decalage;
        private float _lance;
        private float _course;
        private float _prochaineMesure;
        private Vector2 _repos;
        private bool _reposLu;

        /// <summary>Les hauteurs réservées en tête et en pied de page, retirées de la fenêtre visible.</summary>
        public float Entete = 250f;
        public float Barre = 150f;
        /// <summary>De quoi défiler, en unités de couche : zéro quand tout tient.</summary>
        public float Course { get { return _course; } }

        private void OnEnable()
        {
            _rt = (RectTransform)transform;
            // The rest position is read only once, so that reactivation after a scroll does not
            // take a shifted position as the rest.
            if (!_reposLu)
            {
                _repos = _rt.anchoredPosition;
                _reposLu = true;
            }
            _decalage = 0f;
            _lance = 0f;
            Mesurer();
            Appliquer();
        }

        private void OnDisable()
        {
            _decalage = 0f;
            _lance = 0f;
            if (_rt != null && _reposLu) _rt.anchoredPosition = _repos;
        }

        private void Update()
        {
            if (_rt == null) _rt = (RectTransform)transform;
            // Une page dont le contenu change doit se remesurer régulièrement.
            if (Time.unscaledTime >= _prochaineMesure) Mesurer();
            // La lancée s'amortit jusqu'à l'arrêt.
            if (Mathf.Abs(_lance) > 1f)
            {
                _decalage += _lance * Time.unscaledDeltaTime;
                // Exponential decay at rate 6 per second, independent of frame rate: after half a
                // second the momentum falls to about 5%.
                _lance *= Mathf.Exp(-Time.unscaledDeltaTime * 6f);
                Appliquer();
            }
        }

        /// <summary>Mesure la course : l'extension réelle des fils du contenu, sans compter les objets
        /// absents, moins la fenêtre. Les rangées qui s'étendent à la taille de la fenêtre sont
        /// remplacées par leurs propres fils.</summary>
        private void Mesurer()
        {
            _prochaineMesure = Time.unscaledTime + 0.25f;
            Vector2 fenetre = _rt.rect.size;
            if (fenetre.y <= 0f)
            {
                _course = 0f;
                return;
            }
            bool premier = true;
            float haut = 0f, bas = 0f;
            foreach (RectTransform f in _rt)
            {
                if (f == null || !f.gameObject.activeSelf) continue;
                // Une rangée qui a l'étendue de la fenêtre : on prend alors ses fils.
                if (f.rect.width >= fenetre.x * 0.96f && f.rect.height >= fenetre.y * 0.96f)
                {
                    foreach (RectTransform fil in f)
                    {
                        if (fil == null || !fil.gameObject.activeSelf) continue;
                        // A full-window grandchild such as the drag surface would widen the
                        // measure by itself, so it is skipped.
                        if (fil.rect.width >= fenetre.x * 0.96f && fil.rect.height >= fenetre.y * 0.96f) continue;
                        Etendre(fil, ref premier, ref haut, ref bas);
                    }
                    continue;
                }
                Etendre(f, ref premier, ref haut, ref bas);
            }
            if (premier) { _course = 0f; return; }
            float etendue = haut - bas;
            // The header and footer heights are subtracted because the content must scroll past
            // them.
            float visible = fenetre.y - Entete - Barre;
            _course = Mathf.Max(0f, etendue - visible);
            // Keeps the offset in range when the content shrinks between two measures.
            _decalage = Mathf.Clamp(_decalage, 0f, _course);
        }

        private void Etendre(RectTransform enfant, ref bool premier, ref float haut, ref float bas)
        {
            // L'étendue se mesure relativement à la fenêtre, pas au parent direct.
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(_rt, enfant);
            if (premier) { haut = b.max.y; bas = b.min.y; premier = false; return; }
            haut = Mathf.Max(haut, b.max.y);
            bas = Mathf.Min(bas, b.min.y);
        }

        private void Appliquer()
        {
            _decalage = Mathf.Clamp(_decalage, 0f, _course);
            if (_rt != null && _reposLu) _rt.anchoredPosition = _repos + new Vector2(0f, _decalage);
        }

        public void OnBeginDrag(PointerEventData e)
        {
            _lance = 0f;
        }

        public void OnDrag(PointerEventData e)
        {
            if (_course <= 0f) return;
            // L'écran compte en pixels (qui tiennent compte du facteur d'échelle du Canvas).
            float unites = e.delta.y / Echelle();
            // Dragging upward raises the content, so a positive delta raises the offset that is
            // added to the rest position.
            _decalage += unites;
            Appliquer();
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (_course <= 0f) return;
            // The last frame's delta turned into a speed in units per second, scaled down to 12%;
            // the max keeps a zero frame time from dividing by zero.
            _lance = e.delta.y / Echelle() / Mathf.Max(0.0001f, Time.unscaledDeltaTime) * 0.12f;
        }

        private float Echelle()
        {
            Canvas c = GetComponentInParent<Canvas>();
            return c != null && c.scaleFactor > 0.0001f ? c.scaleFactor : 1f;
        }

        /// <summary>Une surface transparente pleine fenêtre, sous le contenu, pour que le glissement
        /// soit capté même entre les éléments.</summary>
        public void PoserSurface()
        {
            if (_surface != null) return;
            GameObject o = new GameObject("Surface de glissement", typeof(RectTransform), typeof(Image));
            o.transform.SetParent(transform, false);
            RectTransform r = (RectTransform)o.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            _surface = o.GetComponent<Image>();
            _surface.color = new Color(0f, 0f, 0f, 0f);
            _surface.raycastTarget = true;
            // Placed first so that it sits behind the other children and the buttons above it
            // still get their clicks.
            o.transform.SetAsFirstSibling();
        }
    }
}
