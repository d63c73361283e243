namespace LunarLander.Core3D;

/// <summary>
/// A 3D controller: code that commands the craft each step of a <see cref="Sim3D"/>,
/// like the 2D <c>IController</c>.
/// </summary>
public interface IController3D
{
    /// <summary>
    /// The dt passed is the simulation's fixed step.
    /// </summary>
    void Step(Sim3D sim, double dt);
}
