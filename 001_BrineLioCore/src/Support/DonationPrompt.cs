using BrineLio.Core.Settings;

namespace BrineLio.Core.Support;

/// <summary>
/// Pure logic for the gentle donation nudge. After 30 minutes of capturing time, a gold gain may show one soft prompt.
/// After 60 minutes of capturing time the prompt shows even without one, and every gold moment after that may show it again.
/// Dismissals back off to between one and seven days. The donate page counts as done forever. The app never
/// knows whether anyone donated: the honor system stays honest.
/// </summary>
public sealed class DonationPrompt
{
    /// <summary>Capturing time before a value moment may show the prompt.</summary>
    public static readonly TimeSpan UsageBeforePrompt = TimeSpan.FromMinutes(30);

    /// <summary>Capturing time after which the prompt shows even without a gold gain.</summary>
    public static readonly TimeSpan UsageBeforeFallback = TimeSpan.FromMinutes(60);

    /// <summary>
    /// The usage total lives only in this instance and restarts at zero with each new one.
    /// </summary>
    private TimeSpan _usage;

    public DonationPrompt(DonationSettings state)
    {
        Settings = state;
    }

    public DonationSettings Settings { get; private set; }

    public bool IsVisible { get; private set; }

    /// <summary>Only absolute https links can reach the shell.</summary>
    public static bool IsAvailable(string url)
    {
        // Relative paths, other schemes and unparsable text all return false.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Advances the usage clock with tracking time. Only capturing time counts.
    /// </summary>
    public void Advance(TimeSpan elapsed, bool capturing, DateTimeOffset now)
    {
        // Time spent not capturing is ignored, yet the fallback check still runs, so a pause that
        // ends may open the prompt on the next tick.
        if (capturing) _usage += elapsed;
        if (_usage >= UsageBeforeFallback && CanShow(now)) IsVisible = true;
    }

    /// <summary>
    /// A gold gain was just witnessed. Gold coins in hand are the effort paying off, so this is the highest-value moment to ask.
    /// </summary>
    public void ValueMoment(DateTimeOffset now)
    {
        if (CanShow(now)) IsVisible = true;
    }

    /// <summary>User dismissed the prompt: start backing off between one and seven days.</summary>
    public void Dismiss(DateTimeOffset now)
    {
        IsVisible = false;
        // DismissCount only grows, so the back-off never shrinks again; the record is replaced
        // rather than changed, so callers must read Settings again to persist it.
        Settings = Settings with { DismissedAt = now, DismissCount = Settings.DismissCount + 1 };
    }

    /// <summary>User chose the donate page; done forever.</summary>
    public void MarkDonated()
    {
        SetDonated(true);
    }

    /// <summary>
    /// Sets the donated flag, for the checkbox in settings. Checking it closes the current prompt; the flag stops everything else.
    /// Unchecking makes prompts possible again.
    /// </summary>
    public void SetDonated(bool donated)
    {
        Settings = Settings with { Donated = donated };
        if (donated) IsVisible = false;
    }

    public static int DaysBetweenPrompts(int dismissCount)
    {
        return dismissCount switch
        {
            <= 2 => 1,
            <= 4 => 3,
            _ => 7
        };
    }

    private bool CanShow(DateTimeOffset now)
    {
        // Visibility is never set by a call that finds the prompt already showing, so the prompt
        // never stacks. The donated flag blocks every path, including the sixty-minute fallback.
        return !IsVisible && !Settings.Donated && _usage >= UsageBeforePrompt && !InPause(now);
    }

    private bool InPause(DateTimeOffset now)
    {
        if (Settings.DismissedAt is not { } dismissedAt) return false;
        // Whole local calendar days count, not elapsed hours, so a dismissal late in the evening
        // may let the prompt return the next morning. With one or two dismissals the pause is one
        // day, three or four give three days, and five or more give seven.
        return (now.ToLocalTime().Date - dismissedAt.ToLocalTime().Date).Days
             < DaysBetweenPrompts(Settings.DismissCount);
    }
}
