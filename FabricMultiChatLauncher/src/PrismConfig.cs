/*
 * Writes the launcher's global settings file and one instance's settings and component list. Both
 * settings files go through IniFile, so unrelated sections survive. TryAdd keys act as defaults
 * that keep any existing value, while direct assignments, mostly Java and memory, are forced on
 * every call.
 */
using System.Globalization;
namespace FabricMultiChat.Launcher;

public static class PrismConfig {

    public static void WriteGlobal(Storage storage, string java, Profile? profile = null) {
        var values = IniFile.Read(Path.Combine(storage.PrismRoot, "prismlauncher.cfg"));
        values.TryAdd("Language", "es");
        values.TryAdd("ApplicationTheme", "dark");
        values.TryAdd("IconTheme", "pe_colored");
        values.TryAdd("PastebinURL", "");
        values["JavaPath"] = QtPath(java);
        // Without a profile, the Java version comes from the "26.3-fluid" catalog entry.
        values["JavaVersion"] = Toolchain.JavaTool(profile ?? Catalog.Get("26.3-fluid")).Version;
        values["JavaArchitecture"] = "amd64";
        values["IgnoreJavaWizard"] = "true";
        values["UserAskedAboutAutomaticJavaDownload"] = "true";
        values["AutomaticJavaSwitch"] = "false";
        values["AutomaticJavaDownload"] = "false";
        values.TryAdd("CloseAfterLaunch", "true");
        values.TryAdd("QuitAfterGameStop", "true");
        values.TryAdd("MinMemAlloc", "1024");
        values.TryAdd("MaxMemAlloc", "4096");
        values.TryAdd("ShowConsole", "false");
        values.TryAdd("ShowConsoleOnError", "true");
        IniFile.Write(Path.Combine(storage.PrismRoot, "prismlauncher.cfg"), values);
    }

    public static void WriteInstance(Storage storage, Profile profile, string java, int memoryMb) {
        var root = storage.Instance(profile);
        Directory.CreateDirectory(storage.Game(profile));

        var cfgPath = Path.Combine(root, "instance.cfg");
        var values = IniFile.Read(cfgPath);
        // A stored name is kept only when it is custom: present, not ending in the suffix, and not
        // one of the four listed names; otherwise it is reset to the prefix plus the profile
        // title.
        if (values.ContainsKey("name") && !values["name"].EndsWith(" - Fabric MultiChat", StringComparison.Ordinal)
            && !new[]{"Calvitro · 26.3 · FPS y TNT","Calvitro · 26.3 · RT unificado","Calvitro · 26.3 · Sin DiverTools","Calvitro · 26.3 · Hiperrealista RT"}.Contains(values["name"])) {
        } else {
            values["name"] = "Calvitro · " + profile.Title;
        }
        values.TryAdd("iconKey", profile.UsesRadiante ? "diamond" : "grass");
        values["InstanceType"] = "OneSix";
        values["ConfigVersion"] = "1.2";
        values["OverrideMemory"] = "true";
        values["MinMemAlloc"] = "1024";
        // Requested memory is clamped to 2048–16384 MB, so 1024 is written as "2048" and 20000 as
        // "16384"; invariant culture keeps the digits plain.
        values["MaxMemAlloc"] = Math.Clamp(memoryMb, 2048, 16384).ToString(CultureInfo.InvariantCulture);
        values["OverrideJavaLocation"] = "true";
        values["OverrideJavaArgs"] = "true";
        values["AutomaticJava"] = "false";
        values["JavaPath"] = QtPath(java);
        values["JavaVersion"] = Toolchain.JavaTool(profile).Version;
        values["JavaArchitecture"] = "amd64";
        // Profiles with UsesRadiante or IsTurbo set also get an 8 MB thread stack.
        values["JvmArgs"] = "--enable-native-access=ALL-UNNAMED" + (profile.UsesRadiante || profile.IsTurbo ? " -Xss8M" : "");
        IniFile.Write(cfgPath, values);

        // The loader version is the same Catalog.LoaderVersion that InstallAsync requires in the
        // pack manifest.
        var pack = new {
            formatVersion = 1,
            components = new[] {
                new { uid = "net.minecraft", version = profile.GameVersion },
                new { uid = "net.fabricmc.intermediary", version = profile.GameVersion },
                new { uid = "net.fabricmc.fabric-loader", version = Catalog.LoaderVersion }
            }
        };
        JsonFiles.Write(Path.Combine(root, "mmc-pack.json"), pack);
    }

    /// <summary>
    /// Turns backslashes into forward slashes, e.g. C:\Java\bin\javaw.exe becomes
    /// C:/Java/bin/javaw.exe.
    /// </summary>
    static string QtPath(string path) => path.Replace('\\', '/');
}
