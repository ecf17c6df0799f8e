/*
 * Tests Store's settings and save persistence on disk. Each test points
 * Application.persistentDataPath at a fresh temp folder, loads defaults or seeded files, changes
 * the static Settings or Save, marks them dirty and ticks Store to write them. The first test
 * covers forced and waiting writes, the backup of the replaced save, and a reload. The second
 * covers migration of version-1 files, clamping of stored values, reading the backup when the main
 * file is damaged, and the restart rule for a low level.
 */
using System;
using System.IO;
using BRARIRIO;
using UnityEngine;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// A GUID in "N" form makes every folder name unique, so one test never reads another test's
    /// files even though Store itself is static.
    /// </summary>
    static string NewDataDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "braririo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Application.persistentDataPath = dir;   // no -braririo-data on the test host's command line
        return dir;
    }

    [Fact]
    public void Store_WritesSettingsAndSaveAtomicallyWithBackups_AndReadsThemBack()
    {
        var dir = NewDataDir();
        string settings = Path.Combine(dir, Store.SettingsFile), save = Path.Combine(dir, Store.SaveFile);
        Store.Load();
        Assert.Equal(80f, Store.Settings.fov);
        Assert.Equal(1, Store.Save.currentLevel);

        Store.Settings.fov = 95f; Store.MarkSettings();
        Store.Save.hasRun = true; Store.Save.currentLevel = 7; Store.MarkSave();
        // Passing true forces the write at once instead of waiting out the delay tested below.
        Store.Tick(true);
        Assert.True(File.Exists(settings) && File.Exists(save));
        // With no earlier save on disk there is nothing to back up, and no temporary file is left
        // behind.
        Assert.False(File.Exists(save + ".bak") || File.Exists(save + ".tmp"));

        // unforced writes wait half a second after the last one
        Store.Save.currentLevel = 8; Store.MarkSave();
        // This tick comes straight after the forced write, so it writes nothing yet.
        Store.Tick();
        Assert.Contains("\"currentLevel\": 7", File.ReadAllText(save));
        // Stepping the player loop by 0.6 s moves time past the half-second wait, so the next tick
        // writes.
        PlayerLoop.Step(0.6f);
        Store.Tick();
        Assert.Contains("\"currentLevel\": 8", File.ReadAllText(save));
        // The file being replaced is kept as the backup, so it still holds level 7.
        Assert.Contains("\"currentLevel\": 7", File.ReadAllText(save + ".bak"));
        Assert.False(File.Exists(settings + ".bak"));             // settings were not marked again
        Assert.False(File.Exists(save + ".tmp"));
        Assert.True(DateTime.TryParse(Store.Save.updatedUtc, out _));

        // Loading from disk again shows that the values made the round trip through the files.
        Store.Load();
        Assert.Equal(95f, Store.Settings.fov);
        Assert.True(Store.Save.hasRun);
        Assert.Equal(8, Store.Save.currentLevel);
    }

    [Fact]
    public void Store_MigratesAndClampsOlderFiles_AndFallsBackToTheBackup()
    {
        var dir = NewDataDir();
        string settings = Path.Combine(dir, Store.SettingsFile), save = Path.Combine(dir, Store.SaveFile);
        // Version-1 files with values out of range: fov 200, mouseSensitivity 0, and hud fields
        // the test expects to be reset.
        File.WriteAllText(settings, "{\"version\":1,\"visualPreset\":2,\"hudCorner\":3,\"hudMarginX\":5,\"fov\":200,\"mouseSensitivity\":0}");
        File.WriteAllText(save, "{\"version\":1,\"hasRun\":true,\"runCompleted\":true,\"currentLevel\":80,\"bestLevel\":250,\"completedLevels\":[0,5,101]}");
        Store.Load();
        var s = Store.Settings;
        // Worked result: version 1 becomes 2, visualPreset 2 and hudCorner 3 become 0, and
        // hudMarginX 5 becomes 36.
        Assert.Equal((2, 0, 0, 36f), (s.version, s.visualPreset, s.hudCorner, s.hudMarginX));
        Assert.Equal((110f, 0.05f, 0.9f), (s.fov, s.mouseSensitivity, s.masterVolume));   // clamped; a missing key keeps its default
        var d = Store.Save;
        // currentLevel 80 becomes 51, bestLevel 250 becomes 100 and runCompleted is cleared; of
        // the completed levels 0, 5 and 101 only 5 survives.
        Assert.Equal((2, false, 51, 100), (d.version, d.runCompleted, d.currentLevel, d.bestLevel));
        Assert.Equal(new[] { 5 }, d.completedLevels);

        Store.Tick(true);                                          // migrated files are written back
        Assert.Contains("\"version\": 2", File.ReadAllText(settings));
        // The first write after migration keeps the untouched version-1 text as the backup.
        Assert.StartsWith("{\"version\":1,", File.ReadAllText(save + ".bak"));

        File.WriteAllText(save, "{\"version\":2,\"curr");           // a damaged file: the backup is read
        Store.Load();
        // The backup is the version-1 file, so reading it migrates currentLevel 80 to 51 again.
        Assert.Equal((true, 51), (Store.Save.hasRun, Store.Save.currentLevel));

        File.WriteAllText(save, "{\"version\":2,\"currentLevel\":40,\"lowLevel\":-5000}");
        Store.Load();                                              // on a penalty level the run restarts at 1
        // lowLevel -5000 is clamped to -999, and the stored currentLevel of 40 is replaced by 1.
        Assert.Equal((-999, 1), (Store.Save.lowLevel, Store.Save.currentLevel));
    }
}
