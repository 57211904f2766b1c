/*
 * Runs the tool in one of three modes chosen by options. --history prints the stored records for
 * one period and exits, without capturing or writing files back. --replay feeds a recorded capture
 * through the parsers, and otherwise live capture runs until q, Ctrl+C or the end of the input.
 * Each datagram is parsed by the parser for its direction and decoded into a shared batch, which
 * is then handed to every tracker. This happens under one lock that Report also takes, so a report
 * never runs halfway through a datagram. Replay and live mode end by writing the last records, the
 * updated settings and the seen prices to the data folder.
 */
using System.Diagnostics;
using System.Globalization;
using BrineLio.Capture;
using BrineLio.Core.Crafting;
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Dungeons;
using BrineLio.Core.Gains;
using BrineLio.Core.Gathering;
using BrineLio.Core.History;
using BrineLio.Core.Kills;
using BrineLio.Core.Localization;
using BrineLio.Core.Loot;
using BrineLio.Core.Market;
using BrineLio.Core.Profits;
using BrineLio.Core.Settings;
using BrineLio.Core.Support;
using BrineLio.Protocol.Albion;
using BrineLio.Protocol.Photon;

namespace BrineLio;

/// <summary>
/// The start: captures the game's traffic (or replays a recording), decodes it, feeds every tracker
/// and prints what they found. Settings, history and the prices seen in game live in the data folder.
/// </summary>
public static class Program
{
    /// <summary>
    /// Passed as the source set to ProfitSnapshot.From, so the profit line takes in trades from
    /// both sources.
    /// </summary>
    private static readonly HashSet<TradeSource> AllSources = [TradeSource.Market, TradeSource.BlackMarket];

    public static int Main(string[] args)
    {
        // Returns the argument after the first occurrence of the name, or null when the name is
        // absent or is the last argument. For example, ["--replay", "a.pcap"] gives "a.pcap",
        // while ["--replay"] alone gives null and the option is ignored.
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        string data = Option("--data")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineLio");
        // Does nothing when the folder already exists; every file path below is inside it.
        Directory.CreateDirectory(data);
        string settingsPath = Path.Combine(data, "settings.json"), pricesPath = Path.Combine(data, "seen-prices.json");

        // A first launch means only that the settings file is missing; defaults are used then, and
        // the flag also goes to PatchNotes.ShowAfterUpdate.
        bool firstLaunch = !File.Exists(settingsPath);
        AppSettings settings = firstLaunch ? AppSettings.Default : SettingsSerializer.Deserialize(File.ReadAllText(settingsPath));
        // Uses the stored language when it is found, otherwise the language of the current UI
        // culture.
        var language = AppLanguage.Find(settings.Language ?? string.Empty) ?? AppLanguage.FromCulture(CultureInfo.CurrentUICulture);
        var texts = TextCatalog.For(language);
        var version = typeof(Program).Assembly.GetName().Version!;
        var ledger = new Ledger(Path.Combine(data, "history.jsonl"));
        var seen = new SeenPrices();
        if (File.Exists(pricesPath)) seen.Load(File.ReadAllText(pricesPath), DateTimeOffset.Now);

        // A missing or unparsable stored version gives null, which the filter below treats as
        // "print every note".
        Version? lastSeen = Version.TryParse(settings.LastSeenVersion, out var v) ? v : null;
        if (PatchNotes.ShowAfterUpdate(firstLaunch, lastSeen, version))
            foreach (var notes in PatchNotes.For(language.Code).Where(n => lastSeen is null || n.Version > lastSeen))
            {
                Console.WriteLine(texts.Format("report.whatsNew", ("version", notes.Version), ("date", notes.Date.ToString("d", language.Culture))));
                foreach (var line in notes.Notes) Console.WriteLine("  - " + line);
            }

        // Returns before any tracker is built and before settings or prices are saved, so this
        // mode changes no file.
        if (Option("--history") is { } periodName)
        {
            // The name check rejects numeric input such as "2", which Enum.TryParse alone would
            // accept; Session is refused as well, and bad input exits with code 2.
            if (!Enum.GetNames<HistoryPeriod>().Contains(periodName, StringComparer.OrdinalIgnoreCase)
                || !Enum.TryParse(periodName, ignoreCase: true, out HistoryPeriod period) || period == HistoryPeriod.Session)
            {
                Console.Error.WriteLine("--history today|week|month|all");
                return 2;
            }
            var views = new HistoryViews(ledger, TimeProvider.System);
            var prices = PricesFor(seen, settings);
            var trades = HistoryPeriods.InPeriod<TradeRecord>(ledger.Records, period, DateTimeOffset.Now);
            Console.WriteLine(texts.Format("report.history", ("period", texts.Get("history." + period.ToString().ToLowerInvariant()))));
            // Party size 1 is passed here, while the live report passes the meter's current party
            // size.
            PrintTrackers(texts, language, prices, views.Gains(period).GetSnapshot(), views.Loot(period).GetSnapshot(prices), 1,
                trades, views.Gathering(period).GetSnapshot(prices), views.Kills(period).GetSnapshot(prices), views.Dungeons(period).GetSnapshot(),
                texts.Get("history." + period.ToString().ToLowerInvariant()));
            return 0;
        }

        // Seeds the meter with the last confirmed character and weapon from settings; empty stored
        // values become null.
        var meter = new DamageMeter(NullIfEmpty(settings.LastCharacterName), NullIfEmpty(settings.LastCharacterWeapon))
        {
            RoleOf = settings.CombatRoles.For,
        };
        // These three trackers are given the meter, which is why meter.Apply runs before their
        // Apply calls.
        var dungeons = new DungeonTracker(meter);
        var kills = new KillTracker(meter);
        var loot = new LootTracker(meter);
        var gains = new GainsMeter();
        var gathering = new GatheringTracker();
        var profits = new ProfitTracker { HasPremium = settings.Market.HasPremium };
        // Gives the profit tracker the mail ids of trades already in the ledger; trades without a
        // mail id are dropped by OfType<long>.
        profits.KnowMails(ledger.Records.OfType<TradeRecord>().Select(t => t.MailId).OfType<long>());
        var festivities = new FestivityWatch();
        var decoder = new AlbionMessageDecoder();
        // Filled by the decoder through both parsers' callbacks and read only inside the gate
        // lock.
        var batch = new List<GameMessage>();
        var gate = new Lock();
        NetworkCapture? capture = null;
        long replayed = 0;
        int exitCode = 0;
        // The parser lambdas capture this variable rather than a copy, so each decode sees the
        // timestamp set in OnDatagram; it starts at now so a report before any datagram still has
        // a time for festivities.Current.
        var lastTime = DateTimeOffset.Now;
        // One parser per direction: both sides number their reliable commands on their own, so one
        // parser for both would drop one side's commands as duplicates.
        PhotonPacketParser fromServer = new(message => decoder.Decode(message, lastTime, batch));
        PhotonPacketParser fromClient = new(message => decoder.Decode(message, lastTime, batch));

        void OnDatagram(UdpDatagram datagram)
        {
            lock (gate)
            {
                // One packet may yield zero or several messages; clearing first keeps earlier
                // datagrams' messages out of this pass.
                batch.Clear();
                // Must be set before ReceivePacket, because the decode callbacks read it during
                // that call.
                lastTime = datagram.Timestamp;
                (datagram.IsFromServer ? fromServer : fromClient).ReceivePacket(datagram.Payload);
                foreach (var message in batch)
                {
                    // The meter first: it is the party view the others ask for names.
                    meter.Apply(message);
                    dungeons.Apply(message);
                    kills.Apply(message);
                    loot.Apply(message);
                    gains.Apply(message);
                    gathering.Apply(message);
                    profits.Apply(message);
                    seen.Apply(message);
                    festivities.Apply(message);
                }
            }
        }

        // Drains every tracker's new records into the ledger in one Append, which writes nothing
        // when the list is empty, and then prints. Only gains and dungeons receive the closing
        // flag; each meter sample becomes a FightRecord stamped with its end time and the profit
        // session.
        void Report(bool closing)
        {
            lock (gate)
            {
                ledger.Append([.. gains.TakeRecords(closing), .. loot.TakeRecords(), .. gathering.TakeRecords(), .. profits.TakeRecords(),
                    .. kills.TakeRecords(), .. dungeons.TakeRecords(closing),
                    .. meter.TakeSamples().Select(sample => new FightRecord(sample.End, profits.Session, sample))]);
                // Rebuilt at each report, so prices seen since the last one are included.
                var prices = PricesFor(seen, settings);
                Console.WriteLine(meter.GetSnapshot().ToShareText(settings.MeterMode, texts));
                // Takes the session's trades from the ledger, which already holds the profit
                // records appended just above.
                PrintTrackers(texts, language, prices, gains.GetSnapshot(), loot.GetSnapshot(prices), meter.PartySize,
                    ledger.Records.OfType<TradeRecord>().Where(t => t.Session == profits.Session),
                    gathering.GetSnapshot(prices), kills.GetSnapshot(prices), dungeons.GetSnapshot(), texts.Get("history.session"));
                // Printed only while festivities.Current has bonuses at the last datagram time;
                // "P0" shows 0.25 as 25 percent, in the catalog's number format.
                if (festivities.Current(lastTime) is { } bonuses)
                    Console.WriteLine(texts.Format("report.bonuses", ("bonuses", string.Join(", ", bonuses.Bonuses.Select(b =>
                        $"{GameTerms.CraftCategory(b.Category, language)} +{b.Bonus.ToString("P0", texts.Numbers)}"))), ("until", bonuses.Until.ToLocalTime().DateTime.ToString(language.Culture))));
                // In replay mode capture is null, so the replayed count and zero errors are shown.
                Console.WriteLine(texts.Format("report.capture", ("datagrams", capture?.Datagrams ?? replayed), ("errors", capture?.HandlerErrors ?? 0)));
                foreach (var (side, parser) in new[] { (texts.Get("report.side.server"), fromServer), (texts.Get("report.side.client"), fromClient) })
                    Console.WriteLine(texts.Format("report.parser", ("side", side), ("packets", parser.Statistics.Packets), ("messages", parser.Statistics.Messages),
                        ("duplicates", parser.Statistics.DuplicateCommands), ("malformed", parser.Statistics.MalformedPackets + parser.Statistics.MalformedMessages)));
                var counts = decoder.Statistics.Counts;
                // Counts as ignored any event whose code is not an EventCode member, and any
                // request or response whose code is not an OperationCode member. For example,
                // event code 27 counts as ignored, while event code 26 does not.
                Console.WriteLine(texts.Format("report.decoder", ("messages", counts.Values.Sum()),
                    ("ignored", counts.Where(c => c.Key.Kind == MessageKind.Event ? !Enum.IsDefined((EventCode)c.Key.Code) : !Enum.IsDefined((OperationCode)c.Key.Code)).Sum(c => c.Value)),
                    ("failures", decoder.Statistics.DecodeFailures)));
            }
        }

        // Replay calls OnDatagram for each recorded datagram and returns their count; capture
        // stays null, so the closing block below does not report a second time.
        if (Option("--replay") is { } replay)
        {
            replayed = NetworkCapture.Replay(replay, OnDatagram);
            Report(closing: true);
        }
        else
        {
            capture = new NetworkCapture();
            capture.DatagramReceived += OnDatagram;
            if (Option("--record") is { } recordTo)
                Console.WriteLine(texts.Format("report.recording", ("path", capture.StartRecording(recordTo))));
            using var stop = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so Ctrl+C only ends the wait below and the
            // closing steps still run.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            bool gameRunning = GameRunning();
            // A failed start sets exit code 1 and skips the wait, going straight to shutdown;
            // waiting for the game keeps code 0.
            if (GameWatch.CaptureAtLaunch(gameRunning, settings.Startup))
                exitCode = StartCapture(capture, texts) ? 0 : 1;
            else
                Console.WriteLine(texts.Get("report.waitingForGame"));
            if (exitCode == 0)
            {
                // Capture can follow the game: it resumes when the game starts and pauses when it ends.
                using var watch = settings.Startup.CaptureWithGame ? new Timer(_ =>
                {
                    // Compares against the state seen at the previous tick, every 5 seconds, and
                    // then stores the new state for the next comparison; this callback does not
                    // take the gate lock.
                    bool running = GameRunning();
                    var action = GameWatch.OnGameChanged(gameRunning, running, settings.Startup);
                    gameRunning = running;
                    if (action.HasFlag(GameAction.CaptureResume)) StartCapture(capture, texts);
                    if (action.HasFlag(GameAction.CapturePause)) capture.Stop();
                }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)) : null;
                // Enter prints the report; q (or Ctrl+C, or the end of the input) stops.
                var input = Task.Run(() => { while (Console.ReadLine() is { } line && line.Trim() != "q") Report(closing: false); });
                // Returns when the input loop ends or Ctrl+C cancels the token; the cancellation
                // exception is swallowed so that shutdown proceeds.
                try { input.Wait(stop.Token); } catch (OperationCanceledException) { }
            }
        }

        // Ends here in every mode but --history: the last records, the settings and the prices are kept.
        capture?.Stop();
        // Skipped in replay mode, which has already made its closing report.
        if (capture is not null)
        {
            Report(closing: true);
            if (capture.RecordingPath is { } recorded)
            {
                // Recording stops before its error or packet count is printed.
                capture.StopRecording();
                Console.WriteLine(capture.RecordingError is { } error
                    ? texts.Format("report.recordingError", ("error", error))
                    : texts.Format("report.recorded", ("packets", capture.RecordedPackets), ("path", recorded)));
            }
            capture.Dispose();
        }
        // The confirmed name and weapon replace the stored ones only when the meter confirmed
        // them; the saved version limits the next start's patch notes to newer ones.
        settings = settings with
        {
            LastCharacterName = meter.ConfirmedLocalPlayerName ?? settings.LastCharacterName,
            LastCharacterWeapon = meter.ConfirmedLocalWeapon ?? settings.LastCharacterWeapon,
            LastSeenVersion = version.ToString(3),
        };
        // Written even when capture failed to start, with the exit code still 1.
        File.WriteAllText(settingsPath, SettingsSerializer.Serialize(settings));
        File.WriteAllText(pricesPath, seen.Save());
        return exitCode;
    }

    /// <summary>
    /// Prints every opened device and every error, a notice when the capture library is missing,
    /// and a notice when no device opened; the timer ignores the result it returns.
    /// </summary>
    private static bool StartCapture(NetworkCapture capture, TextCatalog texts)
    {
        var result = capture.Start();
        foreach (var device in result.OpenedDevices) Console.WriteLine(texts.Format("report.deviceOpened", ("device", device)));
        foreach (var error in result.Errors) Console.WriteLine(texts.Format("report.deviceError", ("error", error)));
        if (result.LibraryMissing) Console.WriteLine(texts.Get("report.libraryMissing"));
        if (!result.Success) Console.WriteLine(texts.Get("report.noDevice"));
        return result.Success;
    }

    /// <summary>
    /// True when any running process name is one that GameWatch.IsGame accepts.
    /// </summary>
    private static bool GameRunning() => Process.GetProcesses().Any(p => GameWatch.IsGame(p.ProcessName));

    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// Builds a new dictionary on each call from the seen prices for the configured market city,
    /// then wraps it in a PriceBook.
    /// </summary>
    private static PriceBook PricesFor(SeenPrices seen, AppSettings settings)
    {
        var prices = new Dictionary<string, MarketPrice>();
        seen.MergeInto(prices, settings.Market.City);
        return new PriceBook(prices);
    }

    /// <summary>
    /// Shared by the history report and the session report; the period label goes to the profit
    /// text.
    /// </summary>
    private static void PrintTrackers(TextCatalog texts, AppLanguage language, PriceBook prices, GainsSnapshot gains, LootSnapshot loot, int partySize,
        IEnumerable<TradeRecord> trades, GatheringSnapshot gathering, KillsSnapshot kills, DungeonsSnapshot dungeons, string period)
    {
        Console.WriteLine(gains.ToShareText(texts));
        Console.WriteLine(loot.ToShareText(texts));
        Console.WriteLine(loot.ToPayoutText(partySize, texts));
        Console.WriteLine(ProfitSnapshot.From(trades, AllSources).ToShareText(texts, period));
        Console.WriteLine(texts.Format("report.gathering", ("quantity", gathering.TotalQuantity), ("value", Math.Round(gathering.TotalValue)),
            ("perHour", Math.Round(gathering.ValuePerHour))));
        Console.WriteLine(texts.Format("report.kills", ("kills", kills.Kills), ("deaths", kills.Deaths),
            ("killed", Math.Round(kills.KilledValue)), ("lost", Math.Round(kills.LostValue))));
        // The name falls back to the run's kind. The duration format prints 1 hour, 5 minutes and
        // 3 seconds as 1:05:03.
        foreach (var run in dungeons.Runs)
            Console.WriteLine(texts.Format("report.dungeon", ("name", run.Name ?? run.Kind.ToString()), ("duration", run.Duration.ToString(@"h\:mm\:ss")), ("fame", Math.Round(run.Fame))));
    }
}
