/*
 * Two gathering overlay modes; ByKind is the zero default.
 */
namespace BrineLio.Core.Settings;

public enum GatheringOverlayMode
{
    ByKind = 0,
    TopResources = 1
}
