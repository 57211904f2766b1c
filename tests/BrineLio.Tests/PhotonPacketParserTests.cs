/*
 * Builds raw packets with PhotonBytes, feeds them to the packet parser and collects each decoded
 * message in _got through the callback given to its constructor. The tests cover fragment
 * reassembly, dropping a repeated reliable command, skipping a packet whose checksum fails,
 * request and response messages, and counting an unreadable message without stopping.
 */
using BrineLio.Protocol.Photon;
using static BrineLio.Tests.PhotonBytes;

namespace BrineLio.Tests;

public class PhotonPacketParserTests
{
    readonly List<PhotonMessage> _got = [];
    readonly PhotonPacketParser _parser;

    public PhotonPacketParserTests() => _parser = new(_got.Add);

    // An event whose parameter 0 is a byte[] of 0..9.
    static readonly byte[] Message = Event(5, 0, [0x43, 10, .. Enumerable.Range(0, 10).Select(i => (byte)i)]);

    [Fact]
    public void ReassemblesTwoFragmentsIntoOneMessage()
    {
        // The second fragment (number 1, sequence 8) arrives first; both name start sequence 7 and
        // a count of 2, and the split falls at byte 9 of the message.
        _parser.ReceivePacket(Packet(false, Fragment(8, 7, 2, 1, Message, 9, Message.Length - 9)));
        _parser.ReceivePacket(Packet(false, Fragment(7, 7, 2, 0, Message, 0, 9)));

        var e = Assert.IsType<PhotonEvent>(Assert.Single(_got));
        Assert.Equal(5, e.Code);
        Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), (byte[])e.Parameters[0]);
        // Once the message is reassembled, no fragment stays buffered.
        Assert.Equal(0, _parser.PendingFragmentCount);
    }

    [Fact]
    public void DropsARepeatedReliableCommand()
    {
        var packet = Packet(false, Reliable(3, Message));
        _parser.ReceivePacket(packet);
        _parser.ReceivePacket(packet);

        Assert.Single(_got);
        // The same sequence number a second time is counted as a duplicate and not delivered
        // again.
        Assert.Equal(1, _parser.Statistics.DuplicateCommands);
    }

    [Fact]
    public void SkipsAPacketWithABadCrcAndReadsTheNext()
    {
        var bad = Packet(true, Reliable(1, Event(1, 0, 0x1C)));
        // Flips a bit in the last checksum byte, since Packet writes the CRC at bytes 12 to 15 of
        // the header.
        bad[15] ^= 1;
        // Both packets share one buffer, so the parser has to get past the bad one and still read
        // the good one.
        _parser.ReceivePacket([.. bad, .. Packet(true, Reliable(2, Event(2, 0, 0x1C)))]);

        Assert.Equal(2, Assert.IsType<PhotonEvent>(Assert.Single(_got)).Code);
        Assert.Equal(1, _parser.Statistics.MalformedPackets);
    }

    [Fact]
    public void ReadsARequestAndAnUnreliableResponse()
    {
        // The response: operation 9, return code -2, a null debug value, then parameter 1 = true.
        _parser.ReceivePacket(Packet(false, Reliable(1, [0xF3, 2, 8, 0]),
            Command(7, 0, [0, 0, 0, 0, 0xF3, 3, 9, 0xFE, 0xFF, 8, 1, 1, 0x1C])));

        Assert.Equal(8, Assert.IsType<PhotonRequest>(_got[0]).OperationCode);
        var response = Assert.IsType<PhotonResponse>(_got[1]);
        // The expected record reuses the actual parameter dictionary, so only operation, return
        // code and debug value are compared here.
        Assert.Equal(new PhotonResponse(9, -2, null, response.Parameters), response);
        Assert.Equal(true, response.Parameters[1]);
    }

    [Fact]
    public void CountsAnUnreadableMessageAndGoesOn()
    {
        byte? reported = null;
        _parser.MalformedMessageReceived = (type, _, _) => reported = type;
        // A string claiming 9 bytes where there are none.
        _parser.ReceivePacket(Packet(false, Reliable(1, Event(1, 0, 7, 9)), Reliable(2, Message)));

        // 4 is the message-type byte that Event writes, so the failure is reported as an event.
        Assert.Equal((byte)4, reported);
        Assert.Equal(1, _parser.Statistics.MalformedMessages);
        Assert.Single(_got);
    }
}
