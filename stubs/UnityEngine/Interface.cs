// Tient lieu du moteur Unity (stand-in) : la mise en page de l'interface. Un RectTransform garde ses
// ancres, son pivot, sa position ancrée et son écart de taille ; son rectangle se calcule à la
// demande depuis celui de son parent. La toile racine (Canvas) prend la taille de l'écran, divisée
// par le facteur d'échelle de son CanvasScaler. Rien n'est dessiné.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class RectTransform : Transform
    {
        Vector2 _ancreMin = new Vector2(0.5f, 0.5f), _ancreMax = new Vector2(0.5f, 0.5f);
        Vector2 _ancree, _ecart = new Vector2(100f, 100f), _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _ancreMin; set => _ancreMin = value; }
        public Vector2 anchorMax { get => _ancreMax; set => _ancreMax = value; }
        public Vector2 anchoredPosition { get => _ancree; set => _ancree = value; }
        public Vector2 sizeDelta { get => _ecart; set => _ecart = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        /// <summary>Le coin bas gauche du rectangle, compté depuis celui des ancres.</summary>
        public Vector2 offsetMin
        {
            get => _ancree - Fois(_ecart, _pivot);
            set
            {
                Vector2 max = offsetMax;
                _ecart = max - value;
                _ancree = value + Fois(_ecart, _pivot);
            }
        }

        /// <summary>Le coin haut droit du rectangle, compté depuis celui des ancres.</summary>
        public Vector2 offsetMax
        {
            get => _ancree + Fois(_ecart, Vector2.one - _pivot);
            set
            {
                Vector2 min = offsetMin;
                _ecart = value - min;
                _ancree = min + Fois(_ecart, _pivot);
            }
        }

        /// <summary>Le rectangle dans l'espace local, l'origine au pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 t = Taille;
                return new Rect(-_pivot.x * t.x, -_pivot.y * t.y, t.x, t.y);
            }
        }

        /// <summary>
        /// Une toile racine dessinée à l'écran couvre l'écran, en unités de toile ; sinon, la part du
        /// parent entre les ancres, plus l'écart de taille.
        /// </summary>
        Vector2 Taille
        {
            get
            {
                Canvas toile = gameObject.GetComponent<Canvas>();
                if (toile != null && toile.renderMode != RenderMode.WorldSpace && toile.EstRacine)
                    return new Vector2(Screen.width, Screen.height) / toile.scaleFactor;
                return Fois(_ancreMax - _ancreMin, RectParent.size) + _ecart;
            }
        }

        Rect RectParent => _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>Le pivot dans l'espace du parent : le point des ancres que le pivot désigne, plus la position ancrée.</summary>
        Vector2 PivotDansParent
        {
            get
            {
                Rect p = RectParent;
                Vector2 ancre = _ancreMin + Fois(_ancreMax - _ancreMin, _pivot);
                return new Vector2(p.x + p.width * ancre.x, p.y + p.height * ancre.y) + _ancree;
            }
        }

        /// <summary>Un point de l'espace local de t, porté dans celui de son parent.</summary>
        internal static Vector3 VersParent(Transform t, Vector3 point)
        {
            Vector3 origine = t is RectTransform r ? (Vector3)r.PivotDansParent : t.localPosition;
            Vector3 e = t.localScale;
            return origine + t.localRotation * new Vector3(point.x * e.x, point.y * e.y, point.z * e.z);
        }

        /// <summary>Un point de l'espace du parent de t, porté dans celui de t.</summary>
        internal static Vector3 DepuisParent(Transform t, Vector3 point)
        {
            Vector3 origine = t is RectTransform r ? (Vector3)r.PivotDansParent : t.localPosition;
            Vector3 p = Quaternion.Inverse(t.localRotation) * (point - origine), e = t.localScale;
            return new Vector3(Diviser(p.x, e.x), Diviser(p.y, e.y), Diviser(p.z, e.z));
        }

        internal static Vector3 VersRacine(Transform t, Vector3 point)
        {
            for (; t != null; t = t._parent) point = VersParent(t, point);
            return point;
        }

        internal static Vector3 DepuisRacine(Transform t, Vector3 point) =>
            t == null ? point : DepuisParent(t, DepuisRacine(t._parent, point));

        static Vector2 Fois(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        static float Diviser(float a, float b) => b == 0f ? 0f : a / b;
    }

    public static class RectTransformUtility
    {
        /// <summary>La boîte, dans l'espace de root, des rectangles actifs de child et de ses descendants.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>();
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (RectTransform r in rects)
            {
                Rect c = r.rect;
                foreach (Vector2 coin in new[] { new Vector2(c.xMin, c.yMin), new Vector2(c.xMin, c.yMax), new Vector2(c.xMax, c.yMax), new Vector2(c.xMax, c.yMin) })
                {
                    Vector3 p = RectTransform.DepuisRacine(root, RectTransform.VersRacine(r, coin));
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
            }
            return new Bounds((min + max) / 2f, max - min);
        }

        /// <summary>Un point de l'écran, en pixels, dans l'espace local de rect, par la toile racine qui couvre l'écran.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Canvas toile = null;
            for (Transform t = rect; t != null; t = t.parent)
                if (t.gameObject.GetComponent<Canvas>() is Canvas c) toile = c;
            localPoint = Vector2.zero;
            if (toile == null) return false;
            var racine = (RectTransform)toile.transform;
            Vector2 dansRacine = screenPoint / toile.scaleFactor + new Vector2(racine.rect.x, racine.rect.y);
            Vector3 p = RectTransform.DepuisRacine(rect, RectTransform.VersRacine(racine, dansRacine));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float planeDistance { get; set; } = 100f;
        public Camera worldCamera { get; set; }

        /// <summary>Une toile sans toile au-dessus d'elle.</summary>
        internal bool EstRacine
        {
            get
            {
                for (Transform t = transform._parent; t != null; t = t._parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        /// <summary>Celui du CanvasScaler de la toile racine ; 1 sans lui.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas racine = this;
                for (Transform t = transform._parent; t != null; t = t._parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) racine = c;
                var echelle = racine.gameObject.GetComponent<UI.CanvasScaler>();
                return echelle != null && echelle.enabled ? echelle.Facteur : 1f;
            }
        }

        /// <summary>Les rectangles se calculent à la demande : rien n'attend de mise à jour.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>
        /// À la taille de l'écran : le rapport de l'écran à la résolution de référence, pris en
        /// moyenne géométrique entre la largeur (0) et la hauteur (1). Sinon, 1.
        /// </summary>
        internal float Facteur
        {
            get
            {
                if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
                double largeur = Math.Log(Screen.width / referenceResolution.x, 2);
                double hauteur = Math.Log(Screen.height / referenceResolution.y, 2);
                return (float)Math.Pow(2, largeur + (hauteur - largeur) * matchWidthOrHeight);
            }
        }
    }

    /// <summary>Ce qui rend une toile cliquable ; le système d'événements (Evenements.cs) fait les clics.</summary>
    public partial class GraphicRaycaster : MonoBehaviour { }
}
