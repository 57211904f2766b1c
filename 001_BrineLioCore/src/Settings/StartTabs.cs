namespace BrineLio.Core.Settings;

/// <summary>
/// Which tab starts selected.
/// </summary>
/// <remarks>
/// The first launch always opens Settings; later launches open the chosen tab.
/// </remarks>
public static class StartTabs
{
    /// <summary>
    /// The tab that is open on this launch.
    /// </summary>
    public static StartTab ToOpen(bool firstLaunch, StartTab chosen) => firstLaunch ? StartTab.Settings : chosen;
}
