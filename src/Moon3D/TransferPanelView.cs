using System;

using Godot;

using LunarLander.Core;
using LunarLander.Core3D;
using LunarLander.Game;

namespace LunarLander.Moon3D;

/// <summary>
/// The orbit-change plan, as a bar: what it is, each burn's node and countdown, and who flies
/// it. It's the whole point: an orbit change is several burns, and this is what tells you
/// which one is next and when.
/// </summary>
public partial class TransferPanelView : Control
{
	public Flight3DInfo Info;

	// name / delta-v + time / howto
	const int LineH = 19;

	public static float HeightFor(Flight3DInfo info)
	{
		// header + footer around the steps, and at least one row.
		int rows = Math.Max(1, info.TransferPlan is { Problem: null } ? info.TransferPlan.Steps.Count : 1);
		// A plan that is missing or has a problem still takes one row, for its message. For
		// example, three steps give 56 + 19*3 = 113.
		return 56 + LineH * rows;
	}

	public override void _Draw()
	{
		var tr = Info?.Transfer;
		var sim = Info?.Sim;
		// Nothing is drawn, not even the background, until both the transfer and the sim exist.
		if (tr == null || sim == null) return;

		var size = Size;
		var border = GlobeView.TargetCol;
		DrawRect(new Rect2(Vector2.Zero, size), Gfx.Rgb(14, 18, 32, 235));
		DrawRect(new Rect2(Vector2.Zero, size), border, false, 1);

		float x = 8, y = 6;

		// ── the panel's name, and who holds the stick ────────────────────
		var active = Info.Autopilot?.Program is OrbitTransfer3D || Info.Autopilot?.Program is Mission3D { InTransfer: true };
		string head = "ORBIT CHANGE  to " + tr.Describe();
		string who = active ? "autopilot flying it" : Info.TransferGuide ? "you fly it: one node at a time" : "autopilot off";
		Gfx.Text(this, head, x, y, 12, GlobeView.TargetCol);
		Gfx.Text(this, who, size.X - 8 - Gfx.TextWidth(who, 12), y, 12, HudView.Dim);
		y += 20;

		// ── the steps ────────────────────────────────────────────────────
		var plan = Info.TransferPlan;
		if (plan == null)
		{
			Gfx.Text(this, "planning...", x, y, 14, HudView.Dim);
		}
		else if (plan.Problem != null)
		{
			Gfx.Text(this, plan.Problem, x, y, 14, Gfx.Rgb(255, 120, 90, 255));
		}
		else if (plan.Done)
		{
			Gfx.Text(this, "in the target orbit", x, y, 14, GlobeView.TargetCol);
		}
		else
		{
			for (int i = 0; i < plan.Steps.Count; i++)
			{
				var step = plan.Steps[i];
				// Steps are in order, so the first one is always the next burn. Only that one gets
				// the marker and full colour.
				bool current = i == 0;
				var col = step.Kind == TransferKind.Plane ? GlobeView.PlaneCol
					: step.Kind == TransferKind.Circularize ? GlobeView.TargetCol : GlobeView.TransferCol;
				if (!current) col = new Color(col, 0.6f);

				string title = (current ? ">" : " ") + " " + step.Title;
				Gfx.Text(this, title, x, y, 14, col);

				// the burn and how long until it: what tells you the next one is coming up.
				string when = Fmt.N(step.Dv, 0) + " m/s   in " + Fmt.Time(step.Node.Time - sim.Time);
				// These are fixed column offsets: the countdown sits 290 in and the how 165 after
				// it, whatever the width.
				float w0 = x + 290;
				Gfx.Text(this, when, w0, y, 14, current ? HudView.TextCol : HudView.Dim);

				// the how, where the room runs out, cut off rather than run into the bar's edge.
				float h0 = w0 + 165;
				string how = Fit(step.How, size.X - 8 - h0, 12);
				if (how.Length > 0)
				{
					Gfx.Text(this, how, h0, y + 1, 12, HudView.Dim);
				}
				y += LineH;
			}
		}

		string foot = active ? "U opens the planner    0 takes over (the plan stays)"
			: Info.TransferGuide ? "point at the node arrow, burn when the countdown says; 3 lets the autopilot fly this one    U planner"
			: "U opens the planner: fly it, or guide me";
		// The footer is anchored to the bottom edge, so it stays put however many step rows there
		// are.
		Gfx.Text(this, Fit(foot, size.X - 16, 12), x, size.Y - 18, 12, HudView.Dim);
	}

	static string Fit(string s, float width, int size)
	{
		if (Gfx.TextWidth(s, size) <= width) return s;
		// Never cuts below nine characters. If even that prefix plus "..." is too wide, it returns
		// "" and the caller draws nothing.
		for (int n = s.Length - 1; n > 8; n--)
		{
			string cut = s[..n] + "...";
			// The width is measured with the trailing spaces still in, so trimming them can only
			// make the returned text narrower.
			if (Gfx.TextWidth(cut, size) <= width) return s[..n].TrimEnd() + "...";
		}
		return "";
	}
}
