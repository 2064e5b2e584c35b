namespace FabricMultiChat.Launcher;

/// <summary>The primary display adapter; Name is empty when none was found.</summary>
public sealed record GpuInfo(string Name, long VideoMemory)
{
    public string Summary => $"{Name} · {VideoMemory / 1073741824d:0.#} GB de VRAM";
    /// <summary>512 px textures from 12 GB of video memory, 256 px below, as the window's tier labels say.</summary>
    public string RecommendedPbrTier => VideoMemory >= 12L << 30 ? "512" : "256";
}

public static class GpuDetector
{
    const string AdapterClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Takes the display adapter with the most video memory from the registry. Off Windows, or when
    /// nothing can be read, the answer has no name and auto means 256.
    /// </summary>
    public static GpuInfo DetectPrimary()
    {
        var best = new GpuInfo("", 0);
        if (!OperatingSystem.IsWindows()) return best;
        using var adapters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AdapterClass);
        foreach (var id in adapters?.GetSubKeyNames() ?? [])
            try
            {
                using var adapter = adapters!.OpenSubKey(id);
                var memory = adapter?.GetValue("HardwareInformation.qwMemorySize") is long size ? size : 0;
                if (adapter?.GetValue("DriverDesc") is string name && memory > best.VideoMemory) best = new(name, memory);
            }
            // Some subkeys of the class, such as Properties, refuse to be opened.
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return best;
    }

    /// <summary>"auto" takes the detected recommendation; the name starts with the prefix ApplyHyperResourcePackTier filters on.</summary>
    public static string ResolvePbrPackName(string tier) =>
        "Calvitro-Hyperreal-PBR-" + (tier == "auto" ? DetectPrimary().RecommendedPbrTier : tier) + ".zip";
}
