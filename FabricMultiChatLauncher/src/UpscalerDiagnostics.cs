using System.Text.Json;
using System.Text.Json.Nodes;

namespace FabricMultiChat.Launcher;

/// <summary>What the renderer last reported, shaped like the DX12 report.</summary>
public sealed class UpscalerStatus
{
    public bool Active { get; set; }
    public string Upscaler { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Version { get; set; } = "";
    public ulong Frames { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>Selected is the provider saved by the graphics window; Status is null when there is no usable report.</summary>
public sealed record UpscalerReport(string Selected, UpscalerStatus? Status);

public static class UpscalerDiagnostics
{
    /// <summary>Written by the renderer beside the saved selection.</summary>
    public const string StatusFile = "radiante/calvitro-vulkan/status.json";

    public static UpscalerReport Read(Storage storage, Profile profile)
    {
        var root = storage.Game(profile);
        var selected = "native";
        UpscalerStatus? status = null;
        try { selected = JsonFiles.Read<JsonObject>(SafePaths.Under(root, GraphicsSettings.VulkanUpscalerFile))?["provider"]?.GetValue<string>() ?? selected; }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { }
        // A file over 8192 bytes counts as no report and is never parsed.
        var path = SafePaths.Under(root, StatusFile);
        try { if (File.Exists(path) && new FileInfo(path).Length <= 8192) status = JsonFiles.Read<UpscalerStatus>(path); }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return new(selected, status);
    }

    static string Label(string upscaler) => upscaler switch { "dlss" => "DLSS", "fsr" => "FSR", _ => "Resolución nativa" };

    /// <summary>The first matching case wins: no report, a recorded error, another provider, no frames yet, then the last session.</summary>
    public static string Describe(UpscalerReport report)
    {
        var selected = "Selección: " + Label(report.Selected);
        if (report.Status is not { } status) return selected + ". Se comprobará al abrir un mundo con este perfil.";
        if (!string.IsNullOrWhiteSpace(status.Error)) return "Último registro: " + Label(status.Upscaler) + " no se pudo activar. Consulta el registro del perfil.";
        if (status.Upscaler != report.Selected) return selected + ". El último registro corresponde a " + Label(status.Upscaler) + "; aplica los ajustes y reinicia Minecraft.";
        if (!status.Active || status.Frames == 0) return selected + ". Todavía no hay fotogramas confirmados de una partida.";
        return $"Última partida: {Label(status.Upscaler)} activo · {status.Provider} {status.Version} · {status.Frames:N0} fotogramas procesados.";
    }

    /// <summary>The text the graphics window copies to the clipboard.</summary>
    public static string Export(Storage storage, Profile profile)
    {
        var report = Read(storage, profile);
        return $"Perfil: {profile.Id}\nSelección: {report.Selected}\nProveedor FSR real: {report.Status?.Provider ?? "sin registro"}\n" +
            $"Versión: {report.Status?.Version ?? "sin registro"}\nFotogramas procesados: {report.Status?.Frames ?? 0}\nEstado: {Describe(report)}\n";
    }
}
