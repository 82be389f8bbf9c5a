// Stand-in for NAudio.WinMM's WaveOutEvent, which drives a Windows output device that these
// machines lack: a background thread pulls the provider in real time and, when the environment
// variable WAVEOUT_CAPTURE_DIR names a folder, writes what it plays there as device-N.wav.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOutEvent : IWavePlayer
    {
        private static int _devicesMade;

        private readonly int _deviceNumber = Interlocked.Increment(ref _devicesMade);
        private IWaveProvider _provider;
        private WaveFileWriter _capture;
        private Thread _thread;
        private volatile PlaybackState _playbackState = PlaybackState.Stopped;

        public int DesiredLatency { get; set; } = 300;
        public int NumberOfBuffers { get; set; } = 2;
        /// <summary>
        /// This stub stores Volume but never applies it to the samples, whereas NAudio sets the
        /// device's output volume.
        /// </summary>
        public float Volume { get; set; } = 1.0f;
        public PlaybackState PlaybackState => _playbackState;
        public WaveFormat OutputWaveFormat => _provider?.WaveFormat;

        /// <summary>
        /// This stub discards handlers and never raises the event, whereas NAudio raises
        /// PlaybackStopped when playback stops.
        /// </summary>
        public event EventHandler<StoppedEventArgs> PlaybackStopped { add { } remove { } }

        public void Init(IWaveProvider waveProvider)
        {
            _provider = waveProvider;
            var captureFolder = Environment.GetEnvironmentVariable("WAVEOUT_CAPTURE_DIR");
            if (!string.IsNullOrEmpty(captureFolder))
            {
                _capture = new WaveFileWriter(Path.Combine(captureFolder, $"device-{_deviceNumber}.wav"), waveProvider.WaveFormat);
            }
        }

        public void Play()
        {
            _playbackState = PlaybackState.Playing;
            if (_thread == null)
            {
                _thread = new Thread(PullInRealTime) { IsBackground = true };
                _thread.Start();
            }
        }

        public void Pause()
        {
            if (_playbackState == PlaybackState.Playing) _playbackState = PlaybackState.Paused;
        }

        public void Stop()
        {
            _playbackState = PlaybackState.Stopped;
            _thread?.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
            _capture?.Dispose();
            _capture = null;
        }

        /// <summary>
        /// One buffer of DesiredLatency / NumberOfBuffers milliseconds is pulled each time the
        /// previous one would have finished playing; while paused nothing is pulled.
        /// </summary>
        private void PullInRealTime()
        {
            var format = _provider.WaveFormat;
            int bufferMs = Math.Max(1, DesiredLatency / NumberOfBuffers);
            int bufferBytes = (int)((long)format.AverageBytesPerSecond * bufferMs / 1000);
            var buffer = new byte[bufferBytes - bufferBytes % format.BlockAlign];
            var clock = Stopwatch.StartNew();
            long dueMs = 0;

            while (_playbackState != PlaybackState.Stopped)
            {
                if (_playbackState == PlaybackState.Playing)
                {
                    int read = _provider.Read(buffer, 0, buffer.Length);
                    _capture?.Write(buffer, 0, read);
                    dueMs += bufferMs;
                }
                else
                {
                    dueMs = clock.ElapsedMilliseconds + bufferMs;
                }

                long waitMs = dueMs - clock.ElapsedMilliseconds;
                if (waitMs > 0) Thread.Sleep((int)waitMs);
            }
        }
    }
}
