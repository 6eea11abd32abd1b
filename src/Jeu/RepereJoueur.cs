using UnityEngine;

namespace LanmeRex.Jeu
{
    /// Repère d'un joueur au-dessus de sa monture : anneau au sol et petit
    /// chevron, peints de sa couleur, pour distinguer qui est qui de loin.
    ///
    /// Matériau sans ombre projetée.
    public sealed class RepereJoueur : MonoBehaviour
    {
        const int Segments = 20;
        const float Rayon = 1.05f;       // rayon de l'anneau au sol, en mètres
        const float Epaisseur = 0.07f;
        const float HauteurSol = 0.04f;  // juste au-dessus du sol
        const float HauteurChevron = 2.15f;

        Transform _anneau;
        Transform _chevron;
        MaterialPropertyBlock _bloc;
        Renderer[] _rendus;
        Color _couleur;

        public static RepereJoueur Fabriquer(Transform parent, Material matiere, Color couleur)
        {
            // With no material nothing is built and null is returned; callers must handle that.
            if (matiere == null) return null;
            var go = new GameObject("Repère du joueur");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<RepereJoueur>();
            r.Construire(matiere, couleur);
            return r;
        }

        void Construire(Material matiere, Color couleur)
        {
            _couleur = couleur;
            _bloc = new MaterialPropertyBlock();

            // Anneau : des segments posés à plat en cercle.
            var a = new GameObject("Anneau");
            a.transform.SetParent(transform, false);
            _anneau = a.transform;
            for (int i = 0; i < Segments; i++)
            {
                float ang = i * 2f * Mathf.PI / Segments;
                var seg = Forme(matiere, "Segment", _anneau,
                    new Vector3(Mathf.Cos(ang) * Rayon, HauteurSol, Mathf.Sin(ang) * Rayon),
                    new Vector3(2f * Rayon * Mathf.PI / Segments * 0.62f, 0.02f, Epaisseur));
                // Turns each segment so its long side lies along the circle.
                seg.localEulerAngles = new Vector3(0f, -ang * Mathf.Rad2Deg - 90f, 0f);
            }

            // Chevron : deux branches inclinées.
            var c = new GameObject("Chevron");
            c.transform.SetParent(transform, false);
            _chevron = c.transform;
            _chevron.localPosition = new Vector3(0f, HauteurChevron, 0f);
            var bg = Forme(matiere, "Branche", _chevron, new Vector3(-0.16f, 0.14f, 0f), new Vector3(0.46f, 0.10f, 0.10f));
            bg.localEulerAngles = new Vector3(0f, 0f, -42f);
            var bd = Forme(matiere, "Branche", _chevron, new Vector3(0.16f, 0.14f, 0f), new Vector3(0.46f, 0.10f, 0.10f));
            bd.localEulerAngles = new Vector3(0f, 0f, 42f);

            _rendus = GetComponentsInChildren<Renderer>();
            // Starts fully tinted until the first Suivre call.
            Teinter(1f);
        }

        Transform Forme(Material matiere, string nom, Transform parent, Vector3 position, Vector3 taille)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = nom;
            // Segments have no collider, so the marker never blocks physics or raycasts.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = taille;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = matiere;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// Le repère suit la position et l'orientation données, et apparaît ou
        /// s'efface en fondu selon montre.
        float _visible = 1f;

        public void Suivre(Vector3 position, Quaternion orientation, bool montre, float dt)
        {
            float cible = montre ? 1f : 0f;
            // Fades at 4 per second (0 to 1 in 0.25 s). A dt of zero or less jumps straight to the
            // target.
            _visible = dt > 0f ? Mathf.MoveTowards(_visible, cible, dt * 4f) : cible;
            bool actif = _visible > 0.01f;
            // Below 0.01 the whole object is deactivated, so hidden markers cost no update work.
            if (gameObject.activeSelf != actif) gameObject.SetActive(actif);
            if (!actif) return;
            transform.SetPositionAndRotation(position, orientation);
            float t = Time.time;
            // The chevron bobs up and down by the ring thickness.
            _chevron.localPosition = new Vector3(0f, HauteurChevron + Mathf.Sin(t * 2.2f) * Epaisseur, 0f);

            // Le chevron fait face à la caméra ; l'anneau tourne lentement sur lui-même.
            var cam = Camera.main;
            if (cam != null)
                _chevron.rotation = Quaternion.LookRotation(_chevron.position - cam.transform.position, Vector3.up);
            _anneau.localEulerAngles = new Vector3(0f, t * 22f, 0f);

            // Without a camera, 12 m is assumed, which gives a full tint.
            float dist = cam != null ? Vector3.Distance(cam.transform.position, position) : 12f;
            // The distance fade is 0 at 3.2 m and reaches full strength at 5.7 m, so the marker
            // fades out as the camera closes in.
            Teinter(_visible * Mathf.Clamp01((dist - 3.2f) / 2.5f));
        }

        /// Fondu plutôt que masqué net : près de la caméra, le repère s'efface
        /// au lieu de disparaître d'un coup. Jamais plus clair que la couleur
        /// donnée.
        void Teinter(float force)
        {
            if (_rendus == null) return;
            // Brightness runs from 25% to 100% of the given colour. The clamp keeps it from ever
            // exceeding that colour.
            var c = _couleur * Mathf.Clamp01(0.25f + force);
            // Both colour names are set so the block works with URP (_BaseColor) and older shaders
            // (_Color).
            _bloc.SetColor("_BaseColor", c);
            _bloc.SetColor("_Color", c);
            for (int i = 0; i < _rendus.Length; i++)
            {
                if (_rendus[i] == null) continue;
                // At force 0.02 or less the renderers are switched off, since the 25% floor would
                // otherwise keep them visible.
                bool actif = force > 0.02f;
                if (_rendus[i].enabled != actif) _rendus[i].enabled = actif; // le fondu par MPB ne suffit pas à l'éteindre
                if (actif) _rendus[i].SetPropertyBlock(_bloc);
            }
        }
    }
}
