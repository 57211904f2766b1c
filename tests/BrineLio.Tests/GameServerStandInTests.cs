/*
 * Writes a three-message scenario of JSON lines to a pcap file, then replays it through network
 * capture, Photon packet parsing and Albion decoding. Each direction goes to its own parser, and
 * both feed one decoder and one message list. The test checks that the event, the request and the
 * response come back as typed game messages carrying the scenario's parameters. Each message is
 * stamped with the scenario's waits.
 */
using BrineLio.Capture;
using BrineLio.GameServer;
using BrineLio.Protocol.Albion;
using BrineLio.Protocol.Photon;

namespace BrineLio.Tests;

public class GameServerStandInTests
{
    [Fact]
    public void ScenarioPcapReplaysIntoTheScenarioMessages()
    {
        // Each wait counts in milliseconds from the message before it, so the messages land at 0,
        // 250 and 290 ms.
        string[] lines =
        [
            """{"wait":0,"event":"HealthUpdate","params":{"0":{"long":5},"2":{"double":900},"3":{"double":-100},"6":{"long":7},"7":{"int":1500}}}""",
            """{"wait":250,"request":"AuctionBuyOffer","params":{"1":{"int":3},"2":{"long":900123}}}""",
            """{"wait":40,"response":"AuctionBuyOffer","return":0}""",
        ];
        var directory = Directory.CreateTempSubdirectory();
        var path = Path.Combine(directory.FullName, "scenario.pcap");
        var start = new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
        Scenario.WritePcap(Scenario.Read(lines), path, start.UtcDateTime);

        // One parser per direction, as the program does.
        var decoder = new AlbionMessageDecoder();
        var messages = new List<GameMessage>();
        var timestamp = start;
        // The lambdas capture the timestamp variable itself, so each decode reads the value that
        // the replay callback set just before it passed on that packet.
        var fromServer = new PhotonPacketParser(m => decoder.Decode(m, timestamp, messages));
        var fromClient = new PhotonPacketParser(m => decoder.Decode(m, timestamp, messages));
        NetworkCapture.Replay(path, d =>
        {
            timestamp = d.Timestamp;
            (d.IsFromServer ? fromServer : fromClient).ReceivePacket(d.Payload);
        });
        directory.Delete(recursive: true);

        // The event's parameters map onto the record in the order 5, 7, 900, -100, 1500, and the
        // response's return code 0 comes out as true.
        Assert.Equal<GameMessage>(
        [
            new HealthChanged(start, 5, 7, 900, -100, 1500),
            new AuctionTradeRequested(start.AddMilliseconds(250), true, 900123, 3),
            new AuctionTradeAnswered(start.AddMilliseconds(290), true, true),
        ], messages);
    }
}
