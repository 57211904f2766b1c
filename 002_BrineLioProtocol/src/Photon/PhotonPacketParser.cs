/*
 * Splits a datagram into back-to-back packets, checks each packet's layout and optional checksum,
 * and turns its commands into messages handed to the constructor callback. ReceivePacket walks the
 * packets. ReceiveSinglePacket measures a whole packet before touching any command, then selects
 * per-challenge connection state through TrackConnection and dispatches each command. Reliable and
 * fragment commands pass a per-channel sequence window first; fragments are reassembled into one
 * buffer and, once complete, decoded like an unfragmented message by Protocol18Reader. Outcomes
 * are tallied in Statistics, and connection state reaches every handler through the _current
 * field.
 */
using System.Buffers.Binary;

namespace BrineLio.Protocol.Photon;

public sealed class PhotonPacketParser
{
    /// <summary>
    /// Packet header layout: flags byte at offset 2, command count at 3, big-endian challenge at 8.
    /// When the CRC flag is set, a 4-byte checksum follows, so commands start at 16.
    /// </summary>
    private const int PacketHeaderLength = 12;
    /// <summary>
    /// Command header layout: type at 0, channel at 1, big-endian total length (header included) at
    /// 4, sequence number at 8.
    /// </summary>
    private const int CommandHeaderLength = 12;
    /// <summary>
    /// Fragment body header: five big-endian ints, in order start sequence, fragment count,
    /// fragment number, total length and byte offset.
    /// </summary>
    private const int FragmentHeaderLength = 20;
    private const int CrcLength = 4;
    private const byte FlagEncrypted = 1;
    private const byte FlagCrcEnabled = 0xCC;
    private const byte CommandSendReliable = 6;
    private const byte CommandSendUnreliable = 7;
    private const byte CommandSendFragment = 8;
    private const byte MessageRequest = 2;
    private const byte MessageResponse = 3;
    private const byte MessageEvent = 4;
    private const byte MessageInternalResponse = 7;
    private const byte MessageEncryptedFlag = 0x80;
    /// <summary>
    /// Per-connection reassembly limits: up to 64 unfinished messages, each declaring at most
    /// 10,000 fragments and 8 MiB; a 65th evicts the oldest.
    /// </summary>
    private const int MaxPendingFragments = 64;
    private const int MaxFragmentCount = 10_000;
    private const int MaxReassembledLength = 8 * 1024 * 1024;
    /// <summary>
    /// A number that has dropped out of the last 4096 remembered reliable numbers on a channel is
    /// accepted again.
    /// </summary>
    private const int DeduplicationWindow = 4096;
    /// <summary>
    /// Connections are keyed by challenge; when a fifth appears, the least recently seen one and
    /// all its fragment and duplicate state are discarded.
    /// </summary>
    private const int MaxConnections = 4;

    private readonly Action<PhotonMessage> _onMessage;
    private readonly Dictionary<int, Connection> _connections = [];
    /// <summary>
    /// Challenges ordered from least to most recently seen, holding the same keys as _connections.
    /// </summary>
    private readonly List<int> _connectionsByRecency = [];
    /// <summary>
    /// TrackConnection replaces this before any command is handled; the initial instance is never
    /// stored in _connections.
    /// </summary>
    private Connection _current = new();

    public PhotonParserStatistics Statistics { get; } = new();
    /// <summary>
    /// Receives the message type byte, a copy of the bytes after the two-byte message header and
    /// the exception text.
    /// </summary>
    public Action<byte, byte[], string>? MalformedMessageReceived { get; set; }
    public int PendingFragmentCount => _connections.Values.Sum(connection => connection.PendingFragments.Count);

    public PhotonPacketParser(Action<PhotonMessage> onMessage)
    {
        ArgumentNullException.ThrowIfNull(onMessage);
        _onMessage = onMessage;
    }

    public void ReceivePacket(ReadOnlySpan<byte> payload)
    {
        // Stops when fewer than 12 bytes remain. Example: a 40-byte datagram whose first packet
        // measures 28 leaves exactly 12, so a second packet is tried.
        var offset = 0;
        while (payload.Length - offset >= PacketHeaderLength)
        {
            var consumed = ReceiveSinglePacket(payload[offset..]);
            // A zero return means the packet length is unknown, so nothing after it can be located
            // and the rest of the datagram is skipped.
            if (consumed <= 0)
                return;
            offset += consumed;
        }
    }

    private int ReceiveSinglePacket(ReadOnlySpan<byte> payload)
    {
        Statistics.AddPacket();
        var flags = payload[2];
        // Only a flags value of exactly 1 counts as encrypted.
        if (flags == FlagEncrypted)
        {
            Statistics.AddEncrypted();
            return 0;
        }

        var headerLength = flags == FlagCrcEnabled ? PacketHeaderLength + CrcLength : PacketHeaderLength;
        var commandCount = payload[3];
        // All lengths are validated up front so the dispatch loop below can slice commands without
        // further checks.
        var packetLength = MeasurePacket(payload, headerLength, commandCount);
        if (packetLength <= 0)
        {
            Statistics.AddMalformedPacket();
            return 0;
        }

        var packet = payload[..packetLength];
        if (flags == FlagCrcEnabled && !HasValidCrc(packet))
        {
            Statistics.AddMalformedPacket();
            // The length is already known, so a bad checksum drops only this packet and parsing
            // continues with the next one.
            return packetLength;
        }

        // The challenge selects whose fragment and duplicate state the commands below use.
        TrackConnection(BinaryPrimitives.ReadInt32BigEndian(packet[8..]));
        var offset = headerLength;
        for (var i = 0; i < commandCount; i++)
        {
            var commandLength = BinaryPrimitives.ReadInt32BigEndian(packet[(offset + 4)..]);
            HandleCommand(packet.Slice(offset, commandLength));
            offset += commandLength;
        }
        return packetLength;
    }

    private static int MeasurePacket(ReadOnlySpan<byte> payload, int headerLength, int commandCount)
    {
        if (payload.Length < headerLength)
            return -1;

        var offset = headerLength;
        for (var i = 0; i < commandCount; i++)
        {
            if (payload.Length - offset < CommandHeaderLength)
                return -1;
            var length = BinaryPrimitives.ReadInt32BigEndian(payload[(offset + 4)..]);
            if (length < CommandHeaderLength || payload.Length - offset < length)
                return -1;
            offset += length;
        }
        return offset;
    }

    private static bool HasValidCrc(ReadOnlySpan<byte> packet)
    {
        var expected = BinaryPrimitives.ReadUInt32BigEndian(packet[PacketHeaderLength..]);
        var crc = 0xffffffffU;
        for (var i = 0; i < packet.Length; i++)
        {
            var b = i is >= PacketHeaderLength and < PacketHeaderLength + CrcLength ? 0 : packet[i];
            crc ^= (uint)b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320U : crc >> 1;
        }
        return crc == expected;
    }

    private void TrackConnection(int challenge)
    {
        if (_connections.TryGetValue(challenge, out var existing))
        {
            if (_connectionsByRecency[^1] != challenge)
            {
                _connectionsByRecency.Remove(challenge);
                _connectionsByRecency.Add(challenge);
            }
        }
        else
        {
            if (_connections.Count >= MaxConnections)
            {
                _connections.Remove(_connectionsByRecency[0]);
                _connectionsByRecency.RemoveAt(0);
            }

            existing = new Connection();
            _connections[challenge] = existing;
            _connectionsByRecency.Add(challenge);
        }

        _current = existing;
    }

    /// <summary>
    /// Command types other than reliable, unreliable and fragment are ignored without being
    /// counted.
    /// </summary>
    private void HandleCommand(ReadOnlySpan<byte> command)
    {
        var commandType = command[0];
        var channel = command[1];
        var sequenceNumber = BinaryPrimitives.ReadInt32BigEndian(command[8..]);
        var body = command[CommandHeaderLength..];
        switch (commandType)
        {
            case CommandSendReliable:
                if (!IsDuplicate(channel, sequenceNumber))
                    HandleMessage(body);
                break;
            case CommandSendUnreliable:
                // Unreliable bodies carry 4 leading bytes that are skipped; these commands bypass
                // duplicate filtering.
                if (body.Length < 4)
                    Statistics.AddMalformedMessage();
                else
                    HandleMessage(body[4..]);
                break;
            case CommandSendFragment:
                if (!IsDuplicate(channel, sequenceNumber))
                    HandleFragment(body);
                break;
        }
    }

    private bool IsDuplicate(byte channel, int sequenceNumber)
    {
        // Windows are created lazily per channel on the current connection, so a channel's first
        // number is never a duplicate.
        if (!_current.SeenReliable.TryGetValue(channel, out var window))
        {
            window = new SequenceWindow();
            _current.SeenReliable[channel] = window;
        }
        if (window.TryAdd(sequenceNumber))
            return false;
        Statistics.AddDuplicateCommand();
        return true;
    }

    /// <summary>
    /// Byte 1 is the message type and decoding starts at byte 2. Unknown types decode to null and
    /// are dropped without a counter.
    /// </summary>
    private void HandleMessage(ReadOnlySpan<byte> body)
    {
        if (body.Length < 2)
        {
            Statistics.AddMalformedMessage();
            return;
        }

        var messageType = body[1];
        if ((messageType & MessageEncryptedFlag) != 0)
        {
            Statistics.AddEncrypted();
            return;
        }

        PhotonMessage? message;
        try
        {
            var reader = new Protocol18Reader(body[2..]);
            message = messageType switch
            {
                MessageRequest => reader.ReadOperationRequest(),
                MessageResponse or MessageInternalResponse => reader.ReadOperationResponse(),
                MessageEvent => reader.ReadEventData(),
                _ => null
            };
        }
        catch (PhotonFormatException exception)
        {
            Statistics.AddMalformedMessage();
            // The span is copied because the callback may keep the bytes beyond this call.
            MalformedMessageReceived?.Invoke(messageType, body[2..].ToArray(), exception.Message);
            return;
        }

        if (message is not null)
        {
            Statistics.AddMessage();
            _onMessage(message);
        }
    }

    private void HandleFragment(ReadOnlySpan<byte> body)
    {
        if (body.Length < FragmentHeaderLength)
        {
            Statistics.AddDroppedFragment();
            return;
        }

        var startSequenceNumber = BinaryPrimitives.ReadInt32BigEndian(body);
        var fragmentCount = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
        var fragmentNumber = BinaryPrimitives.ReadInt32BigEndian(body[8..]);
        var totalLength = BinaryPrimitives.ReadInt32BigEndian(body[12..]);
        var fragmentOffset = BinaryPrimitives.ReadInt32BigEndian(body[16..]);
        var fragmentData = body[FragmentHeaderLength..];

        if (!_current.PendingFragments.TryGetValue(startSequenceNumber, out var assembly))
        {
            // Limits are checked only when the first fragment of a message creates its assembly;
            // later fragments are checked by FragmentAssembly.TryAdd alone.
            if (totalLength <= 0 || totalLength > MaxReassembledLength || fragmentCount is <= 0 or > MaxFragmentCount)
            {
                Statistics.AddDroppedFragment();
                return;
            }
            if (_current.PendingFragments.Count >= MaxPendingFragments)
                EvictOldestAssembly();
            assembly = new FragmentAssembly(totalLength, fragmentCount);
            _current.PendingFragments[startSequenceNumber] = assembly;
            _current.PendingOrder.Enqueue(startSequenceNumber);
        }

        // Fragments with an out-of-range or repeated number, or whose bytes would overflow the
        // buffer, are dropped without a counter.
        if (!assembly.TryAdd(fragmentNumber, fragmentOffset, fragmentData))
            return;
        if (assembly.IsComplete)
        {
            // The entry is removed before dispatch, and its sequence number leaves the queue, so
            // the queue only holds unfinished messages.
            _current.PendingFragments.Remove(startSequenceNumber);
            var stillPending = _current.PendingOrder.Where(_current.PendingFragments.ContainsKey).ToArray();
            _current.PendingOrder.Clear();
            foreach (var pending in stillPending)
                _current.PendingOrder.Enqueue(pending);
            // Completion counts fragment numbers, not bytes, so any buffer range no fragment wrote
            // stays zero.
            HandleMessage(assembly.Buffer);
        }
    }

    /// <summary>
    /// Dequeuing continues until one number is actually removed. At most one assembly is evicted
    /// per call.
    /// </summary>
    private void EvictOldestAssembly()
    {
        // The queue is in creation order, so the assembly started earliest is the one evicted.
        while (_current.PendingOrder.TryDequeue(out var sequenceNumber))
        {
            if (!_current.PendingFragments.Remove(sequenceNumber))
                continue;
            Statistics.AddDroppedFragment();
            return;
        }
    }

    /// <summary>
    /// The set answers membership and the queue remembers insertion order. Example: after 4097
    /// distinct numbers the first one is forgotten and would be accepted again.
    /// </summary>
    private sealed class SequenceWindow
    {
        private readonly HashSet<int> _seen = [];
        private readonly Queue<int> _order = [];

        public bool TryAdd(int sequenceNumber)
        {
            if (!_seen.Add(sequenceNumber))
                return false;
            _order.Enqueue(sequenceNumber);
            if (_order.Count > DeduplicationWindow)
                _seen.Remove(_order.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// Complete once each fragment number from 0 to count minus 1 has arrived exactly once,
    /// whatever the fragment sizes.
    /// </summary>
    private sealed class FragmentAssembly
    {
        private readonly bool[] _received;
        private int _receivedCount;

        public FragmentAssembly(int totalLength, int fragmentCount)
        {
            _received = new bool[fragmentCount];
            Buffer = new byte[totalLength];
        }

        public byte[] Buffer { get; }
        public bool IsComplete => _receivedCount == _received.Length;

        public bool TryAdd(int fragmentNumber, int offset, ReadOnlySpan<byte> fragment)
        {
            // Checking offset against Buffer.Length minus the fragment length avoids overflowing
            // offset plus length. Example: with a 100-byte buffer and a 30-byte fragment, offsets
            // 0 to 70 are accepted.
            if (fragmentNumber < 0 || fragmentNumber >= _received.Length || _received[fragmentNumber] ||
                offset < 0 || offset > Buffer.Length - fragment.Length)
                return false;
            fragment.CopyTo(Buffer.AsSpan(offset));
            _received[fragmentNumber] = true;
            _receivedCount++;
            return true;
        }
    }

    /// <summary>
    /// Per-challenge state: unfinished reassemblies keyed by start sequence, their creation order
    /// and the duplicate windows per channel.
    /// </summary>
    private sealed class Connection
    {
        public Dictionary<int, FragmentAssembly> PendingFragments { get; } = [];
        public Queue<int> PendingOrder { get; } = [];
        public Dictionary<byte, SequenceWindow> SeenReliable { get; } = [];
    }
}

/// <summary>
/// Counters use Interlocked, so a reader on another thread sees whole 64-bit values while the
/// parser increments them.
/// </summary>
public sealed class PhotonParserStatistics
{
    private long _packets;
    private long _messages;
    private long _encrypted;
    private long _malformedPackets;
    private long _malformedMessages;
    private long _duplicateCommands;
    private long _droppedFragments;

    public long Packets => Interlocked.Read(ref _packets);
    public long Messages => Interlocked.Read(ref _messages);
    public long Encrypted => Interlocked.Read(ref _encrypted);
    public long MalformedPackets => Interlocked.Read(ref _malformedPackets);
    public long MalformedMessages => Interlocked.Read(ref _malformedMessages);
    public long DuplicateCommands => Interlocked.Read(ref _duplicateCommands);
    public long DroppedFragments => Interlocked.Read(ref _droppedFragments);

    internal void AddPacket() => Interlocked.Increment(ref _packets);
    internal void AddMessage() => Interlocked.Increment(ref _messages);
    internal void AddEncrypted() => Interlocked.Increment(ref _encrypted);
    internal void AddMalformedPacket() => Interlocked.Increment(ref _malformedPackets);
    internal void AddMalformedMessage() => Interlocked.Increment(ref _malformedMessages);
    internal void AddDuplicateCommand() => Interlocked.Increment(ref _duplicateCommands);
    internal void AddDroppedFragment() => Interlocked.Increment(ref _droppedFragments);
}
