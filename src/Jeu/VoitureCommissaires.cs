using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La voiture des commissaires : à l'arrêt près du départ avant la
    /// course, elle suit ensuite les chevaux à leur allure et s'arrête une
    /// fois l'arrivée passée.
    /// </summary>
    public sealed class VoitureCommissaires : MonoBehaviour
    {
        private CourseJeu _jeu;
        private Transform[] _roues = new Transform[0];

        // La course suivie, la position et la vitesse de la voiture, gardées
        // d'une image à l'autre.
        private Course _course;
        private double _s;
        private double _v;
        private bool _pret;

        public const double Route = -9.0;
        private const double VitesseMaxi = 19.0;
        private const double Acceleration = 3.2;
        private const double Freinage = 5.5;
        private const double RayonRoue = 0.36;

        /// <summary>
        /// Fabrique la voiture des commissaires : le modèle dupliqué sous le
        /// parent et branché au jeu. Nul sans modèle ou sans jeu.
        /// </summary>
        public static VoitureCommissaires Fabriquer(Transform parent, CourseJeu jeu, GameObject modele)
        {
            if (modele == null || jeu == null)
            {
                return null;
            }
            GameObject go = Object.Instantiate(modele, parent, false);
            go.name = "Voiture des commissaires";
            VoitureCommissaires vc = go.AddComponent<VoitureCommissaires>();
            vc._jeu = jeu;
            List<Transform> roues = new List<Transform>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("Roue"))
                {
                    roues.Add(t);
                }
            }
            vc._roues = roues.ToArray();
            vc.Placer(0f);
            return vc;
        }

        public void Placer(float dt)
        {
            Piste piste = _jeu.LaPiste;
            Course course = _jeu.LaCourse;
            if (piste == null || course == null)
            {
                return;
            }
            if (course != _course)
            {
                // Nouvelle course : la voiture repart du départ, pas de là
                // où elle avait fini la précédente.
                _course = course;
                _pret = false;
            }

            // le cheval encore en course le plus loin sur la piste
            double tete = double.MinValue;
            double vTete = 0;
            foreach (Coureur c in course.Coureurs)
            {
                if (c.Disqualifie)
                {
                    continue;
                }
                _jeu.Affiche(c, out double sAffiche, out _, out _);
                if (sAffiche > tete)
                {
                    tete = sAffiche;
                    vTete = c.V;
                }
            }
            double cible;
            double allureCible;
            if (_jeu.Phase == PhaseCourse.MiseEnPlace ||
                _jeu.Phase == PhaseCourse.Echauffement || tete == double.MinValue)
            {
                // avant le départ : à l'arrêt près du départ
                cible = piste.S0 + 30;
                allureCible = 0;
            }
            else
            {
                // The car follows 4 m behind the front of the field, capped at 150 m past the
                // finish line. At the cap, its target speed is 0.
                cible = System.Math.Min(piste.S0 + tete + 4,
                    piste.S0 + course.Distance + 150);
                allureCible = cible >= piste.S0 + course.Distance + 150 ? 0 : vTete;
            }

            if (!_pret || dt <= 0f)
            {
                _s = cible;
                // Unlike the autostart car, this one always restarts from a standstill.
                _v = 0;
                _pret = true;
            }
            else
            {
                // élan sur ce qui lui reste à faire, mais elle vient à
                // l'allure des chevaux.
                double ecart = cible - _s;
                // For example, a gap of 5 m at a target speed of 15 gives 18, under the cap of 19.
                double cibleV = System.Math.Max(0, System.Math.Min(VitesseMaxi,
                    allureCible + ecart * 0.6));
                if (ecart < 0.5 && allureCible <= 0)
                {
                    // This is the stopping speed for a braking rate of 5.5. For example, a gap of
                    // 0.2 m gives about 1.48 m/s.
                    cibleV = System.Math.Max(0, System.Math.Sqrt(System.Math.Max(0, 2 * Freinage * ecart)));
                }
                double dv = cibleV - _v;
                _v += System.Math.Max(-Freinage * dt, System.Math.Min(Acceleration * dt, dv));
                _s += _v * dt;

                // les roues tournent à la vitesse de la voiture
                foreach (Transform roue in _roues)
                {
                    roue.RotateAround(roue.position, transform.right,
                        (float)(_v * dt / RayonRoue * Mathf.Rad2Deg));
                }
            }
            // elle roule toujours à la même distance de la corde
            double latDepart = -10.2 / piste.LargeurLigne;
            transform.SetPositionAndRotation(
                PisteMaillage.Monde(piste, _s, latDepart, 0.02),
                PisteMaillage.Orientation(piste, _s, latDepart));
        }
    }
}
