/*
 * Foreground owner values: Other at zero by default, otherwise Game or App.
 */
namespace BrineLio.Core.Support;

public enum ForegroundOwner
{
    Other = 0,
    Game = 1,
    App = 2
}
