using System;
using System.Collections.Generic;

namespace LunarLander.Core3D
{
    /// <summary>The 3D autopilot — mode names, the steering each mode computes, and the human-readable
    /// descriptions (shown in the modes panel). The autopilot itself is Autopilot3D; this file
    /// keeps the parts its programs share: the per-frame steering
    /// (Steer) and the reference directions (Retrograde / Upright / Facing).</summary>
    public static class Autopilot3DInfo
    {
        /// <summary>Point the engine along dir (optionally holding a facing), set the rotation command, and
        /// return the angle between the craft's up axis and dir.</summary>
        public static double Steer(Sim3D sim, Vec3d dir, Vec3d? facing = null)
        {
            Craft3D craft = sim.Craft;
            // Stored normalised so the target direction shown is unit-length whatever length dir
            // has.
            sim.ApTarget = dir.Normalized();
            sim.RotateCmd = Guidance3D.AttitudeCmd(craft, dir, facing);
            // Clamped because rounding can push the dot product just past ±1, where Acos returns
            // NaN. The result is in radians, 0..π.
            return Math.Acos(Math.Clamp(craft.Up.Dot(dir.Normalized()), -1.0, 1.0));
        }

        /// <summary>Against the motion relative to the ground; straight up when nearly at rest.</summary>
        public static Vec3d Retrograde(Sim3D sim)
        {
            Vec3d v = sim.RelativeVelocity;
            // Under 0.5 the velocity direction is mostly noise, so local up is used instead.
            return v.Length > 0.5 ? -v.Normalized() : sim.LocalUp;
        }

        public static Vec3d Upright(Sim3D sim) => sim.LocalUp;

        /// <summary>
        /// The second element of the track frame.
        /// </summary>
        public static Vec3d Facing(Sim3D sim) => FlightData3D.TrackFrame(sim).Item2;

        /// <summary>The names the 3D driver shows (one per AutopilotMode3D index).</summary>
        public static readonly Dictionary<int, string> Names = new()
        {
            [(int)AutopilotMode3D.AutoLand] = "AUTO-LAND",
            [(int)AutopilotMode3D.LandSoft] = "TOUCHDOWN",
            [(int)AutopilotMode3D.ManeuverLift] = "EXECUTE NODE",
            [(int)AutopilotMode3D.ReachCircularOrbit] = "CIRCULARIZE",
            [(int)AutopilotMode3D.LowerPeriapsis] = "DEORBIT",
            [(int)AutopilotMode3D.HoldRetrograde] = "HOLD RETROGRADE",
            [(int)AutopilotMode3D.HoldUpright] = "HOLD UPRIGHT",
            [(int)AutopilotMode3D.AlignPlane] = "ALIGN PLANE",
            [(int)AutopilotMode3D.FlyBy] = "FLYBY",
            [(int)AutopilotMode3D.LowerApoapsis] = "ORBIT CHANGE",
            [(int)AutopilotMode3D.Mission] = "MISSION",
            [(int)AutopilotMode3D.Tanker] = "RENDEZVOUS",
        };

        /// <summary>A one-line description of what each mode does — shown in the MODES panel under its
        /// name, so the panel reads without reverse-engineering the guidance code. Wording
        /// deliberately includes the words a player would expect ("node", "circle").</summary>
        public static readonly Dictionary<int, string> Descriptions = new()
        {
            [(int)AutopilotMode3D.AutoLand] = "the whole landing from here, onto the target",
            [(int)AutopilotMode3D.LandSoft] = "gentle descent onto the ground below",
            [(int)AutopilotMode3D.ManeuverLift] = "fly the planned maneuver node",
            [(int)AutopilotMode3D.ReachCircularOrbit] = "make the orbit circular at the next apsis",
            [(int)AutopilotMode3D.LowerPeriapsis] = "drop the orbit to 15 km before the target",
            [(int)AutopilotMode3D.HoldRetrograde] = "point the engine against the motion",
            [(int)AutopilotMode3D.HoldUpright] = "point the engine straight down (upright)",
            [(int)AutopilotMode3D.AlignPlane] = "swing the orbit over the target",
            [(int)AutopilotMode3D.FlyBy] = "pass over the chosen feature at the chosen height",
            [(int)AutopilotMode3D.LowerApoapsis] = "fly the burns to the orbit set in the planner",
            [(int)AutopilotMode3D.Mission] = "the whole plan: orbit change, then land on the site",
            [(int)AutopilotMode3D.Tanker] = "to the tanker: orbit change, catch up, dock, fill up",
        };
    }
}
