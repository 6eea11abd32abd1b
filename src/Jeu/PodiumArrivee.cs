using System.Collections.Generic;
using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le podium de la ligne d'arrivée : les trois premiers montent sur les marches
    /// tandis que la caméra tourne autour d'eux, devant un bandeau inscrit.
    /// </summary>
    public sealed class PodiumArrivee : MonoBehaviour
    {
        /// <summary>Combien de temps la course file d'elle-même avant que ne s'ouvre la cérémonie.</summary>
        public const float Attente = 1.5f;

        /// <summary>
        /// The ceremony window runs from Attente to Attente + Duree after the arrival, 1.5 s to 9.5
        /// s, and the camera arc spans exactly Duree.
        /// </summary>
        public const float Duree = 8f;

        const double AvantPoteau = 25d;

        const double DansPelouse = 11d;

        /// <summary>
        /// Only the most recent podium answers the static members; a second Poser replaces it, and
        /// OnDestroy clears the slot only if it still holds this one.
        /// </summary>
        static PodiumArrivee _instance;

        /// <summary>
        /// Force la cérémonie pour une prise de vue fixe, hors de l'horloge de la course.
        /// </summary>
        public static bool PhotoForcee;

        CourseJeu _jeu;

        Material _matiere;

        Vector3 _centre;

        Vector3 _versCamera;

        Vector3 _droite;

        /// <summary>
        /// A value of -1 means no arrival is under way. It counts unscaled seconds, so time scaling
        /// does not stretch the wait or the arc.
        /// </summary>
        float _depuisArrivee = -1f;

        /// <summary>
        /// Indexed by finishing rank. A slot stays null when that runner has no driver to copy.
        /// </summary>
        readonly GameObject[] _debout = new GameObject[3];

        string _legende = "";

        Course _courseVue;

        /// <summary>
        /// Set even when nobody could be placed, so Peupler runs once per arrival rather than every
        /// frame.
        /// </summary>
        bool _peuple;

        /// <summary>
        /// Rank 0 is the tallest and stands in the centre.
        /// </summary>
        static readonly float[] Hauteurs = { 1.05f, 0.72f, 0.48f };

        static readonly Color[] Metaux =
        {
            new Color(0.85f, 0.64f, 0.25f),
            new Color(0.75f, 0.77f, 0.80f),
            new Color(0.69f, 0.46f, 0.23f),
        };

        static readonly string[] Rangs = { "1er", "2e", "3e" };

        /// <summary>
        /// Pose le podium près de la ligne d'arrivée de la piste du décor.
        /// </summary>
        public static void Poser(Transform parent, Simulation.Piste pisteDuDecor,
            CourseJeu jeu, Material blanc)
        {
            if (pisteDuDecor == null || jeu == null)
                return;
            var go = new GameObject("Podium");
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<PodiumArrivee>();
            p._jeu = jeu;
            p._matiere = blanc;
            p.Construire(pisteDuDecor);
            _instance = p;
        }

        void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        void Construire(Simulation.Piste p)
        {
            // Le podium se dresse vingt-cinq mètres avant le poteau, à l'écart de la
            // piste ; il fait face au côté d'où le regarde la caméra.
            double sPodium = p.SFin - AvantPoteau;
            double bBord = -12.2;
            _centre = PisteMaillage.MondeMetres(p, sPodium, bBord, 0);
            _versCamera = PisteMaillage.MondeMetres(p, sPodium, bBord - 1, 0) - _centre;
            _versCamera.y = 0f;
            _versCamera.Normalize();
            // The camera looks along -_versCamera, so this is the camera's right. Second place
            // stands to the left, third to the right.
            _droite = Vector3.Cross(Vector3.up, -_versCamera);

            var face = Quaternion.LookRotation(_versCamera, Vector3.up);
            for (int i = 0; i < 3; i++)
            {
                Vector3 m = Marche(i);
                float h = Hauteurs[i];
                // Cubes are centred, so raising them by h/2 rests the step on the ground. The
                // plate goes at h + 0.02, half its 0.04 thickness.
                Bloc($"Marche {i + 1}", m + Vector3.up * (h / 2f),
                    new Vector3(1.30f, h, 1.25f), face, new Color(0.95f, 0.95f, 0.93f));
                Bloc($"Plateau {i + 1}", m + Vector3.up * (h + 0.02f),
                    new Vector3(1.32f, 0.04f, 1.27f), face, Metaux[i]);
                // Le numéro sur la façade de la marche, dans le métal de son plateau.
                Inscription($"Rang {i + 1}", (i + 1).ToString(),
                    m + Vector3.up * (h * 0.55f) + _versCamera * 0.64f, face, 0.006f, 110,
                    Metaux[i]);
            }

            // Le bandeau, derrière le podium, et son inscription.
            Vector3 fond = _centre - _versCamera * 1.1f;
            Bloc("Bandeau du podium", fond + Vector3.up * 0.75f,
                new Vector3(4.6f, 1.1f, 0.10f), face, new Color(0.05f, 0.16f, 0.11f));
            Inscription("Nom sur le bandeau", "PADDOCK KINGS",
                fond + Vector3.up * 0.78f + _versCamera * 0.07f, face, 0.005f, 120,
                Metaux[0]);
        }

        /// <summary>
        /// A 1.32 spacing equals the plate width, so the three steps touch edge to edge.
        /// </summary>
        Vector3 Marche(int rang) =>
            rang switch
            {
                0 => _centre + Vector3.zero,
                1 => _centre - _droite * 1.32f,
                _ => _centre + _droite * 1.32f,
            };

        void Bloc(string nom, Vector3 centre, Vector3 taille, Quaternion rot, Color couleur)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = nom;
            var col = go.GetComponent<Collider>();
            if (col != null)
            {
                // Destroy is refused outside play mode, so edit-time building needs
                // DestroyImmediate.
                if (Application.isPlaying) Destroy(col);
                else DestroyImmediate(col);
            }
            go.transform.SetParent(transform, true);
            go.transform.SetPositionAndRotation(centre, rot);
            go.transform.localScale = taille;
            var r = go.GetComponent<MeshRenderer>();
            if (_matiere != null) r.sharedMaterial = _matiere;
            var bloc = new MaterialPropertyBlock();
            // One shared material with a per-block colour in the pipeline's base colour property.
            bloc.SetColor("_BaseColor", couleur);
            r.SetPropertyBlock(bloc);
        }

        void Inscription(string nom, string texte, Vector3 centre, Quaternion rot,
            float echelle, int taille, Color couleur)
        {
            var go = new GameObject(nom, typeof(RectTransform), typeof(Canvas));
            go.transform.SetParent(transform, true);
            go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(1000, 200);
            // Turned half a turn so the text reads from the camera side. At scale 0.006 the 1000 ×
            // 200 canvas spans 6 m × 1.2 m.
            rt.SetPositionAndRotation(centre, rot * Quaternion.Euler(0f, 180f, 0f));
            rt.localScale = Vector3.one * echelle;
            var t = new GameObject("Texte", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(go.transform, false);
            var f = t.rectTransform;
            f.anchorMin = Vector2.zero; f.anchorMax = Vector2.one;
            f.offsetMin = f.offsetMax = Vector2.zero;
            t.font = Polices.Titre;
            t.fontSize = taille;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.color = couleur;
            t.text = texte;
        }

        void Update()
        {
            if (_jeu == null) return;
            Course c = _jeu.LaCourse;
            // Another race object resets everything, even in the middle of an arrival.
            if (!ReferenceEquals(c, _courseVue))
            {
                _courseVue = c;
                _depuisArrivee = -1f;
                Vider();
            }

            if (_jeu.Phase != PhaseCourse.Arrivee)
            {
                // Hors de l'arrivée, le podium se vide.
                if (_depuisArrivee >= 0f)
                {
                    _depuisArrivee = -1f;
                    Vider();
                }
                return;
            }

            if (_depuisArrivee < 0f) _depuisArrivee = 0f;
            _depuisArrivee += Time.unscaledDeltaTime;
            // Peupler fires once, on the first frame at or after Attente.
            if (!_peuple && _depuisArrivee >= Attente) Peupler(c);
        }

        void Vider()
        {
            for (int i = 0; i < 3; i++)
            {
                if (_debout[i] == null) continue;
                if (Application.isPlaying) Destroy(_debout[i]);
                else DestroyImmediate(_debout[i]);
                _debout[i] = null;
            }
            _peuple = false;
            _legende = "";
        }

        void Peupler(Course c)
        {
            Vider();
            // Set before the null check so a missing race is not retried each frame.
            _peuple = true;
            if (c == null) return;
            var arrives = new List<Coureur>(c.Coureurs);
            // Disqualified runners and times below 0 or at or above 1e8 count as not finished.
            // With fewer than three finishers, the upper steps stay empty.
            arrives.RemoveAll(q => q.Disqualifie || q.Fini < 0 || q.Fini >= 1e8);
            arrives.Sort((a, b) => a.Fini.CompareTo(b.Fini));
            var noms = new List<string>();
            for (int i = 0; i < 3 && i < arrives.Count; i++)
            {
                Coureur q = arrives[i];
                // The name enters the caption before the driver lookup, so a runner with no driver
                // is still listed.
                noms.Add($"{Rangs[i]}  {q.Numero} {q.Nom}");
                ChevalProvisoire cheval = _jeu.AttelageDe(q);
                DriverAnime pilote = cheval != null ? cheval.Pilote : null;
                if (pilote == null) continue;
                Vector3 pied = Marche(i) + Vector3.up * (Hauteurs[i] + 0.04f);
                _debout[i] = Debout(pilote, i == 0, pied,
                    Quaternion.LookRotation(_versCamera, Vector3.up), i);
            }
            _legende = string.Join("     ·     ", noms);
        }

        /// <summary>
        /// Copie le cavalier pour le podium, sans son animation de course ni sa
        /// cravache, et le pose debout sur sa marche.
        /// </summary>
        static GameObject Debout(DriverAnime pilote, bool vainqueur, Vector3 marche,
            Quaternion face, int rang)
        {
            GameObject source = pilote.gameObject;
            GameObject debout = Object.Instantiate(source);
            debout.name = $"Sur le podium {rang + 1}";
            // La copie naît sans parent : on lui rend l'échelle monde de l'original.
            debout.transform.localScale = source.transform.lossyScale;
            var a = debout.GetComponent<DriverAnime>();
            // Removed at once so the copy's own script never runs and later searches in this call
            // no longer see it.
            if (a != null) Object.DestroyImmediate(a);
            foreach (var t in debout.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == "Cravache")
                    Object.DestroyImmediate(t.gameObject);

            // Les blocs de propriétés du cavalier passent sur la copie, rendu par rendu
            // et matériau par matériau.
            List<Renderer> src = Rendus(source);
            List<Renderer> nouv = Rendus(debout);
            var bloc = new MaterialPropertyBlock();
            for (int i = 0; i < Mathf.Min(src.Count, nouv.Count); i++)
            {
                src[i].GetPropertyBlock(bloc);
                nouv[i].SetPropertyBlock(bloc);
                bloc.Clear();
                for (int m = 0; m < src[i].sharedMaterials.Length; m++)
                {
                    src[i].GetPropertyBlock(bloc, m);
                    // Empty per-material blocks are skipped so they do not override the
                    // renderer-wide block just applied.
                    if (!bloc.isEmpty) nouv[i].SetPropertyBlock(bloc, m);
                    bloc.Clear();
                }
                nouv[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            debout.transform.SetPositionAndRotation(marche, face);

            var anim = debout.GetComponentInChildren<Animator>();
            // Only humanoid avatars are posed. Any other copy keeps its current pose and gets no
            // salute.
            if (anim != null && anim.avatar != null && anim.avatar.isHuman)
            {
                anim.enabled = false;
                // L'animateur coupé, la pose s'écrit à la main.
                var pose = new HumanPoseHandler(anim.avatar, anim.transform);
                HumanPose hp = default;
                pose.GetHumanPose(ref hp);
                // On repart d'une pose neutre.
                for (int m = 0; m < hp.muscles.Length; m++) hp.muscles[m] = 0f;
                // Le vainqueur lève les bras, les deux autres les gardent bas ; les
                // avant-bras sont tendus.
                Muscle(ref hp, "Left Arm Down-Up", vainqueur ? 0.95f : -0.6f);
                Muscle(ref hp, "Right Arm Down-Up", vainqueur ? 0.95f : -0.6f);
                Muscle(ref hp, "Left Forearm Stretch", 1f);
                Muscle(ref hp, "Right Forearm Stretch", 1f);
                // Resets any lean left over from the race posture.
                hp.bodyRotation = Quaternion.identity;
                pose.SetHumanPose(ref hp);
                // The handler holds native memory and is released here.
                pose.Dispose();

                // La nouvelle pose déplace le corps : on recale le bassin au-dessus de
                // la marche et les pieds sur le plateau.
                var racine = anim.GetBoneTransform(HumanBodyBones.Hips);
                var g = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                var d = anim.GetBoneTransform(HumanBodyBones.RightFoot);
                if (racine != null && g != null && d != null)
                {
                    // The foot bone sits above the sole, hence 0.07. With feet at 1.20 and a step
                    // top at 1.09, the copy drops by 0.04.
                    float solPose = Mathf.Min(g.position.y, d.position.y) - 0.07f;
                    Vector3 ecart = new Vector3(marche.x - racine.position.x,
                        marche.y - solPose, marche.z - racine.position.z);
                    debout.transform.position += ecart;
                }

                // Le salut, décalé d'un rang à l'autre.
                var salut = debout.AddComponent<SalutPodium>();
                salut.Vainqueur = vainqueur;
                // Rank 2 gets 3.8, so the three salutes do not move in step.
                salut.Decalage = rang * 1.9f;
                salut.Preparer(anim, marche);
            }
            return debout;
        }

        static List<Renderer> Rendus(GameObject go)
        {
            var l = new List<Renderer>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && !r.name.StartsWith("Cravache"))
                    l.Add(r);
            return l;
        }

        static string[] _nomsMuscles;

        static void Muscle(ref HumanPose pose, string nom, float valeur)
        {
            // Names are cached on first use. An unknown name gives -1 and is ignored.
            _nomsMuscles ??= HumanTrait.MuscleName;
            int i = System.Array.IndexOf(_nomsMuscles, nom);
            if (i >= 0 && i < pose.muscles.Length) pose.muscles[i] = valeur;
        }

        /// <summary>Vrai tant que la cérémonie se tient sur le podium.</summary>
        public static bool EnCeremonie =>
            _instance != null && _instance._peuple
                && (PhotoForcee || (_instance._depuisArrivee >= Attente && _instance._depuisArrivee < Attente + Duree));

        public static bool Plan(out Vector3 pos, out Vector3 vise, out float champ)
        {
            pos = vise = Vector3.zero;
            champ = 42f;
            PodiumArrivee i = _instance;
            if (i == null) return false;
            // A forced photo places the drivers at once, without waiting for Attente.
            if (PhotoForcee && !i._peuple && i._jeu != null)
                i.Peupler(i._jeu.LaCourse);
            if (!EnCeremonie) return false;
            // La photographie d'encadrement veut la caméra immobile, pas l'arc qui
            // se compose d'un cadre à l'autre dans la capture finale.
            float arc = PhotoForcee
                ? 0.5f
                : Mathf.Clamp01((i._depuisArrivee - Attente) / Duree);
            // Over the arc, distance goes from 10.5 to 9.0 (Attente doubles as the dolly length)
            // and the side offset goes from -2.2 to +2.2. The photo's 0.5 gives 9.75 and 0.
            pos = i._centre + i._versCamera * (10.5f - Attente * arc)
                + i._droite * (-2.2f + 4.4f * arc)
                + Vector3.up * ((2.1f));
            vise = i._centre + Vector3.up * ((2.2f));
            return true;
        }

        /// <summary>Ce qu'inscrit le bandeau : les trois premiers. Vide hors cérémonie.</summary>
        public static string Legende => _instance != null ? _instance._legende : "";
    }
}
