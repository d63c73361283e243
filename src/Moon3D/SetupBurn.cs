/*
 * Declares the setup-burn enum with three values: None, Aim and Own.
 */
namespace LunarLander.Moon3D;

public enum SetupBurn { None, Aim, Own }
