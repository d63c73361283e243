// Stands in for what Godot's C# source generator writes for the partial class Launcher: the
// names of its methods, for calls by name such as CallDeferred. Compiled into the game by
// src/LunarLander.csproj, since the generator doesn't run outside Godot.
using Godot;

namespace LunarLander.Game
{
    public partial class Launcher
    {
        /// <summary>The methods called deferred, by name.</summary>
        public new class MethodName : Control.MethodName
        {
            public static readonly StringName Go = "Go";
            public static readonly StringName ShowMain = "ShowMain";
            public static readonly StringName ShowZones = "ShowZones";
            public static readonly StringName ShowScores = "ShowScores";
        }
    }
}
