/*
 * Plays a single audio file as an endless float stream whose gain ramps toward a target. The
 * constructor picks a decoder by file extension and keeps three things from it: the object to
 * dispose, a read delegate and a rewind delegate, so Read never branches on format. Read first
 * fills the buffer from the decoder, rewinding at end of file, then walks it frame by frame to
 * step the fade and apply the gain. Dispose takes the same lock, so once it returns no Read
 * touches the decoder.
 */
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace CustomTextMusicMod
{
    /// <summary>
    /// Decodes one .ogg, .mp3 or .wav file to float samples at its own rate and channel count and
    /// loops it without end. Every frame is scaled by BaseVolume × CurrentFade, and CurrentFade
    /// moves linearly toward TargetFade so that a whole 0→1 ramp takes FadeDurationSeconds of audio.
    /// </summary>
    internal class LoopingSampleProvider : ISampleProvider, IDisposable
    {
        // Read runs on the output device's thread while the game thread changes the fade and may
        // dispose the decoder, so both go through this lock.
        private readonly object _sync = new object();
        private readonly IDisposable _decoder;
        private readonly Func<float[], int, int, int> _readDecoded;
        private readonly Action _rewind;
        private float _currentFade;
        private bool _disposed;

        public WaveFormat WaveFormat { get; }
        public float BaseVolume { get; set; }
        public float FadeDurationSeconds { get; set; }
        public float TargetFade { get; set; }

        public float CurrentFade
        {
            get { return _currentFade; }
            // The setter locks so it cannot land halfway through Read's per-frame stepping.
            set { lock (_sync) _currentFade = value; }
        }

        public LoopingSampleProvider(string filePath, float initialBaseVolume, float initialFade, float targetFade, float fadeSeconds)
        {
            BaseVolume = initialBaseVolume;
            _currentFade = initialFade;
            TargetFade = targetFade;
            FadeDurationSeconds = fadeSeconds;

            // Any extension other than .ogg or .mp3, in any letter case, is opened as WAV.
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension == ".ogg")
            {
                var vorbis = new VorbisReader(filePath);
                _decoder = vorbis;
                _readDecoded = vorbis.ReadSamples;
                _rewind = () => vorbis.SamplePosition = 0;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(vorbis.SampleRate, vorbis.Channels);
            }
            else if (extension == ".mp3")
            {
                var mpeg = new MpegFile(filePath);
                _decoder = mpeg;
                _readDecoded = mpeg.ReadSamples;
                _rewind = () => mpeg.Position = 0;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpeg.SampleRate, mpeg.Channels);
            }
            else
            {
                var wave = new WaveFileReader(filePath);
                var samples = wave.ToSampleProvider();
                _decoder = wave;
                _readDecoded = samples.Read;
                _rewind = () => wave.Position = 0;
                // ToSampleProvider converts the WAV data to floats, so its format, not the file's,
                // is the one Read produces.
                WaveFormat = samples.WaveFormat;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                int filled = 0;
                bool rewound = false;
                while (!_disposed && filled < count)
                {
                    int read = _readDecoded(buffer, offset + filled, count - filled);
                    if (read > 0)
                    {
                        filled += read;
                        rewound = false;
                    }
                    else if (rewound)
                    {
                        // A file that yields nothing even from its start would loop forever.
                        break;
                    }
                    else
                    {
                        _rewind();
                        rewound = true;
                    }
                }
                // Any shortfall, after Dispose or from a file that gives no samples, becomes
                // silence.
                Array.Clear(buffer, offset + filled, count - filled);

                int channels = WaveFormat.Channels;
                // Example: 2 s at 44100 Hz gives a step of 1/88200, so a 0→1 ramp takes 88200
                // frames. A duration of zero or less gives a step of 1, which jumps straight to
                // the target.
                float step = FadeDurationSeconds > 0.0f ? 1.0f / (FadeDurationSeconds * WaveFormat.SampleRate) : 1.0f;
                for (int frame = offset; frame < offset + count; frame += channels)
                {
                    float target = TargetFade;
                    // When the fade already equals the target, Max(current - step, target) returns
                    // the target, so it stays put.
                    _currentFade = _currentFade < target ? Math.Min(_currentFade + step, target) : Math.Max(_currentFade - step, target);

                    float gain = BaseVolume * _currentFade;
                    // The second bound keeps the last frame inside the buffer when count is not a
                    // multiple of the channel count.
                    for (int i = frame; i < frame + channels && i < offset + count; i++)
                    {
                        buffer[i] *= gain;
                    }
                }
                // Count is returned even when silence was written, so the output device keeps
                // pulling instead of treating the stream as ended.
                return count;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _decoder.Dispose();
            }
        }
    }
}
