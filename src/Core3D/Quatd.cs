/*
 * Quaternion arithmetic for attitudes: the Hamilton product, the conjugate, normalizing, rotating
 * vectors, and building rotations from an axis and angle, a rotation vector, an up/forward pair or
 * three basis vectors. The builders return normalized results.
 */
namespace LunarLander.Core3D;

/// <summary>A quaternion for attitudes; <see cref="Rotate"/> takes body vectors to world vectors.</summary>
public readonly record struct Quatd(double W, double X, double Y, double Z)
{
    public static readonly Quatd Identity = new(1, 0, 0, 0);

    /// <summary>
    /// Hamilton product, so (a * b).Rotate(v) equals a.Rotate(b.Rotate(v)): b is applied first.
    /// </summary>
    public static Quatd operator *(Quatd a, Quatd b) => new(
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);

    /// <summary>
    /// Conjugate is the inverse only for unit quaternions; rotating with it takes world vectors
    /// back to body vectors.
    /// </summary>
    public Quatd Conjugate => new(W, -X, -Y, -Z);

    public double Length => Math.Sqrt(W * W + X * X + Y * Y + Z * Z);

    /// <summary>
    /// A zero quaternion gives non-finite components here.
    /// </summary>
    public Quatd Normalized()
    {
        var len = Length;
        return new Quatd(W / len, X / len, Y / len, Z / len);
    }

    /// <summary>
    /// Computes v + 2W(q×v) + q×(2 q×v), which equals q v q* only when the quaternion has unit
    /// length.
    /// </summary>
    public Vec3d Rotate(Vec3d v)
    {
        var q = new Vec3d(X, Y, Z);
        var t = 2 * q.Cross(v);
        return v + W * t + q.Cross(t);
    }

    public static Quatd AxisAngle(Vec3d axis, double angle)
    {
        var n = axis.Normalized();
        var s = Math.Sin(0.5 * angle);
        return new Quatd(Math.Cos(0.5 * angle), n.X * s, n.Y * s, n.Z * s);
    }

    /// <summary>The rotation by |r| radians about r; small angles use the first-order form.</summary>
    public static Quatd FromRotationVector(Vec3d r)
    {
        var angle = r.Length;
        // Below 1e-12 rad, dividing by the angle is avoided; the first-order form (1, r/2) is
        // normalized instead.
        if (angle < 1e-12)
            return new Quatd(1, 0.5 * r.X, 0.5 * r.Y, 0.5 * r.Z).Normalized();
        return AxisAngle(r / angle, angle);
    }

    /// <summary>Body Y along <paramref name="up"/>, body Z as near to -<paramref name="forward"/> as
    /// that allows.</summary>
    public static Quatd FromUpForward(Vec3d up, Vec3d forward)
    {
        var y = up.Normalized();
        var back = -forward;
        // Removes the part of back along y, so z is perpendicular to up. If forward is parallel to
        // up, this vector has zero length.
        var z = (back - y * back.Dot(y)).Normalized();
        // x = y × z keeps the basis right-handed.
        return FromBasis(y.Cross(z), y, z);
    }

    /// <summary>The rotation whose body axes are the given world vectors.</summary>
    public static Quatd FromBasis(Vec3d x, Vec3d y, Vec3d z)
    {
        double m00 = x.X, m11 = y.Y, m22 = z.Z;
        var trace = m00 + m11 + m22;
        Quatd q;
        // Branches on the trace or the largest diagonal term so that s stays well away from zero.
        // For the identity basis the trace is 3, s = 4 and W = 1.
        if (trace > 0)
        {
            var s = Math.Sqrt(trace + 1) * 2;
            q = new Quatd(0.25 * s, (y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s);
        }
        else if (m00 > m11 && m00 > m22)
        {
            var s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
            q = new Quatd((y.Z - z.Y) / s, 0.25 * s, (y.X + x.Y) / s, (z.X + x.Z) / s);
        }
        else if (m11 > m22)
        {
            var s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
            q = new Quatd((z.X - x.Z) / s, (y.X + x.Y) / s, 0.25 * s, (z.Y + y.Z) / s);
        }
        else
        {
            var s = Math.Sqrt(1 + m22 - m00 - m11) * 2;
            q = new Quatd((x.Y - y.X) / s, (z.X + x.Z) / s, (z.Y + y.Z) / s, 0.25 * s);
        }
        return q.Normalized();
    }

    public Vec3d BodyX => Rotate(Vec3d.UnitX);
    public Vec3d BodyY => Rotate(Vec3d.UnitY);
    public Vec3d BodyZ => Rotate(Vec3d.UnitZ);
}
