/*
 * Four letter grades numbered from S at zero to C at three.
 */
namespace BrineLio.Core.Dungeons;

public enum PerformanceGrade
{
    S = 0,
    A = 1,
    B = 2,
    C = 3
}
