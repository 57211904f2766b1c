using System;
using System.Linq;
using System.Text.Json;

namespace BrineLio.Core.Support;

/// <summary>What the update file announces: a version, a download page and, optionally, an archive
/// with its SHA-256 digest and size.</summary>
public sealed record UpdateInfo(Version Version, Uri DownloadUrl, Uri? Archive = null, string? Sha256 = null, long? Size = null)
{
    public Version Version { get; init; } = Version;
    public Uri DownloadUrl { get; init; } = DownloadUrl;
    /// <summary>The build archive, if the file announces one on its own host; null otherwise.</summary>
    public Uri? Archive { get; init; } = Archive;
    /// <summary>Lower case hexadecimal.</summary>
    public string? Sha256 { get; init; } = Sha256;
    public long? Size { get; init; } = Size;

    /// <summary>Whether both the archive and its digest are known.</summary>
    public bool CanInstall => Archive != null && Sha256 != null;

    /// <summary>Reads the update file. Malformed or without a version, it is nothing.</summary>
    public static UpdateInfo? Parse(string json, Uri source)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var ver) ||
                ver.ValueKind != JsonValueKind.String ||
                !Version.TryParse(ver.GetString(), out var version)) return null;

            // The archive is only kept when it is on the same host as the file itself.
            var archive = Link(root, "archive", source);
            // A relative archive path resolves against the source and so always keeps its host; an
            // absolute one on another host is dropped.
            archive = archive is { Host: var host } && host == source.Host ? archive : null;

            // Any case is accepted for the digest but stored lower case, so comparisons against a
            // computed lower-case hex digest match.
            var digest = root.TryGetProperty("sha256", out var hash) &&
                         hash.ValueKind == JsonValueKind.String &&
                         IsSha256(hash.GetString())
                ? hash.GetString()!.ToLowerInvariant() : null;

            // Zero, negative or non-integer sizes are treated as unknown.
            long? size = root.TryGetProperty("size", out var bytes) && bytes.ValueKind == JsonValueKind.Number &&
                         bytes.TryGetInt64(out var n) && n > 0 ? n : null;

            // DownloadUrl may be null here when "url" is missing, not https or unresolvable,
            // although the record declares it non-nullable.
            return new UpdateInfo(version, Link(root, "url", source), archive, digest, size);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Compared on four elements, because Version.Parse("1.3.3") has no revision and Assembly.Version is 1.3.3.0.</summary>
    public bool IsNewerThan(Version current) => Normalize(Version) > Normalize(current);

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>The link, resolved against the file's address and required to use https.</summary>
    private static Uri? Link(JsonElement root, string name, Uri source)
    {
        // Resolving against the source lets the file use relative links; a non-https result,
        // including an http absolute link, gives null.
        return root.TryGetProperty(name, out var el) &&
               el.ValueKind == JsonValueKind.String &&
               Uri.TryCreate(source, el.GetString(), out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;
    }

    /// <summary>
    /// Exactly 64 hexadecimal characters, the length of a SHA-256 digest in hex.
    /// </summary>
    private static bool IsSha256(string? text) =>
        text is { Length: 64 } && text.All(Uri.IsHexDigit);
}
