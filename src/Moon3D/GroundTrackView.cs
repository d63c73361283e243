using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D
{
    // The always-on coverage strip: a lat/lon map with the ground track as a polyline, your heading
    // arrow, the retro-site marker, a flyby target, and the impact point - so "did I nail it", or
    // "which way along the ribbon is the target", is obvious at a glance.
    //
    // It has two views - toggle with M. The default is a 24 x 12 degree box following the
    // spacecraft, with the bigger named features drawn on it so you can see which one you are
    // heading for; global mode shows the whole Moon with its biggest named features. The box is
    // cropped from the lunar basemap, scrolled to match, so long tracks wrap across the map correctly.
    public partial class GroundTrackView : Control
    {
        public const float W = 480f, H = 240f;
        static readonly Color Bg = Gfx.Rgb(8, 11, 20, 245), Border = Gfx.Rgb(60, 72, 96), TrackCol = Gfx.Rgb(80, 200, 255),
            NodeCol = Gfx.Rgb(255, 170, 60), CraftCol = Gfx.Rgb(255, 255, 255), SiteCol = Gfx.Rgb(60, 230, 120),
            ImpactCol = Gfx.Rgb(255, 70, 60), Grid = Gfx.Rgb(255, 255, 255, 40), Dim = Gfx.Rgb(170, 180, 195);

        public Flight3DInfo Info;
        public Texture2D Map; // the lunar basemap this view crops a window out of
        public bool Global;   // false: local 24 x 12 deg box; true: the whole Moon

        // The current view window in lat/lon degrees.
        double _lon0, _lat0, _spanLon, _spanLat;

        // Screen position of a lat/lon within the current window.
        Vector2 ToScreen(double lat, double lon)
        {
            double dl = lon - _lon0;
            // Keeps the result within -180..180 of the window centre. Example: lon0 = 170, lon =
            // -175 gives dl = -345, wrapped to 15, so the point sits just right of centre rather
            // than far off screen.
            dl -= 360.0 * Math.Floor((dl + 180.0) / 360.0); // wrap into -180..180 around the window centre
            return new Vector2((float)(((dl / _spanLon) + 0.5) * W),
                               (float)((0.5 - (lat - _lat0) / _spanLat) * H));
        }

        public override void _Draw()
        {
            var sim = Info?.Sim;
            if (sim == null) { return; }
            DrawRect(new Rect2(0, 0, W, H), Bg);
            var (latR, lonR) = sim.LatLon();
            double clat = latR / MoonFrame.Deg, clon = lonR / MoonFrame.Deg;

            if (Global) { _lon0 = 0; _lat0 = 0; _spanLon = 360; _spanLat = 180; } // the whole Moon
            else
            {
                // A 24 x 12 ground box, following the sub-point.
                _spanLon = 24; _spanLat = 12;
                // Longitude needs no clamp, because ToScreen and DrawMap both wrap around the
                // seam.
                _lon0 = clon;
                // Clamped so the 12 degree box never reaches past a pole; near a pole the craft
                // then sits off centre instead of the box showing latitudes beyond 90.
                _lat0 = Math.Clamp(clat, -90 + _spanLat / 2, 90 - _spanLat / 2);
            }
            DrawMap();
            // Graticule every 5 deg locally, 30 deg globally.
            double grat = Global ? 30 : 5;
            for (double lon = -180; lon < 180; lon += grat)
            {
                // Vertical lines are placed using the window's own latitude, so only their x
                // position matters; lines that wrap off screen are skipped.
                var sp = ToScreen(_lat0, lon);
                if (sp.X >= 0 && sp.X <= W) { DrawLine(new Vector2(sp.X, 0), new Vector2(sp.X, H), Grid); }
            }
            for (double lat = -90 + grat; lat < 90; lat += grat)
            {
                var sp = ToScreen(lat, _lon0);
                if (sp.Y >= 0 && sp.Y <= H) { DrawLine(new Vector2(0, sp.Y), new Vector2(W, sp.Y), Grid); }
            }
            // Feature names, so you can see what the track is heading for.
            if (Info.LabelsEnabled && Info.Catalog != null) { DrawNames(); }

            bool flying = sim.Status == FlightStatus.Flying;
            if (flying && Info.Pred != null) { DrawTrack(sim, Info.Pred, sim.Time, TrackCol, 2f); }
            // The node prediction's track starts from the node time, not from the current time.
            if (flying && Info.NodePred != null && sim.Node != null) { DrawTrack(sim, Info.NodePred, sim.Node.Time, NodeCol, 1.5f); }

            // The site position is computed even when there is no site, but the marker is only
            // drawn when HasSite is true.
            var (sLat, sLon) = MoonFrame.LatLon(sim.SiteDir);
            var sitePt = ToScreen(sLat / MoonFrame.Deg, sLon / MoonFrame.Deg);
            if (sim.HasSite)
            {
                DrawColoredPolygon(new[] { sitePt + new Vector2(0, -6), sitePt + new Vector2(5, 0),
                                           sitePt + new Vector2(0, 6), sitePt + new Vector2(-5, 0) }, SiteCol);
            }

            var flyby = Info.Flyby;
            if (flyby != null)
            {
                var (fl, fo) = MoonFrame.LatLon(flyby.Dir);
                var fp = ToScreen(fl / MoonFrame.Deg, fo / MoonFrame.Deg);
                var fc = Gfx.Rgb(110, 230, 255);
                DrawArc(fp, 6, 0, Mathf.Tau, 16, fc, 2f);
                // The name is clamped so about 100 px of it stays on the panel.
                Gfx.Text(this, flyby.Name, Math.Clamp(fp.X + 8, 2, W - 100), fp.Y - 7, 11, fc);
            }
            if (flying && Info.Pred != null && Info.Pred.Impacts)
            {
                var (il, io) = MoonFrame.LatLon(Info.Pred.ImpactFixed);
                var ip = ToScreen(il / MoonFrame.Deg, io / MoonFrame.Deg);
                const float s = 5f;
                DrawLine(ip + new Vector2(-s, -s), ip + new Vector2(s, s), ImpactCol, 2f);
                DrawLine(ip + new Vector2(-s, s), ip + new Vector2(s, -s), ImpactCol, 2f);
            }

            var craft = ToScreen(clat, clon);
            var hdg = FlightData3D.TrackHeading(sim);
            if (hdg != null)
            {
                double rad = hdg.Value * MoonFrame.Deg;
                // Heading is in degrees clockwise from north; screen y grows downward, so north is
                // -y.
                var tip = craft + new Vector2((float)(12 * Math.Sin(rad)), (float)(-12 * Math.Cos(rad)));
                DrawLine(craft, tip, CraftCol, 2f);
            }
            DrawCircle(craft, 4f, CraftCol);

            string title = Global ? "GROUND TRACK  whole Moon  [M]" : "GROUND TRACK  24 x 12 deg  [M]";
            DrawRect(new Rect2(0, 0, W, 18), Gfx.Rgb(8, 11, 20, 200));
            Gfx.Text(this, title, 6, 2, 11, Dim);
            // Current lat/lon, so a place you hear about can be found for an itinerary.
            string pos = $"{Fmt.F(Math.Abs(clat), 2)} {(clat >= 0 ? "N" : "S")}  {Fmt.F(Math.Abs(clon), 2)} {(clon >= 0 ? "E" : "W")}";
            Gfx.Text(this, pos, W - Gfx.TextWidth(pos, 11) - 6, 2, 11, Dim);
            DrawRect(new Rect2(0, 0, W, H), Border, false, 1f);
        }

        // Named features that fit the current window, big ones first, skipping overlaps - so the
        // whole-Moon view still only shows the big names.
        void DrawNames()
        {
            const double kmPerDeg = 30.32335042414948; // the Moon's circumference / 360
            // The size threshold scales with the window width: locally 24 * 30.32 * 0.035 is about
            // 25 km, globally 360 * 30.32 * 0.03 is about 327 km.
            double minDiam = _spanLon * kmPerDeg * (Global ? 0.03 : 0.035); // features at least this wide (craters from 0.3 of it)
            var cand = new List<LunarFeature>();
            foreach (var f in Info.Catalog.All)
            {
                if (f.Kind == FeatureKind.Satellite) { continue; }
                // Craters pass at 0.3 of the threshold, so locally any crater over about 7.6 km is
                // kept.
                if (f.DiameterKm < minDiam && !(f.Kind == FeatureKind.Crater && f.DiameterKm > minDiam * 0.3)) { continue; }
                var sp = ToScreen(f.LatDeg, f.LonDeg);
                // The top 18 pixels are left out because the title bar is drawn over them.
                if (sp.X < 0 || sp.X > W || sp.Y < 18 || sp.Y > H) { continue; }
                cand.Add(f);
            }
            // Largest first, with craters weighted times 3, so they beat other feature kinds of
            // similar size when labels overlap.
            cand.Sort((a, b) => (b.DiameterKm * (b.Kind == FeatureKind.Crater ? 3 : 1))
                .CompareTo(a.DiameterKm * (a.Kind == FeatureKind.Crater ? 3 : 1)));
            int n = 0;
            var placed = new List<Rect2>();
            foreach (var f in cand)
            {
                // Caps the label count at 28 in the global view and 22 in the local one;
                // overlapping labels are skipped and do not count.
                if (n >= (Global ? 28 : 22)) { break; }
                var sp = ToScreen(f.LatDeg, f.LonDeg);
                int fs = f.Kind == FeatureKind.Crater ? 12 : 11;
                float wid = Gfx.TextWidth(f.Name, fs);
                // Keeps the whole label inside the panel, even when that pulls it away from its
                // feature dot.
                float x = Mathf.Clamp(sp.X - wid / 2, 2, W - wid - 2);
                var r = new Rect2(x - 2, sp.Y, wid + 4, Gfx.TextHeight(fs));
                bool clash = false;
                foreach (var p in placed) { if (p.Intersects(r)) { clash = true; break; } }
                if (clash) { continue; }
                placed.Add(r);
                n++;
                var kc = FeatureLabels.KindColor(f.Kind);
                kc.A = 0.9f;
                DrawCircle(sp, 1.5f, kc);
                // A dark copy offset by one pixel acts as a shadow, so names stay readable over
                // the basemap.
                Gfx.Text(this, f.Name, x + 1, sp.Y + 3, fs, new Color(0, 0, 0, 0.8f));
                Gfx.Text(this, f.Name, x, sp.Y + 2, fs, kc);
            }
        }

        // The basemap cropped to the current window, wrapping across the texture's left/right
        // seam when the window crosses it.
        void DrawMap()
        {
            if (Map == null) { Gfx.TextCentered(this, "building map...", W / 2, H / 2 - 8, 12, Dim); return; }
            float tw = Map.GetWidth(), th = Map.GetHeight();
            double minLon = _lon0 - _spanLon / 2, maxLat = _lat0 + _spanLat / 2;
            float sx = (float)(((minLon + 180) / 360) * tw);
            float sy = (float)(((90 - maxLat) / 180) * th);
            float sw = (float)(_spanLon / 360 * tw);
            float sh = (float)(_spanLat / 180 * th);
            // Normalise the source x into 0..tw; a negative minLon (window left of -180) would
            // otherwise give a negative offset. Example: tw = 2048, sx = -50 becomes 1998.
            sx = ((sx % tw) + tw) % tw;
            if (sx + sw <= tw)
            {
                DrawTextureRectRegion(Map, new Rect2(0, 0, W, H), new Rect2(sx, sy, sw, sh), null);
                return;
            }
            // The window runs past the texture's right edge, so it is drawn in two pieces. part is
            // the texels left before the seam, split the screen x where they end. Example: tw =
            // 2048, sx = 1998, sw = 136: part = 50, split = 480 * 50 / 136 = about 176.
            float part = tw - sx;
            float split = W * part / sw;
            DrawTextureRectRegion(Map, new Rect2(0, 0, split, H), new Rect2(sx, sy, part, sh), null);
            // The rest of the window (sw - part texels) is taken from the texture's left edge, so
            // the map wraps across the -180/180 seam.
            DrawTextureRectRegion(Map, new Rect2(split, 0, W - split, H), new Rect2(0, sy, sw - part, sh), null);
        }

        // The ground track of a prediction, broken where it crosses the window seam.
        void DrawTrack(Sim3D sim, Prediction3D pred, double t0, Color col, float width)
        {
            foreach (var seg in FlightData3D.GroundTrack(sim, pred, t0))
            {
                var pts = new List<Vector2>(seg.Count);
                Vector2? prev = null;
                foreach (var (lat, lon) in seg)
                {
                    var p = ToScreen(lat, lon);
                    // A jump of more than half the width between neighbouring samples means the
                    // longitude wrapped around the window edge; joining them would streak a line
                    // across the whole map, so the polyline is flushed and restarted.
                    if (prev != null && Math.Abs(p.X - prev.Value.X) > W / 2) // crossed the window seam
                    {
                        // A single point makes no line, so runs shorter than two points are
                        // dropped.
                        if (pts.Count > 1) { DrawPolyline(pts.ToArray(), col, width, true); }
                        pts.Clear();
                    }
                    pts.Add(p);
                    prev = p;
                }
                if (pts.Count > 1) { DrawPolyline(pts.ToArray(), col, width, true); }
            }
        }
    }

    // The guided flight mode's panel: the lesson step's title, lines and hints, with Next, Back
    // and (when the step has one) Show me buttons.
    public partial class Guide3DView : Control
    {
        static readonly Color ButtonText = Gfx.Rgb(120, 200, 255);
        /// <summary>
        /// Hit rectangles are rebuilt on each draw, so clicks always match the buttons last shown.
        /// </summary>
        readonly List<(Rect2 r, System.Action act)> _buttons = new();

        public Flight3DInfo Info;

        float Button(float right, string label, bool enabled, System.Action act)
        {
            float wid = Gfx.TextWidth(label, 12) + 16, h = 18;
            var r = new Rect2(right - wid, 3, wid, h);
            DrawRect(r, enabled ? Gfx.Rgb(30, 42, 70) : Gfx.Rgb(22, 26, 38));
            DrawRect(r, enabled ? Gfx.Rgb(90, 130, 190) : Gfx.Rgb(50, 58, 75), false, 1f);
            Gfx.Text(this, label, r.Position.X + 8, r.Position.Y + 2, 12, enabled ? ButtonText : Gfx.Rgb(80, 90, 105));
            // Disabled buttons are drawn but not registered, so clicking them does nothing.
            if (enabled) { _buttons.Add((r, act)); }
            // Returns the x for the next button to its left, with a 6 px gap, so buttons lay out
            // right to left.
            return r.Position.X - 6;
        }

        public override void _GuiInput(InputEvent ev)
        {
            if (ev is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) { return; }
            foreach (var (r, act) in _buttons)
            {
                if (!r.HasPoint(mb.Position)) { continue; }
                // Only the first matching button acts, and the click is consumed, so it does not
                // reach controls underneath.
                act();
                AcceptEvent();
                // Redraw right away so the panel shows the new step.
                QueueRedraw();
                break;
            }
        }

        public override void _Draw()
        {
            _buttons.Clear();
            var guide = Info?.Guide;
            if (guide == null || !guide.Enabled) { return; }
            var size = Size;
            var step = guide.Step;
            DrawRect(new Rect2(Vector2.Zero, size), Gfx.Rgb(14, 18, 32, 235));
            DrawRect(new Rect2(Vector2.Zero, size), Gfx.Rgb(230, 190, 70), false, 1f);

            float pad = 8, y = 6;
            // Index can run past the last step once the lesson is done, so the count is capped at
            // the step total.
            string head = $"GUIDE  ({Math.Min(guide.Index + 1, guide.Steps.Count)}/{guide.Steps.Count})   H hide";
            if (guide.Reviewing) { head += "   - looking back: Next returns"; }
            Gfx.Text(this, head, pad, y, 12, Gfx.Rgb(150, 160, 175));

            // Buttons, right to left: Show me (when the step has one), Next, Back.
            bool pad3d = Info.Pad.Connected;
            float right = size.X - 6;
            if (step != null && step.ShowMe != null)
            {
                right = Button(right, pad3d ? "Show me" : "Show me (G)", true, () => guide.ShowMe(Info));
            }
            // Next is disabled once there are no more steps.
            right = Button(right, pad3d ? "Next >" : "Next > (Tab)", step != null, guide.Next);
            // Back is also enabled after completion, so the last step can be revisited.
            Button(right, pad3d ? "< Back" : "< Back (`)", guide.Index > 0 || guide.Done, guide.Back);
            y += 18;

            if (step == null)
            {
                Gfx.Text(this, "Lesson complete!", pad, y, 14, Gfx.Rgb(90, 230, 130));
                return;
            }
            bool passed = guide.Passed;
            Gfx.Text(this, step.Title + (passed ? "  - done!" : ""), pad, y, 14,
                passed ? Gfx.Rgb(90, 230, 130) : Gfx.Rgb(240, 210, 110));
            y += 22;
            foreach (string line in step.Text)
            {
                Gfx.Text(this, line, pad, y, 12, Gfx.Rgb(210, 218, 230));
                y += 16;
            }
            y += 4;
            // The hint says continue when the step has no check or is being reviewed, and skip
            // otherwise.
            var tips = new List<string> { (step.Check == null || guide.Reviewing ? "continue" : "skip") + (pad3d ? " (menu)" : ": Tab") };
            if (step.ShowMe != null) { tips.Add(pad3d ? step.ShowMeLabel + " (menu)" : "G: " + step.ShowMeLabel); }
            // Hints are clamped to stay inside the panel when the step text runs long.
            Gfx.Text(this, string.Join("   ", tips), pad, Math.Min(y, size.Y - 18), 12, Gfx.Rgb(120, 200, 255));
        }
    }
}
