/*
 * Drives the launcher self-update from the settings panel: CheckAsync asks UpdateClient for the
 * manifest and keeps it in available only when it is newer than the running build, and
 * InstallAsync downloads that release, hands it to UpdateHandoff and shuts the application down.
 * Both share the busy flag and one cancellation source, so only one runs at a time, and Dispose
 * cancels whichever is active. LauncherViewModel watches IsInstalling to lock its profile
 * controls.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace FabricMultiChat.Launcher.App;

public sealed class UpdateViewModel : Observable, IDisposable
{
    private readonly Storage storage;
    private readonly UserSettings settings;
    /// <summary>
    /// Persists the shared settings object; called when CheckOnStartup changes.
    /// </summary>
    private readonly Action save;
    private readonly UpdateClient client = new();
    private CancellationTokenSource? operation;
    /// <summary>
    /// The last release found newer than the running build, or null; CanInstall, the title, notes
    /// and visibility read it, so NotifyRelease re-raises them after each change.
    /// </summary>
    private VerifiedUpdate? available;
    private string status = "Se buscarán nuevas versiones al abrir el launcher.";
    private bool busy;
    private double percent;
    private bool installing;

    public UpdateViewModel(Storage storage, UserSettings settings, Action save)
    {
        this.storage = storage;
        this.settings = settings;
        this.save = save;
    }

    public bool IsInstalling
    {
        get => installing;
        private set { installing = value; Changed(); }
    }
    public string CurrentVersion => "Versión instalada: " + Catalog.Version;
    public string Status { get => status; private set { status = value; Changed(); } }
    public string ReleaseNotes => available?.Release.Notes ?? "";
    public string AvailableTitle => "Calvitro " + available?.Release.Version + " disponible";
    public Visibility AvailableVisibility => available is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ProgressVisibility => busy ? Visibility.Visible : Visibility.Collapsed;
    public double Percent { get => percent; private set { percent = value; Changed(); } }
    public bool CanCheck => !busy;
    public bool CanInstall => !busy && available is not null;

    public bool CheckOnStartup
    {
        get => settings.CheckUpdatesOnStartup;
        set { settings.CheckUpdatesOnStartup = value; save(); Changed(); }
    }

    /// <summary>
    /// Re-raises the properties that depend on busy, so the check and install buttons and the
    /// progress bar follow it.
    /// </summary>
    private void Busy(bool value)
    {
        busy = value;
        Changed(nameof(CanCheck)); Changed(nameof(CanInstall)); Changed(nameof(ProgressVisibility));
    }

    private void NotifyRelease()
    {
        Changed(nameof(AvailableVisibility)); Changed(nameof(AvailableTitle)); Changed(nameof(ReleaseNotes)); Changed(nameof(CanInstall));
    }

    public async Task CheckAsync()
    {
        if (busy) return;
        Busy(true);
        Percent = 0;
        Status = "Consultando la versión publicada en Calvitro…";
        operation = new();
        try
        {
            var update = await client.CheckAsync(operation.Token);
            // Catalog.Version is the running build, as CurrentVersion and VersionLabel show it, so a
            // release equal to it is not offered as new.
            available = update.IsNewerThan(Catalog.Version) ? update : null;
            Status = available is not null ? "Hay una nueva versión. Puedes actualizar y reiniciar cuando quieras." : "Tienes la última versión publicada del launcher.";
            NotifyRelease();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or CryptographicException)
        {
            // A failed check also hides any release found earlier, so install cannot use a stale
            // result; other exception types propagate after the finally block.
            available = null;
            NotifyRelease();
            Status = "No se ha podido comprobar la versión. Puedes seguir jugando y volver a intentarlo.";
            Log("Comprobación de actualizaciones: " + ex.Message);
        }
        finally
        {
            operation.Dispose();
            operation = null;
            Busy(false);
        }
    }

    public async Task InstallAsync()
    {
        // Needs a release from a successful check; calls while busy or with none are ignored.
        if (busy || available is null) return;
        Busy(true);
        IsInstalling = true;
        operation = new();
        Percent = 0;
        try
        {
            Status = "Descargando y verificando la actualización…";
            // The download reports a fraction; for example 0.42 shows 42, and an overshoot of 1.3
            // is clamped to 100.
            var progress = new Progress<double>(p => Percent = Math.Clamp(p * 100, 0, 100));
            var file = await client.DownloadAsync(available, storage.Root, progress, operation.Token);
            Status = "Preparando el reinicio del launcher…";
            await UpdateHandoff.PrepareRestartAsync(available, file, storage, operation.Token, null);
            // Reached only after the handoff succeeded; the finally block still resets the flags.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, ends here and leaves the launcher running with
            // the release still offered.
            Status = "No se ha podido actualizar: " + ex.Message;
            Log("Actualización del launcher: " + ex);
        }
        finally
        {
            operation?.Dispose();
            operation = null;
            Busy(false);
            IsInstalling = false;
        }
    }

    private void Log(string message)
    {
        // Logging failures are swallowed so they never replace the status already shown.
        try { storage.Log(message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // Cancels a running check or download before the HTTP client it uses is disposed.
        operation?.Cancel();
        client.Dispose();
    }
}
