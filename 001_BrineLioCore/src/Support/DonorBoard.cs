using System.Text.Json;

namespace BrineLio.Core.Support;

/// <summary>
/// One donor on the supporter board: a nickname cut to <see cref="DonorBoard.MaxNameLength"/> characters,
/// the donated amount, and the rank.
/// </summary>
public sealed record RankedDonor(int Rank, string Name, decimal Amount);

/// <summary>
/// The supporter-board payload. A missing, malformed, or empty board means
/// "nothing to show". Parsing is pure, and both lists are ranked canonically: descending
/// by amount, ties by name.
/// </summary>
public sealed record DonorBoard(string Currency, decimal? MonthlyGoal, decimal RaisedThisMonth,
    string? InGameName, string? InGameServer,
    IReadOnlyList<RankedDonor> Donors, IReadOnlyList<RankedDonor> SilverDonors)
{
    public static DonorBoard Empty { get; } = new("EUR", null, 0, null, null,
        Array.Empty<RankedDonor>(), Array.Empty<RankedDonor>());

    /// <summary>Nicknames are cut to this length.</summary>
    public const int MaxNameLength = 32;

    /// <summary>
    /// A board with only a goal and amount raised still counts as empty.
    /// </summary>
    public bool IsEmpty => Donors.Count == 0 && SilverDonors.Count == 0;

    /// <summary>The podium: top three gold, in rank order.</summary>
    public IReadOnlyList<RankedDonor> Podium => Donors.Take(3).ToList().AsReadOnly();

    /// <summary>Everyone beyond the podium, in rank order.</summary>
    public IReadOnlyList<RankedDonor> Others => Donors.Skip(3).ToList().AsReadOnly();

    /// <summary>Month progress in [0, 1]; 0 without a positive goal.</summary>
    public double GoalProgress => MonthlyGoal is > 0m
        ? (double)Math.Clamp(RaisedThisMonth / MonthlyGoal.Value, 0m, 1m)
        : 0d;

    /// <summary>
    /// Parses a captured board. Malformed JSON, or a root that is not an object, gives <see cref="Empty"/>.
    /// Names are trimmed and cut to <see cref="MaxNameLength"/>. Blank entries and entries with no positive amount are dropped.
    /// The rest are ranked canonically.
    /// </summary>
    public static DonorBoard Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Empty;
            // An inGame value that is not an object is treated as absent, leaving both name and
            // server null.
            var inGame = root.TryGetProperty("inGame", out var inGameElement) && inGameElement.ValueKind == JsonValueKind.Object
                ? inGameElement : (JsonElement?)null;
            return new DonorBoard(
                Text(root, "currency") ?? "EUR",
                Amount(root, "monthlyGoal"),
                Amount(root, "raisedThisMonth") ?? 0m,
                inGame is null ? null : Text(inGame.Value, "name"),
                inGame is null ? null : Text(inGame.Value, "server"),
                Ranked(root, "donors"),
                Ranked(root, "silverDonors"));
        }
        catch (JsonException) { return Empty; }
    }

    private static IReadOnlyList<RankedDonor> Ranked(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array)
            return Array.Empty<RankedDonor>();
        var entries = new List<(string Name, decimal Amount)>();
        foreach (var entry in list.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            // Names are trimmed first, so a name of only spaces counts as missing.
            if (Text(entry, "name") is not { } donorName) continue;
            // A number too large for decimal fails TryGetDecimal and drops the entry, just like
            // zero or a negative amount.
            if (Amount(entry, "amount") is not { } amount || amount <= 0) continue;
            // The cut counts UTF-16 units, so a name longer than 32 keeps only its first 32 units,
            // which can split a surrogate pair.
            entries.Add((donorName.Length <= MaxNameLength ? donorName : donorName[..MaxNameLength], amount));
        }
        // rank canonically by amount descending, ties by name
        // Ties compare names without regard to case, so "bob" and "Bob" with equal amounts keep
        // their input order. Ranks start at 1 and follow the sorted order, with no shared ranks
        // for ties.
        return entries.OrderByDescending(e => e.Amount)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select((e, i) => new RankedDonor(i + 1, e.Name, e.Amount)).ToList().AsReadOnly();
    }

    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
               && value.GetString()?.Trim() is { Length: > 0 } text ? text : null;
    }

    private static decimal? Amount(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var amount)
            ? amount : null;
    }
}
