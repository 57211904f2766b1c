/*
 * Turns history records into one-line compact JSON objects with short keys and reads them back,
 * using the "k" key to tell the record kinds apart. Write matches on the record's runtime type,
 * and Read validates the shared time and session before switching on "k". Nested parts (kills,
 * dungeon runs, fight samples) each have a paired writer and reader, so a key changed on one side
 * must change on the other. Enums are stored as camel-case names, and item indices as catalog
 * unique names, so both directions depend on ItemCatalog resolving the same items.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using BrineLio.Core.Dungeons;
using BrineLio.Core.Gains;
using BrineLio.Core.Items;
using BrineLio.Core.Kills;
using BrineLio.Core.Performance;
using BrineLio.Core.Profits;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.History;

/// <summary>
/// Linie pentru jurnalul de istorie (JSONL). Write produce o linie fără newline; Read întoarce
/// null pentru liniile stricate, ca să le putem sări fără să blocăm pornirea.
/// </summary>
public static class HistoryJournal
{
    public static string Write(HistoryRecord record)
    {
        // Manual, nu reflecție: enumerările rămân cuvinte stabile în dosar, textele trec prin escape,
        // valorile duble rotunjite ca fișierele să nu crească cu zerouri.
        ArrayBufferWriter<byte> buffer = new();
        // The writer has to be disposed (which flushes it) before the buffer is read at the
        // return; reading WrittenSpan inside this block could give truncated JSON.
        using (Utf8JsonWriter w = new(buffer))
        {
            w.WriteStartObject();
            // Sub-millisecond precision and the original offset are lost here, because Read
            // rebuilds the time with FromUnixTimeMilliseconds, which yields offset zero.
            w.WriteNumber("t", record.Time.ToUnixTimeMilliseconds());
            // Read rejects the whole line unless this value parses back as a Guid.
            w.WriteString("s", record.Session);
            switch (record)
            {
                case HarvestRecord h:
                    w.WriteString("k", "harvest");
                    w.WriteString("r", h.Resource);
                    w.WriteNumber("q", h.Quantity);
                    w.WriteString("z", h.Zone);
                    break;
                case LootRecord l:
                    w.WriteString("k", "loot");
                    w.WriteString("p", l.Player);
                    w.WriteString("i", l.Item);
                    w.WriteNumber("q", l.Quantity);
                    w.WriteNumber("v", l.EstimatedUnitValue);
                    // An absent quality reads back as null, while a present value reads back as
                    // that number.
                    if (l.Quality is { } q) w.WriteNumber("ql", q);
                    break;
                case KillRecord k:
                    w.WriteString("k", "kill");
                    WriteKill(w, k.Event);
                    break;
                case FightRecord f:
                    w.WriteString("k", "fight");
                    // The fight's own fields sit at the top level beside "k", and each peer is a
                    // nested object with the same keys. Peers of peers are never written, so only
                    // one level survives a round trip.
                    WriteFight(w, f.Fight);
                    w.WriteStartArray("pe");
                    foreach (FightSample peer in f.Fight.Peers)
                    {
                        w.WriteStartObject();
                        WriteFight(w, peer);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    break;
                case DungeonRecord d:
                    w.WriteString("k", "dungeon");
                    WriteRun(w, d.Run);
                    break;
                case GainMinuteRecord gm:
                    w.WriteString("k", "gain");
                    w.WriteString("c", Name(gm.Content));
                    // Zero or negative amounts are not written at all, and Read's Number turns a
                    // missing key into 0. A negative fame therefore comes back as 0.
                    WriteIfPositive(w, "f", gm.Fame);
                    WriteIfPositive(w, "fc", gm.FameCredits);
                    WriteIfPositive(w, "m", gm.Might);
                    WriteIfPositive(w, "fv", gm.Favor);
                    WriteIfPositive(w, "sp", gm.SilverPickedUp);
                    WriteIfPositive(w, "sb", gm.SilverBags);
                    break;
                case TradeRecord t:
                    w.WriteString("k", "trade");
                    w.WriteString("src", Name(t.Source));
                    w.WriteString("ci", t.City);
                    w.WriteBoolean("buy", t.IsBuy);
                    w.WriteString("i", t.Item);
                    w.WriteNumber("ql", t.Quality);
                    w.WriteNumber("q", t.Amount);
                    w.WriteNumber("p", t.UnitPrice);
                    WriteIfPositive(w, "tx", t.Tax);
                    WriteIfPositive(w, "fe", t.Fee);
                    // The mail id is optional, so Read gives null when "m" is absent or not an
                    // integer.
                    if (t.MailId is { } mail) w.WriteNumber("m", mail);
                    break;
                case ChestRecord c:
                    w.WriteString("k", "chest");
                    w.WriteString("c", Name(c.Content));
                    w.WriteString("r", Name(c.Rarity));
                    break;
                default:
                    // Unknown subtypes throw instead of writing a line that Read could not
                    // dispatch.
                    throw new ArgumentException($"Type d'enregistrement inconnu : {record.GetType().Name}", nameof(record));
            }
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Returns null for blank input, a non-object root, a missing or invalid "t" or "s", an unknown
    /// "k", or a kind whose guard fails. Only the four exception types in the filter are turned
    /// into null.
    /// </summary>
    public static HistoryRecord? Read(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(line);
            JsonElement e = doc.RootElement;
            // TryGetInt64 and TryGetGuid throw InvalidOperationException when the element has the
            // wrong kind, for example "t":"abc". That is why the catch below includes that type.
            if (e.ValueKind != JsonValueKind.Object
                || !e.TryGetProperty("t", out JsonElement t) || !t.TryGetInt64(out long ms)
                || !e.TryGetProperty("s", out JsonElement s) || !s.TryGetGuid(out Guid session))
                return null;
            // Millisecond values outside DateTimeOffset's range throw ArgumentOutOfRangeException,
            // which the ArgumentException filter catches.
            DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(ms);

            // Each arm's guard enforces the minimum a kind needs. For example,
            // {"k":"harvest","r":"x","q":0} fails the quantity test and falls through to null.
            return Text(e, "k") switch
            {
                "harvest" when Text(e, "r") is { Length: > 0 } res && Int(e, "q") > 0
                    => new HarvestRecord(time, session, res, Int(e, "q"), Text(e, "z") ?? string.Empty),
                "loot" when Text(e, "p") is { Length: > 0 } p && Text(e, "i") is { Length: > 0 } item && Int(e, "q") > 0
                    => new LootRecord(time, session, p, item, Int(e, "q"), Number(e, "v"),
                        e.TryGetProperty("ql", out JsonElement ql) && ql.ValueKind == JsonValueKind.Number && ql.TryGetInt32(out int qv) ? qv : null),
                "kill" when ReadKill(e, time) is { } k => new KillRecord(time, session, k),
                "dungeon" when ReadRun(e, time) is { } run => new DungeonRecord(time, session, run),
                "fight" when ReadFight(e, time) is { } f => new FightRecord(time, session, f with
                {
                    Peers = [.. Array(e, "pe").Select(p => ReadFight(p, time)).OfType<FightSample>()]
                }),
                "gain" when Parse<ContentKind>(Text(e, "c")) is { } gc
                    => new GainMinuteRecord(time, session, gc, Number(e, "f"), Number(e, "fc"), Number(e, "m"), Number(e, "fv"), Number(e, "sp"), Number(e, "sb")),
                "chest" when Parse<ContentKind>(Text(e, "c")) is { } cc && Parse<ChestRarity>(Text(e, "r")) is { } rarity
                    => new ChestRecord(time, session, cc, rarity),
                "trade" when Parse<TradeSource>(Text(e, "src")) is { } src
                    && Text(e, "i") is { Length: > 0 } i && Int(e, "q") > 0 && Number(e, "p") > 0
                    => new TradeRecord(time, session, src, Text(e, "ci") ?? string.Empty,
                        e.TryGetProperty("buy", out JsonElement b) && b.ValueKind == JsonValueKind.True,
                        i, Int(e, "ql"), Int(e, "q"), Number(e, "p"), Number(e, "tx"), Number(e, "fe"),
                        e.TryGetProperty("m", out JsonElement mm) && mm.ValueKind == JsonValueKind.Number && mm.TryGetInt64(out long mid) ? mid : null),
                _ => null
            };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Combat damage is rounded to a whole number and seconds to one decimal. The recap array is
    /// written only when a recap exists, even if it is empty.
    /// </summary>
    private static void WriteKill(Utf8JsonWriter w, KillEvent kill)
    {
        w.WriteString("kd", Name(kill.Kind));
        w.WriteString("z", kill.Zone);
        WriteParticipant(w, "vi", kill.Victim);
        WriteParticipant(w, "ki", kill.Killer);
        if (kill.Combat is { } c)
        {
            w.WriteNumber("cd", Math.Round(c.MyDamage));
            w.WriteNumber("cs", Math.Round(c.Seconds, 1));
        }
        if (kill.Recap is { } attackers)
        {
            w.WriteStartArray("rc");
            foreach (DeathRecapAttacker a in attackers)
            {
                w.WriteStartObject();
                w.WriteString("n", a.Name);
                if (a.Guild is { } guild) w.WriteString("g", guild);
                // The weapon is stored by unique name only when the index is present and found in
                // the catalog. Otherwise "w" is omitted, and the reader gives a null index.
                if (a.WeaponIndex is { } wi && ItemCatalog.Find(wi) is { } wpn) w.WriteString("w", wpn.UniqueName);
                w.WriteNumber("ip", a.ItemPower);
                w.WriteNumber("d", a.Damage);
                w.WriteNumber("h", a.Hits);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
    }

    private static void WriteParticipant(Utf8JsonWriter w, string name, KillParticipant participant)
    {
        w.WriteStartObject(name);
        w.WriteString("n", participant.Name);
        if (participant.Guild is { } guild) w.WriteString("g", guild);
        if (participant.Equipment is { } eq)
        {
            // The slot order is positional. ReadParticipant hands the list back to
            // Equipment.FromSlots in the same order, so reordering this array would shift every
            // slot.
            int[] slots = [eq.MainHand, eq.OffHand, eq.Head, eq.Armor, eq.Shoes, eq.Bag, eq.Cape, eq.Mount, eq.Potion, eq.Food];
            w.WriteStartArray("e");
            foreach (int slot in slots)
                w.WriteStringValue(slot > 0 ? ItemCatalog.Find(slot)?.UniqueName ?? string.Empty : string.Empty);
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Kind, victim and killer are mandatory, and any one missing makes the whole kill line
    /// unreadable.
    /// </summary>
    private static KillEvent? ReadKill(JsonElement e, DateTimeOffset time)
    {
        if (Parse<KillKind>(Text(e, "kd")) is not { } kind) return null;
        if (ReadParticipant(e, "vi") is not { } victim) return null;
        if (ReadParticipant(e, "ki") is not { } killer) return null;

        List<DeathRecapAttacker>? recap = null;
        if (e.TryGetProperty("rc", out JsonElement rc) && rc.ValueKind == JsonValueKind.Array)
        {
            recap = [];
            foreach (JsonElement a in rc.EnumerateArray())
            {
                // Recap entries without a non-empty name are skipped rather than failing the kill.
                if (a.ValueKind != JsonValueKind.Object || Text(a, "n") is not { Length: > 0 } name) continue;
                string? wpn = Text(a, "w");
                recap.Add(new(name, Text(a, "g"), wpn is null ? null : ItemCatalog.Find(wpn)?.Index, Number(a, "ip"), Number(a, "d"), Int(a, "h")));
            }
        }

        // "cs" and "cd" are always written together, so the presence of "cs" alone decides whether
        // combat data is rebuilt. A missing "cd" then gives 0 damage.
        KillCombat? combat = e.TryGetProperty("cs", out _) ? new(Number(e, "cd"), Number(e, "cs")) : null;

        // The kill time is the record's own time, because Write stores no separate timestamp for
        // it.
        return new KillEvent(time, kind, victim, killer, Text(e, "z") ?? string.Empty, null, recap, combat);
    }

    private static KillParticipant? ReadParticipant(JsonElement e, string name)
    {
        // A participant needs only a string name, and an empty string is accepted here, unlike
        // most other names in this reader.
        if (!e.TryGetProperty(name, out JsonElement p) || p.ValueKind != JsonValueKind.Object
            || Text(p, "n") is not { } pname) return null;
        Equipment? eq = null;
        if (p.TryGetProperty("e", out JsonElement slots) && slots.ValueKind == JsonValueKind.Array)
        {
            List<int> indices = [.. slots.EnumerateArray().Select(slot => slot.ValueKind == JsonValueKind.String && slot.GetString() is { Length: > 0 } unique
                ? ItemCatalog.Find(unique)?.Index ?? 0 : 0)];
            eq = Equipment.FromSlots(indices);
        }
        return new KillParticipant(pname, Text(p, "g"), eq);
    }

    private static void WriteRun(Utf8JsonWriter w, DungeonRun run)
    {
        w.WriteString("dk", Name(run.Kind));
        if (run.Name is { } name) w.WriteString("n", name);
        // The duration is truncated to whole milliseconds. The deaths, chests and players arrays
        // are always written, even when they are empty.
        w.WriteNumber("du", (long)run.Duration.TotalMilliseconds);
        WriteIfPositive(w, "f", run.Fame);
        WriteIfPositive(w, "fc", run.FameCredits);
        WriteIfPositive(w, "sv", run.Silver);
        w.WriteStartArray("de");
        foreach (string dead in run.Deaths) w.WriteStringValue(dead);
        w.WriteEndArray();
        w.WriteStartArray("ch");
        foreach (DungeonChests chest in run.Chests)
        {
            w.WriteStartObject();
            w.WriteString("r", Name(chest.Rarity));
            w.WriteNumber("c", chest.Count);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("pl");
        foreach (DungeonPlayer p in run.Players)
        {
            w.WriteStartObject();
            w.WriteString("n", p.Name);
            w.WriteNumber("d", p.Damage);
            w.WriteNumber("h", p.Healing);
            WriteIfPositive(w, "t", p.DamageTaken);
            if (p.Weapon is { } weapon) w.WriteString("w", weapon);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (run.Me is { } me)
        {
            w.WriteStartObject("me");
            w.WriteString("n", me.Name);
            if (me.Weapon is { } weapon) w.WriteString("w", weapon);
            w.WriteNumber("ps", me.PartySize);
            w.WriteNumber("ct", (long)me.CombatTime.TotalMilliseconds);
            WriteIfPositive(w, "bh", me.BiggestHitTaken);
            WriteIfPositive(w, "db", me.Debuffs);
            w.WriteEndObject();
        }
    }

    /// <summary>
    /// The run's start is taken from the record time passed in.
    /// </summary>
    private static DungeonRun? ReadRun(JsonElement e, DateTimeOffset start)
    {
        if (Parse<DungeonKind>(Text(e, "dk")) is not { } kind) return null;
        // Negative durations are clamped to zero.
        TimeSpan duration = TimeSpan.FromMilliseconds(Math.Max(0, Number(e, "du")));
        // The division uses at least one second, so a run with "du":0 gives each player a DPS
        // equal to their damage. With "du":120000 and "d":6000, DPS is 6000 / 120 = 50.
        double seconds = Math.Max(1, duration.TotalSeconds);
        // Array already limits elements to objects and strings, so this filter keeps only the
        // death names.
        List<string> dead = [.. Array(e, "de").Where(d => d.ValueKind == JsonValueKind.String).Select(d => d.GetString()!)];
        List<DungeonChests> chests = [.. Array(e, "ch").Select(c =>
            Parse<ChestRarity>(Text(c, "r")) is { } r && Int(c, "c") > 0 ? new DungeonChests(r, Int(c, "c")) : null).OfType<DungeonChests>()];
        // DPS reconstruit la fel ca la culegere.
        List<DungeonPlayer> players = [.. Array(e, "pl").Select(p =>
        {
            if (Text(p, "n") is not { Length: > 0 } n) return null;
            return new DungeonPlayer(n, Number(p, "d"), Number(p, "h"), Number(p, "d") / seconds, Number(p, "t"), Text(p, "w"));
        }).OfType<DungeonPlayer>()];
        DungeonPersonal? me = null;
        if (e.TryGetProperty("me", out JsonElement m) && m.ValueKind == JsonValueKind.Object && Text(m, "n") is { Length: > 0 } mn)
            me = new DungeonPersonal(mn, Text(m, "w"), Math.Max(1, Int(m, "ps")),
                TimeSpan.FromMilliseconds(Math.Max(0, Number(m, "ct"))), Number(m, "bh"), Int(m, "db"));
        return new DungeonRun(kind, Text(e, "n"), start, duration, false, Number(e, "f"), Number(e, "fc"), Number(e, "sv"),
            dead, chests, players) { Me = me };
    }

    private static void WriteFight(Utf8JsonWriter w, FightSample f)
    {
        w.WriteString("ro", Name(f.Role));
        if (f.Weapon is { } weapon) w.WriteString("w", weapon);
        // The duration is always written, because ReadFight rejects samples without a positive
        // "d". Seconds of 0.04 round to 0.0 here, so such a sample is lost on read.
        w.WriteNumber("d", Math.Round(f.Seconds, 1));
        WriteIfPositive(w, "dps", Math.Round(f.Dps, 1));
        WriteIfPositive(w, "hps", Math.Round(f.Hps, 1));
        WriteIfPositive(w, "dtps", Math.Round(f.Dtps, 1));
        // Shares keep four decimals and debuffs per second keep three, while the largest hit and
        // the five-second burst are rounded to whole numbers.
        WriteIfPositive(w, "db", Math.Round(f.DebuffsPerSecond, 3));
        WriteIfPositive(w, "ds", Math.Round(f.DamageShare, 4));
        WriteIfPositive(w, "hs", Math.Round(f.HealingShare, 4));
        WriteIfPositive(w, "ts", Math.Round(f.DamageTakenShare, 4));
        WriteIfPositive(w, "bh", Math.Round(f.BiggestHit));
        WriteIfPositive(w, "b5", Math.Round(f.Burst5));
    }

    private static FightSample? ReadFight(JsonElement e, DateTimeOffset end)
    {
        // A sample must be an object with a known role and positive seconds, and the end time
        // comes from the record time.
        if (e.ValueKind != JsonValueKind.Object
            || Parse<CombatRole>(Text(e, "ro")) is not { } role || Number(e, "d") <= 0) return null;
        return new FightSample(end, role, Text(e, "w"), Number(e, "d"), Number(e, "dps"), Number(e, "hps"),
            Number(e, "dtps"), Number(e, "db"), Number(e, "ds"), Number(e, "hs"), Number(e, "ts"), Number(e, "bh"), Number(e, "b5"));
    }

    // Câmpurile lipsă și valorile 0 se citesc ca 0.
    private static void WriteIfPositive(Utf8JsonWriter w, string name, double value)
    {
        // NaN also fails this test, so non-finite or negative values are never written.
        if (value > 0) w.WriteNumber(name, value);
    }

    /// <summary>
    /// Uses the camel-case policy, so a member name like FooBar is written as fooBar. This matches
    /// Parse, which ignores case.
    /// </summary>
    private static string Name<T>(T value) where T : struct, Enum
        => JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>
    /// IsDefined rejects numeric text such as "42", which Enum.TryParse would otherwise accept as
    /// an undefined value.
    /// </summary>
    private static T? Parse<T>(string? text) where T : struct, Enum
        => text is not null && Enum.TryParse(text, true, out T value) && Enum.IsDefined(value) ? value : null;

    /// <summary>
    /// Missing keys and non-string values both give null, which the Length patterns in the guards
    /// treat as absent.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Missing keys, non-numbers, fractions like 2.5 and values outside Int32 all read as 0.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v) ? v : 0;

    /// <summary>
    /// Non-finite results are mapped to 0 as well, so later arithmetic such as the dungeon DPS
    /// division stays finite.
    /// </summary>
    private static double Number(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out double v) && double.IsFinite(v) ? v : 0;

    /// <summary>
    /// A missing key or a non-array value gives an empty sequence. The returned elements remain
    /// tied to the JsonDocument, so they are valid only while Read's using scope is open.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Array
            ? [.. p.EnumerateArray().Where(item => item.ValueKind is JsonValueKind.Object or JsonValueKind.String)]
            : [];
}
