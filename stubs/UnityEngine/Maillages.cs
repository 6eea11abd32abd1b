// Tient lieu du moteur Unity (stand-in) : les maillages (sommets, triangles par sous-maillage,
// normales et boîte englobante calculées pour de vrai), le MeshFilter, les os d'un maillage
// animé, les collisionneurs et les primitives (cube, sphère, capsule, cylindre) bâties avec un
// vrai maillage. Rien n'est dessiné.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _sommets = new Vector3[0];
        Vector3[] _normales = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        readonly List<int[]> _sousMaillages = new List<int[]> { new int[0] };

        public Mesh() { Resources.Inscrire(this); }

        public IndexFormat indexFormat { get; set; }
        /// <summary>Les tableaux restent lisibles : rien n'est envoyé à une carte graphique.</summary>
        public bool isReadable => true;
        public int vertexCount => _sommets.Length;
        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get => (Vector3[])_sommets.Clone(); set => _sommets = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normales.Clone(); set => _normales = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];

        public int subMeshCount
        {
            get => _sousMaillages.Count;
            set
            {
                while (_sousMaillages.Count < value) _sousMaillages.Add(new int[0]);
                if (value < _sousMaillages.Count) _sousMaillages.RemoveRange(value, _sousMaillages.Count - value);
            }
        }

        /// <summary>Tous les triangles, sous-maillage après sous-maillage ; les poser n'en fait qu'un.</summary>
        public int[] triangles
        {
            get
            {
                var tous = new List<int>();
                foreach (int[] t in _sousMaillages) tous.AddRange(t);
                return tous.ToArray();
            }
            set
            {
                subMeshCount = 1;
                _sousMaillages[0] = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh) => (int[])_sousMaillages[submesh].Clone();

        public void SetVertices(List<Vector3> inVertices) => _sommets = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normales = inNormals.ToArray();

        /// <summary>Seul le premier jeu de coordonnées de texture est gardé : le jeu n'en pose pas d'autre.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) _uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            _sousMaillages[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        /// <summary>
        /// La normale d'un sommet est la moyenne, pondérée par leur aire, des faces qui le portent ;
        /// une face (a, b, c) regarde du côté de (b − a) × (c − a).
        /// </summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_sommets.Length];
            foreach (int[] t in _sousMaillages)
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    Vector3 a = _sommets[t[k]];
                    Vector3 face = Vector3.Cross(_sommets[t[k + 1]] - a, _sommets[t[k + 2]] - a);
                    n[t[k]] += face;
                    n[t[k + 1]] += face;
                    n[t[k + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normales = n;
        }

        /// <summary>Les tangentes ne servent qu'à l'éclairage d'une carte graphique : rien ne les lit ici.</summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (_sommets.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _sommets[0], max = _sommets[0];
            foreach (Vector3 v in _sommets)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Une matrice de placement (rotation, échelle, translation), en trois lignes de quatre.</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>L'inverse d'une matrice de placement : l'inverse de sa partie 3×3, puis la translation ramenée.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float c00 = m11 * m22 - m12 * m21, c01 = m02 * m21 - m01 * m22, c02 = m01 * m12 - m02 * m11;
                float c10 = m12 * m20 - m10 * m22, c11 = m00 * m22 - m02 * m20, c12 = m02 * m10 - m00 * m12;
                float c20 = m10 * m21 - m11 * m20, c21 = m01 * m20 - m00 * m21, c22 = m00 * m11 - m01 * m10;
                float det = m00 * c00 + m01 * c10 + m02 * c20;
                float k = det == 0f ? 0f : 1f / det;
                var r = new Matrix4x4
                {
                    m00 = c00 * k, m01 = c01 * k, m02 = c02 * k,
                    m10 = c10 * k, m11 = c11 * k, m12 = c12 * k,
                    m20 = c20 * k, m21 = c21 * k, m22 = c22 * k,
                };
                Vector3 t = r.MultiplyPoint3x4(new Vector3(m03, m13, m23));
                r.m03 = -t.x; r.m13 = -t.y; r.m23 = -t.z;
                return r;
            }
        }
    }

    /// <summary>Les quatre os qui tirent un sommet et leur poids.</summary>
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Le volume de collision d'un objet : rien ne le fait heurter quoi que ce soit ici.</summary>
    public class Collider : Component { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> _primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// Un objet nommé d'après sa forme, avec son maillage partagé, son rendu au matériau par
        /// défaut et son collisionneur. Cube d'un mètre de côté ; sphère d'un mètre de diamètre ;
        /// capsule et cylindre de deux mètres de haut sur un de diamètre, debout sur l'axe y.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!_primitives.TryGetValue(type, out Mesh m))
                _primitives[type] = m = Formes.Construire(type);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.ParDefaut;
            go.AddComponent<Collider>();
            return go;
        }
    }

    /// <summary>Les maillages des primitives, calculés : des surfaces de révolution autour de y, et le cube.</summary>
    static class Formes
    {
        const int Meridiens = 24, Paralleles = 16;

        internal static Mesh Construire(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Cube(v, n, uv, t);
                    break;
                case PrimitiveType.Sphere:
                    Revolution(Calotte(0f, 0f, 0.5f, -90f, 90f, Paralleles), v, n, uv, t);
                    break;
                case PrimitiveType.Capsule:
                    var profil = Calotte(-0.5f, 0f, 0.5f, -90f, 0f, Paralleles / 2);
                    profil.AddRange(Calotte(0.5f, 0f, 0.5f, 0f, 90f, Paralleles / 2));
                    Revolution(profil, v, n, uv, t);
                    break;
                case PrimitiveType.Cylinder:
                    Revolution(new List<(float, float, Vector2)> { (0.5f, -1f, new Vector2(1f, 0f)), (0.5f, 1f, new Vector2(1f, 0f)) }, v, n, uv, t);
                    Disque(-1f, -1f, v, n, uv, t);
                    Disque(1f, 1f, v, n, uv, t);
                    break;
            }
            var m = new Mesh { name = type.ToString() };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            return m;
        }

        /// <summary>Les points (rayon, hauteur, normale dans le plan r-y) d'un arc de cercle de centre (0, yCentre).</summary>
        static List<(float, float, Vector2)> Calotte(float yCentre, float rCentre, float rayon, float de, float a, int pas)
        {
            var l = new List<(float, float, Vector2)>();
            for (int i = 0; i <= pas; i++)
            {
                float ang = (de + (a - de) * i / pas) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                l.Add((rCentre + rayon * dir.x, yCentre + rayon * dir.y, dir));
            }
            return l;
        }

        /// <summary>Fait tourner le profil (du bas vers le haut) autour de y ; les faces regardent vers l'extérieur.</summary>
        static void Revolution(List<(float r, float y, Vector2 dir)> profil, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            int debut = v.Count;
            float y0 = profil[0].y, hauteur = profil[profil.Count - 1].y - y0;
            foreach (var (r, y, dir) in profil)
                for (int j = 0; j <= Meridiens; j++)
                {
                    float ang = 2f * Mathf.PI * j / Meridiens;
                    float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                    v.Add(new Vector3(r * c, y, r * s));
                    n.Add(new Vector3(dir.x * c, dir.y, dir.x * s));
                    uv.Add(new Vector2((float)j / Meridiens, (y - y0) / hauteur));
                }
            for (int i = 0; i + 1 < profil.Count; i++)
                for (int j = 0; j < Meridiens; j++)
                {
                    int a = debut + i * (Meridiens + 1) + j, b = a + 1, c = a + Meridiens + 1, d = c + 1;
                    t.Add(a); t.Add(c); t.Add(d);
                    t.Add(a); t.Add(d); t.Add(b);
                }
        }

        /// <summary>Le disque plein d'un cylindre, à la hauteur y, tourné vers le haut (sens 1) ou le bas (−1).</summary>
        static void Disque(float y, float sens, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            int centre = v.Count;
            v.Add(new Vector3(0f, y, 0f)); n.Add(new Vector3(0f, sens, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
            for (int j = 0; j <= Meridiens; j++)
            {
                float ang = 2f * Mathf.PI * j / Meridiens;
                v.Add(new Vector3(0.5f * Mathf.Cos(ang), y, 0.5f * Mathf.Sin(ang)));
                n.Add(new Vector3(0f, sens, 0f));
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
            }
            for (int j = 0; j < Meridiens; j++)
            {
                t.Add(centre);
                if (sens > 0) { t.Add(centre + j + 2); t.Add(centre + j + 1); }
                else { t.Add(centre + j + 1); t.Add(centre + j + 2); }
            }
        }

        /// <summary>Six faces de quatre sommets, chacune avec toute la texture.</summary>
        static void Cube(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            foreach (Vector3 face in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 haut = Mathf.Abs(face.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 droite = Vector3.Cross(face, haut);
                int d = v.Count;
                v.Add((face - haut - droite) * 0.5f); uv.Add(new Vector2(0f, 0f));
                v.Add((face + haut - droite) * 0.5f); uv.Add(new Vector2(0f, 1f));
                v.Add((face + haut + droite) * 0.5f); uv.Add(new Vector2(1f, 1f));
                v.Add((face - haut + droite) * 0.5f); uv.Add(new Vector2(1f, 0f));
                for (int k = 0; k < 4; k++) n.Add(face);
                t.Add(d); t.Add(d + 1); t.Add(d + 2);
                t.Add(d); t.Add(d + 2); t.Add(d + 3);
            }
        }
    }
}
