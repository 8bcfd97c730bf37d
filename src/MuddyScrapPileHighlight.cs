/*
 * Lights up muddy scrap piles around the local player, but only while the highlight is enabled, a
 * local player exists and the game's forced environment is the Sunken Crypt one. ModConfig binds
 * every setting, and each helper gets that same instance, so changes in the config reach them.
 * Update checks the crypt state every three seconds, rescans on the configured interval, passes
 * the tracker's chunk list and its zone-change flag to the shell, and OnGUI draws markers from
 * that same list. When any condition fails, the tracker and shell are cleared once, and the next
 * activation scans at once.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace MuddyScrapPileHighlight
{
    /// <summary>
    /// Each entry is bound in its constructor; BepInEx clamps the ranged ones to their
    /// AcceptableValueRange.
    /// </summary>
    internal class ModConfig
    {
        /// <summary>
        /// This is both the startup state and the live switch, since the toggle key writes the
        /// flipped value back into this entry.
        /// </summary>
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<KeyboardShortcut> ToggleKey;
        internal readonly ConfigEntry<bool> OnlyChunks;
        internal readonly ConfigEntry<float> MaxDistance;
        internal readonly ConfigEntry<float> ScanInterval;
        internal readonly ConfigEntry<bool> Shell;
        internal readonly ConfigEntry<Color> ShellColor;
        internal readonly ConfigEntry<float> ShellWidth;
        internal readonly ConfigEntry<bool> HideCryptWater;
        internal readonly ConfigEntry<bool> Marker;
        internal readonly ConfigEntry<Color> MarkerColor;
        internal readonly ConfigEntry<float> MarkerSize;
        internal readonly ConfigEntry<bool> MarkerDistance;
        internal readonly ConfigEntry<bool> DebugLog;

        internal ModConfig(ConfigFile file)
        {
            Enabled = file.Bind("General", "Enabled", true,
                new ConfigDescription("Whether the highlight is on at startup. The toggle key switches it at runtime and writes this value."));

            // With the default KeyCode.None, PressedToggle returns false at once, so no key
            // toggles anything until a chord is set.
            ToggleKey = file.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.None),
                new ConfigDescription("Key that toggles the highlight on and off. Not bound by default - set a chord to enable the toggle."));

            OnlyChunks = file.Bind("General", "OnlyChunks", true,
                new ConfigDescription("Highlight only the fracturable chunks (mudpile_frac / mudpile2_frac) - the fragments a pickaxe blow leaves behind - and leave intact piles dark. Off, an intact pile is highlighted instead whenever no chunk exists in range."));

            MaxDistance = file.Bind("General", "MaxDistance", 5f,
                new ConfigDescription("How far from the player piles are tracked and highlighted, in metres. Piles beyond it lose their shell.",
                    new AcceptableValueRange<float>(1f, 10f)));

            ScanInterval = file.Bind("General", "ScanInterval", 1f,
                new ConfigDescription("Seconds between two scans of the loaded zones for piles.",
                    new AcceptableValueRange<float>(0.2f, 10f)));

            Shell = file.Bind("Highlight", "Shell", true,
                new ConfigDescription("Draw the glowing shell over the piles."));

            // The Color32 is converted to a float Color, so an alpha of 16 becomes about 0.063, a
            // faint shell.
            ShellColor = file.Bind<Color>("Highlight", "ShellColor", new Color32(255, 191, 0, 16),
                new ConfigDescription("Shell colour, alpha included."));

            ShellWidth = file.Bind("Highlight", "ShellWidth", 0.03f,
                new ConfigDescription("How far the shell floats over the pile surface, in metres.",
                    new AcceptableValueRange<float>(0.005f, 0.2f)));

            HideCryptWater = file.Bind("Highlight", "HideCryptWater", true,
                new ConfigDescription("Hide the green water of Sunken Crypts so the shells show through it. Off, the crypt water is drawn as usual and hides underwater shells (its shader cannot be drawn over)."));

            Marker = file.Bind("Highlight", "Marker", false,
                new ConfigDescription("Draw an on-screen marker over every tracked fragment, on top of everything: walls, terrain and darkness cannot hide it. Fragments outside the view get an arrow at the screen edge instead."));

            MarkerColor = file.Bind<Color>("Highlight", "MarkerColor", new Color32(255, 140, 0, 255),
                new ConfigDescription("Marker and distance colour, alpha included."));

            MarkerSize = file.Bind("Highlight", "MarkerSize", 12f,
                new ConfigDescription("Marker size in pixels.",
                    new AcceptableValueRange<float>(4f, 40f)));

            MarkerDistance = file.Bind("Highlight", "MarkerDistance", true,
                new ConfigDescription("Show the distance to the fragment next to its marker."));

            DebugLog = file.Bind("General", "DebugLog", false,
                new ConfigDescription("Log every scan and every pile found, with its position."));
        }
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class MuddyScrapPileHighlight : BaseUnityPlugin
    {
        public const string PluginGUID = "solrorio.MuddyScrapPileHighlight";
        public const string PluginName = "MuddyScrapPileHighlight";
        public const string PluginVersion = "0.1.0";

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        private ModConfig config;
        private PileTracker tracker;
        private ShellHighlighter shell;
        private ScreenMarkers markers;
        /// <summary>
        /// This is the Time.time of the next scan, and 0 means the next active Update scans at
        /// once.
        /// </summary>
        private float nextSyncTime;
        /// <summary>
        /// This holds the last crypt check result, and OnGUI reads it without polling again.
        /// </summary>
        private bool inCrypt;
        private float nextCryptCheck;

        // EnvMan.m_forceEnv while the player is inside a Sunken Crypt, polled every
        // CryptCheckInterval seconds.
        private const float CryptCheckInterval = 3f;
        private const string CryptEnvName = "SunkenCrypt";
        /// <summary>
        /// This is true once an active frame has run, so the cleanup when leaving runs only once
        /// for each transition.
        /// </summary>
        private bool wasActive;

        /// <summary>
        /// The config must exist first because the tracker, shell and markers take it in their
        /// constructors.
        /// </summary>
        private void Awake()
        {
            config = new ModConfig(Config);
            tracker = new PileTracker(config, Logger);
            shell = new ShellHighlighter(config, Logger);
            markers = new ScreenMarkers(config, Logger);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded - "
                           + "toggle: " + DescribeShortcut(config.ToggleKey.Value) + ", "
                           + String.Format("chunks: mudpile_frac / mudpile2_frac, distance: {0:0} m, ", config.MaxDistance.Value)
                           + String.Format("shell: {0}", config.ShellColor.Value));
        }

        private void Update()
        {
            // The toggle is read before the activity gate, so it also works outside the crypt or
            // while disabled.
            if (PressedToggle())
            {
                config.Enabled.Value = !config.Enabled.Value;
                Logger.LogInfo(config.Enabled.Value
                    ? "MuddyScrapPileHighlight enabled"
                    : "MuddyScrapPileHighlight disabled");
            }

            // nextCryptCheck starts at 0, so the first Update checks at once, then every
            // CryptCheckInterval seconds.
            if (Time.time >= nextCryptCheck)
            {
                nextCryptCheck = Time.time + CryptCheckInterval;
                inCrypt = IsInSunkenCrypt();
            }

            // Any of the three conditions makes the frame inactive, whether the highlight is
            // disabled, there is no local player, or the player is outside the crypt.
            if (!config.Enabled.Value || Player.m_localPlayer == null || !inCrypt)
            {
                if (wasActive)
                {
                    tracker.Reset();
                    shell.Clear();
                    // Zeroing the timer means that on return to the crypt the first scan is not
                    // held back by an interval left from before.
                    nextSyncTime = 0f;
                    wasActive = false;
                }
                return;
            }
            wasActive = true;

            if (Time.time < nextSyncTime)
            {
                return;
            }
            // The 0.2 floor matches the config range minimum; for example, a 1 s interval at
            // Time.time 10.0 schedules the next scan at 11.0.
            nextSyncTime = Time.time + Mathf.Max(0.2f, config.ScanInterval.Value);

            // Tick gets the current time and reports whether the zones changed, and that flag is
            // passed on so Sync knows about the change.
            bool zonesChanged = tracker.Tick(Time.time);
            shell.Sync(tracker.Chunks, zonesChanged);
        }

        private void OnGUI()
        {
            // This is the same gate as in Update, but with no cleanup, since OnGUI only draws
            // markers and owns no state.
            if (!config.Enabled.Value || Player.m_localPlayer == null || !inCrypt)
            {
                return;
            }
            markers.Draw(tracker.Chunks);
        }

        /// <summary>
        /// The shell is cleared on unload, as it is when Update goes inactive, and the null check
        /// covers the case where Awake never ran.
        /// </summary>
        private void OnDestroy()
        {
            if (shell != null)
            {
                shell.Clear();
            }
        }

        /// <summary>
        /// The crypt is detected by its forced environment name, compared without regard to case; a
        /// null or different m_forceEnv gives false.
        /// </summary>
        private bool IsInSunkenCrypt()
        {
            EnvMan envMan = EnvMan.instance;
            return envMan != null
                && String.Equals(envMan.m_forceEnv, CryptEnvName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The main key must go down in this frame while every modifier is held. Other keys are not
        /// checked, so a Ctrl+H chord also fires on Ctrl+Shift+H.
        /// </summary>
        private bool PressedToggle()
        {
            KeyboardShortcut shortcut = config.ToggleKey.Value;
            if (shortcut.MainKey == KeyCode.None || InputBlocked())
            {
                return false;
            }
            if (!Input.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        // A key bound to the chord must not fire while the console or menu is open,
        // while the chat has focus, or while the player is dead.
        private static bool InputBlocked()
        {
            if (Console.IsVisible() || Menu.IsVisible())
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            // A null local player does not block input, and only a dead one does.
            return player != null && player.IsDead();
        }

        /// <summary>
        /// For example, modifiers {LeftControl} with main key H give "LeftControl+H", and an unset
        /// key gives "not set".
        /// </summary>
        private static string DescribeShortcut(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return "not set";
            }
            List<string> parts = new List<string>();
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                parts.Add(modifier.ToString());
            }
            parts.Add(shortcut.MainKey.ToString());
            return String.Join("+", parts);
        }
    }
}
