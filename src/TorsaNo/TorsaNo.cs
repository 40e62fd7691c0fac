/*
 * Plugin entry point, plus shared helpers for config binding, config file reloading and key
 * shortcuts. Awake binds every feature's config, then starts the file watcher, then applies all
 * Harmony patches in the assembly. Update forwards each frame to the watcher and the per-frame
 * features; OnGUI forwards to the two overlay features. ConfigWatcher flags file events from the
 * watcher's thread and reloads on the main thread after a half-second quiet period, pruning
 * entries no feature bound.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace TorsaNo
{
    internal static class ConfigHelper
    {
        /// <summary>
        /// A server-synced entry gets a marker in its description and the admin-only attribute that
        /// Jotunn reads for syncing; local entries are plain binds.
        /// </summary>
        public static ConfigEntry<T> BindSynced<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return Plugin.Cfg.Bind(section, key, value, new ConfigDescription(description + " [server-synced]", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public static ConfigEntry<T> BindLocal<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return Plugin.Cfg.Bind(section, key, value, new ConfigDescription(description, range));
        }
    }

    /// <summary>
    /// Live-reloads the config file when it is edited on disk, so binds don't require a game restart.
    /// </summary>
    internal static class ConfigWatcher
    {
        private static System.IO.FileSystemWatcher _watcher;
        /// <summary>
        /// Set from FileSystemWatcher events, which arrive off the main thread; volatile so Update
        /// sees the write.
        /// </summary>
        private static volatile bool _dirty;
        /// <summary>
        /// Unscaled time at which a pending reload runs, with 0 meaning none is pending. Unscaled
        /// time keeps the delay running while the game is paused.
        /// </summary>
        private static float _reloadAt;

        public static void Init(ConfigFile cfg)
        {
            RemoveObsoleteEntries(cfg);
            var path = cfg.ConfigFilePath;
            _watcher = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path))
            {
                NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Size,
                IncludeSubdirectories = false
            };
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
        }

        private static void OnFileEvent(object sender, System.IO.FileSystemEventArgs e) => _dirty = true;

        public static void Update(ConfigFile cfg)
        {
            if (_dirty)
            {
                _dirty = false;
                // Each new event pushes the reload 0.5 s further out, so a burst of writes from
                // one save leads to a single reload.
                _reloadAt = Time.unscaledTime + 0.5f;
            }
            if (_reloadAt <= 0 || Time.unscaledTime < _reloadAt)
            {
                return;
            }
            _reloadAt = 0;
            if (!System.IO.File.Exists(cfg.ConfigFilePath))
            {
                return;
            }
            var previousSave = cfg.SaveOnConfigSet;
            try
            {
                // Reload must not save back, or it can clobber a concurrent edit saved by an external tool.
                cfg.SaveOnConfigSet = false;
                cfg.Reload();
                Plugin.Log.LogInfo("Config file changed on disk, reloaded.");
            }
            catch (Exception e)
            {
                // Most likely a half-written file mid-save; the next file event will retry.
                Plugin.Log.LogWarning("Config reload failed (file kept as is): " + e.Message);
            }
            finally
            {
                cfg.SaveOnConfigSet = previousSave;
            }

            // Saving here writes the file and raises another event; the reload that follows finds
            // no orphans and doesn't save again.
            RemoveObsoleteEntries(cfg);
        }

        /// <summary>
        /// ConfigFile.Reload only adds/updates entries, never removes ones that were dropped from
        /// the current version, so stale entries would otherwise linger in the file after every reload.
        /// </summary>
        private static void RemoveObsoleteEntries(ConfigFile cfg)
        {
            // The orphan list, read by reflection, holds entries that are present in the file but
            // were never bound.
            var orphaned = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            if (orphaned == null || orphaned.Count == 0)
            {
                return;
            }
            Plugin.Log.LogInfo("Removing obsolete config entries: " + string.Join(", ", orphaned.Keys));
            orphaned.Clear();
            var previousSave = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            // Saving with the orphan list emptied writes the file without those entries.
            cfg.Save();
            cfg.SaveOnConfigSet = previousSave;
        }

        public static void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "RalmeNex-Tweaks";
        public const string PluginName = "RalmeNex-Tweaks";
        public const string PluginVersion = "0.3.0";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigFile Cfg => Instance.Config;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Every feature Init must run before ConfigWatcher.Init; otherwise its orphan pruning
            // would delete the entries of features not yet bound.
            Features.NoToolStamina.Init();
            Features.HammerTools.Init();
            Features.TorchWithTools.Init();
            Features.DoorSync.Init();
            Features.BuildRotation.Init();
            Features.VanillaKeybinds.Init();
            Features.BuildZoom.Init();
            Features.AreaPieceInfo.Init();
            Features.StationTweaks.Init();
            Features.DayCycle.Init();
            Features.StatusAreaView.Init();

            ConfigWatcher.Init(Config);

            // Patches are applied after config binding because patch code reads the bound entries.
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void Update()
        {
            // The watcher runs first, so features see reloaded values in the same frame.
            ConfigWatcher.Update(Config);
            Features.HammerTools.Update();
            Features.BuildRotation.Update();
            Features.VanillaKeybinds.Update();
            Features.AreaPieceInfo.Update();
            Features.StatusAreaView.Update();
        }

        private void OnGUI()
        {
            Features.AreaPieceInfo.OnGUI();
            Features.StatusAreaView.OnGUI();
        }

        private void OnDestroy()
        {
            // On unload, the patches and the file watcher are removed.
            _harmony?.UnpatchSelf();
            ConfigWatcher.Dispose();
        }
    }

    internal static class InputHelper
    {
        /// <summary>
        /// True only on the frame the main key goes down while every listed modifier is held. Keys
        /// outside the shortcut don't block it, and a main key of None never fires.
        /// </summary>
        public static bool Down(this KeyboardShortcut s)
        {
            return s.MainKey != KeyCode.None && Input.GetKeyDown(s.MainKey) && ModifiersHeld(s);
        }

        public static bool Held(this KeyboardShortcut s)
        {
            // Same test, but true on every frame the keys stay held.
            return s.MainKey != KeyCode.None && Input.GetKey(s.MainKey) && ModifiersHeld(s);
        }

        private static bool ModifiersHeld(KeyboardShortcut s)
        {
            foreach (var mod in s.Modifiers)
            {
                if (!Input.GetKey(mod))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
