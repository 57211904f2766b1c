namespace BrineLio.Core.Support;

/// <summary>
/// One published version and its user-facing notes.
/// </summary>
public sealed record PatchNoteVersion(Version Version, DateOnly Date, IReadOnlyList<string> Notes);
