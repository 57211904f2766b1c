/*
 * Read-only access to a list of history records and a long Version value.
 */
namespace BrineLio.Core.History;

public interface IHistorySource
{
    IReadOnlyList<HistoryRecord> Records
    {
        get;
    }

    long Version
    {
        get;
    }
}
