// Stand-in for the game's server, not a rebuild of it: it plays a scenario file of Photon messages
// (see README.md), either live over 127.0.0.1 or into a .pcap file.

using System.Globalization;
using BrineLio.GameServer;

switch (args)
{
    case ["pcap", var scenario, var output, .. var rest] when rest.Length <= 1:
        var start = rest is [var time]
            ? DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : DateTime.UtcNow;
        var datagrams = Scenario.Read(File.ReadLines(scenario));
        Scenario.WritePcap(datagrams, output, start);
        Console.WriteLine($"{datagrams.Count} message(s) written to {output}");
        return 0;
    case ["send", var scenario, .. var rest] when rest.Length <= 1:
        var clientPort = rest is [var port] ? int.Parse(port, CultureInfo.InvariantCulture) : Scenario.DefaultClientPort;
        Scenario.Send(Scenario.Read(File.ReadLines(scenario)), clientPort);
        return 0;
    default:
        Console.Error.WriteLine("""
            usage: GameServer pcap <scenario.jsonl> <out.pcap> [start time, UTC, e.g. 2025-01-01T12:00:00Z; default now]
                   GameServer send <scenario.jsonl> [client port, default 50505]
            """);
        return 2;
}
