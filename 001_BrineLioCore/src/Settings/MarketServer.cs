/*
 * Three market servers, Europe being the zero default.
 */
namespace BrineLio.Core.Settings;

public enum MarketServer
{
    Europe = 0,
    Americas = 1,
    Asia = 2
}
