/*
 * On touch screens, four times a second, this squeezes the active top-left-anchored children of
 * this RectTransform so their combined span fits within the strip width divided by Rapport,
 * centred, with positions and widths shrunk by one shared factor. Each child's original x and
 * width are stored the first time it is seen, and every pass works from those stored values, so
 * repeated passes do not compound. Off touch screens, Rendre restores the stored values once, with
 * _range recording that a squeeze happened.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// Resserre les commandes tactiles de la bande pour qu'elles tiennent dans
    /// sa largeur divisée par Rapport, centrées. Hors écran tactile, les boutons
    /// reprennent leur place et leur largeur d'origine.
    [RequireComponent(typeof(RectTransform))]
    public sealed class RangerEnBande : MonoBehaviour
    {
        const float Rapport = 1.875f;

        /// <summary>
        /// Maps each child to (original anchored x, original width). Entries are never removed.
        /// </summary>
        readonly Dictionary<RectTransform, Vector2> _origines = new Dictionary<RectTransform, Vector2>();

        RectTransform _rt;
        float _prochain;
        bool _range;

        void OnEnable()
        {
            _rt = (RectTransform)transform;
            // Resetting the timer makes the first Update after enabling act at once.
            _prochain = 0f;
        }

        void Update()
        {
            if (_rt == null) _rt = (RectTransform)transform;
            // Quatre passages par seconde suffisent.
            if (Time.unscaledTime < _prochain) return;
            _prochain = Time.unscaledTime + 0.25f;
            if (Ecran.Tactile) Resserrer();
            else if (_range) Rendre();
        }

        /// Ramène les boutons dans la largeur disponible quand ils la débordent.
        void Resserrer()
        {
            var hautGauche = new Vector2(0f, 1f);
            float bande = _rt.rect.width;
            if (bande <= 1f) return;
            float dispo = bande / Rapport;

            var enfants = new List<RectTransform>();
            float min = float.MaxValue, max = float.MinValue;
            foreach (Transform c in _rt)
            {
                var enfant = c as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                // Only children with both anchors at top-left are handled, so their anchored x is
                // measured from the strip's left edge, the same reference as debut.
                if (enfant.anchorMin != hautGauche || enfant.anchorMax != hautGauche) continue;
                if (enfant.sizeDelta.x <= 1f) continue;
                if (!_origines.ContainsKey(enfant))
                    _origines[enfant] = new Vector2(enfant.anchoredPosition.x, enfant.sizeDelta.x);
                var o = _origines[enfant];
                enfants.Add(enfant);
                min = Mathf.Min(min, o.x);
                max = Mathf.Max(max, o.x + o.y);
            }
            if (enfants.Count == 0) return;

            float etale = max - min;
            if (etale <= 1f) return;

            // Jamais agrandis : au plus, positions et largeurs rétrécissent dans
            // la même proportion.
            float facteur = Mathf.Min(1f, dispo / etale);
            // For example, a strip of 800 gives dispo ≈ 426.7. A span of 600 then gives facteur ≈
            // 0.711 and debut ≈ 186.7.
            float debut = (bande - etale * facteur) / 2f;
            foreach (var enfant in enfants)
            {
                var o = _origines[enfant];
                enfant.anchoredPosition = new Vector2(debut + (o.x - min) * facteur, enfant.anchoredPosition.y);
                enfant.sizeDelta = new Vector2(o.y * facteur, enfant.sizeDelta.y);
            }
            _range = true;
        }

        void Rendre()
        {
            foreach (var kv in _origines)
            {
                var enfant = kv.Key;
                // A destroyed child compares equal to null in Unity and is skipped.
                if (enfant == null) continue;
                enfant.anchoredPosition = new Vector2(kv.Value.x, enfant.anchoredPosition.y);
                enfant.sizeDelta = new Vector2(kv.Value.y, enfant.sizeDelta.y);
            }
            _range = false;
        }
    }
}
