namespace LunarLander.Core3D;

/// <summary>The forces on the craft: thrust, gravity, their sum, and the thrust's size in newtons.</summary>
public readonly record struct Forces3D(Vec3d Thrust, Vec3d Gravity, Vec3d Net, double ThrustN);
