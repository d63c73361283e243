using System;

namespace LunarLander.Moon3D;

/// <summary>
/// One row of the autopilot menu: a section header, or a key, a label and a detail with the
/// action it runs. A row with <see cref="Unavailable"/> set shows that reason and runs nothing.
/// </summary>
public sealed class ApMenuItem
{
    public bool Header;
    public string Key = "", Label = "", Detail = "";
    public string Unavailable;
    public bool Suggested;
    public Action Run;
}
