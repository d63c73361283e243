/*
 * Streams the cabin synth's output into a Godot audio stream generator and keeps the sound
 * settings in the shared settings file. _Ready builds the synth at the server's mix rate and loads
 * the settings into it. It then starts a player whose generator playback _Process tops up every
 * frame with mono samples copied to both channels. SetView and the two Cycle methods change what
 * the synth plays, and the Cycle methods write the settings back. _ExitTree tears the playback
 * down before the node leaves the tree.
 */
using System;
using Godot;
using Godot.Bridge;
using LunarLander.Core;

namespace LunarLander.Moon3D
{
    /// <summary>
    /// The lander's cabin sound, playing over the 3D scene: a generated
    /// stream fed by the cabin synth, with a master volume and per-bus
    /// gains read from and saved to the settings file.
    /// </summary>
    public partial class CabinSound : Node
    {
        private const string SettingsPath = "user://settings.cfg";

        private AudioStreamPlayer _player;
        private AudioStreamGeneratorPlayback _playback;
        /// <summary>
        /// Reused mono sample buffer; it grows to the largest free frame count seen so far and
        /// never shrinks.
        /// </summary>
        private float[] _mono = Array.Empty<float>();

        /// <summary>How the cabin sound is heard from outside the lander.</summary>
        public enum Outside
        {
            Cabin,
            Muffled,
            Silent,
        }

        public static readonly string[] OutsideNames = {
            "cabin sound, as in the cockpit",
            "muffled",
            "silent (realistic: vacuum)",
        };

        /// <summary>
        /// Master volume steps in the order CycleVolume walks them; after 0.0 it wraps back to 1.0.
        /// </summary>
        private static readonly double[] Volumes = { 1.0, 0.5, 0.25, 0.0 };

        public CabinSynth Synth { get; private set; }
        /// <summary>Master volume; saved.</summary>
        public double Volume { get; private set; } = 1.0;

        /// <summary>Outside the lander; saved.</summary>
        public Outside OutsideMode { get; private set; } = Outside.Cabin;

        public override void _Ready()
        {
            int mix = (int)AudioServer.GetMixRate();
            // When the audio server reports no positive mix rate, 44100 Hz is used so the synth
            // and the generator still share a usable rate.
            if (mix <= 0) { mix = 44100; }
            Synth = new CabinSynth(mix);
            // Load has to come after the synth is created, because it writes the bus gains and the
            // master volume into it.
            Load();
            // At 44100 Hz the 0.07 s buffer holds about 3087 frames; _Process refills whatever
            // part of it has drained.
            AudioStreamGenerator generator = new AudioStreamGenerator {
                MixRate = mix,
                BufferLength = 0.07f,
            };
            _player = new AudioStreamPlayer { Stream = generator };
            AddChild(_player);
            _player.Play();
            // The playback object exists only after Play; if the cast yields null, _Process does
            // nothing.
            _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        }

        public override void _ExitTree()
        {
            // Close the generator's playback while the audio server is
            // still running (reload would otherwise abort in its
            // destructor); the stream goes with the node tree.
            if (_player == null) { return; }
            _player.Stop();
            _player.Stream = null;
            _playback?.Dispose();
            _playback = null;
            OS.DelayMsec(40);  // the audio server's mix thread settles
        }

        public override void _Process(double delta)
        {
            if (_playback == null) { return; }
            int free = _playback.GetFramesAvailable();
            if (free <= 0) { return; }
            if (_mono.Length < free) { _mono = new float[free]; }
            // Fill writes exactly free samples into a slice of the reused buffer, and each sample
            // becomes a stereo frame with equal left and right.
            Synth.Fill(_mono.AsSpan(0, free));
            Vector2[] frames = new Vector2[free];
            for (int i = 0; i < free; i++)
            {
                frames[i] = new Vector2(_mono[i], _mono[i]);
            }
            _playback.PushBuffer(frames);
        }

        /// <summary>3D view: inside the cabin, or outside where the chosen outside mode applies.</summary>
        public void SetView(bool inside)
        {
            // Structure stays 1 inside, and outside in Cabin or Muffled mode; only Silent mode
            // outside sets it to 0, while Muffled applies only outside.
            Synth.Structure = inside || OutsideMode != Outside.Silent ? 1.0 : 0.0;
            Synth.Muffled = !inside && OutsideMode == Outside.Muffled;
        }

        public void Play(Cue cue, double strength = 1.0)
        {
            // Synth is set only in _Ready, so calls made earlier are ignored.
            Synth?.Play(cue, strength);
        }

        private void Load()
        {
            ConfigFile config = new ConfigFile();
            // Without a readable settings file the defaults stay, and only the master volume is
            // pushed to the synth.
            if (config.Load(SettingsPath) != Error.Ok)
            {
                Apply();
                return;
            }
            // Stored values are clamped: master to 0..1, the outside mode to its three members,
            // and each bus gain to 0..2.
            Volume = Math.Clamp((double)config.GetValue("sound", "master", 1.0), 0.0, 1.0);
            OutsideMode = (Outside)Math.Clamp((int)config.GetValue("sound", "outside", (int)Outside.Cabin), 0, 2);
            for (int i = 0; i < CabinSynth.BusNames.Length; i++)
            {
                Synth.BusGain[i] =
                    Math.Clamp((double)config.GetValue("sound", CabinSynth.BusNames[i], 1.0), 0.0, 2.0);
            }
            Apply();
        }

        private void Save()
        {
            ConfigFile config = new ConfigFile();
            // The existing file is loaded first so that keys outside the sound section survive the
            // rewrite; a failed load simply starts from an empty config.
            config.Load(SettingsPath);
            config.SetValue("sound", "master", Volume);
            config.SetValue("sound", "outside", (int)OutsideMode);
            for (int i = 0; i < CabinSynth.BusNames.Length; i++)
            {
                config.SetValue("sound", CabinSynth.BusNames[i], Synth.BusGain[i]);
            }
            config.Save(SettingsPath);
        }

        private void Apply()
        {
            Synth.Master = Volume;
        }

        public string VolumeText
        {
            get
            {
                if (Volume <= 0) { return "off"; }
                // For example, 0.25 gives "25 %".
                return $"{Math.Round(Volume * 100)} %";
            }
        }

        public string CycleVolume()
        {
            // A saved volume that is not in the table, such as 0.7, gives index -1, so the next
            // step is the first entry, 1.0.
            int index = Array.FindIndex(Volumes, v => Math.Abs(v - Volume) < 0.01);
            Volume = Volumes[(index + 1) % Volumes.Length];
            Apply();
            Save();
            Play(Cue.Click);
            return "Sound: " + VolumeText;
        }

        public string CycleOutside()
        {
            // Steps Cabin, Muffled, Silent, then back to Cabin. The synth is not touched here; the
            // new mode reaches it on the next SetView call.
            OutsideMode = (Outside)(((int)OutsideMode + 1) % 3);
            Save();
            Play(Cue.Click);
            return "Sound outside the LM: " + OutsideNames[(int)OutsideMode];
        }
    }
}
