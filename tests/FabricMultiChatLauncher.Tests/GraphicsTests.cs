/*
 * Checks that graphics choices applied through the launcher service land in the game files and
 * that GraphicsSettings.Read gives them back: plain options, ray-tracing visuals, the texture-pack
 * tier across a later prepare, refused settings that leave files as they were, and the upscaler
 * report built from what the renderer wrote. Each test first prepares a catalog profile in fresh
 * storage, so the files it edits already exist.
 */
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

[Collection("server")]
public sealed class GraphicsTests
{
    /// <summary>
    /// Prepares a catalog profile with 4096 of memory in new storage and returns it with the
    /// service; the caller disposes the service.
    /// </summary>
    static async Task<(LauncherService Service, Profile Profile)> Prepared(string id)
    {
        var service = new LauncherService(StandInServer.NewStorage());
        await service.PrepareAsync(Catalog.Get(id), 4096, null, default);
        return (service, Catalog.Get(id));
    }

    static string Game(LauncherService service, Profile profile, string relative) => Path.Combine(service.Storage.Game(profile), relative);

    // What the graphics window collects for a profile without ray tracing: what it lacks is off.
    static readonly GraphicsPreferences Plain = new() { SelectiveRayTracing = false, RenderDistance = 12, SimulationDistance = 8, MaxFps = 240, BackgroundFps = 30, Vsync = true };

    [Fact]
    public async Task ApplyWritesTheGameFilesAndReadGivesThemBack()
    {
        var (service, profile) = await Prepared("26.3-fluid");
        using var _ = service;
        var backup = service.ApplyGraphics(profile, Plain);
        // ApplyGraphics returns the backup path, which sits under backups/graphics and the profile
        // id in the storage root.
        Assert.StartsWith(Path.Combine(service.Storage.Root, "backups", "graphics", "26.3-fluid"), backup);
        var options = File.ReadAllText(Game(service, profile, "options.txt"));
        Assert.Contains("renderDistance:12\n", options);
        Assert.Contains("maxFps:240\n", options);
        // Besides the chosen values, the written options also carry the custom graphics preset.
        Assert.Contains("graphicsPreset:\"custom\"\n", options);
        Assert.Contains("\"backgroundFps\": 30", File.ReadAllText(Game(service, profile, "config/fabricmultichat.json")));
        var read = GraphicsSettings.Read(service.Storage, profile);
        Assert.Equal((12, 8, 240, 30, true), (read.RenderDistance, read.SimulationDistance, read.MaxFps, read.BackgroundFps, read.Vsync));
    }

    [Fact]
    public async Task RayTracingVisualsAreReadBack()
    {
        var (service, profile) = await Prepared("26.3-rtx");
        using var _ = service;
        // Starts from the quality1440 preset over the current settings and overrides a few fields,
        // so the read-back must return both the preset name and each override.
        var chosen = RtVisuals.Preset(GraphicsSettings.Read(service.Storage, profile), "quality1440") with
        {
            PathTracing = true, ConnectedGlass = false, WorldGlassReflections = false, FoliageMotion = 65, ReflectionDistance = 256, WaterReflection = 150, DayBrightness = 80
        };
        service.ApplyGraphics(profile, chosen);
        var read = GraphicsSettings.Read(service.Storage, profile);
        Assert.Equal(("quality1440", true, false, false), (read.VisualPreset, read.PathTracing, read.ConnectedGlass, read.WorldGlassReflections));
        Assert.Equal((65, 256, 150, 80), (read.FoliageMotion, read.ReflectionDistance, read.WaterReflection, read.DayBrightness));

        // A value that Validate would refuse is not read back: the default stays.
        var shader = Game(service, profile, GraphicsSettings.ShaderSettingsFile);
        // Only the shader file is edited, bypassing ApplyGraphics, so the out-of-range value
        // reaches Read directly.
        File.WriteAllText(shader, File.ReadAllText(shader).Replace("divercraft_reflection_distance=256", "divercraft_reflection_distance=999"));
        Assert.Equal(160, GraphicsSettings.Read(service.Storage, profile).ReflectionDistance);
    }

    [Fact]
    public async Task HyperrealTierIsListedOnceAndKeptByTheNextPrepare()
    {
        var (service, profile) = await Prepared("26.3-hyper-rtx");
        using var _ = service;
        // The pack name follows ResolvePbrPackName for tier 512, and it must appear after vanilla
        // in resourcePacks and as a zip in resourcepacks.
        service.ApplyGraphics(profile, GraphicsSettings.Read(service.Storage, profile) with { ResourcePackTier = "512" });
        const string packs = "resourcePacks:[\"vanilla\",\"file/Calvitro-Hyperreal-PBR-512.zip\"]";
        Assert.Contains(packs + "\n", File.ReadAllText(Game(service, profile, "options.txt")));
        Assert.True(File.Exists(Game(service, profile, "resourcepacks/Calvitro-Hyperreal-PBR-512.zip")));
        // A second prepare rewrites the instance; the options line must stay identical, so the
        // tier is neither dropped nor listed twice.
        await service.PrepareAsync(profile, 4096, null, default);
        Assert.Contains(packs + "\n", File.ReadAllText(Game(service, profile, "options.txt")));
        Assert.Equal("512", GraphicsSettings.Read(service.Storage, profile).ResourcePackTier);
    }

    [Fact]
    public async Task RefusedSettingsChangeNoFile()
    {
        var (service, fluid) = await Prepared("26.3-fluid");
        using var _ = service;
        service.ApplyGraphics(fluid, Plain);
        var options = File.ReadAllText(Game(service, fluid, "options.txt"));
        // Render distance 40 and ray tracing on a profile without it both throw ArgumentException,
        // and the byte-for-byte comparison of options.txt then shows nothing was written.
        Assert.Throws<ArgumentException>(() => service.ApplyGraphics(fluid, Plain with { RenderDistance = 40 }));
        Assert.Throws<ArgumentException>(() => service.ApplyGraphics(fluid, Plain with { SelectiveRayTracing = true }));
        Assert.Equal(options, File.ReadAllText(Game(service, fluid, "options.txt")));

        var rtx = Catalog.Get("26.3-rtx");
        await service.PrepareAsync(rtx, 4096, null, default);
        // With pipeline.yaml set to CUSTOM mode, applying the rtx profile's current settings
        // throws InvalidDataException and leaves the yaml as the test wrote it.
        const string custom = "mode: CUSTOM\npresetName: render_pipeline.preset.rt_nrd\n";
        Directory.CreateDirectory(Game(service, rtx, "radiante"));
        File.WriteAllText(Game(service, rtx, "radiante/pipeline.yaml"), custom);
        Assert.Throws<InvalidDataException>(() => service.ApplyGraphics(rtx, GraphicsSettings.Read(service.Storage, rtx)));
        Assert.Equal(custom, File.ReadAllText(Game(service, rtx, "radiante/pipeline.yaml")));
        // No options.txt exists afterwards, so the refusal came before any game file was written.
        Assert.False(File.Exists(Game(service, rtx, "options.txt")));
    }

    [Fact]
    public void UpscalerDiagnosticsReportWhatTheRendererWrote()
    {
        // This storage is never prepared: Read needs only the two JSON files, and with neither
        // present the description asks to open a world.
        var storage = StandInServer.NewStorage();
        var profile = Catalog.Get("26.3-rtx");
        Assert.EndsWith("Se comprobará al abrir un mundo con este perfil.", UpscalerDiagnostics.Describe(UpscalerDiagnostics.Read(storage, profile)));
        // With fsr selected and a matching active report of 5400 frames, Describe reaches its last
        // case, the summary of the last session.
        JsonFiles.Write(Path.Combine(storage.Game(profile), GraphicsSettings.VulkanUpscalerFile), new { provider = "fsr" });
        JsonFiles.Write(Path.Combine(storage.Game(profile), UpscalerDiagnostics.StatusFile), new { active = true, upscaler = "fsr", provider = "FSR 3.1", version = "3.1.4", frames = 5400 });
        var export = UpscalerDiagnostics.Export(storage, profile);
        Assert.Contains("Selección: fsr\n", export);
        Assert.Contains("Proveedor FSR real: FSR 3.1\n", export);
        // Export prints the frame count unformatted, while Describe formats it with group
        // separators.
        Assert.Contains("Fotogramas procesados: 5400\n", export);
        Assert.StartsWith("Última partida: FSR activo", UpscalerDiagnostics.Describe(UpscalerDiagnostics.Read(storage, profile)));
    }
}
