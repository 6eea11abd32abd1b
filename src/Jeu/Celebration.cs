using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La fête de l'arrivée, pour qui l'a prise à la boutique (les CÉLÉBRATIONS) : le feu
    /// d'artifice quand le cheval du joueur gagne, les confettis sur le podium quand il finit dans
    /// les trois premiers. Des éclats de couleur sur une toile posée par-dessus la course, qui
    /// retombent et s'effacent. <see cref="InterfaceCourse"/> l'ajoute.
    /// </summary>
    public sealed class Celebration : MonoBehaviour
    {
        public CourseJeu course;

        /// <summary>Les articles de la boutique qui l'ouvrent.</summary>
        public const string FeuDArtifice = "feu-artifice", Confettis = "confettis";

        sealed class Eclat
        {
            public RectTransform rt;
            public Image image;
            public Vector2 vitesse;
            public float age, vie, tour, pesanteur;
        }

        static readonly Color[] Teintes =
        {
            new Color(0.95f, 0.76f, 0.31f), new Color(0.9f, 0.33f, 0.29f), new Color(0.34f, 0.76f, 0.48f),
            new Color(0.3f, 0.62f, 0.95f), new Color(0.96f, 0.95f, 0.91f), new Color(0.8f, 0.45f, 0.9f),
        };

        readonly List<Eclat> _eclats = new List<Eclat>();
        RectTransform _toile;
        Course _courseVue;
        bool _feuTire, _confettisJetes;
        /// <summary>Les bouquets du feu qui restent à tirer, un toutes les 0,45 s.</summary>
        int _bouquets;
        float _prochainBouquet;

        void Update()
        {
            if (course == null || course.LaCourse == null) return;
            // Une autre course : la fête est à refaire.
            if (!ReferenceEquals(course.LaCourse, _courseVue))
            {
                _courseVue = course.LaCourse;
                _feuTire = _confettisJetes = false;
                _bouquets = 0;
                Vider();
            }
            Coureur j = course.Spectateur ? null : course.Joueur;
            bool classe = j != null && !j.Disqualifie && j.Fini >= 0 && j.Place >= 1;
            // Le feu : dès que le cheval du joueur passe le poteau en vainqueur.
            if (!_feuTire && classe && j.Place == 1)
            {
                _feuTire = true;
                if (Carriere.Possede(FeuDArtifice)) { _bouquets = 5; _prochainBouquet = Time.unscaledTime; }
            }
            // Les confettis : quand le podium se tient et que le joueur y monte.
            if (!_confettisJetes && classe && j.Place <= 3 && PodiumArrivee.EnCeremonie)
            {
                _confettisJetes = true;
                if (Carriere.Possede(Confettis))
                    for (int i = 0; i < 90; i++) Confetti();
            }
            if (_bouquets > 0 && Time.unscaledTime >= _prochainBouquet)
            {
                _bouquets--;
                _prochainBouquet += 0.45f;
                Bouquet();
            }
            // En temps réel : le ralenti de l'arrivée ne freine pas la fête.
            Animer(Time.unscaledDeltaTime);
        }

        /// <summary>Un bouquet : des éclats d'une teinte, en cercle, depuis un point du haut de l'écran.</summary>
        void Bouquet()
        {
            Rect r = Toile().rect;
            var centre = new Vector2(Random.Range(-0.35f, 0.35f) * r.width, Random.Range(0.1f, 0.35f) * r.height);
            Color teinte = Teintes[Random.Range(0, Teintes.Length)];
            for (int i = 0; i < 28; i++)
            {
                float angle = i * Mathf.PI * 2f / 28f;
                Lancer(centre, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Random.Range(260f, 380f), teinte,
                       new Vector2(8f, 8f), 1.6f, 300f);
            }
        }

        /// <summary>Un confetti, lâché au-dessus du haut de l'écran : il descend en tournant.</summary>
        void Confetti()
        {
            Rect r = Toile().rect;
            Lancer(new Vector2(Random.Range(-0.5f, 0.5f) * r.width, r.height * 0.5f + Random.Range(10f, 300f)),
                   new Vector2(Random.Range(-60f, 60f), Random.Range(-220f, -80f)), Teintes[Random.Range(0, Teintes.Length)],
                   new Vector2(10f, 16f), 5f, 0f);
        }

        void Lancer(Vector2 depart, Vector2 vitesse, Color teinte, Vector2 taille, float vie, float pesanteur)
        {
            var go = new GameObject("Éclat", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(Toile(), false);
            var e = new Eclat
            {
                rt = (RectTransform)go.transform, image = go.GetComponent<Image>(), vitesse = vitesse,
                vie = vie, pesanteur = pesanteur, tour = Random.Range(-360f, 360f),
            };
            e.image.color = teinte;
            e.image.raycastTarget = false;
            e.rt.anchorMin = e.rt.anchorMax = new Vector2(0.5f, 0.5f);
            e.rt.sizeDelta = taille;
            e.rt.anchoredPosition = depart;
            _eclats.Add(e);
        }

        void Animer(float dt)
        {
            for (int i = _eclats.Count - 1; i >= 0; i--)
            {
                Eclat e = _eclats[i];
                e.age += dt;
                if (e.age >= e.vie)
                {
                    Destroy(e.rt.gameObject);
                    _eclats.RemoveAt(i);
                    continue;
                }
                e.vitesse.y -= e.pesanteur * dt;
                e.rt.anchoredPosition += e.vitesse * dt;
                e.rt.localEulerAngles = new Vector3(0f, 0f, e.rt.localEulerAngles.z + e.tour * dt);
                // La dernière demi-seconde, l'éclat s'éteint.
                Color c = e.image.color;
                c.a = Mathf.Clamp01((e.vie - e.age) / 0.5f);
                e.image.color = c;
            }
        }

        void Vider()
        {
            foreach (Eclat e in _eclats)
                if (e.rt != null) Destroy(e.rt.gameObject);
            _eclats.Clear();
        }

        /// <summary>La toile de la fête, sous le tableau de bord et sans prise sur les clics.</summary>
        RectTransform Toile()
        {
            if (_toile != null) return _toile;
            var go = new GameObject("Célébration", typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 9;
            var echelle = go.GetComponent<CanvasScaler>();
            echelle.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Ecran.Adapter(echelle, Ecran.Portrait, 0.75f);
            _toile = (RectTransform)go.transform;
            return _toile;
        }
    }
}
