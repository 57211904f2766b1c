/*
 * Decodes a Protocol18 body held in a span into .NET values: byte-keyed parameter tables,
 * primitives, strings, containers, nested requests, responses and events, and opaque custom
 * payloads. Every read advances one shared cursor. Truncation, an unknown type code, an oversized
 * count, an over-long varint or nesting deeper than 32 levels all throw PhotonFormatException,
 * which PhotonPacketParser catches to count a malformed message. Container readers recurse through
 * ReadValue and bracket that recursion with Enter and a depth decrement. Multi-byte numbers here
 * are little-endian, whereas the packet framing is big-endian.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace BrineLio.Protocol.Photon;

/// <summary>
/// A ref struct so it can hold the span; delegates receive it by ref so nested reads move the same
/// cursor.
/// </summary>
internal ref struct Protocol18Reader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;
    private int _depth;
    private const int MaxDepth = 32;
    /// <summary>
    /// Caps every count and length read through ReadCount. Object arrays are still allocated at the
    /// declared size before their elements are read.
    /// </summary>
    private const int MaxElementCount = 1_000_000;

    public Protocol18Reader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _position = 0;
        _depth = 0;
    }

    public readonly int Remaining => _data.Length - _position;

    public PhotonEvent ReadEventData()
    {
        var code = ReadByte();
        return new PhotonEvent(code, ReadParameterTable());
    }

    public PhotonRequest ReadOperationRequest()
    {
        var operationCode = ReadByte();
        return new PhotonRequest(operationCode, ReadParameterTable());
    }

    /// <summary>
    /// Reads the operation code and a 16-bit return code. The debug message, a type byte plus
    /// value, and the parameter table are each read only if bytes remain.
    /// </summary>
    public PhotonResponse ReadOperationResponse()
    {
        var operationCode = ReadByte();
        var returnCode = ReadInt16();
        object? debugMessage = null;
        if (Remaining > 0)
            debugMessage = ReadValue(ReadByte());
        var parameters = Remaining > 0 ? ReadParameterTable() : [];
        return new PhotonResponse(operationCode, returnCode, debugMessage, parameters);
    }

    /// <summary>
    /// The initial capacity is capped at 64 so that a large declared count does not allocate before
    /// entries exist; a repeated key keeps the last value.
    /// </summary>
    public Dictionary<byte, object?> ReadParameterTable()
    {
        var count = ReadCount();
        var value = new Dictionary<byte, object?>(Math.Min(count, 64));
        for (var i = 0; i < count; i++)
        {
            var key = ReadByte();
            value[key] = ReadValue(ReadByte());
        }
        return value;
    }

    public object? ReadValue(byte typeCode)
    {
        // A code with the high bit set is a custom payload whose type id is the low 7 bits.
        // Example: 0xC1 reads a custom payload with id 0x41.
        if (typeCode >= 0x80)
            return ReadCustomPayload((byte)(typeCode & 0x7f));
        // Bit 0x40 on any other code marks a typed array of the element type with that bit
        // cleared. The code 0x40 alone falls through to the switch.
        if ((typeCode & 0x40) != 0 && typeCode != 0x40)
            return ReadTypedArray((byte)(typeCode & ~0x40));

        // Negative variants read a magnitude and negate it. Zero, True and False variants consume
        // no bytes.
        return (Protocol18TypeCode)typeCode switch
        {
            Protocol18TypeCode.Unknown or Protocol18TypeCode.Null => null,
            Protocol18TypeCode.Boolean => ReadByte() != 0,
            Protocol18TypeCode.Byte => ReadByte(),
            Protocol18TypeCode.Short => ReadInt16(),
            Protocol18TypeCode.Float => ReadSingle(),
            Protocol18TypeCode.Double => ReadDouble(),
            Protocol18TypeCode.String => ReadString(),
            Protocol18TypeCode.CompressedInt => ReadCompressedInt32(),
            Protocol18TypeCode.CompressedLong => ReadCompressedInt64(),
            Protocol18TypeCode.Int1 => (int)ReadByte(),
            Protocol18TypeCode.Int1Negative => -ReadByte(),
            Protocol18TypeCode.Int2 => (int)ReadUInt16(),
            Protocol18TypeCode.Int2Negative => -ReadUInt16(),
            Protocol18TypeCode.Long1 => (long)ReadByte(),
            Protocol18TypeCode.Long1Negative => -(long)ReadByte(),
            Protocol18TypeCode.Long2 => (long)ReadUInt16(),
            Protocol18TypeCode.Long2Negative => -(long)ReadUInt16(),
            Protocol18TypeCode.Custom => ReadCustomPayload(ReadByte()),
            Protocol18TypeCode.Dictionary => ReadDictionary(),
            Protocol18TypeCode.Hashtable => ReadHashtable(),
            Protocol18TypeCode.ObjectArray => ReadObjectArray(),
            Protocol18TypeCode.OperationRequest => Nested(static (ref Protocol18Reader r) => r.ReadOperationRequest()),
            Protocol18TypeCode.OperationResponse => Nested(static (ref Protocol18Reader r) => r.ReadOperationResponse()),
            Protocol18TypeCode.EventData => Nested(static (ref Protocol18Reader r) => r.ReadEventData()),
            Protocol18TypeCode.BooleanFalse => false,
            Protocol18TypeCode.BooleanTrue => true,
            Protocol18TypeCode.ShortZero => (short)0,
            Protocol18TypeCode.IntZero => 0,
            Protocol18TypeCode.LongZero => 0L,
            Protocol18TypeCode.FloatZero => 0F,
            Protocol18TypeCode.DoubleZero => (double)0,
            Protocol18TypeCode.ByteZero => (byte)0,
            Protocol18TypeCode.Array => ReadArrayOfType(),
            _ => throw new PhotonFormatException($"Code de type Protocol18 inconnu : 0x{typeCode:X2}.")
        };
    }

    public byte ReadByte()
    {
        Ensure(1);
        return _data[_position++];
    }

    public short ReadInt16()
    {
        Ensure(2);
        var value = BinaryPrimitives.ReadInt16LittleEndian(_data[_position..]);
        _position += 2;
        return value;
    }

    public ushort ReadUInt16()
    {
        Ensure(2);
        var value = BinaryPrimitives.ReadUInt16LittleEndian(_data[_position..]);
        _position += 2;
        return value;
    }

    public float ReadSingle()
    {
        Ensure(4);
        var value = BinaryPrimitives.ReadSingleLittleEndian(_data[_position..]);
        _position += 4;
        return value;
    }

    public double ReadDouble()
    {
        Ensure(8);
        var value = BinaryPrimitives.ReadDoubleLittleEndian(_data[_position..]);
        _position += 8;
        return value;
    }

    /// <summary>
    /// Seven bits per byte, least significant group first, with the high bit meaning more bytes
    /// follow, for at most five bytes. Example: 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300.
    /// </summary>
    public uint ReadCompressedUInt32()
    {
        uint value = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            var b = ReadByte();
            value |= ((uint)b & 0x7f) << shift;
            if ((b & 0x80) == 0)
                return value;
        }
        throw new PhotonFormatException("Varint 32 bits trop long.");
    }

    /// <summary>
    /// Same scheme as the 32-bit form, allowing up to ten bytes.
    /// </summary>
    public ulong ReadCompressedUInt64()
    {
        ulong value = 0;
        for (var shift = 0; shift < 70; shift += 7)
        {
            var b = ReadByte();
            value |= ((ulong)(b & 0x7f)) << shift;
            if ((b & 0x80) == 0)
                return value;
        }
        throw new PhotonFormatException("Varint 64 bits trop long.");
    }

    public int ReadCompressedInt32()
    {
        var value = ReadCompressedUInt32();
        // Zigzag decoding maps 0, 1, 2, 3 to 0, -1, 1, -2. Example: 3 gives (3 >> 1) ^ -1 = -2.
        return (int)(value >> 1) ^ -((int)(value & 1));
    }

    public long ReadCompressedInt64()
    {
        var value = ReadCompressedUInt64();
        return (long)(value >> 1) ^ -((long)(value & 1));
    }

    public string ReadString()
    {
        // A varint byte length, then UTF-8 bytes; Ensure runs before slicing so a short buffer
        // throws PhotonFormatException.
        var length = ReadCount();
        Ensure(length);
        var value = Encoding.UTF8.GetString(_data.Slice(_position, length));
        _position += length;
        return value;
    }

    /// <summary>
    /// Counts a nested request, response or event as one nesting level around its parameter table.
    /// </summary>
    private T Nested<T>(NestedReader<T> read)
    {
        Enter();
        var value = read(ref this);
        _depth--;
        return value;
    }

    private int ReadCount()
    {
        var count = ReadCompressedUInt32();
        // The comparison is unsigned, so the cast below never yields a negative count.
        if (count > MaxElementCount)
            throw new PhotonFormatException($"Longueur invalide : {count}.");
        return (int)count;
    }

    private PhotonCustomData ReadCustomPayload(byte typeId)
    {
        var length = ReadCount();
        Ensure(length);
        // Copied so the payload outlives the span.
        var bytes = _data.Slice(_position, length).ToArray();
        _position += length;
        return new PhotonCustomData(typeId, bytes);
    }

    /// <summary>
    /// A key or value type byte of 0 means each entry carries its own type byte. Entries whose key
    /// decodes to null are skipped, and repeated keys keep the last value.
    /// </summary>
    private Dictionary<object, object?> ReadDictionary()
    {
        Enter();
        var keyType = ReadByte();
        var valueType = ReadByte();
        var count = ReadCount();
        var value = new Dictionary<object, object?>(Math.Min(count, 256));
        for (var i = 0; i < count; i++)
        {
            var key = ReadValue(keyType == 0 ? ReadByte() : keyType);
            var item = ReadValue(valueType == 0 ? ReadByte() : valueType);
            if (key is not null)
                value[key] = item;
        }
        _depth--;
        return value;
    }

    /// <summary>
    /// Like ReadDictionary, except that every key and value always carries its own type byte.
    /// </summary>
    private Dictionary<object, object?> ReadHashtable()
    {
        Enter();
        var count = ReadCount();
        var value = new Dictionary<object, object?>(Math.Min(count, 256));
        for (var i = 0; i < count; i++)
        {
            var key = ReadValue(ReadByte());
            var item = ReadValue(ReadByte());
            if (key is not null)
                value[key] = item;
        }
        _depth--;
        return value;
    }

    /// <summary>
    /// Every element carries its own type byte; ReadArrayOfType reads the same layout.
    /// </summary>
    private object?[] ReadObjectArray()
    {
        Enter();
        var count = ReadCount();
        var value = new object?[count];
        for (var i = 0; i < count; i++)
            value[i] = ReadValue(ReadByte());
        _depth--;
        return value;
    }

    private object?[] ReadArrayOfType()
    {
        Enter();
        var count = ReadCount();
        var value = new object?[count];
        for (var i = 0; i < count; i++)
            value[i] = ReadValue(ReadByte());
        _depth--;
        return value;
    }

    private object ReadTypedArray(byte elementType)
    {
        Enter();
        var count = ReadCount();
        object result;
        switch ((Protocol18TypeCode)elementType)
        {
            case Protocol18TypeCode.Boolean:
                // Flags are packed eight per byte, least significant bit first. Example: 10 flags
                // use 2 bytes, and flag 9 is bit 1 of the second byte.
                var byteCount = (count + 7) / 8;
                Ensure(byteCount);
                var flags = new bool[count];
                for (var i = 0; i < count; i++)
                    flags[i] = (_data[_position + i / 8] & (1 << (i % 8))) != 0;
                _position += byteCount;
                result = flags;
                break;
            case Protocol18TypeCode.Byte:
                Ensure(count);
                result = _data.Slice(_position, count).ToArray();
                _position += count;
                break;
            case Protocol18TypeCode.Short:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadInt16());
                break;
            case Protocol18TypeCode.Float:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadSingle());
                break;
            case Protocol18TypeCode.Double:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadDouble());
                break;
            case Protocol18TypeCode.String:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadString());
                break;
            case Protocol18TypeCode.CompressedInt:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadCompressedInt32());
                break;
            case Protocol18TypeCode.CompressedLong:
                result = ReadArray(count, static (ref Protocol18Reader r) => r.ReadCompressedInt64());
                break;
            case Protocol18TypeCode.Custom:
                // One custom type id is shared by all elements, but each element has its own
                // length-prefixed payload.
                var customTypeId = ReadByte();
                var customItems = new PhotonCustomData[count];
                for (var i = 0; i < count; i++)
                    customItems[i] = ReadCustomPayload(customTypeId);
                result = customItems;
                break;
            default:
                // Each element is taken to hold at least one byte, so element types that hold
                // none cannot declare more elements than there are bytes left.
                Ensure(count);
                var items = new object?[count];
                for (var i = 0; i < count; i++)
                    items[i] = ReadValue(elementType);
                result = items;
                break;
        }
        _depth--;
        return result;
    }

    /// <summary>
    /// Passing this by ref lets the element reader advance this reader's cursor rather than a copy.
    /// </summary>
    private T[] ReadArray<T>(int count, NestedReader<T> readElement)
    {
        var value = new T[count];
        for (var i = 0; i < count; i++)
            value[i] = readElement(ref this);
        return value;
    }

    private void Enter()
    {
        // Depth is incremented before the check, so 32 levels are allowed and the 33rd throws.
        if (++_depth > MaxDepth)
            throw new PhotonFormatException("Imbrication trop profonde.");
    }

    private readonly void Ensure(int count)
    {
        // A negative count is rejected as well as one longer than the bytes left.
        if (count < 0 || Remaining < count)
            throw new PhotonFormatException($"Données tronquées : {count} octet(s) attendu(s), {Remaining} disponible(s).");
    }

    private delegate T NestedReader<out T>(ref Protocol18Reader reader);
}
