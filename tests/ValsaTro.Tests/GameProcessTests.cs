using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ValsaTro.Tests;

/// <summary>The game program (and Velrabex Interactive) started as a person starts them.</summary>
public class GameProcessTests
{
    private static string NewRoot(string name)
    {
        var root = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        return root;
    }

    [Fact]
    public void With_Enabled_false_the_game_runs_unmodded()
    {
        var root = NewRoot("valsatro-off-");
        var cfg = Path.Combine(root, "BepInEx", "config", "com.velrabex.playrooms.cfg");
        File.WriteAllText(cfg, "[General]\nEnabled = false\n");
        using var game = new Started(root, "TwoPixels.dll", "--root", root, "--plugin", Started.Dll("ValsaTro.dll"), "--exit-on-eof");
        game.Type("new 3");
        game.WaitFor("slot 3 new game");
        game.Type("caught");
        var output = game.End();
        Assert.Contains("ValsaTro Interactive is disabled in its config file.", output);
        Assert.DoesNotContain("loaded (game build", output);
        Assert.Contains("caught by Monster: you died", output);
        Assert.Contains("Enabled = false", File.ReadAllText(cfg));
    }

    /// <summary>
    /// The game ended with balls still pending in the run file; started again with the link's port
    /// and token on its command line, it adds them when Velrabex Interactive continues the run.
    /// </summary>
    [Fact]
    public void Balls_pending_in_the_run_file_are_added_when_the_run_is_continued_after_a_restart()
    {
        var root = NewRoot("valsatro-restart-");
        using (var before = new Started(root, "TwoPixels.dll", "--root", root, "--exit-on-eof"))
        {
            before.Type("new 3");
            before.WaitFor("slot 3 new game");
            before.Type("save");
            before.End();
        }
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "valsatro_run.json"), "{\"slot\":2,\"mode\":\"monsters\",\"pendingAdd\":300}");
        int port = World.FreePort();
        using var velrabex = new Started(Path.Combine(root, "velrabex"), "Companion.dll", "--app", "velrabex", "--port", port.ToString(), "--token", "tok");
        velrabex.WaitFor("listening");
        // Without a bridge file where the game looks, only the command line can point it at the companion.
        using var game = new Started(root, "TwoPixels.dll", "--root", root, "--plugin", Started.Dll("ValsaTro.dll"),
                                     "-velrabex-port", port.ToString(), "-velrabex-token", "tok");
        velrabex.WaitFor("# game connected");
        velrabex.Type("{\"t\":\"cmd\",\"id\":1,\"op\":\"start_run\",\"fresh\":false}");
        velrabex.WaitFor("\"phase\":\"playing\"", 60);
        var state = velrabex.WaitFor("\"added\":300,", 20);
        Assert.Contains("\"pendingAdd\":0,", state);
        Assert.Equal(735 + 300, int.Parse(Regex.Match(state, "\"totalOnMap\":(\\d+)").Groups[1].Value));
    }
}

/// <summary>A program of this repository running in its own process, its output kept.</summary>
public sealed class Started : IDisposable
{
    private readonly Process _p;
    private readonly StringBuilder _output = new StringBuilder();

    public static string Dll(string name) => Path.Combine(AppContext.BaseDirectory, name);

    /// <summary>Starts the program with LOCALAPPDATA set to the given folder, so it finds no one else's bridge file.</summary>
    public Started(string localAppData, string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Dll(dll));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["LOCALAPPDATA"] = localAppData;
        _p = Process.Start(info);
        _p.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public void Type(string line) => _p.StandardInput.WriteLine(line);

    /// <summary>Waits for a line that holds the text and returns it.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            string all;
            lock (_output) all = _output.ToString();
            foreach (var line in all.Split('\n'))
                if (line.Contains(text)) return line;
            System.Threading.Thread.Sleep(50);
        }
        throw new TimeoutException("waited for " + text);
    }

    /// <summary>Closes the input (the game quits at its end) and returns all the program printed.</summary>
    public string End()
    {
        _p.StandardInput.Close();
        Assert.True(_p.WaitForExit(60000));
        _p.WaitForExit();   // and the redirected output is read to its end
        lock (_output) return _output.ToString();
    }

    public void Dispose()
    {
        try { if (!_p.HasExited) _p.Kill(true); } catch { }
        _p.Dispose();
    }
}
