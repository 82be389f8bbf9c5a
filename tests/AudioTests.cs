/*
 * Checks audio from two sides: a looping decoder, reached by reflection, is read for sample
 * levels, and plug-in runs made with PluginRun check the volume settings, the level cap, decode
 * errors, resuming and shutdown. Private members such as Provider, BaseVolume, WaveOut and
 * _channels are read by name through PluginRun.Get, so renaming them breaks these tests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using NAudio.Wave;
using RoR2;
using UnityEngine;
using Xunit;

namespace CustomTextMusicMod.Tests
{
    public class AudioTests
    {
        private static ISampleProvider Decode(string file, float initialFade, float targetFade, float fadeSeconds)
        {
            var type = typeof(CustomTextMusicPlugin).Assembly.GetType("CustomTextMusicMod.LoopingSampleProvider");
            // Arguments follow the constructor's order: the path under data, a fixed 0.5, the
            // initial fade, the target fade and the fade seconds.
            return (ISampleProvider)Activator.CreateInstance(type, Path.Combine(AppContext.BaseDirectory, "data", file), 0.5f, initialFade, targetFade, fadeSeconds);
        }

        private static float[] Read(ISampleProvider provider, float seconds)
        {
            // The size is whole frames times channels: 0.5 s at 44100 Hz stereo gives 22050 × 2 =
            // 44100 floats.
            var samples = new float[(int)(seconds * provider.WaveFormat.SampleRate) * provider.WaveFormat.Channels];
            provider.Read(samples, 0, samples.Length);
            return samples;
        }

        private static float Level(PluginRun run)
        {
            return (float)PluginRun.Get(PluginRun.Get(run.ActiveChannel, "Provider"), "BaseVolume");
        }

        [Theory]
        [InlineData("tone.ogg")]
        [InlineData("tone.mp3")]
        [InlineData("tone.wav")]
        public void FilesAreDecodedAndLoopedWithoutEnd(string file)
        {
            var provider = Decode(file, 1f, 1f, 0f);
            var secondSecond = Read(provider, 2f).Skip(provider.WaveFormat.SampleRate).ToArray();

            Assert.InRange(secondSecond.Max(), 0.2f, 0.35f);
        }

        [Fact]
        public void FadeReachesItsTargetAfterItsDuration()
        {
            var provider = Decode("tone.wav", 0f, 1f, 0.5f);
            var samples = Read(provider, 0.5f);

            // The fade starts at 0, so the first 400 samples stay near silence; after 3600 samples
            // the level must sit in its target band.
            Assert.InRange(samples.Take(400).Max(), 0f, 0.03f);
            Assert.InRange(samples.Skip(3600).Max(), 0.23f, 0.26f);
        }

        [Fact]
        public void VolumeSettingsChangeThePlayingLevelAtOnce()
        {
            using var run = new PluginRun("any | stage | a.ogg | 80", new[] { "a.ogg" });
            PluginRun.Stage("blackbeach");

            run.Set("MasterVolume", 50);
            run.Set("StageVolume", 50);
            // 0.2 equals 0.8 × 0.5 × 0.5: the rule's 80 and the two settings of 50 taken as
            // percentages, applied to the playing track without a new scene.
            Assert.Equal(0.2f, Level(run), 4);
        }

        [Fact]
        public void LevelIsCappedAtTwoAndAHalf()
        {
            using var run = new PluginRun("any | stage | a.ogg | 300", new[] { "a.ogg" });
            // MasterVolume is set before the scene loads, so the first level already uses it: 300
            // × 100% gives 3, which is held at 2.5.
            run.Set("MasterVolume", 100);
            PluginRun.Stage("blackbeach");

            Assert.Equal(2.5f, Level(run));
        }

        [Fact]
        public void FileThatCannotBeDecodedIsLogged()
        {
            using var run = new PluginRun("any | stage | bad.ogg", new string[0]);
            // The file is written after the run starts, so the rules are reloaded by hand. The
            // expected text is the prefix that the engine logs when a channel cannot be made.
            File.WriteAllText(Path.Combine(run.Folder, "bad.ogg"), "not audio");
            run.Plugin.LoadMusicRulesFromTextFile();

            PluginRun.Stage("blackbeach");
            Assert.Contains("[Error  :Custom Text Music Loader] [Custom Text Music] Не удалось воспроизвести файл", run.Log.ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InterruptedTrackResumesOnlyWhenSet(bool resume)
        {
            using var run = new PluginRun("any | stage | a.ogg\nany | boss | b.ogg", new[] { "a.ogg", "b.ogg" });
            run.Set("CrossfadeSeconds", 0);
            run.Set("ResumeInterruptedTracks", resume);
            PluginRun.Stage("blackbeach");
            // The stage channel comes back as the same object only when resuming is on; otherwise
            // a new channel replaces it.
            var stageChannel = run.ActiveChannel;

            TeleporterInteraction.instance.BeginCharging();
            run.Frame(0.25f);
            TeleporterInteraction.instance.FinishCharging();
            Assert.Equal(resume, ReferenceEquals(stageChannel, run.ActiveChannel));
        }

        [Fact]
        public void QuittingStopsEveryDeviceAndDestroyUnhooksTheEvents()
        {
            // This is not a using declaration, because Dispose is called mid-test. After it, a
            // scene change must leave _currentSceneName unchanged, showing that the scene handler
            // is gone.
            var run = new PluginRun("any | stage | a.ogg", new[] { "a.ogg" });
            PluginRun.Stage("blackbeach");
            var channel = run.ActiveChannel;

            Application.Quit();
            Assert.Null(PluginRun.Get(channel, "WaveOut"));
            Assert.Empty((IDictionary)PluginRun.Get(run.Engine, "_channels"));

            run.Dispose();
            PluginRun.Stage("golemplains");
            Assert.Equal("blackbeach", PluginRun.Get(run.Plugin, "_currentSceneName"));
        }
    }
}
