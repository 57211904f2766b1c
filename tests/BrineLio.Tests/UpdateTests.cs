/*
 * Checks the update check: parsing the update JSON into UpdateInfo with its link, digest, size and
 * version rules, the argument array passed to the updater process and read back, and listing a
 * legacy install's top-level files from a deps.json manifest. The Parse helper builds a valid
 * document and each case swaps one field, so a failure points at that field alone.
 */
using BrineLio.Core.Support;

namespace BrineLio.Tests;

public class UpdateTests
{
    static readonly Uri Source = new("https://updates.example.org/app/update.json");
    /// <summary>
    /// Sixty-four uppercase hex characters; the parsed result expects them lowercased.
    /// </summary>
    static readonly string Digest = new('A', 64);

    /// <summary>
    /// url, archive and size are inserted as raw JSON so a case can pass null, a number or a quoted
    /// string; version and sha are always quoted.
    /// </summary>
    static UpdateInfo? Parse(string version = "1.4.0", string url = "\"download\"", string archive = "\"builds/app.zip\"", string? sha = null, string size = "1234") =>
        UpdateInfo.Parse($$"""{"version":"{{version}}","url":{{url}},"archive":{{archive}},"sha256":"{{sha ?? Digest}}","size":{{size}}}""", Source);

    [Fact]
    public void The_update_file_announces_a_version_and_an_installable_archive()
    {
        var info = Parse()!;
        // Relative links resolve against the update file's address, so "download" becomes a
        // sibling of update.json.
        Assert.Equal(new UpdateInfo(new(1, 4, 0), new("https://updates.example.org/app/download"), new("https://updates.example.org/app/builds/app.zip"),
            new string('a', 64), 1234), info);
        Assert.True(info.CanInstall);
        Assert.True(info.IsNewerThan(new(1, 3, 9, 0)));
        Assert.False(info.IsNewerThan(new(1, 4, 0, 0)));
        Assert.False(Parse("1.4.0.0")!.IsNewerThan(new(1, 4, 0)));
    }

    [Fact]
    public void Links_must_be_https_the_archive_on_the_same_host_and_digest_and_size_well_formed()
    {
        // A bad field only nulls that field; the document itself still parses, as the non-null
        // result shows.
        Assert.Null(Parse(url: "\"http://updates.example.org/download\"")!.DownloadUrl);
        Assert.Null(Parse(archive: "\"https://elsewhere.example.org/app.zip\"")!.Archive);
        Assert.NotNull(Parse(archive: "\"https://updates.example.org/other/app.zip\"")!.Archive);
        Assert.False(Parse(archive: "null")!.CanInstall);
        var badDigest = Parse(sha: new string('g', 64))!;
        // A digest with non-hex characters is dropped and blocks installing.
        Assert.Equal((null, false), (badDigest.Sha256, badDigest.CanInstall));
        Assert.Null(Parse(sha: new string('a', 63))!.Sha256);
        // Size must be a positive whole JSON number; zero, negatives, fractions and quoted numbers
        // are all rejected.
        Assert.All(["0", "-5", "1.5", "\"9\""], size => Assert.Null(Parse(size: size)!.Size));
        // Unlike the other fields, a bad version rejects the whole document, and a single-part "1"
        // counts as bad.
        Assert.All(["x", "", "1"], version => Assert.Null(Parse(version)));
        Assert.Null(UpdateInfo.Parse("{", Source));
        Assert.Null(UpdateInfo.Parse("[]", Source));
    }

    [Fact]
    public void The_hand_over_order_reads_back_and_rejects_anything_else()
    {
        var folder = Path.GetFullPath("app");
        string[] order = UpdateArguments.For(folder, 42);
        Assert.Equal([UpdateArguments.Flag, folder, "42"], order);
        Assert.Equal((folder, 42), UpdateArguments.TryParse(order));

        Assert.Null(UpdateArguments.TryParse(null));
        Assert.Null(UpdateArguments.TryParse([UpdateArguments.Flag, folder]));
        Assert.Null(UpdateArguments.TryParse(["--other", folder, "42"]));
        // A relative folder is refused, so only a full path round-trips.
        Assert.Null(UpdateArguments.TryParse([UpdateArguments.Flag, "app", "42"]));
        // The process id must be a plain positive integer; a leading plus sign is refused too.
        Assert.All(["0", "-3", "+3", "x"], pid => Assert.Null(UpdateArguments.TryParse([UpdateArguments.Flag, folder, pid])));
    }

    [Fact]
    public void A_legacy_install_lists_its_top_level_files_from_the_manifest()
    {
        const string deps = """
            {"targets":{"net8.0":{
              "BrineLio/1.0":{"runtime":{"BrineLio.dll":{},"BrineLio.exe":{}}},
              "Lib/2.0":{"runtime":{"lib/net8.0/Lib.dll":{},"lib/net8.0/lib.DLL":{}},"native":{"runtimes/win-x64/native/pcap.dll":{},"lib/..":{},"lib/":{}}},
              "Odd/1.0":[]}}}
            """;
        // The result keeps runtime and native asset names with their folders stripped, merges
        // Lib.dll and lib.DLL as one, drops the "lib/.." and "lib/" entries and the array-valued
        // Odd package, leaves out BrineLio.exe, and adds deps.json, runtimeconfig.json, the pdb
        // and createdump.exe, which the manifest does not list.
        string[] expected = ["BrineLio.deps.json", "BrineLio.runtimeconfig.json", "BrineLio.dll", "BrineLio.pdb", "createdump.exe", "Lib.dll", "pcap.dll"];
        Assert.Equal(expected.Order(), LegacyInstall.TopLevelFiles(deps).Order());
        // A manifest without targets, or text that is not JSON, gives no files.
        Assert.Empty(LegacyInstall.TopLevelFiles("{}"));
        Assert.Empty(LegacyInstall.TopLevelFiles("not json"));
    }
}
