/*
 * Produces the cockpit's mono audio stream: each Fill call eases the public control levels toward
 * their targets sample by sample, synthesizes engine rumble and pump hum from filtered noise and
 * sines, schedules RCS pop voices, and mixes every active one-shot voice. Cue buffers and the pop
 * are rendered once in the constructor, and Play and the pop scheduler both go through AddVoice,
 * which caps the voice list. Engine, pump, RCS and impact sound are summed into a structural
 * signal that passes a blended two-pole lowpass and the Structure scale, while UI and alarm voices
 * stay dry. Filter and voice state persists across Fill calls until Silence clears it.
 */
using System;
using System.Collections.Generic;

namespace LunarLander.Core;

/// Cabin audio: continuously synthesized engine hum, pump and RCS pops plus
/// one-shot cue samples rendered once at startup. Engine, RCS and impact
/// sounds share a structural path that can be muffled and scaled together.
/// Mono mix at the device rate.
public sealed class CabinSynth
{
    /// <summary>
    /// Sample rate behind every filter pole, countdown and buffer length; the cues are rendered at
    /// it, so it cannot change after construction.
    /// </summary>
    public readonly int Rate;
    /// <summary>
    /// Target only: Fill clamps it to 0..1 and eases toward it with a 60 ms time constant, so steps
    /// in throttle never click.
    /// </summary>
    public double EngineLevel;
    /// Jet-on fraction 0..1
    public double RcsActivity;
    /// <summary>
    /// Clamped to 0..1 and faded in or out over about 0.4 s.
    /// </summary>
    public double PumpLevel;
    /// <summary>
    /// Applied before the tanh, so raising it pushes the mix into soft saturation rather than hard
    /// clipping.
    /// </summary>
    public double Master = 1;
    /// <summary>
    /// Indexed by (int)SoundBus, in BusNames order; the pump is scaled by the engine entry too.
    /// </summary>
    public readonly double[] BusGain = { 1, 1, 1, 1, 1 };
    /// <summary>
    /// Clamped to 0..1 and eased over about 0.15 s; it scales the whole structural path, muffled or
    /// not.
    /// </summary>
    public double Structure = 1;
    public bool Muffled;

    /// <summary>
    /// Renders every Cue value through Render; a cue with no case there gets a 10 ms silent buffer.
    /// </summary>
    public CabinSynth(int rate = 44100)
    {
        Rate = rate;
        _pop = RenderPop(rate);
        foreach (Cue c in Enum.GetValues(typeof(Cue))) _cues[c] = Render(c, rate);
    }

    /// <summary>
    /// Cues not listed, such as ContactLight, LowLevel, the fuel warnings and MasterAlarm, land on
    /// the alarm bus.
    /// </summary>
    public static SoundBus BusOf(Cue c) => c switch
    {
        Cue.Click or Cue.Engage or Cue.Disengage => SoundBus.Ui,
        Cue.Touchdown or Cue.Crash or Cue.Latch or Cue.Release or Cue.Bump => SoundBus.Impact,
        _ => SoundBus.Alarms,
    };

    /// <summary>
    /// Buses summed through the cabin lowpass and the Structure scale; all others mix dry.
    /// </summary>
    private static bool IsStructure(SoundBus b) => b is SoundBus.Engine or SoundBus.Rcs or SoundBus.Impact;

    /// <summary>
    /// Duration in seconds from the sample count, e.g. the 1.8 s crash buffer at 44100 Hz is 79380
    /// samples.
    /// </summary>
    public double Length(Cue c) => _cues[c].Length / (double)Rate;

    /// Strength is capped at 1.5.
    public void Play(Cue c, double strength = 1.0)
    {
        // Zero or negative strength plays nothing.
        if (strength <= 0) return;
        AddVoice(_cues[c], BusOf(c), Math.Min(strength, 1.5));
    }

    /// Stops every voice and the continuous sounds at once
    public void Silence()
    {
        // Clears voices, filter states and the control levels, so sound stays off until the caller
        // sets levels again; Master, BusGain, Muffled and Structure are left as they are.
        _voices.Clear();
        _eng = _lp1 = _lp2 = _mid1 = _mid2 = _muf1 = _muf2 = 0;
        EngineLevel = RcsActivity = PumpLevel = 0;
        _pump = _pumpPh = _pumpLp = 0;
        _nextPop = 0;
    }

    public int Playing => _voices.Count;

    /// <summary>
    /// One playing buffer: Pos is the next sample to read, and Data is the cue array itself, shared
    /// by every voice of that cue.
    /// </summary>
    private sealed class Voice
    {
        public float[] Data = null!;
        public int Pos;
        public SoundBus Bus;
        public double Gain;
    }
    /// <summary>
    /// When full, the oldest voice is dropped to make room.
    /// </summary>
    private const int MaxVoices = 32;
    /// Jet activity at or below this makes no pops
    private const double RcsThreshold = 0.03;

    private readonly List<Voice> _voices = new();
    private readonly Dictionary<Cue, float[]> _cues = new();
    private readonly float[] _pop;
    private ulong _rng = 0x9E3779B97F4A7C15UL;
    private double _eng, _lp1, _lp2, _mid1, _mid2;
    /// <summary>
    /// Samples left until the next flutter target, and the current and target flutter gains.
    /// </summary>
    private int _flutterLeft;
    private double _flutter = 1, _flutterTo = 1;
    /// <summary>
    /// Samples until the next RCS pop; fractional, counted down by one per sample.
    /// </summary>
    private double _nextPop;
    private double _pump, _pumpPh, _pumpLp;
    private double _muf1, _muf2, _mufMix;
    /// <summary>
    /// Smoothed copy of Structure that the mix actually uses.
    /// </summary>
    private double _structure = 1;

    private void AddVoice(float[] data, SoundBus bus, double gain)
    {
        // Index 0 is the earliest added voice, so the oldest sound is cut.
        if (_voices.Count >= MaxVoices) _voices.RemoveAt(0);
        _voices.Add(new Voice { Data = data, Bus = bus, Gain = gain });
    }

    private double Noise()
    {
        // Xorshift step followed by a multiply; the top 53 bits times 2^-52 span 0..2, and
        // subtracting 1 gives -1..1.
        _rng ^= _rng >> 12; _rng ^= _rng << 25; _rng ^= _rng >> 27;
        return (_rng * 2685821657736338717UL >> 11) * (1.0 / (1UL << 52)) - 1.0;
    }

    /// <summary>
    /// One-pole smoothing coefficient; e.g. 380 Hz at 44100 Hz gives 1 - e^-0.0541 ≈ 0.053.
    /// </summary>
    private static double Pole(double fc, int rate) => 1 - Math.Exp(-2 * Math.PI * fc / rate);

    /// Fills the buffer with the mixed cockpit sound
    public void Fill(Span<float> into)
    {
        // Per-sample coefficient for a 60 ms exponential; at 44100 Hz this is about 1/2646.
        var engAlpha = 1 - Math.Exp(-1 / (0.06 * Rate));   // engine level smoothing
        var engTarget = Math.Clamp(EngineLevel, 0, 1);
        var rcsTarget = Math.Clamp(RcsActivity, 0, 1);
        var mufA = Pole(380, Rate);
        var mixSlew = 1 - Math.Exp(-1 / (0.15 * Rate));
        var mufTarget = Muffled ? 1.0 : 0.0;
        var structTarget = Math.Clamp(Structure, 0, 1);
        double mid1A = Pole(1400, Rate), mid2A = Pole(500, Rate);
        var pumpTarget = Math.Clamp(PumpLevel, 0, 1);
        var pumpLpA = Pole(250, Rate);
        var pumpFade = 1 - Math.Exp(-1 / (0.4 * Rate));
        var gain = BusGain;
        for (var f = 0; f < into.Length; f++)
        {
            _eng += (engTarget - _eng) * engAlpha;
            _mufMix += (mufTarget - _mufMix) * mixSlew;
            _structure += (structTarget - _structure) * mixSlew;
            var structure = 0.0;
            // engine hum: muffled rumble at throttle-speed cutoff, an air
            // component that rolls off above it, and throttle-paced
            // combustion flutter
            if (_eng > 1e-5 || Math.Abs(_lp2) > 1e-6)
            {
                // Runs while the engine is on or the rumble filter still rings, so the hum decays
                // instead of stopping on a click.
                var n = Noise();
                // Cutoff rises from 70 Hz at idle to 300 Hz at full engine.
                var lp1c = Pole(70 + 230 * _eng, Rate);
                _lp1 += lp1c * (n - _lp1);
                _lp2 += lp1c * (_lp1 - _lp2);
                _mid1 += mid1A * (n - _mid1);
                _mid2 += mid2A * (_mid1 - _mid2);
                if (--_flutterLeft <= 0)
                {
                    // Roughly 14 new flutter targets a second, each between 0.8 and 1.2,
                    // approached at 0.2% per sample.
                    _flutterLeft = Rate / 14;
                    _flutterTo = 0.8 + 0.4 * (0.5 + 0.5 * Noise());
                }
                _flutter += (_flutterTo - _flutter) * 0.002;
                // Dividing by the root of the coefficient boosts the rumble as the cutoff falls.
                var rumble = _lp2 / Math.Sqrt(lp1c) * 0.9;
                // Band between the 500 Hz and 1400 Hz filters, growing from 0.15 to 0.5 of its
                // level with engine.
                var mid = (_mid1 - _mid2) * (0.15 + 0.35 * _eng);
                structure += gain[(int)SoundBus.Engine] * _eng * _flutter * (rumble + mid);
            }
            // pump: 100 Hz hum with two harmonics over a low noise bed
            _pump += (pumpTarget - _pump) * pumpFade;
            // Below 1e-4 the pump stops computing; its phase resumes where it left off.
            if (_pump > 1e-4)
            {
                // Phase steps for 100 Hz and wraps at 2π to keep precision.
                _pumpPh += 2 * Math.PI * 100 / Rate;
                if (_pumpPh > 2 * Math.PI) _pumpPh -= 2 * Math.PI;
                _pumpLp += pumpLpA * (Noise() - _pumpLp);
                var mod = Math.Sin(_pumpPh) + 0.5 * Math.Sin(2 * _pumpPh) + 0.25 * Math.Sin(3 * _pumpPh);
                structure += gain[(int)SoundBus.Engine] * _pump * (0.035 * mod + 0.5 * _pumpLp);
            }
            // RCS: valve pops at 5..20 per second with jet activity, none at
            // or below the threshold
            if (rcsTarget > RcsThreshold)
            {
                // Below the threshold the counter is reset to 0, so the first pop fires at once.
                // At full activity pops come Rate/20 samples apart, 2205 at 44100 Hz, jittered by
                // 0.75 to 1.25.
                if (--_nextPop <= 0)
                {
                    AddVoice(_pop, SoundBus.Rcs, 0.55 + 0.45 * rcsTarget);
                    _nextPop = Rate / (5 + 15 * rcsTarget) * (0.75 + 0.5 * (0.5 + 0.5 * Noise()));
                }
            }
            else _nextPop = 0;
            // one-shots mix ahead of the cabin filter; anything in the
            // structural path (impact, engine, RCS) is muffled with the air
            var dry = 0.0;
            // Walks backward so RemoveAt does not skip entries; a pop added this sample is also
            // heard this sample.
            for (var i = _voices.Count - 1; i >= 0; i--)
            {
                var v = _voices[i];
                // Reads then advances; the voice is removed only after its last sample is mixed.
                var sample = v.Data[v.Pos++] * v.Gain * gain[(int)v.Bus];
                if (IsStructure(v.Bus)) structure += sample; else dry += sample;
                if (v.Pos >= v.Data.Length) _voices.RemoveAt(i);
            }
            // cabin arrangement: a two-pole lowpass at ~380 Hz on whatever
            // routed here, blended in over ~0.15 s when muffling toggles
            _muf1 += mufA * (structure - _muf1);
            _muf2 += mufA * (_muf1 - _muf2);
            // With _mufMix at 0 the structural sum passes raw; at 1 it is replaced by the
            // lowpassed signal lifted by 1.4.
            var shaped = (structure + (_muf2 * 1.4 - structure) * _mufMix) * _structure;
            // Tanh bounds the sum, and 0.999 keeps every output sample strictly inside -1..1.
            into[f] = (float)(0.999 * Math.Tanh(Master * (shaped + dry)));
        }
    }

    /// Valve pop with a faint 105 Hz ring
    private static float[] RenderPop(int rate)
    {
        // 70 ms long, 3087 samples at 44100 Hz.
        var len = (int)(0.07 * rate);
        var result = new float[len];
        // Fixed seed, so every instance renders the identical pop.
        ulong r = 12345;
        double nlp = 0, nhp = 0;
        var nlpA = Pole(2600, rate);
        var nhpA = Pole(260, rate);
        for (var n = 0; n < len; n++)
        {
            var t = (double)n / rate;
            var x = Rand(ref r);
            nlp += nlpA * (x - nlp);
            nhp += nhpA * (nlp - nhp);
            // Noise bandpassed between about 260 Hz and 2600 Hz, dying with a 9 ms time constant.
            var noise = (nlp - nhp) * 3 * Math.Exp(-t / 0.009);
            var ring = Math.Sin(2 * Math.PI * 105 * t) * Math.Exp(-t / 0.018) * 0.5;
            result[n] = (float)(noise + ring);
        }
        return Normalize(result, 0.55);
    }

    private static double Rand(ref ulong r)
    {
        // 64-bit xorshift
        r ^= r << 13; r ^= r >> 7; r ^= r << 17;
        return (r >> 11) * (1.0 / (1UL << 52)) - 1.0;  // -1..1
    }

    private static float[] Normalize(float[] buf, double peak)
    {
        double max = 0;
        foreach (var v in buf) max = Math.Max(max, Math.Abs(v));
        // An all-zero buffer is returned unchanged, avoiding a divide by zero.
        if (max > 0) for (var i = 0; i < buf.Length; i++) buf[i] = (float)(buf[i] * peak / max);
        return buf;
    }

    /// Confirm-cue tone with attack/decay and a little third-harmonic body
    private static void Beep(float[] buf, int rate, double start, double dur, double f, double amp, double third = 0.25)
    {
        // Adds into the buffer, so beeps can overlap, and stops at the buffer end rather than
        // overrunning.
        int i0 = (int)(start * rate), len = (int)(dur * rate);
        var edge = 0.006;
        for (var n = 0; n < len && i0 + n < buf.Length; n++)
        {
            var t = (double)n / rate;
            // Linear 6 ms ramps at both ends; a 0.07 s beep rises over 6 ms, holds, and falls over
            // its last 6 ms.
            var env = Math.Min(1, Math.Min(t / edge, (dur - t) / edge));
            var w = 2 * Math.PI * f * t;
            // Dividing by 1 + third keeps the summed peak at amp.
            buf[i0 + n] += (float)(amp * env * (Math.Sin(w) + third * Math.Sin(3 * w)) / (1 + third));
        }
    }

    /// All one-shot cockpit sounds, rendered from synthesis parameters
    private static float[] Render(Cue c, int rate)
    {
        float[] Buf(double seconds) => new float[(int)(seconds * rate)];
        switch (c)
        {
            case Cue.Click:
            {
                var buf = Buf(0.012);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    buf[n] = (float)(0.22 * Math.Sin(2 * Math.PI * 2300 * t) * Math.Exp(-t / 0.0018));
                }
                return buf;
            }
            case Cue.Engage:    // low -> high two-tone
            {
                var buf = Buf(0.16);
                // The second tone starts at 80 ms, leaving a 10 ms gap after the 70 ms first tone.
                Beep(buf, rate, 0, 0.07, 660, 0.2);
                Beep(buf, rate, 0.08, 0.07, 990, 0.2);
                return buf;
            }
            case Cue.Disengage:  // high -> low, same timbre
            {
                var buf = Buf(0.16);
                Beep(buf, rate, 0, 0.07, 990, 0.2);
                Beep(buf, rate, 0.08, 0.07, 660, 0.2);
                return buf;
            }
            case Cue.ContactLight:
            {
                var buf = Buf(0.9);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    var env = Math.Min(1, t / 0.003) * Math.Exp(-t / 0.3);
                    buf[n] = (float)(0.3 * env * (Math.Sin(2 * Math.PI * 1047 * t) + 0.35 * Math.Sin(2 * Math.PI * 2794 * t)));
                }
                return buf;
            }
            case Cue.LowLevel:   // two slow 1200 Hz beeps
            {
                var buf = Buf(0.36);
                Beep(buf, rate, 0, 0.13, 1200, 0.28);
                Beep(buf, rate, 0.2, 0.13, 1200, 0.28);
                return buf;
            }
            case Cue.Fuel60:     // three short 900 Hz beeps
            {
                var buf = Buf(0.5);
                // Beeps start at 0, 0.17 and 0.34 s; the last ends at 0.43 s inside the 0.5 s
                // buffer.
                for (var k = 0; k < 3; k++) Beep(buf, rate, 0.17 * k, 0.09, 900, 0.28);
                return buf;
            }
            case Cue.Fuel30:     // four fast urgent beeps
            {
                var buf = Buf(0.5);
                // Starts at 0, 0.12, 0.24 and 0.36 s, the last ending at 0.43 s.
                for (var k = 0; k < 4; k++) Beep(buf, rate, 0.12 * k, 0.07, 1150, 0.3);
                return buf;
            }
            case Cue.MasterAlarm:
            {
                var buf = Buf(0.6);
                // Eight 75 ms beeps alternating 750 and 1000 Hz fill exactly 0.6 s with no gaps.
                for (var k = 0; k < 8; k++)
                    Beep(buf, rate, 0.075 * k, 0.075, k % 2 == 0 ? 750 : 1000, 0.26, 0.45);
                return buf;
            }
            case Cue.Touchdown:
            {
                var buf = Buf(0.7);
                ulong r = 777;
                double nlp = 0, phase = 0;
                var nlpA = Pole(300, rate);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    // Pitch falls from 80 Hz toward 45 Hz, so phase is accumulated per sample
                    // instead of computed from t.
                    var freq = 45 + 35 * Math.Exp(-t / 0.08);
                    phase += 2 * Math.PI * freq / rate;
                    nlp += nlpA * (Rand(ref r) - nlp);
                    var attack = Math.Min(1, t / 0.004);
                    buf[n] = (float)(attack * (Math.Sin(phase) * Math.Exp(-t / 0.14) + nlp * 6 * Math.Exp(-t / 0.05)));
                }
                return Normalize(buf, 0.8);
            }
            case Cue.Crash:
            {
                var buf = Buf(1.8);
                ulong r = 4242;
                double nlp = 0, nhp = 0;
                var nlpA = Pole(1800, rate);
                var nhpA = Pole(150, rate);
                double phase = 0, env2 = 0;
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    // randomized grit, re-rolled ~90 times per second
                    if (n % (rate / 90) == 0) env2 = Math.Pow(0.5 + 0.5 * Rand(ref r), 3);
                    var x = Rand(ref r);
                    nlp += nlpA * (x - nlp);
                    nhp += nhpA * (nlp - nhp);
                    var noise = (nlp - nhp) * 4 * env2 * Math.Exp(-t / 0.55);
                    var freq = 30 + 40 * Math.Exp(-t / 0.15);
                    phase += 2 * Math.PI * freq / rate;
                    var rumble = Math.Sin(phase) * Math.Exp(-t / 0.35) * Math.Min(1, t / 0.003);
                    buf[n] = (float)(rumble + noise);
                }
                return Normalize(buf, 0.9);
            }
            case Cue.Latch:
            {
                var buf = Buf(0.6);
                ulong r = 31337;
                double nlp = 0;
                var nlpA = Pole(900, rate);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    nlp += nlpA * (Rand(ref r) - nlp);
                    var attack = Math.Min(1, t / 0.002);
                    var body = Math.Sin(2 * Math.PI * (70 + 60 * Math.Exp(-t / 0.03)) * t) * Math.Exp(-t / 0.06) + nlp * 5 * Math.Exp(-t / 0.015);
                    var ring = 0.25 * Math.Exp(-t / 0.18) * (Math.Sin(2 * Math.PI * 410 * t) + 0.6 * Math.Sin(2 * Math.PI * 1130 * t));
                    // A second, lower knock begins 90 ms in.
                    var bite = t > 0.09 ? 0.6 * Math.Sin(2 * Math.PI * 95 * (t - 0.09)) * Math.Exp(-(t - 0.09) / 0.05) : 0;
                    buf[n] = (float)(attack * (body + ring + bite));
                }
                return Normalize(buf, 0.75);
            }
            case Cue.Release:
            {
                var buf = Buf(0.7);
                ulong r = 2718;
                double nlp = 0, nbp = 0;
                var nlpA = Pole(5000, rate);
                var nbpA = Pole(1500, rate);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    nlp += nlpA * (Rand(ref r) - nlp);
                    nbp += nbpA * (nlp - nbp);
                    var snap = Math.Sin(2 * Math.PI * 85 * t) * Math.Exp(-t / 0.05) * Math.Min(1, t / 0.002);
                    var hiss = (nlp - nbp) * 1.2 * Math.Min(1, t / 0.05) * Math.Exp(-t / 0.25);
                    var echo = 0.2 * Math.Sin(2 * Math.PI * 240 * t) * Math.Exp(-t / 0.12);
                    buf[n] = (float)(snap + hiss + echo);
                }
                return Normalize(buf, 0.6);
            }
            case Cue.Bump:
            {
                var buf = Buf(0.35);
                for (var n = 0; n < buf.Length; n++)
                {
                    var t = (double)n / rate;
                    var freq = 60 + 40 * Math.Exp(-t / 0.02);
                    buf[n] = (float)(Math.Sin(2 * Math.PI * freq * t) * Math.Exp(-t / 0.07) * Math.Min(1, t / 0.003));
                }
                return Normalize(buf, 0.55);
            }
            default:
                // Short silence for any cue without a case.
                return Buf(0.01);
        }
    }

    // names for the bus faders, in SoundBus order
    public static readonly string[] BusNames = { "engine", "rcs", "impact", "alarms", "ui" };
}
