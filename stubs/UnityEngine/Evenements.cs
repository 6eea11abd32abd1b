// Tient lieu du moteur Unity (stand-in) : les événements de l'interface. UnityEvent appelle ses
// écouteurs ; l'EventSystem, qu'une scène porte, passe un clic à un objet comme le ferait le
// pointeur : entrée, appui, relâche, clic, sortie, chacun au premier objet de la hiérarchie qui le
// prend. La console du lecteur (commande clic) s'en sert.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _ecouteurs = new List<UnityAction>();

        public void AddListener(UnityAction call) => _ecouteurs.Add(call);

        public void Invoke()
        {
            foreach (UnityAction a in _ecouteurs.ToArray()) a();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        internal PointerEventData() { }

        public InputButton button { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    /// <summary>Le système d'événements de la scène : le dernier allumé sert.</summary>
    public class EventSystem : MonoBehaviour
    {
        internal static EventSystem current { get; private set; }

        void OnEnable() => current = this;

        void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>Un clic gauche de la souris au centre de l'objet.</summary>
        internal void Cliquer(GameObject cible)
        {
            var e = new PointerEventData { button = PointerEventData.InputButton.Left, pointerId = -1, position = PointEcran(cible) };
            Chaine<IPointerEnterHandler>(cible, h => h.OnPointerEnter(e));
            GameObject appui = Premier<IPointerDownHandler>(cible, h => h.OnPointerDown(e));
            if (appui != null) Executer<IPointerUpHandler>(appui, h => h.OnPointerUp(e));
            Premier<IPointerClickHandler>(cible, h => h.OnPointerClick(e));
            Chaine<IPointerExitHandler>(cible, h => h.OnPointerExit(e));
        }

        /// <summary>Appelle chaque composant allumé de l'objet qui prend l'événement ; faux s'il n'y en a pas.</summary>
        static bool Executer<T>(GameObject go, Action<T> appel) where T : class
        {
            bool pris = false;
            foreach (Component c in go._composants.ToArray())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    appel(h);
                    pris = true;
                }
            return pris;
        }

        /// <summary>Le premier objet, de la cible vers la racine, qui prend l'événement.</summary>
        static GameObject Premier<T>(GameObject cible, Action<T> appel) where T : class
        {
            for (Transform t = cible.transform; t != null; t = t.parent)
                if (Executer(t.gameObject, appel)) return t.gameObject;
            return null;
        }

        /// <summary>La cible et chacun de ses parents : le pointeur entre dans tous, ou en sort.</summary>
        static void Chaine<T>(GameObject cible, Action<T> appel) where T : class
        {
            for (Transform t = cible.transform; t != null; t = t.parent) Executer(t.gameObject, appel);
        }

        /// <summary>Le centre de l'objet en pixels de l'écran, depuis la toile racine qui couvre l'écran.</summary>
        static Vector2 PointEcran(GameObject cible)
        {
            if (!(cible.transform is RectTransform rt)) return Vector2.zero;
            Canvas toile = null;
            for (Transform t = cible.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<Canvas>() is Canvas c) toile = c;
            if (toile == null) return Vector2.zero;
            var racine = (RectTransform)toile.transform;
            Vector3 p = RectTransform.DepuisRacine(racine, RectTransform.VersRacine(rt, rt.rect.center));
            return (new Vector2(p.x, p.y) - new Vector2(racine.rect.x, racine.rect.y)) * toile.scaleFactor;
        }
    }
}
