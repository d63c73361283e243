using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// Carries the orbit over a ground target at a set height: turn the plane so the pass
/// crosses its track, dig the pass deep or shallow, then coast over it.  The target is
/// the feature the pilot chose, and each leg is re-planned from where the craft got to.
/// </summary>
public sealed class FlybyProgram : Program3D
{
    private readonly FlybyTarget _tg;
    private ExecuteNode3D _node;

    /// <summary>The closest approach over the target: its time, crossrange miss and height.</summary>
    private FlybyPass _pass;

    public FlybyProgram(Sim3D sim, FlybyTarget tg)
    {
        Number = 9;
        _tg = tg ?? throw new ProgramRefused("no flyby target: choose a feature (Y, or the menu)");
        Craft3D c = sim.Craft;
        var el = Orbit3D.Elements(c.Pos, c.Vel, sim.Mu);
        if (el.E >= 1) throw new ProgramRefused("orbit is unbound");
        // Periapsis is measured above the Moon's mean radius; under 3 km the orbit is too low to
        // plan a flyby from.
        if (el.Periapsis - MoonFrame.Radius < 3000) throw new ProgramRefused("too low: get into orbit first");
        Plan(sim);
    }

    /// <summary>Plan the leg from where the craft is now: turn the plane if the track is off, then write the height the pass should be at into the apsis, and coast over.</summary>
    private void Plan(Sim3D sim)
    {
        var el = Orbit3D.Elements(sim.Craft.Pos, sim.Craft.Vel, sim.Mu);
        // Crossrange is judged on a pass at least a quarter period plus a minute away, leaving
        // time to make the plane change before it.
        _pass = Flyby3D.NextPass(sim, _tg, 0.25 * el.Period + 60);
        _node = null;
        // A pass too far off, or off track by more than the align limit, needs the plane turned
        // before the height is worth setting.
        if (!_pass.Valid || System.Math.Abs(_pass.Crossrange) > Flyby3D.AlignAbove)
        {
            var align = Flyby3D.AlignNode(sim, _tg)
                ?? throw new ProgramRefused("cannot plan the plane change");
            _node = new ExecuteNode3D(sim, align);
            Phase = "align";
            return;
        }
        var lap = Flyby3D.NextPass(sim, _tg, 0.5 * el.Period + 60);
        var near = Flyby3D.NextPass(sim, _tg, 0);
        // The near pass is accepted on a looser 1 km crossrange, since it is already too close to
        // align for.
        if (System.Math.Abs(near.Altitude - _tg.Altitude) <= Flyby3D.AltitudeTolerance(_tg)
            && System.Math.Abs(near.Crossrange) <= 1000)
        {
            // On track and at the wanted height already: coast over it on this orbit.
            _pass = near;
            Phase = "coast";
            return;
        }
        // Otherwise the height is judged on the pass half a lap or more away, the one the apsis
        // burn is aimed at.
        if (System.Math.Abs(lap.Altitude - _tg.Altitude) > Flyby3D.AltitudeTolerance(_tg))
        {
            var alt = Flyby3D.AltitudeNode(sim, _tg)
                ?? throw new ProgramRefused("cannot plan the height burn");
            _node = new ExecuteNode3D(sim, alt);
            Phase = "height";
            return;
        }
        // On track at the wanted height on the far side of the orbit, already: coast round to it.
        _pass = lap;
        Phase = "coast";
    }

    public override bool Step(Autopilot3D ap, Sim3D sim, double dt)
    {
        // A leg is a plane change or a height burn, then coasting: the node walks the burn,
        // and when it is done the leg is planned again from wherever the craft got to.
        if (_node != null)
        {
            // When the burn finishes the next leg is planned from the state the burn left, not the
            // one foreseen.
            if (_node.Step(ap, sim, dt)) Plan(sim);
            return false;
        }
        // Coasting: the throttle is down and the nose is kept on the feature, so the pass is
        // over it facing it.
        sim.Throttle = 0;
        // The aim point is the target direction now, scaled to the pass radius, taken from the
        // craft's position.
        Vec3d toTarget = _tg.InertialAt(sim).Invoke(sim.Time) * _tg.PassRadius - sim.Craft.Pos;
        Autopilot3DInfo.Steer(sim, sim.LocalUp, toTarget);
        // The program ends a minute after the closest approach.
        return sim.Time > _pass.Time + 60;
    }

    public override string Status(Sim3D sim)
    {
        if (_node != null)
        {
            string what = Phase == "align" ? "turning the orbit over " + _tg.Name + ": " : "setting the pass height: ";
            return what + _node.Status(sim);
        }
        double wait = _pass.Time - sim.Time;
        if (wait >= 0) return $"pass over {_tg.Name} in {Fmt.Time(wait)}, {Fmt.Dist(_pass.Altitude)} up";
        return "passing " + _tg.Name;
    }

    /// <summary>
    /// Time can be skipped up to two minutes before the pass, so the craft is steered on the
    /// feature before it arrives.
    /// </summary>
    public override double? WaitUntil(Sim3D sim) => _node != null ? _node.WaitUntil(sim) : _pass.Time - 120;
}
