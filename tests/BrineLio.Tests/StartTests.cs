/*
 * Runs the game server program end to end: a scenario of JSON lines becomes a pcap file, which is
 * replayed through Program.Main with a temporary data folder, and the printed report is checked
 * line by line. Run swaps the console output for a StringWriter and the UI culture for en-US, so
 * numbers print as 1.5k or 8,700, and restores both in a finally block even when an assertion
 * fails. Later runs over the same data folder show what earlier ones kept: the history ledger,
 * settled trades and the last character in settings.json.
 */
using System.Globalization;
using BrineLio.GameServer;

namespace BrineLio.Tests;

// The start reads and writes the console and the culture: these tests do not run beside each other.
[CollectionDefinition(nameof(StartTests), DisableParallelization = true)]
[Collection(nameof(StartTests))]
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Climbs five folders up from the test binaries to reach the stubs folder holding the sample
    /// scenario.
    /// </summary>
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/GameServer/scenarios/sample.jsonl");
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
    private string Data => Path.Combine(_dir.FullName, "data");

    public void Dispose() => _dir.Delete(recursive: true);

    private string Pcap(string name, IEnumerable<string> lines)
    {
        var path = Path.Combine(_dir.FullName, name);
        // The packets are stamped starting ten minutes in the past.
        Scenario.WritePcap(Scenario.Read(lines), path, DateTime.UtcNow.AddMinutes(-10));
        return path;
    }

    private static string Run(params string[] args)
    {
        var output = new StringWriter();
        var (console, culture) = (Console.Out, CultureInfo.CurrentUICulture);
        Console.SetOut(output);
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        // Main has to return 0 for a run to count.
        try { Assert.Equal(0, Program.Main(args)); }
        finally { Console.SetOut(console); CultureInfo.CurrentUICulture = culture; }
        return output.ToString();
    }

    [Fact]
    public void A_replayed_session_reaches_every_tracker_and_the_report()
    {
        var report = Run("--replay", Pcap("sample.pcap", File.ReadLines(Sample)), "--data", Data);

        // 1.5k of the 1.7k total is 88% and 200 is 12%.
        Assert.Contains("Meter (Damage): 1. Brinewalker 1.5k (88%) | 2. Aldric 200 (12%)", report);
        // 150 fame at 7.5k per hour means about 72 seconds of session, which also fits 20 credits
        // at 1k/h and 45 silver at about 2.3k/h.
        Assert.Contains("Gains: Fame 150 (7.5k/h) | Fame credits 20 (1k/h) | Silver 45 (2.3k/h)", report);
        // Aldric's loot carries no name: the meter, fed first, names the looter.
        Assert.Contains("Aldric: 2 items, 600 silver", report);
        Assert.Contains("Brinewalker: 5 items, 200 silver", report);
        // The 600 and 200 silver looted make 800, split over two players as 400.
        Assert.Contains("Payout: 800 in total, 400 per player", report);
        // The client's requests number their commands apart from the server's: both sides arrive.
        Assert.Contains("Profit this session: -1.9k (earned 150, spent 2k, taxes and fees 10)", report);
        Assert.Contains("Gathering: 7 resources, worth 230 silver", report);
        Assert.Contains("Kills: 1 kills, 1 deaths, 8,700 silver killed, 5,000 silver lost", report);
        Assert.Contains("Dungeon Heretic Cellar Network: 0:01:13, 150 fame", report);
        Assert.Contains("Craft bonuses announced by the game: Sword +10%, Holy Staff +15%", report);
        Assert.Contains("Decoder: 37 messages, 0 with an unknown code, 0 decode failures", report);
    }

    [Fact]
    public void Runs_keep_history_prices_and_the_character_in_the_data_folder()
    {
        var sample = Pcap("sample.pcap", File.ReadLines(Sample));
        Run("--replay", sample, "--data", Data);
        // The second replay reads the same file into the same data folder.
        var second = Run("--replay", sample, "--data", Data);
        // The sold-order mail was settled in the first run: read again, it is no second trade.
        Assert.Contains("Profit this session: -2k (earned 0, spent 2k, taxes and fees 0)", second);

        // The history over today sums both runs: fame 150+150, items 2+2 and silver 600+600.
        var history = Run("--history", "today", "--data", Data);
        Assert.Contains("Gains: Fame 300", history);
        Assert.Contains("Aldric: 4 items, 1,200 silver", history);
        // 150 earned, less 4k spent and 10 in fees, is −3,860, printed as −3.9k.
        Assert.Contains("Profit today: -3.9k (earned 150, spent 4k, taxes and fees 10)", history);
        Assert.Contains("Kills: 2 kills, 2 deaths", history);
        // Only the four names are periods: a number is no period.
        Assert.Equal(2, Program.Main(["--history", "7", "--data", Data]));

        var settings = File.ReadAllText(Path.Combine(Data, "settings.json"));
        // The character seen in the replay is saved for later runs.
        Assert.Contains("\"lastCharacterName\": \"Brinewalker\"", settings);
        Assert.Contains("\"lastCharacterWeapon\": \"T4_MAIN_SWORD\"", settings);
        // A third run that never sees the join still knows whose hits these are.
        var third = Run("--replay", Pcap("third.pcap", [
            """{"event":"UpdateMoney","params":{"0":{"long":1001}}}""",
            """{"wait":100,"event":"HealthUpdate","params":{"0":{"long":4001},"2":{"double":500},"3":{"double":-250},"6":{"long":1001},"7":{"int":1}}}""",
        ]), "--data", Data);
        Assert.Contains("Meter (Damage): 1. Brinewalker 250 (100%)", third);
    }

    [Fact]
    public void The_ledger_skips_a_line_it_cannot_read()
    {
        var path = Path.Combine(_dir.FullName, "history.jsonl");
        File.WriteAllLines(path, ["""{"t":1797226659858,"s":"cff90425-ac2b-4f74-b9d6-b9ad6810e2f3","k":"harvest","r":"T4_ORE","q":6}""", "{not json", ""]);
        var ledger = new Ledger(path);
        // The broken json line and the empty line are skipped, leaving only the harvest of 6.
        Assert.Equal(6, Assert.IsType<BrineLio.Core.History.HarvestRecord>(Assert.Single(ledger.Records)).Quantity);
        ledger.Append([new BrineLio.Core.History.HarvestRecord(DateTimeOffset.Now, Guid.NewGuid(), "T4_ORE", 2, null)]);
        // After one append the version is 1.
        Assert.Equal(1, ledger.Version);
        // A fresh ledger reads the file again and finds the first record and the appended one,
        // still skipping the bad line.
        Assert.Equal(2, new Ledger(path).Records.Count);
    }
}
