/*
 * Four kill outcomes, separating your own kills and deaths from the group's.
 */
namespace BrineLio.Core.Kills;

public enum KillKind
{
    YourKill = 0,
    YourDeath = 1,
    GroupKill = 2,
    GroupDeath = 3
}
