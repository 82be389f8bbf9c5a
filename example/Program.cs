// Example host: does the mod loader's and the game's part over the stand-ins of stubs/. It loads
// the plug-ins of a folder, runs the frame loop and turns typed commands into game events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Console = System.Console;

namespace CustomTextMusicMod.Example
{
    /// <summary>
    /// Printed for an unknown command, and for any command whose arguments fail to parse or fail to
    /// match an option.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "commands: scene NAME | charge | charged | boss N | phase N | volume_msx N | options | set KEY VALUE | press | status | wait SECONDS | quit";

        private static readonly List<BaseUnityPlugin> _plugins = new List<BaseUnityPlugin>();
        /// <summary>
        /// Stopwatch seconds before which no command is taken. For example, wait 0.3 typed at 1.2 s
        /// holds commands until 1.5 s, while frames go on.
        /// </summary>
        private static double _waitUntil;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: ExampleHost PLUGIN_FOLDER");
                return 1;
            }

            // The game has its title scene open and its console ready when the loader runs.
            SceneManager.LoadScene("title");
            RoR2.Console.instance = new RoR2.Console();
            // Registering this GUID makes the options mod look loaded to any plug-in that checks
            // Chainloader.PluginInfos for it.
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();

            foreach (var dll in Directory.GetFiles(args[0], "*.dll"))
            {
                foreach (var type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    // The entry must exist before the instance is made, because the
                    // BaseUnityPlugin constructor reads Info from this dictionary by GUID. Awake
                    // follows at once, so it runs before the next type is created.
                    Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Location = dll };
                    var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                    _plugins.Add(plugin);
                    Send(plugin, "Awake");
                }
            }

            var commands = new BlockingCollection<string>();
            // Console.ReadLine blocks, so input is read on a background thread that cannot keep
            // the process alive after quit. CompleteAdding at end of input lets the loop stop once
            // the queue is drained.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double lastFrame = 0;
            while (true)
            {
                Thread.Sleep(16);
                double now = clock.Elapsed.TotalSeconds;
                // This is real elapsed time, sleep overshoot included, so a plug-in's timers
                // follow the wall clock. The first frame measures from the stopwatch start.
                Time.unscaledDeltaTime = (float)(now - lastFrame);
                lastFrame = now;
                _plugins.ForEach(p => Send(p, "Update"));

                // Frames keep updating during a wait. At most one command is taken per frame, so
                // piped lines are spread over successive frames with an Update between each.
                if (now < _waitUntil) continue;
                if (commands.TryTake(out var command))
                {
                    // Only quit returns false; otherwise the loop ends when input has closed and
                    // no command is left.
                    if (!Execute(command, now)) break;
                }
                else if (commands.IsCompleted) break;
            }

            Application.Quit();
            _plugins.ForEach(p => Send(p, "OnDestroy"));
            return 0;
        }

        /// <summary>Calls a message method such as Awake or Update, as the engine does with a component.</summary>
        private static void Send(BaseUnityPlugin plugin, string message)
        {
            // A missing method gives null and nothing is called. Non-public methods are found too,
            // as the engine also calls private Awake or Update.
            plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
        }

        private static bool Execute(string command, double now)
        {
            var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                // This is the live shared list: clearing it or adding to it here changes what the
                // plug-ins see.
                var bossGroups = InstanceTracker.GetInstancesList<BossGroup>();
                switch (words[0])
                {
                    case "scene":
                        // Scene state is reset before LoadScene, because LoadScene raises
                        // activeSceneChanged at once and handlers must see the new teleporter, no
                        // phase counter and no boss groups.
                        TeleporterInteraction.instance = new TeleporterInteraction();
                        PhaseCounter.instance = null;
                        bossGroups.Clear();
                        SceneManager.LoadScene(words[1]);
                        break;
                    case "charge":
                        TeleporterInteraction.instance?.BeginCharging();
                        break;
                    case "charged":
                        TeleporterInteraction.instance?.FinishCharging();
                        break;
                    case "boss":
                        // A group is made only when none exists. Later boss commands change the
                        // first group's member count, and boss 0 keeps an empty group.
                        if (bossGroups.Count == 0) bossGroups.Add(new BossGroup());
                        bossGroups[0].combatSquad.memberCount = int.Parse(words[1]);
                        break;
                    case "phase":
                        PhaseCounter.instance = new PhaseCounter { phase = int.Parse(words[1]) };
                        break;
                    case "volume_msx":
                        // The result is discarded: parsing only rejects non-numeric text with
                        // FormatException before the text is stored as the convar.
                        float.Parse(words[1], CultureInfo.InvariantCulture);
                        RoR2.Console.instance.conVars["volume_msx"] = new BaseConVar { value = words[1] };
                        break;
                    case "options":
                        Console.WriteLine(ModSettingsManager.Description);
                        ModSettingsManager.Options.ForEach(o => Console.WriteLine("  " + o));
                        break;
                    case "set":
                        // Single throws InvalidOperationException when no option or several
                        // options have that name, and a missing word throws
                        // IndexOutOfRangeException; both end in the usage line.
                        ModSettingsManager.Options.Single(o => o.Name == words[1]).SetValue(words[2]);
                        break;
                    case "press":
                        ModSettingsManager.Options.OfType<GenericButtonOption>().Single().Press();
                        break;
                    case "status":
                        var musicVolume = AkSoundEngine.RtpcValues.TryGetValue("Volume_MSX", out var value) ? value.ToString(CultureInfo.InvariantCulture) : "not set";
                        Console.WriteLine($"scene {SceneManager.GetActiveScene().name}, Volume_MSX {musicVolume}");
                        break;
                    case "wait":
                        _waitUntil = now + double.Parse(words[1], CultureInfo.InvariantCulture);
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                Console.WriteLine(Usage);
            }
            return true;
        }
    }
}
