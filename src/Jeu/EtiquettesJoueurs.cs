/*
 * Draws a screen-space name label and colour swatch above each other human player's horse, plus
 * short-lived emoji bubbles. LateUpdate rebuilds the labels whenever the race object changes, and
 * then projects each horse's position through the race camera to place, scale and fade its label.
 * Player names and seat numbers come from the SessionEnLigne singleton; a horse is found through
 * its Numero and drawn through CourseJeu.AttelageDe. Start must run first, because it creates the
 * overlay canvas, and until then every other entry point does nothing.
 */
using System.Collections.Generic;
using LanmeRex.Reseau;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;
using Course = LanmeRex.Simulation.Course;

namespace LanmeRex.Jeu
{
    // Pseudo des autres joueurs au-dessus de leur cheval. Un Canvas
    // Screen Space - Overlay ; chaque étiquette est replacée sur le cheval
    // chaque image en LateUpdate, après les caméras, pour suivre la même
    // image de la même caméra sans trembler.
    [DefaultExecutionOrder(1000)]
    public sealed class EtiquettesJoueurs : MonoBehaviour
    {
        /// <summary>
        /// Race whose runners are labelled; if it is left empty, Start tries to copy it from an
        /// InterfaceCourse on the same object.
        /// </summary>
        public CourseJeu course;

        /// <summary>
        /// Rebuilt from scratch by Preparer; each entry owns its box GameObject, which is destroyed
        /// when the list is rebuilt.
        /// </summary>
        private readonly List<Etiquette> _etiquettes = new();
        private RectTransform _racine;
        /// <summary>
        /// Reference to the race the labels were built for; a different reference triggers a
        /// rebuild.
        /// </summary>
        private Course _courseConnue;
        /// <summary>
        /// Found lazily on the first LateUpdate that has something to draw, then kept.
        /// </summary>
        private Camera _camera;

        // Bulles d'émoji au-dessus d'un cheval : gardées à part des
        // étiquettes, qui sont reconstruites quand la course change.
        private readonly List<Bulle> _bulles = new();

        /// <summary>
        /// Lifetime of a bubble in seconds, measured on unscaled time so it does not depend on the
        /// game's time scale.
        /// </summary>
        private const float BulleDuree = 3f;

        /// <summary>
        /// Resolves a network player id to a seat Numero through the session's Partants, then to
        /// the Coureur with that Numero in the current race. If any step fails it returns without
        /// showing anything.
        /// </summary>
        public void MontrerEmoji(int joueurId, int emoji)
        {
            // _racine stays null until Start has run, so emojis arriving earlier are dropped.
            if (_racine == null || course == null || course.LaCourse == null) return;
            var session = SessionEnLigne.Instance;
            if (session == null || session.Course == null) return;
            int numero = -1;
            foreach (var p in session.Course.Partants)
                if (p.JoueurId == joueurId) { numero = p.Numero; break; }
            if (numero < 0) return;
            Coureur cheval = null;
            foreach (var r in course.LaCourse.Coureurs)
                if (r.Numero == numero) { cheval = r; break; }
            if (cheval == null) return;

            // Une nouvelle bulle sur le même cheval remplace l'ancienne.
            _bulles.RemoveAll(b =>
            {
                if (b.coureur != cheval) return false;
                if (b.rt != null) Destroy(b.rt.gameObject);
                return true;
            });

            var obj = new GameObject("Émoji", typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(_racine, false);
            var image = obj.GetComponent<Image>();
            image.sprite = Emojis.Sprite(emoji);
            image.raycastTarget = false;
            var rt = (RectTransform)obj.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot at the bottom centre, the anchored position set in LateUpdate is the
            // bottom edge of the bubble, so the bubble sits above its point.
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(64f, 64f);
            // t0 drives the hop, growth and fade in LateUpdate.
            _bulles.Add(new Bulle { coureur = cheval, rt = rt, image = image, t0 = Time.unscaledTime });
        }

        /// <summary>
        /// Builds the overlay canvas. A sorting order of 5 draws it above overlay canvases with
        /// lower orders, and the scaler sizes the UI for a 1920x1080 reference, weighing width and
        /// height equally.
        /// </summary>
        void Start()
        {
            if (course == null)
            {
                var interface_ = GetComponent<InterfaceCourse>();
                if (interface_ != null) course = interface_.course;
            }
            var racine = new GameObject("Pseudos des joueurs");
            racine.transform.SetParent(transform, false);
            var canvas = racine.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            var echelle = racine.AddComponent<CanvasScaler>();
            echelle.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            echelle.referenceResolution = new Vector2(1920, 1080);
            echelle.matchWidthOrHeight = 0.5f;
            _racine = (RectTransform)racine.transform;
        }

        private static readonly Color Fond = new(0.04f, 0.06f, 0.08f, 0.8f);
        private static readonly Color Encre = new(0.96f, 0.95f, 0.91f);

        /// <summary>
        /// Destroys every existing label, then creates one for each runner held by another real
        /// player. _courseConnue is set first, so when no session exists the race stays recorded
        /// with no labels and no rebuild happens until the race changes.
        /// </summary>
        private void Preparer(Course c)
        {
            _courseConnue = c;
            foreach (var e in _etiquettes)
                if (e.boite != null) Destroy(e.boite.gameObject);
            _etiquettes.Clear();
            var session = SessionEnLigne.Instance;
            if (session == null || session.Course == null) return;
            foreach (var r in c.Coureurs)
            {
                PartantInfo p = null;
                foreach (var x in session.Course.Partants)
                    if (x.Numero == r.Numero) { p = x; break; }
                // Skips runners without a matching partant, seats with no player id (zero or
                // negative), and the local player's own horse.
                if (p == null || p.JoueurId <= 0 || p.JoueurId == session.MonId) continue;
                // Pseudo connu du salon, sinon le nom du partant.
                var en = session.Salon != null ? session.Salon.Trouver(p.JoueurId) : null;
                string nom = en != null && !string.IsNullOrEmpty(en.Pseudo)
                    ? en.Pseudo
                    : p.Nom;
                _etiquettes.Add(Fabriquer(r, nom));
            }
        }

        private Etiquette Fabriquer(Coureur r, string pseudo)
        {
            var obj = new GameObject("Pseudo " + pseudo,
                typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            obj.transform.SetParent(_racine, false);
            var fond = obj.GetComponent<Image>();
            fond.color = Fond;
            fond.sprite = FormesInterface.Arrondi;
            fond.type = Image.Type.Sliced;
            fond.raycastTarget = false;
            var boite = (RectTransform)obj.transform;
            boite.anchorMin = boite.anchorMax = new Vector2(0.5f, 0.5f);
            boite.pivot = new Vector2(0.5f, 0f);

            // Petite casaque du jockey : on reconnaît le cheval d'un coup d'œil
            var casaque = new GameObject("Casaque", typeof(RectTransform), typeof(Image));
            casaque.transform.SetParent(obj.transform, false);
            var couleur = casaque.GetComponent<Image>();
            couleur.color = CourseJeu.CouleurCasaque(r);
            couleur.raycastTarget = false;
            var rc = (RectTransform)casaque.transform;
            rc.anchorMin = rc.anchorMax = new Vector2(0f, 0.5f);
            rc.pivot = new Vector2(0f, 0.5f);
            rc.anchoredPosition = new Vector2(10f, 0f);
            rc.sizeDelta = new Vector2(12f, 18f);

            // Le texte est un enfant, à droite de la casaque.
            var objTexte = new GameObject("Texte", typeof(RectTransform), typeof(Text));
            objTexte.transform.SetParent(obj.transform, false);
            var texte = objTexte.GetComponent<Text>();
            texte.text = pseudo;
            texte.fontSize = 22;
            Polices.Appliquer(texte, 22, FontStyle.Bold);
            texte.alignment = TextAnchor.MiddleLeft;
            texte.color = Encre;
            texte.horizontalOverflow = HorizontalWrapMode.Overflow;
            texte.verticalOverflow = VerticalWrapMode.Overflow;
            texte.raycastTarget = false;
            var rt = (RectTransform)objTexte.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(30f, 0f);
            rt.offsetMax = new Vector2(-10f, 0f);
            // Box width is the text width plus 44 pixels: the 30-pixel left inset that makes room
            // for the swatch, the 10-pixel right inset, and 4 pixels to spare.
            boite.sizeDelta = new Vector2(texte.preferredWidth + 44f, 36f);
            return new Etiquette { coureur = r, boite = boite, groupe = obj.GetComponent<CanvasGroup>() };
        }

        /// <summary>
        /// Runs at execution order 1000, after camera scripts, so the labels are placed with the
        /// camera pose that this frame renders.
        /// </summary>
        void LateUpdate()
        {
            if (course == null || course.LaCourse == null || _racine == null) return;
            if (course.LaCourse != _courseConnue) Preparer(course.LaCourse);
            // Nothing to place, so the camera lookup is skipped as well.
            if (_etiquettes.Count == 0 && _bulles.Count == 0) return;
            // Prefers the camera carrying CameraCourse and falls back to Camera.main. If neither
            // exists it returns and tries again on the next frame.
            if (_camera == null)
            {
                var cameraCourse = Object.FindFirstObjectByType<CameraCourse>();
                _camera = cameraCourse != null
                    ? cameraCourse.GetComponent<Camera>()
                    : Camera.main;
                if (_camera == null) return;
            }
            foreach (var e in _etiquettes)
            {
                var cheval = course.AttelageDe(e.coureur);
                // Visible tant que le cheval court : départ, passe, arrivée.
                bool visible = cheval != null && cheval.gameObject.activeInHierarchy;
                // Disqualifié hors des clôtures (3 fautes au départ) : disparaît
                if (visible && e.coureur.Disqualifie && e.coureur.FautesDepart >= 3)
                    visible = false;
                Vector3 ecran = default;
                if (visible)
                {
                    // au-dessus de la selle
                    ecran = _camera.WorldToScreenPoint(
                        cheval.transform.position + Vector3.up * 2.9f);
                    // ecran.z is depth in world units in front of the camera. Labels closer than 2
                    // or farther than 180 are hidden. The x and y margins of 100 and 50 pixels
                    // keep a label partly on screen until its anchor point is well past the edge.
                    visible = ecran.z > 2f && ecran.z < 180f
                              && ecran.x > -100f && ecran.x < Screen.width + 100f
                              && ecran.y > -50f && ecran.y < Screen.height + 50f;
                }
                // Toggles only when the state changes, so the GameObject is not activated again on
                // every frame.
                if (e.boite.gameObject.activeSelf != visible)
                    e.boite.gameObject.SetActive(visible);
                if (visible)
                {
                    // The camera argument is null because the canvas is Screen Space - Overlay,
                    // where screen points map straight onto the canvas.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        _racine, ecran, null, out var local);
                    e.boite.anchoredPosition = local;
                    // À distance, l'étiquette rapetisse sans jamais disparaître.
                    float facteur = Mathf.Clamp(26f / ecran.z, 0.55f, 1.1f);
                    e.boite.localScale = new Vector3(facteur, facteur, 1f);
                    // Fades in just past the near limit: fully transparent at depth 2, half opaque
                    // at 5, fully opaque from 8.
                    e.groupe.alpha = Mathf.Clamp01((ecran.z - 2f) / 6f);
                }
            }
            // BULLES D'ÉMOJI : sautent, gonflent à l'entrée puis s'effacent.
            for (int i = _bulles.Count - 1; i >= 0; i--)
            {
                var b = _bulles[i];
                float age = Time.unscaledTime - b.t0;
                // A bubble whose image was destroyed elsewhere, or whose horse no longer has a
                // team object, is treated as expired.
                var cheval = b.rt != null ? course.AttelageDe(b.coureur) : null;
                if (age > BulleDuree || cheval == null)
                {
                    if (b.rt != null) Destroy(b.rt.gameObject);
                    _bulles.RemoveAt(i);
                    continue;
                }
                Vector3 ecran = _camera.WorldToScreenPoint(
                    cheval.transform.position + Vector3.up * 3.6f);
                // Bubbles use their own depth window, with no screen-edge test.
                bool dansChamp = ecran.z > 1.5f && ecran.z < 220f;
                if (b.rt.gameObject.activeSelf != dansChamp)
                    b.rt.gameObject.SetActive(dansChamp);
                if (!dansChamp) continue;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _racine, ecran, null, out var local);
                // The sine arc rises to 18 pixels at 0.175 s and is back at 0 by 0.35 s; after
                // that the clamp holds it at 0.
                float saut = Mathf.Sin(Mathf.Clamp01(age / 0.35f) * Mathf.PI) * 18f;
                b.rt.anchoredPosition = local + new Vector2(0f, 26f + saut);
                // Distance scale between 0.6 and 1.4, multiplied by a growth factor that goes from
                // 0 to 1 over the first 0.2 s. At depth 20, 30/20 gives 1.5, capped at 1.4.
                float taille = Mathf.Clamp(30f / ecran.z, 0.6f, 1.4f)
                               * Mathf.Clamp01(age / 0.2f); // gonfle
                b.rt.localScale = new Vector3(taille, taille, 1f);
                // Fully opaque until 2.4 s, then fades linearly to 0 at the 3-second lifetime.
                b.image.color = new Color(1f, 1f, 1f,
                    Mathf.Clamp01((BulleDuree - age) / 0.6f)); // fondu
            }
        }

        private sealed class Etiquette
        {
            public Coureur coureur;
            public RectTransform boite;
            public CanvasGroup groupe;
        }

        private sealed class Bulle
        {
            public Coureur coureur;
            public RectTransform rt;
            public Image image;
            public float t0;
        }
    }
}
