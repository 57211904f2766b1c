using BrineLio.Core.History;

namespace BrineLio;

/// <summary>The history file: one record a line, read back at start, appended to as records come in.</summary>
public sealed class Ledger : IHistorySource
{
    private readonly Lock _lock = new();
    private readonly List<HistoryRecord> _records = [];
    private readonly string _path;
    private long _version;

    public Ledger(string path)
    {
        _path = path;
        // A line that cannot be read (cut short, from a newer version) is skipped; the others stay.
        if (File.Exists(path))
            _records.AddRange(File.ReadLines(path).Select(HistoryJournal.Read).OfType<HistoryRecord>());
    }

    public IReadOnlyList<HistoryRecord> Records
    {
        get { lock (_lock) return [.. _records]; }
    }

    public long Version
    {
        get { lock (_lock) return _version; }
    }

    public void Append(IEnumerable<HistoryRecord> records)
    {
        lock (_lock)
        {
            var added = records.ToList();
            if (added.Count == 0) return;
            File.AppendAllLines(_path, added.Select(HistoryJournal.Write));
            _records.AddRange(added);
            _version++;
        }
    }
}
