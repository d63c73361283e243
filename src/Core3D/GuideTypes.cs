/*
 * Shared guide types: a context giving the simulation, autopilot and braking cue together, plus
 * enums for orbit fit, transfer kind and review tone.
 */
namespace LunarLander.Core3D;

public interface IGuide3DContext
{
    Sim3D Sim { get; }
    Autopilot3D Autopilot { get; }
    BrakingCue3D Cue { get; }
}

public enum OrbitFit { Normal, Loose, Precise }

public enum TransferKind { Plane, Raise, Lower, Circularize, Phase, PhaseEnd }

public enum ReviewTone { Head, Text, Dim, Good, Warn, Burn, Plane, Target }
