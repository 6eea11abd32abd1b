using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// La voiture autostart : le cadre avec ses deux ailes, qui se déplient
    /// une fois la course lancée. Elle disparaît quand elle s'est arrêtée
    /// passé l'arrivée.
    /// </summary>
    public sealed class VoitureAutostart : MonoBehaviour
    {
        private const double Route = -9d;
        private const double VitesseMaxi = 27d;
        private const double Acceleration = 4.2;
        private const double Freinage = 5.0;
        private const double RayonRoue = 0.36;
        // avant le départ, la voiture se tient un peu devant le cheval de tête
        private const double Avance = 7.5;

        private CourseJeu _jeu;
        private Course _course;
        private Transform[] _roues = new Transform[0];

        // les deux ailes (panneau + montant), repliées le long du corps,
        // dépliées une fois la course lancée
        private Transform _aileGauche;
        private Transform _aileDroite;

        // Position le long de la piste, vitesse et position latérale de la
        // voiture, gardées d'une image à l'autre.
        private double _s;
        private double _v;
        private double _lat;
        /// <summary>
        /// The value runs from 0 to 1 and scales an 82° turn of each wing.
        /// </summary>
        private float _deploiement;            // 0 : ailes le long du corps · 1 : dépliées
        private bool _pret;
        private bool _lachee;

        /// <summary>
        /// Fabrique la voiture autostart : le modèle dupliqué sous le parent
        /// et branché au jeu. Nul sans modèle, sans jeu, sans départ ou pour
        /// un départ en volte.
        /// </summary>
        public static VoitureAutostart Fabriquer(Transform parent, CourseJeu jeu,
            GameObject modele, Material matiereAile)
        {
            // A start given in volte has no autostart car, so callers must accept null.
            if (modele == null || jeu == null || jeu.LeDepart == null || jeu.LeDepart.Volte)
            {
                return null;
            }
            GameObject go = Object.Instantiate(modele, parent, false);
            go.name = "Voiture autostart";
            VoitureAutostart va = go.AddComponent<VoitureAutostart>();
            va._jeu = jeu;
            List<Transform> roues = new List<Transform>();
            // Inactive children are included so that every wheel is found, whether or not it is
            // shown at creation time.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("Roue"))
                {
                    roues.Add(t);
                }
            }
            va._roues = roues.ToArray();
            va.ConstruireAiles(matiereAile);
            // A zero dt snaps the car straight onto its first target instead of driving there.
            va.Placer(0f);
            return va;
        }

        /// <summary>
        /// Les ailes du cadre : un panneau à chaque extrémité et un montant
        /// qui le relie au cadre. Créées repliées.
        /// </summary>
        private void ConstruireAiles(Material matiere)
        {
            _aileGauche = FabriquerAile(-1, matiere);
            _aileDroite = FabriquerAile(1, matiere);
            PoserAiles(0f);
        }

        private Transform FabriquerAile(int cote, Material matiere)
        {
            Transform aile = new GameObject(cote < 0 ? "Aile gauche" : "Aile droite").transform;
            aile.SetParent(transform, false);
            aile.localPosition = new Vector3(cote * 0.9f, 0.85f, -1.5f);

            // le panneau : une planche au bout de l'aile
            GameObject panneau = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed at once so the decorative panel never collides with
            // anything.
            Object.DestroyImmediate(panneau.GetComponent<Collider>());
            panneau.name = "Panneau";
            panneau.transform.SetParent(aile, false);
            panneau.transform.localPosition = new Vector3(cote * 2.1f, 0f, 0f);
            panneau.transform.localScale = new Vector3(4.2f, 0.9f, 0.05f);
            Renderer rp = panneau.GetComponent<Renderer>();
            if (matiere != null)
            {
                rp.sharedMaterial = matiere;
            }
            rp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // le montant : la patte qui relie le panneau au côté du cadre
            GameObject montant = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(montant.GetComponent<Collider>());
            montant.name = "Montant";
            montant.transform.SetParent(aile, false);
            montant.transform.localPosition = new Vector3(cote * 0.15f, -0.42f, 0f);
            montant.transform.localScale = new Vector3(0.08f, 0.85f, 0.08f);
            Renderer rm = montant.GetComponent<Renderer>();
            if (matiere != null)
            {
                rm.sharedMaterial = matiere;
            }
            rm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return aile;
        }

        private void PoserAiles(float deploiement)
        {
            if (_aileGauche != null)
            {
                // The two wings turn in opposite directions so that both open outward, each up to
                // 82°.
                _aileGauche.localRotation = Quaternion.Euler(0f, deploiement * 82f, 0f);
            }
            if (_aileDroite != null)
            {
                _aileDroite.localRotation = Quaternion.Euler(0f, -deploiement * 82f, 0f);
            }
        }

        /// <summary>
        /// À chaque image : avant le départ, la voiture se tient devant le
        /// cheval de tête ; une fois la course lancée, elle le devance, puis
        /// s'arrête après l'arrivée.
        /// </summary>
        public void Placer(float dt)
        {
            Piste piste = _jeu.LaPiste;
            Course course = _jeu.LaCourse;
            if (piste == null || course == null)
            {
                return;
            }
            // A new race resets the state: the car snaps back into place and its wings fold.
            if (course != _course)
            {
                _course = course;
                _pret = false;
                _lachee = false;
                _deploiement = 0f;
            }

            // MinValue marks that no runner is left in the race. It is tested below so the car
            // does not chase a bogus leader.
            double tete = double.MinValue;
            double vTete = 0;
            foreach (Coureur c in course.Coureurs)
            {
                if (!c.Disqualifie)
                {
                    _jeu.Affiche(c, out double sAffiche, out _, out _);
                    if (sAffiche > tete) { tete = sAffiche; vTete = c.V; }
                }
            }
            bool attend = _jeu.Phase == PhaseCourse.MiseEnPlace ||
                _jeu.Phase == PhaseCourse.Echauffement;
            if (!attend)
            {
                // Once set, this stays true for the rest of the race, even if the phase goes back
                // to a waiting phase.
                _lachee = true;
            }

            double cible;
            double allureCible;
            double latCible;
            if (attend || tete == double.MinValue)
            {
                // avant le départ : un peu devant le cheval le plus avancé,
                // au milieu de la piste
                cible = piste.S0 + (tete == double.MinValue ? 0 : tete) + Avance;
                allureCible = vTete;
                latCible = piste.LatMax * 0.5;
            }
            else
            {
                // The car runs 90 m ahead of the leader, but never past 220 m beyond the finish
                // line. When it reaches that cap, the target speed drops to 0 so it comes to a
                // stop.
                cible = System.Math.Min(piste.S0 + tete + 90.0,
                    piste.S0 + course.Distance + 220.0);
                // Outside the cap, it holds at least 20, or the leader's speed plus 6.
                allureCible = cible >= piste.S0 + course.Distance + 220.0 ? 0 : System.Math.Max(vTete + 6, 20.0);
                // course lancée : à l'intérieur de la piste, loin devant la tête
                latCible = -10.2 / piste.LargeurLigne;
            }

            // This runs on the first frame after a reset, or whenever dt is zero: the car jumps
            // onto its target without any motion.
            if (!_pret || dt <= 0f)
            {
                _s = cible;
                _v = allureCible;
                _lat = latCible;
                _pret = true;
            }
            else
            {
                // elle rejoint sa cible, et freine pour s'y arrêter quand
                // l'allure visée est nulle
                double ecart = cible - _s;
                // The gap to the target adds to the target speed. For example, a gap of 10 m at a
                // target speed of 20 gives 27, which is then capped at VitesseMaxi.
                double cibleV = System.Math.Max(0, System.Math.Min(VitesseMaxi,
                    allureCible + ecart * 0.7));
                if (ecart < 0.5 && allureCible <= 0)
                {
                    // Near a stopping target, the speed is the one that can still brake to zero
                    // over the gap: sqrt(2·5·d). For example, a gap of 0.4 m gives 2 m/s.
                    cibleV = System.Math.Max(0, System.Math.Sqrt(System.Math.Max(0, 2 * Freinage * ecart)));
                }
                double dv = cibleV - _v;
                // The change in speed per frame is clamped. At dt = 0.02 it can gain at most 0.084
                // and lose at most 0.1.
                _v += System.Math.Max(-Freinage * dt, System.Math.Min(Acceleration * dt, dv));
                _s += _v * dt;
                _lat = Mathf.MoveTowards((float)_lat, (float)latCible, dt * 0.45f);
                foreach (Transform roue in _roues)
                {
                    if (roue != null)
                    {
                        roue.RotateAround(roue.position, transform.right,
                            (float)(_v * dt / RayonRoue * Mathf.Rad2Deg));
                    }
                }
            }

            // Les ailes se déplient une fois la course lancée.
            float cibleDeploiement = _lachee ? 1f : 0f;
            // At 1 unit per second, the wings take one second to fully open.
            _deploiement = dt <= 0f ? cibleDeploiement : Mathf.MoveTowards(_deploiement, cibleDeploiement, dt);
            PoserAiles(_deploiement);

            transform.SetPositionAndRotation(
                PisteMaillage.Monde(piste, _s, _lat, 0.02),
                PisteMaillage.Orientation(piste, _s, _lat));

            // elle disparaît une fois arrêtée après l'arrivée
            if (_lachee && _v <= 0.05 && _s > piste.S0 + course.Distance + 200.0)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
