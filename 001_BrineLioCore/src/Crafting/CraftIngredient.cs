namespace BrineLio.Core.Crafting;

/// <summary>One input of a craft, with the price it is valued at.</summary>
public sealed record CraftIngredient(
	string UniqueName,
	int Count,
	bool Returned,
	double UnitPrice,
	DateTimeOffset Date,
	string City = "",
	bool Approximate = false)
{
	/// <summary>What this ingredient contributes at its stated unit and count.</summary>
	public double Total => Count * UnitPrice;
}
