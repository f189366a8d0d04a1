// Stand-in for Unity's math types.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UnityEngine
{

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => Normalize(this);

        public static Vector3 Normalize(Vector3 v) => v.magnitude > 1e-5f ? v / v.magnitude : zero;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Angle(Vector3 from, Vector3 to) { float d = (float)Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude); return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta) { Vector3 d = target - current; float m = d.magnitude; return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta; }

        // Turns by at most maxRadiansDelta; the length moves by at most maxMagnitudeDelta.
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float lc = current.magnitude, lt = target.magnitude;
            if (lc < 1e-5f || lt < 1e-5f) return MoveTowards(current, target, maxMagnitudeDelta);
            Vector3 dc = current / lc, dt = target / lt, axis = Cross(dc, dt);
            float len = Mathf.MoveTowards(lc, lt, maxMagnitudeDelta);
            if (Angle(dc, dt) * Mathf.Deg2Rad <= maxRadiansDelta) return dt * len;
            if (axis.sqrMagnitude < 1e-12f) axis = Cross(dc, Math.Abs(dc.x) < 0.9f ? right : up);
            return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * dc * len;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object o) => o is Vector3 v && (x, y, z).Equals((v.x, v.y, v.z));
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString("F2");
        public string ToString(string f) => Mathf.Join(f, x, y, z);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(x * x + y * y);

        public override bool Equals(object o) => o is Vector2 v && (x, y).Equals((v.x, v.y));
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => Mathf.Join("F2", x, y);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Normalize(Quaternion q) { float m = Mathf.Sqrt(Dot(q, q)); return m < 1e-30f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m); }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float h = angle * Mathf.Deg2Rad * 0.5f;
            Vector3 n = axis.normalized * Mathf.Sin(h);
            return axis.sqrMagnitude == 0f ? identity : new Quaternion(n.x, n.y, n.z, Mathf.Cos(h));
        }

        // Applies z, then x, then y (q = qY * qX * qZ).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                // Gimbal lock near x = +-90: z = 0, y takes the rest.
                float sx = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
                bool free = Math.Abs(sx) < 0.999999f;
                float ey = free ? Mathf.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y)) : Mathf.Atan2(2f * (w * y - x * z), 1f - 2f * (y * y + z * z));
                float ez = free ? Mathf.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z)) : 0f;
                return new Vector3(Wrap((float)Math.Asin(sx)), Wrap(ey), Wrap(ez));
            }
        }

        private static float Wrap(float rad) => (rad * Mathf.Rad2Deg % 360f + 360f) % 360f;
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n < 1e-30f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f);
            // A zero forward quietly gives identity in this stub, while Unity also returns
            // identity but logs that the look rotation viewing vector is zero.
            if (f.sqrMagnitude == 0f) return identity;
            Quaternion q = FromToRotation(Vector3.forward, f);
            if (r.sqrMagnitude < 1e-12f) return q;
            // Twist about f so the turned up lies in the f/up plane.
            Vector3 u0 = q * Vector3.up, u = Vector3.Cross(f, r.normalized);
            return AngleAxis(Mathf.Atan2(Vector3.Dot(f, Vector3.Cross(u0, u)), Vector3.Dot(u0, u)) * Mathf.Rad2Deg, f) * q;
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized, c = Vector3.Cross(a, b);
            float d = Vector3.Dot(a, b);
            if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
            if (d < -0.999999f) return AngleAxis(180f, Vector3.Cross(Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up, a));
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z), t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// <summary>
        /// No == or != operator is declared for Quaternion in this stub, unlike Unity's, which
        /// compares by dot product, so q == p does not compile against it.
        /// </summary>
        public override bool Equals(object o) => o is Quaternion q && (x, y, z, w).Equals((q.x, q.y, q.z, q.w));
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => Mathf.Join("F5", x, y, z, w);
    }

    // Column-major like Unity: fields mRowCol, index = row + col * 4.
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 zero => new Matrix4x4();

        public float this[int row, int col] { get { return this[row + col * 4]; } set { this[row + col * 4] = value; } }
        public float this[int i] { get { return Unsafe.Add(ref m00, I(i)); } set { Unsafe.Add(ref m00, I(i)) = value; } }
        private static int I(int i) => (uint)i < 16u ? i : throw new IndexOutOfRangeException();

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int i = 0; i < 16; i++) r[i] = a[i % 4, 0] * b[0, i / 4] + a[i % 4, 1] * b[1, i / 4] + a[i % 4, 2] * b[2, i / 4] + a[i % 4, 3] * b[3, i / 4];
            return r;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = (1f - 2f * (y * y + z * z)) * s.x, m01 = 2f * (x * y - w * z) * s.y, m02 = 2f * (x * z + w * y) * s.z, m03 = pos.x,
                m10 = 2f * (x * y + w * z) * s.x, m11 = (1f - 2f * (x * x + z * z)) * s.y, m12 = 2f * (y * z - w * x) * s.z, m13 = pos.y,
                m20 = 2f * (x * z - w * y) * s.x, m21 = 2f * (y * z + w * x) * s.y, m22 = (1f - 2f * (x * x + y * y)) * s.z, m23 = pos.z,
                m33 = 1f
            };
        }

        // Gauss-Jordan with partial pivoting; a singular matrix gives zero.
        public Matrix4x4 inverse
        {
            get
            {
                double[,] a = new double[4, 8];
                for (int i = 0; i < 32; i++) a[i / 8, i % 8] = i % 8 < 4 ? this[i / 8, i % 8] : i % 8 - 4 == i / 8 ? 1 : 0;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                    double d = a[p, c];
                    if (Math.Abs(d) < 1e-30) return zero;
                    for (int j = 0; j < 8; j++) { double t = a[c, j], v = a[p, j]; a[p, j] = t; a[c, j] = v / d; }
                    for (int i = 0; i < 4; i++) { double f = i == c ? 0 : a[i, c]; for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j]; }
                }
                Matrix4x4 r = new Matrix4x4();
                for (int i = 0; i < 16; i++) r[i] = (float)a[i % 4, i / 4 + 4];
                return r;
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Infinity = float.PositiveInfinity;

        internal static string Join(string f, params float[] v) => "(" + string.Join(", ", Array.ConvertAll(v, e => e.ToString(f, CultureInfo.InvariantCulture))) + ")";

        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f); // halves to even, as Unity
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); return from + (to - from) * (-2f * t * t * t + 3f * t * t); }
        public static float MoveTowards(float cur, float target, float maxDelta) => Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;

        private static int Hash(int x, int y) { int h = unchecked(x * 374761393 + y * 668265263); h = unchecked((h ^ (h >> 13)) * 1274126177); return h ^ (h >> 16); }
        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);

        // 2D gradient noise, mapped to roughly 0..1.
        public static float PerlinNoise(float x, float y)
        {
            // The result is clamped to 0..1 in this stub, whereas Unity's PerlinNoise can return
            // values slightly outside that range. This hash-based pattern also gives other values
            // than Unity's noise for the same point.
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y);
            int i = (int)fx, j = (int)fy;
            x -= fx; y -= fy;
            float u = Fade(x), n0 = LerpUnclamped(Grad(Hash(i, j), x, y), Grad(Hash(i + 1, j), x - 1f, y), u);
            float n1 = LerpUnclamped(Grad(Hash(i, j + 1), x, y - 1f), Grad(Hash(i + 1, j + 1), x - 1f, y - 1f), u);
            return Clamp01(0.5f + 0.5f * LerpUnclamped(n0, n1, Fade(y)));
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => "RGBA" + Mathf.Join("F3", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }

        private static bool In(float p, float c, float e) => Math.Abs(p - c) <= e;
        public bool Contains(Vector3 p) => In(p.x, center.x, extents.x) && In(p.y, center.y, extents.y) && In(p.z, center.z, extents.z);
        public override string ToString() => "Center: " + center + ", Extents: " + extents;
    }

    public struct Ray
    {
        public Vector3 origin;
        private Vector3 dir;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }

        public Vector3 direction { get { return dir; } set { dir = value.normalized; } }
        public Vector3 GetPoint(float distance) => origin + dir * distance;
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1.0.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => min < max ? rng.Next(min, max) : min > max ? rng.Next(max + 1, min + 1) : min;
    }
}
