// Tient lieu du moteur Unity (stand-in) : la caméra (champ, plans de coupe, distances de rendu
// par calque, projection d'un point sur l'écran) et ses données du rendu universel. Rien n'est
// dessiné ; la caméra garde ses réglages et calcule ses projections sur la taille de l'écran.
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool allowMSAA { get; set; } = true;
        public bool layerCullSpherical { get; set; }
        /// <summary>Une distance par calque ; 0 laisse le calque à la distance du plan lointain.</summary>
        public float[] layerCullDistances { get; set; } = new float[32];

        /// <summary>La largeur de l'écran sur sa hauteur.</summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>
        /// Le point vu sur l'écran, en pixels depuis le coin bas gauche ; z est sa profondeur le long
        /// du regard de la caméra (négative derrière elle).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float demiHauteur = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            float k = demiHauteur == 0f ? 0f : 0.5f / demiHauteur;
            return new Vector3((0.5f + v.x * k / aspect) * Screen.width, (0.5f + v.y * k) * Screen.height, v.z);
        }

        /// <summary>La première caméra allumée d'un objet actif.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled) return c;
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    /// <summary>Les réglages de la caméra propres au rendu universel, posés à côté d'elle.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>Les données de la caméra, ajoutées à son objet la première fois qu'on les demande.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
