// A stand-in for the Godot engine API (audio): nothing is played; a generator's pushed frames are dropped
// at the mix rate, as a sound card would take them.
using System.Diagnostics;

namespace Godot;

public static partial class AudioServer
{
    public static float GetMixRate() => 44100f;
}

public partial class AudioStream : Resource
{
    internal virtual AudioStreamPlayback Instantiate() => new AudioStreamPlayback();
}

public partial class AudioStreamPlayback : RefCounted
{
}

public partial class AudioStreamGenerator : AudioStream
{
    public float MixRate { get; set; } = 44100f;

    public float BufferLength { get; set; } = 0.5f;

    internal override AudioStreamPlayback Instantiate() => new AudioStreamGeneratorPlayback(this);
}

/// <summary>A ring buffer of BufferLength seconds that empties at the mix rate in real time.</summary>
public partial class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    private readonly double _rate;
    private readonly int _capacity;
    private double _queued;
    private long _drainedAt = Stopwatch.GetTimestamp();

    internal AudioStreamGeneratorPlayback(AudioStreamGenerator stream)
    {
        _rate = stream.MixRate;
        _capacity = (int)(stream.MixRate * stream.BufferLength);
    }

    private int Free()
    {
        long now = Stopwatch.GetTimestamp();
        _queued = Math.Max(0, _queued - (now - _drainedAt) * _rate / Stopwatch.Frequency);
        _drainedAt = now;
        return _capacity - (int)Math.Ceiling(_queued);
    }

    public int GetFramesAvailable() => Free();

    public bool PushBuffer(Vector2[] frames)
    {
        if (frames.Length > Free()) return false;
        _queued += frames.Length;
        return true;
    }
}

public partial class AudioStreamPlayer : Node
{
    private AudioStreamPlayback _playback;

    public AudioStream Stream { get; set; }

    public void Play(float fromPosition = 0) => _playback = Stream?.Instantiate();

    public void Stop() => _playback = null;

    public AudioStreamPlayback GetStreamPlayback() => _playback;
}
