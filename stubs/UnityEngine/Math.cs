// Stand-in of the Unity engine, not the real thing: the math value types the game uses, written
// from the callers in src. Conventions follow the engine: left-handed, +Y up, +Z forward, angles in
// degrees, Euler rotations applied Z, then X, then Y.

using System;

namespace UnityEngine
{
    /// <summary>A 2D vector of floats (screen points, move input, scroll positions).</summary>
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        /// <summary>X component.</summary>
        public float x;
        /// <summary>Y component.</summary>
        public float y;

        /// <summary>Creates a vector from its two components.</summary>
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);
        /// <summary>(1, 1).</summary>
        public static Vector2 one => new Vector2(1f, 1f);

        /// <summary>Length of the vector.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y);
        /// <summary>Squared length, cheaper than magnitude for comparisons.</summary>
        public float sqrMagnitude => x * x + y * y;
        /// <summary>The vector shortened to at most maxLength.</summary>
        public static Vector2 ClampMagnitude(Vector2 v, float maxLength)
        {
            float sq = v.sqrMagnitude;
            if (sq > maxLength * maxLength)
            {
                float m = MathF.Sqrt(sq);
                return new Vector2(v.x / m * maxLength, v.y / m * maxLength);
            }
            return v;
        }

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        /// <summary>Dot product.</summary>
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        /// <summary>Component-wise sum.</summary>
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        /// <summary>Component-wise difference.</summary>
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        /// <summary>Negation.</summary>
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        /// <summary>Scale by a number.</summary>
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        /// <summary>Scale by a number.</summary>
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        /// <summary>Divide by a number.</summary>
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>Approximate equality, as the engine's vectors compare.</summary>
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        /// <summary>Approximate inequality.</summary>
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        /// <summary>Drops z.</summary>
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        /// <summary>Adds z = 0.</summary>
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        /// <summary>Exact component equality.</summary>
        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        /// <inheritdoc/>
        public override int GetHashCode() => unchecked(x.GetHashCode() * 486187739 ^ y.GetHashCode());
        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    /// <summary>A 3D vector of floats (positions, directions, scales).</summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>X component (right).</summary>
        public float x;
        /// <summary>Y component (up).</summary>
        public float y;
        /// <summary>Z component (forward).</summary>
        public float z;

        /// <summary>Creates a vector from its three components.</summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Creates a vector with z = 0.</summary>
        public Vector3(float x, float y)
        {
            this.x = x;
            this.y = y;
            z = 0f;
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        /// <summary>(1, 1, 1).</summary>
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        /// <summary>(0, -1, 0).</summary>
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        /// <summary>(1, 0, 0).</summary>
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        /// <summary>(-1, 0, 0).</summary>
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        /// <summary>(0, 0, 1).</summary>
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        /// <summary>(0, 0, -1).</summary>
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        /// <summary>Length of the vector.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        /// <summary>Squared length.</summary>
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>Unit vector in the same direction, or zero for a (near) zero vector.</summary>
        public Vector3 normalized => Normalize(this);

        /// <summary>Unit vector in the same direction, or zero for a (near) zero vector.</summary>
        public static Vector3 Normalize(Vector3 v)
        {
            float m = v.magnitude;
            return m > 1e-5f ? new Vector3(v.x / m, v.y / m, v.z / m) : zero;
        }

        /// <summary>Cross product (same formula in a left-handed frame: right = Cross(up, forward)).</summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>Dot product.</summary>
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>Component-wise sum.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        /// <summary>Component-wise difference.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>Negation.</summary>
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        /// <summary>Scale by a number.</summary>
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Scale by a number.</summary>
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Divide by a number.</summary>
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Approximate equality, as the engine's vectors compare.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        /// <summary>Approximate inequality.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <summary>Exact component equality.</summary>
        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);

        /// <summary>
        /// A hash of the value. It must be the same in every run (the town layout seeds a
        /// System.Random with it), so it mixes the float bit patterns with fixed constants rather
        /// than using the per-process randomised HashCode.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int h = x.GetHashCode();
                h = (h * 397) ^ y.GetHashCode();
                h = (h * 397) ^ z.GetHashCode();
                return h;
            }
        }

        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    /// <summary>A 4D vector of floats (shader parameters).</summary>
    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        /// <summary>X component.</summary>
        public float x;
        /// <summary>Y component.</summary>
        public float y;
        /// <summary>Z component.</summary>
        public float z;
        /// <summary>W component.</summary>
        public float w;

        /// <summary>Creates a vector from its four components.</summary>
        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>(0, 0, 0, 0).</summary>
        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);

        /// <summary>Adds w = 0.</summary>
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
        /// <summary>Drops w.</summary>
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        /// <summary>Exact component equality.</summary>
        public bool Equals(Vector4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
        /// <inheritdoc/>
        public override int GetHashCode() =>
            unchecked(((x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode()) * 397 ^ w.GetHashCode());
        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2}, {w:F2})");
    }

    /// <summary>A rotation as a unit quaternion (x, y, z vector part, w scalar part).</summary>
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        /// <summary>Vector part, x.</summary>
        public float x;
        /// <summary>Vector part, y.</summary>
        public float y;
        /// <summary>Vector part, z.</summary>
        public float z;
        /// <summary>Scalar part.</summary>
        public float w;

        /// <summary>Creates a quaternion from its raw components.</summary>
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>No rotation.</summary>
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation of angle degrees about axis (a positive angle about +Y turns +Z toward +X).</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        /// <summary>Rotation by z degrees about Z, then x about X, then y about Y (all world axes).</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        /// <summary>Euler(v.x, v.y, v.z).</summary>
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        /// <summary>Rotation whose forward (+Z) points along forward, with +Y as close to world up as possible.</summary>
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>Rotation whose forward points along forward and whose up is as close to upwards as possible.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f)
            {
                // Looking straight along the up axis: any right vector perpendicular to it will do.
                r = Vector3.Cross(Mathf.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f);
                r = Vector3.Cross(f, r);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        /// <summary>Quaternion of the rotation matrix whose columns are the given axes.</summary>
        internal static Quaternion FromBasis(Vector3 c0, Vector3 c1, Vector3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z;
            float m01 = c1.x, m11 = c1.y, m21 = c1.z;
            float m02 = c2.x, m12 = c2.y, m22 = c2.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.Normalized();
        }

        /// <summary>The inverse rotation (conjugate of a unit quaternion).</summary>
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-12f)
            {
                return identity;
            }
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        /// <summary>Dot product of the raw components.</summary>
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        internal Quaternion Normalized()
        {
            float n = MathF.Sqrt(x * x + y * y + z * z + w * w);
            return n < 1e-12f ? identity : new Quaternion(x / n, y / n, z / n, w / n);
        }

        /// <summary>The rotation as Euler angles in degrees, each in [0, 360), inverse of Euler.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 c0 = this * Vector3.right;
                Vector3 c1 = this * Vector3.up;
                Vector3 c2 = this * Vector3.forward;
                // For R = Ry·Rx·Rz: m12 = -sin x, m02/m22 give y, m10/m11 give z.
                float sx = Mathf.Clamp(-c2.y, -1f, 1f);
                float ex = MathF.Asin(sx);
                float ey, ez;
                if (MathF.Abs(sx) < 0.99999f)
                {
                    ey = MathF.Atan2(c2.x, c2.z);
                    ez = MathF.Atan2(c0.y, c1.y);
                }
                else
                {
                    // Gimbal lock: only y ± z is defined, so z is taken as 0.
                    ez = 0f;
                    ey = MathF.Atan2(-c0.z, c0.x);
                }
                return new Vector3(Wrap360(ex * Mathf.Rad2Deg), Wrap360(ey * Mathf.Rad2Deg), Wrap360(ez * Mathf.Rad2Deg));
            }
            set => this = Euler(value);
        }

        static float Wrap360(float a)
        {
            a %= 360f;
            if (a < 0f)
            {
                a += 360f;
            }
            // Rounding can leave 360 itself, which is the same angle as 0.
            return a >= 360f ? 0f : a;
        }

        /// <summary>Composition: rotate by b, then by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Rotates a vector.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(u×v) + 2u×(u×v), the expanded form of q v q*.
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        /// <summary>True when the two represent (nearly) the same rotation.</summary>
        public static bool operator ==(Quaternion a, Quaternion b) => Mathf.Abs(Dot(a, b)) > 0.999999f;
        /// <summary>Negation of ==.</summary>
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        /// <summary>Exact component equality.</summary>
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Quaternion q && Equals(q);
        /// <inheritdoc/>
        public override int GetHashCode() =>
            unchecked(((x.GetHashCode() * 397 ^ y.GetHashCode()) * 397 ^ z.GetHashCode()) * 397 ^ w.GetHashCode());
        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"({x:F5}, {y:F5}, {z:F5}, {w:F5})");
    }

    /// <summary>An RGBA colour with float channels in 0..1 (gamma space).</summary>
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        /// <summary>Red.</summary>
        public float r;
        /// <summary>Green.</summary>
        public float g;
        /// <summary>Blue.</summary>
        public float b;
        /// <summary>Alpha (1 = opaque).</summary>
        public float a;

        /// <summary>Opaque colour.</summary>
        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        /// <summary>Colour with alpha.</summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>(1,1,1,1).</summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);
        /// <summary>(0,0,0,1).</summary>
        public static Color black => new Color(0f, 0f, 0f, 1f);
        /// <summary>(0.5,0.5,0.5,1).</summary>
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>The colour converted from sRGB gamma to linear space (alpha unchanged).</summary>
        public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);

        static float ToLinear(float c)
        {
            // The sRGB transfer function: a linear toe below 0.04045, a 2.4 power curve above.
            if (c <= 0.04045f)
            {
                return c / 12.92f;
            }
            return MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>Channel-wise interpolation with t clamped to [0,1].</summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        /// <summary>Scales every channel, alpha included.</summary>
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        /// <summary>Scales every channel, alpha included.</summary>
        public static Color operator *(float d, Color c) => c * d;
        /// <summary>Channel-wise product.</summary>
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        /// <summary>Channel-wise sum.</summary>
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        /// <summary>Channel-wise difference.</summary>
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        /// <summary>Value equality.</summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        /// <summary>Value inequality.</summary>
        public static bool operator !=(Color x, Color y) => !x.Equals(y);

        /// <summary>(r, g, b, a) as a vector, for shader parameters.</summary>
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        /// <summary>(x, y, z, w) as (r, g, b, a).</summary>
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        /// <summary>Exact channel equality (colours are dictionary keys in the game).</summary>
        public bool Equals(Color o) => r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        /// <inheritdoc/>
        public override int GetHashCode() =>
            unchecked(((r.GetHashCode() * 397 ^ g.GetHashCode()) * 397 ^ b.GetHashCode()) * 397 ^ a.GetHashCode());
        /// <inheritdoc/>
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    /// <summary>An axis-aligned rectangle in GUI space (x to the right, y downward).</summary>
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        float _x, _y, _w, _h;

        /// <summary>Creates a rectangle from its corner and size.</summary>
        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _w = width;
            _h = height;
        }

        /// <summary>Creates a rectangle from its corner and size.</summary>
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        /// <summary>An empty rectangle at the origin.</summary>
        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        /// <summary>Left edge.</summary>
        public float x { get => _x; set => _x = value; }
        /// <summary>Top edge.</summary>
        public float y { get => _y; set => _y = value; }
        /// <summary>Width.</summary>
        public float width { get => _w; set => _w = value; }
        /// <summary>Height.</summary>
        public float height { get => _h; set => _h = value; }
        /// <summary>Left edge; setting it keeps the right edge.</summary>
        public float xMin { get => _x; set { float xm = xMax; _x = value; _w = xm - _x; } }
        /// <summary>Top edge; setting it keeps the bottom edge.</summary>
        public float yMin { get => _y; set { float ym = yMax; _y = value; _h = ym - _y; } }
        /// <summary>Right edge; setting it changes the width.</summary>
        public float xMax { get => _x + _w; set => _w = value - _x; }
        /// <summary>Bottom edge; setting it changes the height.</summary>
        public float yMax { get => _y + _h; set => _h = value - _y; }
        /// <summary>Corner (x, y).</summary>
        public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        /// <summary>Centre point.</summary>
        public Vector2 center => new Vector2(_x + _w * 0.5f, _y + _h * 0.5f);

        /// <summary>True if the point is inside (left/top edges inclusive, right/bottom exclusive).</summary>
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;

        /// <summary>True if the point is inside, ignoring z.</summary>
        public bool Contains(Vector3 p) => Contains(new Vector2(p.x, p.y));

        /// <summary>True if the two rectangles share some area.</summary>
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;

        /// <summary>Value equality.</summary>
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        /// <summary>Value inequality.</summary>
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

        /// <summary>Exact value equality.</summary>
        public bool Equals(Rect o) => _x.Equals(o._x) && _y.Equals(o._y) && _w.Equals(o._w) && _h.Equals(o._h);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        /// <inheritdoc/>
        public override int GetHashCode() =>
            unchecked(((_x.GetHashCode() * 397 ^ _y.GetHashCode()) * 397 ^ _w.GetHashCode()) * 397 ^ _h.GetHashCode());
        /// <inheritdoc/>
        public override string ToString() =>
            FormattableString.Invariant($"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})");
    }

    /// <summary>Padding or margins of a GUI style, in pixels.</summary>
    [Serializable]
    public class RectOffset
    {
        /// <summary>Left inset.</summary>
        public int left;
        /// <summary>Right inset.</summary>
        public int right;
        /// <summary>Top inset.</summary>
        public int top;
        /// <summary>Bottom inset.</summary>
        public int bottom;

        /// <summary>All zero.</summary>
        public RectOffset()
        {
        }

        /// <summary>Insets in the order left, right, top, bottom.</summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        /// <summary>left + right.</summary>
        public int horizontal => left + right;
        /// <summary>top + bottom.</summary>
        public int vertical => top + bottom;

        /// <summary>The rectangle shrunk by the insets.</summary>
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);

        /// <summary>The rectangle grown by the insets.</summary>
        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
    }

    /// <summary>Float math helpers.</summary>
    public static class Mathf
    {
        /// <summary>π.</summary>
        public const float PI = MathF.PI;
        /// <summary>Degrees to radians factor.</summary>
        public const float Deg2Rad = MathF.PI / 180f;
        /// <summary>Radians to degrees factor.</summary>
        public const float Rad2Deg = 180f / MathF.PI;
        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => MathF.Abs(f);
        /// <summary>Sine of radians.</summary>
        public static float Sin(float f) => MathF.Sin(f);
        /// <summary>Cosine of radians.</summary>
        public static float Cos(float f) => MathF.Cos(f);
        /// <summary>Arc tangent of y/x in radians.</summary>
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        /// <summary>Square root.</summary>
        public static float Sqrt(float f) => MathF.Sqrt(f);
        /// <summary>Larger of two.</summary>
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>Larger of two.</summary>
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>Smaller of two.</summary>
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>Smaller of two.</summary>
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>Value held within [min, max].</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        /// <summary>Value held within [min, max].</summary>
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        /// <summary>Value held within [0, 1].</summary>
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        /// <summary>Interpolation with t clamped to [0,1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>Smallest integer not below f.</summary>
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    /// <summary>A 4×4 float matrix, column-vector convention (m[row, col], translation in column 3).</summary>
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        /// <summary>Row 0.</summary>
        public float m00, m01, m02, m03;
        /// <summary>Row 1.</summary>
        public float m10, m11, m12, m13;
        /// <summary>Row 2.</summary>
        public float m20, m21, m22, m23;
        /// <summary>Row 3.</summary>
        public float m30, m31, m32, m33;

        /// <summary>The identity matrix.</summary>
        public static Matrix4x4 identity
        {
            get
            {
                var m = new Matrix4x4();
                m.m00 = m.m11 = m.m22 = m.m33 = 1f;
                return m;
            }
        }

        /// <summary>Element access by row and column.</summary>
        public float this[int row, int col]
        {
            get => this[row + col * 4];
            set => this[row + col * 4] = value;
        }

        /// <summary>Element access by column-major index (row + 4·column).</summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Matrix4x4 index " + index);
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Matrix4x4 index " + index);
                }
            }
        }

        /// <summary>A scaling matrix.</summary>
        public static Matrix4x4 Scale(Vector3 v)
        {
            var m = identity;
            m.m00 = v.x;
            m.m11 = v.y;
            m.m22 = v.z;
            return m;
        }

        /// <summary>A translation matrix.</summary>
        public static Matrix4x4 Translate(Vector3 v)
        {
            var m = identity;
            m.m03 = v.x;
            m.m13 = v.y;
            m.m23 = v.z;
            return m;
        }

        /// <summary>A rotation matrix.</summary>
        public static Matrix4x4 Rotate(Quaternion q)
        {
            Vector3 c0 = q * Vector3.right, c1 = q * Vector3.up, c2 = q * Vector3.forward;
            var m = identity;
            m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
            m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
            m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
            return m;
        }

        /// <summary>Translation · Rotation · Scale: scales first, then rotates, then moves.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            // Built directly: the rotation's columns scaled, translation in the last column.
            Vector3 c0 = q * Vector3.right * s.x, c1 = q * Vector3.up * s.y, c2 = q * Vector3.forward * s.z;
            Matrix4x4 m;
            m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z; m.m30 = 0f;
            m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z; m.m31 = 0f;
            m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z; m.m32 = 0f;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z; m.m33 = 1f;
            return m;
        }

        /// <summary>Matrix product.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            // Written out in full: transforms multiply these for every collider a raycast tests.
            Matrix4x4 r;
            r.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20 + a.m03 * b.m30;
            r.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21 + a.m03 * b.m31;
            r.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22 + a.m03 * b.m32;
            r.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03 * b.m33;
            r.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20 + a.m13 * b.m30;
            r.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31;
            r.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32;
            r.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33;
            r.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20 + a.m23 * b.m30;
            r.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31;
            r.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32;
            r.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33;
            r.m30 = a.m30 * b.m00 + a.m31 * b.m10 + a.m32 * b.m20 + a.m33 * b.m30;
            r.m31 = a.m30 * b.m01 + a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31;
            r.m32 = a.m30 * b.m02 + a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32;
            r.m33 = a.m30 * b.m03 + a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33;
            return r;
        }

        /// <summary>Matrix times a column vector.</summary>
        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        /// <summary>Transforms a point of an affine matrix (no divide).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>Transforms a direction (no translation).</summary>
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        /// <summary>The inverse (general 4×4 by cofactors); the zero matrix when singular.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var a = new float[16];
                for (int i = 0; i < 16; i++)
                {
                    a[i] = this[i];
                }
                var inv = new float[16];
                inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
                inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
                inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
                inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
                inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
                inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
                inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
                inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
                inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
                inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
                inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
                inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
                inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
                inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
                inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
                inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
                float det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
                var r = new Matrix4x4();
                if (det == 0f)
                {
                    return r;
                }
                float id = 1f / det;
                for (int i = 0; i < 16; i++)
                {
                    r[i] = inv[i] * id;
                }
                return r;
            }
        }

        /// <summary>Exact element equality.</summary>
        public bool Equals(Matrix4x4 o)
        {
            for (int i = 0; i < 16; i++)
            {
                if (!this[i].Equals(o[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Exact element equality.</summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        /// <summary>Negation of ==.</summary>
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Matrix4x4 m && Equals(m);
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 16; i++)
            {
                h = unchecked(h * 31 + this[i].GetHashCode());
            }
            return h;
        }
    }
}
