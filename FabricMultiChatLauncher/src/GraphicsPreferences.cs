/*
 * Holds one immutable set of launcher graphics settings with defaults, and checks them against a
 * Profile before use. Validate first hands the record to RtVisuals.Validate, then runs its own
 * range, allowed-value and profile checks in a fixed order. The first failing check throws
 * ArgumentException with a Spanish message, so a caller sees only one problem at a time.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FabricMultiChat.Launcher;

/// <summary>
/// Properties are init-only, so a changed setting means a new copy made with a with-expression.
/// </summary>
public sealed record GraphicsPreferences
{
    /// <summary>
    /// Validate accepts 4–32 here and 5–32 for SimulationDistance, and the defaults 8 and 5 fit
    /// those ranges.
    /// </summary>
    public int RenderDistance { get; init; } = 8;
    public int SimulationDistance { get; init; } = 5;
    public int MaxFps { get; init; } = 120;
    public int BackgroundFps { get; init; } = 60;
    public bool Vsync { get; init; }
    public bool RayTracing { get; init; }
    public bool NativeRayTracing { get; init; }
    public string VulkanUpscaler { get; init; } = "dlss";
    public bool SelectiveRayTracing { get; init; } = true;
    public bool LightTemporalFilter { get; init; } = true;
    public bool PlayerReflections { get; init; } = true;
    public bool ClearWater { get; init; }
    public string DlssMode { get; init; } = "balanced";
    public string FsrMode { get; init; } = "balanced";
    public string Dx12Upscaler { get; init; } = "fsr";
    public bool NativeAaEnabled { get; init; } = true;
    public int NativeAaSharpness { get; init; } = 30;
    /// <summary>
    /// Zero is accepted apart from the 50–100 range, and the error message names it the automatic
    /// choice.
    /// </summary>
    public int FsrScalePercent { get; init; }
    public int FsrSharpness { get; init; } = 20;
    public string OutputResolution { get; init; } = "NATIVE";
    public double TextureMipBias { get; init; }
    public string FrameGeneration { get; init; } = "off";
    public bool Reflex { get; init; }
    public int LightBounces { get; init; } = 2;
    public bool CachedLighting { get; init; } = true;
    public bool RadianceCache { get; init; }
    public bool RayReordering { get; init; }
    public bool VolumetricFog { get; init; }
    public string Clouds { get; init; } = "vanilla";
    public string VisualPreset { get; init; } = "custom";
    public bool ConnectedGlass { get; init; } = true;
    public bool WorldGlassReflections { get; init; } = true;
    public int FoliageMotion { get; init; } = 45;
    public int ReflectionDistance { get; init; } = 160;
    public int WaterReflection { get; init; } = 100;
    public int DayBrightness { get; init; } = 50;
    public bool MaterialRelief { get; init; }
    public bool PathTracing { get; init; }
    public string ResourcePackTier { get; init; } = "auto";

    /// <summary>
    /// Returns nothing and changes nothing; it only throws on the first rule broken.
    /// </summary>
    public void Validate(Profile profile)
    {
        RtVisuals.Validate(this);
        // Simulation may exceed rendering only up to 5: with RenderDistance 4 the cap is Max(5, 4)
        // = 5, so 5 passes, but with RenderDistance 12 a SimulationDistance of 16 fails.
        if (RenderDistance is < 4 or > 32 || SimulationDistance is < 5 or > 32 || SimulationDistance > Math.Max(5, RenderDistance))
            throw new ArgumentException("La simulación debe usar al menos 5 chunks y no superar el renderizado cuando este sea mayor que 5.");
        if (MaxFps is < 30 or > 1000 || BackgroundFps is < 10 or > 1000) throw new ArgumentException("Los límites de FPS no son válidos.");
        if (DlssMode is not ("quality" or "balanced" or "performance" or "dlaa") || FrameGeneration is not ("off" or "dlss" or "fsr")) throw new ArgumentException("El modo de escalado o de generación no es válido.");
        if (FsrMode is not ("native" or "quality" or "balanced" or "performance" or "ultra")) throw new ArgumentException("El modo FSR no es válido.");
        if (VulkanUpscaler is not ("native" or "dlss" or "fsr")) throw new ArgumentException("Elige resolución nativa, DLSS o FSR.");
        // On a non-DX12 profile only "fsr" passes, which the default already is.
        if (Dx12Upscaler is not ("fsr" or "dlss") || !profile.IsDx12 && Dx12Upscaler != "fsr")
            throw new ArgumentException("La selección FSR/DLSS por DirectX 12 solo está disponible en el perfil DX12.");
        if (NativeAaSharpness is < 0 or > 100) throw new ArgumentException("La nitidez del suavizado nativo debe estar entre 0 y 100.");
        // The range check rejects 1–49, so 40 fails while 0 and 50 pass.
        if (FsrScalePercent is < 0 or > 100 or (> 0 and < 50) || FsrSharpness is < 0 or > 100) throw new ArgumentException("La escala FSR debe ser automática o de 50–100 %, y la nitidez de 0–100.");
        if (OutputResolution is not ("NATIVE" or "P1440" or "P1080" or "P900" or "P720" or "CUSTOM")) throw new ArgumentException("La resolución de salida no es válida.");
        // IsFinite turns away NaN and infinities, which the range comparisons alone would not
        // catch; -0.5 passes, 0.5 fails.
        if (!double.IsFinite(TextureMipBias) || TextureMipBias < -2 || TextureMipBias > 0) throw new ArgumentException("El detalle de texturas debe estar entre -2 y 0.");
        if (LightBounces is < 1 or > 128 || Clouds is not ("off" or "vanilla" or "volumetric")) throw new ArgumentException("La calidad de iluminación no es válida.");
        // With the defaults CachedLighting true and RadianceCache false, turning on RayTracing for
        // a DX12 or RTX profile fails until RadianceCache is also turned on.
        if ((profile.IsDx12 || profile.IsRtx) && RayTracing && CachedLighting && !RadianceCache)
            throw new ArgumentException("Para reutilizar iluminación en el primer rebote, activa también la caché de iluminación.");
        if (ResourcePackTier is not ("auto" or "256" or "512")) throw new ArgumentException("Elige una resolución PBR válida (automática, 256px o 512px).");
        // SelectiveRayTracing defaults to true, so a non-RTX profile passes only after it is set
        // to false.
        if (!profile.IsRtx && (NativeRayTracing || SelectiveRayTracing || ClearWater || PathTracing)) throw new ArgumentException("El RT selectivo nativo corresponde al perfil Vulkan RTX.");
        if (!profile.UsesRadiante && (RayTracing || FrameGeneration != "off")) throw new ArgumentException("El trazado y Frame Gen solo están integrados en los perfiles RTX y AMD FSR experimentales.");
        // Blocks DLSS frame generation and Reflex on AMD, leaving "fsr" as the only frame
        // generation mode there.
        if (profile.IsAmd && (FrameGeneration == "dlss" || Reflex)) throw new ArgumentException("El perfil AMD utiliza FSR Frame Gen y no admite DLSS ni NVIDIA Reflex.");
        // Frame generation requires RayTracing even on profiles where the UsesRadiante check allows it,
        // so both checks must hold together.
        if (!RayTracing && FrameGeneration != "off") throw new ArgumentException("Esta integración necesita el renderizador RTX para generar fotogramas. Desactiva Frame Gen o activa RTX.");
    }
}
