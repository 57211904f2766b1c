using BrineLio.Core.Settings;

namespace BrineLio.Core.Onboarding;

/// <summary>The guided tour's pages.</summary>
public static class TourScript
{
    /// <summary>The tabs that have a page tour, by their <see cref="StartTab"/> name.</summary>
    public static IReadOnlyList<string> Tabs { get; } = Enum.GetNames<StartTab>();
}
