using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CustomTextMusicMod;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Console = System.Console;
using Xunit;

// The stand-ins hold the game's state in statics, as the game does, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomTextMusicMod.Tests
{
    /// <summary>
    /// A plug-in folder with its own music_list.txt and audio files, and the plug-in started in it
    /// as the loader does: its PluginInfo registered, the instance created and Awake called.
    /// </summary>
    internal sealed class PluginRun : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly TextWriter _console = Console.Out;

        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly StringWriter Log = new StringWriter();
        public readonly CustomTextMusicPlugin Plugin;

        /// <summary>Each audio file is a copy of the tone in tests/data with the same extension.</summary>
        public PluginRun(string musicList, string[] audioFiles, bool withOptionsMod = true)
        {
            foreach (var file in audioFiles)
            {
                var target = Path.Combine(Folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone" + Path.GetExtension(file)), target);
            }
            if (musicList != null) File.WriteAllText(Path.Combine(Folder, "music_list.txt"), musicList);

            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            BepInEx.Bootstrap.Chainloader.PluginInfos[CustomTextMusicPlugin.PluginGUID] = new PluginInfo { Location = Path.Combine(Folder, "CustomTextMusicPlugin.dll") };
            if (withOptionsMod) BepInEx.Bootstrap.Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
            ModSettingsManager.Options.Clear();

            Console.SetOut(Log);
            Plugin = new CustomTextMusicPlugin();
            Call("Awake");
        }

        public void Call(string method)
        {
            typeof(CustomTextMusicPlugin).GetMethod(method, Private).Invoke(Plugin, null);
        }

        public static object Get(object owner, string member)
        {
            var type = owner.GetType();
            return type.GetField(member, Private)?.GetValue(owner) ?? type.GetProperty(member)?.GetValue(owner);
        }

        /// <summary>The file name of the track the plug-in plays, or "" when none.</summary>
        public string Playing => Path.GetFileName((string)Get(Plugin, "_currentlyPlayingPath"));

        public object Engine => Get(Plugin, "_audioEngine");

        public object ActiveChannel => Get(Engine, "_activeChannel");

        /// <summary>Sets a setting through the options menu, as a player does.</summary>
        public void Set(string key, object value)
        {
            ModSettingsManager.Options.Single(o => o.Name == key).SetValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>A new stage, as the game makes it: an idle teleporter, no boss and no phase counter.</summary>
        public static void Stage(string sceneName)
        {
            TeleporterInteraction.instance = new TeleporterInteraction();
            PhaseCounter.instance = null;
            InstanceTracker.GetInstancesList<BossGroup>().Clear();
            SceneManager.LoadScene(sceneName);
        }

        /// <summary>One engine frame of the given length, which is one poll when it is 0.25 s or more.</summary>
        public void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Call("Update");
        }

        public void Dispose()
        {
            Call("OnDestroy");
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
