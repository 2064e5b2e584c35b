/*
 * Repairs loaded settings: fills empty maps, keeps the ray-tracing choice to one of two ids, and
 * maps old or unknown selected ids onto current catalog profiles.
 */
namespace FabricMultiChat.Launcher;

public static class ProfilePreferences {
    public static void Normalize(Storage storage, UserSettings settings) {
        settings.MemoryMb ??= [];
        settings.DiverToolsEnabled ??= [];
        if (settings.SelectedProfile == "26.3-clean-rtx") settings.RayTracingInstance = "26.3-clean-rtx";
        if (settings.RayTracingInstance is not "26.3-rtx" and not "26.3-clean-rtx")
            settings.RayTracingInstance = RecentActivity("26.3-clean-rtx", storage) > RecentActivity("26.3-rtx", storage) ? "26.3-clean-rtx" : "26.3-rtx";
        if (settings.SelectedProfile == "26.1") settings.SelectedProfile = "26.1-fluid";
        if (!Catalog.Contains(settings.SelectedProfile))
            settings.SelectedProfile = settings.SelectedProfile is "26.3-amd" or "26.3-dx12" ? settings.RayTracingInstance : "26.3-fluid";
        // Runs after the ray-tracing choice is fixed, so 26.3-rtx resolves to whichever instance
        // was picked.
        if (settings.SelectedProfile == "26.3-rtx") settings.SelectedProfile = settings.RayTracingInstance;
    }

    static DateTime RecentActivity(string id, Storage storage) {
        var profile = Catalog.Get(id);
        var log = Path.Combine(storage.Game(profile), "logs", "latest.log");
        return File.Exists(log) ? File.GetLastWriteTimeUtc(log) : File.GetLastWriteTimeUtc(storage.StatePath(profile));
    }
}
