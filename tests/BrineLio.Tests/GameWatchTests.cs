/*
 * Tests the game watch's decisions, each taken from plain inputs: recognizing the game by process
 * name, letting overlays show for a given foreground owner, and choosing the show, hide, capture
 * and pause actions when the game starts or stops under the startup settings.
 */
using BrineLio.Core.Support;

namespace BrineLio.Tests;

public class GameWatchTests
{
    /// <summary>
    /// Every with-game setting is turned on here, so every action can appear; single cases switch
    /// one setting off with a with expression.
    /// </summary>
    static readonly StartupSettings All = new() { ShowWithGame = true, HideWithGame = true, CaptureWithGame = true };

    [Fact]
    public void The_game_is_told_by_its_process_name_in_any_case()
    {
        var name = GameWatch.ProcessNames[0];
        Assert.True(GameWatch.IsGame(name.ToUpperInvariant()));
        Assert.False(GameWatch.IsGame(null));
        // Case is ignored, but the whole name must match: a longer name with the game's name as a
        // prefix is not the game.
        Assert.False(GameWatch.IsGame(name + "-launcher"));
    }

    [Fact]
    public void Overlays_hide_outside_the_game_only_when_asked_and_not_unlocked()
    {
        Assert.True(GameWatch.OverlaysAllowed(ForegroundOwner.Other, hideOutsideGame: false));
        Assert.False(GameWatch.OverlaysAllowed(ForegroundOwner.App, hideOutsideGame: true));
        Assert.True(GameWatch.OverlaysAllowed(ForegroundOwner.Game, hideOutsideGame: true));
        // Unlocking overrides hiding, so overlays stay up while another window is in front.
        Assert.True(GameWatch.OverlaysAllowed(ForegroundOwner.Other, hideOutsideGame: true, unlocked: true));
    }

    [Fact]
    public void Entering_or_leaving_the_game_follows_the_startup_settings()
    {
        Assert.Equal(GameAction.Show | GameAction.CaptureResume, GameWatch.OnGameChanged(false, true, All));
        Assert.Equal(GameAction.Hide | GameAction.CapturePause, GameWatch.OnGameChanged(true, false, All));
        Assert.Equal(GameAction.Hide, GameWatch.OnGameChanged(true, false, All with { CaptureWithGame = false }));
        Assert.Equal(GameAction.None, GameWatch.OnGameChanged(false, true, new StartupSettings()));
        // Without a change in game state there is no action, whatever the settings.
        Assert.Equal(GameAction.None, GameWatch.OnGameChanged(true, true, All));

        // With no with-game setting, capture starts at launch; once capture follows the game, it
        // starts at launch only when the first argument is true.
        Assert.True(GameWatch.CaptureAtLaunch(false, new StartupSettings()));
        Assert.False(GameWatch.CaptureAtLaunch(false, All));
        Assert.True(GameWatch.CaptureAtLaunch(true, All));
    }
}
