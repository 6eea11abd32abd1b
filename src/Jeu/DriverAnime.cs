using LanmeRex.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace LanmeRex.Jeu
{
    /// <summary>
    /// Le driver qui guide le cheval, rendu en 3D : un corps humanoïde animé, posé sur le siège,
    /// les pieds dans les étriers, le buste redressé, et les mains qui tiennent les rênes devant
    /// la poitrine. La distance des mains dit la retenue, leur écart dit la direction.
    /// La livrée (casaque et toque) se teint et peut porter un motif.
    /// </summary>
    public sealed class DriverAnime : MonoBehaviour
    {
        static readonly int EtatConduite = Animator.StringToHash("Conduite");
        static readonly int EtatFouet = Animator.StringToHash("Fouet");

        /// <summary>
        /// Each pair is a height along the sulky whip and its radius there. Heights must rise from
        /// row to row, because Rayon walks the rows in order and interpolates between neighbours.
        /// </summary>
        static readonly float[][] ProfilAttele =
        {
            new[] { -0.13f, 0.0125f }, new[] { -0.118f, 0.0098f }, new[] { 0.14f, 0.0092f },
            new[] { 0.165f, 0.0066f }, new[] { 1.08f, 0.0024f }, new[] { 1.095f, 0.0011f },
            new[] { 1.35f, 0.0007f }
        };
        /// <summary>
        /// Segment boundaries along the whip. Eight cuts give seven segments, which must match the
        /// seven entries of FlexionsAttele, indexed per segment.
        /// </summary>
        static readonly float[] CoupesAttele = { -0.13f, 0.165f, 0.42f, 0.66f, 0.88f, 1.08f, 1.22f, 1.35f };
        static readonly float[] FlexionsAttele = { 0f, 1.2f, 2f, 3f, 4.5f, 9f, 13f };
        static readonly float[][] ProfilJockey =
        {
            new[] { -0.09f, 0.011f }, new[] { -0.078f, 0.0092f }, new[] { 0.11f, 0.0088f },
            new[] { 0.13f, 0.0062f }, new[] { 0.49f, 0.0036f }
        };
        /// <summary>
        /// Four cuts give three segments, matching the three entries of FlexionsJockey.
        /// </summary>
        static readonly float[] CoupesJockey = { -0.09f, 0.13f, 0.31f, 0.49f };
        static readonly float[] FlexionsJockey = { 0f, 0.8f, 1.2f };

        /// <summary>La tête du driver.</summary>
        public Transform Tete => _tete;

        public Animator animateur;
        public AnimationClip conduite;
        public AnimationClip fouet;
        public Transform mainGauche;
        public Transform mainDroite;

        [Tooltip("Les maillages teints à la couleur de la casaque")]
        public Renderer[] casaque = new Renderer[0];

        [Tooltip("Les maillages teints à la couleur de la toque (le casque)")]
        public Renderer[] casque = new Renderer[0];

        [Tooltip("Position du bassin dans la pose de conduite, dans le repère du driver : on la pose sur le siège")]
        public Vector3 bassin;

        [Header("Posture de course")]
        [Tooltip("Inclinaison du buste en degrés : négatif = en arrière. Un driver de course se tient droit, un peu renversé.")]
        public float inclinaisonBuste = -10f;
        [Tooltip("Le talon repose un peu au-dessus et en arrière du centre de l'étrier")]
        public Vector3 decalagePied = new Vector3(0f, 0.03f, -0.06f);
        [Tooltip("Les mains tiennent les rênes bras avancés, devant la poitrine : écart, hauteur et avancée depuis le bassin")]
        public Vector3 tenueDesMains = new Vector3(0.17f, 0.33f, 0.48f);

        readonly Transform[] _cuisse = new Transform[2];
        readonly Transform[] _jambe = new Transform[2];
        readonly Transform[] _pied = new Transform[2];
        readonly Transform[] _bras = new Transform[2];
        readonly Transform[] _avantBras = new Transform[2];
        readonly Transform[] _main = new Transform[2];
        [Tooltip("Un jockey du trot monté (sinon un driver au sulky) : cravache plus courte, et c'est le bras qui frappe")]
        public bool jockey;

        Transform[] _troncons = new Transform[0];
        float[] _avances = new float[0];
        float[] _flexions = new float[0];

        bool _fouet;
        float _penche, _economieDans, _tEdition;
        MaterialPropertyBlock _bloc;
        Transform _repere, _etrierGauche, _etrierDroit;
        Transform _hanches, _colonne, _poitrine, _tete;
        bool _osCherches, _osPrets, _brasPrets;
        Transform _cravache;
        float _vitesse;
        // Les mains : ce qu'elles font (lissé) et ce que la course leur demande (Mener).
        float _direction, _retenue, _rendue;     // ce qu'elles vivent (interpolé)
        float _dirVoulue, _retenueVoulue, _rendueVoulue; // ce que la mise en scène demande
        static Mesh[] _maillagesAttele, _maillagesJockey; // partagés entre les clones

        /// <summary>Le driver ne fouette pas : toujours faux.</summary>
        public bool Fouette => false;

        /// <summary>
        /// Ce que la course demande aux mains : la direction (-1 à gauche, 1 à droite), la retenue
        /// et la longe rendue, de 0 à 1. Les mains y glissent en douceur.
        /// </summary>
        public void Mener(float direction, float retenue, float rendue)
        {
            _dirVoulue = Mathf.Clamp(direction, -1f, 1f);
            _retenueVoulue = Mathf.Clamp01(retenue);
            _rendueVoulue = Mathf.Clamp01(rendue);
        }

        /// <summary>
        /// La tension de la rêne d'un côté du cheval (-1 = gauche, 1 = droite), de 0 à 1 : la
        /// retenue et le côté vers lequel on tourne la tendent, la longe rendue la détend.
        /// </summary>
        public float Tension(int cote)
        {
            // A rein is pulled by holding back or by turning toward its own side, whichever is
            // stronger. With retenue 0 and direction 1, the right rein (cote 1) gives 1.0 and the
            // left gives 0.55. Full slack (rendue 1) lowers both by 0.5.
            float interieur = Mathf.Max(_retenue, Mathf.Clamp01(cote * _direction));
            return Mathf.Clamp01(0.55f + 0.45f * interieur - 0.5f * _rendue);
        }

        /// <summary>Le repère du siège et les deux étriers auxquels le driver se cale.</summary>
        public void Accrocher(Transform repere, Transform etrierGauche, Transform etrierDroit)
        {
            _repere = repere;
            _etrierGauche = etrierGauche;
            _etrierDroit = etrierDroit;
        }

        /// <param name="decalage">décale la pose d'un driver à l'autre, pour qu'ils ne bougent pas
        /// tous en même temps</param>
        /// <param name="tenue">la livrée du driver : motif de la casaque et figure de la toque.
        /// 0 : la couleur unie</param>
        public void Initialiser(Color couleurCasaque, Color couleurCasque, float decalage, int tenue = 0)
        {
            _bloc ??= new MaterialPropertyBlock();

            Teindre(casaque, couleurCasaque);
            Teindre(casque, couleurCasque);
            if (tenue != 0) Motifs(couleurCasaque, couleurCasque, Tenue.Deballer(tenue));
            if (animateur == null) return;

            if (!Application.isPlaying)
            {
                // L'éditeur ne fait pas jouer les états d'un Animator : on évalue le clip soi-même,
                // à l'instant voulu.
                _tEdition = Mathf.Repeat(decalage, 1f) * (conduite != null ? conduite.length : 1f);
                PoserEnEdition(conduite, _tEdition);
                CorrigerPosture();
                return;
            }

            // Les deux premières secondes, la pose est calculée même hors champ, le temps que tout
            // se mette en place ; ensuite, hors champ, les os ne bougent plus (voir Animer).
            animateur.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Countdown in seconds, spent in Animer. When it reaches zero, culling switches to
            // CullUpdateTransforms.
            _economieDans = 2f;
            animateur.Rebind();
            // The offset is used as normalized time in the state, so riders built together start
            // at different phases.
            animateur.Play(EtatConduite, 0, Mathf.Repeat(decalage, 1f));
            // A zero-time update applies the pose at once, before the first frame is drawn.
            animateur.Update(0f);
        }

        /// <summary>
        /// La livrée pour de vrai, pas seulement la teinte : un motif sur la casaque, une figure
        /// sur la toque. La toque reçoit le haut et la droite du driver dans son propre repère,
        /// pour orienter sa figure.
        /// </summary>
        void Motifs(Color couleurCasaque, Color couleurCasque, Tenue tenue)
        {
            if (tenue.MotifCasaque > 0)
            {
                var second = MotifsTenue.SecondeCouleur(couleurCasaque, tenue.Casaque2);
                foreach (var r in casaque)
                    Texturer(r, 0, MotifsTenue.Casaque(r, animateur, couleurCasaque, second,
                        tenue.MotifCasaque));
            }
            if (tenue.MotifToque > 0)
            {
                var second = MotifsTenue.SecondeCouleur(couleurCasque, tenue.Toque2);
                foreach (var r in casque)
                {
                    if (r == null) continue;
                    // la figure se peint sur le matériau du casque ; à défaut, sur le premier
                    int index = 0;
                    var materiaux = r.sharedMaterials;
                    for (int i = 0; i < materiaux.Length; i++)
                        if (materiaux[i] != null && materiaux[i].name.StartsWith("Driver Casque")) { index = i; break; }
                    var haut = r.transform.InverseTransformDirection(transform.up);
                    var droite = r.transform.InverseTransformDirection(transform.right);
                    Texturer(r, index, MotifsTenue.Toque(r, index, haut, droite, couleurCasque,
                        second, tenue.MotifToque));
                }
            }
        }

        void Texturer(Renderer r, int index, Texture2D texture)
        {
            if (r == null || texture == null) return;
            // Clears any whole-renderer block first, so an earlier colour block does not tint the
            // patterned material on top of the per-material texture.
            r.SetPropertyBlock(null);
            _bloc.Clear();
            _bloc.SetTexture("_BaseMap", texture);
            _bloc.SetColor("_BaseColor", Color.white);
            r.SetPropertyBlock(_bloc, index);
            _bloc.Clear();
        }

        void Teindre(Renderer[] renderers, Color couleur)
        {
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // On garde les autres propriétés déjà posées sur le rendu
                r.GetPropertyBlock(_bloc);
                _bloc.SetColor("_BaseColor", couleur);
                r.SetPropertyBlock(_bloc);
                _bloc.Clear();
            }
        }

        /// <param name="dtEdition">le temps écoulé depuis la dernière fois, en édition —
        /// l'éditeur n'avance pas tout seul</param>
        public void Animer(bool attaque, double vitesse, float dtEdition)
        {
            _vitesse = (float)vitesse;
            if (animateur == null) return;

            if (!Application.isPlaying)
            {
                // En édition, on pose la pose soi-même.
                _fouet = attaque;
                _tEdition += dtEdition;
                PoserEnEdition(conduite, _tEdition);
                CorrigerPosture();
                return;
            }

            // Passé le délai, un driver hors champ ne bouge plus ses os.
            if (_economieDans > 0f && (_economieDans -= Time.deltaTime) <= 0f)
                animateur.cullingMode = AnimatorCullingMode.CullUpdateTransforms;

            _fouet = attaque;
            // À l'attaque, la pose va un peu plus vite ; sinon elle suit le train.
            animateur.speed = attaque ? 1.1f : Mathf.Clamp((float)vitesse / 12f, 0.5f, 1.3f);
        }

        void LateUpdate()
        {
            // La posture se corrige par-dessus la pose animée, seulement si le driver est vu.
            if (Application.isPlaying && Vu()) CorrigerPosture();
        }

        bool Vu()
        {
            // Visible si un maillage de la casaque ou du casque l'est.
            bool mesure = false;
            foreach (var r in casaque)
            {
                if (r == null) continue;
                mesure = true;
                if (r.isVisible) return true;
            }
            foreach (var r in casque)
            {
                if (r == null) continue;
                mesure = true;
                if (r.isVisible) return true;
            }
            // With no mesh to test, the rider counts as seen, so posture correction still runs.
            return !mesure; // sans maillage pour en juger : on corrige quand même
        }

        /// <summary>Recale le buste au repère et les pieds sur les étriers, par-dessus la pose de conduite.</summary>
        public void CorrigerPosture()
        {
            ChercherOs();
            if (!_osPrets || _repere == null) return;

            var haut = _repere.up;
            var avant = _repere.forward;
            var droite = _repere.right;

            // 1) Le buste : redressé à l'inclinaison voulue
            float k = Application.isPlaying ? 1f - Mathf.Exp(-Time.deltaTime * 6f) : 1f;
            _penche = Mathf.Lerp(_penche, _fouet ? 1f : 0f, k);

            float penche = inclinaisonBuste + _penche * 15f;   // à l'attaque, il se penche en avant
            var aTete = _tete.position - _hanches.position;
            var aTetePlan = Vector3.ProjectOnPlane(aTete, droite);
            if (aTetePlan.sqrMagnitude > 1e-4f)
            {
                // Measures the current lean in the sagittal plane, around the seat's right axis,
                // so only the error is applied and the animated pose keeps the rest.
                float actuelle = Vector3.SignedAngle(haut, aTetePlan, droite);
                float delta = penche - actuelle;
                // La rotation se partage entre la colonne et la poitrine
                if (_poitrine != null)
                {
                    // Splitting the correction between spine and chest bends the back over two
                    // joints rather than kinking it at one.
                    _colonne.rotation = Quaternion.AngleAxis(delta * 0.5f, droite) * _colonne.rotation;
                    _poitrine.rotation = Quaternion.AngleAxis(delta * 0.5f, droite) * _poitrine.rotation;
                }
                else _colonne.rotation = Quaternion.AngleAxis(delta, droite) * _colonne.rotation;
            }

            // 2) Les pieds dans les étriers
            for (int s = 0; s < 2; s++)
            {
                var etrier = s == 0 ? _etrierGauche : _etrierDroit;
                if (etrier == null) continue;
                int cote = s == 0 ? -1 : 1;
                // Foot offsets are in the seat's axes, not the rider's, so the heel follows the
                // sulky.
                var cible = etrier.position + droite * decalagePied.x + haut * decalagePied.y + avant * decalagePied.z;
                var genou = haut + droite * (0.25f * cote); // le genou part vers le haut et vers l'extérieur
                DeuxSegments(_cuisse[s], _jambe[s], _pied[s], cible, genou);
            }

            // 3) Les mains tiennent les rênes : on lisse la consigne, puis on les pose devant le
            // buste, bras avancés.
            float m = Application.isPlaying ? 1f - Mathf.Exp(-Time.deltaTime * 10f) : 1f;
            _direction = Mathf.Lerp(_direction, _dirVoulue, m);
            _retenue = Mathf.Lerp(_retenue, _retenueVoulue, m);
            _rendue = Mathf.Lerp(_rendue, _rendueVoulue, m);
            var hanche = transform.TransformPoint(bassin);
            if (_brasPrets)
            for (int s = 0; s < 2; s++)
            {
                int cote = s == 0 ? -1 : 1;
                // Chaque main tire selon la retenue ou le côté où l'on tourne : elle s'écarte, monte
                // et revient vers le buste. La longe rendue l'avance et l'abaisse.
                float tire = Mathf.Max(_retenue, Mathf.Clamp01(cote * _direction));
                // The hand opposite the turn gives up to 0.4 of slack even without rendue, so it
                // moves forward while the other pulls.
                float longe = Mathf.Max(_rendue, Mathf.Clamp01(-cote * _direction) * 0.4f);
                // Worked case at rest (tire, longe and _penche all 0): each hand sits 0.17 to the
                // side, 0.33 up and 0.48 forward of the pelvis. Full pull moves it out to 0.22, up
                // to 0.38 and back to 0.31.
                var cible = hanche + droite * ((tenueDesMains.x + 0.05f * tire) * cote)
                                   + haut * (tenueDesMains.y + 0.05f * tire - 0.03f * longe - 0.04f * _penche)
                                   + avant * (tenueDesMains.z - 0.17f * tire + 0.12f * longe + 0.1f * _penche);
                // Elbow hint: outward, down and slightly back, so the elbows drop and open instead
                // of flipping up.
                DeuxSegments(_bras[s], _avantBras[s], _main[s], cible, droite * (0.7f * cote) - haut * 0.5f - avant * 0.1f);
            }
            PoserCravache(haut, avant, droite);
        }

        /// <summary>
        /// Le geste de la cravache, de 0 (repos) à 1 (frappe) : une frappe brève toutes les 1,6 s,
        /// décalée d'un driver à l'autre, puis le retour et le repos.
        /// </summary>
        float SignalDeCravache()
        {
            const float Periode = 1.6f, Geste = 0.14f, Repos = 0.5f;
            // A per-instance phase in [0, 1.6) staggers strikes between riders sharing the same
            // clock.
            float t = Mathf.Repeat((Application.isPlaying ? Time.time : _tEdition)
                + Mathf.Repeat(GetInstanceID() * 0.137f, Periode), Periode);
            // Of each 1.6 s cycle, 0 to 0.14 s is the strike, 0.14 to 0.5 s the return, and the
            // remaining 1.1 s is rest.
            if (t < Geste) return Mathf.SmoothStep(0f, 1f, t / Geste);
            if (t < Repos) return Mathf.SmoothStep(1f, 0f, (t - Geste) / (Repos - Geste));
            return 0f;
        }

        /// <summary>
        /// La cravache se pose à la main, tronçon par tronçon : chacun plie un peu plus que le
        /// précédent et ondule avec le train. Les maillages restent les mêmes, seuls les tronçons bougent.
        /// </summary>
        void PoserCravache(Vector3 haut, Vector3 avant, Vector3 droite)
        {
            // The whip hangs from the right hand, so without arm bones nothing is built or posed.
            if (!_brasPrets || _main[1] == null) return;
            if (_cravache == null) CreerCravache();
            if (_cravache == null) return;

            // Le repos et la frappe : le jockey la tient basse, vers l'arrière ; le driver la dresse,
            // puis la porte vers l'avant.
            Vector3 repos, plein;
            if (jockey)
            {
                repos = (-avant * 0.3f - haut * 0.9f + droite * 0.28f).normalized;
                plein = (-avant * 0.62f - haut * 0.7f + droite * 0.3f).normalized;
            }
            else
            {
                repos = (haut * 0.74f - avant * 0.64f + droite * 0.16f).normalized;
                plein = (haut * 0.8f + avant * 0.58f + droite * 0.06f).normalized;
            }
            var point = _fouet ? Vector3.Slerp(repos, plein, SignalDeCravache()) : repos;

            // L'ondulation grandit avec la vitesse.
            float ech = Mathf.Max(0.001f, transform.lossyScale.y);
            float temps = (Application.isPlaying ? Time.time : _tEdition)
                + Mathf.Repeat(GetInstanceID() * 0.071f, 3f);
            // Wave amplitude in degrees: 0.7 when standing and 3.3 from speed 13 up.
            float ampli = 0.7f + 2.6f * Mathf.Clamp01(_vitesse / 13f);

            var origine = _main[1].position;
            var dir = point;
            for (int i = 0; i < _troncons.Length; i++)
            {
                if (i > 0)
                {
                    // Bend builds from segment to segment. Each adds its static flex plus a wave
                    // whose phase lags with index, so the ripple travels toward the tip.
                    float fl = _flexions[i] + ampli * (0.4f + 0.2f * i) * Mathf.Sin(temps * 14.5f - i * 0.8f);
                    // Bending always pulls toward world down, so the whip droops under gravity
                    // whatever the rider's orientation.
                    dir = Vector3.RotateTowards(dir, Vector3.down, fl * Mathf.Deg2Rad, 0f);
                }
                var t = _troncons[i];
                t.SetPositionAndRotation(origine, Quaternion.FromToRotation(Vector3.up, dir));
                // Dividing by the parent's vertical scale keeps the whip's world size when the
                // rider is scaled. The floor of 0.001 avoids dividing by zero.
                t.localScale = Vector3.one / ech;   // les maillages sont en unités du monde : on les rend insensibles à l'échelle
                // Each segment starts where the previous one ends, along the previous direction.
                origine += dir * _avances[i];
            }
        }

        /// <summary>
        /// Piecewise-linear radius along the profile, held at the end values outside its range. The
        /// 1e-4 floor guards against two rows at the same height.
        /// </summary>
        static float Rayon(float[][] profil, float h)
        {
            if (h <= profil[0][0]) return profil[0][1];
            for (int i = 1; i < profil.Length; i++)
            {
                if (h <= profil[i][0])
                    return Mathf.Lerp(profil[i - 1][1], profil[i][1],
                        (h - profil[i - 1][0]) / Mathf.Max(1e-4f, profil[i][0] - profil[i - 1][0]));
            }
            return profil[profil.Length - 1][1];
        }

        static Mesh Troncon(float[][] profil, float debut, float fin, float origine, bool claquette)
        {
            const int Cotes = 8;
            var coupes = new System.Collections.Generic.List<float> { debut };
            // Profile breakpoints strictly inside the segment are added as extra rings, so radius
            // steps such as the ferrule are kept. The margin avoids a ring that duplicates an end.
            foreach (var p in profil) if (p[0] > debut + 1e-4f && p[0] < fin - 1e-4f) coupes.Add(p[0]);
            coupes.Add(fin);

            var vertices = new System.Collections.Generic.List<Vector3>();
            var normales = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();

            foreach (var h in coupes)
            {
                float r = Rayon(profil, h);
                // Cotes + 1 vertices per ring. The seam vertex is repeated so the ring closes
                // without sharing indices across the wrap.
                for (int s = 0; s <= Cotes; s++)
                {
                    float a = s * Mathf.PI * 2f / Cotes;
                    var radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Heights are made relative to origine, so each segment's pivot is its own
                    // start. For the first segment origine is 0 while its first cut is negative,
                    // so the grip extends behind the hand.
                    vertices.Add(radial * r + Vector3.up * (h - origine));
                    normales.Add(radial);
                }
            }
            for (int c = 0; c + 1 < coupes.Count; c++)
                for (int s = 0; s < Cotes; s++)
                {
                    // Les deux faces de chaque quadrilatère : le tube se voit de dedans comme de dehors.
                    int a = c * (Cotes + 1) + s;
                    int b = a + 1, d = a + Cotes + 1, e = d + 1;
                    triangles.Add(a); triangles.Add(d); triangles.Add(b);
                    triangles.Add(b); triangles.Add(d); triangles.Add(e);
                    triangles.Add(a); triangles.Add(b); triangles.Add(d);
                    triangles.Add(b); triangles.Add(e); triangles.Add(d);
                }

            if (claquette)
            {
                // La claquette au bout : une lamelle plate, visible des deux côtés.
                var bout = Vector3.up * (fin - origine);
                // Half-sizes of the flat tip: 2.5 cm wide, 18 cm long and 5.6 mm thick, placed
                // just past the segment end.
                var demi = new Vector3(0.0125f, 0.09f, 0.0028f);
                var centre = bout + Vector3.up * demi.y;
                int debSommets = vertices.Count;
                for (int s = 0; s < 8; s++)
                {
                    // The three low bits of s select the sign on x, y and z, giving the eight
                    // corners of a box.
                    vertices.Add(centre + new Vector3(
                        (s & 1) == 0 ? -demi.x : demi.x,
                        (s & 2) == 0 ? -demi.y : demi.y,
                        (s & 4) == 0 ? -demi.z : demi.z));
                    normales.Add(new Vector3(0f, 0f, (s & 4) == 0 ? -1f : 1f));
                }
                var faces = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
                    2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
                foreach (var f in faces) triangles.Add(debSommets + f);
                // The same faces again in reverse winding, so the tip shows from both sides even
                // with back-face culling.
                for (int i = faces.Length - 1; i >= 0; i--) triangles.Add(debSommets + faces[i]);
            }

            var mesh = new Mesh { name = "Tronçon de cravache" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normales);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        void CreerCravache()
        {
            var racine = new GameObject("Cravache").transform;
            racine.SetParent(transform, false);
            // Borrows the helmet's material, or failing that the jacket's, so the whip uses the
            // same shader. A null slot in casaque leaves the default material.
            var cuir = casque != null && casque.Length > 0 && casque[0] != null ? casque[0]
                     : casaque != null && casaque.Length > 0 ? casaque[0] : null;
            var profil = jockey ? ProfilJockey : ProfilAttele;
            var coupes = jockey ? CoupesJockey : CoupesAttele;
            _flexions = jockey ? FlexionsJockey : FlexionsAttele;
            // One segment per gap between cuts.
            int nb = coupes.Length - 1;
            _troncons = new Transform[nb];
            _avances = new float[nb];
            _bloc ??= new MaterialPropertyBlock();
            for (int i = 0; i < nb; i++)
            {
                // Only the first segment is offset, so the hand holds it at the cut rather than at
                // its butt end.
                float debut = i == 0 ? 0f : coupes[i]; // le premier tronçon part de la main : la poignée dépasse derrière
                var go = new GameObject("Cravache " + (i + 1), typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(racine, false);
                // Meshes are cached in static arrays per whip kind and shared by every rider. The
                // array size comes from the first build, which holds because the cut table of each
                // kind is fixed.
                var maillages = jockey ? _maillagesJockey ??= new Mesh[nb] : _maillagesAttele ??= new Mesh[nb];
                if (maillages[i] == null)
                    maillages[i] = Troncon(profil, coupes[i], coupes[i + 1], debut, jockey && i == nb - 1);
                go.GetComponent<MeshFilter>().sharedMesh = maillages[i];
                var rendu = go.GetComponent<MeshRenderer>();
                // The whip casts no shadow.
                rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (cuir != null) rendu.sharedMaterial = cuir.sharedMaterial;
                _bloc.Clear();
                // The first segment, the grip, is slightly lighter than the shaft.
                _bloc.SetColor("_BaseColor", i == 0
                    ? new Color(0.09f, 0.075f, 0.065f)
                    : new Color(0.035f, 0.032f, 0.03f));
                rendu.SetPropertyBlock(_bloc);
                _troncons[i] = go.transform;
                // Distance to the next segment's start. For the first segment it is measured from
                // 0, so the grip behind the hand adds no length.
                _avances[i] = coupes[i + 1] - debut;
            }
            _bloc.Clear();
            _cravache = racine;
        }

        /// <summary>Deux segments en IK analytique : la main arrive en cible, coude suivant l'indice.</summary>
        static void DeuxSegments(Transform racine, Transform milieu, Transform bout, Vector3 cible, Vector3 indice)
        {
            float l1 = Vector3.Distance(racine.position, milieu.position);
            float l2 = Vector3.Distance(milieu.position, bout.position);
            var v = cible - racine.position;
            // Reach is held just under full extension, so the law of cosines stays defined and the
            // joint never locks straight. The 0.05 floor keeps d away from zero.
            float d = Mathf.Clamp(v.magnitude, 0.05f, (l1 + l2) * 0.995f);
            var u = v.normalized;
            var p = Vector3.ProjectOnPlane(indice, u);
            // A hint parallel to the target, or a zero-length bone, leaves no bend plane, so the
            // pose is left as animated.
            if (p.sqrMagnitude < 1e-6f || l1 < 1e-4f || l2 < 1e-4f) return;
            p.Normalize();

            // Law of cosines gives the cosine of the root angle. Clamping absorbs rounding just
            // outside [-1, 1].
            float x = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
            var coude = racine.position + u * (l1 * x) + p * (l1 * Mathf.Sqrt(1f - x * x));

            // On tourne chaque segment vers sa place
            racine.rotation = Quaternion.FromToRotation(milieu.position - racine.position, coude - racine.position) * racine.rotation;
            var poignetCible = racine.position + u * d;
            milieu.rotation = Quaternion.FromToRotation(bout.position - milieu.position, poignetCible - milieu.position) * milieu.rotation;
        }

        void ChercherOs()
        {
            // Bones are looked up only once. If the first look-up fails, or the rig is not
            // humanoid, the rider is never corrected.
            if (_osCherches || animateur == null) return;
            _osCherches = true;
            if (!animateur.isHuman) return;
            _hanches = animateur.GetBoneTransform(HumanBodyBones.Hips);
            _colonne = animateur.GetBoneTransform(HumanBodyBones.Spine);
            _poitrine = animateur.GetBoneTransform(HumanBodyBones.Chest);
            _tete = animateur.GetBoneTransform(HumanBodyBones.Head);
            _cuisse[0] = animateur.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            _jambe[0] = animateur.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            _pied[0] = animateur.GetBoneTransform(HumanBodyBones.LeftFoot);
            _cuisse[1] = animateur.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            _jambe[1] = animateur.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            _pied[1] = animateur.GetBoneTransform(HumanBodyBones.RightFoot);
            _bras[0] = animateur.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _avantBras[0] = animateur.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _main[0] = animateur.GetBoneTransform(HumanBodyBones.LeftHand);
            _bras[1] = animateur.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _avantBras[1] = animateur.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _main[1] = animateur.GetBoneTransform(HumanBodyBones.RightHand);
            // Chest is optional, because the torso correction falls back to the spine alone. Legs
            // and head are required.
            _osPrets = _hanches && _colonne && _tete && _cuisse[0] && _jambe[0]
                && _pied[0] && _cuisse[1] && _jambe[1] && _pied[1];
            // Arms are tracked apart from the legs, so a rig without arms still gets its torso and
            // feet placed.
            _brasPrets = _bras[0] && _avantBras[0] && _main[0] && _bras[1] && _avantBras[1] && _main[1];
        }

        void PoserEnEdition(AnimationClip clip, float temps)
        {
            if (clip == null) return;
            // En édition, la pose se calcule toujours, même hors champ.
            animateur.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Rebinding before each evaluation keeps the sampled pose from stacking on the last
            // posture correction.
            animateur.Rebind(); // os remis à leur pose neutre avant d'évaluer
            // A graph is built and destroyed on every call, so none is left alive in edit mode.
            var graphe = UnityEngine.Playables.PlayableGraph.Create("Driver (édition)");
            var sortie = UnityEngine.Animations.AnimationPlayableOutput.Create(graphe, "Pose", animateur);
            var lecteur = UnityEngine.Animations.AnimationClipPlayable.Create(graphe, clip);
            sortie.SetSourcePlayable(lecteur);
            // Time is wrapped to the clip length, so the edit-mode clock loops the pose.
            lecteur.SetTime(Mathf.Repeat(temps, clip.length));
            graphe.Evaluate();
            graphe.Destroy();
        }
    }

    /// <summary>
    /// La fenêtre du jeu : orientation, écran tactile et échelle de l'interface.
    /// </summary>
    public static class Ecran
    {
        /// <summary>S'impose à la détection (écran tactile ou plateforme mobile) quand il est posé :
        /// pour l'essayer au bureau.</summary>
        public static bool? ForceTactile;

        /// <summary>
        /// Width over height. For reference, 16:9 is about 1.78 and stays below this threshold.
        /// </summary>
        const float TresLarge = 1.95f; // au-delà, l'écran est très large
        public static bool? Force;    // posé à l'avance : maquettes en portrait, essais au bureau

        public static bool Portrait
        {
            get
            {
                // An override wins over the real screen.
                if (Force != null) return Force.Value;
                return Screen.height > Screen.width;
            }
        }

        public static bool Tactile
        {
            get
            {
                if (ForceTactile != null) return ForceTactile.Value;
                return Application.isMobilePlatform || UnityEngine.InputSystem.Touchscreen.current != null;
            }
        }

        /// <summary>Portrait ou paysage, simple ou large. Sur tactile, la résolution de référence
        /// suit le facteur d'agrandissement.</summary>
        /// <param name="agrandissement">facteur propre à l'écran, borné de 0,6 à 1,4 ; ignoré hors
        /// tactile. 1 : tel quel.</param>
        public static void Adapter(CanvasScaler echelle, bool portrait, float agrandissement = 1f)
        {
            if (echelle == null) return;
            // Example: a zoom of 1.2 in landscape gives a reference resolution of 2304×1296, which
            // draws the interface smaller. Zoom is ignored off touch screens.
            float zoom = Tactile ? Mathf.Clamp(agrandissement, 0.6f, 1.4f) : 1f;
            echelle.referenceResolution = (portrait ? new Vector2(1080f, 1920f) : new Vector2(1920f, 1080f)) * zoom;
            // Portrait : on s'aligne sur la largeur ; paysage très large : sur la hauteur ; sinon, à mi-chemin.
            float ratio = Screen.height > 0 ? (float)Screen.width / Screen.height : 1.78f;
            // 0 matches width and 1 matches height.
            echelle.matchWidthOrHeight = portrait ? 0f : (ratio > TresLarge ? 1f : 0.5f);
        }
    }

    /// <summary>Applique <see cref="Ecran.Adapter"/> dès que l'orientation du périphérique change.</summary>
    public sealed class EchelleSelonEcran : MonoBehaviour
    {
        CanvasScaler _echelle;
        /// <summary>
        /// Starts null, so the first Update always applies the scaling.
        /// </summary>
        bool? _portrait;

        void Awake() => _echelle = GetComponent<CanvasScaler>();

        void Update()
        {
            bool portrait = Ecran.Portrait;
            if (_portrait == portrait) return;
            _portrait = portrait;
            // The zoom is left at its default of 1 here.
            Ecran.Adapter(_echelle, portrait);
        }
    }
}
