using UnityEngine;

namespace LanmeRex.Jeu
{
    /// <summary>Cheval du monde 3D — le même modèle pour le spectateur, le train et la vedette.</summary>
    public sealed class ChevalProvisoire : MonoBehaviour
    {
        private readonly Transform[] _hanches = new Transform[4];
        private readonly Transform[] _genoux = new Transform[4];
        private readonly Transform[] _roues = new Transform[2];
        private readonly Transform[] _renes = new Transform[8];
        private Transform _corps, _encolure, _driver;
        private Vector3 _driverRepos;              // position du driver au sulky, au repos
        private MaterialPropertyBlock _bloc;
        private ChevalAnime _anime;                 // le modèle 3D, si l'atelier en a un
        private SulkyVisuel _sulky;
        private DriverAnime _pilote;
        private float _direction, _retenue, _rendue;   // la conduite du driver, pour les rênes
        private bool _teteMasquee;

        private Transform _attelage;                // le bloc sulky + driver
        private Vector3 _essieu;                    // l'essieu du sulky, traîné derrière le cheval
        private Vector3 _posPrecedente;             // pour deviner le cap sans lire celui de la piste
        private bool _suivi;
        private const float EssieuZ = -2.3f;        // l'essieu reste à 2,3 m derrière le point de piste
        private const float AttacheZ = 0.4f;        // le point d'attache est juste devant lui
        private const float EcartMaxi = 35f;        // au plus, l'axe du cheval s'écarte de la piste

        /// <summary>La tête du driver, pour y accrocher le casque.</summary>
        public Transform TeteDriver => _pilote == null ? null : _pilote.Tete;
        /// <summary>Le pilote 3D (casque, main, mors) — null pour le gabarit provisoire.</summary>
        public DriverAnime Pilote => _pilote;
        /// <summary>La main gauche du pilote — pour ranger une commande dans sa manchette.</summary>
        public Transform MainGauche => _pilote == null ? null : _pilote.mainGauche;

        /// <summary>Le driver donne de la voix : tension de droite et de gauche des rênes (0..1).</summary>
        public void Mener(float direction, float retenue, float rendue)
        {
            _direction = direction;
            _retenue = retenue;
            _rendue = rendue;
            if (_pilote != null) _pilote.Mener(direction, retenue, rendue);
        }

        /// <summary>Le casque du driver n'est plus rendu, seule son ombre reste.</summary>
        public void MasquerTete(bool masquer)
        {
            // Re-applying the current state, or having no pilot, changes nothing.
            if (_pilote == null || masquer == _teteMasquee) return;
            _teteMasquee = masquer;
            foreach (var r in _pilote.casque)
                if (r != null) r.shadowCastingMode = masquer
                    ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                    : UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>Le repère de confort du spectateur : l'attelage s'il y en a un, le cheval sinon.</summary>
        public Transform Repere => _attelage != null ? _attelage : transform;

        /// <summary>Le dossard du cheval, sur sa croupe — pour le gros plan.</summary>
        public void Numeroter(int numero)
        {
            if (_anime != null) _anime.Numeroter(numero);
        }

        /// <summary>La poussière que les sabots ramènent sur la piste — un nuage rasant, derrière, qui
        /// grandit et se dissout en traînant. Toujours, pas seulement près du poteau : le sable se soulève
        /// sous les sabots tout le long du parcours.</summary>
        private void Poudroyer()
        {
            // Quality levels 2 and above get no dust system at all.
            if (QualiteAdaptative.Niveau >= 2) return;   // pas de poussière aux niveaux de qualité réduits
            var go = new GameObject("Poussière");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.12f, -0.9f);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first, because Unity only allows main.duration to
            // be changed while a particle system is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);     // elle traîne, elle ne vole pas
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.20f, 0.19f, 0.18f, 0.24f);          // une buée de sable, pas un nuage
            // World simulation space leaves the particles behind where they were emitted, so they
            // form a trail instead of moving with the horse.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.015f);   // elle est plus légère que l'air
            main.maxParticles = 45;

            var emission = ps.emission;
            emission.rateOverTime = 0f;                                 // pas d'un en l'air : sur la piste
            // Emission is per metre travelled in world space, about 1.1 particles per metre, so a
            // standing horse raises no dust.
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(1.1f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;   // un rideau large derrière le sulky
            shape.scale = new Vector3(0.8f, 0.05f, 0.5f);

            var growth = ps.sizeOverLifetime;
            growth.enabled = true;
            growth.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));  // elle enfle en se dissolvant

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            fade.color = grad;

            var rendu = go.GetComponent<ParticleSystemRenderer>();
            rendu.sharedMaterial = Poussiere;
            rendu.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendu.receiveShadows = false;
            ps.Play();
        }

        /// <summary>Le material de la poussière — le premier qui fabrique un cheval l'apporte.</summary>
        public static Material Poussiere;

        /// <summary>Un cheval vu de près, attelé ou en sulky — un modèle si l'atelier en a un, des formes
        /// sinon. <paramref name="casaque"/> et <paramref name="toque"/> habillent le driver ; les
        /// couleurs de la robe ne servent que pour le gabarit à formes.</summary>
        public static ChevalProvisoire Fabriquer(Transform parent, string nom,
            Material mat, Color robe, Color casaque, Color toque, bool attele,
            GameObject modele = null, int indexRobe = 0, float decalage = 0f,
            GameObject sulky = null, GameObject driver = null, GameObject jockey = null,
            int tenue = 0)
        {
            var go = new GameObject(nom);
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<ChevalProvisoire>();
            // _tenue must be set before Construire, which reads it for the harness, the sulky
            // colour and the driver.
            c._tenue = tenue;               // avant Construire, qui habille le cheval et le driver avec
            c.Construire(mat, robe, casaque, toque, attele, modele, indexRobe, decalage, sulky, driver, jockey);
            return c;
        }

        /// <summary>La tenue du driver, fixée au montage.</summary>
        private int _tenue;

        /// <summary>Le cheval est au départ ou sur la piste : son équipement d'écurie tombe, une fois.</summary>
        public void Deboucher()
        {
            if (_debouche) return;
            _debouche = true;
            EquipementCheval.Deboucher(transform);
        }
        private bool _debouche;
        private bool _monte;                  // un jockey sur le dos, les mains sur l'encolure

        private void Construire(Material mat, Color robe, Color casaque, Color toque, bool attele,
            GameObject modele, int indexRobe, float decalage,
            GameObject sulky, GameObject driver, GameObject jockey)
        {
            _bloc = new MaterialPropertyBlock();
            // Dust is created only once some caller has supplied the shared Poussiere material.
            if (Poussiere != null) Poudroyer();

            if (modele != null)
            {
                var m = Object.Instantiate(modele, transform, false);
                m.name = "Cheval";
                _anime = m.GetComponent<ChevalAnime>();
                if (_anime != null) _anime.Initialiser(indexRobe, decalage);
                if (_tenue != 0)   // son harnais aux couleurs de sa tenue
                    EquipementCheval.Equiper(m.transform, mat, Simulation.Tenue.Deballer(_tenue));
            }
            else
            {
                ConstruireFormes(mat, robe, casaque);
            }

            // Non attelé : un jockey en selle s'il y en a un, et pas de sulky.
            if (!attele)
            {
                if (jockey != null) MettreEnSelle(jockey, mat, casaque, toque, decalage);
                return;
            }

            _attelage = new GameObject("Attelage").transform;
            _attelage.SetParent(transform, false);
            // Attelage starts at the axle offset. Poser moves it in world space from the first
            // frame on.
            _attelage.localPosition = new Vector3(0f, 0f, EssieuZ);

            var siegeY = new Vector3(0f, 0.86f, 0f);
            if (sulky != null)
            {
                var s = Object.Instantiate(sulky, _attelage, false);
                s.name = "Sulky";
                _sulky = s.GetComponent<SulkyVisuel>();
                if (_sulky != null)
                {
                    var coul = Simulation.Tenue.Deballer(_tenue).Sulky;
                    // A Sulky colour of 0 or less means no set colour, and the casaque colour is
                    // used instead.
                    _sulky.Initialiser(coul > 0 ? CouleursDriver.Couleur(coul) : casaque);
                    // The modelled seat position, when present, replaces the default 0.86 m seat
                    // height used to place the driver.
                    if (_sulky.siege != null) siegeY = _sulky.siege.localPosition;
                }
            }
            else ConstruireSulkySimple(mat, casaque);

            if (driver != null)
            {
                var d = Object.Instantiate(driver, _attelage, false);
                d.name = "Driver";
                _pilote = d.GetComponent<DriverAnime>();
                // The pelvis offset is subtracted so that the driver's pelvis, not the root of the
                // prefab, sits on the seat.
                d.transform.localPosition = siegeY - (_pilote != null ? _pilote.bassin : Vector3.zero);
                if (_pilote != null)
                {
                    _pilote.Accrocher(_attelage, _sulky != null ? _sulky.etrierGauche : null,
                                      _sulky != null ? _sulky.etrierDroit : null);
                    _pilote.Initialiser(casaque, toque, decalage, _tenue);
                }
            }
            else ConstruireDriverSimple(mat, casaque, toque);

            // Eight segments: four per side, stored at indices 4*g to 4*g+3, running hand, sag
            // point, croup, ring, bit.
            for (int i = 0; i < _renes.Length; i++)
            {
                var r = Forme(PrimitiveType.Cube, transform, "Rêne",
                              Vector3.zero, Vector3.zero, new Vector3(0.022f, 0.007f, 1f), mat, Cuir);
                r.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renes[i] = r.transform;
            }
            TendreRenes();
        }

        /// <summary>Un jockey sur le dos : assis entre les anneaux du modèle s'il en a, à une place
        /// fixe sinon, une rêne dans chaque main.</summary>
        private void MettreEnSelle(GameObject jockey, Material mat, Color casaque, Color toque, float decalage)
        {
            _monte = true;
            // Le jockey se tient au-dessus du garrot.
            var siege = _anime != null && _anime.anneauGauche != null && _anime.anneauDroit != null
                ? transform.InverseTransformPoint((_anime.anneauGauche.position + _anime.anneauDroit.position) * 0.5f)
                    + new Vector3(0f, -0.02f, -0.12f)
                : new Vector3(0f, 1.62f, 0.05f);
            // The seat is forced onto the centre line even when the two rings are not symmetrical.
            siege.x = 0f;

            var d = Object.Instantiate(jockey, transform, false);
            d.name = "Jockey";
            _pilote = d.GetComponent<DriverAnime>();
            // The jockey flag is set before Accrocher and Initialiser are called.
            if (_pilote != null) _pilote.jockey = true;
            d.transform.localPosition = siege - (_pilote != null ? _pilote.bassin : Vector3.zero);
            if (_pilote != null)
            {
                _pilote.Accrocher(transform, null, null);
                _pilote.Initialiser(casaque, toque, decalage, _tenue);
            }

            for (int g = 0; g < 2; g++)            // une rêne par main
            {
                var r = Forme(PrimitiveType.Cube, transform, "Rêne", Vector3.zero, Vector3.zero,
                              new Vector3(0.022f, 0.007f, 1f), mat, Cuir);
                r.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // A jockey uses only the first segment of each side (indices 0 and 4). The other
                // slots stay null.
                _renes[4 * g] = r.transform;
            }
            TendreRenes();
        }

        private void ConstruireSulkySimple(Material mat, Color casaque)
        {
            for (int g = -1; g <= 1; g += 2)
                Forme(PrimitiveType.Cube, _attelage, "Brancard",
                      new Vector3(g * 0.5f, 1f, 1.55f), new Vector3(-4f, 0, 0),
                      new Vector3(0.04f, 0.04f, 3.1f), mat, Acier);
            Forme(PrimitiveType.Cube, _attelage, "Siège", new Vector3(0, 0.78f, 0),
                  Vector3.zero, new Vector3(0.5f, 0.06f, 0.4f), mat, Noir);
            Forme(PrimitiveType.Cube, _attelage, "Essieu", new Vector3(0, 0.33f, 0),
                  Vector3.zero, new Vector3(1.5f, 0.05f, 0.05f), mat, Acier);
            for (int g = 0; g < 2; g++)
            {
                var roue = new GameObject("Roue").transform;
                roue.SetParent(_attelage, false);
                roue.localPosition = new Vector3(g == 0 ? -0.75f : 0.75f, 0.33f, 0);
                Forme(PrimitiveType.Cylinder, roue, "Jante", Vector3.zero, new Vector3(0, 0, 90),
                      new Vector3(0.66f, 0.025f, 0.66f), mat, Noir);
                Forme(PrimitiveType.Cube, roue, "Repère", new Vector3(g == 0 ? -0.03f : 0.03f, 0.2f, 0),
                      Vector3.zero, new Vector3(0.02f, 0.2f, 0.06f), mat, casaque);  // un rayon en couleur: ça tourne
                _roues[g] = roue;
            }
        }

        private void ConstruireDriverSimple(Material mat, Color casaque, Color toque)
        {
            _driver = new GameObject("Driver").transform;
            _driver.SetParent(_attelage, false);
            _driverRepos = new Vector3(0, 0.84f, 0.05f);
            _driver.localPosition = _driverRepos;
            Forme(PrimitiveType.Capsule, _driver, "Buste", new Vector3(0, 0.38f, 0),
                  new Vector3(-22f, 0, 0), new Vector3(0.42f, 0.36f, 0.32f), mat, casaque);
            Forme(PrimitiveType.Sphere, _driver, "Casque", new Vector3(0, 0.8f, -0.12f),
                  Vector3.zero, Vector3.one * 0.27f, mat, toque);
            Forme(PrimitiveType.Capsule, _driver, "Jambes", new Vector3(0, 0.05f, 0.45f),
                  new Vector3(80f, 0, 0), new Vector3(0.28f, 0.4f, 0.25f), mat, Culotte);
            Forme(PrimitiveType.Capsule, _driver, "Bras", new Vector3(0, 0.45f, 0.3f),
                  new Vector3(70f, 0, 0), new Vector3(0.36f, 0.3f, 0.14f), mat, casaque);
        }

        private void ConstruireFormes(Material mat, Color robe, Color casaque)
        {
            // Canons et crins plus sombres que la robe
            Color canons = robe * 0.72f; canons.a = 1f;
            Color crins = robe * 0.45f; crins.a = 1f;

            _corps = new GameObject("Corps").transform;
            _corps.SetParent(transform, false);
            Forme(PrimitiveType.Capsule, _corps, "Tronc", new Vector3(0, 1.22f, 0), new Vector3(90, 0, 0),
                  new Vector3(0.6f, 0.82f, 0.68f), mat, robe);
            Forme(PrimitiveType.Sphere, _corps, "Croupe", new Vector3(0, 1.3f, -0.55f), Vector3.zero,
                  new Vector3(0.62f, 0.62f, 0.6f), mat, robe);
            Forme(PrimitiveType.Sphere, _corps, "Poitrail", new Vector3(0, 1.25f, 0.6f), Vector3.zero,
                  new Vector3(0.58f, 0.66f, 0.55f), mat, robe);
            Forme(PrimitiveType.Capsule, _corps, "Queue", new Vector3(0, 1.05f, -0.98f), new Vector3(-20, 0, 0),
                  new Vector3(0.1f, 0.35f, 0.1f), mat, crins);
            Forme(PrimitiveType.Cube, _corps, "Tapis", new Vector3(0, 1.55f, -0.05f), Vector3.zero,
                  new Vector3(0.5f, 0.03f, 0.46f), mat, casaque);

            _encolure = new GameObject("Encolure").transform;
            _encolure.SetParent(_corps, false);
            _encolure.localPosition = new Vector3(0, 1.45f, 0.72f);
            Forme(PrimitiveType.Capsule, _encolure, "Cou", new Vector3(0, 0.2f, 0.16f), new Vector3(35, 0, 0),
                  new Vector3(0.28f, 0.42f, 0.34f), mat, robe);
            Forme(PrimitiveType.Capsule, _encolure, "Crinière", new Vector3(0, 0.32f, 0.04f), new Vector3(35, 0, 0),
                  new Vector3(0.06f, 0.36f, 0.12f), mat, crins);
            Forme(PrimitiveType.Capsule, _encolure, "Tête", new Vector3(0, 0.43f, 0.5f), new Vector3(115, 0, 0),
                  new Vector3(0.21f, 0.3f, 0.25f), mat, robe);
            for (int g = -1; g <= 1; g += 2)
                Forme(PrimitiveType.Capsule, _encolure, "Oreille", new Vector3(g * 0.06f, 0.66f, 0.36f),
                      new Vector3(-10, 0, 0), new Vector3(0.04f, 0.07f, 0.03f), mat, robe);

            float[] ox = { -0.18f, 0.18f, -0.18f, 0.18f };
            float[] oz = { 0.6f, 0.6f, -0.62f, -0.62f };
            for (int i = 0; i < 4; i++)
            {
                bool avant = i < 2;
                var hanche = new GameObject("Jambe " + i).transform;
                hanche.SetParent(_corps, false);
                hanche.localPosition = new Vector3(ox[i], 1.1f, oz[i]);
                // La cuisse, puis le genou qui porte le canon et le sabot
                Forme(PrimitiveType.Capsule, hanche, "Haut", new Vector3(0, -0.25f, 0), Vector3.zero,
                      avant ? new Vector3(0.15f, 0.28f, 0.16f) : new Vector3(0.19f, 0.28f, 0.23f), mat, robe);
                var genou = new GameObject("Genou").transform;
                genou.SetParent(hanche, false);
                genou.localPosition = new Vector3(0, -0.52f, 0);
                Forme(PrimitiveType.Cylinder, genou, "Canon", new Vector3(0, -0.24f, 0), Vector3.zero,
                      new Vector3(0.085f, 0.24f, 0.085f), mat, canons);
                Forme(PrimitiveType.Cube, genou, "Sabot", new Vector3(0, -0.52f, 0.03f), Vector3.zero,
                      new Vector3(0.12f, 0.07f, 0.15f), mat, Noir);
                _hanches[i] = hanche;
                _genoux[i] = genou;
            }
        }

        /// <summary>Une primitive sans collider, teintée par le bloc de propriétés.</summary>
        private GameObject Forme(PrimitiveType type, Transform parent, string nom, Vector3 pos, Vector3 rot,
                                 Vector3 echelle, Material mat, Color couleur)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = nom;
            // The shapes are visual only, so their colliders are removed.
            PisteMaillage.Enlever(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = rot;
            go.transform.localScale = echelle;
            var rendu = go.GetComponent<MeshRenderer>();
            rendu.sharedMaterial = mat;
            // The block is shared by every shape, so it is cleared before each colour. Otherwise
            // properties from the previous shape would carry over.
            _bloc.Clear();
            _bloc.SetColor("_BaseColor", couleur);
            rendu.SetPropertyBlock(_bloc);
            return go;
        }

        private static readonly Color Noir = new Color(0.08f, 0.08f, 0.09f);
        private static readonly Color Acier = new Color(0.18f, 0.18f, 0.2f);
        private static readonly Color Culotte = new Color(0.92f, 0.92f, 0.9f);
        private static readonly Color Cuir = new Color(0.30f, 0.18f, 0.09f);
        // Ordre de foulée — les foulées diagonales sont en opposition de phase
        private static readonly float[] DecalageTrot = { 0f, Mathf.PI, Mathf.PI, 0f };
        private static readonly float[] DecalageGalop = { 1.3f, 1.8f, 0f, 0.5f };
        // Les points des rênes quand ni pilote ni modèle ne les donnent
        private static readonly Vector3[] MainsSimples = { new Vector3(-0.12f, 1.29f, 0.55f), new Vector3(0.12f, 1.29f, 0.55f) };
        private static readonly Vector3[] MorsSimple = { new Vector3(-0.1f, 1.8f, 1.32f), new Vector3(0.1f, 1.8f, 1.32f) };
        private static readonly Vector3[] AnneauxSimples = { new Vector3(-0.1f, 1.72f, 0.15f), new Vector3(0.1f, 1.72f, 0.15f) };
        private static readonly Vector3 CroupeSimple = new Vector3(0f, 1.68f, -0.55f);

        private Quaternion _cap = Quaternion.identity;

        /// <summary>Le cheval se pose sur la piste. Son cap suit sa vraie trace, adouci, sans s'écarter
        /// de plus de <see cref="EcartMaxi"/> degrés de l'axe de la piste, sauf s'il est libre.</summary>
        public void Poser(Vector3 pos, Quaternion orientationPiste, double phase, double vitesse,
                          bool galop, bool attaque = false, float dt = 0f, bool libre = false)
        {
            // Le cap se déduit du déplacement du cheval ; à la première pose ou après un saut,
            // il reprend celui de la piste.
            var glisse = pos - _posPrecedente; glisse.y = 0f;
            // The heading is reset to the track's heading on the first pose, when no time step is
            // given (dt <= 0), or after a jump of more than 5 m (a squared distance of 25).
            // Otherwise a teleport would swing the horse across the track.
            bool recal = !_suivi || dt <= 0f || glisse.sqrMagnitude > 25f;
            if (recal) _cap = orientationPiste;
            else
            {
                // With no horizontal movement the heading falls back to the track, or keeps its
                // current value when the horse runs free. LookRotation is never given a zero
                // vector.
                var vise = glisse.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(glisse.normalized, Vector3.up)
                    : libre ? _cap : orientationPiste;
                // When not free, the aimed heading is kept within EcartMaxi (35°) of the track
                // axis, measured from the track orientation.
                if (!libre && Quaternion.Angle(vise, orientationPiste) > EcartMaxi)
                    vise = Quaternion.RotateTowards(orientationPiste, vise, EcartMaxi);
                // Exponential smoothing that does not depend on frame rate. At dt = 1/60 the
                // factor is 1 - e^(-4/60) ≈ 0.064, so about 6% of the gap closes each frame.
                _cap = Quaternion.Slerp(_cap, vise, 1f - Mathf.Exp(-dt * 4f));
            }
            // This must be stored after the heading is computed, because the next call works out
            // the movement from it.
            _posPrecedente = pos;
            transform.SetPositionAndRotation(pos, _cap);
            // Le sulky s'attelle au cheval par derrière et traîne son essieu, comme un vrai.
            if (_attelage != null)
            {
                // 2.7 m is the gap from AttacheZ (0.4) to EssieuZ (-2.3). On a reset the axle
                // therefore lands where the Attelage child was first placed.
                const float empattement = 2.7f;
                var attache = transform.TransformPoint(new Vector3(0f, 0f, AttacheZ));
                // On a reset, the axle is laid straight behind the horse instead of being dragged
                // from a stale position.
                if (recal)
                {
                    // Première image : l'essieu par derrière, dans le sens du cheval.
                    _essieu = attache - _cap * Vector3.forward * empattement;
                }
                else
                {
                    // L'essieu est tiré vers le point d'attache, sans s'écarter de plus de 60° du cap.
                    var tire = attache - _essieu; tire.y = 0f;
                    // If the hitch point and the axle coincide, the pull falls back to the horse's
                    // forward direction so that normalizing it cannot give NaN.
                    if (tire.sqrMagnitude < 1e-6f) tire = _cap * Vector3.forward;
                    var avantCheval = _cap * Vector3.forward; avantCheval.y = 0f;
                    // The pull is limited to 60° off the horse's heading so the shafts never fold
                    // sideways in tight turns or on sudden heading changes.
                    if (avantCheval.sqrMagnitude > 1e-6f && Vector3.Angle(avantCheval, tire) > 60f)
                        tire = Vector3.RotateTowards(avantCheval.normalized, tire.normalized, 60f * Mathf.Deg2Rad, 0f);
                    // The axle is kept exactly 2.7 m from the hitch point along the pull, so it
                    // trails like a towed cart instead of following rigidly.
                    _essieu = attache - tire.normalized * empattement;
                }
                // The axle is held at the horse's height. The horizontal direction then gives a
                // level sulky.
                _essieu.y = pos.y;
                var vers = attache - _essieu; vers.y = 0f;
                _attelage.SetPositionAndRotation(_essieu, Quaternion.LookRotation(vers.normalized, Vector3.up));
            }
            // This is set only after the axle is placed, so the first call always goes through the
            // reset branch.
            _suivi = true;
            // La phase de la foulée, et l'allant qui en règle l'amplitude.
            float ph = (float)(phase * 1.35);
            float allant = Mathf.Clamp01((float)vitesse / 12f);
            // The model is stepped with a fixed 1/60 s, not with dt.
            if (_anime != null) _anime.Animer(vitesse, galop, 1f / 60f, attaque);
            else if (_corps != null) AnimerFormes(ph, allant, galop);

            // The distance is derived from the phase. With a 0.33 m wheel radius, 1 m of travel
            // gives 1/0.33 ≈ 3.03 rad ≈ 174° of wheel turn.
            double distance = phase / 0.9;
            if (_sulky != null) _sulky.Tourner(distance);
            float tour = (float)(distance / 0.33) * Mathf.Rad2Deg;       // 33 cm de roue
            for (int i = 0; i < 2; i++)
                if (_roues[i] != null) _roues[i].localEulerAngles = new Vector3(tour % 360f, 0f, 0f);

            if (_pilote != null)
                _pilote.Animer(attaque, vitesse, 1f / 60f);
            else if (_driver != null)
                _driver.localPosition = _driverRepos
                    + new Vector3(0f, Mathf.Abs(Mathf.Cos(ph)) * 0.02f, 0f);
            // The reins are redrawn after the horse, sulky and driver have moved, because they
            // read those final positions.
            TendreRenes();
        }

        private void AnimerFormes(float ph, float allant, bool galop)
        {
            if (!galop)
            {
                // Le trot — une foulée en opposition diagonale, le corps qui se lève à chaque appui
                float amp = allant * 26f;
                for (int i = 0; i < 4; i++) Jambe(i, ph + DecalageTrot[i], amp, 2.1f);
                // Using |cos| gives two body lifts per stride, one for each diagonal step.
                _corps.localPosition = new Vector3(0f,
                    Mathf.Abs(Mathf.Cos(ph)) * 0.045f * allant, 0f);
                _corps.localEulerAngles = new Vector3(Mathf.Sin(ph * 2f) * 0.8f * allant, 0f, 0f);
                _encolure.localEulerAngles = new Vector3(Mathf.Sin(ph * 2f + 0.6f) * 2.5f * allant, 0f, 0f);
                return;
            }

            float g = ph * 0.8f;                         // le galop, plus ample
            float amplitude = allant * 34f;
            for (int i = 0; i < 4; i++) Jambe(i, g + DecalageGalop[i], amplitude, 1.6f);
            // During the gallop the body rises between 0 and 0.14*allant m, always at or above its
            // rest height.
            _corps.localPosition = new Vector3(0f, (Mathf.Sin(g) * 0.5f + 0.5f) * 0.14f * allant, 0f);
            _corps.localEulerAngles = new Vector3(Mathf.Sin(g + 0.7f) * 5f * allant, 0f, 0f);
            _encolure.localEulerAngles = new Vector3(Mathf.Sin(g + 2.2f) * 9f * allant, 0f, 0f);
        }

        private void Jambe(int i, float theta, float amp, float pliage)
        {
            float av = Mathf.Sin(theta) * amp;
            // The knee bends only during the half cycle where cos(theta) < 0, the swing phase. In
            // the other half the leg stays straight.
            float lever = Mathf.Max(0f, -Mathf.Cos(theta));
            _hanches[i].localEulerAngles = new Vector3(av, 0f, 0f);
            // Rear knees fold to 75% of the front knees' fold.
            _genoux[i].localEulerAngles = new Vector3(lever * amp * (i < 2 ? pliage : pliage * 0.75f), 0f, 0f);
        }

        // La trigonométrie des guides, à l'image, coûte plus qu'elle ne rend :
        // on ne la refait que là où l'on peut voir le résultat.
        private bool Vu()
        {
            // Outside play mode, or when the model lists no renderers, the reins are always drawn
            // so they can never get stuck invisible.
            if (!Application.isPlaying || _anime == null || _anime.corps == null
                || _anime.corps.Length == 0) return true;   // dans un aperçu, on trace toujours
            foreach (var r in _anime.corps)
                if (r != null && r.isVisible) return true;
            return false;
        }

        /// <summary>Les rênes suivent les vraies positions — main, mors, paire d'anneaux — pour que la
        /// conduite se lise. La rêne se creuse d'autant plus qu'elle est moins tendue.</summary>
        private void TendreRenes()
        {
            // When no body renderer is visible, the reins keep their last pose until the horse can
            // be seen again.
            if (!Vu()) return;
            for (int g = 0; g < 2; g++)
            {
                // A null first segment means that side has no reins and is skipped.
                if (_renes[4 * g] == null) continue;
                if (_monte)
                {
                    // For a ridden horse there is one straight strap per side from hand to bit,
                    // using the fixed default points when the hand or bit is missing.
                    var main = _pilote == null ? null : (g == 0 ? _pilote.mainGauche : _pilote.mainDroite);
                    var mors = _anime == null ? null : (g == 0 ? _anime.morsGauche : _anime.morsDroit);
                    Laniere(_renes[4 * g],
                        main != null ? main.position : transform.TransformPoint(MainsSimples[g]),
                        mors != null ? mors.position : transform.TransformPoint(MorsSimple[g]));
                    continue;
                }
                // s is -1 for the left rein and +1 for the right. It signs both the steering test
                // and the side offset at the croup.
                int s = g == 0 ? -1 : 1;
                var m = _pilote == null ? null : (g == 0 ? _pilote.mainGauche : _pilote.mainDroite);
                // With a simple driver, the hand points are taken in the sulky's space so they
                // follow its swing.
                var de = m != null ? m.position
                    : _attelage != null ? _attelage.TransformPoint(MainsSimples[g]) : transform.TransformPoint(MainsSimples[g]);
                var bouche = _anime == null ? null : (g == 0 ? _anime.morsGauche : _anime.morsDroit);
                var a = bouche != null ? bouche.position : transform.TransformPoint(MorsSimple[g]);
                // Without a pilot, tension is 0.55 at rest. Full steering (direction 1) raises the
                // right rein to 1.0 and leaves the left at 0.55. Giving rein (rendue 1) takes off
                // 0.5 before the result is clamped.
                float tendu = _pilote != null ? _pilote.Tension(s)
                    : Mathf.Clamp01(0.55f + 0.45f * Mathf.Max(_retenue, Mathf.Clamp01(s * _direction)) - 0.5f * _rendue);
                var anneau = _anime == null ? null : (g == 0 ? _anime.anneauGauche : _anime.anneauDroit);
                var pointAnneau = anneau != null ? anneau.position : transform.TransformPoint(AnneauxSimples[g]);
                // La rêne passe par la croupe, décalée sur son côté, puis par l'anneau jusqu'au mors ;
                // entre la main et la croupe, elle pend selon sa tension.
                var point = _anime == null || _anime.croupe == null
                    ? transform.TransformPoint(CroupeSimple) : _anime.croupe.position;
                // The rein is shifted 7 cm toward its own side at the croup so the two reins don't
                // overlap.
                var croupe = point + transform.right * (s * 0.07f);
                float largeur = Vector3.Distance(de, croupe);
                // Sag is 8% of the span, scaled by slack. For example, 1 m at a tension of 0.55
                // drops 0.036 m at the midpoint.
                var inflexion = Vector3.Lerp(de, croupe, 0.5f) - Vector3.up * (largeur * 0.08f * (1f - tendu));
                Laniere(_renes[4 * g], de, inflexion);
                Laniere(_renes[4 * g + 1], inflexion, croupe);
                Laniere(_renes[4 * g + 2], croupe, pointAnneau);
                Laniere(_renes[4 * g + 3], pointAnneau, a);
            }
        }

        private static void Laniere(Transform laniere, Vector3 de, Vector3 a)
        {
            var corde = a - de;
            // Segments under 1 cm (a squared length of 1e-4) keep their previous pose so
            // LookRotation never gets a zero vector.
            if (corde.sqrMagnitude < 1e-4f) return;
            laniere.SetPositionAndRotation((de + a) * 0.5f, Quaternion.LookRotation(corde.normalized, Vector3.up));
            // 1 cm is added to the length so consecutive segments overlap and leave no gap at the
            // joints.
            laniere.localScale = new Vector3(0.022f, 0.007f, corde.magnitude + 0.01f);
        }
    }
}
