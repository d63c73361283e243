/*
 * Shared math helpers, orbit state types and a maneuver-node planner. Maneuver propagates the
 * craft's current state with Physics.KeplerPropagate to a node's time. It builds a prograde/radial
 * frame there and turns the node's two components into an inertial delta-v. The Plan methods read
 * the craft's orbital elements and return a new ManeuverNode, or null when the orbit does not suit
 * them.
 */
using System; using System.Collections.Generic;
namespace LunarLander.Core;
public static class M {
  public const double TwoPi=Math.PI*2;
  /// <summary>
  /// Floored modulo, whose result takes the sign of b: Mod(-1, 3) gives r = -1, the signs differ,
  /// so 2 is returned.
  /// </summary>
  public static double Mod(double a,double b){var r=a%b;return (r!=0&&((r<0)!=(b<0)))?r+b:r;}
  public static long IMod(long a,long n){var r=a%n;return r<0?r+n:r;}
  /// <summary>
  /// Maps any angle into [-π, π): Wrap(3π/2) = Mod(5π/2, 2π) - π = -π/2.
  /// </summary>
  public static double Wrap(double a)=>Mod(a+Math.PI,TwoPi)-Math.PI;
  public static double Hypot(double x,double y)=>double.Hypot(x,y);
  public static double Clamp(double v,double lo,double hi)=>v<lo?lo:v>hi?hi:v;
  /// <summary>
  /// Applies 3t² - 2t³ to the clamped position t, giving 0 at e0, 1 at e1 and zero slope at both
  /// ends.
  /// </summary>
  public static double Smoothstep(double e0,double e1,double x){var t=Clamp((x-e0)/(e1-e0),0,1);return t*t*(3-2*t);}
  public static double Degrees(double rad)=>rad*(180.0/Math.PI);public static double Radians(double deg)=>deg*(Math.PI/180.0);
  public static double CopySign(double mag,double sign)=>Math.CopySign(mag,sign);
}
public readonly record struct State(double X,double Y,double Vx,double Vy);
public sealed class OrbitElements{public double Energy,H,E,A,Periapsis,Apoapsis,Period,ArgPeriapsis;}
public sealed class ManeuverNode{
 public double Time,Prograde,Radial;
 public ManeuverNode(double time,double prograde=0,double radial=0){Time=time;Prograde=prograde;Radial=radial;}
 public double Dv=>M.Hypot(Prograde,Radial);
}
public static class Maneuver{
 public static State NodeState(Simulation sim,ManeuverNode node){var c=sim.Craft;return Physics.KeplerPropagate(c.X,c.Y,c.Vx,c.Vy,node.Time-sim.Time,sim.Mu);}
 /// <summary>
 /// Prograde is the unit velocity; radial is that vector turned a quarter turn, flipped when needed
 /// so it points away from the body (positive dot product with the position).
 /// </summary>
 public static ((double,double),(double,double)) BurnFrame(double x,double y,double vx,double vy){double v=M.Hypot(vx,vy),px=vx/v,py=vy/v,rx=-py,ry=px;
  if(rx*x+ry*y<0){rx=-rx;ry=-ry;}
  return ((px,py),(rx,ry));}
 public static (double,double) NodeDvVector(Simulation sim,ManeuverNode node,State? state=null){var s=state??NodeState(sim,node);
  var ((px,py),(rx,ry))=BurnFrame(s.X,s.Y,s.Vx,s.Vy);
  return (node.Prograde*px+node.Radial*rx,node.Prograde*py+node.Radial*ry);}
 /// <summary>
 /// Treats the burn as impulsive: the position is kept and only the velocity jumps by the delta-v.
 /// </summary>
 public static State PostBurnState(Simulation sim,ManeuverNode node){var s=NodeState(sim,node);var (dx,dy)=NodeDvVector(sim,node,s);return new State(s.X,s.Y,s.Vx+dx,s.Vy+dy);}
 /// <summary>
 /// Rocket equation: the propellant needed is m(1 - e^(-dv/ve)), and dividing it by the mass flow
 /// throttle·thrust/ve gives the time; infinity means the fuel cannot cover dv.
 /// </summary>
 public static double BurnTime(Simulation sim,double dv,double throttle=1){var c=sim.Craft;var p=c.Params;if(dv<=0)return 0;
  double flow=throttle*p.MaxThrust/p.ExhaustVelocity,mEnd=c.Mass*Math.Exp(-dv/p.ExhaustVelocity);
  if(c.Mass-mEnd>c.Fuel)return double.PositiveInfinity;
  return (c.Mass-mEnd)/flow;}
 /// <summary>
 /// Vis-viva speed at r on an ellipse whose other apsis is otherRadius; the gap to the current
 /// speed becomes a prograde-only node tRel seconds ahead.
 /// </summary>
 private static ManeuverNode ApsisNode(Simulation sim,double tRel,double otherRadius){var c=sim.Craft;var s=Physics.KeplerPropagate(c.X,c.Y,c.Vx,c.Vy,tRel,sim.Mu);
  double r=M.Hypot(s.X,s.Y),v=M.Hypot(s.Vx,s.Vy),vNew=Math.Sqrt(2*sim.Mu*otherRadius/(r*(r+otherRadius)));
  return new ManeuverNode(sim.Time+tRel,vNew-v,0);}
 /// <summary>
 /// Null for escape (e ≥ 1) or near-circular orbits. Burns at periapsis only if it comes first and
 /// clears the highest terrain by 2000 m, else at apoapsis, matching circular speed √(μ/r).
 /// </summary>
 public static ManeuverNode PlanCircularize(Simulation sim){var c=sim.Craft;var el=Physics.Elements(c.X,c.Y,c.Vx,c.Vy,sim.Mu);if(el.E>=1||el.E<0.0001)return null;
  double tAp=Physics.TimeToApoapsis(c.X,c.Y,c.Vx,c.Vy,sim.Mu),tPe=Physics.TimeToPeriapsis(c.X,c.Y,c.Vx,c.Vy,sim.Mu);
  double safe=sim.Terrain.Radius+sim.Terrain.MaxHeight+2000;
  double t=el.Periapsis>safe&&tPe<tAp?tPe:tAp;
  var s=Physics.KeplerPropagate(c.X,c.Y,c.Vx,c.Vy,t,sim.Mu);double r=M.Hypot(s.X,s.Y);
  return new ManeuverNode(sim.Time+t,Math.Sqrt(sim.Mu/r)-M.Hypot(s.Vx,s.Vy),0);}
 public static ManeuverNode PlanDeorbit(Simulation sim,double peAlt=C.DeorbitPeriapsisAlt,double lead=C.DeorbitPeriapsisLead){var c=sim.Craft;var el=Physics.Elements(c.X,c.Y,c.Vx,c.Vy,sim.Mu);if(el.E>=1)return null;
  var ter=sim.Terrain;double dir=el.H>=0?1:-1;
  // The ground lead becomes an angle behind the target along the direction of travel (sign of
  // angular momentum); the burn sits half a turn from that periapsis, and a too-soon burn slips
  // one period.
  double angle=ter.TargetAngle-dir*lead/ter.Radius+Math.PI;
  double t=Physics.TimeToPolarAngle(c.X,c.Y,c.Vx,c.Vy,sim.Mu,angle);if(t<C.NodeMinLeadTime)t+=el.Period;
  return ApsisNode(sim,t,ter.Radius+peAlt);}
 public static ManeuverNode PlanNewNode(Simulation sim){var c=sim.Craft;var el=Physics.Elements(c.X,c.Y,c.Vx,c.Vy,sim.Mu);
  if(el.E<1&&el.E>0.001){double tAp=Physics.TimeToApoapsis(c.X,c.Y,c.Vx,c.Vy,sim.Mu);if(tAp>C.NodeMinLeadTime)return new ManeuverNode(sim.Time+tAp,0,0);}
  return new ManeuverNode(sim.Time+C.NodeDefaultLeadTime,0,0);}
}
