namespace BrineLio.Core.Settings;

/// <summary>
/// A colour set, by its stable code — what a save carries.
/// </summary>
public sealed record AppTheme(string Code)
{
    /// <summary>Sober, cool, and for a fresh install.</summary>
    public static AppTheme Registry { get; } = new("registry");

    /// <summary>Slate and cyan to the last pixel.</summary>
    public static AppTheme Tactical { get; } = new("tactical");

    /// <summary>Warm iron, for those who wanted Branevan as it was.</summary>
    public static AppTheme Forge { get; } = new("forge");

    /// <summary>The themes a user can pick, in the order they are offered.</summary>
    public static IReadOnlyList<AppTheme> All { get; } = [Registry, Tactical, Forge];

    /// <summary>Sober, and for a fresh install — it is offered first.</summary>
    public static AppTheme Default => Registry;

    /// <summary>
    /// The theme a code names — or <c>null</c> when it no longer names one.
    /// </summary>
    public static AppTheme? Find(string code) =>
        All.FirstOrDefault(t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
}
