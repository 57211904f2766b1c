namespace BrineLio.Core.Support;

/// <summary>
/// Flags that combine, so one value can hold several actions.
/// </summary>
[Flags]
public enum GameAction
{
    None = 0,
    ShowWindow = 1,
    HideWindow = 2,
    StartCapture = 4,
    StopCapture = 8
}
