// Stand-in for the game's server, not a rebuild of it: it only plays scenario files (see README.md).

using System.Text.Json;
using BrineLio.Protocol.Photon;

namespace BrineLio.GameServer;

/// <summary>
/// Writes Photon Protocol18 values, the mirror of the Protocol's Protocol18Reader for the types a
/// scenario holds. BinaryWriter already matches the wire: little-endian numbers, 7-bit varints and
/// strings as a varint byte length followed by UTF-8.
/// </summary>
internal static class Protocol18Writer
{
    // The scalar types by scenario name: their type code and how the value follows it. The same
    // writers serve the elements of a typed array, whose type code stands once before the count.
    private static readonly Dictionary<string, (Protocol18TypeCode Code, Action<BinaryWriter, JsonElement> Write)> Scalars = new()
    {
        ["int"] = (Protocol18TypeCode.CompressedInt, (w, v) => w.Write7BitEncodedInt(ZigZag(v.GetInt32()))),
        ["long"] = (Protocol18TypeCode.CompressedLong, (w, v) => w.Write7BitEncodedInt64(ZigZag(v.GetInt64()))),
        ["float"] = (Protocol18TypeCode.Float, (w, v) => w.Write(v.GetSingle())),
        ["double"] = (Protocol18TypeCode.Double, (w, v) => w.Write(v.GetDouble())),
        ["string"] = (Protocol18TypeCode.String, (w, v) => w.Write(v.GetString()!)),
        ["bool"] = (Protocol18TypeCode.Boolean, (w, v) => w.Write(v.GetBoolean())),
    };

    /// <summary>
    /// The parameter table: the count, then each key with its typed value. The message's code goes
    /// first under <paramref name="codeKey"/> (252 for events, 253 for operations), as a short.
    /// </summary>
    public static void WriteParameters(BinaryWriter w, byte codeKey, ushort code, JsonElement parameters)
    {
        var entries = parameters.ValueKind == JsonValueKind.Object ? parameters.EnumerateObject().ToList() : [];
        w.Write7BitEncodedInt(entries.Count + 1);
        w.Write(codeKey);
        w.Write((byte)Protocol18TypeCode.Short);
        w.Write(unchecked((short)code));
        foreach (var entry in entries)
        {
            w.Write(byte.Parse(entry.Name));
            WriteValue(w, entry.Value);
        }
    }

    /// <summary>
    /// Writes one typed value with its type code: a JSON object with a single property named after
    /// the type, for example {"long":5}, {"string[]":["a","b"]} or {"guid":"…"}.
    /// </summary>
    public static void WriteValue(BinaryWriter w, JsonElement typed)
    {
        var property = typed.EnumerateObject().Single();
        var (type, value) = (property.Name, property.Value);
        if (Scalars.TryGetValue(type, out var scalar))
        {
            w.Write((byte)scalar.Code);
            scalar.Write(w, value);
        }
        // Boolean arrays are packed into bits on the wire; scenarios have no use for them.
        else if (type.EndsWith("[]") && Scalars.TryGetValue(type[..^2], out var element) && type != "bool[]")
        {
            // A typed array: 0x40 with the element type, the count, then the bare elements.
            w.Write((byte)(Protocol18TypeCode.Array | element.Code));
            w.Write7BitEncodedInt(value.GetArrayLength());
            foreach (var item in value.EnumerateArray())
                element.Write(w, item);
        }
        else if (type is "bytes" or "guid")
        {
            // A blob is a typed array of bytes, given in hex; a GUID is the 16 bytes of
            // Guid.ToByteArray, which is what the decoder's new Guid(bytes) reads back.
            var bytes = type == "guid" ? Guid.Parse(value.GetString()!).ToByteArray() : Convert.FromHexString(value.GetString()!);
            w.Write((byte)(Protocol18TypeCode.Array | Protocol18TypeCode.Byte));
            w.Write7BitEncodedInt(bytes.Length);
            w.Write(bytes);
        }
        else if (type == "array")
        {
            // An object array: the count, then each element with its own type code, e.g. a list of
            // GUIDs or of double arrays.
            w.Write((byte)Protocol18TypeCode.ObjectArray);
            w.Write7BitEncodedInt(value.GetArrayLength());
            foreach (var item in value.EnumerateArray())
                WriteValue(w, item);
        }
        else
        {
            throw new FormatException($"Unknown parameter type \"{type}\".");
        }
    }

    // Zigzag encoding, the reverse of the reader's: 0 gives 0, -1 gives 1, 1 gives 2 and -2 gives 3.
    private static int ZigZag(int value) => (value << 1) ^ (value >> 31);

    private static long ZigZag(long value) => (value << 1) ^ (value >> 63);
}
