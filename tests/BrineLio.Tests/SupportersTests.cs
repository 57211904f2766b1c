/*
 * Checks the donor board read from JSON and the rules of the donation prompt. Parse trims names,
 * drops entries it cannot use and ranks the rest, with the silver donors ranked apart. The prompt
 * counts only time spent capturing, waits for a value moment, backs off for longer after each
 * dismissal and stops for good once a donation is marked.
 */
using BrineLio.Core.Settings;
using BrineLio.Core.Support;

namespace BrineLio.Tests;

public class SupportersTests
{
    [Fact]
    public void The_board_ranks_donors_by_amount_then_name_and_measures_the_goal()
    {
        var board = DonorBoard.Parse("""
            {"currency":"USD","monthlyGoal":200,"raisedThisMonth":50,"inGame":{"name":" Tess ","server":"West"},
             "donors":[{"name":" Zed ","amount":50},{"name":"amy","amount":50},{"name":"Bob","amount":100},{"name":"  ","amount":5},
                       {"name":"Neg","amount":0},{"name":"Dan","amount":10},{"name":"Eve","amount":"3"},
                       {"name":"0123456789012345678901234567890123456789","amount":2},7],
             "silverDonors":[{"name":"Kim","amount":1000000}]}
            """);

        // 50 raised of a 200 goal gives 0.25, and the in-game name is trimmed.
        Assert.Equal(("USD", 0.25, "Tess", "West"), (board.Currency, board.GoalProgress, board.InGameName, board.InGameServer));
        // At equal amounts the lower-case name comes before the capitalized one, so the name order
        // ignores case.
        Assert.Equal([new(1, "Bob", 100), new(2, "amy", 50), new(3, "Zed", 50)], board.Podium);
        // The blank name, the zero amount, the amount written as a string and the bare number are
        // dropped; the long name is cut to 32 characters, and ranks continue from the podium.
        Assert.Equal([new(4, "Dan", 10), new RankedDonor(5, "01234567890123456789012345678901", 2)], board.Others);
        // Silver donors are ranked on their own, starting again at 1.
        Assert.Equal([new RankedDonor(1, "Kim", 1000000)], board.SilverDonors);

        // 500 raised of a 200 goal is capped at 1.
        Assert.Equal(1, (board with { RaisedThisMonth = 500 }).GoalProgress);
        Assert.Equal(0, (board with { MonthlyGoal = null }).GoalProgress);
        // A board with no donors is empty, even with a goal set.
        Assert.True(DonorBoard.Parse("""{"monthlyGoal":10,"donors":[]}""").IsEmpty);
        // Broken json and a non-object both give back the shared Empty instance.
        Assert.Same(DonorBoard.Empty, DonorBoard.Parse("{"));
        Assert.Same(DonorBoard.Empty, DonorBoard.Parse("[]"));
    }

    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void The_prompt_waits_for_usage_and_a_gold_moment_then_backs_off()
    {
        var prompt = new DonationPrompt(new DonationSettings());
        prompt.Advance(TimeSpan.FromMinutes(45), capturing: false, Now);
        prompt.ValueMoment(Now);
        Assert.False(prompt.IsVisible);
        // Only capturing time counts: had the 45 idle minutes counted, 76 minutes would pass the
        // sixty-minute fallback and show the prompt here.
        prompt.Advance(TimeSpan.FromMinutes(31), capturing: true, Now);
        Assert.False(prompt.IsVisible);
        prompt.ValueMoment(Now);
        Assert.True(prompt.IsVisible);

        prompt.Dismiss(Now);
        Assert.Equal((false, Now, 1), (prompt.IsVisible, prompt.Settings.DismissedAt, prompt.Settings.DismissCount));
        prompt.ValueMoment(Now);
        // The same day as the dismissal stays quiet; after a first dismissal, one day later is
        // enough.
        Assert.False(prompt.IsVisible);
        prompt.ValueMoment(Now.AddDays(1));
        Assert.True(prompt.IsVisible);

        prompt.MarkDonated();
        Assert.Equal((false, true), (prompt.IsVisible, prompt.Settings.Donated));
        // Once a donation is marked, neither time nor a value moment brings the prompt back.
        prompt.Advance(TimeSpan.FromHours(2), capturing: true, Now.AddDays(30));
        prompt.ValueMoment(Now.AddDays(30));
        Assert.False(prompt.IsVisible);
    }

    [Fact]
    public void Sixty_minutes_show_the_prompt_unasked_and_repeated_dismissals_pause_longer()
    {
        var fallback = new DonationPrompt(new DonationSettings());
        fallback.Advance(TimeSpan.FromMinutes(59), capturing: true, Now);
        Assert.False(fallback.IsVisible);
        fallback.Advance(TimeSpan.FromMinutes(1), capturing: true, Now);
        // The sixtieth capturing minute shows the prompt without any value moment.
        Assert.True(fallback.IsVisible);

        var third = new DonationPrompt(new DonationSettings { DismissedAt = Now, DismissCount = 3 });
        third.Advance(TimeSpan.FromMinutes(30), capturing: true, Now);
        third.ValueMoment(Now.AddDays(2));
        // After three dismissals the pause is three days, so two days is still too early.
        Assert.False(third.IsVisible);
        third.ValueMoment(Now.AddDays(3));
        Assert.True(third.IsVisible);
        // The index is the dismiss count: 0 to 2 wait one day, 3 and 4 three days, 5 and 6 seven
        // days.
        Assert.Equal([1, 1, 1, 3, 3, 7, 7], Enumerable.Range(0, 7).Select(DonationPrompt.DaysBetweenPrompts));

        // Only https links count as available.
        Assert.True(DonationPrompt.IsAvailable("https://example.org/donate"));
        Assert.All(["http://example.org/donate", "/donate", "not a link"], url => Assert.False(DonationPrompt.IsAvailable(url)));
    }
}
