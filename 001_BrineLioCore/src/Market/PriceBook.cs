namespace BrineLio.Core.Market;

/// <summary>The current price of every known item.</summary>
/// <param name="prices">The prices by item name.</param>
public sealed class PriceBook(IReadOnlyDictionary<string, MarketPrice> prices)
{
    /// <summary>Every priced item.</summary>
    public int Count => prices.Count;

    /// <summary>The current price of an item, or <see langword="null" />
    /// when the book holds none for it.</summary>
    public MarketPrice? Find(string uniqueName) => prices.GetValueOrDefault(uniqueName);

    /// <summary>A book with nothing in it.</summary>
    public static PriceBook Empty { get; } = new(new Dictionary<string, MarketPrice>());
}
