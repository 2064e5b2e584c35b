/*
 * Exercises LauncherService and its installer against the local server: a prepare installs the
 * tools, writes the instance config and pack files and records a state that IsReadyAsync accepts;
 * low memory is raised; the diver-tools setting swaps the mod jar; play and account start the
 * engine with the expected arguments; a cancelled prepare leaves nothing ready; older game
 * versions get Java 21; and Normalize maps saved selections to catalog profiles.
 */
using System.IO.Compression;
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

[Collection("server")]
public sealed class ProfileTests
{
    /// <summary>
    /// Path of the chat mod jar in the game's mods folder, built from the profile's game version,
    /// so tests can compare its bytes.
    /// </summary>
    static string Jar(Storage storage, Profile profile) => Path.Combine(storage.Game(profile), "mods", "fabric-multichat-0.3.6+mc" + profile.GameVersion + ".jar");

    [Fact]
    public async Task PrepareInstallsTheToolsAndTheProfile()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        var profile = Catalog.Get("26.3-fluid");
        await service.PrepareAsync(profile, 4096, null, default);
        Assert.True(File.Exists(service.Tools.EnginePath));

        // instance.cfg must carry the display name, the requested memory, the profile's Java path
        // with forward slashes and the JVM arguments.
        var cfg = IniFile.Read(Path.Combine(storage.Instance(profile), "instance.cfg"));
        Assert.Equal("Calvitro · 26.3 · Fluidez Máxima", cfg["name"]);
        Assert.Equal("4096", cfg["MaxMemAlloc"]);
        Assert.Equal(service.Tools.JavaPathFor(profile)!.Replace('\\', '/'), cfg["JavaPath"]);
        Assert.Equal("--enable-native-access=ALL-UNNAMED -Xss8M", cfg["JvmArgs"]);
        Assert.Contains("\"0.19.5\"", File.ReadAllText(Path.Combine(storage.Instance(profile), "mmc-pack.json")));
        Assert.Equal("false", IniFile.Read(Path.Combine(storage.PrismRoot, "prismlauncher.cfg"))["AutomaticJavaDownload"]);
        // The installed jar must equal, byte for byte, the one under overrides/mods in the
        // profile's pack archive.
        using (var pack = new ZipArchive(new MemoryStream(Assets.Pack(profile))))
        using (var jar = pack.GetEntry("overrides/mods/fabric-multichat-0.3.6+mc26.3.jar")!.Open())
        using (var expected = new MemoryStream()) { jar.CopyTo(expected); Assert.Equal(expected.ToArray(), File.ReadAllBytes(Jar(storage, profile))); }
        // Files listed in the pack index come from the local server on port 47321; the copy in
        // mods must match what that server serves.
        using (var http = new HttpClient())
            Assert.Equal(await http.GetByteArrayAsync("http://localhost:47321/mods/placeholder-mod.jar"), File.ReadAllBytes(Path.Combine(storage.Game(profile), "mods", "placeholder-mod.jar")));
        // The saved state records the pack version and a SHA-256 per managed file, and
        // IsReadyAsync then reports true.
        var state = service.Installer.ReadState(profile)!;
        Assert.Equal("0.2.45-mc26.3-fluid", state.VersionId);
        Assert.Contains("mods/placeholder-mod.jar", state.ManagedSha256.Keys);
        Assert.True(await service.Installer.IsReadyAsync(profile, default));
    }

    [Fact]
    public async Task PrepareRaisesMemoryToTheMinimum()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        await service.PrepareAsync(Catalog.Get("26.3-fluid"), 1024, null, default);
        Assert.Equal("2048", IniFile.Read(Path.Combine(storage.Instance(Catalog.Get("26.3-fluid")), "instance.cfg"))["MaxMemAlloc"]);
    }

    [Fact]
    public async Task DiverToolsOffInstallsTheChatOnlyJarUntilToggledBack()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        var profile = Catalog.Get("26.1-fluid");
        var settings = storage.ReadSettings();
        // The choice is written straight to the settings file that PrepareAsync reads, so the
        // chat-only jar is installed and the profile still counts as ready.
        settings.DiverToolsEnabled[profile.Id] = false;
        JsonFiles.Write(storage.SettingsPath, settings);
        await service.PrepareAsync(profile, 4096, null, default);
        Assert.Equal(Assets.ChatOnly(profile), File.ReadAllBytes(Jar(storage, profile)));
        Assert.True(await service.Installer.IsReadyAsync(profile, default));

        settings.DiverToolsEnabled[profile.Id] = true;
        JsonFiles.Write(storage.SettingsPath, settings);
        // Flipping the setting back makes IsReadyAsync report false before any prepare, so
        // readiness depends on the current setting as well as the files; the next prepare swaps in
        // the full jar.
        Assert.False(await service.Installer.IsReadyAsync(profile, default));
        await service.PrepareAsync(profile, 4096, null, default);
        Assert.NotEqual(Assets.ChatOnly(profile), File.ReadAllBytes(Jar(storage, profile)));
        Assert.True(await service.Installer.IsReadyAsync(profile, default));
    }

    /// <summary>
    /// Installs the tools, runs start, then waits up to about ten seconds in 100 ms steps for the
    /// engine to write launches.txt and returns its trimmed text; if the file never appears, the
    /// read throws.
    /// </summary>
    static async Task<string> EngineLaunches(LauncherService service, Func<Task> start)
    {
        var engine = (await service.Tools.EnsureAsync(Catalog.Get("26.3-fluid"), null, default)).Engine;
        // The archive carries no Unix mode bits, so the extracted stand-in is marked executable
        // here; Windows needs no such step.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(engine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await start();
        var launches = Path.Combine(service.Storage.PrismRoot, "launches.txt");
        for (var i = 0; i < 100 && !File.Exists(launches); i++) await Task.Delay(100);
        return File.ReadAllText(launches).Trim();
    }

    [Fact]
    public async Task PlayPreparesAndLaunchesTheInstance()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        var profile = Catalog.Get("26.3-fluid");
        // Play passes the data folder and an instance name built from the profile id.
        Assert.Equal("--dir " + storage.PrismRoot + " --launch fabricmultichat-26.3-fluid", await EngineLaunches(service, () => service.PlayAsync(profile, 4096, null, default)));
        Assert.True(await service.Installer.IsReadyAsync(profile, default));
    }

    [Fact]
    public async Task AccountOpensTheEngineWithoutAnInstance()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        // Opening the account starts the engine with only the data folder and no --launch.
        Assert.Equal("--dir " + storage.PrismRoot, await EngineLaunches(service, () => service.OpenAccountAsync(Catalog.Get("26.3-fluid"), 4096, null, default)));
    }

    [Fact]
    public async Task CancelledPrepareLeavesTheProfileNotReady()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        var profile = Catalog.Get("26.3-fluid");
        // An already cancelled token stops the prepare, and whatever it left must not count as
        // ready.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.PrepareAsync(profile, 4096, null, new CancellationToken(true)));
        Assert.False(await service.Installer.IsReadyAsync(profile, default));
    }

    [Fact]
    public async Task OlderGameVersionsUseJava21()
    {
        var storage = StandInServer.NewStorage();
        using var service = new LauncherService(storage);
        var profile = Catalog.Get("1.21.4-fluid");
        await service.PrepareAsync(profile, 4096, null, default);
        var cfg = IniFile.Read(Path.Combine(storage.Instance(profile), "instance.cfg"));
        // Unlike the 26.3 profile, which gets the java-25 tree in ToolchainTests, the 1.21.4
        // profile points at java-21.
        Assert.Equal(Path.Combine(storage.Root, "tools", "java-21", "bin", "javaw.exe").Replace('\\', '/'), cfg["JavaPath"]);
        Assert.Equal("21", cfg["JavaVersion"]);
    }

    [Fact]
    public void NormalizeMapsOldSelectionsToCatalogProfiles()
    {
        var storage = StandInServer.NewStorage();
        // A bare version id from older settings gains the -fluid suffix.
        var settings = new UserSettings { SelectedProfile = "26.1" };
        ProfilePreferences.Normalize(storage, settings);
        Assert.Equal("26.1-fluid", settings.SelectedProfile);
        // With a ray-tracing profile stored, the selection becomes whatever RayTracingInstance
        // names, even when the stored id is itself a catalog id.
        foreach (var (stored, instance) in new[] { ("26.3-dx12", "26.3-rtx"), ("26.3-rtx", "26.3-clean-rtx") })
        {
            settings = new UserSettings { SelectedProfile = stored, RayTracingInstance = instance };
            ProfilePreferences.Normalize(storage, settings);
            Assert.Equal(instance, settings.SelectedProfile);
        }
    }
}
