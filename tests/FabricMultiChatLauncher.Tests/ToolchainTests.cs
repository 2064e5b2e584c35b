/*
 * Tests the tool installer and the download cache: tools land in fixed folders, a second ensure
 * reuses them, a changed file is backed up and replaced, and downloads are refused on a wrong
 * hash, size or address but served from a verified cached copy.
 */
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

[Collection("server")]
public sealed class ToolchainTests
{
    [Fact]
    public async Task EnsureInstallsReusesAndRepairsTheTools()
    {
        var storage = StandInServer.NewStorage();
        using var downloads = new Downloads(storage.Cache, null);
        var tools = new Toolchain(storage, downloads);
        var installed = await tools.EnsureAsync(Catalog.Get("26.3-fluid"), null, default);
        Assert.Equal(Path.Combine(storage.Root, "tools", "prismlauncher", "prismlauncher.exe"), installed.Engine);
        Assert.Equal(Path.Combine(storage.Root, "tools", "java-25", "bin", "javaw.exe"), installed.Java);
        Assert.Equal(installed.Engine, tools.EnginePath);

        // The unchanged write time of the java tree's state file shows the second ensure reused
        // the install instead of rewriting it, and no backups folder exists yet.
        var state = Path.Combine(storage.Root, "tools", "java-25", ".installed.json");
        var written = File.GetLastWriteTimeUtc(state);
        Assert.Equal(installed, await tools.EnsureAsync(Catalog.Get("26.3-fluid"), null, default));
        Assert.Equal(written, File.GetLastWriteTimeUtc(state));
        Assert.False(Directory.Exists(Path.Combine(storage.Root, "backups")));

        // Appending to javaw.exe breaks the recorded content; the next ensure moves the old tree
        // into backups/tools under a java-25- name and installs a fresh copy.
        await File.AppendAllTextAsync(installed.Java, "changed");
        await tools.EnsureAsync(Catalog.Get("26.3-fluid"), null, default);
        Assert.DoesNotContain("changed", await File.ReadAllTextAsync(installed.Java));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(storage.Root, "backups", "tools")));
        Assert.StartsWith("java-25-", Path.GetFileName(backup));
        Assert.EndsWith("changed", await File.ReadAllTextAsync(Path.Combine(backup, "bin", "javaw.exe")));
    }

    [Fact]
    public async Task DownloadsRefuseWhatDoesNotMatchAndReuseVerifiedCopies()
    {
        var storage = StandInServer.NewStorage();
        using var downloads = new Downloads(storage.Cache, null);
        var engine = Assets.Tools.Engine.Download;
        // Each bad variant throws and leaves no file in the cache, whether the hash, the size or
        // the address is wrong.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.GetAsync(engine with { Hash = new string('0', 64) }, null, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.GetAsync(engine with { Size = engine.Size - 1 }, null, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.GetAsync(engine with { Url = "" }, null, default));
        Assert.Empty(Directory.GetFiles(storage.Cache));

        List<double> reported = [];
        // Progress is reported as a fraction, starting at 0 and ending at 1.
        var path = await downloads.GetAsync(engine, new InlineProgress<double>(reported.Add), default);
        Assert.Equal(Path.Combine(storage.Cache, "prismlauncher-standin.zip"), path);
        Assert.Equal([0d, 1d], [reported[0], reported[^1]]);
        // Nothing listens at this address: only the verified copy in the cache can answer.
        var offline = engine with { Url = "http://localhost:9/tools/prismlauncher-standin.zip", Hash = engine.Hash.ToUpperInvariant() };
        Assert.Equal(path, await downloads.GetAsync(offline, null, default));
    }
}
