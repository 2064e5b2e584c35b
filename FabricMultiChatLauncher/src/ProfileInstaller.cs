/*
 * Installs a profile's game files from a zipped pack and records them so later runs can tell
 * whether the install is intact. InstallAsync validates the manifest and every target path,
 * downloads everything before touching the game folder, moves replaced or dropped files into a
 * backup, writes overrides and configs, and saves the new InstallState last. IsReadyAsync checks
 * that record against the current pack, settings and files on disk.
 */
using System.IO.Compression;
using System.Text.Json;
namespace FabricMultiChat.Launcher;

public sealed class ProfileInstaller {
    readonly Storage storage;
    readonly Downloads downloads;

    public ProfileInstaller(Storage storage, Downloads downloads) { this.storage = storage; this.downloads = downloads; }

    public InstallState? ReadState(Profile profile) {
        try {
            var state = JsonFiles.Read<InstallState>(storage.StatePath(profile));
            // A parse error, a record for another profile, a pack hash not 64 characters long or a
            // missing hash map all become one InvalidDataException.
            if (state is not null && (state.ProfileId != profile.Id || state.PackHash is not { Length: 64 } || state.ManagedSha256 is null)) throw new JsonException("El registro no corresponde al perfil.");
            return state;
        } catch (JsonException ex) { throw new InvalidDataException("El registro de instalación necesita reparación.", ex); }
    }

    public async Task<bool> IsReadyAsync(Profile profile, CancellationToken token) {
        var state = ReadState(profile);
        // Cheap checks run first: a missing record, a different pack, an empty hash map or a
        // changed tools setting all mean not ready.
        if (state is null || state.PackHash != AtomicFile.Sha256(Assets.Pack(profile)) || state.ManagedSha256.Count == 0 || state.DiverToolsEnabled != storage.ReadSettings().ToolsFor(profile)) return false;
        // Hashing runs on the thread pool and stops at the first missing or modified file.
        return await Task.Run(() => {
            foreach (var (path, hash) in state.ManagedSha256) {
                token.ThrowIfCancellationRequested();
                var destination = SafePaths.Under(storage.Game(profile), path);
                if (!File.Exists(destination) || AtomicFile.Sha256(destination) != hash) return false;
            }
            return File.Exists(Path.Combine(storage.Instance(profile), "mmc-pack.json"))
                && File.Exists(Path.Combine(storage.Instance(profile), "instance.cfg"));
        }, token);
    }

    public async Task InstallAsync(Profile profile, byte[] package, string java, int memory, IProgress<InstallProgress>? progress, CancellationToken token) {
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        await using var input = zip.GetEntry("modrinth.index.json")?.Open() ?? throw new InvalidDataException("Falta el manifiesto del perfil.");
        var index = await JsonSerializer.DeserializeAsync<PackIndex>(input, JsonFiles.Options, token) ?? throw new InvalidDataException("El manifiesto del perfil está vacío.");
        // Only format version 1 with the profile's game version and the catalog loader version is
        // accepted.
        if (index.FormatVersion != 1 || index.Dependencies.GetValueOrDefault("minecraft") != profile.GameVersion || index.Dependencies.GetValueOrDefault("fabric-loader") != Catalog.LoaderVersion)
            throw new InvalidDataException("El paquete no corresponde a la versión de este perfil.");

        var game = storage.Game(profile);
        // Files marked unsupported on the client are skipped; files with no client entry are kept.
        var files = index.Files.Where(f => f.Env.GetValueOrDefault("client") != "unsupported").ToArray();
        // Paths are checked up front and the results discarded, so one bad path aborts before any
        // download or write; [10..] strips "overrides/".
        foreach (var file in files) SafePaths.Under(game, file.Path);
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("overrides/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
            SafePaths.Under(game, entry.FullName[10..]);

        InstallState? old;
        bool invalidState = false;
        // An unreadable record counts as no previous install and is flagged, so it is moved into
        // the backup folder instead of blocking the install.
        try { old = ReadState(profile); }
        catch (InvalidDataException) { old = null; invalidState = true; }
        var next = new InstallState { ProfileId = profile.Id, PackHash = AtomicFile.Sha256(package), VersionId = index.VersionId, InstalledAt = DateTimeOffset.UtcNow, DiverToolsEnabled = storage.ReadSettings().ToolsFor(profile) };
        var total = files.Sum(f => f.Size);
        long done = 0;
        var prepared = new Dictionary<string,string>();
        foreach (var file in files) {
            token.ThrowIfCancellationRequested();
            var spec = new Transfer(file.Downloads.FirstOrDefault() ?? "", file.Hashes.GetValueOrDefault("sha512", ""), "sha512", file.Size, Path.GetFileName(file.Path));
            // Download progress fills 35–90 by bytes: with total 1000, done 400 and half of a
            // 200-byte file, 35 + 55 × 500 / 1000 = 62.5; Math.Max keeps a zero total from
            // dividing by zero.
            var item = new InlineProgress<double>(p => progress?.Report(new InstallProgress($"Instalando {profile.Title}", spec.Name, 35 + 55d * (done + p * file.Size) / Math.Max(1, total))));
            // Each manifest path maps to the local file the download returns; all downloads finish
            // before the game folder changes.
            prepared[file.Path] = await downloads.GetAsync(spec, item, token);
            done += file.Size;
        }
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(game);

        // The UTC time plus six GUID characters keeps runs in the same second apart; the folder is
        // created only when something is moved into it.
        var backupRoot = Path.Combine(storage.Root, "backups", profile.Id, DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        if (invalidState) {
            Directory.CreateDirectory(backupRoot);
            File.Move(storage.StatePath(profile), Path.Combine(backupRoot, "installation-state.invalid.json"));
        }

        void Preserve(string relative, string path) {
            var destination = SafePaths.Under(backupRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(path, destination);
            storage.Log($"Copia conservada: {profile.Id}/{relative}");
        }
        var managedPaths = prepared.Keys.Concat(zip.Entries.Where(e => e.FullName.StartsWith("overrides/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')).Select(e => e.FullName[10..]).Where(IsManagedOverride)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files the previous record managed that this pack no longer ships are moved into the
        // backup, not deleted.
        if (old is not null) foreach (var stale in old.ManagedSha256.Keys.Except(managedPaths, StringComparer.OrdinalIgnoreCase)) {
            var path = SafePaths.Under(game, stale);
            if (File.Exists(path)) Preserve(stale, path);
        }
        foreach (var (relative, temp) in prepared) {
            token.ThrowIfCancellationRequested();
            var destination = SafePaths.Under(game, relative);
            var hash = AtomicFile.Sha256(temp);
            // Identical files stay in place; a differing one is backed up before replacement, and
            // its hash is recorded either way.
            if (!File.Exists(destination) || AtomicFile.Sha256(destination) != hash) {
                if (File.Exists(destination)) Preserve(relative, destination);
                AtomicFile.Copy(temp, destination);
            }
            next.ManagedSha256[relative] = hash;
        }
        // Unmanaged overrides are written only when missing, so user edits to them survive
        // reinstalls; managed ones are replaced whenever their content differs.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("overrides/", StringComparison.Ordinal) && !e.FullName.EndsWith('/'))) {
            token.ThrowIfCancellationRequested();
            var relative = entry.FullName[10..];
            var destination = SafePaths.Under(game, relative);
            using var source = entry.Open();
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            var bytes = buffer.ToArray();
            // With tools off, a fabric-multichat jar is swapped for the chat-only bytes before
            // hashing, so the recorded hash matches what IsReadyAsync later finds.
            if (next.DiverToolsEnabled == false && relative.StartsWith("mods/fabric-multichat-", StringComparison.OrdinalIgnoreCase) && relative.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                bytes = Assets.ChatOnly(profile);
            var managed = IsManagedOverride(relative);
            var hash = AtomicFile.Sha256(bytes);
            if (!File.Exists(destination) || managed && AtomicFile.Sha256(destination) != hash) {
                if (File.Exists(destination)) Preserve(relative, destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Writes to a unique temp file, then moves it over the target; the finally block
                // removes the temp if either step fails.
                var temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
                try { await File.WriteAllBytesAsync(temp, bytes, token); File.Move(temp, destination, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            if (managed) next.ManagedSha256[relative] = hash;
        }

        progress?.Report(new InstallProgress("Terminando instalación", "Preparando Fabric y los ajustes de memoria", 95));
        PrismConfig.WriteGlobal(storage, java, profile);
        PrismConfig.WriteInstance(storage, profile, java, memory);
        RtVisuals.Upgrade(storage, profile);
        RtVisuals.UpgradeClarity(storage, profile);
        RtVisuals.UpgradeRealism(storage, profile);
        // For this profile, the pack tier from visuals.json is applied to options.txt; only auto,
        // 256 or 512 are taken, and a failed read falls back to auto.
        if (profile.Id == "26.3-hyper-rtx") { var options = SafePaths.Under(game, "options.txt"); var rtVisuals = SafePaths.Under(game, "radiante/calvitro-vulkan/visuals.json"); var tier = "auto"; if (File.Exists(rtVisuals)) try { var value = JsonFiles.Read<System.Text.Json.Nodes.JsonObject>(rtVisuals)?["packTier"]?.GetValue<string>(); if (value is "auto" or "256" or "512") tier = value; } catch { } if (File.Exists(options)) AtomicFile.WriteText(options, GraphicsSettings.ApplyHyperResourcePackTier(File.ReadAllText(options), tier)); }
        // The record is written last, so an install that stops early never saves one describing
        // the new pack.
        JsonFiles.Write(storage.StatePath(profile), next);
        storage.Log("Perfil verificado: " + profile.Id + " / " + index.VersionId);
        progress?.Report(new InstallProgress("Perfil preparado", "Todo listo para iniciar sesión y jugar", 100));
    }

    /// <summary>
    /// Managed overrides are kept in step with the pack: everything under mods/, any .dll, and the
    /// listed shader, license and probe files; other overrides are seeded once.
    /// </summary>
    static bool IsManagedOverride(string path) => path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
        (path.StartsWith("radiante/calvitro-dx12/raster-shaders/", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".spv", StringComparison.OrdinalIgnoreCase)) ||
        path.StartsWith("radiante/calvitro-dx12/licenses/", StringComparison.OrdinalIgnoreCase) ||
        new[] { "raster-enabled", "raster-input-probe", "raster-effect-probe", "raster-jitter-probe", "native-aa-release.json" }
            .Any(name => path.Equals("radiante/calvitro-dx12/" + name, StringComparison.OrdinalIgnoreCase));
}
