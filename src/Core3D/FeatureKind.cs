namespace LunarLander.Core3D;

/// <summary>Kind of a named surface feature.</summary>
public enum FeatureKind
{
    /// <summary>
    /// Names are listed without meaning here; any stored numeric values depend on this order.
    /// </summary>
    Sea, Crater, Satellite, Mountain, Rille, Valley, Chain, Scarp, Ridge, Cape, Apollo, Albedo
}
