/*
 * Checks console-driven game hooks and on-screen overlays: monster immunity, sprint granted only
 * in the run, and the banner and ball counter labels. Tests trigger behaviour through GameHost.Do
 * or w.Cmd, advance frames, then locate live objects and TextMeshProUGUI labels by type and name
 * to read their state.
 */
using System.Linq;
using Il2CppInterop.Runtime;
using TMPro;
using TwoPixels.StandIn;
using Xunit;

namespace ValsaTro.Tests;

[Collection("world")]
public class PatchAndOverlayTests
{
    private readonly World w;
    public PatchAndOverlayTests(World world) { w = world; }

    /// <summary>
    /// Returns null when no object of the type exists, because of the null-conditional before
    /// TryCast.
    /// </summary>
    private static T Find<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectOfType(Il2CppType.Of<T>())?.TryCast<T>();

    /// <summary>
    /// The false argument leaves inactive objects out; when several labels share the name, the last
    /// one returned is used.
    /// </summary>
    private static TextMeshProUGUI Label(string name) =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TextMeshProUGUI>(), false)
            .Select(o => o.TryCast<TextMeshProUGUI>()).LastOrDefault(t => t.name == name);

    [Fact]
    public void While_immune_the_monster_cannot_end_the_run_and_lets_go_after_a_moment()
    {
        w.Playing();
        int caught = Game.Caught;
        var enemy = Find<TwoPixels.Enemy.EnemyService>()._activeEnemy;
        // A catch is sent as a console command; the catch count still rises by one, but the run
        // stays in "playing" and the log records the blocked death.
        GameHost.Do("caught the Monster");
        Assert.Equal(caught + 1, Game.Caught);
        Assert.Contains("Death by 'the Monster' blocked", w.Log.Since(0));
        Assert.Equal("playing", Game.Phase);
        Assert.True(enemy.IsCaught);
        // Ten frames are half a second, so each frame stands for 0.05 s; after 25 more frames
        // (1.75 s in all) the monster lets go and retreats.
        w.Frames(10);   // 0.5 s: still holding on
        Assert.True(enemy.IsCaught);
        w.Frames(25);
        Assert.False(enemy.IsCaught);
        Assert.True(enemy.IsRetreating);
        // The caught count in the state frame matches the in-game count.
        Assert.Equal(caught + 1, w.State().GetProperty("caught").GetInt32());
    }

    [Fact]
    public void Sprint_is_granted_only_while_immune()
    {
        w.Playing();
        var rewards = Find<TwoPixels.Services.ProgressionReward.ProgressionRewardService>();
        Assert.True(rewards.IsGranted("sprint"));
        Assert.False(rewards.IsGranted("double_jump"));
        var sprint = TwoPixels.Player.PersistentPlayer.Instance.PlayerBehaviourController.Behaviours
            .Select(b => b.TryCast<TwoPixels.Player.SprintBehaviour>()).First(b => b != null);
        Assert.True(sprint.IsSprintGranted());
        // Leaving to the menu and starting slot 2 reaches the "other_save" phase, where sprint
        // must no longer be granted.
        GameHost.Do("menu");
        GameHost.Do("new 2");
        w.Until(() => Game.Phase == "other_save", "the other save");
        sprint = TwoPixels.Player.PersistentPlayer.Instance.PlayerBehaviourController.Behaviours
            .Select(b => b.TryCast<TwoPixels.Player.SprintBehaviour>()).First(b => b != null);
        Assert.False(sprint.IsSprintGranted());
        Assert.False(Find<TwoPixels.Services.ProgressionReward.ProgressionRewardService>().IsGranted("sprint"));
    }

    [Fact]
    public void Banners_show_the_given_text_shrink_to_fit_and_fade_out()
    {
        // A requested size of 250 is clamped, so the stored font size is 200.
        Assert.Equal("ok", w.Cmd("notify_style", new { size = 250, hold = 0.5, lines = 2 }).GetProperty("error").GetString());
        Assert.Equal(200f, Notify.FontSize);
        w.Cmd("notify_preview", new { text = "A VERY LONG BANNER THAT NEEDS TO SHRINK", add = true });
        w.Frames(1);
        var note = Label("VelrabexNote");
        Assert.Equal("A VERY LONG BANNER THAT NEEDS TO SHRINK", note.text);
        // The long text must shrink below the 200 cap to fit the banner.
        Assert.True(note.fontSize < 200f);
        Assert.Equal(255 / 255f, note.color.r, 3);
        // At 0.05 s per frame, 30 frames are 1.5 s, longer than the 1.1 s of fade-in, hold and
        // fade-out; Unity's bool check on the label turns false once it is destroyed.
        w.Frames(30);   // 0.2 + 0.5 + 0.4 s later the line is gone
        Assert.False(note);
        // The banner style is set to size 68, hold 3 and 4 lines before the test ends, because the
        // world is shared.
        w.Cmd("notify_style", new { size = 68, hold = 3, lines = 4 });
    }

    [Fact]
    public void The_counter_shows_the_balls_left_in_the_current_level()
    {
        w.Playing();
        Assert.Equal("ok", w.Cmd("notify_style", new { counter_scale = 1.5 }).GetProperty("error").GetString());
        w.Frames(6);
        var s = w.State();
        var room = s.GetProperty("playrooms").EnumerateArray().First(r => r.GetProperty("roomId").GetString() == "Playroom");
        // Balls left are the Playroom total minus those collected; formatting with invariant N0
        // puts in thousands commas, so 1234 is shown as "1,234".
        long left = room.GetProperty("total").GetInt64() - room.GetProperty("collected").GetInt64();
        Assert.Equal(left.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Label("Number").text);
        Assert.StartsWith("LEVEL 1 OF 7  -  ", Label("Level").text);
        // counter_scale 1.5 makes the number's font 64 × 1.5 = 96.
        Assert.Equal(64f * 1.5f, Label("Number").fontSize);
        Assert.Equal("BALLS LEFT", Label("Title").text);
        w.Cmd("notify_style", new { counter_scale = 1.0 });
    }
}
