using System.Collections.Concurrent;

namespace BrineLio.Protocol.Albion;

/// <summary>Decoder counters: messages per kind and code, messages without a code, decode failures.</summary>
public sealed class AlbionStatistics
{
    private readonly ConcurrentDictionary<(MessageKind Kind, ushort Code), long> _counts = new();
    private long _withoutCode;
    private long _decodeFailures;

    public long WithoutCode => Interlocked.Read(ref _withoutCode);
    public long DecodeFailures => Interlocked.Read(ref _decodeFailures);

    /// <summary>How many messages of each kind and code were seen, as a snapshot.</summary>
    public IReadOnlyDictionary<(MessageKind Kind, ushort Code), long> Counts => new Dictionary<(MessageKind, ushort), long>(_counts);

    public long Count(MessageKind kind, ushort code) => _counts.GetValueOrDefault((kind, code));

    internal void Add(MessageKind kind, ushort code) => _counts.AddOrUpdate((kind, code), 1, static (_, n) => n + 1);
    internal void AddWithoutCode() => Interlocked.Increment(ref _withoutCode);
    internal void AddDecodeFailure() => Interlocked.Increment(ref _decodeFailures);
}
