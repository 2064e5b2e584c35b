/*
 * Covers the launcher's guard rails: paths that must stay under their root, extraction that stops
 * on a duplicate entry, damaged settings that fall back to defaults, installation state and packs
 * refused when they don't belong, files the client does not support, and engine configs that keep
 * user values. Zip builds small archives in memory so each case is fed exactly the entries it
 * needs.
 */
using System.IO.Compression;
using System.Text;
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

[Collection("server")]
public sealed class RulesTests
{
    /// <summary>
    /// Builds a zip in memory from name and text pairs; leaveOpen keeps the buffer usable, and the
    /// archive is disposed before ToArray so its central directory is written.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return buffer.ToArray();
    }

    [Fact]
    public void PathsStayInsideTheirFolder()
    {
        var root = StandInServer.NewStorage().Root;
        // Backslashes are accepted and turned into the platform separator.
        Assert.Equal(Path.Combine(root, "mods", "a.jar"), SafePaths.Under(root, "mods\\a.jar"));
        // Each of these either leaves the root or names nothing under it, and each throws.
        foreach (var bad in new[] { "../a.jar", "mods/../../a.jar", "/etc/passwd", "C:/a.jar", "" })
            Assert.Throws<InvalidDataException>(() => SafePaths.Under(root, bad));

        var archive = Path.Combine(root, "bad.zip");
        // Two entries share a name: extraction writes the first, then throws IOException on the
        // second instead of overwriting it, leaving the first file in place.
        File.WriteAllBytes(archive, Zip(("a.txt", "1"), ("a.txt", "2")));
        Assert.Throws<IOException>(() => SafePaths.Extract(archive, Path.Combine(root, "out"), default));
        Assert.Equal("1", File.ReadAllText(Path.Combine(root, "out", "a.txt")));
    }

    [Fact]
    public void DamagedSettingsAreKeptAsideAndDefaultsReturned()
    {
        var storage = StandInServer.NewStorage();
        // Unparseable settings are renamed aside with an invalid- suffix, keeping their text, and
        // ReadSettings returns defaults instead of throwing.
        File.WriteAllText(storage.SettingsPath, "{ not json");
        var settings = storage.ReadSettings();
        Assert.Equal(Catalog.DefaultProfile, settings.SelectedProfile);
        Assert.Equal("{ not json", File.ReadAllText(Assert.Single(Directory.GetFiles(storage.Root, "launcher.json.invalid-*"))));
        // Storage refuses a filesystem root as its data folder.
        Assert.Throws<ArgumentException>(() => new Storage(Path.GetPathRoot(storage.Root)!));
    }

    [Fact]
    public async Task InstallReplacesADamagedStateAndRefusesPacksThatLeaveTheGameFolder()
    {
        var storage = StandInServer.NewStorage();
        var profile = Catalog.Get("26.3-fluid");
        using var downloads = new Downloads(storage.Cache, null);
        var installer = new ProfileInstaller(storage, downloads);
        Directory.CreateDirectory(Path.GetDirectoryName(storage.StatePath(profile))!);
        // A state file naming another profile is refused on read; a later install moves it into
        // backups as installation-state.invalid.json and writes a fresh state.
        File.WriteAllText(storage.StatePath(profile), "{\"ProfileId\":\"26.1-fluid\"}");
        Assert.Throws<InvalidDataException>(() => installer.ReadState(profile));

        await installer.InstallAsync(profile, Assets.Pack(profile), "C:\\Java\\bin\\javaw.exe", 4096, null, default);
        Assert.Equal(profile.Id, installer.ReadState(profile)!.ProfileId);
        Assert.Single(Directory.GetFiles(Path.Combine(storage.Root, "backups", profile.Id), "installation-state.invalid.json", SearchOption.AllDirectories));
        // Backslashes in the Java path are written as forward slashes.
        Assert.Equal("C:/Java/bin/javaw.exe", IniFile.Read(Path.Combine(storage.Instance(profile), "instance.cfg"))["JavaPath"]);

        var index = "{\"formatVersion\":1,\"versionId\":\"x\",\"dependencies\":{\"minecraft\":\"26.3\",\"fabric-loader\":\"0.19.5\"},\"files\":[]}";
        // The escaping entry follows a valid one, yet mods/new.jar is absent afterwards, so no
        // entry of a refused pack is left behind.
        var escaping = Zip(("modrinth.index.json", index), ("overrides/mods/new.jar", "new"), ("overrides/../../outside.txt", "x"));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(profile, escaping, "java", 4096, null, default));
        Assert.False(File.Exists(Path.Combine(storage.Game(profile), "mods", "new.jar")));
        // A pack whose index names a game version other than the profile's is refused too.
        var otherVersion = Zip(("modrinth.index.json", index.Replace("26.3", "26.1")));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(profile, otherVersion, "java", 4096, null, default));
    }

    [Fact]
    public async Task InstallSkipsFilesThatTheClientDoesNotSupport()
    {
        var storage = StandInServer.NewStorage();
        var profile = Catalog.Get("26.3-fluid");
        using var downloads = new Downloads(storage.Cache, null);
        var installer = new ProfileInstaller(storage, downloads);
        using var pack = new ZipArchive(new MemoryStream(Assets.Pack(profile)));
        using var reader = new StreamReader(pack.GetEntry("modrinth.index.json")!.Open());
        // With every client entry unsupported nothing is downloaded: the cache folder is never
        // created and only the override jar is managed.
        var index = reader.ReadToEnd().Replace("\"client\": \"required\"", "\"client\": \"unsupported\"");
        await installer.InstallAsync(profile, Zip(("modrinth.index.json", index), ("overrides/mods/own.jar", "own")), "java", 4096, null, default);
        Assert.False(Directory.Exists(storage.Cache));
        Assert.False(File.Exists(Path.Combine(storage.Game(profile), "mods", "placeholder-mod.jar")));
        Assert.Equal(["mods/own.jar"], installer.ReadState(profile)!.ManagedSha256.Keys);
    }

    [Fact]
    public void EngineConfigKeepsWhatTheUserSet()
    {
        var storage = StandInServer.NewStorage();
        var profile = Catalog.Get("1.21.4-fluid");
        Directory.CreateDirectory(storage.Instance(profile));
        // The global config already holds user keys and an Accounts section; writing must change
        // only its own keys and keep the rest, that section included, at the end of the file.
        File.WriteAllText(Path.Combine(storage.PrismRoot, "prismlauncher.cfg"), "[General]\nLanguage=en\nAutomaticJavaDownload=true\n[Accounts]\nactive=me\n", Encoding.UTF8);
        File.WriteAllText(Path.Combine(storage.Instance(profile), "instance.cfg"), "name=Mi perfil\n");
        PrismConfig.WriteGlobal(storage, "java", profile);
        // A request of 32000 is stored as 16384, while the user's name line survives.
        PrismConfig.WriteInstance(storage, profile, "java", 32000);
        var global = IniFile.Read(Path.Combine(storage.PrismRoot, "prismlauncher.cfg"));
        Assert.Equal(("en", "false", "21"), (global["Language"], global["AutomaticJavaDownload"], global["JavaVersion"]));
        Assert.EndsWith("[Accounts]\nactive=me\n", File.ReadAllText(Path.Combine(storage.PrismRoot, "prismlauncher.cfg")));
        var instance = IniFile.Read(Path.Combine(storage.Instance(profile), "instance.cfg"));
        Assert.Equal(("Mi perfil", "16384", "--enable-native-access=ALL-UNNAMED"), (instance["name"], instance["MaxMemAlloc"], instance["JvmArgs"]));
    }
}
