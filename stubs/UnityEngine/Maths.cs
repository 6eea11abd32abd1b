// Tient lieu du moteur Unity (stand-in) : vecteurs, quaternions, couleurs, rectangles, boîtes,
// Mathf et Random, calculés pour de vrai.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normale)
        {
            float n2 = Dot(normale, normale);
            return n2 < 1e-15f ? v : v - normale * (Dot(v, normale) / n2);
        }

        /// <summary>Angle non signé en degrés.</summary>
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axe) =>
            Angle(a, b) * (Dot(axe, Cross(a, b)) < 0f ? -1f : 1f);

        /// <summary>Fait tourner a vers b d'au plus maxRadians, la longueur allant de l'une à l'autre d'au plus maxLongueur.</summary>
        public static Vector3 RotateTowards(Vector3 a, Vector3 b, float maxRadians, float maxLongueur)
        {
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-5f || lb < 1e-5f)
            {
                Vector3 ecart = b - a;
                float l = ecart.magnitude;
                return l <= maxLongueur || l < 1e-9f ? b : a + ecart / l * maxLongueur;
            }
            float angle = Angle(a, b) * Mathf.Deg2Rad;
            float pas = Math.Min(maxRadians, angle);
            return Tourner(a / la, b / lb, angle < 1e-6f ? 0f : pas / angle) * Mathf.MoveTowards(la, lb, maxLongueur);
        }

        /// <summary>Interpolation sphérique : la direction tourne, la longueur passe de l'une à l'autre.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-5f || lb < 1e-5f) return Lerp(a, b, t);
            return Tourner(a / la, b / lb, t) * (la + (lb - la) * t);
        }

        /// <summary>La direction unitaire da tournée de la fraction t de l'angle qui la sépare de db.</summary>
        static Vector3 Tourner(Vector3 da, Vector3 db, float t)
        {
            Vector3 axe = Cross(da, db);
            if (axe.sqrMagnitude < 1e-12f)
            {
                if (Dot(da, db) > 0f) return da;
                axe = Cross(da, Math.Abs(da.x) < 0.9f ? right : up);
            }
            return Quaternion.AngleAxis(Angle(da, db) * t, axe) * da;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion AngleAxis(float degres, Vector3 axe)
        {
            axe = axe.normalized;
            if (axe.sqrMagnitude < 1e-10f) return identity;
            double demi = degres * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(demi);
            return new Quaternion(axe.x * s, axe.y * s, axe.z * s, (float)Math.Cos(demi));
        }

        /// <summary>Tourne de z degrés autour de z, puis de x autour de x, puis de y autour de y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        /// <summary>Les angles d'Euler (entre 0 et 360) qui redonnent ce quaternion par Euler.</summary>
        internal Vector3 EnAngles()
        {
            float r02 = 2f * (x * z + y * w), r12 = 2f * (y * z - x * w), r22 = 1f - 2f * (x * x + y * y);
            float r10 = 2f * (x * y + z * w), r11 = 1f - 2f * (x * x + z * z);
            float r00 = 1f - 2f * (y * y + z * z), r20 = 2f * (x * z - y * w);
            double ax = Math.Asin(Mathf.Clamp(-r12, -1f, 1f)), ay, az;
            if (Math.Abs(r12) < 0.99999f) { ay = Math.Atan2(r02, r22); az = Math.Atan2(r10, r11); }
            else { ay = Math.Atan2(-r20, r00); az = 0; }
            return new Vector3(Degres(ax), Degres(ay), Degres(az));
        }

        static float Degres(double radians) => Mathf.Repeat((float)(radians * Mathf.Rad2Deg), 360f);

        /// <summary>La rotation dont l'axe z regarde vers avant et l'axe y penche vers haut.</summary>
        public static Quaternion LookRotation(Vector3 avant, Vector3 haut)
        {
            Vector3 az = avant.normalized;
            if (az.sqrMagnitude < 1e-10f) return identity;
            Vector3 ax = Vector3.Cross(haut, az).normalized;
            if (ax.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, az);
            Vector3 ay = Vector3.Cross(az, ax);
            return DepuisBase(ax, ay, az);
        }

        /// <summary>Le quaternion de la matrice de rotation dont les colonnes sont a, b, c.</summary>
        static Quaternion DepuisBase(Vector3 a, Vector3 b, Vector3 c)
        {
            float trace = a.x + b.y + c.z;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((b.z - c.y) / s, (c.x - a.z) / s, (a.y - b.x) / s, s / 4f);
            }
            else if (a.x > b.y && a.x > c.z)
            {
                float s = (float)Math.Sqrt(1f + a.x - b.y - c.z) * 2f;
                q = new Quaternion(s / 4f, (b.x + a.y) / s, (c.x + a.z) / s, (b.z - c.y) / s);
            }
            else if (b.y > c.z)
            {
                float s = (float)Math.Sqrt(1f + b.y - a.x - c.z) * 2f;
                q = new Quaternion((b.x + a.y) / s, s / 4f, (c.y + b.z) / s, (c.x - a.z) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + c.z - a.x - b.y) * 2f;
                q = new Quaternion((c.x + a.z) / s, (c.y + b.z) / s, s / 4f, (a.y - b.x) / s);
            }
            return Normer(q);
        }

        public static Quaternion FromToRotation(Vector3 de, Vector3 vers)
        {
            Vector3 a = de.normalized, b = vers.normalized;
            float d = Vector3.Dot(a, b);
            if (d >= 1f - 1e-6f) return identity;
            if (d <= -1f + 1e-6f)
                return AngleAxis(180f, Vector3.Cross(a, Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up));
            Vector3 axe = Vector3.Cross(a, b);
            return Normer(new Quaternion(axe.x, axe.y, axe.z, 1f + d));
        }

        static Quaternion Normer(Quaternion q)
        {
            float n = (float)Math.Sqrt(Dot(q, q));
            return n < 1e-10f ? identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-10f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return d > 1f - 1e-6f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            float ka, kb;
            if (d > 0.9995f) { ka = 1f - t; kb = t; }
            else
            {
                double theta = Math.Acos(d), s = Math.Sin(theta);
                ka = (float)(Math.Sin((1 - t) * theta) / s);
                kb = (float)(Math.Sin(t * theta) / s);
            }
            return Normer(new Quaternion(a.x * ka + b.x * kb, a.y * ka + b.y * kb, a.z * ka + b.z * kb, a.w * ka + b.w * kb));
        }

        public static Quaternion RotateTowards(Quaternion de, Quaternion vers, float maxDegres)
        {
            float angle = Angle(de, vers);
            return angle == 0f ? vers : SlerpUnclamped(de, vers, Math.Min(1f, maxDegres / angle));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(float d, Color c) => c * d;
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static bool operator ==(Color x, Color y) =>
            Sq(x.r - y.r) + Sq(x.g - y.g) + Sq(x.b - y.b) + Sq(x.a - y.a) < 1e-10f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        static float Sq(float v) => v * v;
        public static implicit operator Color32(Color c) => new Color32(Octet(c.r), Octet(c.g), Octet(c.b), Octet(c.a));
        static byte Octet(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        public override bool Equals(object o) => o is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => Math.Min(x, x + width);
        public float xMax => Math.Max(x, x + width);
        public float yMin => Math.Min(y, y + height);
        public float yMax => Math.Max(y, y + height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float actuel, float cible, float pas) =>
            Math.Abs(cible - actuel) <= pas ? cible : actuel + Math.Sign(cible - actuel) * pas;
        public static float Repeat(float t, float longueur) => Clamp(t - (float)Math.Floor(t / longueur) * longueur, 0f, longueur);

        public static float SmoothStep(float de, float vers, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return vers * t + de * (1f - t);
        }

        /// <summary>Bruit de gradient en deux dimensions, entre 0 et 1.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
            float fx = x - ix, fy = y - iy;
            float u = Adoucir(fx), v = Adoucir(fy);
            float bas = LerpLibre(Pente(ix, iy, fx, fy), Pente(ix + 1, iy, fx - 1f, fy), u);
            float haut = LerpLibre(Pente(ix, iy + 1, fx, fy - 1f), Pente(ix + 1, iy + 1, fx - 1f, fy - 1f), u);
            return Clamp01(0.5f + LerpLibre(bas, haut, v) * 0.7071f);
        }

        static float Adoucir(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        static float LerpLibre(float a, float b, float t) => a + (b - a) * t;

        /// <summary>Le gradient unitaire (tiré d'un hachage du coin) scalaire le décalage au coin.</summary>
        static float Pente(int ix, int iy, float dx, float dy)
        {
            uint h = unchecked((uint)ix * 374761393u + (uint)iy * 668265263u);
            h = unchecked((h ^ (h >> 13)) * 1274126177u);
            h ^= h >> 16;
            double angle = (h & 0xFFFF) / 65536.0 * 2.0 * Math.PI;
            return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
        }
    }

    public static class Random
    {
        static readonly System.Random _tirage = new System.Random();

        public static float value => (float)_tirage.NextDouble();
        /// <summary>Entre min et max inclus.</summary>
        public static float Range(float min, float max) => min + (float)_tirage.NextDouble() * (max - min);
        /// <summary>Entre min inclus et max exclu.</summary>
        public static int Range(int min, int max) => max > min ? _tirage.Next(min, max) : min;
    }
}
