// A stand-in for the Godot engine API: value types and their maths (vectors, colours,
// rectangles, bases, quaternions, transforms, boxes, Mathf), with Godot's conventions
// (Y up, -Z forward, basis columns X/Y/Z).
namespace Godot;

public enum Side
{
    Top = 1,
    Bottom = 3,
}

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    internal readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));

    public readonly Vector2 Normalized()
    {
        float l = Length();
        return l == 0 ? Zero : new Vector2(X / l, Y / l);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.X == right.X && left.Y == right.Y;
    public static bool operator !=(Vector2 left, Vector2 right) => !(left == right);

    public override readonly bool Equals(object obj) => obj is Vector2 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);

    public readonly Vector3 Normalized()
    {
        float l = Length();
        return l == 0 ? Zero : new Vector3(X / l, Y / l, Z / l);
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f)
    {
        R = c.R;
        G = c.G;
        B = c.B;
        A = a;
    }

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) =>
        new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
}

public struct Rect2
{
    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height)
        : this(new Vector2(x, y), new Vector2(width, height))
    {
    }

    public Vector2 Position { readonly get; set; }

    public Vector2 Size { readonly get; set; }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return Position.X <= b.End.X && End.X >= b.Position.X && Position.Y <= b.End.Y && End.Y >= b.Position.Y;
        return Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
    }

    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2);

    /// <summary>
    /// Any side but Top is handled as Bottom in this stub, growing the height downwards. In Godot,
    /// Left and Right (missing from this Side enum) grow the rectangle sideways instead.
    /// </summary>
    public readonly Rect2 GrowSide(Side side, float by) => side switch
    {
        Side.Top => new Rect2(Position.X, Position.Y - by, Size.X, Size.Y + by),
        _ => new Rect2(Position.X, Position.Y, Size.X, Size.Y + by),
    };
}

/// <summary>A 3x3 matrix held as its three columns X, Y, Z.</summary>
public struct Basis
{
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        X = column0;
        Y = column1;
        Z = column2;
    }

    /// <summary>
    /// In this stub the formula takes the quaternion as unit length, so a non-unit quaternion gives
    /// a scaled or skewed basis. Godot divides by the squared length, so any non-zero quaternion
    /// gives a pure rotation.
    /// </summary>
    internal Basis(Quaternion quaternion)
    {
        Quaternion q = quaternion;
        float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
        float xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
        float wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
        X = new Vector3(1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy));
        Y = new Vector3(2 * (xy - wz), 1 - 2 * (xx + zz), 2 * (yz + wx));
        Z = new Vector3(2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (xx + yy));
    }

    internal Basis(Vector3 axis, float angle)
        : this(new Quaternion(axis, angle))
    {
    }

    internal static Basis Identity => new(Vector3.Right, Vector3.Up, new Vector3(0, 0, 1));

    internal Vector3 X { readonly get; set; }

    internal Vector3 Y { readonly get; set; }

    public Vector3 Z { readonly get; set; }

    internal readonly Vector3 Scale => new(X.Length(), Y.Length(), Z.Length());

    /// <summary>The column vectors as rows (the transpose).</summary>
    internal readonly Basis Transposed() =>
        new(new Vector3(X.X, Y.X, Z.X), new Vector3(X.Y, Y.Y, Z.Y), new Vector3(X.Z, Y.Z, Z.Z));

    /// <summary>
    /// A zero determinant divides by zero here and fills the result with infinities or NaN, where
    /// Godot's C# Basis throws an InvalidOperationException.
    /// </summary>
    internal readonly Basis Inverse()
    {
        // The rows of the inverse are the cross products of the columns, over the determinant.
        Vector3 r0 = Y.Cross(Z), r1 = Z.Cross(X), r2 = X.Cross(Y);
        float det = X.Dot(r0);
        return new Basis(r0 / det, r1 / det, r2 / det).Transposed();
    }

    internal readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>A basis whose -Z looks along <paramref name="target"/>, with Y towards <paramref name="up"/>.</summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = target.Normalized();
        if (!useModelFront) z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    public static Vector3 operator *(Basis basis, Vector3 vector) =>
        basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
}

public struct Quaternion
{
    internal float X;
    internal float Y;
    internal float Z;
    internal float W;

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>
    /// The axis is normalized here before use. Godot instead expects an already normalized axis and
    /// reports an error otherwise. A zero axis gives X, Y and Z of 0 here.
    /// </summary>
    internal Quaternion(Vector3 axis, float angle)
    {
        Vector3 n = axis.Normalized();
        float s = MathF.Sin(angle / 2);
        X = n.X * s;
        Y = n.Y * s;
        Z = n.Z * s;
        W = MathF.Cos(angle / 2);
    }

}

public struct Transform3D
{
    public Basis Basis;
    internal Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin)
    {
        Basis = basis;
        Origin = origin;
    }

    internal static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    internal readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;
}

/// <summary>A bounding box; nothing is culled here, so it holds nothing.</summary>
public struct Aabb
{
    /// <summary>
    /// Both arguments are dropped in this stub, while Godot's Aabb keeps them as its Position and
    /// Size.
    /// </summary>
    public Aabb(Vector3 position, Vector3 size)
    {
    }
}

public static class Mathf
{
    public const float Tau = MathF.Tau;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Sqrt(float s) => MathF.Sqrt(s);
}
