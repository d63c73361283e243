using LunarLander.Core;
using M = LunarLander.Core.M;

namespace LunarLander.Core3D;

/// <summary>
/// Flight computer for the 3D lander: derived readouts for the instrument panel.
/// </summary>
public static class FlightData3D
{
    /// <summary>Commander's eye point in the craft's body frame.</summary>
    public static readonly Vec3d CommanderEye = new Vec3d(-0.55, 2.05, -1.4);

    /// <summary>Local frame along the ground track. Without horizontal speed the
    /// craft's own forward (or up) axis, flattened, stands in for the track.</summary>
    public static (Vec3d Up, Vec3d East, Vec3d North) TrackFrame(Sim3D sim)
    {
        Vec3d up = sim.LocalUp;
        Vec3d h = sim.HorizontalVelocity;
        Vec3d east;
        // Below 0.2 m/s the velocity direction is noise, so the craft's attitude defines the track
        // instead.
        if (h.Length > 0.2)
        {
            east = h.Normalized();
        }
        else
        {
            Vec3d forward = sim.Craft.Forward;
            Vec3d flat = forward - up * forward.Dot(up);
            // When the forward axis points nearly straight up or down its flattened part is too
            // short, so the craft's up axis is used.
            if (flat.Length < 0.05)
            {
                Vec3d craftUp = sim.Craft.Up;
                flat = craftUp - up * craftUp.Dot(up);
            }
            // Falls back to a MoonFrame tangent when both axes are vertical, so east is never a
            // zero vector.
            east = flat.Length > 1e-6 ? flat.Normalized() : MoonFrame.Tangents(up).Item2;
        }
        return (up, east, up.Cross(east));
    }

    /// <summary>Thrust and apparent gravity accelerations acting on the craft.</summary>
    public static Forces3D Forces(Sim3D sim)
    {
        Craft3D craft = sim.Craft;
        Vec3d up = sim.LocalUp;
        Vec3d thrust = craft.Up * (craft.Thrust / craft.Mass);
        Vec3d horizontal = craft.Vel - up * craft.Vel.Dot(up);
        // Adds back v_h^2/R, so gravity here is net of the centrifugal relief from horizontal
        // speed.
        Vec3d gravity = craft.Acc + up * (horizontal.LengthSquared / craft.R);
        return new Forces3D(thrust, gravity, thrust + gravity, craft.Thrust);
    }

    /// <summary>Tilt of the craft's up axis from vertical, split into track-forward
    /// and track-sideways components, degrees.</summary>
    public static (double Forward, double Side) Lean(Sim3D sim)
    {
        var (up, east, north) = TrackFrame(sim);
        Vec3d craftUp = sim.Craft.Up;
        double tilt = System.Math.Acos(System.Math.Clamp(craftUp.Dot(up), -1.0, 1.0)) / MoonFrame.Deg;
        double e = craftUp.Dot(east);
        double n = craftUp.Dot(north);
        double m = System.Math.Sqrt(e * e + n * n);
        // An upright craft has no lean direction; zero avoids dividing by a vanishing length.
        if (m < 1e-12)
            return (0.0, 0.0);
        // Total tilt split by the direction of the lean; a 10 degree tilt halfway between east and
        // north gives about 7.07 each.
        return (tilt * e / m, tilt * n / m);
    }

    /// <summary>Compass heading of the horizontal velocity, degrees; null when nearly hovering.</summary>
    public static double? TrackHeading(Sim3D sim)
    {
        Vec3d v = sim.HorizontalVelocity;
        if (v.Length < 0.2)
            return null;
        var (east, north) = MoonFrame.Tangents(sim.Craft.Pos);
        // Atan2(east, north) gives 0 for north and 90 for east; Mod maps negatives into 0 to 360.
        return M.Mod(System.Math.Atan2(v.Dot(east), v.Dot(north)) / MoonFrame.Deg, 360.0);
    }

    /// <summary>Where a fixed-frame point sits off the site, in metres (east, north)
    /// of a frame aligned with the track.</summary>
    public static (double E, double N) RelativeToSite(Sim3D sim, Vec3d pointFixed)
    {
        Vec3d site = sim.SiteDir;
        var (_, east, _) = TrackFrame(sim);
        Vec3d eastAtSite = sim.ToFixed(east);
        // The track east is carried to the fixed frame and flattened onto the site's tangent
        // plane.
        eastAtSite = (eastAtSite - site * eastAtSite.Dot(site)).Normalized();
        Vec3d northAtSite = site.Cross(eastAtSite);
        Vec3d pd = pointFixed.Normalized();
        // Angles times mean radius give arc metres along the surface rather than chord distances.
        double e = System.Math.Atan2(pd.Dot(eastAtSite), pd.Dot(site)) * MoonFrame.Radius;
        double n = System.Math.Asin(System.Math.Clamp(pd.Dot(northAtSite), -1.0, 1.0)) * MoonFrame.Radius;
        return (e, n);
    }

    /// <summary>Bearing from the craft to the site relative to its track, degrees.</summary>
    public static double SiteBearing(Sim3D sim)
    {
        var (_, east, north) = TrackFrame(sim);
        Vec3d siteInertial = sim.SiteInertialAt(sim.Time) * (MoonFrame.Radius + sim.SiteHeight);
        Vec3d to = siteInertial - sim.Craft.Pos;
        // Measured from track east counter-clockwise: 0 means straight ahead along the track, 90
        // means to its left (track north).
        return System.Math.Atan2(to.Dot(north), to.Dot(east)) / MoonFrame.Deg;
    }

    /// <summary>Elevation of the site along the craft's outward direction, degrees.</summary>
    public static double SiteElevation(Sim3D sim)
    {
        Vec3d siteInertial = sim.SiteInertialAt(sim.Time) * (MoonFrame.Radius + sim.SiteHeight);
        Vec3d to = siteInertial - sim.Craft.Pos;
        return System.Math.Asin(System.Math.Clamp(to.Normalized().Dot(sim.LocalUp), -1, 1)) / MoonFrame.Deg;
    }

    /// <summary>Straight-line distance to the site.</summary>
    public static double SiteRange(Sim3D sim)
    {
        Vec3d siteInertial = sim.SiteInertialAt(sim.Time) * (MoonFrame.Radius + sim.SiteHeight);
        return (siteInertial - sim.Craft.Pos).Length;
    }

    /// <summary>A direction in body coordinates for the nav ball: its X and Z,
    /// and whether it lies on the upper hemisphere.</summary>
    public static (double X, double Z, bool Upper) Navball(Quatd att, Vec3d dir)
    {
        Vec3d body = att.Conjugate.Rotate(dir.Normalized());
        return (body.X, body.Z, body.Y >= 0.0);
    }

    public static Vec3d ToBody(Quatd att, Vec3d dir) => att.Conjugate.Rotate(dir.Normalized());

    /// <summary>Pitch of the thrust axis above the horizon and its compass heading, degrees.</summary>
    public static (double Pitch, double Heading) ThrustPitchHeading(Sim3D sim)
    {
        Vec3d up = sim.LocalUp;
        Vec3d thrustAxis = sim.Craft.Up;
        double pitch = System.Math.Asin(System.Math.Clamp(thrustAxis.Dot(up), -1.0, 1.0)) / MoonFrame.Deg;
        var (east, north) = MoonFrame.Tangents(up);
        double heading = M.Mod(System.Math.Atan2(thrustAxis.Dot(east), thrustAxis.Dot(north)) / MoonFrame.Deg, 360.0);
        return (pitch, heading);
    }

    /// <summary>Angles of a target as seen from the commander's eye in the body frame, degrees.</summary>
    public static (double Down, double Right) LpdAngles(Craft3D c, Vec3d target)
    {
        Vec3d eye = c.BodyToWorld(CommanderEye);
        Vec3d body = c.Att.Conjugate.Rotate((target - eye).Normalized());
        // The eye looks along body -Z; Down is the angle below that line and Right the angle to
        // its right.
        return (System.Math.Atan2(-body.Y, -body.Z) / MoonFrame.Deg,
                System.Math.Atan2(body.X, -body.Z) / MoonFrame.Deg);
    }

    /// <summary>Latitude and longitude (degrees) under an inertial point at time t.</summary>
    public static (double Lat, double Lon) GroundPoint(Sim3D sim, Vec3d inertial, double t)
    {
        var (lat, lon) = MoonFrame.LatLon(MoonSpin.ToFixed(inertial, sim.SpinAngleAt(t)));
        return (lat / MoonFrame.Deg, lon / MoonFrame.Deg);
    }

    /// <summary>Predicted ground track from t0 on, split where it wraps in longitude.</summary>
    public static System.Collections.Generic.List<System.Collections.Generic.List<(double Lat, double Lon)>> GroundTrack(
        Sim3D sim, Prediction3D pred, double t0)
    {
        var segments = new System.Collections.Generic.List<System.Collections.Generic.List<(double Lat, double Lon)>>();
        System.Collections.Generic.List<(double Lat, double Lon)> segment = null;
        double lastLon = double.NaN;
        for (int i = 0; i < pred.Points.Count; i++)
        {
            if (pred.Times[i] < t0) continue;
            var p = GroundPoint(sim, pred.Points[i], pred.Times[i]);
            // A longitude jump over 180 degrees means the track crossed the ±180 line, so a new
            // segment starts.
            if (segment == null || System.Math.Abs(p.Lon - lastLon) > 180.0)
            {
                segment = new System.Collections.Generic.List<(double Lat, double Lon)>();
                segments.Add(segment);
            }
            segment.Add(p);
            lastLon = p.Lon;
        }
        return segments;
    }

    /// <summary>Remaining delta-v from the rocket equation.</summary>
    public static double DeltaVLeft(Craft3D c) =>
        c.Params.ExhaustVelocity * System.Math.Log(c.Mass / c.Params.DryMass);
}
