/*
 * Defines the game profiles and the fixed catalog they come from. Profile flags are derived from
 * suffixes or exact matches of the id. The catalog also resolves one alias id that is not in its
 * list.
 */
namespace FabricMultiChat.Launcher;

public sealed record Profile(string Id, string Title, string GameVersion, string Tag, string Description,
    string PackFile, int DefaultMemoryMb, string[] Features)
{
    /// <summary>
    /// Used as the Prism instance id, e.g. id 26.3-fluid gives fabricmultichat-26.3-fluid.
    /// </summary>
    public string InstanceId => "fabricmultichat-" + Id;
    public bool IsRtx => Id.EndsWith("rtx", StringComparison.Ordinal);
    public bool IsDx12 => Id == "26.3-dx12";
    /// <summary>
    /// The DX12 id counts as AMD, so UsesRadiante is true for it as well as for ids ending in rtx
    /// or amd. IsTurbo holds only for 26.3-fluid, while IsFluid matches every id ending in fluid.
    /// </summary>
    public bool IsAmd => Id.EndsWith("amd", StringComparison.Ordinal) || IsDx12;
    public bool UsesRadiante => IsRtx || IsAmd;
    public bool IsFluid => Id.EndsWith("fluid", StringComparison.Ordinal);
    public bool IsTurbo => Id == "26.3-fluid";
    public bool HasDiverTools => true;
}

/// <summary>Catalog of MultiChat modpacks.</summary>
public static class Catalog
{
    public const string Version = "0.2.45";
    public const string DefaultProfile = "26.3-fluid";
    public const string LoaderVersion = "0.19.5";

    /// <summary>
    /// The pack file names repeat the version and game version as literal text, so changing Version
    /// doesn't update them.
    /// </summary>
    public static readonly Profile[] Profiles =
    [
        new("26.3-fluid", "26.3 · Fluidez Máxima", "26.3", "ALTO RENDIMIENTO", "Resolución nativa sin RT, con límites configurables de TNT, humo, escombros y sonidos para reducir tirones.", "Calvitro-0.2.45-mc26.3-fluid.mrpack", 4096, ["Multichat", "DiverTools", "Vulkan nativo", "Lithium", "FerriteCore", "Entity Culling", "Protección visual TNT", "F8: rendimiento y TNT"]),
        new("1.21.4-fluid", "1.21.4 · Pack fluido", "1.21.4", "RECOMENDADO", "Optimización y utilidades para jugar con el pack del servidor.", "Calvitro-0.2.45-mc1.21.4-fluid.mrpack", 4096, ["Multichat", "Chat vanilla", "DiverTools", "ImmediatelyFast", "Entity Culling", "Sodium"]),
        new("1.21.11-fluid", "1.21.11 · Pack fluido", "1.21.11", "CALVITRO", "Optimización y utilidades en Minecraft 1.21.11.", "Calvitro-0.2.45-mc1.21.11-fluid.mrpack", 4096, ["Multichat", "Chat vanilla", "DiverTools", "ImmediatelyFast", "Entity Culling", "Sodium"]),
        new("26.1-fluid", "26.1 · Pack fluido", "26.1", "CALVITRO", "Ajustes moderados y mejoras de renderizado para jugar con el pack del servidor.", "Calvitro-0.2.45-mc26.1-fluid.mrpack", 4096, ["Multichat", "Chat vanilla", "DiverTools", "ImmediatelyFast", "Entity Culling", "Sodium"]),
        new("26.3-rtx", "26.3 · Trazado de Rayos", "26.3", "DLSS / FSR", "Trazado de rayos pulido sobre Vulkan, con agua estable, cielo diurno equilibrado, animaciones fluidas y DiverTools opcionales.", "Calvitro-0.2.45-mc26.3-rtx.mrpack", 6144, ["Multichat", "Chat vanilla", "RT selectivo pulido", "Nativa / DLSS / FSR", "FSR 4 o 3.1 según GPU", "Agua estable", "Animaciones fluidas", "Frame Generation opcional", "F6: ajustes completos"]),
        new("26.3-hyper-rtx", "26.3 · Gráficos Hiperrealistas", "26.3", "PBR 256/512", "Materiales PBR CC0 en bloques, mobs, armaduras e ítems (256px/512px según VRAM), relieve POM, cristal continuo y animaciones fluidas.", "Calvitro-0.2.45-mc26.3-hyper-rtx.mrpack", 6144, ["Multichat", "Bloques, mobs e ítems PBR", "Ítems 3D y agarre real", "Combate Actions & Stuff", "Ray Tracing o Path Tracing", "Nativa / DLSS / FSR", "F6: ajustes completos"])
    ];

    /// <summary>
    /// The alias 26.3-clean-rtx returns a copy of 26.3-rtx with only Id replaced, so its InstanceId
    /// follows the alias, and IsRtx stays true because the alias also ends in rtx. Any other id
    /// must match exactly, and an unknown id throws ArgumentException.
    /// </summary>
    public static Profile Get(string id) =>
        id == "26.3-clean-rtx"
            ? Profiles.Single(p => p.Id == "26.3-rtx") with { Id = id }
            : Profiles.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Perfil desconocido.");

    /// <summary>
    /// Accepts exactly the ids Get resolves, so true means Get won't throw.
    /// </summary>
    public static bool Contains(string id) => id == "26.3-clean-rtx" || Profiles.Any(p => p.Id == id);
}
