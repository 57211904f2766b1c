using System.Buffers.Binary;

namespace BrineLio.Tests;

/// <summary>Builds Photon packets: a header, commands, and messages in Protocol18.</summary>
static class PhotonBytes
{
    /// <summary>An event message with one parameter: key, then its type code and value bytes.</summary>
    public static byte[] Event(byte code, byte key, params byte[] value) => [0xF3, 4, code, 1, key, .. value];

    public static byte[] Reliable(int sequence, byte[] message) => Command(6, sequence, message);

    public static byte[] Fragment(int sequence, int start, int count, int number, byte[] message, int offset, int length)
        => Command(8, sequence, [.. BigEndian(start, count, number, message.Length, offset), .. message.AsSpan(offset, length)]);

    /// <summary>A packet on connection 1; with crc, the 16-byte header carries the checksum.</summary>
    public static byte[] Packet(bool crc, params byte[][] commands)
    {
        byte[] packet = [0, 0, (byte)(crc ? 0xCC : 0), (byte)commands.Length, 0, 0, 0, 0, 0, 0, 0, 1,
            .. new byte[crc ? 4 : 0], .. commands.SelectMany(c => c)];
        if (crc)
        {
            var sum = 0xffffffffU;
            foreach (var b in packet)
            {
                sum ^= b;
                for (var i = 0; i < 8; i++)
                    sum = (sum & 1) != 0 ? (sum >> 1) ^ 0xedb88320U : sum >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), sum);
        }
        return packet;
    }

    public static byte[] Command(byte type, int sequence, byte[] body)
        => [type, 0, 0, 0, .. BigEndian(12 + body.Length, sequence), .. body];

    static byte[] BigEndian(params int[] values)
        => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();
}
