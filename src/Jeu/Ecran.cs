using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La fenêtre du jeu : orientation, écran tactile et échelle de l'interface.
    /// </summary>
    public static class Ecran
    {
        /// <summary>S'impose à la détection (écran tactile ou plateforme mobile) quand il est posé :
        /// pour l'essayer au bureau.</summary>
        public static bool? ForceTactile;

        /// <summary>
        /// Width over height. For reference, 16:9 is about 1.78 and stays below this threshold.
        /// </summary>
        const float TresLarge = 1.95f; // au-delà, l'écran est très large
        public static bool? Force;    // posé à l'avance : maquettes en portrait, essais au bureau

        public static bool Portrait
        {
            get
            {
                // An override wins over the real screen.
                if (Force != null) return Force.Value;
                return Screen.height > Screen.width;
            }
        }

        public static bool Tactile
        {
            get
            {
                if (ForceTactile != null) return ForceTactile.Value;
                return Application.isMobilePlatform || UnityEngine.InputSystem.Touchscreen.current != null;
            }
        }

        /// <summary>Portrait ou paysage, simple ou large. Sur tactile, la résolution de référence
        /// suit le facteur d'agrandissement.</summary>
        /// <param name="agrandissement">facteur propre à l'écran, borné de 0,6 à 1,4 ; ignoré hors
        /// tactile. 1 : tel quel.</param>
        public static void Adapter(CanvasScaler echelle, bool portrait, float agrandissement = 1f)
        {
            if (echelle == null) return;
            // Example: a zoom of 1.2 in landscape gives a reference resolution of 2304×1296, which
            // draws the interface smaller. Zoom is ignored off touch screens.
            float zoom = Tactile ? Mathf.Clamp(agrandissement, 0.6f, 1.4f) : 1f;
            echelle.referenceResolution = (portrait ? new Vector2(1080f, 1920f) : new Vector2(1920f, 1080f)) * zoom;
            // Portrait : on s'aligne sur la largeur ; paysage très large : sur la hauteur ; sinon, à mi-chemin.
            float ratio = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.78f;
            // 0 matches width and 1 matches height.
            echelle.matchWidthOrHeight = portrait ? 0f : (ratio > TresLarge ? 1f : 0.5f);
        }
    }

    /// <summary>Applique <see cref="Ecran.Adapter"/> dès que l'orientation du périphérique change.</summary>
    public sealed class EchelleSelonEcran : MonoBehaviour
    {
        CanvasScaler _echelle;
        /// <summary>
        /// Starts null, so the first Update always applies the scaling.
        /// </summary>
        bool? _portrait;

        void Awake() => _echelle = GetComponent<CanvasScaler>();

        void Update()
        {
            bool portrait = Ecran.Portrait;
            if (_portrait == portrait) return;
            _portrait = portrait;
            // The zoom is left at its default of 1 here.
            Ecran.Adapter(_echelle, portrait);
        }
    }
}
