/*
 * Two grade references, Personal being the zero default.
 */
namespace BrineLio.Core.Performance;

public enum GradeReference
{
    Personal = 0,
    Group = 1
}
