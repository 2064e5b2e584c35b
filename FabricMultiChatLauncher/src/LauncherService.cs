/*
 * Prepares, repairs and starts game profiles through an external Prism process. One Downloads
 * helper, built from the storage cache, is shared by the toolchain and the profile installer.
 * Installs and graphics changes first refuse while the engine is running, then hold an exclusive
 * lock file under the storage root so a second such operation fails. Play installs first when the
 * engine is closed; otherwise it only checks that the existing instance is ready and uses the
 * requested memory.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace FabricMultiChat.Launcher;

public sealed class LauncherService : IDisposable
{
    public Storage Storage { get; }
    public Downloads Downloads { get; }
    public Toolchain Tools { get; }
    public ProfileInstaller Installer { get; }

    public LauncherService(Storage storage)
    {
        Storage = storage;
        Downloads = new(storage.Cache, null);
        Tools = new(storage, Downloads);
        Installer = new(storage, Downloads);
    }

    /// <summary>
    /// Compares the full executable path of each process named prismlauncher with the toolchain's
    /// engine path, ignoring case, so other Prism installs don't count. A process whose module
    /// can't be read throws Win32Exception and is skipped. Every Process object is disposed, even
    /// after a match.
    /// </summary>
    public bool EngineRunning()
    {
        string? expected = Tools.EnginePath;
        if (expected is null)
            return false;
        bool running = false;
        foreach (var process in Process.GetProcessesByName("prismlauncher"))
            using (process)
                try
                {
                    if (!running && string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                        running = true;
                }
                catch (Win32Exception) { continue; }
        return running;
    }

    public async Task PrepareAsync(Profile profile, int memory,
        IProgress<InstallProgress>? progress, CancellationToken token)
    {
        if (EngineRunning())
            throw new IOException("Cierra el juego y la ventana de Prism antes de preparar o reparar el perfil.");
        string lockPath = Path.Combine(Storage.Root, ".install.lock");
        // FileShare.None makes any second open of this file fail with IOException while the stream
        // lives. The using releases it only after the tools and the install both finish.
        using var installLock = new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var tools = await Tools.EnsureAsync(profile, progress, token);
        await Installer.InstallAsync(profile, Assets.Pack(profile), tools.Java, memory, progress, token);
    }

    public async Task PlayAsync(Profile profile, int memory, IProgress<InstallProgress>? progress,
        CancellationToken token)
    {
        // While the engine is open nothing may be rewritten. Launch goes ahead only if the
        // instance is ready and its MaxMemAlloc equals the requested memory as an
        // invariant-culture string, e.g. 4096 matches "4096".
        if (EngineRunning())
        {
            if (!await Installer.IsReadyAsync(profile, token))
                throw new IOException("Cierra Prism y el juego para terminar la preparación de este perfil.");
            string instancePath = Path.Combine(Storage.Instance(profile), "instance.cfg");
            var cfg = IniFile.Read(instancePath);
            if (cfg.GetValueOrDefault("MaxMemAlloc") != memory.ToString(System.Globalization.CultureInfo.InvariantCulture))
                throw new IOException("Cierra Prism y el juego para aplicar la nueva cantidad de memoria.");
        }
        else
            await PrepareAsync(profile, memory, progress, token);
        progress?.Report(new("Abriendo Minecraft", "Prism gestiona el arranque. La primera vez, conecta tu cuenta Microsoft en su ventana.", 100));
        // Disposing releases only the handle; Prism keeps running.
        using var process = StartEngine(profile.InstanceId);
    }

    public async Task OpenAccountAsync(Profile profile, int memory,
        IProgress<InstallProgress>? progress, CancellationToken token)
    {
        if (!EngineRunning())
            await PrepareAsync(profile, memory, progress, token);
        // A null id leaves out --launch, so Prism opens without starting an instance.
        using var process = StartEngine(null);
    }

    public Process StartEngine(string? instanceId)
    {
        string executable = Tools.EnginePath ?? throw new IOException("El motor de arranque aún no está preparado.");
        var info = BuildLaunchInfo(executable, Storage.PrismRoot, instanceId);
        Storage.Log(instanceId is null ? "Abriendo el acceso a la cuenta en Prism." : "Solicitud de arranque: " + instanceId);
        return Process.Start(info) ?? throw new IOException("No se pudo abrir el motor de arranque.");
    }

    public string ApplyGraphics(Profile profile, GraphicsPreferences settings)
    {
        if (EngineRunning())
            throw new IOException("Cierra Minecraft y Prism antes de aplicar los ajustes gráficos.");
        using var installLock = new FileStream(Path.Combine(Storage.Root, ".install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        return GraphicsSettings.Apply(Storage, profile, settings);
    }

    public static ProcessStartInfo BuildLaunchInfo(string executable, string dataRoot, string? instanceId)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        info.ArgumentList.Add("--dir"); info.ArgumentList.Add(dataRoot);
        if (instanceId is not null) { info.ArgumentList.Add("--launch"); info.ArgumentList.Add(instanceId); }
        return info;
    }

    public void Dispose() => Downloads.Dispose();
}
