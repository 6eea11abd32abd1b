using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le dispositif visuel d'un départ volté : un ruban élastique tendu entre
    /// deux piquets sur la ligne de lâcher, et le starter au bord de la piste.
    /// Placé à partir de ce que donne le modèle de la course.
    /// </summary>
    public sealed class DepartVisuel : MonoBehaviour
    {
        private const float HauteurRuban = 1.15f;     // hauteur du ruban tendu, en mètres
        private const float DureeChute = 0.35f;       // durée de la chute du ruban, en secondes

        private CourseJeu _jeu;
        private Transform _ruban;
        private Vector3 _rubanHaut;                   // le ruban tendu, en l'air
        private Vector3 _rubanBas;                    // le ruban ouvert, au sable
        private StarterAnime _starter;
        private bool _lache;
        private float _depuisLacher;

        /// <summary>Construit le dispositif si le départ est volté ; sinon rien.</summary>
        public static DepartVisuel Fabriquer(Transform parent, CourseJeu jeu,
                                             Material blanc, Material rouge, GameObject starter)
        {
            // Fabriquer returns null when there is no start or it is not a rolling one, so callers
            // must check the result.
            if (jeu.LeDepart == null || !jeu.LeDepart.Volte)
            {
                return null; // pas de départ volté
            }
            var racine = new GameObject("Départ volté");
            racine.transform.SetParent(parent, false);
            var d = racine.AddComponent<DepartVisuel>();
            d.Construire(jeu, blanc, rouge, starter);
            return d;
        }

        private void Construire(CourseJeu jeu, Material blanc, Material rouge, GameObject starter)
        {
            _jeu = jeu;
            Piste piste = jeu.LaPiste;
            Depart dep = jeu.LeDepart;

            // Sur la ligne où les chevaux sont lâchés.
            double s = piste.S0 + (dep.LigneANePasFranchir - dep.CarX);
            double latDedans = PisteMaillage.BordInterieur;   // sur la corde (-RL)
            double latDehors = PisteMaillage.BordExterieur(piste);
            Quaternion tourne = PisteMaillage.Orientation(piste, s, 0.0);

            // The tape is placed at the centre of the width and scaled to the full inner-to-outer
            // span, so its two ends reach the lines where the posts stand.
            double latMilieu = (latDedans + latDehors) * 0.5;
            _rubanHaut = PisteMaillage.MondeMetres(piste, s, latMilieu, HauteurRuban);
            _rubanBas = PisteMaillage.MondeMetres(piste, s, latMilieu, 0.02);

            // Le ruban, tendu sur toute la largeur de la piste.
            GameObject ruban = Boite("Élastique", rouge, _rubanHaut,
                                     new Vector3((float)(latDehors - latDedans), 0.05f, 0.025f),
                                     tourne);
            // A property block sets the red on this renderer alone, so the shared rouge material
            // is left unchanged.
            var bloc = new MaterialPropertyBlock();
            bloc.SetColor("_BaseColor", new Color(0.82f, 0.08f, 0.07f));
            ruban.GetComponent<MeshRenderer>().SetPropertyBlock(bloc);
            _ruban = ruban.transform;

            // Les piquets qui tiennent les deux bouts du ruban.
            Boite("Piquet intérieur", blanc, PisteMaillage.MondeMetres(piste, s, latDedans - 0.15, 0.65),
                  new Vector3(0.06f, 1.3f, 0.06f), tourne);
            Boite("Piquet extérieur", blanc, PisteMaillage.MondeMetres(piste, s, latDehors + 0.15, 0.65),
                  new Vector3(0.06f, 1.3f, 0.06f), tourne);

            if (starter != null)
            {
                GameObject sv = Instantiate(starter, transform, false);
                sv.name = "Starter";
                // Au bord intérieur, juste après la ligne, tourné vers l'arrière.
                Vector3 la = PisteMaillage.MondeMetres(piste, s + 3.0, latDedans - 3.2, 0.0);
                // The starter faces back toward the oncoming field. He looks 25 m behind the line
                // and 6 m in from the inner edge, and y is zeroed so he stays upright even if the
                // track slopes.
                Vector3 dos = PisteMaillage.MondeMetres(piste, s - 25.0, latDedans + 6.0, 0.0) - la;
                dos.y = 0f;
                sv.transform.SetPositionAndRotation(la, Quaternion.LookRotation(dos.normalized, Vector3.up));
                _starter = sv.GetComponent<StarterAnime>();
                if (_starter != null) _starter.Initialiser(0.3f);
            }
        }

        private void Update()
        {
            // Outside play mode MettreAJour is not called from here, though it stays public so it
            // can be driven directly.
            if (Application.isPlaying) MettreAJour(Time.deltaTime);
        }

        /// <summary>Le ruban et le starter suivent la course — et s'ouvrent au partir.</summary>
        public void MettreAJour(float dt)
        {
            if (_jeu == null) return;

            // The tape drops on the first frame the phase is neither MiseEnPlace nor Echauffement,
            // and the _lache flag keeps that latch to a single time. Any later phase counts as
            // started, so a new pre-start phase would have to be added to this test.
            if (!_lache && _jeu.Phase != PhaseCourse.MiseEnPlace && _jeu.Phase != PhaseCourse.Echauffement)
            {
                _lache = true; // la course est partie : le fil s'ouvre
                _depuisLacher = 0f;
                if (_starter != null) _starter.Lacher();
            }
            if (_lache && _ruban != null)
            {
                _depuisLacher += dt;
                float t = Mathf.Clamp01(_depuisLacher / DureeChute);
                // Squaring t makes the fall speed up like a real drop. At half the duration the
                // tape has covered only a quarter of the way down, for example 0.175 s into a 0.35
                // s fall.
                _ruban.position = Vector3.Lerp(_rubanHaut, _rubanBas, t * t);
                // The tape lies on the sand from 0.35 s and is only hidden after 2.5 s, so it
                // stays visible on the ground for a while. The activeSelf test stops SetActive
                // from being called again on every frame.
                if (_depuisLacher > 2.5f && _ruban.gameObject.activeSelf)
                {
                    _ruban.gameObject.SetActive(false); // tombé au sol : on le cache
                }
            }
            if (_starter != null) _starter.Animer(dt);
        }

        private GameObject Boite(string nom, Material mat, Vector3 position, Vector3 taille, Quaternion orientation)
        {
            GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = nom;
            PisteMaillage.Enlever(b.GetComponent<Collider>());
            b.transform.SetParent(transform, false);
            b.transform.SetPositionAndRotation(position, orientation);
            // Le cube de Unity fait 1 m de côté : l'échelle donne la taille en mètres.
            b.transform.localScale = taille;
            b.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return b;
        }
    }
}
