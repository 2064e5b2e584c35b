/*
 * Holds the user's saved choices, with per-profile lookups for memory and DiverTools.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FabricMultiChat.Launcher;

public sealed class UserSettings
{
    public string SelectedProfile { get; set; } = Catalog.DefaultProfile;
    public string? RayTracingInstance { get; set; }
    public Dictionary<string, int> MemoryMb { get; set; } = [];
    public Dictionary<string, bool> DiverToolsEnabled { get; set; } = [];
    public bool CheckUpdatesOnStartup { get; set; } = true;

    /// <summary>
    /// A missing entry or null map falls back to the profile default, and the result is clamped to
    /// 2048–16384 MB, e.g. 1024 becomes 2048.
    /// </summary>
    public int MemoryFor(Profile p) => Math.Clamp(MemoryMb?.GetValueOrDefault(p.Id, p.DefaultMemoryMb) ?? p.DefaultMemoryMb, 2048, 16384);
    public bool ToolsFor(Profile p)
    {
        if (DiverToolsEnabled is null)
            return p.Id != "26.3-clean-rtx";
        // Profiles without an entry default to on, except the 26.3-clean-rtx alias.
        return DiverToolsEnabled.GetValueOrDefault(p.Id, p.Id != "26.3-clean-rtx");
    }
}
