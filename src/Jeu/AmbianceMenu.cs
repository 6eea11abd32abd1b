using System;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>Ambiance sonore du menu : musique douce, rumeur de l'hippodrome et vent (boucles
    /// synthétisées). Disparaît avec le menu.</summary>
    public sealed class AmbianceMenu : MonoBehaviour
    {
        public static AmbianceMenu Instance { get; private set; }

        const float Fondu = 1.8f;

        AudioSource _musique, _rumeur, _vent;
        float _force;
        bool _eteint;

        public static AmbianceMenu Fabriquer(Transform parent)
        {
            // Only one instance exists. Repeated calls return the existing one.
            if (Instance != null) return Instance;
            var go = new GameObject("Ambiance du menu");
            go.transform.SetParent(parent, false);
            return go.AddComponent<AmbianceMenu>();
        }

        void Awake()
        {
            Instance = this;
            _musique = Source("Musique", Nappe(), 0f);
            _rumeur = Source("Rumeur de l'hippodrome", Rumeur(), 0f);
            _vent = Source("Vent", Vent(), 0f);
        }

        void OnDestroy()
        {
            // A newer instance may already be registered, so this one only clears the field if it
            // is still the current one.
            if (Instance == this) Instance = null;
        }

        AudioSource Source(string nom, AudioClip clip, float volume)
        {
            // A missing clip leaves the source null, and Update skips null sources.
            if (clip == null) return null;
            var go = new GameObject(nom);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.volume = volume;
            // The source starts at volume 0, and Update brings it up.
            src.Play();
            return src;
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Unscaled time keeps the fade running while the game is paused. A full fade takes 1.8
            // s.
            _force = Mathf.MoveTowards(_force, _eteint ? 0f : 1f, dt / Fondu);
            float s = Reglages.VolumeSons;
            if (_musique != null) _musique.volume = _force * Reglages.VolumeMusique * 0.30f;
            if (_rumeur != null)
                _rumeur.volume = _force * s * 0.16f * (0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 0.11f));
            if (_vent != null)
                _vent.volume = _force * s * 0.10f * (0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 0.07f + 1.3f));
            // Once switched off, the object removes itself only after it has gone silent.
            if (_eteint && _force <= 0.001f) Destroy(gameObject);
        }

        /// <summary>S'efface en douceur (appelée quand le menu quitte l'écran).</summary>
        public static void Eteindre()
        {
            if (Instance != null) Instance._eteint = true;
        }

        /// <summary>Quatre accords doux (La mineur, Fa, Do, Sol), une basse à chaque mesure et un
        /// arpège en croches. 19,2 s de boucle sans couture.</summary>
        static AudioClip Nappe()
        {
            const int rate = 22050;
            // 22050 × 96 / 5 = 423360 samples, which is exactly 32 measures of 13230 samples (0.6
            // s each).
            int n = rate * 96 / 5;                                              // 19,2 s : 32 mesures
            var d = new float[n];
            // Passe de pré-échauffement identique à la fin : le filtre tourne indéfiniment, sans quoi
            // le tout serait plus grave à l'endroit de la couture.
            System.Random rng;
            float[] basses = { 110f, 87.31f, 65.41f, 98f };                    // La F C G (octave grave)
            float[][] accords = { new[] { 220f, 261.63f, 329.63f, 261.63f },   // La mineur
                                  new[] { 174.61f, 220f, 261.63f, 220f },      // Fa majeur
                                  new[] { 261.63f, 329.63f, 392f, 329.63f },   // Do majeur
                                  new[] { 196f, 246.94f, 293.66f, 246.94f } }; // Sol majeur
            float filtre = 0f, souffle = 0f;
            // The first pass only warms up the filter and noise state, and the second writes
            // samples. Because the state carries over, the start of the clip follows on from its
            // own end.
            for (int pass = 0; pass < 2; pass++)
            {
                // Reseeded every pass so both passes draw the same noise and the warm-up matches
                // the written pass exactly.
                rng = new System.Random(20260920);
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)rate;
                    int mesure = i / 13230;                  // 0,6 s
                    // Every 8 measures the chord moves on, so the 4 chords fill the 32 measures
                    // once.
                    int m = (mesure / 8) % 4;                // 8 mesures (4,8 s) par harmonie
                    float ouv = (i % 13230) / 13230f;
                    // Eighth notes are 6615 samples each: 0 is the downbeat and 1 the offbeat.
                    int pile = (i * 2 / 13230) % 2;          // croches : appui / contretemps
                    float ouv2 = (i * 2 % 13230) / 13230f;

                    // Basse au grave, reprise à chaque mesure.
                    float phaseBasse = t * basses[m] % 1f;
                    float basse = phaseBasse * 2f - 1f - 0.35f * Mathf.Sin(phaseBasse * 2f * Mathf.PI);
                    float enveloppe = Mathf.Exp(-ouv * 3.4f) * (1f - Mathf.Exp(-ouv * 90f));
                    float son = basse * enveloppe * 0.34f;

                    // Coup grave, une mesure sur deux.
                    float cloche = 0f;
                    if (mesure % 2 == 0)
                    {
                        float fc = 58f * Mathf.Exp(-ouv * 14f) + 34f;
                        // ouv × 13230 / rate is the time in seconds since the measure began.
                        cloche = Mathf.Sin(ouv * 13230f / rate * fc * 2f * Mathf.PI) * Mathf.Exp(-ouv * 9f) * 0.42f;
                    }

                    float frequenceNote = accords[m][(mesure * 2 + pile) % 4];
                    float phaseNote = t * frequenceNote % 1f;
                    float s = 4f * Mathf.Abs(phaseNote - 0.5f) - 1f;
                    float forme = Mathf.Exp(-ouv2 * 5.2f) * (1f - Mathf.Exp(-ouv2 * 120f));
                    // La mélodie enfle et retombe sur les 32 mesures de la boucle.
                    float portee = 0.55f + 0.45f * Mathf.Sin(mesure / 32f * 2f * Mathf.PI - 1.2f);
                    float note = s * forme * 0.11f * portee;

                    // Souffle sur les croches à contretemps, pour faire ressortir le rythme.
                    float frappe = 0f;
                    if (pile == 1)
                    {
                        souffle = (float)(rng.NextDouble() * 2 - 1) - souffle * 0.2f;
                        frappe = souffle * Mathf.Exp(-ouv2 * 26f) * 0.055f;
                    }

                    float x = son + cloche + note + frappe;
                    // Like the melody swell, this completes one period over 32 measures, so its
                    // value matches at the seam.
                    float enflure = 0.55f + 0.45f * Mathf.Sin(mesure / 32f * 2f * Mathf.PI);
                    // One-pole low-pass whose coefficient runs from 0.29 to 0.65, opening the tone
                    // as the swell rises.
                    filtre += (x - filtre) * (0.25f + 0.40f * enflure);
                    if (pass == 1) d[i] = Mathf.Clamp(filtre * 1.15f, -0.98f, 0.98f);
                }
            }
            var clip = AudioClip.Create("Nappe du menu", n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>La rumeur lointaine de la foule : souffle grave lentement modulé en volume.</summary>
        static AudioClip Rumeur()
        {
            const int rate = 22050;
            const int sec = 9;
            var d = new float[rate * sec];
            var rng = new System.Random(20260918);
            // Souffle filtré grave−médian, modulé par des houles très lentes.
            float b0 = 0, b1 = 0, b2 = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float w = (float)(rng.NextDouble() * 2 - 1);
                b0 = 0.99765f * b0 + w * 0.0990460f;
                b1 = 0.96300f * b1 + w * 0.2965164f;
                b2 = 0.57000f * b2 + w * 1.0526913f;
                float foule = (b0 + b1 + b2 + w * 0.1848f) * 0.09f;
                float t = i / (float)rate;
                // Swell ranges from 0.44 to 1.0.
                float houle = 0.72f + 0.28f * Mathf.Sin(t * 0.55f) * Mathf.Sin(t * 0.21f + 0.7f);
                d[i] = foule * houle;
            }
            // 11025 samples is 0.5 s at 22050 Hz.
            Boucler(d, 11025);
            var clip = AudioClip.Create("Rumeur", d.Length, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>Un filet de vent : souffle filtré qui enfle et faiblit lentement.</summary>
        static AudioClip Vent()
        {
            const int rate = 22050;
            const int sec = 11;
            var d = new float[rate * sec];
            var rng = new System.Random(777);
            float lp = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float w = (float)(rng.NextDouble() * 2 - 1);
                lp += (w - lp) * 0.02f;                                   // passe-bas doux
                float t = i / (float)rate;
                // Gust factor ranges from 0.1 to 1.0.
                float rafale = 0.55f + 0.45f * Mathf.Sin(t * 0.33f + Mathf.Sin(t * 0.11f) * 1.6f);
                d[i] = lp * rafale * 1.6f;
            }
            Boucler(d, 22050);
            var clip = AudioClip.Create("Vent", d.Length, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Blends the first `fondu` samples, in reverse order, into the last ones with a weight
        /// rising to 1, so the last sample equals the first. The blend is capped at half the clip
        /// so the two ranges never overlap.
        /// </summary>
        static void Boucler(float[] e, int fondu)
        {
            for (int i = 0; i < fondu && i < e.Length / 2; i++)
            {
                float m = (i + 1) / (float)fondu;
                int j = e.Length - fondu + i;
                e[j] = e[j] * (1f - m) + e[fondu - 1 - i] * m;
            }
        }
    }
}
