/*
 * Keeps the ray-tracing visual options of RTX profiles in step between the launcher's
 * GraphicsPreferences, the game's key=value config files and a JSON state file. Preset fills a
 * preferences record from a named quality level, and Validate checks its ranges. AddFiles writes
 * the chosen values into a draft dictionary that maps relative paths to file text, and Read parses
 * those files back into preferences. Pairs and Update are the shared parser and rewriter for the
 * line-based configs. The three upgrade methods are one-time migrations, each gated by its own
 * version key in the state file, that back up changed files under the storage root before
 * rewriting them.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FabricMultiChat.Launcher;

/// <summary>Public, versioned visual state and transactional patch of the RT config overlay.</summary>
public static class RtVisuals
{
    /// <summary>Stable, version-neutral order of the quality presets.</summary>
    public static readonly string[] Presets = ["custom", "performance1080", "performance1440", "balanced1440", "quality1440", "ultra"];
    /// <summary>Versioned state inside the game instance, used to preserve GUI values.</summary>
    public const string StateFile = "radiante/calvitro-vulkan/visuals.json";
    /// <summary>
    /// Every ray-tracing key below is this prefix plus a short name, and Read, AddFiles and the
    /// upgrades all build keys with it, so changing it changes which lines in existing config files
    /// match.
    /// </summary>
    const string Prefix = "render_pipeline.module.ray_tracing.attribute.";

    /// <summary>Validates the visual preferences.</summary>
    public static void Validate(GraphicsPreferences p)
    {
        // Ranges are inclusive: FoliageMotion 0–100, ReflectionDistance 32–256, WaterReflection
        // 100–400 (percent, written to the config as 1.0–4.0) and DayBrightness 0–200. Read uses
        // the same bounds, so values it loads pass here.
        if (!Presets.Contains(p.VisualPreset) || p.FoliageMotion < 0 || p.FoliageMotion > 100
            || p.ReflectionDistance is < 32 or > 256 || p.WaterReflection is < 100 or > 400 || p.DayBrightness is < 0 or > 200)
            throw new ArgumentException("Elige una calidad válida, movimiento entre 0 y 100 y reflejos entre 32 y 256 bloques.");
    }

    /// <summary>Builds the values to edit for a quality preset; custom keeps sliders/checkboxes intact.</summary>
    public static GraphicsPreferences Preset(GraphicsPreferences current, string preset)
    {
        // Any name outside Presets is rejected before anything is built, so an unknown preset
        // cannot reach the stored preferences through this method.
        if (!Presets.Contains(preset)) throw new ArgumentException("Calidad desconocida.");
        // Custom only relabels the record; every other field stays as the user set it.
        if (preset == "custom") return current with { VisualPreset = preset };
        // Fixed presets replace every tuning value when chosen.
        var performance = preset.StartsWith("performance", StringComparison.Ordinal);
        var balanced = preset == "balanced1440";
        var ultra = preset == "ultra";
        // Traced per preset (performance1080, performance1440, balanced1440, quality1440, ultra):
        // RenderDistance is 6, 5, 8, 10, 12; ReflectionDistance is 64, 64, 128, 192, 192;
        // FoliageMotion is 25, 25, 55, 55, 60. Every fixed preset forces RayTracing on and
        // VolumetricFog off.
        return current with
        {
            VisualPreset = preset,
            RayTracing = true,
            PlayerReflections = true, ConnectedGlass = true, WorldGlassReflections = true,
            ClearWater = true,
            RenderDistance = preset == "performance1440" ? 5 : performance ? 6 : balanced ? 8 : ultra ? 12 : 10,
            SimulationDistance = 5,
            LightBounces = performance || balanced ? 1 : 2,
            SelectiveRayTracing = performance || balanced,
            LightTemporalFilter = performance || balanced || ultra,
            ReflectionDistance = performance ? 64 : balanced ? 128 : 192,
            FoliageMotion = performance ? 25 : ultra ? 60 : 55, WaterReflection = 100,
            MaterialRelief = ultra,
            VolumetricFog = false,
            Clouds = performance ? "off" : ultra ? "volumetric" : "vanilla",
            RadianceCache = false, CachedLighting = false, RayReordering = false,
            DlssMode = "quality", FsrMode = "quality", FsrScalePercent = 0,
            FsrSharpness = 20,
            OutputResolution = preset == "performance1080" ? "P1080" : "P1440",
            MaxFps = performance ? 120 : 144, FrameGeneration = "off", Vsync = false
        };
    }

    /// <summary>
    /// Carriage returns are dropped, and lines that start with # after leading spaces or that lack
    /// = are ignored. The key is everything before the first = and is not trimmed, so a=b=c yields
    /// key a with value b=c.
    /// </summary>
    static Dictionary<string, string> Pairs(string text) =>
        text.Replace("\r", "").Split('\n')
            .Where(l => !l.TrimStart().StartsWith('#') && l.Contains('='))
            // Duplicated keys result in the last assignment the game uses; honor its value.
            .GroupBy(l => l[..l.IndexOf('=')])
            .ToDictionary(g => g.Key, g => g.Last()[(g.Last().IndexOf('=') + 1)..]);

    /// <summary>
    /// Each key in values ends up exactly once, at the position of its first occurrence, and later
    /// copies are dropped. Keys not found are appended, other lines keep their order, empty lines
    /// are removed and the result always ends with one newline. Example: a=1, b=2, a=3 with a=9 and
    /// c=4 gives a=9, b=2, c=4.
    /// </summary>
    static string Update(string text, Dictionary<string, string> values)
    {
        // Tracks the keys not yet written; removing a key on its first match is what makes later
        // duplicates disappear.
        var remaining = new Dictionary<string, string>(values);
        var lines = new List<string>();
        foreach (var l in text.Replace("\r", "").TrimEnd('\n').Split('\n'))
        {
            var i = l.IndexOf('=');
            // A line with no = or with = in the first position gets the empty key and is normally
            // kept unchanged.
            var k = i > 0 ? l[..i] : "";
            if (values.TryGetValue(k, out var v))
            {
                // A single managed occurrence may replace duplicates; stale copies must not override it.
                if (remaining.Remove(k)) lines.Add($"{k}={v}");
            }
            else if (l.Length > 0) lines.Add(l);
        }
        // Keys never matched in the text are appended as new assignments.
        lines.AddRange(remaining.Select(p => $"{p.Key}={p.Value}"));
        return string.Join('\n', lines) + '\n';
    }

    /// <summary>
    /// Reads back what AddFiles writes, for RTX profiles only. A value that is missing, unreadable
    /// or outside what Validate accepts keeps the one given.
    /// </summary>
    public static GraphicsPreferences Read(Storage storage, Profile profile, GraphicsPreferences p)
    {
        // Non-RTX profiles get the given preferences back untouched.
        if (!profile.IsRtx) return p;
        var root = storage.Game(profile);
        // A missing file reads as an empty dictionary, which makes every lookup below fall back to
        // the value in p.
        Dictionary<string, string> Values(string relative) { var path = SafePaths.Under(root, relative); return File.Exists(path) ? Pairs(File.ReadAllText(path)) : []; }
        var cfg = Values(GraphicsSettings.ShaderSettingsFile);
        var options = Values("radiante/options.properties");
        JsonObject? state = null;
        var statePath = SafePaths.Under(root, StateFile);
        // A state file that is not valid JSON, or whose root is not an object, leaves state null,
        // so the preset and pack tier fall back.
        if (File.Exists(statePath))
            try { state = JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
        // Only string values count; a number or a nested object under the key yields null.
        string? Text(string key) => state?[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        // Flags are stored as render_pipeline.true or render_pipeline.false; any other text, or a
        // missing key, keeps the fallback.
        bool Flag(string key, bool fallback) => cfg.GetValueOrDefault(Prefix + key) switch { "render_pipeline.true" => true, "render_pipeline.false" => false, _ => fallback };
        // Fractions are stored as value/100 (0.45 for 45), so scale 100 turns them back.
        static int Number(Dictionary<string, string> values, string key, double scale, int min, int max, int fallback) =>
            double.TryParse(values.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                && Math.Round(value * scale) is var number && number >= min && number <= max ? (int)number : fallback;
        // Number parses with the invariant culture, multiplies by scale, rounds, and returns the
        // fallback when the result is not finite or is outside min..max. Example: wind strength
        // 0.45 gives 45 and water reflection 2.0 gives 200, but a stored 0.2 gives 20, which is
        // below 100, so p.WaterReflection is kept. The pack tier accepts only auto, 256 or 512.
        return p with
        {
            VisualPreset = Text("preset") is { } preset && Presets.Contains(preset) ? preset : p.VisualPreset,
            ResourcePackTier = Text("packTier") is ("auto" or "256" or "512") and var tier ? tier : p.ResourcePackTier,
            ConnectedGlass = Flag("seamless_glass", p.ConnectedGlass),
            WorldGlassReflections = Flag("divercraft_world_glass", p.WorldGlassReflections),
            FoliageMotion = Number(cfg, Prefix + "divercraft_wind_strength", 100, 0, 100, p.FoliageMotion),
            ReflectionDistance = Number(cfg, Prefix + "divercraft_reflection_distance", 1, 32, 256, p.ReflectionDistance),
            WaterReflection = Number(cfg, Prefix + "divercraft_water_reflection", 100, 100, 400, p.WaterReflection),
            MaterialRelief = Flag("enable_parallax", p.MaterialRelief),
            DayBrightness = Number(options, "dayBrightness", 1, 0, 200, p.DayBrightness)
        };
    }

    /// <summary>Transactional merge of files on top of an existing prepared draft.</summary>
    public static void AddFiles(Storage storage, Profile profile, GraphicsPreferences p, Dictionary<string, string> files)
    {
        // Formats a bool in the render_pipeline.true/false form that Read's Flag parses back.
        string toggle(bool value) => value ? "render_pipeline.true" : "render_pipeline.false";
        // Validate runs only for RTX profiles, and invalid preferences throw before any draft
        // entry is touched.
        if (!profile.IsRtx) return;
        Validate(p);
        // The options file is only rewritten if the draft already contains it; this method never
        // adds it.
        if (files.TryGetValue("radiante/options.properties", out var existing))
            files["radiante/options.properties"] =
                Update(existing, new() { ["dayBrightness"] = p.DayBrightness.ToString(CultureInfo.InvariantCulture) });
        var root = storage.Game(profile);
        // Existing state is loaded so keys written elsewhere, such as the upgrade version markers,
        // survive; unparsable or non-object content restarts from an empty object.
        var state = new JsonObject();
        var path = SafePaths.Under(root, StateFile);
        if (File.Exists(path))
            try { state = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { }
        // preset and packTier are what Read restores into the GUI; pathTracing is stored alongside
        // them.
        state["preset"] = p.VisualPreset; state["packTier"] = p.ResourcePackTier; state["pathTracing"] = p.PathTracing;
        // The state file enters the draft even when Ray Tracing is off, since the return comes
        // after it.
        files[StateFile] = state.ToJsonString(JsonFiles.Options) + "\n";
        // Only meaningful when Ray Tracing is on and the ray tracing config is part of the draft.
        if (!p.RayTracing || !files.TryGetValue("radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt", out var cfg)) return;
        // Values are written in the scale Read expects: percentages become fractions with up to
        // two decimals, so FoliageMotion 45 becomes 0.45 and WaterReflection 250 becomes 2.5,
        // while ReflectionDistance stays in blocks.
        var v = new Dictionary<string, string>
        {
            [$"{Prefix}seamless_glass"] = toggle(p.ConnectedGlass),
            [$"{Prefix}seamless_glass_scope"] = $"{Prefix}seamless_glass_scope.both",
            [$"{Prefix}divercraft_world_glass"] = toggle(p.WorldGlassReflections),
            [$"{Prefix}divercraft_wind_strength"] = (p.FoliageMotion / 100.0).ToString("0.##", CultureInfo.InvariantCulture),
            [$"{Prefix}divercraft_reflection_distance"] = p.ReflectionDistance.ToString(CultureInfo.InvariantCulture),
            [$"{Prefix}divercraft_water_reflection"] = (p.WaterReflection / 100.0).ToString("0.##", CultureInfo.InvariantCulture),
            [$"{Prefix}enable_parallax"] = toggle(p.MaterialRelief)
        };
        // With custom, the keys in this block keep whatever the config already holds; any other
        // preset overwrites them.
        if (p.VisualPreset != "custom")
        {
            // A fixed preset replaces the exposed tuning with consistent values.
            var performance = p.VisualPreset.StartsWith("performance", StringComparison.Ordinal);
            var ultra = p.VisualPreset == "ultra";
            // Gives 3 with path tracing, else 2 for performance presets and 3 otherwise; the path
            // tracing block below writes 3 again in any case.
            v[$"{Prefix}mirror_extra_bounces"] = p.PathTracing ? "3" : performance ? "2" : "3";
            v[$"{Prefix}glass_reflection"] = performance ? "0.45" : "0.5";
            // performance presets get 0.07, ultra 0.14, and balanced1440 or quality1440 0.10.
            v[$"{Prefix}water_wave_strength"] = performance ? "0.07" : ultra ? "0.14" : "0.10";
            v[$"{Prefix}pbr_sampling_mode"] = $"{Prefix}pbr_sampling.bilinear";
            v[$"{Prefix}transparent_checkerboard"] = "render_pipeline.true";
            v[$"{Prefix}divercraft_compact_output"] = "render_pipeline.true";
            v[$"{Prefix}use_sharc"] = "render_pipeline.false";
            v[$"{Prefix}froxel_fog"] = toggle(p.VolumetricFog);
            v[$"{Prefix}restir"] = "render_pipeline.false";
            v[$"{Prefix}cache_deep_bounces"] = "render_pipeline.false";
            v[$"{Prefix}capture_volumetric_cloud_indirect"] = "render_pipeline.false";
            v[$"{Prefix}post_enable_motion_blur"] = "render_pipeline.false";
            v[$"{Prefix}post_enable_dof"] = "render_pipeline.false";
            v[$"{Prefix}volumetric_cloud_view_steps"] = ultra ? "20" : "16";
            v[$"{Prefix}volumetric_cloud_light_steps"] = "4";
            v[$"{Prefix}volumetric_light_samples"] = "8";
        }
        // Runs after the preset block, so for overlapping keys the path tracing values win; with
        // custom this block is the only source of them.
        if (p.PathTracing)
        {
            v[$"{Prefix}divercraft_fast_pt"] = "render_pipeline.true";
            v[$"{Prefix}divercraft_fast_pt_blocklight"] = "render_pipeline.true";
            v[$"{Prefix}divercraft_selective_rt"] = "render_pipeline.true";
            v[$"{Prefix}divercraft_compact_output"] = "render_pipeline.true";
            v[$"{Prefix}use_sharc"] = "render_pipeline.false";
            v[$"{Prefix}froxel_fog"] = toggle(p.VolumetricFog);
            v[$"{Prefix}restir"] = "render_pipeline.false";
            v[$"{Prefix}cache_deep_bounces"] = "render_pipeline.false";
            v[$"{Prefix}transparent_checkerboard"] = "render_pipeline.true";
            // At least two bounces are written: LightBounces 1 becomes 2, while 3 stays 3.
            v[$"{Prefix}num_ray_bounces"] = Math.Max(p.LightBounces, 2).ToString(CultureInfo.InvariantCulture);
            v[$"{Prefix}mirror_extra_bounces"] = "3";
        }
        // These eight bedrock_ toggles are switched on for every preset, custom included.
        foreach (var n in new[] { "original", "enhanced", "fresnel", "shadow_tint", "glass_tint", "emission", "caustics", "medium_clamp" })
            v[Prefix + "bedrock_" + n] = "render_pipeline.true";
        // Update keeps the rest of the draft config and replaces only these keys, one line each.
        files["radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt"] = Update(cfg, v);
    }

    /// <summary>Visuals v1: Divercraft glass control, natural displacement, native distance, wider water.</summary>
    public static void Upgrade(Storage storage, Profile profile)
    {
        if (!profile.IsRtx) return;
        var root = storage.Game(profile);
        var statePath = SafePaths.Under(root, StateFile);
        var state = new JsonObject();
        if (File.Exists(statePath))
            try { state = JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { }
        // The marker is compared as text, so a JSON number 1 or the string "1" both mark it done;
        // an unreadable state file counts as not yet upgraded.
        if (state["visualsVersion"]?.ToString() == "1") return;
        var add = new Dictionary<string, string>();
        var relative = "radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt";
        var path = SafePaths.Under(root, relative);
        if (File.Exists(path))
        {
            var text = File.ReadAllText(path);
            var values = Pairs(text);
            // These defaults go only to keys the user has not set, so existing tuning is kept,
            // while the seamless glass pair below is forced either way. The written 0.45 reads
            // back as FoliageMotion 45 and 2.0 as WaterReflection 200.
            var changes = new Dictionary<string, string>(new[] {
                new KeyValuePair<string, string>($"{Prefix}divercraft_world_glass", "render_pipeline.true"),
                new($"{Prefix}divercraft_wind_strength", "0.45"),
                new($"{Prefix}divercraft_reflection_distance", "160"),
                new($"{Prefix}divercraft_water_reflection", "2.0")
            }.Where(pair => !values.ContainsKey(pair.Key)));
            changes[$"{Prefix}seamless_glass"] = "render_pipeline.true";
            changes[$"{Prefix}seamless_glass_scope"] = $"{Prefix}seamless_glass_scope.both";
            add[relative] = Update(text, changes);
        }
        var options = SafePaths.Under(root, "radiante/options.properties");
        // firstPersonShadow is only set when the options file already exists.
        if (File.Exists(options))
            add["radiante/options.properties"] = Update(File.ReadAllText(options), new Dictionary<string, string> { ["firstPersonShadow"] = "true" });
        // The marker is stored even when neither config file exists, so the migration does not run
        // again.
        state["visualsVersion"] = 1;
        add[StateFile] = state.ToJsonString(JsonFiles.Options) + "\n";
        // Each run gets its own backup folder, named by UTC time plus six characters of a new
        // GUID, so two runs in the same second do not collide.
        var backup = Path.Combine(storage.Root, "backups", "visuals", profile.Id, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        foreach (var (rel, value) in add)
        {
            var target = SafePaths.Under(root, rel);
            // Files whose content would not change are neither backed up nor rewritten.
            if (File.Exists(target) && File.ReadAllText(target) == value) continue;
            // The old file is copied to the same relative path inside the backup folder before
            // AtomicFile writes the new text.
            if (File.Exists(target)) { var copy = SafePaths.Under(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(target, copy); }
            AtomicFile.WriteText(target, value);
        }
    }

    /// <summary>Visuals v2: aligns existing Java Divercraft profiles with native preset defaults.</summary>
    public static void UpgradeClarity(Storage storage, Profile profile)
    {
        if (!profile.IsRtx) return;
        var root = storage.Game(profile);
        var statePath = SafePaths.Under(root, StateFile);
        var state = new JsonObject();
        if (File.Exists(statePath))
            try { state = JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { }
        if (state["clarityVersion"]?.ToString() == "1") return;
        var add = new Dictionary<string, string>();
        var optionsPath = SafePaths.Under(root, "radiante/options.properties");
        if (File.Exists(optionsPath))
        {
            var text = File.ReadAllText(optionsPath);
            var values = Pairs(text);
            // Brightness is set to 50 only when it is missing or still exactly 25; any other value
            // the user chose is left.
            if (!values.TryGetValue("dayBrightness", out var bright) || bright == "25")
                add["radiante/options.properties"] = Update(text, new Dictionary<string, string> { ["dayBrightness"] = "50" });
        }
        // A missing preset counts as custom, so only presets starting with performance skip the
        // temporal change below.
        var fixedPreset = (state["preset"]?.ToString() ?? "custom").StartsWith("performance", StringComparison.Ordinal);
        var settingsPath = SafePaths.Under(root, GraphicsSettings.VulkanSettingsFile);
        if (!fixedPreset && File.Exists(settingsPath))
            try
            {
                // Only the pair selective true and temporal true is changed, by turning temporal
                // off. A non-boolean value under either key throws InvalidOperationException,
                // which is caught and leaves the file alone.
                if (JsonNode.Parse(File.ReadAllText(settingsPath)) is JsonObject settings && settings["selective"]?.GetValue<bool>() == true
                    && settings["temporal"]?.GetValue<bool>() == true)
                {
                    settings["temporal"] = false;
                    add[GraphicsSettings.VulkanSettingsFile] = settings.ToJsonString(JsonFiles.Options) + "\n";
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
        // The marker is written even when no file needed changes.
        state["clarityVersion"] = 1;
        add[StateFile] = state.ToJsonString(JsonFiles.Options) + "\n";
        // Backups go to a clarity folder, kept apart from the other migrations; the loop is the
        // same skip-unchanged, back-up-then-write sequence as in Upgrade.
        var backup = Path.Combine(storage.Root, "backups", "clarity", profile.Id, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        foreach (var (rel, value) in add)
        {
            var target = SafePaths.Under(root, rel);
            if (File.Exists(target) && File.ReadAllText(target) == value) continue;
            if (File.Exists(target)) { var copy = SafePaths.Under(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(target, copy); }
            AtomicFile.WriteText(target, value);
        }
    }

    /// <summary>Visuals v3: repairs fast fixed presets but preserves unknown/custom Java FPT motion.</summary>
    public static void UpgradeRealism(Storage storage, Profile profile)
    {
        if (!profile.IsRtx) return;
        var root = storage.Game(profile);
        var statePath = SafePaths.Under(root, StateFile);
        var state = new JsonObject();
        if (File.Exists(statePath))
            try { state = JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject ?? new JsonObject(); }
            catch (System.Text.Json.JsonException) { }
        // This migration is marked done with 3, not 1, compared as text like the others.
        if (state["realismVersion"]?.ToString() == "3") return;
        var add = new Dictionary<string, string>();
        var config = SafePaths.Under(root, "radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt");
        var pipelinePath = SafePaths.Under(root, "radiante/pipeline.yaml");
        // A missing pipeline file reads as empty text, which matters for the nrd_signals decision
        // below.
        var pipeline = File.Exists(pipelinePath) ? File.ReadAllText(pipelinePath) : "";
        var updatedPipeline = pipeline;
        // The pipeline is only edited when a line reads exactly mode: PRESET, with optional
        // whitespace after the colon.
        var presetMode = Regex.IsMatch(pipeline, @"(?m)^mode:\s*PRESET\s*$");
        if (File.Exists(pipelinePath) && presetMode)
        {
            // Swaps the rt_dlss preset name for rt_nrd_dlss; longer names that only start with
            // rt_dlss do not match, because the pattern is anchored to the line end.
            updatedPipeline = Regex.Replace(pipeline, @"(?m)^presetName:\s*render_pipeline\.preset\.rt_dlss\s*$",
                "presetName: render_pipeline.preset.rt_nrd_dlss");
            // Turns ray_reconstruction off: the value must follow the name, with at most one type
            // line between them, and $1 keeps everything up to the value.
            updatedPipeline = Regex.Replace(updatedPipeline,
                @"(?ms)(name:\s*render_pipeline\.module\.dlss\.attribute\.ray_reconstruction\s*(?:type:[^\n]*\n\s*)?value:\s*)render_pipeline\.true",
                "$1render_pipeline.false");
            // The pipeline joins the batch only when one of the two replacements changed it.
            if (updatedPipeline != pipeline) add["radiante/pipeline.yaml"] = updatedPipeline;
        }
        // Checked on the rewritten text; only a preset named exactly rt_nrd counts, so rt_nrd_dlss
        // from the swap above does not.
        var native = Regex.IsMatch(updatedPipeline, @"(?m)^presetName:\s*render_pipeline\.preset\.rt_nrd\s*$");
        if (File.Exists(config))
        {
            var text = File.ReadAllText(config);
            var values = Pairs(text);
            // Keys in this set are overwritten unconditionally; the Default calls below set keys
            // only when they are missing or still hold an older default.
            var safe = new Dictionary<string, string>
            {
                [$"{Prefix}post_enable_motion_blur"] = "render_pipeline.false",
                [$"{Prefix}post_enable_dof"] = "render_pipeline.false",
                [$"{Prefix}transparent_checkerboard"] = "render_pipeline.true",
                [$"{Prefix}divercraft_compact_output"] = "render_pipeline.true",
                [$"{Prefix}divercraft_selective_rt"] = "render_pipeline.true",
                [$"{Prefix}use_sharc"] = "render_pipeline.false",
                [$"{Prefix}froxel_fog"] = "render_pipeline.false",
                [$"{Prefix}restir"] = "render_pipeline.false",
                [$"{Prefix}cache_deep_bounces"] = "render_pipeline.false",
                [$"{Prefix}capture_volumetric_cloud_indirect"] = "render_pipeline.false",
                [$"{Prefix}volumetric_light_mode"] = $"{Prefix}volumetric_light_mode.vanilla"
            };
            // Example: water reflection 2.0 (the value Upgrade writes) becomes 1.0, and a missing
            // key is also set to 1.0, but a user value such as 1.5 is kept.
            void Default(string key, string old, string value)
            {
                if (!values.TryGetValue(Prefix + key, out var current) || current == old)
                    safe[Prefix + key] = value;
            }
            // With native rt_nrd the NRD signals are turned off, otherwise on; when the pipeline
            // file has text but is not in preset mode, the key is left as it is.
            if (presetMode || string.IsNullOrEmpty(pipeline))
                safe[$"{Prefix}nrd_signals"] = native ? "render_pipeline.false" : "render_pipeline.true";
            foreach (var n in new[] { "original", "enhanced", "fresnel", "shadow_tint", "glass_tint", "emission", "caustics", "medium_clamp" })
                safe[Prefix + "bedrock_" + n] = "render_pipeline.true";
            Default("divercraft_water_reflection", "2.0", "1.0");
            Default("glass_reflection", "0.65", "0.5");
            Default("water_wave_strength", "0.18", "0.10");
            Default("mirror_extra_bounces", "5", "3");
            Default("volumetric_cloud_view_steps", "48", "20");
            Default("volumetric_cloud_light_steps", "8", "4");
            Default("volumetric_light_samples", "24", "8");
            var fixedPreset = state["preset"]?.ToString();
            // Ultra keeps volumetric clouds; other presets move only the old volumetric value to
            // vanilla.
            if (fixedPreset != "ultra")
                Default("cloud_mode", $"{Prefix}cloud_mode.volumetric", $"{Prefix}cloud_mode.vanilla");
            // Skipped when fast path tracing is on; otherwise an old 4 becomes 2 for ultra and 1
            // for every other preset.
            if (values.GetValueOrDefault(Prefix + "divercraft_fast_pt") != "render_pipeline.true")
                Default("num_ray_bounces", "4", fixedPreset == "ultra" ? "2" : "1");
            // The sampling and parallax repairs apply only to the profile with this exact id.
            if (profile.Id == "26.3-hyper-rtx")
            {
                // Preserve a deliberate custom choice; only the old nearest default is repaired.
                Default("pbr_sampling_mode", $"{Prefix}pbr_sampling.nearest", $"{Prefix}pbr_sampling.bilinear");
                // Parallax stays as set for quality1440 and ultra; for other presets an enabled
                // value is turned off, while an explicitly disabled one stays off.
                if (fixedPreset is not ("quality1440" or "ultra"))
                    Default("enable_parallax", "render_pipeline.true", "render_pipeline.false");
            }
            add["radiante/shaders/world/ray_tracing/vanilla-pt.zip.txt"] = Update(text, safe);
        }
        var optionsPath = SafePaths.Under(root, "radiante/options.properties");
        if (File.Exists(optionsPath))
            add["radiante/options.properties"] = Update(File.ReadAllText(optionsPath), new Dictionary<string, string>
            {
                ["firstPersonShadow"] = "true"
            });
        var settingsPath = SafePaths.Under(root, GraphicsSettings.VulkanSettingsFile);
        // Whenever it exists, the Vulkan settings file is replaced wholesale with selective and
        // temporal both true, whatever it held before.
        if (File.Exists(settingsPath)) add[GraphicsSettings.VulkanSettingsFile] = "{\"selective\":true,\"temporal\":true}\n";
        var gameOptionsPath = SafePaths.Under(root, "options.txt");
        if (File.Exists(gameOptionsPath))
        {
            var original = File.ReadAllText(gameOptionsPath);
            // Render distances above 12 in the game's options.txt are capped, so renderDistance:16
            // becomes renderDistance:12; values of 12 or less are left as they are.
            var updated = Regex.Replace(original, @"(?m)^renderDistance:(\d+)\r?$", m => int.TryParse(m.Groups[1].Value, out var d) && d > 12 ? "renderDistance:12" : m.Value);
            if (updated != original) add["options.txt"] = updated;
        }
        // Set after all edits are collected, so the marker is written in the same batch as the
        // file changes.
        state["realismVersion"] = 3;
        add[StateFile] = state.ToJsonString(JsonFiles.Options) + "\n";
        // Backups for this migration go under realism; unchanged files are skipped exactly as in
        // the other upgrades.
        var backup = Path.Combine(storage.Root, "backups", "realism", profile.Id, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        foreach (var (rel, value) in add)
        {
            var target = SafePaths.Under(root, rel);
            if (File.Exists(target) && File.ReadAllText(target) == value) continue;
            if (File.Exists(target)) { var copy = SafePaths.Under(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(target, copy); }
            AtomicFile.WriteText(target, value);
        }
    }
}
