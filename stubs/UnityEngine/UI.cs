// Tient lieu du moteur Unity (stand-in) : les éléments de l'interface (textes, images, boutons,
// ombres) et les polices. Ils gardent ce qu'on leur donne ; un texte estime sa taille préférée
// depuis la taille de sa police. Rien n'est dessiné : la console du lecteur (ConsoleEcran.cs) les lit.
using System;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>Une police : son nom seul, ses glyphes ne sont pas tracés.</summary>
    public partial class Font : Object
    {
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public partial class Text : Graphic
    {
        string _texte = "";

        public string text { get => _texte; set => _texte = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }

        /// <summary>La ligne la plus large, sans repli.</summary>
        public float preferredWidth
        {
            get
            {
                float plus = 0f;
                foreach (string ligne in Lisible.Split('\n')) plus = Math.Max(plus, Largeur(ligne));
                return plus;
            }
        }

        /// <summary>Les lignes, repliées à la largeur du rectangle en mode Wrap, à la hauteur de ligne de la police.</summary>
        public float preferredHeight
        {
            get
            {
                float largeur = horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : float.MaxValue;
                int lignes = 0;
                foreach (string ligne in Lisible.Split('\n')) lignes += Lignes(ligne, largeur);
                return lignes * fontSize * 1.15f * lineSpacing;
            }
        }

        /// <summary>Le texte tel qu'il se lit : les balises retirées quand le texte riche est permis.</summary>
        string Lisible => supportRichText ? Regex.Replace(_texte, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "") : _texte;

        /// <summary>Une chasse moyenne d'une demi-taille de police, un peu plus en gras.</summary>
        float Largeur(string s) => s.Length * fontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f);

        int Lignes(string ligne, float largeur)
        {
            int n = 1;
            string courante = "";
            foreach (string mot in ligne.Split(' '))
            {
                string essai = courante.Length == 0 ? mot : courante + " " + mot;
                if (courante.Length > 0 && Largeur(essai) > largeur) { n++; courante = mot; }
                else courante = essai;
            }
            return n;
        }
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
    }

    /// <summary>Un bouton : le clic gauche que le système d'événements lui passe appelle onClick, s'il est actif et utilisable.</summary>
    public partial class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public partial class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow { }
}
