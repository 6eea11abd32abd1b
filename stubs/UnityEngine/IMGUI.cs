// Tient lieu du moteur Unity (stand-in) : l'interface immédiate (OnGUI). Les styles gardent leurs
// réglages ; Label et DrawTexture ne dessinent rien.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin _habillage;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin => _habillage ??= ScriptableObject.CreateInstance<GUISkin>();

        /// <summary>
        /// Draws nothing in this stub, and neither does DrawTexture. In Unity both draw during
        /// OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
