/*
 * Parses deps.json text and collects the bare file names its targets list as runtime or native
 * assets, together with a fixed set of the application's own files. Text that is not valid JSON,
 * or that has no targets object, gives an empty list rather than just the fixed names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrineLio.Core.Support;

/// <summary>The files an earlier installation put at the top of the application folder, read from its deps.json.</summary>
public static class LegacyInstall
{
    // Besides the files the manifest lists: the manifest itself, the application's own files and createdump.exe.
    public const string DepsFile = "BrineLio.deps.json";

    public static IReadOnlyList<string> TopLevelFiles(string depsJson)
    {
        // Case-insensitive, so names differing only in case are counted once.
        var files = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            DepsFile, "BrineLio.runtimeconfig.json", "BrineLio.dll", "BrineLio.pdb", "createdump.exe",
        };
        try
        {
            using var doc = JsonDocument.Parse(depsJson);
            if (!doc.RootElement.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Object)
                return Array.Empty<string>();
            foreach (var t in targets.EnumerateObject().Where(t => t.Value.ValueKind == JsonValueKind.Object))
            foreach (var l in t.Value.EnumerateObject().Where(l => l.Value.ValueKind == JsonValueKind.Object))
                foreach (var side in new[] { "runtime", "native" })
                    if (l.Value.TryGetProperty(side, out var slot) && slot.ValueKind == JsonValueKind.Object)
                        foreach (var p in slot.EnumerateObject())
                        {
                            // Keeps the part after the last slash: "lib/net8.0/Foo.dll" gives
                            // "Foo.dll"; with no slash, -1 + 1 = 0 keeps the whole name.
                            var file = p.Name[(p.Name.LastIndexOf('/') + 1)..];
                            // Only plain single names are kept; empty names, names with invalid
                            // characters, "." and ".." are skipped.
                            if (file.Length > 0 && file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && file != "." && file != "..")
                                files.Add(file);
                        }
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
        // Removed even when the manifest lists it.
        files.Remove("BrineLio.exe");
        return files.ToArray();
    }
}
