namespace BrineLio.Core.Market;

/// <summary>One page of a deal list — where the <paramref name="Number"/>-th
/// page begins and ends within <paramref name="Total"/> results.</summary>
/// <param name="Number">The page, one-based after clamping.</param>
/// <param name="Count">How many pages the results make — at least one, so an
/// empty list is still "page 1 of 1".</param>
/// <param name="Skip">How many results come before this page.</param>
/// <param name="Take">How many results this page holds.</param>
/// <param name="Total">Every result, across all pages.</param>
public readonly record struct ResultPage(
    int Number, int Count, int Skip, int Take, int Total)
{
    /// <summary>Whether there is a page before this one.</summary>
    public bool HasPrevious => Number > 1;

    /// <summary>Whether there is a page after this one.</summary>
    public bool HasNext => Number < Count;

    /// <summary>The named page of a list <paramref name="total"/> entries long,
    /// at <paramref name="size"/> entries a page, with <paramref name="requested"/>
    /// clamped onto the pages that exist — a stale link or an edited address
    /// lands on the nearest real page.</summary>
    /// <param name="total">Every result in the list; clamped at zero from below.</param>
    /// <param name="requested">The page, as asked for.</param>
    /// <param name="size">Results per page; must be positive.</param>
    public static ResultPage Of(int total, int requested, int size)
    {
        // A size of zero would divide by zero in the page count below.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        total = Math.Max(0, total);
        // Rounds up, so 21 results at 10 a page make 3 pages; zero results still make one.
        int count = Math.Max(1, (total + size - 1) / size);
        // A request of zero, a negative page or a page past the end lands on the first or last
        // real page.
        int number = Math.Clamp(requested, 1, count);
        int skip = (number - 1) * size;
        // Only the last page can be short: with 21 results at 10 a page, page 3 skips 20 and takes
        // 1.
        return new(number, count, skip, Math.Min(size, total - skip), total);
    }
}
