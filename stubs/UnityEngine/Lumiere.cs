// Tient lieu du moteur Unity (stand-in) : les lumières, l'ambiance de la scène (soleil, lumière
// ambiante, brouillard, ciel), l'éclairage global, les sondes de réflexion et les terrains.
// Rien n'est éclairé : chacun garde ce qu'on lui donne.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat }
}

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
    }

    /// <summary>L'ambiance de la scène : le soleil que la scène désigne, la lumière ambiante, le brouillard, le ciel.</summary>
    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>Il n'y a pas d'éclairage précalculé à refaire ici.</summary>
        public static void UpdateEnvironment() { }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        static int _rendus;

        /// <summary>Rien n'est rendu : rend le numéro de la demande.</summary>
        public int RenderProbe() => ++_rendus;
    }

    public sealed class Terrain : Behaviour
    {
        public float heightmapPixelError { get; set; } = 5f;

        /// <summary>Les terrains allumés des objets actifs.</summary>
        public static Terrain[] activeTerrains
        {
            get
            {
                var l = new List<Terrain>();
                foreach (Terrain t in FindObjectsByType<Terrain>(FindObjectsSortMode.None))
                    if (t.enabled) l.Add(t);
                return l.ToArray();
            }
        }
    }
}
