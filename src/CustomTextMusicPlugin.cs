/*
 * Replaces the game's music with user audio files, chosen by scene and by whether a boss fight is
 * active, from rules in a text file next to the plugin. Awake binds the config entries, creates
 * the audio engine, parses music_list.txt into MusicRule objects and hooks scene and teleporter
 * events. Update polls every quarter second to detect boss fights, and each change to the shared
 * _isBossActive or _currentSceneName goes through UpdateMusicState, which picks a rule and asks
 * the engine to crossfade to it. While custom music plays, the game's music volume parameter is
 * held at zero; it is restored when no rule matches or the mod is disabled. TrackChannel pairs one
 * file's looping sample provider with an output device and sets its fade targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using NAudio.Wave;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace CustomTextMusicMod
{
    /// <summary>
    /// Soft dependency: the plugin loads without the options mod, and InitializeConfigAndUI checks
    /// that it is present before registering any menu entries.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CustomTextMusicPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.customtextmusic.mod";
        public const string PluginName = "Custom Text Music Loader";
        public const string PluginVersion = "2.3.0";

        /// <summary>
        /// One parsed line of music_list.txt. SceneName is a lowercase substring matched against
        /// the scene name, or "any" / "*" as a fallback; VolumeMultiplier arrives already divided
        /// by 100 and clamped to 0..3 by the loader.
        /// </summary>
        public class MusicRule
        {
            public string SceneName;
            public bool IsBossTrack;
            public string FilePath;
            public float VolumeMultiplier = 1.0f;
        }

        /// <summary>
        /// Rebuilt from scratch on each load and kept in file order.
        /// </summary>
        private readonly List<MusicRule> _musicRules = new List<MusicRule>();

        /// <summary>
        /// Lowercase name of the active scene. UpdateMusicState does nothing while it is empty.
        /// </summary>
        private string _currentSceneName = string.Empty;
        /// <summary>
        /// File of the rule last handed to the engine, so a still-matching track can be kept on the
        /// next selection; emptied whenever custom music stops.
        /// </summary>
        private string _currentlyPlayingPath = string.Empty;
        /// <summary>
        /// Kept so the volume sliders can recompute the level without choosing a rule again.
        /// </summary>
        private float _activeTrackVolumeMultiplier = 1.0f;

        private ConfigEntry<bool> _enableMod;
        private ConfigEntry<float> _masterVolume;
        private ConfigEntry<float> _stageVolumeMultiplier;
        private ConfigEntry<float> _bossVolumeMultiplier;
        private ConfigEntry<float> _crossfadeDuration;
        private ConfigEntry<float> _bossPhaseGracePeriod;
        private ConfigEntry<bool> _resumeInterruptedTracks;

        private string _pluginFolderPath;
        private string _musicTxtFilePath;
        private NativeAudioEngine _audioEngine;

        /// <summary>
        /// Selects between boss and stage rules in UpdateMusicState.
        /// </summary>
        private bool _isBossActive;
        /// <summary>
        /// Once set, keeps boss music until OnActiveSceneChanged clears it, so gaps between phases
        /// of a multi-phase fight do not switch tracks.
        /// </summary>
        private bool _arenaBossLocked;
        /// <summary>
        /// Seconds since a boss was last detected; compared against the grace period.
        /// </summary>
        private float _bossMissingTimer;
        /// <summary>
        /// Collects frame time so the state checks in Update run about four times a second instead
        /// of every frame.
        /// </summary>
        private float _stateCheckTimer;

        /// <summary>
        /// Registered in the static constructor, before any instance exists, so assemblies used by
        /// instance code can be found when they are first needed.
        /// </summary>
        static CustomTextMusicPlugin()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// Looks first for a DLL beside the plugin assembly, then for any embedded resource whose
        /// name ends with the requested file name. Returning null leaves resolution to the runtime.
        /// Example: a request for "NAudio, Version=…, Culture=…" becomes "NAudio.dll".
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var requestedAssembly = new AssemblyName(args.Name).Name + ".dll";
            var executingAssembly = Assembly.GetExecutingAssembly();
            var folder = Path.GetDirectoryName(executingAssembly.Location);

            if (!string.IsNullOrEmpty(folder))
            {
                var diskPath = Path.Combine(folder, requestedAssembly);
                if (File.Exists(diskPath))
                    return Assembly.LoadFrom(diskPath);
            }

            foreach (var name in executingAssembly.GetManifestResourceNames())
            {
                if (name.EndsWith(requestedAssembly, StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = executingAssembly.GetManifestResourceStream(name))
                    {
                        if (stream == null) return null;
                        var assemblyData = new byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Config must be bound before UpdateMusicState runs, because that method reads _enableMod.
        /// Events are hooked before the initial scene check.
        /// </summary>
        private void Awake()
        {
            _pluginFolderPath = Path.GetDirectoryName(Info.Location);
            _musicTxtFilePath = Path.Combine(_pluginFolderPath, "music_list.txt");
            _audioEngine = new NativeAudioEngine(Logger);

            InitializeConfigAndUI();
            LoadMusicRulesFromTextFile();

            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterBeginCharging;
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            
            Application.quitting += OnApplicationQuitting;

            Logger.LogInfo($"Custom Text Music Loader {PluginVersion} (Плавный кроссфейд + удержание боссов) успешно загружен!");

            // If a scene is already active when the plugin loads, no scene-change event will fire
            // for it, so music starts here with a forced reload.
            var currentScene = SceneManager.GetActiveScene();
            if (currentScene.IsValid() && !string.IsNullOrEmpty(currentScene.name))
            {
                _currentSceneName = currentScene.name.ToLowerInvariant();
                UpdateMusicState(true);
            }
        }

        /// <summary>
        /// The engine is disposed both here and in OnDestroy, whichever runs first.
        /// </summary>
        private void OnApplicationQuitting()
        {
            _audioEngine?.Dispose();
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            TeleporterInteraction.onTeleporterBeginChargingGlobal -= OnTeleporterBeginCharging;
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
            Application.quitting -= OnApplicationQuitting;
            _audioEngine?.Dispose();
        }

        /// <summary>
        /// The volume entries are stored in percent. GetTargetVolume converts and clamps them, so
        /// out-of-range values typed into the config file are bounded there.
        /// </summary>
        private void InitializeConfigAndUI()
        {
            _enableMod = Config.Bind("General", "EnableCustomMusic", true, 
                "Включить замену музыки на пользовательскую из music_list.txt.");

            _masterVolume = Config.Bind("Volume", "MasterVolume", 70.0f, 
                "Общая громкость пользовательской музыки (0 - 100%).");

            _stageVolumeMultiplier = Config.Bind("Volume", "StageVolume", 100.0f, 
                "Громкость обычной музыки этажа в процентах от общей (0 - 100%).");

            _bossVolumeMultiplier = Config.Bind("Volume", "BossVolume", 100.0f, 
                "Громкость музыки босса в процентах от общей (0 - 100%).");

            _crossfadeDuration = Config.Bind("Volume", "CrossfadeSeconds", 2.5f, 
                "Длительность плавного перехода (затухания и нарастания) между треками в секундах (0 - 10 сек).");

            _bossPhaseGracePeriod = Config.Bind("Boss Behavior", "BossPhaseGraceSeconds", 30.0f,
                "Сколько секунд держать музыку босса на обычных этажах, если полоска ХП временно пропала (0 - 60 сек).");

            _resumeInterruptedTracks = Config.Bind("Boss Behavior", "ResumeInterruptedTracks", true,
                "Ставить треки на живую паузу в памяти вместо закрытия (продолжение с того же места на одной карте).");

            // Disabling stops and clears the engine, forgets the current path so that re-enabling
            // picks a track afresh, and restores the game's music. Enabling forces a reload.
            _enableMod.SettingChanged += (s, e) => 
            {
                if (!_enableMod.Value)
                {
                    _audioEngine?.StopAndClearCache();
                    _currentlyPlayingPath = string.Empty;
                    RestoreVanillaMusic();
                }
                else
                {
                    UpdateMusicState(true);
                }
            };

            // Volume changes apply to the playing track at once. The crossfade and grace entries
            // have no handler because they are read each time they are used.
            _masterVolume.SettingChanged += (s, e) => ApplyRealtimeVolume();
            _stageVolumeMultiplier.SettingChanged += (s, e) => ApplyRealtimeVolume();
            _bossVolumeMultiplier.SettingChanged += (s, e) => ApplyRealtimeVolume();

            // Options-mod types are used only inside SetupRiskOfOptions, which is reached only
            // when that plugin is loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                SetupRiskOfOptions();
            }
        }

        /// <summary>
        /// Slider ranges match the clamps used elsewhere: 0..100 percent for volumes, and 0..10
        /// seconds for crossfade, as in UpdateMusicState.
        /// </summary>
        private void SetupRiskOfOptions()
        {
            ModSettingsManager.SetModDescription($"Custom Text Music Loader v{PluginVersion} — плавный кроссфейд между треками и поддержка многофазных боссов без сброса музыки.");

            ModSettingsManager.AddOption(new CheckBoxOption(_enableMod));

            ModSettingsManager.AddOption(new SliderOption(_masterVolume, new SliderConfig
            {
                min = 0f, max = 100f, FormatString = "{0:0}%"
            }));

            ModSettingsManager.AddOption(new SliderOption(_stageVolumeMultiplier, new SliderConfig
            {
                min = 0f, max = 100f, FormatString = "{0:0}%"
            }));

            ModSettingsManager.AddOption(new SliderOption(_bossVolumeMultiplier, new SliderConfig
            {
                min = 0f, max = 100f, FormatString = "{0:0}%"
            }));

            ModSettingsManager.AddOption(new SliderOption(_crossfadeDuration, new SliderConfig
            {
                min = 0f, max = 10f, FormatString = "{0:0.0} сек"
            }));

            ModSettingsManager.AddOption(new SliderOption(_bossPhaseGracePeriod, new SliderConfig
            {
                min = 0f, max = 60f, FormatString = "{0:0} сек"
            }));

            ModSettingsManager.AddOption(new CheckBoxOption(_resumeInterruptedTracks));

            // The reload button clears the engine cache, so paused tracks are not resumed, then
            // rereads the file and forces a reload so a new rule takes effect even if it uses the
            // same path.
            ModSettingsManager.AddOption(new GenericButtonOption("Перезагрузить music_list.txt", "General", 
                "Перечитать текстовый файл music_list.txt и обновить музыку на лету.", 
                "Обновить", () => 
                {
                    _audioEngine?.StopAndClearCache();
                    LoadMusicRulesFromTextFile(); 
                    UpdateMusicState(true); 
                }));
        }

        /// <summary>
        /// Candidate paths, in order: a rooted path as given; otherwise plugin folder plus the raw
        /// relative path, plugin folder plus the file name only, and the Tracks subfolder plus the
        /// file name. Each candidate is tried as is, then with .ogg, .mp3 and .wav in place of its
        /// extension. Example: "music/boss.mp3" with only Tracks/boss.ogg on disk fails the first
        /// two candidates and their variants, then returns Tracks/boss.ogg. Returns null if nothing
        /// exists.
        /// </summary>
        private string ResolveAudioFilePath(string rawPath)
        {
            var candidatePaths = new List<string>();
            
            if (Path.IsPathRooted(rawPath))
            {
                candidatePaths.Add(rawPath);
            }
            else
            {
                candidatePaths.Add(Path.Combine(_pluginFolderPath, rawPath));
                
                var fileNameOnly = Path.GetFileName(rawPath);
                candidatePaths.Add(Path.Combine(_pluginFolderPath, fileNameOnly));
                
                var tracksFolder = Path.Combine(_pluginFolderPath, "Tracks");
                candidatePaths.Add(Path.Combine(tracksFolder, fileNameOnly));
            }

            var supportedExtensions = new[] { ".ogg", ".mp3", ".wav" };

            // Distinct drops the duplicate when the raw path has no folder part, because the first
            // two candidates are then equal.
            foreach (var basePath in candidatePaths.Distinct())
            {
                if (File.Exists(basePath)) return basePath;

                var directory = Path.GetDirectoryName(basePath);
                var filenameNoExt = Path.GetFileNameWithoutExtension(basePath);
                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(filenameNoExt)) continue;

                foreach (var ext in supportedExtensions)
                {
                    var testPath = Path.Combine(directory, filenameNoExt + ext);
                    if (File.Exists(testPath)) return testPath;
                }
            }

            return null;
        }

        /// <summary>
        /// The rules are cleared first, so a failed read leaves an empty list and no music is
        /// chosen.
        /// </summary>
        public void LoadMusicRulesFromTextFile()
        {
            _musicRules.Clear();

            // On first run a default file is written and then read like any other.
            if (!File.Exists(_musicTxtFilePath))
            {
                CreateDefaultTextFile();
            }

            try
            {
                var lines = File.ReadAllLines(_musicTxtFilePath);
                int skippedCount = 0;

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line.StartsWith("//")) continue;

                    // Fields are separated by '|'. Lines with fewer than three fields are dropped
                    // without being counted.
                    var parts = line.Split('|');
                    if (parts.Length < 3) continue;

                    var sceneNameKey = parts[0].Trim().ToLowerInvariant();
                    var trackTypeStr = parts[1].Trim().ToLowerInvariant();
                    var rawAudioPath = parts[2].Trim();

                    // The volume field is optional. "85%" becomes 85, "1,5" is read as 1.5, and
                    // unparsable text falls back to 100.
                    float volumeMult = 100.0f;
                    if (parts.Length >= 4)
                    {
                        if (!float.TryParse(parts[3].Trim().Replace("%", "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out volumeMult))
                        {
                            volumeMult = 100.0f;
                        }
                    }

                    // skippedCount counts rules whose audio file could not be found by any
                    // candidate path.
                    var resolvedPhysicalPath = ResolveAudioFilePath(rawAudioPath);
                    if (string.IsNullOrEmpty(resolvedPhysicalPath))
                    {
                        skippedCount++;
                        continue;
                    }

                    // "boss", "teleporter" or "true" mark a boss rule; any other type text,
                    // including "Stage", makes a stage rule.
                    bool parsedIsBoss = trackTypeStr == "boss" || trackTypeStr == "teleporter" || trackTypeStr == "true";

                    _musicRules.Add(new MusicRule
                    {
                        SceneName = sceneNameKey,
                        IsBossTrack = parsedIsBoss,
                        FilePath = resolvedPhysicalPath,
                        VolumeMultiplier = Mathf.Clamp(volumeMult / 100.0f, 0.0f, 3.0f)
                    });
                }
                Logger.LogInfo($"[Custom Text Music v{PluginVersion}] Загружено рабочих треков: {_musicRules.Count} (пропущено пустых строк: {skippedCount})");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Custom Text Music] Ошибка чтения music_list.txt: {ex.Message}");
            }
        }

        /// <summary>
        /// Called only when the file is missing. A write failure is logged, and the read that
        /// follows then fails and is logged as well.
        /// </summary>
        private void CreateDefaultTextFile()
        {
            var defaultText = 
@"# =========================================================================
# КОНФИГУРАЦИЯ МУЗЫКИ RISK OF RAIN 2 (Custom Text Music Loader v2.3)
# Формат: Код_Сцены | Тип (Stage или Boss) | Имя_файла | Громкость_%
# =========================================================================

any | Stage | default_stage.ogg | 100
any | Boss  | default_boss.ogg  | 100
";
            try { File.WriteAllText(_musicTxtFilePath, defaultText); }
            catch (Exception ex) { Logger.LogError($"Не удалось создать music_list.txt: {ex.Message}"); }
        }

        /// <summary>
        /// Unscaled time keeps polling at real-time speed regardless of Time.timeScale.
        /// </summary>
        private void Update()
        {
            if (!_enableMod.Value) return;

            float deltaTime = Time.unscaledDeltaTime;
            _stateCheckTimer += deltaTime;

            if (_stateCheckTimer >= 0.25f)
            {
                // The whole accumulated interval is passed on, so the boss grace timer counts real
                // seconds rather than checks.
                float elapsed = _stateCheckTimer;
                _stateCheckTimer = 0.0f;

                _audioEngine?.TickCleanup();

                // Covers a scene name that was never set, for example when Awake found no valid
                // scene.
                if (string.IsNullOrEmpty(_currentSceneName))
                {
                    Scene s = SceneManager.GetActiveScene();
                    if (s.IsValid() && !string.IsNullOrEmpty(s.name))
                    {
                        _currentSceneName = s.name.ToLowerInvariant();
                        UpdateMusicState(false);
                    }
                }

                CheckDynamicBossState(elapsed);
                // The mute is reapplied on every check rather than once, so it stays at zero for
                // as long as a custom track plays.
                MuteVanillaMusicIfCustomPlaying();
            }
        }

        /// <summary>
        /// Example: master 70, boss 100, track 1.5 gives 0.7 × 1.0 × 1.5 = 1.05. The 2.5 cap only
        /// applies to track multipliers above 2.5 with both sliders at 100.
        /// </summary>
        private float GetTargetVolume(bool isBoss, float trackMultiplier)
        {
            float master = Mathf.Clamp01(_masterVolume.Value / 100.0f);
            float type = isBoss ? Mathf.Clamp01(_bossVolumeMultiplier.Value / 100.0f) 
                                : Mathf.Clamp01(_stageVolumeMultiplier.Value / 100.0f);
            return Mathf.Clamp(master * type * trackMultiplier, 0.0f, 2.5f);
        }

        private void ApplyRealtimeVolume()
        {
            if (_audioEngine != null)
                _audioEngine.ActiveBaseVolume = GetTargetVolume(_isBossActive, _activeTrackVolumeMultiplier);
        }

        /// <summary>
        /// Volume_MSX is the Wwise game parameter for music volume that this plugin zeroes and
        /// restores.
        /// </summary>
        private void MuteVanillaMusicIfCustomPlaying()
        {
            if (_audioEngine != null && _audioEngine.IsPlaying)
            {
                AkSoundEngine.SetRTPCValue("Volume_MSX", 0.0f);
            }
        }

        /// <summary>
        /// Restores the level from the game's volume_msx console variable, parsed with the
        /// invariant culture, or 100 if it is missing or unparsable. Exceptions are swallowed, so a
        /// failure here leaves the music muted.
        /// </summary>
        private void RestoreVanillaMusic()
        {
            try
            {
                var vanillaMusicCVar = RoR2.Console.instance?.FindConVar("volume_msx");
                if (vanillaMusicCVar != null && float.TryParse(vanillaMusicCVar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float originalVol))
                {
                    AkSoundEngine.SetRTPCValue("Volume_MSX", originalVol);
                }
                else
                {
                    AkSoundEngine.SetRTPCValue("Volume_MSX", 100.0f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Existing tracks are marked before UpdateMusicState runs, which can keep the same file
        /// playing across the transition through KeepTrackAliveOnSceneTransition. Boss state is
        /// reset for the new scene.
        /// </summary>
        private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            if (!newScene.IsValid() || string.IsNullOrEmpty(newScene.name)) return;

            _audioEngine?.MarkAllForSceneTransition();
            
            _currentSceneName = newScene.name.ToLowerInvariant();
            _isBossActive = false;
            _arenaBossLocked = false;
            _bossMissingTimer = 0.0f;
            UpdateMusicState(false);
        }

        /// <summary>
        /// Resets the grace timer on every charge start, but reselects music only when the boss
        /// flag actually changes.
        /// </summary>
        private void OnTeleporterBeginCharging(TeleporterInteraction tp)
        {
            _bossMissingTimer = 0.0f;
            if (!_isBossActive)
            {
                _isBossActive = true;
                UpdateMusicState(false);
            }
        }

        /// <summary>
        /// A charged teleporter ends boss music at once, unless an arena lock is holding it.
        /// </summary>
        private void OnTeleporterCharged(TeleporterInteraction tp)
        {
            if (_isBossActive && !_arenaBossLocked)
            {
                _isBossActive = false;
                _bossMissingTimer = 0.0f;
                UpdateMusicState(false);
            }
        }

        /// <summary>
        /// Substring checks against the lowercase scene name, so variants containing these words
        /// also match.
        /// </summary>
        private bool IsMultiPhaseBossArena(string sceneName)
        {
            return sceneName.Contains("moon") ||
                   sceneName.Contains("meridian") ||
                   sceneName.Contains("voidraid") ||
                   sceneName.Contains("goldshores") ||
                   sceneName.Contains("limbo") ||
                   sceneName.Contains("artifactworld");
        }

        /// <summary>
        /// Detection sources, in order: teleporter charging but not charged, PhaseCounter phase
        /// above zero, and any BossGroup with a living squad member. Then the arena lock is
        /// applied, then the grace period, and music is reselected only when the result differs
        /// from _isBossActive.
        /// </summary>
        private void CheckDynamicBossState(float deltaTime)
        {
            if (string.IsNullOrEmpty(_currentSceneName)) return;

            if (_arenaBossLocked)
            {
                if (!_isBossActive)
                {
                    _isBossActive = true;
                    UpdateMusicState(false);
                }
                return;
            }

            bool monsterLivingDetected = false;

            if (TeleporterInteraction.instance != null)
            {
                var tp = TeleporterInteraction.instance;
                if (tp.isCharging && !tp.isCharged)
                {
                    monsterLivingDetected = true;
                }
            }

            if (!monsterLivingDetected && PhaseCounter.instance != null && PhaseCounter.instance.phase > 0)
            {
                monsterLivingDetected = true;
            }

            if (!monsterLivingDetected)
            {
                var activeBossGroups = InstanceTracker.GetInstancesList<BossGroup>();
                if (activeBossGroups.Count > 0)
                {
                    foreach (var group in activeBossGroups)
                    {
                        if (group != null && group.combatSquad != null && group.combatSquad.memberCount > 0)
                        {
                            monsterLivingDetected = true;
                            break;
                        }
                    }
                }
            }

            // The lock is set on the first detection in such an arena; the branch at the top then
            // short-circuits every check until the scene changes.
            if (monsterLivingDetected && IsMultiPhaseBossArena(_currentSceneName))
            {
                _arenaBossLocked = true;
                Logger.LogInfo($"[Custom Text Music v{PluginVersion}] Начался многофазный бой на '{_currentSceneName}' — музыка босса зафиксирована на все фазы!");
            }

            if (monsterLivingDetected || _arenaBossLocked)
            {
                _bossMissingTimer = 0.0f;
            }
            else
            {
                // Grace applies only while boss music is on and the teleporter is not charged.
                // Example: with 30 seconds of grace and 0.25-second checks, the boss bar must stay
                // absent for 120 checks before stage music returns.
                bool tpIsCharged = (TeleporterInteraction.instance != null && TeleporterInteraction.instance.isCharged);
                if (_isBossActive && !tpIsCharged)
                {
                    _bossMissingTimer += deltaTime;
                    if (_bossMissingTimer >= _bossPhaseGracePeriod.Value)
                    {
                        monsterLivingDetected = false;
                    }
                    else
                    {
                        monsterLivingDetected = true;
                    }
                }
                else
                {
                    monsterLivingDetected = false;
                }
            }

            // UpdateMusicState runs only on a change, so the engine is not asked to crossfade on
            // every check.
            if (monsterLivingDetected != _isBossActive)
            {
                _isBossActive = monsterLivingDetected;
                UpdateMusicState(false);
            }
        }

        /// <summary>
        /// Selection falls back in tiers: scene-specific rules of the current type, then wildcard
        /// rules of that type, then (in a boss fight only) stage rules of either kind. If nothing
        /// matches, custom music fades out and the game's music is restored.
        /// </summary>
        private void UpdateMusicState(bool forceReload)
        {
            if (!_enableMod.Value || string.IsNullOrEmpty(_currentSceneName)) return;

            float crossTime = Mathf.Clamp(_crossfadeDuration.Value, 0.0f, 10.0f);

            // Uses Contains, so a rule for "moon" also matches any scene whose lowercase name
            // includes "moon".
            var matches = _musicRules.Where(r => r.IsBossTrack == _isBossActive && 
                                               r.SceneName != "any" && 
                                               r.SceneName != "*" && 
                                               _currentSceneName.Contains(r.SceneName)).ToList();

            if (matches.Count == 0)
            {
                matches = _musicRules.Where(r => r.IsBossTrack == _isBossActive && 
                                               (r.SceneName == "any" || r.SceneName == "*")).ToList();
            }

            if (matches.Count == 0 && _isBossActive)
            {
                // In this fallback, scene-specific and wildcard stage rules share one pool for the
                // random pick.
                matches = _musicRules.Where(r => !r.IsBossTrack && 
                                               ((r.SceneName != "any" && r.SceneName != "*" && _currentSceneName.Contains(r.SceneName)) || 
                                                (r.SceneName == "any" || r.SceneName == "*"))).ToList();
            }

            if (matches.Count == 0)
            {
                // Passes false as the second argument to FadeOutAll, and clears the path so the
                // next match starts a new track.
                if (_audioEngine.IsPlaying)
                {
                    _audioEngine.FadeOutAll(crossTime, false);
                    _currentlyPlayingPath = string.Empty;
                    RestoreVanillaMusic();
                }
                return;
            }

            // The current track is preferred whenever it is among the candidates; otherwise a
            // random candidate is chosen.
            var chosenRule = matches.FirstOrDefault(r => string.Equals(r.FilePath, _currentlyPlayingPath, StringComparison.OrdinalIgnoreCase));
            if (chosenRule == null) chosenRule = matches[UnityEngine.Random.Range(0, matches.Count)];

            // If the same file is still active and no reload is forced, only the volume is
            // refreshed and the track is kept alive across a scene change, with no restart or
            // crossfade.
            if (!forceReload && string.Equals(_currentlyPlayingPath, chosenRule.FilePath, StringComparison.OrdinalIgnoreCase) && _audioEngine.IsTrackActive(chosenRule.FilePath))
            {
                _activeTrackVolumeMultiplier = chosenRule.VolumeMultiplier;
                ApplyRealtimeVolume();
                _audioEngine.KeepTrackAliveOnSceneTransition(chosenRule.FilePath, crossTime);
                return;
            }

            _currentlyPlayingPath = chosenRule.FilePath;
            _activeTrackVolumeMultiplier = chosenRule.VolumeMultiplier;

            float finalTargetVol = GetTargetVolume(_isBossActive, _activeTrackVolumeMultiplier);
            // Forced reloads never resume a paused position.
            bool useResume = (!forceReload) && _resumeInterruptedTracks.Value;

            _audioEngine.CrossfadeToFile(chosenRule.FilePath, finalTargetVol, crossTime, useResume);
            
            MuteVanillaMusicIfCustomPlaying();
        }
    }

    /// <summary>
    /// One output device and one looping provider per audio file. The two flags are set by the
    /// caller and cleared by PlayOrResume.
    /// </summary>
    internal class TrackChannel : IDisposable
    {
        public string FilePath { get; }
        public LoopingSampleProvider Provider { get; }
        public NAudio.Wave.WaveOutEvent WaveOut { get; private set; }
        public bool DisposeWhenSilent { get; set; } = false;
        public bool MarkedForSceneTransition { get; set; } = false;

        /// <summary>
        /// The provider is created before the device; if the device fails, Dispose releases the
        /// provider and the exception still reaches the caller.
        /// </summary>
        public TrackChannel(string filePath, float initialBaseVolume, float initialFade, float targetFade, float fadeSeconds)
        {
            FilePath = filePath;
            Provider = new LoopingSampleProvider(filePath, initialBaseVolume, initialFade, targetFade, fadeSeconds);
            
            // A device that cannot start would otherwise leave the decoder's file open.
            try
            {
                // 150 ms latency split over three buffers.
                WaveOut = new NAudio.Wave.WaveOutEvent
                {
                    DesiredLatency = 150,
                    NumberOfBuffers = 3
                };
                WaveOut.Init(Provider);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Three cases: a near-silent channel with a real fade is reset to 0 so it fades in; a fade
        /// of 0.05 seconds or less jumps to full volume; otherwise it rises from its current level,
        /// so a track caught mid-fade-out at 0.4 climbs back from 0.4. Clearing both flags revives
        /// a channel that was fading out for disposal.
        /// </summary>
        public void PlayOrResume(float baseVolume, float fadeSeconds, bool startFromZeroIfSilent)
        {
            DisposeWhenSilent = false;
            MarkedForSceneTransition = false;
            
            Provider.BaseVolume = baseVolume;
            Provider.FadeDurationSeconds = fadeSeconds;

            if (startFromZeroIfSilent && fadeSeconds > 0.05f && Provider.CurrentFade <= 0.01f)
            {
                Provider.CurrentFade = 0.0f;
            }
            else if (fadeSeconds <= 0.05f)
            {
                Provider.CurrentFade = 1.0f;
            }

            Provider.TargetFade = 1.0f;
            
            // Play is called only when the device is not already playing.
            if (WaveOut != null && WaveOut.PlaybackState != NAudio.Wave.PlaybackState.Playing)
            {
                WaveOut.Play();
            }
        }

        /// <summary>
        /// Passing false never clears a DisposeWhenSilent flag set earlier. Fades of 0.05 seconds
        /// or less cut to silence immediately.
        /// </summary>
        public void BeginFadeOut(float fadeSeconds, bool disposeWhenSilent)
        {
            if (disposeWhenSilent) DisposeWhenSilent = true;
            Provider.FadeDurationSeconds = fadeSeconds;

            if (fadeSeconds <= 0.05f)
            {
                Provider.CurrentFade = 0.0f;
                Provider.TargetFade = 0.0f;
            }
            else
            {
                Provider.TargetFade = 0.0f;
            }
        }

        /// <summary>
        /// Each release step has its own try, so a failing device stop still lets the provider be
        /// disposed. Nulling WaveOut makes a second call skip the device.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (WaveOut != null)
                {
                    WaveOut.Stop();
                    WaveOut.Dispose();
                    WaveOut = null;
                }
            }
            catch { }
            
            try
            {
                Provider?.Dispose();
            }
            catch { }
        }
    }
}
