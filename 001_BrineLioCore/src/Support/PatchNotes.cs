using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BrineLio.Core.Support;

/// <summary>What is new in each released version, read from the embedded patchnotes.json.</summary>
public static class PatchNotes
{
    /// <summary>
    /// Loaded and parsed once, on the first call to For(string), so the embedded resource is read
    /// at most once per process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Entry>> Entries = new(Load);

    /// <summary>Each released version with the lines of the user's language, the English one falling back,
    /// then the French. The most recent first.</summary>
    public static IReadOnlyList<PatchNoteVersion> For(string languageCode)
    {
        return For(Entries.Value, languageCode);
    }

    // Split from For(string) so the language fallback can be checked against a known entry list.
    public static IReadOnlyList<PatchNoteVersion> For(IReadOnlyList<Entry> entries, string languageCode)
    {
        return entries.Select(e => new PatchNoteVersion(e.Version, e.Date, Pick(e.Notes, languageCode))).ToArray();
    }

    /// <summary>Whether to show the notes: never on the first launch, otherwise when no version was seen yet
    /// or the current one is newer than the last one seen.</summary>
    public static bool ShowAfterUpdate(bool firstLaunch, Version? lastSeen, Version current)
    {
        // With a null lastSeen the notes show on any non-first launch, even when current is
        // unchanged.
        return !firstLaunch && (lastSeen == null || Normalize(current) > Normalize(lastSeen));
    }

    // Versions compare as four numbers: Version.Parse("1.3.3") has no revision while Assembly.Version is 1.3.3.0.
    private static Version Normalize(Version v)
    {
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    /// <summary>The document's versions, the most recent first. Entries without a valid version, date or
    /// notes object are skipped. Malformed, the list is empty.</summary>
    public static IReadOnlyList<Entry> Parse(string json)
    {
        var entries = new List<Entry>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("versions", out var versions) ||
                versions.ValueKind != JsonValueKind.Array) return entries.ToArray();
            foreach (var v in versions.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Object) continue;
                if (!v.TryGetProperty("version", out var verEl) || verEl.ValueKind != JsonValueKind.String ||
                    !Version.TryParse(verEl.GetString(), out var version)) continue;
                if (!v.TryGetProperty("date", out var dateEl) || dateEl.ValueKind != JsonValueKind.String ||
                    !DateOnly.TryParseExact(dateEl.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var date)) continue;
                if (!v.TryGetProperty("notes", out var notesEl) || notesEl.ValueKind != JsonValueKind.Object) continue;
                // Case-insensitive keys, so "EN" and "en" in the file both answer a lookup for
                // "en"; a later duplicate key overwrites an earlier one.
                var notes = new Dictionary<string, IReadOnlyList<string>>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var p in notesEl.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        notes[p.Name] = p.Value.EnumerateArray()
                            .Where(n => n.ValueKind == JsonValueKind.String)
                            .Select(n => n.GetString())
                            .Where(n => n.Length > 0).ToArray();
                entries.Add(new Entry(version, date, notes));
            }
        }
        catch (JsonException)
        {
            // Any malformed document discards even the entries already read, rather than returning
            // a partial list.
            return Array.Empty<Entry>();
        }
        return entries.OrderByDescending(e => Normalize(e.Version)).ToArray();
    }

    private static IReadOnlyList<string> Pick(IReadOnlyDictionary<string, IReadOnlyList<string>> notes, string languageCode)
    {
        // The user's language first, then English, then French; a language present with no
        // non-empty lines falls through to the next one.
        foreach (var code in new[] { languageCode, "en", "fr" })
            if (notes.TryGetValue(code, out var lines) && lines.Count > 0) return lines;
        // No usable language yields an empty list, never null, so the version still appears with
        // no lines.
        return Array.Empty<string>();
    }

    private static IReadOnlyList<Entry> Load()
    {
        using var stream = typeof(PatchNotes).Assembly.GetManifestResourceStream("BrineLio.Core.Support.patchnotes.json");
        // A missing resource gives an empty list instead of throwing.
        return stream == null ? Array.Empty<Entry>() : Parse(new StreamReader(stream).ReadToEnd());
    }

    public sealed record Entry(Version Version, DateOnly Date, IReadOnlyDictionary<string, IReadOnlyList<string>> Notes);
}
