using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValsaTro.Tests;

public class DisabledTests
{
    /// <summary>The game program as a person starts it, with the plug-in switched off in its config file.</summary>
    [Fact]
    public void With_Enabled_false_the_game_runs_unmodded()
    {
        var root = Path.Combine(Path.GetTempPath(), "valsatro-off-" + Guid.NewGuid().ToString("N"));
        var config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "com.velrabex.playrooms.cfg"), "[General]\nEnabled = false\n");
        var dir = AppContext.BaseDirectory;
        var p = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(dir, "TwoPixels.dll"), "--root", root, "--plugin", Path.Combine(dir, "ValsaTro.dll"), "--exit-on-eof" },
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        });
        var output = new System.Text.StringBuilder();
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        bool Seen(string s) { lock (output) return output.ToString().Contains(s); }
        p.StandardInput.WriteLine("new 3");
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!Seen("slot 3 new game") && DateTime.UtcNow < end) System.Threading.Thread.Sleep(50);
        p.StandardInput.WriteLine("caught");
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000));
        p.WaitForExit();   // and the redirected output is read to its end
        Assert.Contains("slot 3 new game", output.ToString());
        Assert.Contains("ValsaTro Interactive is disabled in its config file.", output.ToString());
        Assert.DoesNotContain("loaded (game build", output.ToString());
        Assert.Contains("caught by Monster: you died", output.ToString());
        Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(config, "com.velrabex.playrooms.cfg")));
    }
}
