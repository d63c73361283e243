/*
 * Runs a step-by-step landing lesson, checks a touchdown against speed and tilt limits, and scores
 * a landing. Guide.Update polls the current step's Check each frame. A pass starts a pause timer,
 * and only when it runs out does Next advance, so the player sees the step succeed before the next
 * appears. ShowMe runs a step's demonstration action, such as planning the deorbit node or
 * engaging an autopilot mode. Landing.Evaluate lists every broken limit, and Scoring.Score adds up
 * its named terms only for a successful landing.
 */
using System; using System.Collections.Generic;
namespace LunarLander.Core;
public sealed class Guide{
 /// <summary>
 /// Index points into Steps; Done marks the lesson finished, and a PassTimer above zero counts down
 /// the pause after a step passed.
 /// </summary>
 public bool Enabled;public int Index;public bool Done;public double PassTimer;
 public readonly List<GuideStep> Steps=BuildLesson();
 private static OrbitElements El(Simulation sim){var c=sim.Craft;return Physics.Elements(c.X,c.Y,c.Vx,c.Vy,sim.Mu);}
 private static double PeAlt(Simulation sim)=>El(sim).Periapsis-sim.Terrain.Radius;
 /// <summary>
 /// Horizontal speed: the magnitude of the velocity's component along the second vector that
 /// Guidance.LocalFrame returns for the craft's position.
 /// </summary>
 private static double VH(Simulation sim){var c=sim.Craft;var (tx,ty)=Guidance.LocalFrame(c.X,c.Y).Item2;return Math.Abs(c.Vx*tx+c.Vy*ty);}
 /// <summary>
 /// Accepts the planned node when the post-burn periapsis is 8–25 km above the terrain radius and
 /// its arc distance to the target is 100–600 km; the negated comparisons also reject NaN.
 /// </summary>
 private static bool NodePeOk(IGuideContext ctx){var sim=ctx.Sim;if(sim.Node==null||ctx.NodePred==null)return false;
  var el=Physics.Elements(Maneuver.PostBurnState(sim,sim.Node),sim.Mu);double pe=el.Periapsis-sim.Terrain.Radius;
  if(!(pe>=8000)||!(pe<=25000))return false;
  double d=sim.Terrain.ArcDistanceToTarget(el.ArgPeriapsis);return d>=100000&&d<=600000;}
 /// <summary>
 /// Passes once periapsis altitude is 5–30 km and the engine is off, with the node gone or more
 /// than 5 s past its time.
 /// </summary>
 private static bool BurnDone(IGuideContext ctx){var sim=ctx.Sim;double pe=PeAlt(sim);if(!(pe>5000)||!(pe<30000)||sim.EngineOn)return false;
  return sim.Node==null||sim.Time>sim.Node.Time+5;}
 /// <summary>
 /// Replaces the node only when the planner returns one, so an escape orbit keeps the current node.
 /// </summary>
 private static void ShowPlanDeorbit(IGuideContext ctx){var node=Maneuver.PlanDeorbit(ctx.Sim,C.DeorbitPeriapsisAlt,C.DeorbitPeriapsisLead);if(node!=null)ctx.Sim.Node=node;}
 /// <summary>
 /// Builds a ShowMe action that engages autopilot mode n.
 /// </summary>
 private static Action<IGuideContext> Engage(int n)=>ctx=>ctx.Autopilot.Engage(ctx.Sim,n);
 public static List<GuideStep> BuildLesson(){var steps=new List<GuideStep>();
  // Step 1 has no Check, so Update never passes it; it is left only through an explicit Next.
  steps.Add(new GuideStep{Title="1. Your orbit",
   Text=new[]{"You are in a 100 km circular orbit, moving right at 1.63 km/s.","Nothing holds you up: you are falling around the Moon,","fast enough that the ground curves away beneath you.","The cyan line is your predicted path. Periapsis (Pe) is its","lowest point, apoapsis (Ap) its highest.","The green diamond is the landing zone."},
   Highlight=new[]{"Periapsis alt","Apoapsis alt","Period"}});
  steps.Add(new GuideStep{Title="2. Time warp",
   Text=new[]{"Orbits are slow: one lap takes about two hours.","Press . to warp time faster and , to slow down.","Warp only runs more physics steps per frame, so it is exact.","It drops to 1x automatically when the engine lights or","below 5 km. Try 10x or more."},
   Check=ctx=>ctx.Sim.Warp>=10});
  // Any node with more than 5 m/s of retrograde passes.
  steps.Add(new GuideStep{Title="3. Plan a burn",
   Text=new[]{"Burns change the *opposite* side of the orbit most.","Press N to place a maneuver node (or click the orbit line).","Hold Down to add retrograde delta-v and watch the orange","line: the far side of the orbit drops toward the surface.","Up adds prograde (raises it). Nothing is burned yet.","Goal: about -20 m/s on the node."},
   Check=ctx=>ctx.Sim.Node!=null&&ctx.Sim.Node.Prograde< -5,ShowMe=ShowPlanDeorbit,ShowMeLabel="plan it for me",Highlight=new[]{"NODE"}});
  steps.Add(new GuideStep{Title="4. Aim the descent orbit",
   Text=new[]{"For landing, put periapsis at ~15 km, a few hundred km","before the target: that is where braking will start.","Move the node with [ and ] (earlier / later) and trim the","delta-v with Up/Down until the NODE line shows Pe 8-25 km","and the orange path's low point sits 100-600 km before the","green zone. The burn should be ~180 deg before that point."},
   Check=NodePeOk,ShowMe=ShowPlanDeorbit,ShowMeLabel="plan it for me",Highlight=new[]{"NODE"}});
  steps.Add(new GuideStep{Title="5. Fly the burn",
   Text=new[]{"Point at the magenta marker on the LM (A/D to turn, S stops","the rotation). Warp until the countdown is near zero.","Burn full throttle (Z) when it says BURN, and cut (X) when","the delta-v to go reaches 0. Big burns start half their","duration early so they are centred on the node.","Or press 3 to let the autopilot fly the node."},
   Check=BurnDone,ShowMe=Engage(3),ShowMeLabel="fly the node",Highlight=new[]{"Periapsis alt","NODE"}});
  // Passes as soon as the engine burns below 30 km mean altitude.
  steps.Add(new GuideStep{Title="6. Coast to braking",
   Text=new[]{"You now fall ~85 km over half an orbit. Delete the node (Del).","Braking must kill ~1.7 km/s: it takes about 7 minutes at","full thrust and covers ~400 km of ground. Start too late and","you overshoot; too early and you run out of fuel short.","The BRAKING CUE predicts a full-thrust stop from right now.","Warp until it says IGNITE, point retrograde, then Z."},
   Check=ctx=>ctx.Sim.EngineOn&&ctx.Sim.AltitudeMean()<30000,ShowMe=Engage(1),ShowMeLabel="auto-land from here",Highlight=new[]{"BRAKING CUE","Horizontal speed"}});
  steps.Add(new GuideStep{Title="7. Braking",
   Text=new[]{"Hold the thrust mostly against your motion, nose a little","up or down to manage vertical speed (aim for -20..-40 m/s","high up, levelling off below ~1 km).","Watch the red impact X walk toward the green zone.","If the cue says you will stop short, ease off the throttle."},
   Check=ctx=>VH(ctx.Sim)<60,ShowMe=Engage(1),ShowMeLabel="auto-land from here",Highlight=new[]{"Horizontal speed","Vertical speed","Impact vs target"}});
  // Passes within 150 m of arc from the target and below 400 m above the terrain.
  steps.Add(new GuideStep{Title="8. Approach",
   Text=new[]{"Pitch up toward vertical. Translate to the pad at ~100-200 m:","lean toward it to speed up, lean away to slow down.","Hover costs ~4 kg of fuel per second, so do not dawdle."},
   Check=ctx=>Math.Abs(ctx.Sim.Terrain.ArcDistanceToTarget(ctx.Sim.Craft.PolarAngle))<150&&ctx.Sim.AltitudeTerrain()<400,ShowMe=Engage(1),ShowMeLabel="auto-land from here",Highlight=new[]{"Distance (surface)","Altitude (terrain)"}});
  steps.Add(new GuideStep{Title="9. Touchdown",
   Text=new[]{"Null horizontal speed (< 1 m/s), stay within 10 deg of","upright and come down at less than 2 m/s.","The close-up (V) shows your tilt limits and velocity arrow.","Press 2 for the gentle-touchdown assist."},
   Check=ctx=>ctx.Sim.Status==FlightStatus.Landed,ShowMe=Engage(2),ShowMeLabel="touch down for me",Highlight=new[]{"Vertical speed","Horizontal speed","Tilt from vertical"}});
  return steps;}
 /// <summary>
 /// Picks the starting step from the flight phase. Periapsis above 30 km starts at index 0. Higher
 /// than 3 km above terrain and faster than 300 m/s horizontally gives coasting (5); faster than 60
 /// m/s gives braking (6); otherwise approach (7). Example: 10 km up at 1200 m/s with periapsis
 /// under 30 km gives index 5.
 /// </summary>
 public static int StartIndex(Simulation sim){if(PeAlt(sim)>30000)return 0;if(sim.AltitudeTerrain()>3000&&VH(sim)>300)return 5;if(VH(sim)>60)return 6;return 7;}
 /// <summary>
 /// Enabling always restarts from the phase-matched step; disabling leaves Index as it was.
 /// </summary>
 public void Toggle(Simulation sim){Enabled=!Enabled;if(Enabled)Restart(sim);}
 public void Restart(Simulation sim){Index=StartIndex(sim);Done=false;PassTimer=0;}
 public GuideStep Step=>!Done?Steps[Index]:null;
 public bool Passed=>PassTimer>0;
 /// <summary>
 /// Moving past the last step sets Done, which makes Step null and stops Update and ShowMe.
 /// </summary>
 public void Next(){if(Index+1>=Steps.Count)Done=true;else Index++;PassTimer=0;}
 public void ShowMe(IGuideContext ctx){var s=Step;if(Enabled&&s!=null&&s.ShowMe!=null)s.ShowMe(ctx);}
 /// <summary>
 /// While PassTimer counts down, the Check is not evaluated again.
 /// </summary>
 public void Update(IGuideContext ctx,double dt){var s=Step;if(!Enabled||s==null||s.Check==null)return;
  if(PassTimer>0){PassTimer-=dt;if(PassTimer<=0)Next();return;}
  // An ArithmeticException from a check counts as not passed, so the step is only delayed.
  bool ok;try{ok=s.Check(ctx);}catch(ArithmeticException){ok=false;}
  if(ok)PassTimer=C.GuideStepPause;}
}
public sealed class LandingLimits{public double MaxVerticalSpeed=C.LandingMaxVerticalSpeed,MaxHorizontalSpeed=C.LandingMaxHorizontalSpeed,MaxTiltDeg=C.LandingMaxTiltDeg;}
public sealed class TouchdownResult{public bool Success;public double VerticalSpeed,HorizontalSpeed,TiltDeg;public List<string> Reasons=new List<string>();}
public static class Landing{
 /// <summary>
 /// Compares absolute values with the limits, so the sign of a speed or tilt does not matter. Each
 /// broken limit adds one reason, and success means none were added. When no limits are given, the
 /// defaults come from C.
 /// </summary>
 public static TouchdownResult Evaluate(double verticalSpeed,double horizontalSpeed,double tiltDeg,LandingLimits limits=null){limits??=new LandingLimits();
  var r=new TouchdownResult{VerticalSpeed=verticalSpeed,HorizontalSpeed=horizontalSpeed,TiltDeg=tiltDeg};
  if(Math.Abs(verticalSpeed)>limits.MaxVerticalSpeed)r.Reasons.Add("vertical speed "+Fmt.F(Math.Abs(verticalSpeed),2)+" m/s > "+Fmt.G(limits.MaxVerticalSpeed));
  if(Math.Abs(horizontalSpeed)>limits.MaxHorizontalSpeed)r.Reasons.Add("horizontal speed "+Fmt.F(Math.Abs(horizontalSpeed),2)+" m/s > "+Fmt.G(limits.MaxHorizontalSpeed));
  if(Math.Abs(tiltDeg)>limits.MaxTiltDeg)r.Reasons.Add("tilt "+Fmt.F(Math.Abs(tiltDeg),1)+" deg > "+Fmt.G(limits.MaxTiltDeg));
  r.Success=r.Reasons.Count==0;return r;}
}
public sealed class ScoreConstants{public double ScoreMax=C.ScoreMax,D0=C.ScoreD0;}
public sealed class LandingOutcome{public bool Success;public double Distance,VerticalSpeed,HorizontalSpeed,FuelLeft,FuelCapacity=1;}
public sealed class ScoreBreakdown{public double Total;public Dictionary<string,double> Terms=new Dictionary<string,double>();}
public static class Scoring{
 public static readonly List<(string,Func<LandingOutcome,ScoreConstants,double>)> Terms=new List<(string,Func<LandingOutcome,ScoreConstants,double>)>{("accuracy",(o,k)=>AccuracyScore(o.Distance,k))};
 /// <summary>
 /// Falls off as ScoreMax/(1 + (d/D0)²): d = 0 gives the full ScoreMax, d = D0 half of it and d =
 /// 2·D0 a fifth; an infinite or NaN distance scores 0.
 /// </summary>
 public static double AccuracyScore(double distance,ScoreConstants k=null){k??=new ScoreConstants();if(!double.IsFinite(distance))return 0;var q=Math.Abs(distance)/k.D0;return k.ScoreMax/(1+q*q);}
 /// <summary>
 /// A failed landing returns a zero total with no terms. Each term is stored by name and added to
 /// Total, and a repeated name overwrites its entry but still adds to Total. Passing terms replaces
 /// the default list.
 /// </summary>
 public static ScoreBreakdown Score(LandingOutcome outcome,ScoreConstants k=null,List<(string,Func<LandingOutcome,ScoreConstants,double>)> terms=null){k??=new ScoreConstants();
  var b=new ScoreBreakdown();if(!outcome.Success)return b;
  foreach(var (name,fn) in terms??Terms){var v=fn(outcome,k);b.Terms[name]=v;b.Total+=v;}
  return b;}
}
