using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace CustomTextMusicMod
{
    /// <summary>
    /// Keeps one channel per file path, at most one of them active. Channels faded out for another
    /// track are either disposed once silent or paused in memory so they can resume from the same
    /// position; channels of the previous scene are always disposed once silent.
    /// </summary>
    internal class NativeAudioEngine : IDisposable
    {
        private readonly ManualLogSource _logger;
        private readonly Dictionary<string, TrackChannel> _channels = new Dictionary<string, TrackChannel>(StringComparer.OrdinalIgnoreCase);
        private TrackChannel _activeChannel;

        public NativeAudioEngine(ManualLogSource logger)
        {
            _logger = logger;
        }

        public bool IsPlaying => _activeChannel != null;

        public float ActiveBaseVolume
        {
            set
            {
                if (_activeChannel != null) _activeChannel.Provider.BaseVolume = value;
            }
        }

        public bool IsTrackActive(string filePath)
        {
            return _activeChannel != null && string.Equals(_activeChannel.FilePath, filePath, StringComparison.OrdinalIgnoreCase);
        }

        public void CrossfadeToFile(string filePath, float targetVolume, float fadeSeconds, bool resume)
        {
            if (_activeChannel != null && !IsTrackActive(filePath))
            {
                _activeChannel.BeginFadeOut(fadeSeconds, !resume);
            }
            _activeChannel = null;

            foreach (var channel in _channels.Values.Where(c => c.MarkedForSceneTransition))
            {
                channel.BeginFadeOut(fadeSeconds, true);
            }

            try
            {
                // A track paused in the previous scene starts again, since resuming is per scene.
                if (_channels.TryGetValue(filePath, out var cached) && (!resume || cached.MarkedForSceneTransition))
                {
                    cached.Dispose();
                    _channels.Remove(filePath);
                    cached = null;
                }

                if (cached == null)
                {
                    cached = new TrackChannel(filePath, targetVolume, 0.0f, 1.0f, fadeSeconds);
                    _channels[filePath] = cached;
                }

                cached.PlayOrResume(targetVolume, fadeSeconds, true);
                _activeChannel = cached;
            }
            catch (Exception ex)
            {
                _logger.LogError($"[Custom Text Music] Не удалось воспроизвести файл '{filePath}': {ex.Message}");
            }
        }

        public void FadeOutAll(float fadeSeconds, bool disposeWhenSilent)
        {
            foreach (var channel in _channels.Values)
            {
                channel.BeginFadeOut(fadeSeconds, disposeWhenSilent);
            }
            _activeChannel = null;
        }

        public void MarkAllForSceneTransition()
        {
            foreach (var channel in _channels.Values)
            {
                channel.MarkedForSceneTransition = true;
            }
        }

        public void KeepTrackAliveOnSceneTransition(string filePath, float fadeSeconds)
        {
            foreach (var channel in _channels.Values)
            {
                if (string.Equals(channel.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    channel.MarkedForSceneTransition = false;
                }
                else if (channel.MarkedForSceneTransition)
                {
                    channel.BeginFadeOut(fadeSeconds, true);
                }
            }
        }

        /// <summary>
        /// A channel that has faded to silence is disposed when it was meant to go; otherwise its
        /// device is paused, which keeps its position for a later resume.
        /// </summary>
        public void TickCleanup()
        {
            foreach (var channel in _channels.Values.ToList())
            {
                if (channel == _activeChannel || channel.Provider.TargetFade > 0.0f || channel.Provider.CurrentFade > 0.0f) continue;

                if (channel.DisposeWhenSilent || channel.MarkedForSceneTransition)
                {
                    channel.Dispose();
                    _channels.Remove(channel.FilePath);
                }
                else if (channel.WaveOut.PlaybackState == NAudio.Wave.PlaybackState.Playing)
                {
                    channel.WaveOut.Pause();
                }
            }
        }

        public void StopAndClearCache()
        {
            foreach (var channel in _channels.Values)
            {
                channel.Dispose();
            }
            _channels.Clear();
            _activeChannel = null;
        }

        public void Dispose()
        {
            StopAndClearCache();
        }
    }
}
