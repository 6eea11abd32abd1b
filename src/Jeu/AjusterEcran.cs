using System;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Fait tenir le contenu d'un écran dans sa fenêtre par son échelle, autour de son pivot : réduit
    /// quand il déborde, agrandi jusqu'à la remplir si PeutGrossir. Par la largeur, chaque côté du
    /// contenu doit tenir dans la part de la fenêtre qui est de son côté du pivot ; par la hauteur aussi,
    /// et l'étendue du contenu doit tenir dans la fenêtre moins l'en-tête. Les enfants de pleine fenêtre
    /// (fond, surface de glissement) la suivent et ne comptent pas.
    /// </summary>
    public sealed class AjusterEcran : MonoBehaviour
    {
        /// <summary>La hauteur réservée en tête de la fenêtre, au titre de l'écran.</summary>
        public float Entete = 250f;

        /// <summary>L'écran peut grossir au-delà de sa taille dessinée quand la fenêtre a la place.</summary>
        public bool PeutGrossir { get; set; }

        /// <summary>Appelé avant chaque mesure : l'écran y remet ses éléments en place.</summary>
        public Action AvantMesure { get; set; }

        /// <summary>L'échelle qui ferait tenir le contenu par la hauteur, et par la largeur.</summary>
        public float ParLaHauteur { get; private set; } = 1f;
        public float ParLaLargeur { get; private set; } = 1f;

        float _prochaineMesure;

        void OnEnable() => Recalculer();

        void Update()
        {
            // Quatre mesures par seconde suivent un contenu qui change et une fenêtre qui tourne.
            if (Time.unscaledTime >= _prochaineMesure) Recalculer();
        }

        /// <summary>Mesure le contenu et pose l'échelle.</summary>
        public void Recalculer()
        {
            _prochaineMesure = Time.unscaledTime + 0.25f;
            AvantMesure?.Invoke();
            var page = (RectTransform)transform;
            Rect fenetre = page.rect;
            bool premier = true;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Transform t in page)
            {
                var enfant = t as RectTransform;
                if (enfant == null || !enfant.gameObject.activeSelf) continue;
                if (enfant.rect.width >= fenetre.width * 0.96f && enfant.rect.height >= fenetre.height * 0.96f) continue;
                Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(page, enfant);
                if (premier) { min = b.min; max = b.max; premier = false; continue; }
                min = new Vector3(Mathf.Min(min.x, b.min.x), Mathf.Min(min.y, b.min.y), 0f);
                max = new Vector3(Mathf.Max(max.x, b.max.x), Mathf.Max(max.y, b.max.y), 0f);
            }
            ParLaLargeur = premier ? 1f : Mathf.Min(Rapport(fenetre.width * (1f - page.pivot.x), max.x),
                                                    Rapport(fenetre.width * page.pivot.x, -min.x));
            ParLaHauteur = premier ? 1f : Mathf.Min(Rapport(fenetre.height - Entete, max.y - min.y),
                Mathf.Min(Rapport(fenetre.height * (1f - page.pivot.y), max.y), Rapport(fenetre.height * page.pivot.y, -min.y)));
            float echelle = Mathf.Min(ParLaHauteur, ParLaLargeur);
            if (echelle == float.MaxValue) echelle = 1f;
            if (!PeutGrossir) echelle = Mathf.Min(1f, echelle);
            transform.localScale = new Vector3(echelle, echelle, 1f);
        }

        /// <summary>La place sur l'étendue ; sans étendue, rien ne borne l'échelle.</summary>
        static float Rapport(float place, float etendue) => etendue > 0.5f ? Mathf.Max(0f, place) / etendue : float.MaxValue;
    }
}
