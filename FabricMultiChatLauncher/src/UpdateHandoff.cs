using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FabricMultiChat.Launcher;

/// <summary>
/// Handoff sent from the running launcher to the helper. TargetHash and ParentStartedUtc let the
/// helper confirm that the executable and process are the same ones that asked for the update.
/// </summary>
public sealed record UpdateContext(string Manifest, string Target, string TargetHash, string DataRoot, int ParentId, long ParentStartedUtc, string? RestartCheckReport = null);

public static class UpdateHandoff
{
    private const string PipePrefix = "CalvitroLauncher.Update.";
    private static readonly JsonSerializerOptions PipeJson = new(UpdateTrust.Json) { WriteIndented = false };

    private static async Task SendAsync(PipeStream pipe, string message, CancellationToken token)
    {
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        try
        {
            await writer.WriteLineAsync(message.AsMemory(), token);
        }
        finally
        {
            try { writer.Dispose(); }
            catch (IOException) { }
        }
    }

    public static async Task PrepareRestartAsync(
        VerifiedUpdate update,
        string downloaded,
        Storage storage,
        CancellationToken token,
        string? restartCheckReport = null)
    {
        // The version being installed by this build is fixed; an update that is not newer is
        // refused before anything is started.
        if (!update.IsNewerThan(Catalog.Version))
            throw new InvalidOperationException("Esta versión ya está instalada.");
        // The manifest is verified again here so the download is checked against the signed
        // release, not against whatever the caller passed in.
        var release = UpdateTrust.Verify(update.Manifest, null).Release;
        if (!await Downloads.ValidAsync(downloaded, new Transfer(release.Url, release.Sha256, "sha256", release.Size, "actualización"), token))
            throw new InvalidDataException("El archivo de actualización ha cambiado. Vuelve a descargarlo.");

        var self = Environment.ProcessPath ?? throw new IOException("No se puede localizar el launcher abierto.");
        using var parent = Process.GetCurrentProcess();
        var context = new UpdateContext(
            update.Manifest, self, AtomicFile.Sha256(self), storage.Root,
            parent.Id, parent.StartTime.ToUniversalTime().Ticks, restartCheckReport);
        // A random 32-hex suffix makes the pipe name unguessable; the helper rejects any other
        // shape.
        var pipeName = PipePrefix + Guid.NewGuid().ToString("N");
        // Only one connection is allowed and only from the same user, so a single helper can read
        // the context.
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var start = new ProcessStartInfo(downloaded)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(downloaded)
        };
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(pipeName);
        using var helper = Process.Start(start) ?? throw new IOException("No se pudo iniciar la actualización.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // All pipe steps together share one 30 second limit, so a helper that never connects or
        // answers cannot block the launcher.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        await pipe.WaitForConnectionAsync(timeout.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
        await SendAsync(pipe, JsonSerializer.Serialize(context, PipeJson), timeout.Token);
        var response = await reader.ReadLineAsync(timeout.Token);
        // The launcher only exits after READY, which the helper sends once every check has passed.
        if (response != "READY")
            throw new IOException("No se pudo preparar el reinicio para actualizar: " + (response ?? "sin respuesta"));
        try { storage.Log($"Actualización verificada; reinicio a {release.Version}"); }
        catch (IOException) { }
    }

    public static async Task ApplyAsHelperAsync(string pipeName)
    {
        // The name must be exactly the prefix plus 32 lowercase hex characters, matching what
        // PrepareRestartAsync generates.
        if (!Regex.IsMatch(pipeName, "\\A" + Regex.Escape(PipePrefix) + "[a-f0-9]{32}\\z"))
            throw new ArgumentException("No se reconoce la solicitud de actualización.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
        var line = await reader.ReadLineAsync(timeout.Token)
            ?? throw new IOException("Se ha cerrado la solicitud de actualización.");
        // Anything over 100,000 characters is rejected before JSON parsing.
        if (line.Length > 100_000)
            throw new InvalidDataException("La solicitud supera el tamaño permitido.");
        var context = JsonSerializer.Deserialize<UpdateContext>(line, UpdateTrust.Json)
            ?? throw new InvalidDataException("Falta la solicitud de actualización.");
        var update = UpdateTrust.Verify(context.Manifest, null);
        // The helper only installs the version it was built as; a signed manifest for a different
        // release is refused.
        if (update.Release.Version != Catalog.Version)
            throw new InvalidDataException("El ejecutable no corresponde a la versión firmada.");
        var self = Environment.ProcessPath ?? throw new IOException("No se puede localizar la actualización.");
        if (!await Downloads.ValidAsync(self, new Transfer(update.Release.Url, update.Release.Sha256, "sha256", update.Release.Size, "actualización"), timeout.Token))
            throw new InvalidDataException("El ejecutable de actualización no coincide con su firma.");
        using var parent = Process.GetProcessById(context.ParentId);
        var target = Path.GetFullPath(context.Target);
        // The PID is checked together with its start time, so a reused PID does not match. The
        // target must also be the parent's own .exe, and never the helper itself.
        if (parent.StartTime.ToUniversalTime().Ticks != context.ParentStartedUtc
            || !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase)
            || string.Equals(self, target, StringComparison.OrdinalIgnoreCase)
            || !Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("La actualización no corresponde al launcher que la ha solicitado.");
        VerifyTarget(target, context.TargetHash);
        var storage = new Storage(context.DataRoot);
        // READY is sent before waiting, because the parent only closes after receiving it and the
        // file cannot be replaced while it runs.
        await SendAsync(pipe, "READY", timeout.Token);
        await parent.WaitForExitAsync(timeout.Token);
        string? backup = null;
        try
        {
            // No token is passed, so once the parent has exited the swap is not cut short by the
            // 45 second limit.
            backup = await ReplaceAsync(self, target, context.TargetHash, update.Release.Sha256, CancellationToken.None);
            storage.Log($"Launcher actualizado a {Catalog.Version}. Ejecutable anterior: {backup}");
            UpdateInstalledVersion(target);
            Restart(target, storage.Root, context.RestartCheckReport, context.Manifest);
        }
        catch (Exception e)
        {
            storage.Log($"No se pudo completar la actualización: {e}");
            // The backup only exists if File.Replace succeeded, so it is restored only when a
            // later step failed.
            if (backup != null && File.Exists(backup))
                try { File.Copy(backup, target, true); }
                catch (IOException) { /* The original error remains visible to the user. */ }
            try { if (File.Exists(target)) Restart(target, storage.Root); }
            catch { }
            // The original error is rethrown after the old launcher has been restarted without any
            // verification arguments.
            throw;
        }
    }

    private static void VerifyTarget(string target, string expected)
    {
        if (!File.Exists(target)
            || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0
            || AtomicFile.Sha256(target) != expected)
            throw new IOException("El launcher ha cambiado mientras se preparaba la actualización. Vuelve a abrirlo e inténtalo de nuevo.");
    }

    /// <summary>
    /// Both files are checked by hash before the swap, and the target is checked again right before
    /// it, so a change made in between stops the update.
    /// </summary>
    public static async Task<string> ReplaceAsync(string source, string target, string oldHash, string newHash, CancellationToken token)
    {
        VerifyTarget(target, oldHash);
        if (AtomicFile.Sha256(source) != newHash)
            throw new InvalidDataException("La actualización ha cambiado antes de instalarse.");
        var staging = target + ".update-" + Guid.NewGuid().ToString("N");
        // Example: "Launcher.exe.previous-20240101-120000-a1b2c3". The short GUID keeps two
        // backups made in the same second from colliding.
        var backup = target + ".previous-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
            await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                await input.CopyToAsync(output, token);
            // The staged copy is hashed after writing so that a partial or altered copy never
            // replaces the target.
            if (AtomicFile.Sha256(staging) != newHash)
                throw new InvalidDataException("No se pudo preparar una copia íntegra de la actualización.");
            token.ThrowIfCancellationRequested();
            VerifyTarget(target, oldHash);
            // File.Replace moves the old file to the backup and the staging file into place as one
            // operation on the same volume.
            File.Replace(staging, target, backup, true);
            return backup;
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    private static void Restart(string target, string root, string? report = null, string? manifest = null)
    {
        var start = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) };
        start.ArgumentList.Add("--data-dir");
        start.ArgumentList.Add(root);
        // Verification arguments are added only when both a report and a manifest were supplied;
        // the recovery restart passes neither.
        if (report != null && manifest != null)
        {
            var restartManifest = Path.Combine(root, "updates", "restart-" + Guid.NewGuid().ToString("N") + ".json");
            AtomicFile.WriteText(restartManifest, manifest);
            start.ArgumentList.Add("--verify-update");
            start.ArgumentList.Add(restartManifest);
            start.ArgumentList.Add("--report");
            start.ArgumentList.Add(report);
        }
        using var restarted = Process.Start(start) ?? throw new IOException("No se pudo volver a abrir Calvitro Launcher.");
    }

    private static void UpdateInstalledVersion(string target)
    {
        if (!OperatingSystem.IsWindows()) return;
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8F9F2683-4376-4B53-9B7B-24E5A3F89C37}_is1";
        try
        {
            using var item = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key, writable: true);
            var location = item?.GetValue("InstallLocation") as string;
            // DisplayVersion is updated only when the registered install folder is the folder
            // being updated, so a separate copy does not rewrite the installed entry.
            if (location != null && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)),
                                                  Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase))
                item?.SetValue("DisplayVersion", Catalog.Version);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
