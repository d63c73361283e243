namespace LunarLander.Core3D;

/// <summary>a stop at a tanker: the rendezvous, the landing after it, the fuel and delta-v left over, and what stands in the way if anything</summary>
public sealed record TankerStop(RendezvousPlan Rendezvous, LandingBudget Landing, double FuelAfter, double DvAfter, string? Problem)
{
    /// <summary>the delta-v left once the landing has been paid for</summary>
    public double Spare => DvAfter - (Landing?.Total ?? 0);
}
