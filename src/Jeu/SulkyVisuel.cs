using UnityEngine;

namespace LanmeRex.Jeu
{
    // Le sulky : ses flasques prennent la couleur de l'écurie, ses roues tournent avec la distance parcourue.
    public sealed class SulkyVisuel : MonoBehaviour
    {
        public Transform[] roues = new Transform[0];
        [Tooltip("Les maillages teints à la couleur de l'écurie")]
        public Renderer[] flasques = new Renderer[0];
        public float rayonRoue = 0.33f;
        [Tooltip("Là où se pose le bassin du driver")]
        public Transform siege;
        [Tooltip("Là où le driver pose les pieds")]
        public Transform etrierGauche, etrierDroit;
        [Tooltip("Vrai : les flasques pleines restent en place. Faux (par défaut) : des roues à rayons, comme sur un sulky de course.")]
        public bool flasquesPleines;

        Quaternion[] _repos;
        Vector3[] _axes;
        static Mesh _maillageRayons;

        public void Initialiser(Color couleur)
        {
            var bloc = new MaterialPropertyBlock();
            foreach (var flasque in flasques)
            {
                if (flasque == null) continue;
                flasque.GetPropertyBlock(bloc);
                bloc.SetColor("_BaseColor", couleur);
                flasque.SetPropertyBlock(bloc);
                // The block is emptied between renderers, so each panel gets only the colour set
                // here.
                bloc.Clear();
            }
            _repos = new Quaternion[roues.Length];
            _axes = new Vector3[roues.Length];
            PoserRayons();
            for (var i = 0; i < roues.Length; i++)
            {
                if (roues[i] == null) continue;
                _repos[i] = roues[i].localRotation;
                // L'axe de chaque roue, exprimé dans son parent : c'est là qu'on la fait tourner.
                _axes[i] = roues[i].parent != null ? roues[i].parent.InverseTransformDirection(transform.right) : Vector3.right;
            }
        }

        // Des roues à rayons : les flasques pleines sont masquées, et chaque roue qui n'en a pas encore
        // reçoit un maillage de rayons au matériau de la première flasque.
        void PoserRayons()
        {
            if (flasquesPleines || roues == null) return;
            Material materiau = null;
            foreach (var flasque in flasques)
            {
                if (flasque == null) continue;
                if (materiau == null) materiau = flasque.sharedMaterial;
                // When spokes are used, the solid side panels are hidden; their first material is
                // still borrowed for the spokes.
                flasque.enabled = false;
            }
            // Without any side panel there is no material, so no spokes are created.
            if (materiau == null) return;
            if (_maillageRayons == null) _maillageRayons = FabriquerRayons();
            foreach (var roue in roues)
            {
                // A wheel that already has "Rayons" is skipped, so calling Initialiser again never
                // adds a second set of spokes.
                if (roue == null || roue.Find("Rayons") != null) continue;
                var enfant = new GameObject("Rayons");
                enfant.transform.SetParent(roue, false);
                // Le maillage est dans le plan XY : son axe Z s'aligne sur l'axe de la roue.
                var axe = roue.InverseTransformDirection(transform.right);
                // If the wheel's axis collapses to nothing, X is used, so FromToRotation always
                // gets a usable direction.
                if (axe.sqrMagnitude < 1e-6f) axe = Vector3.right;
                enfant.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, axe.normalized);
                // The spoke mesh reaches to radius 0.97. Dividing by the wheel's scale relative to
                // the sulky makes the spokes measure about rayonRoue in sulky units, even on a
                // scaled wheel. The 0.001 floor stops a division by zero.
                enfant.transform.localScale = Vector3.one * (rayonRoue / Mathf.Max(0.001f, roue.lossyScale.x / transform.lossyScale.x));
                enfant.AddComponent<MeshFilter>().sharedMesh = _maillageRayons;
                var rendu = enfant.AddComponent<MeshRenderer>();
                rendu.sharedMaterial = materiau;
                rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Seize rayons partant du moyeu, et un axe transversal.
        static Mesh FabriquerRayons()
        {
            var sommets = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (var i = 0; i < 16; i++)
            {
                var angle = i * Mathf.PI * 2f / 16f;
                var direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var travers = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                // Each spoke runs from the hub edge at 0.12 to 0.97, inside the wheel's unit
                // radius.
                Barre(sommets, triangles, direction * 0.12f, direction * 0.97f, travers * 0.014f, Vector3.forward * 0.012f);
            }
            // Le moyeu : un axe transversal dépasse de part et d'autre, comme sur une roue de course.
            Barre(sommets, triangles, new Vector3(-0.13f, 0f, 0f), new Vector3(0.13f, 0f, 0f), new Vector3(0f, 0.045f, 0f), Vector3.forward * 0.045f);
            var mesh = new Mesh { name = "Rayons de sulky" };
            mesh.SetVertices(sommets);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Barre(System.Collections.Generic.List<Vector3> sommets, System.Collections.Generic.List<int> triangles,
            Vector3 a, Vector3 b, Vector3 large, Vector3 epais)
        {
            var o = sommets.Count;
            sommets.Add(a - large - epais); sommets.Add(a + large - epais); sommets.Add(b + large - epais); sommets.Add(b - large - epais);
            sommets.Add(a - large + epais); sommets.Add(a + large + epais); sommets.Add(b + large + epais); sommets.Add(b - large + epais);
            // Twelve triangles, two per face of the box built from the eight corners above:
            // bottom, top and the four sides.
            int[] faces = { 0, 1, 2, 0, 2, 3, 5, 4, 7, 5, 7, 6, 4, 5, 1, 4, 1, 0, 3, 2, 6, 3, 6, 7, 1, 5, 6, 1, 6, 2, 4, 0, 3, 4, 3, 7 };
            foreach (var i in faces) triangles.Add(o + i);
        }

        public void Tourner(double distance)
        {
            // Before Initialiser has run there is no rest pose, so the call does nothing.
            if (_repos == null) return;
            // Angle en degrés ; le modulo garde le chiffre petit sans changer le résultat de la rotation.
            var angle = (float)(distance / rayonRoue * Mathf.Rad2Deg % 360d);
            for (var i = 0; i < roues.Length; i++)
            {
                if (roues[i] != null)
                    roues[i].localRotation = Quaternion.AngleAxis(angle, _axes[i]) * _repos[i];
            }
        }
    }
}
