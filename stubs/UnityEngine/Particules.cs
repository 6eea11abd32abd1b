// Tient lieu du moteur Unity (stand-in) : les systèmes de particules, leurs modules (des vues
// qui écrivent dans le système), leur rendu, et les courbes et dégradés qu'on leur donne. Rien
// n'est simulé ni dessiné : le système garde ses réglages et les particules émises à la main.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Box }
    public enum ParticleSystemRenderMode { Billboard }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        GradientColorKey[] _couleurs = new GradientColorKey[0];
        GradientAlphaKey[] _alphas = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _couleurs = (GradientColorKey[])colorKeys.Clone();
            _alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    /// <summary>Une courbe donnée par ses points (temps, valeur).</summary>
    public sealed class AnimationCurve
    {
        readonly Vector2[] _points;
        AnimationCurve(params Vector2[] points) { _points = points; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Vector2(timeStart, valueStart), new Vector2(timeEnd, valueEnd));
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public bool applyShapeToPosition { get; set; }
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        // Les réglages des modules, gardés par le système.
        bool _boucle = true, _joueAuReveil = true, _emission = true, _forme = true, _taille, _couleur;
        float _duree = 5f;
        int _maxParticules = 1000;
        MinMaxCurve _vie = 5f, _vitesse = 5f, _tailleDepart = 1f, _rotation, _gravite, _parTemps = 10f, _parDistance, _tailleVie = 1f;
        MinMaxGradient _couleurDepart = Color.white, _couleurVie = Color.white;
        ParticleSystemSimulationSpace _espace;
        ParticleSystemShapeType _typeForme;
        Vector3 _echelleForme = Vector3.one;
        bool _joue;
        readonly List<EmitParams> _emises = new List<EmitParams>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>
        /// Play only sets a flag and nothing is simulated, so emitted particles never move, age or
        /// die, unlike Unity, where they are simulated and expire after their lifetime.
        /// </summary>
        public void Play() => _joue = true;

        /// <summary>
        /// withChildren is ignored here, unlike Unity, which also stops child particle systems when
        /// it is true. StopEmitting leaves the stored particles in the list indefinitely, whereas
        /// in Unity they play out their lifetimes and then disappear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _joue = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _emises.Clear();
        }

        /// <summary>Garde les particules émises, au plus maxParticles.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            // Each call stores the same EmitParams up to count times, capped at maxParticles.
            // Particles never expire here, so once the cap is reached, later Emit calls add
            // nothing until a StopEmittingAndClear empties the list.
            for (int i = 0; i < count && _emises.Count < _maxParticules; i++) _emises.Add(emitParams);
        }

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool loop { get => _s._boucle; set => _s._boucle = value; }
            public bool playOnAwake { get => _s._joueAuReveil; set => _s._joueAuReveil = value; }
            public float duration { get => _s._duree; set => _s._duree = value; }
            public int maxParticles { get => _s._maxParticules; set => _s._maxParticules = value; }
            public MinMaxCurve startLifetime { get => _s._vie; set => _s._vie = value; }
            public MinMaxCurve startSpeed { get => _s._vitesse; set => _s._vitesse = value; }
            public MinMaxCurve startSize { get => _s._tailleDepart; set => _s._tailleDepart = value; }
            public MinMaxCurve startRotation { get => _s._rotation; set => _s._rotation = value; }
            public MinMaxCurve gravityModifier { get => _s._gravite; set => _s._gravite = value; }
            public MinMaxGradient startColor { get => _s._couleurDepart; set => _s._couleurDepart = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._espace; set => _s._espace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emission; set => _s._emission = value; }
            public MinMaxCurve rateOverTime { get => _s._parTemps; set => _s._parTemps = value; }
            public MinMaxCurve rateOverDistance { get => _s._parDistance; set => _s._parDistance = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._forme; set => _s._forme = value; }
            public ParticleSystemShapeType shapeType { get => _s._typeForme; set => _s._typeForme = value; }
            public Vector3 scale { get => _s._echelleForme; set => _s._echelleForme = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._taille; set => _s._taille = value; }
            public MinMaxCurve size { get => _s._tailleVie; set => _s._tailleVie = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._couleur; set => _s._couleur = value; }
            public MinMaxGradient color { get => _s._couleurVie; set => _s._couleurVie = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
