/*
 * Drives the plug-in through scene loads, teleporter events, boss groups, the phase counter and
 * setting changes. It checks which file plays, how many channels stay cached and what game music
 * volume is set. Every run goes through Start, which zeroes the crossfade so each switch shows at
 * once. Fight sets the living boss count the same way the example host's boss command does.
 */
using System.Collections;
using RoR2;
using Xunit;

namespace CustomTextMusicMod.Tests
{
    public class MusicTests
    {
        private const string StageAndBoss = "any | stage | a.ogg\nany | boss | b.ogg";

        private static PluginRun Start(string musicList, params string[] audioFiles)
        {
            var run = new PluginRun(musicList, audioFiles);
            run.Set("CrossfadeSeconds", 0);
            return run;
        }

        private static void Fight(int livingBosses)
        {
            var groups = InstanceTracker.GetInstancesList<BossGroup>();
            if (groups.Count == 0) groups.Add(new BossGroup());
            groups[0].combatSquad.memberCount = livingBosses;
        }

        [Fact]
        public void SceneChangePicksItsMusicAndMutesTheGame()
        {
            using var run = Start("golem | stage | a.ogg", "a.ogg");
            RoR2.Console.instance = new RoR2.Console();
            // The game's music volume is 55. It is set to 0 while a custom track plays and given
            // back on a scene with no rule.
            RoR2.Console.instance.conVars["volume_msx"] = new BaseConVar { value = "55" };

            // The rule's golem matches golemplains2, and foggyswamp has no matching rule.
            PluginRun.Stage("golemplains2");
            Assert.Equal("a.ogg", run.Playing);
            Assert.Equal(0f, AkSoundEngine.RtpcValues["Volume_MSX"]);

            PluginRun.Stage("foggyswamp");
            Assert.Equal("", run.Playing);
            Assert.Equal(55f, AkSoundEngine.RtpcValues["Volume_MSX"]);
        }

        [Fact]
        public void SceneRuleWinsOverAnyAndBossFallsBackToTheKeptStageTrack()
        {
            // The scene rule wins even though the * rule comes first. With no boss rule, the stage
            // track keeps playing through charging.
            using var run = Start("* | stage | c.ogg\ngolem | stage | a.ogg", "a.ogg", "c.ogg");

            PluginRun.Stage("golemplains");
            Assert.Equal("a.ogg", run.Playing);
            TeleporterInteraction.instance.BeginCharging();
            Assert.Equal("a.ogg", run.Playing);
        }

        [Fact]
        public void TrackPickedAgainGoesOnAcrossScenesAndOldTracksAreDropped()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            PluginRun.Stage("blackbeach");
            var stageChannel = run.ActiveChannel;
            TeleporterInteraction.instance.BeginCharging();
            TeleporterInteraction.instance.FinishCharging();

            PluginRun.Stage("golemplains");
            // The stage track picked again in the next scene is kept as the same channel. The boss
            // track from the old scene is dropped, leaving one cached channel.
            run.Frame(0.25f);
            Assert.Same(stageChannel, run.ActiveChannel);
            Assert.Single((IDictionary)PluginRun.Get(run.Engine, "_channels"));
        }

        [Fact]
        public void TeleporterChargingPlaysBossMusicUntilCharged()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            PluginRun.Stage("blackbeach");

            TeleporterInteraction.instance.BeginCharging();
            Assert.Equal("b.ogg", run.Playing);
            TeleporterInteraction.instance.FinishCharging();
            Assert.Equal("a.ogg", run.Playing);
        }

        [Fact]
        public void BossMusicIsHeldForTheGracePeriodAfterTheFightVanishes()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            run.Set("BossPhaseGraceSeconds", 1);
            PluginRun.Stage("blackbeach");

            Fight(2);
            run.Frame(0.25f);
            Assert.Equal("b.ogg", run.Playing);
            Fight(0);
            // Grace is 1 s: half a second after the fight vanishes, the boss track remains; after
            // a full second, the stage track returns.
            run.Frame(0.5f);
            Assert.Equal("b.ogg", run.Playing);
            run.Frame(0.5f);
            Assert.Equal("a.ogg", run.Playing);
        }

        [Fact]
        public void ChargedTeleporterEndsBossMusicWithoutGrace()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            PluginRun.Stage("blackbeach");
            TeleporterInteraction.instance.BeginCharging();
            TeleporterInteraction.instance.FinishCharging();

            Fight(1);
            run.Frame(0.25f);
            Assert.Equal("b.ogg", run.Playing);
            Fight(0);
            // With the teleporter charged, the boss track ends on the next frame without waiting
            // for grace.
            run.Frame(0.25f);
            Assert.Equal("a.ogg", run.Playing);
        }

        [Fact]
        public void MultiPhaseArenaLocksBossMusicUntilTheNextScene()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            PluginRun.Stage("moon2");

            PhaseCounter.instance = new PhaseCounter { phase = 1 };
            run.Frame(0.25f);
            PhaseCounter.instance = null;
            TeleporterInteraction.instance.FinishCharging();
            // Once a phase has been seen, the boss track does not end when the counter is cleared,
            // when the teleporter charges, or after 100 s of frames. Only loading a scene, even
            // the same one, ends it.
            run.Frame(100f);
            Assert.Equal("b.ogg", run.Playing);

            PluginRun.Stage("moon2");
            Assert.Equal("a.ogg", run.Playing);
        }

        [Fact]
        public void DisablingHandsMusicBackAndEnablingPicksAgain()
        {
            using var run = Start(StageAndBoss, "a.ogg", "b.ogg");
            RoR2.Console.instance = new RoR2.Console();
            // A convar that is not a number gives back 100 when custom music is turned off.
            RoR2.Console.instance.conVars["volume_msx"] = new BaseConVar { value = "loud" };
            PluginRun.Stage("blackbeach");

            run.Set("EnableCustomMusic", false);
            Assert.Equal("", run.Playing);
            // Turning custom music off empties the channel cache, and a later fight starts no boss
            // music.
            Assert.Empty((IDictionary)PluginRun.Get(run.Engine, "_channels"));
            Assert.Equal(100f, AkSoundEngine.RtpcValues["Volume_MSX"]);
            Fight(1);
            run.Frame(0.25f);
            Assert.Equal("", run.Playing);

            run.Set("EnableCustomMusic", true);
            Assert.Equal("a.ogg", run.Playing);
        }
    }
}
