/*
 * Checks the options menu and the real host. The menu is registered only when the options mod is
 * present, and its button reloads the list. The built example host, run as a child process on a
 * folder holding just the plug-in DLL, plays a track and exits with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Options;
using Xunit;

namespace CustomTextMusicMod.Tests
{
    public class HostTests
    {
        [Fact]
        public void OptionsMenuIsRegisteredOnlyWithTheOptionsModAndItsButtonReloads()
        {
            using (new PluginRun("any | stage | a.ogg", new[] { "a.ogg" }, withOptionsMod: false))
            {
                // ModSettingsManager is static and shared, so this only holds while nothing else
                // in the process has registered options.
                Assert.Empty(ModSettingsManager.Options);
            }

            using var run = new PluginRun("any | stage | a.ogg", new[] { "a.ogg", "b.ogg" });
            PluginRun.Stage("blackbeach");
            Assert.Contains("Custom Text Music Loader", ModSettingsManager.Description);
            Assert.Equal(new[] { "EnableCustomMusic", "MasterVolume", "StageVolume", "BossVolume", "CrossfadeSeconds", "BossPhaseGraceSeconds", "ResumeInterruptedTracks", "Перезагрузить music_list.txt" },
                ModSettingsManager.Options.Select(o => o.Name));

            File.WriteAllText(Path.Combine(run.Folder, "music_list.txt"), "any | stage | b.ogg");
            // The button reloads the rewritten list, and the new track plays without a scene
            // change.
            ModSettingsManager.Options.OfType<GenericButtonOption>().Single().Press();
            Assert.Equal("b.ogg", run.Playing);
        }

        [Fact]
        public void PluginDllAloneFindsItsBundledLibrariesInTheHost()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CustomTextMusicPlugin.dll"), Path.Combine(folder, "CustomTextMusicPlugin.dll"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone.ogg"), Path.Combine(folder, "a.ogg"));
            File.WriteAllText(Path.Combine(folder, "music_list.txt"), "golemplains | stage | a.ogg");
            // The name of the test build's configuration folder picks the matching host build.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var host = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "example", "bin", configuration, "net10.0", "ExampleHost.dll");

            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(host);
            start.ArgumentList.Add(folder);
            start.Environment["WAVEOUT_CAPTURE_DIR"] = folder;
            using var process = Process.Start(start);
            // The wait lets frames run for 0.3 s before status, so Volume_MSX reads 0 while the
            // plug-in's track plays.
            process.StandardInput.Write("scene golemplains\nwait 0.3\nstatus\nquit\n");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("scene golemplains, Volume_MSX 0", output);
            Assert.DoesNotContain("Error", output);
            // With WAVEOUT_CAPTURE_DIR set, the first device's output is expected as device-1.wav
            // in the folder.
            Assert.True(new FileInfo(Path.Combine(folder, "device-1.wav")).Length > 10000);
            Directory.Delete(folder, true);
        }
    }
}
