using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La zone sûre de l'écran, hors de l'encoche et de la barre d'accueil : l'interface qui se touche
    /// ou se lit se pose dedans. Le contrôle des interfaces peut imposer celle d'un iPhone.
    /// </summary>
    public static class ZoneSure
    {
        /// <summary>Les marges imposées (gauche, bas, droite, haut), en parts de l'écran ; null : celles de l'appareil.</summary>
        static Vector4? _marges;

        /// <summary>Un enfant de la toile, ajusté à la zone sûre : tout ce qu'on y pose l'évite.</summary>
        public static RectTransform Poser(Transform canvas)
        {
            var go = new GameObject("Zone sûre", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var zone = (RectTransform)go.transform;
            Rect sure = Zone();
            zone.anchorMin = new Vector2(sure.xMin / Screen.width, sure.yMin / Screen.height);
            zone.anchorMax = new Vector2(sure.xMax / Screen.width, sure.yMax / Screen.height);
            zone.offsetMin = zone.offsetMax = Vector2.zero;
            return zone;
        }

        /// <summary>
        /// La zone d'un iPhone à encoche (2532 × 1170 pixels) pour la session : en portrait, 141 pixels
        /// en haut pour l'encoche et 102 en bas pour la barre d'accueil ; en paysage, 141 de chaque
        /// côté et 63 en bas.
        /// </summary>
        public static void ImposerCelleDunIPhone(bool portrait)
        {
            _marges = portrait
                ? new Vector4(0f, 102f / 2532f, 0f, 141f / 2532f)
                : new Vector4(141f / 2532f, 63f / 1170f, 141f / 2532f, 0f);
        }

        /// <summary>La zone sûre en pixels de l'écran.</summary>
        static Rect Zone()
        {
            if (_marges == null) return Screen.safeArea;
            Vector4 m = _marges.Value;
            return Rect.MinMaxRect(m.x * Screen.width, m.y * Screen.height, (1f - m.z) * Screen.width, (1f - m.w) * Screen.height);
        }
    }
}
