/*
 * Checks how the plug-in reads music_list.txt. Each test starts the plug-in in a temporary folder
 * through PluginRun, then inspects its rule list by reflection, its console log and the track it
 * plays.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;
using Xunit;

namespace CustomTextMusicMod.Tests
{
    public class RulesFileTests
    {
        /// <summary>
        /// Paths are made relative to the run folder, so the expected values do not depend on the
        /// temporary directory.
        /// </summary>
        private static (string Scene, bool Boss, string File, float Volume)[] Rules(PluginRun run)
        {
            return ((IEnumerable)PluginRun.Get(run.Plugin, "_musicRules")).Cast<CustomTextMusicPlugin.MusicRule>()
                .Select(r => (r.SceneName, r.IsBossTrack, Path.GetRelativePath(run.Folder, r.FilePath), r.VolumeMultiplier)).ToArray();
        }

        [Fact]
        public void RulesAreReadFromTheTextFile()
        {
            var musicList = string.Join("\n",
                "# comment | Stage | a.ogg",
                "// comment | Stage | a.ogg",
                "",
                "GolemPlains | Stage | a.ogg | 80%",
                "golemplains | Boss | b.mp3 | 80,5",
                "any | teleporter | c | 500",
                "* | true | a.ogg | loud",
                "moon | stage | missing.ogg",
                "moon | stage");
            using var run = new PluginRun(musicList, new[] { "a.ogg", "Tracks/b.mp3", "c.wav" });

            // Comment lines, the two-field line and the line naming a missing file give no rule.
            // Scene names come out lower-cased, "80,5" reads as 0.805, 500 is capped to 3 and
            // "loud" falls back to 1.
            Assert.Equal(new[]
            {
                ("golemplains", false, "a.ogg", 0.8f),
                ("golemplains", true, "Tracks/b.mp3", 0.805f),
                ("any", true, "c.wav", 3.0f),
                ("*", true, "a.ogg", 1.0f),
            }, Rules(run));
            Assert.Contains("Загружено рабочих треков: 4 (пропущено пустых строк: 1)", run.Log.ToString());
        }

        [Fact]
        public void StartWritesTheDefaultListAndPicksMusicForTheActiveScene()
        {
            SceneManager.LoadScene("title");
            // No list is given here, so the plug-in writes its default list and plays from it in
            // the title scene.
            using var run = new PluginRun(null, new[] { "default_stage.ogg" });

            Assert.Contains("any | Stage | default_stage.ogg | 100", File.ReadAllText(Path.Combine(run.Folder, "music_list.txt")));
            Assert.Contains("Загружено рабочих треков: 1 (пропущено пустых строк: 1)", run.Log.ToString());
            Assert.Equal("default_stage.ogg", run.Playing);
        }

        [Fact]
        public void FilesAreSearchedAsGivenThenByNameThenInTracksWithEachExtension()
        {
            var musicList = "x | stage | sub/a.ogg\nx | stage | nowhere/b.ogg\nx | stage | c.ogg\nx | stage | sub/d.wav";
            using var run = new PluginRun(musicList, new[] { "sub/a.ogg", "a.ogg", "b.ogg", "Tracks/b.ogg", "Tracks/c.ogg", "sub/d.ogg", "d.wav" });

            // sub/d.wav does not exist, so the same path with .ogg is chosen ahead of d.wav in the
            // folder.
            Assert.Equal(new[] { "sub/a.ogg", "b.ogg", "Tracks/c.ogg", "sub/d.ogg" }, Rules(run).Select(r => r.File));
        }
    }
}
