/*
 * Checks the cfg that loading writes and the toggle chord that flips Enabled. Load writes every
 * setting back to host.ConfigFile, clamping values out of range, and logs a loaded line naming the
 * toggle key, the chunk names and the distance. Key presses are simulated with Input.SetKey around
 * Frames, and the log and file are read afterwards to see whether the toggle fired.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace MuddyScrapPileHighlight.Tests
{
    /// <summary>Loading the settings and the toggle key that writes them.</summary>
    public class SettingsTests
    {
        [Fact]
        public void Awake_writes_every_setting_to_the_cfg_and_logs_the_loaded_line()
        {
            Host host = new Host();
            host.Load();

            string file = File.ReadAllText(host.ConfigFile);
            foreach (string key in new[] { "Enabled", "ToggleKey", "OnlyChunks", "MaxDistance", "ScanInterval", "Shell", "ShellColor",
                "ShellWidth", "HideCryptWater", "Marker", "MarkerColor", "MarkerSize", "MarkerDistance", "DebugLog" })
            {
                // Each of the fourteen keys must start a line as "Key = ", so a missing or
                // misnamed key fails here.
                Assert.Contains("\n" + key + " = ", file);
            }
            Assert.Contains("ShellColor = FFBF0010", file);
            // With no cfg text, the loaded line shows an unset toggle, both chunk names and the
            // default MaxDistance of 5 m.
            Assert.Contains("[Info   :MuddyScrapPileHighlight] MuddyScrapPileHighlight 0.1.0 loaded - toggle: not set, "
                + "chunks: mudpile_frac / mudpile2_frac, distance: 5 m", host.Log.ToString());
        }

        [Fact]
        public void An_out_of_range_value_in_the_file_comes_back_clamped()
        {
            // MaxDistance 50 is over its range and is clamped to 10, both in the rewritten file
            // and in the logged distance.
            Host host = new Host("[General]\nMaxDistance = 50\n");
            host.Load();

            Assert.Contains("MaxDistance = 10\n", File.ReadAllText(host.ConfigFile));
            Assert.Contains("distance: 10 m", host.Log.ToString());
        }

        [Fact]
        public void A_bound_chord_flips_Enabled_logs_it_and_saves_it_only_with_its_modifier_held()
        {
            // The chord is written as "H + LeftControl" but logged as "LeftControl+H", modifier
            // first.
            Host host = new Host("[General]\nToggleKey = H + LeftControl\n");
            host.Load();

            // H alone, without the bound modifier held, must not fire, so Enabled stays true in
            // the file.
            Input.SetKey(KeyCode.H, true);
            host.Frames();
            Input.SetKey(KeyCode.H, false);
            Assert.Contains("Enabled = true", File.ReadAllText(host.ConfigFile));

            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.H, true);
            // With both keys held across two frames the toggle fires once and saves Enabled =
            // false.
            host.Frames(2);
            Input.SetKey(KeyCode.H, false);
            Input.SetKey(KeyCode.LeftControl, false);

            Assert.Contains("LeftControl+H", host.Log.ToString());
            // Held over two frames, the chord counts once.
            Assert.Equal(2, host.Log.ToString().Split("MuddyScrapPileHighlight disabled").Length);
            Assert.Contains("Enabled = false", File.ReadAllText(host.ConfigFile));
        }

        [Theory]
        [InlineData("[General]\nToggleKey = H\n", true)]
        [InlineData("", false)]
        public void The_toggle_does_not_fire_while_the_menu_is_visible_nor_when_unbound(string settings, bool menuVisible)
        {
            Host host = new Host(settings);
            host.Load();
            // Both rows press H: the first with H bound but the menu visible, the second with no
            // key bound. Neither may log "disabled" or change Enabled.
            Menu.visible = menuVisible;

            Input.SetKey(KeyCode.H, true);
            host.Frames();
            Input.SetKey(KeyCode.H, false);

            Assert.DoesNotContain("disabled", host.Log.ToString());
            Assert.Contains("Enabled = true", File.ReadAllText(host.ConfigFile));
        }
    }
}
