using UnityEngine;

namespace LanmeRex.Jeu
{
    [RequireComponent(typeof(AudioSource))]
    public sealed class GainVoix : MonoBehaviour
    {
        /// <summary>Gain global suivi d'un écrêtage doux : au-delà de 0,7 le signal est tassé
        /// vers son plafond 1,0 au lieu d'être coupé net.</summary>
        public float gain = 1.8f;

        /// <summary>
        /// This runs on the audio thread. The gain is read once per buffer, and the interleaved
        /// channels are all treated alike.
        /// </summary>
        void OnAudioFilterRead(float[] donnees, int canaux)
        {
            float g = gain;
            for (int i = 0; i < donnees.Length; i++)
            {
                float s = donnees[i] * g;
                float abs = s < 0f ? -s : s;
                if (abs > 0.7f)
                {
                    // The curve joins the linear part at 0.7 with slope 1 and tends towards 1.0
                    // without reaching it. For example, a sample of 1.0 at gain 1.8 gives 1.8,
                    // which becomes 0.7 + 0.3 × (1 − e^(−3.67)) ≈ 0.992.
                    float tasse = 0.7f + 0.3f * (1f - Mathf.Exp(-(abs - 0.7f) / 0.3f));
                    s = s < 0f ? -tasse : tasse;
                }
                donnees[i] = s;
            }
        }
    }
}
