using LunarLander.Core;

namespace LunarLander.Core3D;

/// <summary>
/// One line of the post-flight review: the text, a tone for how it
/// reads, and how far it is indented.
/// </summary>
public readonly record struct ReviewLine(string Text, ReviewTone Tone = ReviewTone.Text, int Indent = 0);
