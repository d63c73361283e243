namespace LunarLander.Core;

/// <summary>
/// Control-layer decisions shared by the game's input handling. Free of engine types (no Godot
/// calls, no drawing) so the logic itself is unit-testable.
/// </summary>
public static class ControlLogic
{
    /// <summary>Default zoom factor per scroll step / applied per second while a zoom input is held.</summary>
    public const double ZoomStep = 1.25;
    /// <summary>Left-drag crosses this canvas-pixel threshold and becomes a pan instead of a node-place click.</summary>
    public const double ClickSlopPx = 5.0;
    /// <summary>Node click selects the closest prediction point within this canvas-pixel radius.</summary>
    public const double NodePickPx = 14.0;

    /// <summary>
    /// Throttle change step: off -> (pressed) -> <see cref="C.ThrottleMin"/>; otherwise clamped to
    /// [<see cref="C.ThrottleMin"/>, <see cref="C.ThrottleMax"/>].
    /// </summary>
    public static double ApplyThrottleDelta(double throttle, double delta)
    {
        // Any upward input from off jumps straight to the minimum setting, since the engine has no
        // setting between 0 and ThrottleMin.
        if (delta > 0 && throttle == 0) return C.ThrottleMin;   // off -> starts at the minimum setting
        // Throttle can only reach 0 from this setter when it is already 0. Decreasing from a
        // running value clamps at ThrottleMin.
        if (throttle == 0) return 0;                              // delta <= 0 while off: no change
        return Math.Min(C.ThrottleMax, Math.Max(C.ThrottleMin, throttle + delta));
    }

    /// <summary>
    /// Click node placement: the prediction point nearest the clicked screen point, within
    /// <see cref="NodePickPx"/> canvas px and at least a second into the future, becomes the node time;
    /// Prograde/Radial of an existing node are kept. <c>sx/sy</c> are top-left-origin canvas coordinates.
    /// </summary>
    public static bool PlaceNodeAtScreen(GameContext ctx, double sx, double sy)
    {
        Prediction? p = ctx.Pred;
        // At least two prediction points are needed, and nodes can only be placed while flying.
        if (p == null || p.Count < 2 || ctx.Sim.Status != FlightStatus.Flying) return false;
        int best = -1;
        double bestD = double.PositiveInfinity;
        for (int i = 0; i < p.Count; i++)
        {
            var (px, py) = ctx.Cam.WorldToScreen(p.Xs[i], p.Ys[i]);
            double d2 = (px - sx) * (px - sx) + (py - sy) * (py - sy);
            // Squared pixel distance is compared, which is why the threshold below is squared too.
            if (d2 < bestD) (bestD, best) = (d2, i);
        }
        // Points less than 1 s ahead are rejected so the node never lands in the past by the time
        // it is applied. This matches EditNode's now+1 s floor.
        if (bestD > NodePickPx * NodePickPx || p.Ts[best] < 1.0) return false;
        var old = ctx.Sim.Node;
        // Ts holds times relative to now, so the node gets an absolute sim time.
        ctx.Sim.Node = new ManeuverNode(ctx.Sim.Time + p.Ts[best], old?.Prograde ?? 0, old?.Radial ?? 0);
        return true;
    }

    /// <summary>
    /// Per-frame held-input application onto the sim state: view pan, throttle, rotation with
    /// autopilot disengage, and node editing. <paramref name="node"/> carries the per-key "is held" amounts.
    /// </summary>
    public static void ApplyHeld(GameContext ctx, double rotate, double throttle, double panX, double panY,
        IEnumerable<(string Key, NodeField Field, double Sign, double Amount)> node,
        Dictionary<string, double> hold, double realDt)
    {
        var sim = ctx.Sim;
        // Pan runs at 900 canvas px per second of held input, and it works even while paused.
        if (panX != 0 || panY != 0) ctx.Cam.Pan(-panX * GamepadMapper.PanSpeedPx * realDt, -panY * GamepadMapper.PanSpeedPx * realDt);
        // While paused only the camera pans. Manual rotation is zeroed so it does not carry over
        // to unpause, but an active autopilot keeps its command.
        if (sim.Paused) { if (!ctx.Autopilot.Active) sim.RotateCmd = 0; return; }                // paused: held inputs do nothing else
        rotate = M.Clamp(rotate, -1, 1); throttle = M.Clamp(throttle, -1, 1);
        // Any manual rotation hands attitude back to the pilot. Throttle disengages only an
        // autopilot that owns the throttle.
        if (rotate != 0 && ctx.Autopilot.Active) ctx.Autopilot.Disengage(sim, "manual rotation");
        if (throttle != 0 && ctx.Autopilot.ControlsThrottle) ctx.Autopilot.Disengage(sim, "manual throttle");
        if (!ctx.Autopilot.Active) sim.RotateCmd = rotate;
        if (throttle != 0) sim.Throttle = ApplyThrottleDelta(sim.Throttle, C.ThrottleRate * realDt * throttle);

        EditNode(sim, node, hold, realDt);
    }

    /// <summary>
    /// Held-key node editing, mutating the node in place. Rate = base * (1 + 4 * hold^2) grows while a
    /// key is held; a key's hold clock is dropped on release. Time clamps to now+1s; Prograde/Radial are unbounded.
    /// </summary>
    public static void EditNode(Simulation sim, IEnumerable<(string Key, NodeField Field, double Sign, double Amount)> held,
        Dictionary<string, double> hold, double realDt)
    {
        var heldNow = new HashSet<string>();
        foreach (var (key, field, sign, amount) in held)
        {
            // Keys with no held amount are skipped. Because they are not added to heldNow, their
            // hold clock is cleared below.
            if (amount <= 0) continue;
            heldNow.Add(key);
            // The hold clock keeps running even with no node, so acceleration is already built up
            // if a node appears.
            double hd = hold.GetValueOrDefault(key) + realDt; hold[key] = hd;
            var n = sim.Node;
            if (n == null) continue;
            // The rate grows with hold time. After 1 s it is 5 times the base rate, and after 2 s
            // it is 17 times.
            double rate = 1.0 + 4 * hd * hd;
            double s = sign * amount * rate * realDt;
            switch (field)
            {
                case NodeField.Time: n.Time = Math.Max(sim.Time + 1, n.Time + s * C.NodeTimeRate); break;
                case NodeField.Prograde: n.Prograde += s * C.NodeDvRate; break;
                case NodeField.Radial: n.Radial += s * C.NodeDvRate; break;
            }
        }
        // The keys are copied first because removing entries while enumerating the dictionary
        // would throw.
        foreach (var key in new List<string>(hold.Keys)) if (!heldNow.Contains(key)) hold.Remove(key);
    }
}
