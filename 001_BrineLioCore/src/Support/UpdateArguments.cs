using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrineLio.Core.Support;

/// <summary>How the Core hands over to its own copy and how that copy reads the order back.</summary>
public static class UpdateArguments
{
    public const string Flag = "--apply-update";

    /// <summary>Returns the folder and the process to wait for, or <c>null</c> if the arguments are not an order.</summary>
    public static (string Folder, int Process)? TryParse(IReadOnlyList<string>? args)
    {
        // Exactly three arguments with the flag first; anything else, including null, is not an
        // update order.
        if (args is not { Count: 3 } || args[0] != Flag) return null;
        var (folder, pid) = (args[1], args[2]);
        // Rooted, never relative, and a positive process id.
        if (!Path.IsPathFullyQualified(folder) ||
            !int.TryParse(pid, NumberStyles.None, CultureInfo.InvariantCulture, out var process) ||
            process <= 0) return null;
        return (folder, process);
    }

    /// <summary>
    /// The order For builds is the one TryParse expects: flag, folder, process id in invariant
    /// digits.
    /// </summary>
    public static string[] For(string installDirectory, int processId) =>
        new[] { Flag, installDirectory, processId.ToString(CultureInfo.InvariantCulture) };
}
