// Stand-in for the game's server, not a rebuild of it: it only plays scenario files (see README.md).

using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using BrineLio.Protocol.Albion;
using BrineLio.Protocol.Photon;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace BrineLio.GameServer;

/// <summary>One scenario message, ready to go: the wait before it and its UDP payload.</summary>
public sealed record ScenarioDatagram(TimeSpan Wait, bool FromServer, byte[] Payload);

/// <summary>
/// Turns scenario lines into Photon datagrams and plays them, live over 127.0.0.1 or into a .pcap
/// file. Each message is one reliable command in one packet, as PhotonPacketParser reads it.
/// </summary>
public static class Scenario
{
    public const int ServerPort = 5056;
    public const int DefaultClientPort = 50505;

    private const byte EventCodeKey = 252;
    private const byte OperationCodeKey = 253;
    private const byte MessageRequest = 2;
    private const byte MessageResponse = 3;
    private const byte MessageEvent = 4;
    private const byte CommandSendReliable = 6;
    private const int HeadersLength = 24;
    // Any fixed value: the parser keys its duplicate and fragment state by this challenge.
    private const int Challenge = 0x0B41_0E10;

    /// <summary>
    /// Reads scenario lines; blank lines and lines starting with # are skipped. Names that are no
    /// EventCode or OperationCode member, and unknown parameter types, raise an exception.
    /// </summary>
    public static List<ScenarioDatagram> Read(IEnumerable<string> lines)
    {
        var datagrams = new List<ScenarioDatagram>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            var wait = TimeSpan.FromMilliseconds(root.TryGetProperty("wait", out var w) ? w.GetDouble() : 0);
            var parameters = root.TryGetProperty("params", out var p) ? p : default;

            using var body = new MemoryStream();
            using var writer = new BinaryWriter(body);
            // The parser skips the first byte of a message (Photon's signal byte) and reads the
            // message type from the second; Protocol18 follows. The Photon code byte after it is
            // not read by the decoder, which takes the code from key 252 or 253 instead.
            writer.Write((byte)0xF3);
            bool fromServer = true;
            if (root.TryGetProperty("event", out var name))
            {
                writer.Write(MessageEvent);
                writer.Write((byte)0);
                Protocol18Writer.WriteParameters(writer, EventCodeKey, (ushort)Enum.Parse<EventCode>(name.GetString()!), parameters);
            }
            else if (root.TryGetProperty("request", out name))
            {
                fromServer = false;
                writer.Write(MessageRequest);
                writer.Write((byte)0);
                Protocol18Writer.WriteParameters(writer, OperationCodeKey, (ushort)Enum.Parse<OperationCode>(name.GetString()!), parameters);
            }
            else if (root.TryGetProperty("response", out name))
            {
                writer.Write(MessageResponse);
                writer.Write((byte)0);
                writer.Write(root.TryGetProperty("return", out var returnCode) ? returnCode.GetInt16() : (short)0);
                // No debug message: a null value stands in its place before the parameters.
                writer.Write((byte)Protocol18TypeCode.Null);
                Protocol18Writer.WriteParameters(writer, OperationCodeKey, (ushort)Enum.Parse<OperationCode>(name.GetString()!), parameters);
            }
            else
            {
                throw new FormatException($"No \"event\", \"request\" or \"response\" in: {line}");
            }
            writer.Flush();
            // As on the wire, each side numbers its reliable commands from 1 on its own, so a request
            // and a server message can carry the same sequence number.
            datagrams.Add(new ScenarioDatagram(wait, fromServer, Packet(body.ToArray(), datagrams.Count(d => d.FromServer == fromServer) + 1)));
        }
        return datagrams;
    }

    /// <summary>
    /// Sends over 127.0.0.1: server messages from port 5056 to the client port, requests from the
    /// client port to 5056, each after its wait.
    /// </summary>
    public static void Send(IEnumerable<ScenarioDatagram> datagrams, int clientPort)
    {
        var serverEnd = new IPEndPoint(IPAddress.Loopback, ServerPort);
        var clientEnd = new IPEndPoint(IPAddress.Loopback, clientPort);
        using var server = new UdpClient(serverEnd);
        using var client = new UdpClient(clientEnd);
        foreach (var datagram in datagrams)
        {
            Thread.Sleep(datagram.Wait);
            if (datagram.FromServer) server.Send(datagram.Payload, clientEnd);
            else client.Send(datagram.Payload, serverEnd);
        }
    }

    /// <summary>
    /// Writes the datagrams as Ethernet/IPv4/UDP frames between 127.0.0.1 ports, the same as
    /// <see cref="Send"/>; the timestamps start at <paramref name="start"/> plus the first wait.
    /// </summary>
    public static void WritePcap(IEnumerable<ScenarioDatagram> datagrams, string path, DateTime start, int clientPort = DefaultClientPort)
    {
        var noAddress = new PhysicalAddress(new byte[6]);
        using var file = new CaptureFileWriterDevice(path, FileMode.Create);
        file.Open(LinkLayers.Ethernet);
        var time = start;
        foreach (var datagram in datagrams)
        {
            time += datagram.Wait;
            var udp = datagram.FromServer
                ? new UdpPacket(ServerPort, (ushort)clientPort)
                : new UdpPacket((ushort)clientPort, ServerPort);
            udp.PayloadData = datagram.Payload;
            var ip = new IPv4Packet(IPAddress.Loopback, IPAddress.Loopback) { TimeToLive = 64, PayloadPacket = udp };
            var frame = new EthernetPacket(noAddress, noAddress, EthernetType.IPv4) { PayloadPacket = ip };
            ip.UpdateIPChecksum();
            udp.UpdateUdpChecksum();
            file.Write(new RawCapture(LinkLayers.Ethernet, new PosixTimeval(time), frame.Bytes));
        }
        file.Close();
    }

    /// <summary>
    /// Wraps a message in a Photon packet: the 12-byte packet header (peer id, flags 0 for no CRC
    /// and no encryption, one command, sent time, challenge), then the 12-byte command header
    /// (type, channel, flags, reserved, length with the header, reliable sequence number), all
    /// big-endian.
    /// </summary>
    private static byte[] Packet(byte[] message, int sequenceNumber)
    {
        var packet = new byte[HeadersLength + message.Length];
        packet[3] = 1;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8), Challenge);
        packet[12] = CommandSendReliable;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(16), 12 + message.Length);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(20), sequenceNumber);
        message.CopyTo(packet, HeadersLength);
        return packet;
    }
}
