// Each test runs the example host (the plug-in as BepInEx and the game join it) on a script of
// commands in a fresh directory and reads its output.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TorsaNo.Tests;

internal static class Host
{
    /// <summary>
    /// Taps the hammer key, then runs 20 frames so the equip has finished before the next command;
    /// the tests that follow it with "state" expect hammer2 in the right hand.
    /// </summary>
    public const string Hammer = "tap B\nframes 20\n";

    /// <summary>
    /// Each call gets its own new temporary directory as the working directory, so no config or
    /// state carries over between runs. When cfg is given, it is written to the config path before
    /// the host starts, so it is in place for the plug-in's first read. The returned Cfg is the
    /// file as left after the host exits; File.ReadAllText throws if the host never created it.
    /// </summary>
    public static (string Out, string Cfg) Run(string script, string? cfg = null)
    {
        var dir = Directory.CreateTempSubdirectory("torsano").FullName;
        var cfgPath = Path.Combine(dir, "BepInEx", "config", "RalmeNex-Tweaks.cfg");
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath)!);
            File.WriteAllText(cfgPath, cfg);
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Appending "quit" and then closing stdin ends the script. Without them the host would
        // keep waiting for input and ReadToEnd would block.
        process.StandardInput.Write(script + "\nquit\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The config is read only after WaitForExit, so it includes whatever the host writes while
        // quitting.
        return (output, File.ReadAllText(cfgPath));
    }

    /// <summary>The lines of the output that start with the prefix, in order.</summary>
    public static string[] Lines(string output, string prefix) =>
        output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.TrimEnd()).ToArray();

    /// <summary>
    /// Enumerable.Last throws InvalidOperationException when no line has the prefix, so a missing
    /// output line fails the test.
    /// </summary>
    public static string Last(string output, string prefix) => Lines(output, prefix).Last();
}

public class StartAndConfigTests
{
    [Fact]
    public void StartWritesEveryFeaturesEntriesAndQuitRemovesThePatches()
    {
        // An empty script only sends "quit". The run checks that a default file lists a section
        // for each feature plus [server-synced], and that quitting leaves zero patched methods.
        var (output, cfg) = Host.Run("");
        Assert.Contains("RalmeNex-Tweaks 0.3.0 loaded", output);
        foreach (var section in new[] { "Tool Stamina", "Hammer", "Torch With Tools", "Double Doors", "Build Rotation", "Vanilla Keybinds",
                     "Build Camera", "Area Mode", "Crafting Stations", "Day Cycle", "Status Area View" })
        {
            Assert.Contains($"[{section}]", cfg);
        }
        Assert.Contains("[server-synced]", cfg);
        Assert.Contains("methods still patched: 0", output);
    }

    [Fact]
    public void EditedFileIsReloadedAndObsoleteEntriesRemoved()
    {
        // The "cfg" commands edit the file on disk while the host runs. The 40 frames give the
        // host time to notice and reload it before the door is used; after the edit, door2 is
        // expected to stay closed.
        var (output, cfg) = Host.Run("cfg Double Doors/IgnoredDoors=darkwood_door\ncfg Old Section/Gone=1\nframes 40\nuse door1\nstate");
        Assert.Contains("Config file changed on disk, reloaded.", output);
        Assert.Contains("Removing obsolete config entries: Old Section.Gone", output);
        Assert.Contains("door2=0", Host.Last(output, "doors"));
        Assert.DoesNotContain("Gone", cfg);
    }

    [Fact]
    public void ReloadWaitsForTheNextHalfSecond()
    {
        // Ten frames are too few for the change to be picked up, while the 40 frames in the test
        // above are enough.
        var (output, _) = Host.Run("cfg Double Doors/Enabled=false\nframes 10");
        Assert.DoesNotContain("reloaded", output);
    }
}

public class ToolTests
{
    [Fact]
    public void ToolStaminaIsScaledByTheMultiplier()
    {
        var (output, _) = Host.Run(Host.Hammer + "select wood_wall\nattack\nstate", "[Tool Stamina]\nCostMultiplier = 0.5\n");
        Assert.Contains("Placed $piece_woodwall", output);
        Assert.EndsWith("stamina 95", Host.Last(output, "right"));
    }

    [Fact]
    public void FreeToolsNeedNoStaminaButADisabledToolKeepsFullCost()
    {
        // With stamina at 0, placing a piece must still succeed, because the hammer costs nothing
        // by default.
        var (free, _) = Host.Run(Host.Hammer + "stamina 0\nselect wood_wall\nattack");
        Assert.Contains("Placed $piece_woodwall", free);
        var (hoe, _) = Host.Run("equip hoe\nselect path\nattack\nstate", "[Tool Stamina]\nHoe = false\n");
        Assert.EndsWith("stamina 90", Host.Last(hoe, "right"));
    }

    [Fact]
    public void HammerKeyEquipsTheBestHammerAndRestoresTheItemsHeld()
    {
        // The second tap happens while the hammer is held. After 40 frames the axe and torch held
        // before the first tap must be back.
        var (output, _) = Host.Run(Host.Hammer + "state\ntap B\nframes 40\nstate");
        Assert.Contains("right hammer2 left torch", output);
        Assert.StartsWith("right axe left torch", Host.Last(output, "right"));
    }

    [Fact]
    public void BestHammerSkipsBrokenOnesAndAMissingHammerIsReported()
    {
        // With hammer2 at durability 0, the hammer key picks hammer1 instead.
        var (broken, _) = Host.Run("durability hammer2 0\n" + Host.Hammer + "state");
        Assert.StartsWith("right hammer1", Host.Last(broken, "right"));
        var (missing, _) = Host.Run("drop hammer1\ndrop hammer2\n" + Host.Hammer);
        Assert.Contains("$msg_missingitem: $item_hammer", missing);
    }

    [Fact]
    public void HoldingTheHammerKeySelectsRepairAndHoldingAgainReturns()
    {
        // Holding the key for 30 frames switches the selection, unlike the tap in Host.Hammer. The
        // second hold must switch back to the piece selected before.
        var hold = "key B\nframes 30\nrelease B\nframes 20\nstate\n";
        var (output, _) = Host.Run(Host.Hammer + "select wood_wall\n" + hold + hold);
        var selected = Host.Lines(output, "selected");
        Assert.StartsWith("selected repair", selected[0]);
        Assert.StartsWith("selected wood_wall", selected[1]);
    }

    [Fact]
    public void SprintingDoesNotCancelTheHotkeyEquipUnlessConfigured()
    {
        // The key is pressed and released with no frames in between, then sprint is held for 30
        // frames while the equip is still under way.
        var script = "key B\nrelease B\nkey LeftShift\nframes 30\nstate";
        Assert.StartsWith("right hammer2", Host.Last(Host.Run(script).Out, "right"));
        var (cancelled, _) = Host.Run(script, "[Hammer]\nEquipWhileMoving = false\n");
        Assert.StartsWith("right axe", Host.Last(cancelled, "right"));
    }

    [Fact]
    public void TorchStaysWithToolsOnlyWhileEnabled()
    {
        Assert.StartsWith("right hammer2 left torch", Host.Last(Host.Run(Host.Hammer + "state").Out, "right"));
        var (off, _) = Host.Run(Host.Hammer + "state", "[Torch With Tools]\nEnabled = false\n");
        Assert.StartsWith("right hammer2 left -", Host.Last(off, "right"));
    }
}

public class DoorAndKeyTests
{
    [Fact]
    public void MirroredDoorsOpenTogetherAndASingleDoorAlone()
    {
        var (output, _) = Host.Run("use door1\nuse door3\nstate");
        // The regex accepts either sign, so the test does not depend on which way the mirrored
        // pair swings.
        Assert.Matches("door1=-?1 door2=-?1 door3=-?1", Host.Last(output, "doors"));
        var (single, _) = Host.Run("use door3\nstate");
        Assert.EndsWith("door1=0 door2=0 door3=1", Host.Last(single, "doors"));
    }

    [Fact]
    public void BypassKeyOpensOneDoorAndAPartnerInAnotherStateIsLeftAlone()
    {
        // With LeftAlt held, only door1 opens; door2 stays at 0. Using door2 afterwards opens it,
        // and door1 stays at -1.
        var (output, _) = Host.Run("key LeftAlt\nuse door1\nrelease LeftAlt\nstate\nuse door2\nstate");
        Assert.Contains("door1=-1 door2=0", output);
        Assert.Matches("door1=-1 door2=-?1", Host.Last(output, "doors"));
    }

    [Fact]
    public void VanillaKeybindsAddKeysForUseAndHide()
    {
        // G is the configured hide key and empties both hands. The unbound run below shows that F
        // and G do nothing without these entries.
        var (output, _) = Host.Run("hover door1\ntap F\nstate\ntap G\nstate", "[Vanilla Keybinds]\nUse = F\nHide = G\n");
        Assert.Matches("door1=-?1 door2=-?1", Host.Last(output, "doors"));
        Assert.StartsWith("right - left -", Host.Last(output, "right"));
        var (unbound, _) = Host.Run("hover door1\ntap F\ntap G\nstate");
        Assert.Contains("door1=0 door2=0", Host.Last(unbound, "doors"));
        Assert.StartsWith("right axe left torch", Host.Last(unbound, "right"));
    }
}

public class BuildTests
{
    [Fact]
    public void ShiftArrowsCycleRotationPresetsAndRandomRotationUsesTheirSteps()
    {
        var place = string.Concat(Enumerable.Repeat("attack\n", 20));
        // The invalid entry "1:x" is dropped, leaving "10:Pentagonal" as the preset that
        // Shift+RightArrow cycles to. 360/10 gives the 36° step that every random placement angle
        // must be a multiple of.
        var (output, _) = Host.Run(Host.Hammer + "key LeftShift\ntap RightArrow\nrelease LeftShift\nselect stone_pile\n" + place,
            "[Build Rotation]\nSegments = 1:x, 10:Pentagonal\n");
        Assert.Contains("Ignoring invalid segment entry '1:x'", output);
        Assert.Contains("Rotation: Pentagonal (10 steps, 36°)", output);
        // The fourth space-separated field of each "Placed" line is parsed as the placement angle.
        var angles = Host.Lines(output, "Placed $piece_stonepile").Select(l => float.Parse(l.Split(' ')[3])).ToArray();
        Assert.Equal(20, angles.Length);
        Assert.All(angles, a => Assert.True(a < 360f && a % 36f == 0f, $"{a}"));
    }

    [Fact]
    public void SwitchingPresetsRescalesTheCurrentRotation()
    {
        // Three wheel steps at 16 segments make 3 × 22.5° = 67.5°. Switching to the 12-segment
        // preset gives 67.5 / 30 = 2.25, so the test expects step 2 of 30°.
        var (output, _) = Host.Run(Host.Hammer + "select wood_wall\nwheel 1\nwheel 1\nwheel 1\nkey LeftShift\ntap RightArrow\nrelease LeftShift\nstate",
            "[Build Rotation]\nSegments = 16:Default, 12:Hexagonal\n");
        Assert.StartsWith("selected wood_wall rotation 2 x 30", Host.Last(output, "selected"));
    }

    [Fact]
    public void WheelZoomsInPlaceModeOnlyWithTheModifier()
    {
        // Without a modifier the wheel rotates the piece and the camera stays at distance 4. With
        // LeftControl held, the camera moves and the rotation stays at 1.
        var (output, _) = Host.Run(Host.Hammer + "select wood_wall\nwheel 1\nstate\nkey LeftControl\nwheel 1\nrelease LeftControl\nstate");
        Assert.Contains("selected wood_wall rotation 1", output);
        Assert.Contains("camera distance 4", output);
        Assert.NotEqual("camera distance 4", Host.Last(output, "camera"));
        Assert.StartsWith("selected wood_wall rotation 1", Host.Last(output, "selected"));
    }

    [Fact]
    public void ZoomWithoutModifierWhenNotRequired()
    {
        // With repair selected, the wheel leaves the camera alone unless ZoomRequiresModifier is
        // set to false.
        var script = Host.Hammer + "select repair\nwheel 1\nstate";
        Assert.Equal("camera distance 4", Host.Last(Host.Run(script).Out, "camera"));
        var (free, _) = Host.Run(script, "[Build Camera]\nZoomRequiresModifier = false\n");
        Assert.NotEqual("camera distance 4", Host.Last(free, "camera"));
    }

    [Fact]
    public void AreaModeShowsBarsAndRepairsEveryDamagedPieceForOneCharge()
    {
        // Two damaged pieces are repaired by the first attack. The second attack finds nothing
        // left to repair.
        var (output, _) = Host.Run(Host.Hammer + "hover wall_n\ntap H\nframes 10\ngui\nattack\nstate\nattack");
        Assert.Contains("Area mode: ON", output);
        Assert.Contains("box 38x7 rgba(0,0,0,0.75) x4", output);
        Assert.Contains("Repaired 2 pieces", output);
        Assert.Contains("hammer2=49", output);
        Assert.Contains("Nothing to repair in the area", output);
    }

    [Fact]
    public void AreaRepairCanChargePerPiece()
    {
        // One charge for the whole area leaves hammer2 at 49, as the test above expects. Charging
        // each of the two pieces leaves 48.
        var (output, _) = Host.Run(Host.Hammer + "hover wall_n\ntap H\nattack\nstate", "[Area Mode]\nRepairCostPerPiece = true\n");
        Assert.Contains("hammer2=48", output);
    }
}

public class WorldTests
{
    [Fact]
    public void StationRangesFollowTheFileAndAServerSync()
    {
        // The file sets only the build range, so the 1.5 applied to the upgrade distance must come
        // from the sync command. The build range of 20 × 1.5 gives the expected 30.
        var (output, _) = Host.Run("sync Crafting Stations/UpgradeMaxDistanceMultiplier=1.5\nstate", "[Crafting Stations]\nBuildRangeMultiplier = 1.5\n");
        Assert.Contains("Vanilla stations (prefab: build range + per upgrade): piece_workbench: 20+4", output);
        Assert.StartsWith("station piece_workbench(Clone) range 30 per level 4 level 2", Host.Last(output, "station"));
        Assert.EndsWith("max distance 7.5", Host.Last(output, "extension"));
    }

    [Fact]
    public void InvalidStationOverridesAreSkipped()
    {
        // An invalid override is skipped without affecting the valid workbench override of 25.
        var (output, _) = Host.Run("state", "[Crafting Stations]\nBuildRangeOverrides = piece_workbench=25, forge=abc\n");
        Assert.Contains("Ignoring invalid override 'forge=abc'", output);
        Assert.StartsWith("station piece_workbench(Clone) range 25", Host.Last(output, "station"));
    }

    [Fact]
    public void DayShareRescalesTheDayAndSleepSkipsToTheNextMorning()
    {
        var (output, _) = Host.Run("state\ntime 2340\nstate\ntime 1260\nstate\nsleep\nframes 730\nstate");
        // The sixth space-separated field of each "time" line is the day fraction. The first three
        // states are taken at the start, at time 2340 and at time 1260.
        var fractions = Host.Lines(output, "time").Select(l => l.Split(' ')[5]).ToArray();
        Assert.Equal(new[] { "0.5", "0.875", "0.125" }, fractions[..3]);
        Assert.Contains("Time 1260, day:0    nextm:1319.99", output);
        // After sleeping and 730 frames, the time must have reached the next morning, which is
        // logged as 1319.99.
        Assert.StartsWith("time 132", Host.Last(output, "time"));
    }

    [Fact]
    public void StatusViewShowsShelterMarkersAndSwitchesViews()
    {
        // Exactly three view lines are expected. RightArrow switches to Fire, Shift+RightArrow
        // adds no view line, and LeftArrow switches back to Shelter.
        var (output, _) = Host.Run("tap Y\nframes 30\ngui\ntap RightArrow\nkey LeftShift\ntap RightArrow\nrelease LeftShift\ntap LeftArrow");
        Assert.Contains("Status view: Shelter", output);
        Assert.Contains("box 7x7 rgba(0.25,0.9,0.3,1) x25", output);
        var views = Host.Lines(output, "[TopLeft] Status view:");
        Assert.Equal(new[] { "Shelter", "Fire", "Shelter" }, views.Select(l => l.Split(": ")[1]));
    }
}
