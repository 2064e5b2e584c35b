/*
 * Reads and writes the launcher's graphics choices for one profile by mapping a
 * GraphicsPreferences value onto key/value text, pipeline YAML and small JSON files under the
 * profile's game folder. Read pulls each value from those files and falls back to a default when a
 * file, key or number is missing or unparsable, then passes the result through RtVisuals.Read.
 * Apply validates the settings and builds a map from relative path to complete new file content,
 * editing YAML and key/value text with the private helpers at the end. It then writes each changed
 * file after copying its old content into a fresh backup folder, and undoes earlier writes if any
 * step of that loop throws. The three preset methods return adjusted copies through
 * with-expressions and write nothing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FabricMultiChat.Launcher;

/// <summary>
/// Holds no state of its own: every input arrives as an argument and every persisted value lives in
/// files under the folder returned by storage.Game(profile).
/// </summary>
public static class GraphicsSettings
{
    /// <summary>
    /// JSON shape of VulkanUpscalerFile. The initializers act as defaults when a key is absent
    /// during deserialization, so FsrScalePercent falls back to 0. Read does not use Provider and
    /// recovers the upscaler from the pipeline preset instead.
    /// </summary>
    private sealed record SavedVulkanUpscaler
    {
        [System.Text.Json.Serialization.JsonPropertyName("provider")]
        public string Provider { get; init; } = "native";
        [System.Text.Json.Serialization.JsonPropertyName("dlssMode")]
        public string DlssMode { get; init; } = "balanced";
        [System.Text.Json.Serialization.JsonPropertyName("fsrMode")]
        public string FsrMode { get; init; } = "balanced";
        [System.Text.Json.Serialization.JsonPropertyName("fsrScalePercent")]
        public int FsrScalePercent { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("fsrSharpness")]
        public int FsrSharpness { get; init; } = 20;
    }
    /// <summary>
    /// JSON shape of VulkanSettingsFile. Temporal defaults to true, so a file that lacks that key
    /// still reads as enabled.
    /// </summary>
    private sealed record SavedVulkanSettings
    {
        [System.Text.Json.Serialization.JsonPropertyName("selective")]
        public bool Selective { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("temporal")]
        public bool Temporal { get; init; } = true;
    }

    /// <summary>
    /// JSON shape of NativeAaFile. Its defaults match the fallbacks Read uses when the file is
    /// absent: enabled, with sharpness 30.
    /// </summary>
    private sealed record SavedNativeAa
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; init; } = true;
        [System.Text.Json.Serialization.JsonPropertyName("sharpness")]
        public int Sharpness { get; init; } = 30;
    }

    /// <summary>
    /// JSON shape of Dx12ModesFile. It has no JsonPropertyName attributes, so its key names come
    /// from JsonFiles.Options both when Apply writes it and when Read reads it back.
    /// </summary>
    private sealed record SavedDx12Modes
    {
        public string DlssMode { get; init; } = "balanced";
        public string FsrMode { get; init; } = "balanced";
        public int FsrScalePercent { get; init; }
        public int FsrSharpness { get; init; } = 20;
    }

    /// <summary>
    /// Paths relative to the profile's game folder, also used as keys in Apply's updates map. This
    /// file holds a single word and a newline, and Read trims it and compares it with "dlss".
    /// </summary>
    public const string Dx12UpscalerFile = "radiante/calvitro-dx12/upscaler";
    public const string Dx12ModesFile = "radiante/calvitro-dx12/quality.json";

    public const string NativeAaFile = "radiante/calvitro-dx12/native-aa.json";

    public const string VulkanSettingsFile = "radiante/calvitro-vulkan/settings.json";

    public const string VulkanUpscalerFile = "radiante/calvitro-vulkan/upscaler.json";

    /// <summary>
    /// Pipeline attribute whose value is this key plus "." plus a mode, for example the key
    /// followed by ".balanced". Read keeps only the segment after the last dot.
    /// </summary>
    private const string DlssModeKey = "render_pipeline.module.dlss.attribute.mode";

    private const string FsrModeKey = "render_pipeline.module.fsr_upscaler.attribute.quality_mode";

    private const string RayPrefix = "render_pipeline.module.ray_tracing.attribute.";

    /// <summary>
    /// Key/value file separated by '='. When it is missing or blank, Apply seeds it from the
    /// "overrides/" entry of the profile's asset pack.
    /// </summary>
    public const string ShaderSettingsFile = "radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt";

    /// <summary>
    /// Only for IsDx12 profiles. Selects the "dlss" upscaler at native output with frame generation
    /// and vsync off. RadianceCache keeps its current value only when CachedLighting is on or
    /// LightBounces is above 2; otherwise it becomes false. For example, LightBounces 4 keeps it,
    /// while LightBounces 2 with CachedLighting off clears it.
    /// </summary>
    public static GraphicsPreferences OptimizeForNvidia(Profile profile, GraphicsPreferences current)
    {
        if (!profile.IsDx12) throw new ArgumentException("Este ajuste corresponde al perfil DirectX 12.");
        return current with { Dx12Upscaler = "dlss", OutputResolution = "NATIVE", FrameGeneration = "off", Vsync = false,
            RadianceCache = current is { CachedLighting: true } or { LightBounces: > 2 } ? current.RadianceCache : false };
    }
    /// <summary>
    /// Only for IsDx12 profiles. Turns ray tracing off and native anti-aliasing on, and fixes the
    /// frame cap at 220, render distance at 8 and simulation distance at 5.
    /// </summary>
    public static GraphicsPreferences NativePerformance(Profile profile, GraphicsPreferences current)
    {
        if (!profile.IsDx12) throw new ArgumentException("El suavizado nativo corresponde al perfil DirectX 12.");
        return current with { RayTracing = false, NativeAaEnabled = true, FrameGeneration = "off", Reflex = false, MaxFps = 220, RenderDistance = 8, SimulationDistance = 5, OutputResolution = "NATIVE", Vsync = false };
    }
    /// <summary>
    /// Only for IsRtx profiles. Selects native selective ray tracing with most costly extras off
    /// and a 144 fps cap. Read also uses it to build defaults for an IsRtx profile that has no
    /// local files yet.
    /// </summary>
    public static GraphicsPreferences NativeVulkanPerformance(Profile profile, GraphicsPreferences current)
    {
        if (!profile.IsRtx) throw new ArgumentException("El RT selectivo corresponde al perfil Vulkan RTX.");
        return current with { RayTracing = true, NativeRayTracing = true, VulkanUpscaler = "native", SelectiveRayTracing = true, LightTemporalFilter = true,
            PlayerReflections = true, ClearWater = true, FrameGeneration = "off", Reflex = false, MaxFps = 144, RenderDistance = 8, SimulationDistance = 5, OutputResolution = "NATIVE", Vsync = false,
            LightBounces = 1, CachedLighting = false, RadianceCache = false, VolumetricFog = false, Clouds = "vanilla", RayReordering = false };
    }

    /// <summary>
    /// Each value comes from the file that Apply writes it to, so applying and then reading returns
    /// the same choices. When a file gives nothing usable, the defaults below apply.
    /// </summary>
    public static GraphicsPreferences Read(Storage storage, Profile profile)
    {
        // A missing key and an unparsable value both yield the fallback; bool.TryParse accepts
        // "true" and "false" in any letter case.
        static int Number(Dictionary<string, string> values, string key, int fallback) =>
            int.TryParse(values.GetValueOrDefault(key), out int value) ? value : fallback;
        static bool Flag(Dictionary<string, string> values, string key, bool fallback) =>
            bool.TryParse(values.GetValueOrDefault(key), out bool value) ? value : fallback;
        string root = storage.Game(profile);
        // The profile counts as configured when either options file exists. Otherwise no other
        // file is read and defaults come from the profile flags alone.
        bool hasLocal = File.Exists(Path.Combine(root, "options.txt")) || File.Exists(Path.Combine(root, "radiante", "options.properties"));
        if (!hasLocal)
        {
            // Ray tracing starts on only for UsesRadiante profiles that are not IsDx12. The frame
            // cap is 500 for IsTurbo, otherwise 220 for IsDx12, otherwise 120.
            var settings = new GraphicsPreferences
            {
                RayTracing = profile.UsesRadiante && !profile.IsDx12,
                MaxFps = profile.IsTurbo ? 500 : profile.IsDx12 ? 220 : 120
            };
            // This early return skips RtVisuals.Read. An IsRtx profile gets the
            // NativeVulkanPerformance values on top, so its cap becomes 144.
            if (!profile.IsRtx) return settings;
            return NativeVulkanPerformance(profile, settings);
        }
        // ReadText returns "" for a missing file, so an absent file gives an empty dictionary and
        // every lookup falls back.
        var options = ReadPairs(Path.Combine(root, "options.txt"), ':');
        var radiante = ReadPairs(Path.Combine(root, "radiante", "options.properties"), '=');
        var pipeline = ReadText(Path.Combine(root, "radiante", "pipeline.yaml"));
        // Parses an fsr_upscaler attribute in invariant culture, rejects NaN and infinity, and
        // rounds to the nearest integer. For example, "value: '67.0'" loses its quotes in
        // ReadAttribute, parses to 67.0 and returns 67.
        int FsrNumber(string name, int fallback)
        {
            if (!double.TryParse(ReadAttribute(pipeline, "render_pipeline.module.fsr_upscaler.attribute." + name),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                !double.IsFinite(value)) return fallback;
            return (int)Math.Round(value);
        }
        var shader = ReadPairs(SafePaths.Under(root, ShaderSettingsFile), '=');
        var config = ReadChatOptions(Path.Combine(root, "config", "fabricmultichat.json"));
        // For UsesRadiante profiles, a missing rayTracingEnabled key counts as on. Other profiles
        // are always off.
        bool rt = profile.UsesRadiante && Flag(radiante, "rayTracingEnabled", true);
        // A value such as "...quality_mode.performance" reduces to "performance". A missing
        // attribute gives "balanced".
        var dlss = ReadAttribute(pipeline, DlssModeKey)?.Split('.').Last() ?? "balanced";
        var fsr = ReadAttribute(pipeline, FsrModeKey)?.Split('.').Last() ?? "balanced";
        SavedVulkanSettings? savedVulkan = null;
        SavedVulkanUpscaler? savedUpscaler = null;
        if (profile.IsRtx)
        {
            // Read or JSON errors leave the record null, and every use below then falls back.
            // Unlike the IsDx12 branch, this branch does not check whether the file exists first.
            try { savedVulkan = JsonFiles.Read<SavedVulkanSettings>(SafePaths.Under(root, VulkanSettingsFile)); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            try { savedUpscaler = JsonFiles.Read<SavedVulkanUpscaler>(SafePaths.Under(root, VulkanUpscalerFile)); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        SavedDx12Modes? sharedModes = null;
        SavedNativeAa? nativeAa = null;
        if (profile.IsDx12)
        {
            // Each side file is read only when it exists, and a broken file is ignored in the same
            // way.
            try { if (File.Exists(SafePaths.Under(root, Dx12ModesFile))) sharedModes = JsonFiles.Read<SavedDx12Modes>(SafePaths.Under(root, Dx12ModesFile)); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            try { if (File.Exists(SafePaths.Under(root, NativeAaFile))) nativeAa = JsonFiles.Read<SavedNativeAa>(SafePaths.Under(root, NativeAaFile)); }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        // Mode precedence runs from the pipeline YAML, to Dx12ModesFile, to VulkanUpscalerFile,
        // with the later source winning. A value outside the accepted set leaves the earlier
        // choice in place.
        if (sharedModes?.DlssMode is "quality" or "balanced" or "performance" or "dlaa") dlss = sharedModes.DlssMode;
        if (sharedModes?.FsrMode is "native" or "quality" or "balanced" or "performance" or "ultra") fsr = sharedModes.FsrMode;
        if (savedUpscaler?.DlssMode is "quality" or "balanced" or "performance" or "dlaa") dlss = savedUpscaler.DlssMode;
        if (savedUpscaler?.FsrMode is "native" or "quality" or "balanced" or "performance" or "ultra") fsr = savedUpscaler.FsrMode;
        // Multiline anchors require a presetName line that consists exactly of the rt_nrd preset.
        // A line naming rt_nrd_fsr does not match this test.
        bool native = profile.IsRtx && Regex.IsMatch(pipeline, @"(?m)^presetName:\s*render_pipeline\.preset\.rt_nrd\s*$");
        // Non-IsRtx profiles always report "dlss". For IsRtx profiles, rt_nrd gives "native",
        // rt_nrd_fsr gives "fsr", and anything else, including an empty pipeline, gives "dlss".
        var vulkanUpscaler = !profile.IsRtx ? "dlss" : native ? "native" :
            Regex.IsMatch(pipeline, @"(?m)^presetName:\s*render_pipeline\.preset\.rt_nrd_fsr\s*$") ? "fsr" : "dlss";
        // ClearWater is true when the water layer is at most 0.1, matching the "0.0" or "1.0" that
        // Apply writes. With the config limit enabled, BackgroundFps is the smaller of
        // inactivityFpsLimit (default 260) and backgroundFps (default 30); otherwise it is
        // inactivityFpsLimit (default 60). FsrSharpness is stored as a fraction, so 0.2 becomes
        // 20, clamped to 0..100. Mip bias is clamped to -2..0. Frame generation backend 2 maps to
        // "fsr", and any other number maps to "dlss".
        return RtVisuals.Read(storage, profile, new GraphicsPreferences
        {
            NativeRayTracing = native,
            VulkanUpscaler = vulkanUpscaler,
            SelectiveRayTracing = profile.IsRtx && savedVulkan?.Selective == true,
            LightTemporalFilter = savedVulkan?.Temporal ?? true,
            PlayerReflections = Flag(radiante, "firstPersonShadow", true),
            ClearWater = profile.IsRtx && double.TryParse(shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.water_texture_layer"), NumberStyles.Float, CultureInfo.InvariantCulture, out var water) && water <= .1,
            RenderDistance = Number(options, "renderDistance", 8),
            SimulationDistance = Number(options, "simulationDistance", 5),
            MaxFps = profile.UsesRadiante ? Number(radiante, "maxFps", Number(options, "maxFps", 120)) :
                Number(options, "maxFps", 120),
            Vsync            = profile.UsesRadiante ? Flag(radiante, "vsync", Flag(options, "enableVsync", false)) : Flag(options, "enableVsync", false),
            BackgroundFps    = (config?["backgroundFpsEnabled"]?.GetValue<bool>() == true)
                ? Math.Min(Number(radiante, "inactivityFpsLimit", 260), config?["backgroundFps"]?.GetValue<int>() ?? 30)
                : Number(radiante, "inactivityFpsLimit", 60),
            RayTracing = rt,
            DlssMode = dlss is "quality" or "balanced" or "performance" or "dlaa" ? dlss : "balanced",
            FsrMode = fsr is "native" or "quality" or "balanced" or "performance" or "ultra" ? fsr : "balanced",
            Dx12Upscaler = profile.IsDx12 && ReadText(SafePaths.Under(root, Dx12UpscalerFile)).Trim() == "dlss" ? "dlss" : "fsr",
            NativeAaEnabled = nativeAa?.Enabled ?? true,
            NativeAaSharpness = nativeAa?.Sharpness is >= 0 and <= 100 ? nativeAa.Sharpness : 30,
            FsrScalePercent = savedUpscaler?.FsrScalePercent ?? sharedModes?.FsrScalePercent ?? FsrNumber("render_scale", 0),
            FsrSharpness = savedUpscaler?.FsrSharpness ?? sharedModes?.FsrSharpness ?? (double.TryParse(ReadAttribute(pipeline, FsrModeKey.Replace("quality_mode", "sharpness")),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var fsrSharpness) && double.IsFinite(fsrSharpness)
                    ? Math.Clamp((int)Math.Round(fsrSharpness * 100), 0, 100) : 20),
            OutputResolution = radiante.GetValueOrDefault("outputResolution", "NATIVE"),
            TextureMipBias = double.TryParse(shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.texture_mip_bias"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var mipBias) && double.IsFinite(mipBias) ? Math.Clamp(mipBias, -2, 0) : 0,
            FrameGeneration = rt && Flag(radiante, "frameGeneration", false)
                ? Number(radiante, "frameGenerationBackend", 1) == 2 ? "fsr" : "dlss" : "off",
            Reflex = !profile.IsAmd && Flag(radiante, "reflex", false),
            LightBounces = Number(shader, "render_pipeline.module.ray_tracing.attribute.num_ray_bounces", 4),
            PathTracing = profile.IsRtx && shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.calvitro_fast_pt") == "render_pipeline.true",
            CachedLighting = shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.bedrock_one_bounce") == "render_pipeline.true",
            RadianceCache = ReadAttribute(pipeline, "render_pipeline.module.ray_tracing.attribute.use_sharc") != "render_pipeline.false",
            RayReordering = shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.ser") == "render_pipeline.true",
            VolumetricFog = shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.volumetric_light_mode", "").EndsWith(".volumetric", StringComparison.Ordinal),
            Clouds = shader.GetValueOrDefault("render_pipeline.module.ray_tracing.attribute.cloud_mode", "").Split('.').Last() is {} clouds &&
                clouds is "off" or "vanilla" or "volumetric" ? clouds : "vanilla"
        });
    }

    /// <summary>
    /// Returns the backup folder path even when no file differed; in that case the folder is never
    /// created.
    /// </summary>
    public static string Apply(Storage storage, Profile profile, GraphicsPreferences settings)
    {
        // Invariant culture keeps locale digits and separators out of the written files.
        static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
        static string Flag(bool value) => value ? "true" : "false";
        // Validation runs before any file is read, so invalid settings leave the disk untouched.
        settings.Validate(profile);
        string root = storage.Game(profile);
        // Keys are paths relative to the game folder, and values are complete file contents.
        // Nothing is written until the loop at the end.
        var updates = new Dictionary<string, string>();
        if (profile.IsDx12)
        {
            updates[Dx12UpscalerFile] = settings.Dx12Upscaler + "\n";
            // Read takes the modes, scale and sharpness from this file for IsDx12 profiles, so it
            // must be written with the same JsonFiles.Options that Read uses.
            updates[Dx12ModesFile] = JsonSerializer.Serialize(new SavedDx12Modes
            {
                DlssMode = settings.DlssMode,
                FsrMode = settings.FsrMode,
                FsrScalePercent = settings.FsrScalePercent,
                FsrSharpness = settings.FsrSharpness
            }, JsonFiles.Options);
            updates[NativeAaFile] = JsonSerializer.Serialize(new SavedNativeAa
            {
                Enabled = settings.NativeAaEnabled,
                Sharpness = settings.NativeAaSharpness
            }, JsonFiles.Options);
        }
        if (profile.IsRtx)
        {
            updates[VulkanSettingsFile] = JsonSerializer.Serialize(new SavedVulkanSettings
            {
                Selective = settings.SelectiveRayTracing,
                Temporal = settings.LightTemporalFilter
            }, JsonFiles.Options);
            // NativeRayTracing forces the Provider to "native" whatever VulkanUpscaler holds.
            updates[VulkanUpscalerFile] = JsonSerializer.Serialize(new SavedVulkanUpscaler
            {
                Provider = settings.NativeRayTracing ? "native" : settings.VulkanUpscaler,
                DlssMode = settings.DlssMode,
                FsrMode = settings.FsrMode,
                FsrScalePercent = settings.FsrScalePercent,
                FsrSharpness = settings.FsrSharpness
            }, JsonFiles.Options);
            // This assignment comes after the IsDx12 block, so it replaces that value for any
            // profile that has both flags.
            updates[Dx12UpscalerFile] = "fsr\n";
        }
        // Only these four keys change; all other lines of options.txt are kept as they are.
        updates["options.txt"] = UpdatePairs(ReadText(Path.Combine(root, "options.txt")), ':', new()
        {
            ["renderDistance"] = Text(settings.RenderDistance), ["simulationDistance"] = Text(settings.SimulationDistance),
            ["maxFps"] = Text(settings.MaxFps), ["enableVsync"] = Flag(settings.Vsync)
        });
        // The quotes are part of the written value.
        if (profile.GameVersion == "26.3") updates["options.txt"] = UpdatePairs(updates["options.txt"], ':', new()
        {
            ["graphicsPreset"] = "\"custom\""
        });
        // Only this profile id has its resource pack list rewritten for the chosen tier.
        if (profile.Id == "26.3-hyper-rtx") updates["options.txt"] = ApplyHyperResourcePackTier(updates["options.txt"], settings.ResourcePackTier);
        // Only ever set to true; no branch here writes it back to false.
        if (profile.IsDx12 && !settings.RayTracing && settings.NativeAaEnabled)
            updates["options.txt"] = UpdatePairs(updates["options.txt"], ':', new()
            {
                ["improvedTransparency"] = "true"
            });
        // A config whose root is not a JSON object throws here, and unparsable JSON throws from
        // JsonNode.Parse. Both happen before any file is written.
        string configPath = Path.Combine(root, "config", "fabricmultichat.json");
        var config = File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject ??
            throw new InvalidDataException("La configuración del multichat no es válida. No se han cambiado los archivos.") : new JsonObject();
        // Values up to 120 enable the config limit. Higher values disable it and store 120, while
        // inactivityFpsLimit below keeps the full number. For example, 200 gives enabled false and
        // stored 120, and Read then returns inactivityFpsLimit 200. A value of 45 gives enabled
        // true and 45 in both files, and Read returns min(45, 45) = 45.
        config["backgroundFpsEnabled"] = settings.BackgroundFps <= 120;
        config["backgroundFps"]        = Math.Min(settings.BackgroundFps, 120);
        updates["config/fabricmultichat.json"] = config.ToJsonString(JsonFiles.Options);
        if (profile.UsesRadiante)
        {
            // Backend "2" is written for every IsAmd profile, so an IsAmd profile asking for
            // "dlss" frame generation reads back as "fsr".
            updates["radiante/options.properties"] = UpdatePairs(ReadText(Path.Combine(root, "radiante", "options.properties")), '=', new()
            {
                ["settingsDefaultsVersion"] = "3", ["rayTracingEnabled"] = Flag(settings.RayTracing), ["useOpenGl"] = "false",
                ["frameGeneration"] = Flag(settings.FrameGeneration != "off"),
                ["generatedFrames"] = "1",
                ["frameGenerationBackend"] = profile.IsAmd || settings.FrameGeneration == "fsr" ? "2" : "1",
                ["reflex"] = Flag(settings.Reflex), ["maxFps"] = Text(settings.MaxFps),
                ["inactivityFpsLimit"] = Text(settings.BackgroundFps),
                ["vsync"] = Flag(settings.Vsync),
                ["hdrOutput"] = "false", ["advancedSettings"] = "true", ["rendererProfile"] = "CUSTOM"
            });
            if (profile.IsRtx) updates["radiante/options.properties"] = UpdatePairs(updates["radiante/options.properties"], '=', new()
            {
                ["firstPersonShadow"] = Flag(settings.PlayerReflections)
            });
            updates["radiante/options.properties"] = UpdatePairs(updates["radiante/options.properties"], '=', new()
            {
                ["outputResolution"] = settings.OutputResolution
            });
            // The pipeline and shader files are edited only while ray tracing is on; otherwise
            // they are left unchanged.
            if (settings.RayTracing)
            {
                // Example: an IsRtx profile with VulkanUpscaler "fsr" and NativeRayTracing off is
                // an fsr host and gets preset rt_nrd_fsr with the fsr_upscaler module. With
                // NativeRayTracing on it gets rt_nrd, and in every other case it gets rt_nrd_dlss
                // with the dlss module.
                bool fsrHost = profile.IsRtx && !settings.NativeRayTracing && settings.VulkanUpscaler == "fsr";
                bool nativeVulkan = profile.IsRtx && (settings.NativeRayTracing || settings.VulkanUpscaler == "native");
                string preset = profile.IsAmd || fsrHost ? "rt_nrd_fsr" : nativeVulkan ? "rt_nrd" : "rt_nrd_dlss";
                string key = profile.IsAmd || fsrHost ? FsrModeKey : DlssModeKey;
                string module = profile.IsAmd || fsrHost ? "fsr_upscaler" : "dlss";
                var pipelinePath = Path.Combine(root, "radiante", "pipeline.yaml");
                string pipeline = ReadText(pipelinePath);
                // For IsDx12 profiles in PRESET mode, presetName lines naming any of these three
                // presets are rewritten to rt_nrd_fsr.
                string presetPattern = @"(?m)^presetName:\s*render_pipeline\.preset\.(?:rt_dlss|rt_nrd_dlss|rt_nrd_xess)\s*$";
                if (profile.IsDx12 && Regex.IsMatch(pipeline, @"(?m)^mode:\s*PRESET\s*$"))
                    pipeline = Regex.Replace(pipeline, presetPattern, "presetName: render_pipeline.preset.rt_nrd_fsr");
                // For IsRtx profiles, only these four known presets are switched to the chosen
                // one. Any other presetName stays as it is and fails the check below.
                presetPattern = @"(?m)^presetName:\s*render_pipeline\.preset\.(?:rt_dlss|rt_nrd_dlss|rt_nrd|rt_nrd_fsr)\s*$";
                if (profile.IsRtx && Regex.IsMatch(pipeline, @"(?m)^mode:\s*PRESET\s*$"))
                    pipeline = Regex.Replace(pipeline, presetPattern, "presetName: render_pipeline.preset." + preset);
                // A blank pipeline is replaced by a minimal PRESET document with one module whose
                // mode attribute is set to balanced.
                if (string.IsNullOrWhiteSpace(pipeline)) pipeline = "mode: PRESET\npresetName: render_pipeline.preset." + preset + "\n" +
                    "presetModules:\n  - entryName: render_pipeline.module." + module + ".name\n    attributes:\n      - name: " + key + "\n        value: " + key + ".balanced\n";
                // The pipeline must be in PRESET mode and name exactly the chosen preset. If not,
                // the method throws before any file is written.
                if (!Regex.IsMatch(pipeline, @"(?m)^mode:\s*PRESET\s*$") ||
                    !Regex.IsMatch(pipeline, @"(?m)^presetName:\s*render_pipeline\.preset\." + preset + @"\s*$"))
                    throw new InvalidDataException("El pipeline está personalizado. Cambia a " + (profile.IsAmd ? "RT-NRD-FSR" : "RT-DLSS") + " desde F6 antes de aplicar estos ajustes; se conservan tus archivos.");
                // A non-empty shader pack path also stops the apply before anything is written.
                if (!string.IsNullOrWhiteSpace(ReadAttribute(pipeline, "render_pipeline.module.ray_tracing.attribute.shader_pack_path")))
                    throw new InvalidDataException("Hay un shader personalizado. Configura su iluminación desde F6; se conservan tus archivos.");
                // Example: Dx12Upscaler "dlss" with DlssMode "dlaa" writes "native", and with
                // "quality" writes "quality". Any other upscaler uses FsrMode.
                string modeValue = settings.Dx12Upscaler == "dlss"
                    ? settings.DlssMode == "dlaa" ? "native" : settings.DlssMode
                    : settings.FsrMode;
                // The native Vulkan path writes no mode attribute. IsDx12 profiles insert or
                // replace the attribute inside the fsr_upscaler module. Other non-IsRtx profiles
                // can only replace an existing attribute, so ReplaceAttribute throws if it is
                // absent.
                if (!nativeVulkan)
                    pipeline = profile.IsDx12 ? UpsertFsrAttribute(pipeline, key, key + "." + modeValue) :
                        profile.IsRtx ? UpsertModuleAttribute(pipeline, key, key + "." + (fsrHost ? settings.FsrMode : settings.DlssMode), module) :
                        ReplaceAttribute(pipeline, key, key + "." + settings.FsrMode);
                // Ray reconstruction is forced off only when the attribute already exists; nothing
                // is inserted.
                if (profile.IsRtx && ReadAttribute(pipeline, "render_pipeline.module.dlss.attribute.ray_reconstruction") is not null)
                    pipeline = ReplaceAttribute(pipeline, "render_pipeline.module.dlss.attribute.ray_reconstruction", "render_pipeline.false");
                // Values are quoted decimal strings. Scale 67 and sharpness 20 become '67.0' and
                // '0.20', which Read turns back into 67 and 20. An IsDx12 profile with the dlss
                // upscaler writes '0.0' and '0.00' instead.
                if (profile.IsAmd || fsrHost)
                {
                    if (ReadAttribute(pipeline, "render_pipeline.module.fsr_upscaler.attribute.enable") is not null)
                        pipeline = ReplaceAttribute(pipeline, "render_pipeline.module.fsr_upscaler.attribute.enable", "render_pipeline.true");
                    bool nativeHost = profile.IsDx12 && settings.Dx12Upscaler == "dlss";
                    pipeline = UpsertFsrAttribute(pipeline, "render_pipeline.module.fsr_upscaler.attribute.render_scale",
                        "'" + (nativeHost ? 0 : settings.FsrScalePercent).ToString(CultureInfo.InvariantCulture) + ".0'");
                    pipeline = UpsertFsrAttribute(pipeline, "render_pipeline.module.fsr_upscaler.attribute.sharpness",
                        "'" + (nativeHost ? 0 : settings.FsrSharpness / 100d).ToString("0.00", CultureInfo.InvariantCulture) + "'");
                }
                updates["radiante/pipeline.yaml"] = pipeline;
                // Read treats any value other than "render_pipeline.false", including a missing
                // attribute, as RadianceCache on.
                if (profile.IsDx12 || profile.IsRtx)
                    updates["radiante/pipeline.yaml"] = UpsertModuleAttribute(pipeline, "render_pipeline.module.ray_tracing.attribute.use_sharc",
                        settings.RadianceCache ? "render_pipeline.true" : "render_pipeline.false", "ray_tracing");
                string shaderPath = SafePaths.Under(root, ShaderSettingsFile);
                string shaderText = ReadText(shaderPath);
                // A missing entry in the asset pack throws before any file is written.
                if (string.IsNullOrWhiteSpace(shaderText))
                {
                    using var pack = new ZipArchive(new MemoryStream(Assets.Pack(profile)));
                    using var reader = new StreamReader((pack.GetEntry("overrides/" + ShaderSettingsFile)
                        ?? throw new InvalidDataException("Faltan los ajustes iniciales de iluminación.")).Open());
                    shaderText = reader.ReadToEnd();
                }
                // These keys apply to every ray tracing profile. The IsRtx block below can then
                // override num_ray_bounces.
                updates[ShaderSettingsFile] = UpdatePairs(shaderText, '=', new()
                {
                    ["render_pipeline.module.ray_tracing.attribute.num_ray_bounces"] = Text(settings.LightBounces),
                    ["render_pipeline.module.ray_tracing.attribute.bedrock_one_bounce"] = settings.CachedLighting ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.ser"] = settings.RayReordering ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.volumetric_light_mode"] = "render_pipeline.module.ray_tracing.attribute.volumetric_light_mode." + (settings.VolumetricFog ? "volumetric" : "vanilla"),
                    ["render_pipeline.module.ray_tracing.attribute.cloud_mode"] = "render_pipeline.module.ray_tracing.attribute.cloud_mode." + settings.Clouds
                });
                // The "0.##" format drops trailing zeros: -0.5 is written as "-0.5" and 0 as "0".
                if (profile.IsDx12) updates[ShaderSettingsFile] = UpdatePairs(updates[ShaderSettingsFile], '=', new()
                {
                    ["render_pipeline.module.ray_tracing.attribute.texture_mip_bias"] = settings.TextureMipBias.ToString("0.##", CultureInfo.InvariantCulture)
                });
                // Path tracing raises bounces to at least 2, so LightBounces 1 is written as "2".
                // In this file use_sharc is always false, while the pipeline keeps the
                // RadianceCache choice. nrd_signals is false only when native, selective and
                // temporal filtering are all on. The water values pair with Read's check that the
                // layer is at most 0.1.
                if (profile.IsRtx) updates[ShaderSettingsFile] = UpdatePairs(updates[ShaderSettingsFile], '=', new()
                {
                    ["render_pipeline.module.ray_tracing.attribute.calvitro_fast_pt"] = settings.PathTracing ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.calvitro_fast_pt_blocklight"] = settings.PathTracing ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.num_ray_bounces"] = Text(settings.PathTracing ? Math.Max(settings.LightBounces, 2) : settings.LightBounces),
                    ["render_pipeline.module.ray_tracing.attribute.calvitro_selective_rt"] = settings.SelectiveRayTracing ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.calvitro_compact_output"] = "render_pipeline.true",
                    ["render_pipeline.module.ray_tracing.attribute.use_sharc"] = "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.froxel_fog"] = settings.VolumetricFog ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.restir"] = "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.cache_deep_bounces"] = "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.transparent_checkerboard"] = "render_pipeline.true",
                    ["render_pipeline.module.ray_tracing.attribute.nrd_signals"] = settings.NativeRayTracing && settings.SelectiveRayTracing && settings.LightTemporalFilter ? "render_pipeline.false" : "render_pipeline.true",
                    ["render_pipeline.module.ray_tracing.attribute.enable_parallax"] = settings.MaterialRelief ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.mirror_extra_bounces"] = settings.PathTracing ? "4" : "3",
                    ["render_pipeline.module.ray_tracing.attribute.capture_volumetric_cloud_indirect"] =
                        settings.Clouds == "volumetric" ? "render_pipeline.true" : "render_pipeline.false",
                    ["render_pipeline.module.ray_tracing.attribute.water_texture_layer"] = settings.ClearWater ? "0.0" : "1.0",
                    ["render_pipeline.module.ray_tracing.attribute.water_density"] = settings.ClearWater ? "0.35" : "1.0",
                    ["render_pipeline.module.ray_tracing.attribute.water_density_from_above"] = settings.ClearWater ? "0.15" : "0.4",
                    ["render_pipeline.module.ray_tracing.attribute.water_wave_strength"] = settings.ClearWater ? "0.18" : "0.35",
                    ["render_pipeline.module.ray_tracing.attribute.water_surface_mode"] = "render_pipeline.module.ray_tracing.attribute.water_surface_mode." + (settings.ClearWater ? "realistic" : "bedrock")
                });
            }
        }
        // Runs before the write loop, so any entries it places in the map go through the same
        // backup and rollback.
        RtVisuals.AddFiles(storage, profile, settings, updates);
        // The UTC timestamp plus eight GUID hex digits keeps two applies made in the same second
        // in separate folders.
        string backup = Path.Combine(storage.Root, "backups", "graphics", profile.Id, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        // Each entry holds the full path and the prior content, or null for a file this call
        // created, so a rollback can restore or delete it.
        var changed = new List<(string Path, string? Previous)>();
        // If any step throws, written files are restored in reverse order, newly created ones are
        // deleted, and the exception is rethrown.
        try
        {
            foreach ((string relative, string content) in updates)
            {
                string file = SafePaths.Under(root, relative);
                string? previous = File.Exists(file) ? File.ReadAllText(file) : null;
                // Identical content is neither backed up, written nor recorded.
                if (previous == content) continue;
                // The old file is copied before it is overwritten. The backup folder is unique to
                // this call, so File.Copy without overwrite does not collide.
                if (previous is not null) { string saved = SafePaths.Under(backup, relative); Directory.CreateDirectory(Path.GetDirectoryName(saved)!); File.Copy(file, saved); }
                AtomicFile.WriteText(file, content);
                // A file is recorded only after its write succeeds, so a rollback touches only
                // files this call actually changed.
                changed.Add((file, previous));
            }
        }
        catch { foreach ((string file, string? previous) in changed.AsEnumerable().Reverse()) { if (previous is null) File.Delete(file); else AtomicFile.WriteText(file, previous); } throw; }
        storage.Log("Ajustes gráficos aplicados: " + profile.Id + ". Copia anterior: " + backup);
        return backup;
    }

    /// <summary>
    /// Drops every entry with the Hyperreal PBR prefix filtered below, makes sure "vanilla" is
    /// present (inserting it first when missing), and appends the pack for the requested tier.
    /// Without a resourcePacks line, a new one is added holding "vanilla" and that pack.
    /// </summary>
    public static string ApplyHyperResourcePackTier(string optionsText, string requestedTier)
    {
        string hyper = "\"file/" + GpuDetector.ResolvePbrPackName(requestedTier) + "\"";
        var lines = optionsText.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        int index = lines.FindIndex(l => l.StartsWith("resourcePacks:", StringComparison.Ordinal));
        if (index >= 0)
        {
            // Only quoted names survive, and their surrounding quotes are removed here.
            var packs = Regex.Matches(lines[index]["resourcePacks:".Length..].Trim(), "\"([^\"]+)\"")
                .Select(m => m.Groups[1].Value)
                .Where(v => !v.StartsWith("file/Calvitro-Hyperreal-PBR", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The vanilla check is case-sensitive, while the check for the selected pack ignores
            // case.
            if (!packs.Contains("vanilla", StringComparer.Ordinal)) packs.Insert(0, "vanilla");
            string selected = hyper.Trim('"');
            if (!packs.Contains(selected, StringComparer.OrdinalIgnoreCase)) packs.Add(selected);
            lines[index] = "resourcePacks:[" + string.Join(",", packs.Select(x => "\"" + x + "\"")) + "]";
        }
        else
            lines.Add("resourcePacks:[\"vanilla\"," + hyper + "]");
        // Blank lines are removed and the text ends with exactly one LF.
        return string.Join("\n", lines.Where(l => l.Length > 0)) + "\n";
    }

    /// <summary>
    /// A missing file and an empty file look the same to every caller.
    /// </summary>
    private static string ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>
    /// A root that is not an object gives null. Only JSON errors are caught; read errors still
    /// propagate.
    /// </summary>
    private static JsonObject? ReadChatOptions(string path)
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (JsonException)
        {
            // An unreadable preference must not hide the game's graphics settings.
            return null;
        }
    }

    /// <summary>
    /// A key is the text before the first separator, which must not be at position 0, and the value
    /// is everything after it, so "a:b:c" gives "a" and "b:c". Lines starting with '#' are skipped,
    /// and for a repeated key the last line wins.
    /// </summary>
    private static Dictionary<string, string> ReadPairs(string path, char separator) =>
        ReadText(path).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.TrimStart().StartsWith('#') && l.IndexOf(separator) > 0)
            .GroupBy(l => l[..l.IndexOf(separator)]).ToDictionary(g => g.Key, g => g.Last()[(g.Last().IndexOf(separator) + 1)..]);

    /// <summary>
    /// Each key is replaced in place at its first occurrence, later duplicates are dropped, blank
    /// lines vanish, unmatched keys are appended, and the output uses LF with one trailing newline.
    /// For example, "x:1\nmaxFps:60\nmaxFps:90" with maxFps set to 120 becomes "x:1\nmaxFps:120\n".
    /// </summary>
    private static string UpdatePairs(string text, char separator, Dictionary<string, string> updates)
    {
        // Removing a key on its first match is what drops its later duplicates; whatever remains
        // here is appended at the end.
        var pending = new Dictionary<string, string>(updates);
        var lines = new List<string>();
        foreach (string line in text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
        {
            int separatorIndex = line.IndexOf(separator);
            string key = separatorIndex > 0 ? line[..separatorIndex] : "";
            if (updates.TryGetValue(key, out string? value))
            {
                if (pending.Remove(key)) lines.Add(key + separator + value);
            }
            else if (line.Length > 0) lines.Add(line);
        }
        lines.AddRange(pending.Select(p => p.Key + separator + p.Value));
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Finds the "- name: key" line and the first "value:" line after it. The search stops at the
    /// next name, entryName or presetName line, so a neighbour's value is never taken. It returns
    /// indexes into the normalized line list, or -1 for both when not found.
    /// </summary>
    private static (int Block, int Attribute, List<string> Lines) Attribute(string yaml, string key)
    {
        var lines = yaml.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        for (int i = 0; i < lines.Count; i++)
            if (Regex.IsMatch(lines[i], @"^\s*-\s*name:\s*" + Regex.Escape(key) + @"\s*$"))
                for (int j = i + 1; j < lines.Count; j++)
                {
                    if (Regex.IsMatch(lines[j], @"^\s*(?:-\s*name:|entryName:|presetName:)")) break;
                    if (Regex.IsMatch(lines[j], @"^\s*value:")) return (i, j, lines);
                }
        return (-1, -1, lines);
    }
    /// <summary>
    /// Takes the text after the first colon and strips spaces and quotes, so "value: '0.20'" gives
    /// "0.20". Returns null when the key is absent.
    /// </summary>
    private static string? ReadAttribute(string yaml, string key)
    {
        var target = Attribute(yaml, key);
        return target.Attribute >= 0 ? target.Lines[target.Attribute][(target.Lines[target.Attribute].IndexOf(':') + 1)..].Trim().Trim('\'', '"') : null;
    }
    /// <summary>
    /// Keeps the line's indentation and "value:" prefix and puts the new value after a single
    /// space. A missing key throws, whichever key was requested.
    /// </summary>
    private static string ReplaceAttribute(string yaml, string key, string value)
    {
        var target = Attribute(yaml, key);
        if (target.Attribute < 0) throw new InvalidDataException("No se reconoce el modo de escalado guardado. Elige el pipeline del perfil desde F6; se conservan tus archivos.");
        target.Lines[target.Attribute] = target.Lines[target.Attribute][..(target.Lines[target.Attribute].IndexOf(':') + 1)] + " " + value;
        return string.Join("\n", target.Lines) + "\n";
    }
    private static string UpsertFsrAttribute(string yaml, string key, string value) => UpsertModuleAttribute(yaml, key, value, "fsr_upscaler");

    /// <summary>
    /// An existing attribute with this key is replaced wherever it sits. Otherwise the attribute
    /// goes first in the matching module's attributes list. If no such list exists, a new module
    /// entry is placed first under presetModules. Without a presetModules line the method throws.
    /// </summary>
    private static string UpsertModuleAttribute(string yaml, string key, string value, string module)
    {
        // Inline empty forms such as "presetModules: []" are turned into block form so that the
        // searches below find the list.
        yaml = Regex.Replace(yaml, @"(?m)^presetModules:\s*(?:\[\]|null)\s*\r?$", "presetModules:");
        if (ReadAttribute(yaml, key) is not null) return ReplaceAttribute(yaml, key, value);
        var lines = yaml.Replace("\r\n", "\n").Split('\n').ToList();
        int firstModule = lines.FindIndex(line => line.TrimEnd() == "presetModules:");
        if (firstModule >= 0)
        {
            string? entryIndent = null;
            for (int i = firstModule + 1; i < lines.Count; i++)
            {
                // The indent of the first entry found sets the list level, and deeper entries are
                // skipped. A line starting with a word character marks the next top-level key and
                // ends the search.
                var entry = Regex.Match(lines[i], @"^( *)- (?:attributes:|entryName:)");
                if (!entry.Success) { if (Regex.IsMatch(lines[i], @"^\w")) break; continue; }
                entryIndent ??= entry.Groups[1].Value;
                if (entry.Groups[1].Value != entryIndent) continue;
                int blockEnd = i + 1;
                while (blockEnd < lines.Count && !lines[blockEnd].StartsWith(entryIndent + "- ", StringComparison.Ordinal) && !Regex.IsMatch(lines[blockEnd], @"^\w")) blockEnd++;
                string entryName = "render_pipeline.module." + module + ".name";
                // Blocks belonging to other modules are skipped whole by moving i to the block's
                // last line.
                if (!lines.GetRange(i, blockEnd - i).Any(line => Regex.IsMatch(line, @"^\s*(?:-\s*)?entryName:\s*" + Regex.Escape(entryName) + @"\s*$"))) { i = blockEnd - 1; continue; }
                int attributesInBlock = lines.FindIndex(i, blockEnd - i, line => Regex.IsMatch(line, @"^\s*(?:-\s*)?attributes:\s*(?:\[\]|null)?\s*$"));
                // A matching module without an attributes line falls through to adding a new
                // module entry.
                if (attributesInBlock < 0) break;
                lines[attributesInBlock] = Regex.Replace(lines[attributesInBlock], @"(attributes:).*$", "$1");
                // The child indent defaults to two spaces deeper than the entry and is replaced by
                // the indent of the first existing "- name:" in the block.
                string childIndent = entryIndent + "  ";
                for (int child = attributesInBlock + 1; child < blockEnd; child++)
                {
                    var name = Regex.Match(lines[child], @"^( *)- name:");
                    if (name.Success) { childIndent = name.Groups[1].Value; break; }
                }
                lines.InsertRange(attributesInBlock + 1, [childIndent + "- name: " + key, childIndent + "  value: " + value]);
                return string.Join("\n", lines);
            }
        }
        string newEntry = "- entryName: render_pipeline.module." + module + ".name\n  attributes:\n  - name: " + key + "\n    value: " + value + "\n";
        var listStart = Regex.Match(yaml, @"(?m)^presetModules:\s*\r?$");
        if (!listStart.Success) throw new InvalidDataException("No se reconoce la lista de módulos del perfil.");
        // The new entry copies the indent of the first existing entry under the list, or gets no
        // indent when there is none.
        var indent = Regex.Match(yaml[(listStart.Index + listStart.Length)..], @"(?m)^( *)- (?:attributes:|entryName:)");
        string indented = string.Join("\n", newEntry.TrimEnd('\n').Split('\n').Select(line => (indent.Success ? indent.Groups[1].Value : "") + line)) + "\n";
        return yaml.Insert(listStart.Index + listStart.Length, "\n" + indented.TrimEnd('\n'));
    }
}
