/*
 * Five history periods, from Session at zero to All at four.
 */
namespace BrineLio.Core.History;

public enum HistoryPeriod
{
    Session = 0,
    Today = 1,
    Week = 2,
    Month = 3,
    All = 4
}
