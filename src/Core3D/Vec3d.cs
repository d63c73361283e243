/*
 * A double-precision 3D vector with dot and cross products, length and component-wise arithmetic;
 * as a record struct, two vectors are equal when all three components match.
 */
namespace LunarLander.Core3D;

/// <summary>A double-precision 3D vector: positions, velocities and directions in metres and seconds.</summary>
public readonly record struct Vec3d(double X, double Y, double Z)
{
    public static readonly Vec3d Zero = new(0, 0, 0);
    public static readonly Vec3d UnitX = new(1, 0, 0);
    public static readonly Vec3d UnitY = new(0, 1, 0);
    public static readonly Vec3d UnitZ = new(0, 0, 1);

    /// <summary>
    /// Skips the square root, so it is the cheaper choice for comparing sizes or testing for a
    /// near-zero vector.
    /// </summary>
    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSquared);

    public double Dot(Vec3d b) => X * b.X + Y * b.Y + Z * b.Z;

    /// <summary>
    /// Right-handed: UnitX.Cross(UnitY) gives (0·0−0·1, 0·0−1·0, 1·1−0·0) = UnitZ.
    /// </summary>
    public Vec3d Cross(Vec3d b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

    /// <summary>
    /// A zero vector gives NaN components.
    /// </summary>
    public Vec3d Normalized() => this / Length;

    public double DistanceTo(Vec3d b) => (this - b).Length;

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator -(Vec3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3d operator *(Vec3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    /// <summary>
    /// Mirrors the operator above so a scalar can stand on either side, as in 2 * v.
    /// </summary>
    public static Vec3d operator *(double s, Vec3d a) => new(a.X * s, a.Y * s, a.Z * s);
    /// <summary>
    /// Follows IEEE rules, so dividing by zero gives infinite or NaN components rather than
    /// throwing.
    /// </summary>
    public static Vec3d operator /(Vec3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
