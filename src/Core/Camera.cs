using System.Globalization;

namespace LunarLander.Core;

/// <summary>
/// Viewport over the lunar surface. World units are meters (1 px == 1/Scale meters). The view is
/// rotated so the local vertical at the focus point points up (<see cref="Rot"/> = focus angle - pi/2),
/// and as the view widens its center slides toward the Moon's center (<see cref="Cx"/>, <see cref="Cy"/>).
/// </summary>
public sealed class Camera
{
    /// <summary>Canvas size the projection is computed for; updated by the render layer on resize (<see cref="Resize"/>).</summary>
    public double W, H;
    /// <summary>Free-mode focus point and the current drawing center; the center is set in <see cref="Apply"/>.</summary>
    public double FocusX, Cx, Cy;
    /// <summary>Focus point used for the current frame; set by <see cref="Apply"/>.</summary>
    private double _px;
    /// <summary>Canvas rotation about the centre, radians (<c>focus angle - pi/2</c>); set by <see cref="Apply"/>.</summary>
    public double Rot;
    /// <summary>Sin of <c>-Rot</c>, cached by <see cref="Apply"/>.</summary>
    private double _sin;
    /// <summary>Pixels per metre.</summary>
    public double Scale;

    /// <summary>A live timed fly-in, or null.</summary>
    private Transition? _trans;
    /// <summary>View half-height in metres (range [<see cref="C.CameraMinView"/>, <see cref="C.CameraMaxView"/>]).</summary>
    public double ViewHalf = C.WholeMoonView;
    /// <summary>Auto-zoom multiplier (1 = exactly the auto-zoom scale); divided by <see cref="Zoom"/> steps.</summary>
    public double Bias = 1.0;
    public string Mode = "follow";   // follow the ship / free
    public double FocusY = C.MoonRadius;
    /// <summary>The <see cref="ViewHalf"/> to hold while <see cref="Mode"/> is <c>"free"</c>.</summary>
    public double FreeView = 1000.0;
    /// <summary>Focus point used for the current frame; set by <see cref="Apply"/>.</summary>
    private double _py = C.MoonRadius;
    /// <summary>Cos of <c>-Rot</c>, cached by <see cref="Apply"/>.</summary>
    private double _cos = 1.0;
    /// <summary>True until the first update: cut straight to the target without a fly-in.</summary>
    public bool Snap = true;

    public Camera(double w = C.ScreenWidth, double h = C.ScreenHeight)
    {
        W = w;
        H = h;
        // Scale is derived from the view half-height so that ViewHalf metres fill half the canvas
        // height. For example H = 800 and ViewHalf = 2171750 give about 1.84e-4 px per metre.
        Scale = H / 2.0 / ViewHalf;
    }

    /// <summary>Update the canvas size (render layer, on window resize); the next frame's projection uses it.</summary>
    public void Resize(double w, double h)
    {
        W = w;
        H = h;
    }

    /// <summary>Auto-zoom: log-interpolated across <see cref="C.AutoZoomTable"/>.</summary>
    private static double AutoView(double alt)
    {
        var t = C.AutoZoomTable;
        // Negative terrain altitude (below ground) is treated as zero, so the first table row
        // applies.
        alt = Math.Max(alt, 0.0);
        if (alt <= t[0].Alt) return t[0].View;
        for (int i = 0; i < t.Length - 1; i++)
        {
            (double loA, double loView) = t[i];
            (double hiA, double hiView) = t[i + 1];
            if (alt <= hiA)
            {
                // f runs from 0 to 1 across the bracket. Interpolating logs makes the view grow
                // geometrically, so at alt 110 between (20,40) and (200,360) the view is 120
                // rather than the linear 200.
                double f = (alt - loA) / (hiA - loA);
                return Math.Exp(Math.Log(loView) + (Math.Log(hiView) - Math.Log(loView)) * f);
            }
        }
        // Altitudes above the last table row hold the last view and are not extrapolated.
        return t[^1].View;
    }

    /// <summary>
    /// Zoom by factor; in follow mode scales the manual bias. In free mode zoom stays centred on the
    /// screen centre unless an anchor screen point is supplied (mouse wheel), in which case the world
    /// point under the cursor stays put.
    /// </summary>
    public void Zoom(double factor, (double X, double Y)? at = null)
    {
        if (Mode == "follow")
        {
            // Bias multiplies the auto view, so dividing by factor > 1 zooms in. The clamp keeps
            // the product finite and positive before the view-range clamp in FollowTarget.
            Bias = M.Clamp(Bias / factor, 1e-4, 100000.0);
            return;
        }
        // free mode: screen-point anchored zoom
        (double X, double Y)? anchor = at is null ? null : ScreenToWorld(at.Value.X, at.Value.Y);
        FreeView = M.Clamp(FreeView / factor, C.CameraMinView, C.CameraMaxView);
        ViewHalf = FreeView;
        Apply(FocusX, FocusY);
        if (anchor is { } w)
            for (int i = 0; i < 2; i++)           // the center morph is nonlinear, so correct twice
            {
                (double x, double y) = ScreenToWorld(at!.Value.X, at!.Value.Y);
                // Shift the focus by the residual so the anchored world point lands back under the
                // cursor. Each correction moves the center and the rotation again, which is why it
                // is iterated.
                FocusX += w.X - x;
                FocusY += w.Y - y;
                Apply(FocusX, FocusY);
            }
    }

    /// <summary>Pan by pixel delta; switches to free mode.</summary>
    public void Pan(double dxPx, double dyPx)
    {
        // Leaving follow mode starts the free focus where the view currently is, so the first pan
        // does not jump. It also cancels any fly-in.
        if (Mode != "free") { Mode = "free"; FocusX = _px; FocusY = _py; FreeView = ViewHalf; _trans = null; }
        // Pixels become metres in the rotated frame. Screen x is negated so the world moves with
        // the drag, and screen y points down.
        double step = -dxPx / Scale, stepR = dyPx / Scale;
        double c = Math.Cos(Rot), s = Math.Sin(Rot);
        double nx = FocusX + step * c - stepR * s;
        double ny = FocusY + step * s + stepR * c;
        double r = M.Hypot(nx, ny);
        // Panning keeps the focus radius between half a Moon radius and 20 radii. The direction is
        // kept and only the distance is rescaled.
        double rOk = M.Clamp(r, C.MoonRadius * 0.5, 20 * C.MoonRadius);
        FocusX = nx * rOk / r;
        FocusY = ny * rOk / r;
    }

    public void FocusShip()
    {
        StartTransition();
        Mode = "follow"; Bias = 1.0;
    }

    public void FocusPoint(double x, double y, double viewHalf)
    {
        StartTransition();
        Mode = "free";
        // aim slightly above the point, radially outward
        double r0 = M.Hypot(x, y);
        // Scaling the position radially by liftScale lifts the focus by 0.3*viewHalf metres. For
        // example viewHalf 1000 at the surface gives a 300 m lift.
        double liftScale = 1.0 + 0.3 * viewHalf / r0;                // ~30% of the view above
        FocusX = x * liftScale;
        FocusY = y * liftScale;
        FreeView = viewHalf;
    }

    /// <summary>
    /// The tolerance avoids reporting manual zoom after repeated multiply and divide leaves Bias at
    /// almost exactly 1.
    /// </summary>
    public bool Manual => Mode == "free" || Math.Abs(Bias - 1.0) > 1e-9;
    public string ZoomLabel() => Mode == "free" ? "FREE (F = ship)"
        : Math.Abs(Bias - 1.0) < 1e-9 ? "AUTO" : "AUTO x" + (1.0 / Bias).ToString("G3", CultureInfo.InvariantCulture);

    private void StartTransition()
    {
        // The transition starts from the last applied focus (_px, _py), so there must have been at
        // least one Apply. Before the first update there is none, and Update cuts instead.
        if (Snap) return; // the very first frame snaps, no fly-in
        _trans = new Transition
        {
            Phi = Math.Atan2(_py, _px), R = M.Hypot(_px, _py),
            View = ViewHalf, T = 0,
        };
    }

    private (double X, double Y, double ViewHalf) FollowTarget(double craftX, double craftY, double altTerrain)
    {
        double baseView = M.Clamp(AutoView(altTerrain) * Bias, C.CameraMinView, C.CameraMaxView);
        double r = M.Hypot(craftX, craftY);
        // The focus is pushed toward the Moon's center so the craft sits above screen center.
        // Capping by 4*ViewHalf limits the offset while the current view is still much narrower
        // than the target.
        double shift = 0.3 * Math.Min(baseView, ViewHalf * 4.0);
        return (craftX - craftX / r * shift, craftY - craftY / r * shift, baseView);
    }

    /// <summary>
    /// Per-frame camera update: target (auto-zoom/follow or free focus+view), then either the
    /// angle+log-range fly-in (<see cref="StartTransition"/>, after a <see cref="FocusShip"/> /
    /// <see cref="FocusPoint"/>), a cut, or a per-frame log-lerp of <see cref="ViewHalf"/>.
    /// Called by the render layer each frame with the craft position and terrain altitude.
    /// </summary>
    public void Update(double dt, double craftX, double craftY, double altTerrain)
    {
        double targetX, targetY, targetViewHalf;
        if (Mode == "follow") (targetX, targetY, targetViewHalf) = FollowTarget(craftX, craftY, altTerrain);
        else (targetX, targetY, targetViewHalf) = (FocusX, FocusY, FreeView);

        if (_trans is { } tr)
        {
            tr.T += dt;
            // u is the normalized progress from 0 to 1 and finishes the fly-in after CameraFlyTime
            // seconds of accumulated dt.
            double u = Math.Min(tr.T / C.CameraFlyTime, 1.0);
            double s = u * u * (3.0 - 2.0 * u);         // smoothstep ease
            double targetPhi = Math.Atan2(targetY, targetX);
            double targetR = M.Hypot(targetX, targetY);
            // Interpolating in polar angle and radius keeps the path around the Moon instead of
            // cutting through it. Wrap picks the shorter direction.
            double phi = tr.Phi + M.Wrap(targetPhi - tr.Phi) * s;      // signed angle keeps the short way around
            double rr = tr.R + (targetR - tr.R) * s;
            targetX = rr * Math.Cos(phi);
            targetY = rr * Math.Sin(phi);
            // distance swept along the arc and radially; zoom out mid-flight when it exceeds both views
            double arc = Math.Abs(M.Wrap(targetPhi - tr.Phi)) * Math.Min(tr.R, targetR) + Math.Abs(targetR - tr.R);
            double logV0 = Math.Log(tr.View), logV1 = Math.Log(targetViewHalf);
            // The hump is the log-excess of the travel distance over the larger end view.
            // sin(pi*s) is zero at both ends, so the start and final views are unchanged while
            // mid-flight zooms out enough to show the path.
            double hump = Math.Max(0.0, Math.Log(Math.Max(0.6 * arc, 1.0)) - Math.Max(logV0, logV1));
            ViewHalf = Math.Exp(logV0 + (logV1 - logV0) * s + hump * Math.Sin(Math.PI * s));
            if (u >= 1.0) _trans = null;
        }
        else if (Snap || Mode == "free")
            ViewHalf = targetViewHalf;                  // cuts (launch); free-mode zooms snap too (mouse-wheel responsiveness)
        else
        {
            // This is a frame-rate independent exponential approach. At smoothing 4 and dt = 1/60
            // about 6.5% of the log gap closes per frame.
            double a = 1.0 - Math.Exp(-C.CameraZoomSmoothing * dt);     // per-frame log-space lerp
            double logV = Math.Log(ViewHalf);
            ViewHalf = Math.Exp(logV + (Math.Log(targetViewHalf) - logV) * a);
        }
        // Snap is cleared only after the first frame, so FocusShip or FocusPoint called before any
        // update also cut.
        Snap = false;
        Apply(targetX, targetY);
    }

    /// <summary>Recompute Scale/Rot and the drawing center for this frame from focus point (px, py).</summary>
    private void Apply(double px, double py)
    {
        // Scale is recomputed here because Zoom and Update both change ViewHalf before calling
        // Apply.
        Scale = H / 2.0 / ViewHalf;
        _px = px;
        _py = py;
        // Between those two view sizes the drawing center blends from the focus point to the
        // Moon's center. At s = 1 the whole Moon is centered.
        double s = M.Smoothstep(434350.0, 1563660.0, ViewHalf);
        Cx = px * (1.0 - s);                               // center slides toward the Moon's center on wide views
        Cy = py * (1.0 - s);
        Rot = Math.Atan2(py, px) - Math.PI / 2.0;
        // The rotation terms are cached once per Apply for the bulk projection. ScreenToWorld
        // recomputes them from Rot, so the two stay consistent only while Rot is set here.
        _cos = Math.Cos(-Rot);
        _sin = Math.Sin(-Rot);
    }

    /// <summary>
    /// World (x, y) -> screen pixel: translate to the center (<see cref="Cx"/>, <see cref="Cy"/>),
    /// rotate by <c>-Rot</c>, scale by <see cref="Scale"/>, flip Y.
    /// </summary>
    public (double Sx, double Sy) WorldToScreen(double x, double y)
    {
        double dx = x - Cx, dy = y - Cy;
        double rx = dx * _cos - dy * _sin, ry = dx * _sin + dy * _cos;
        return (W / 2.0 + rx * Scale, H / 2.0 - ry * Scale);
    }

    /// <summary>Bulk <see cref="WorldToScreen"/> into preallocated arrays (sized at least <c>xs.Length</c>).</summary>
    public void WorldToScreenMany(double[] xs, double[] ys, double[] sx, double[] sy)
    {
        // The loop length is taken from xs, so ys, sx and sy must each be at least that long.
        for (int i = 0; i < xs.Length; i++)
        {
            double dx = xs[i] - Cx, dy = ys[i] - Cy;
            sx[i] = W / 2.0 + (dx * _cos - dy * _sin) * Scale;
            sy[i] = H / 2.0 - (dx * _sin + dy * _cos) * Scale;
        }
    }

    /// <summary>Screen pixel -> world (x, y), inverse of <see cref="WorldToScreen"/> for the current <see cref="Rot"/>/<see cref="Cx"/>/<see cref="Cy"/>.</summary>
    public (double X, double Y) ScreenToWorld(double sx, double sy)
    {
        // This inverts WorldToScreen. Undo the offset and the scale, flip y, then rotate by +Rot
        // back to world axes.
        double rx = (sx - W / 2.0) / Scale;                 // rotated frame
        double ry = -(sy - H / 2.0) / Scale;
        double c = Math.Cos(Rot), s = Math.Sin(Rot);
        return (Cx + rx * c - ry * s, Cy + rx * s + ry * c);
    }

    /// <summary>World angle -> screen angle.</summary>
    public double ScreenAngle(double worldAngle) => worldAngle - Rot;

    /// <summary>Half the screen diagonal in metres.</summary>
    public double HalfDiagonalM() => M.Hypot(W, H) * 0.5 / Scale;

    private sealed class Transition
    {
        public double Phi;
        public double R;
        public double View;
        public double T;
    }
}
