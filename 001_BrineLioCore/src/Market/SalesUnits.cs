namespace BrineLio.Core.Market;

/// <summary>The units a sales volume is stated in, and what each unit is in days.</summary>
public static class SalesUnits
{
    /// <summary>Days in this unit of sales volume.</summary>
    public static int Days(this SalesUnit unit) => unit switch
    {
        SalesUnit.Week => 7,
        SalesUnit.Month => 30,
        _ => 1,
    };
}
