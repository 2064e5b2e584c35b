/*
 * Backs the launcher's main window: one ProfileCard per catalog profile, the selected profile's
 * texts, memory and tool options, and the play, prepare and account actions. Each option change is
 * written into the shared UserSettings, saved to disk, and the dependent display properties are
 * re-raised, since they are computed rather than stored. RunAsync owns one cancellable action at a
 * time, guarded by the busy flag, and feeds InstallProgress into Stage, Detail and Percent. Select
 * ignores calls while an action runs, the tool toggle also ignores them during an update install,
 * and CanInteract is re-raised whenever either state changes.
 */
using System.IO;
using System.Threading;
using System.Windows;

namespace FabricMultiChat.Launcher.App;

/// <summary>
/// Pairs a heap size in megabytes with the label shown in the memory picker.
/// </summary>
public sealed record MemoryChoice(int Mb, string Label);

/// <summary>
/// Wraps one catalog profile for the profile list, adding selection and install-status text that
/// raise change notifications for the bound card.
/// </summary>
public sealed class ProfileCard : Observable
{
    private bool selected;
    private string status;

    public ProfileCard(Profile profile)
    {
        Profile = profile;
        // Default text until LauncherViewModel.RefreshCards reads this profile's install state.
        status = "Se instala al jugar";
    }

    public Profile Profile { get; }
    public string Id => Profile.Id;
    public string Title => Profile.Title;
    public string Tag => Profile.Tag;
    /// <summary>
    /// The checks run in order and the first match wins, so a profile that is both IsRtx and
    /// IsFluid shows the ray-tracing text, and only the exact id 26.3-hyper-rtx gets the PBR text
    /// ahead of the general RTX one.
    /// </summary>
    public string ShortDescription =>
        Profile.IsTurbo ? "Resolución nativa sin trazado\nTNT y efectos limitados · F8" :
        Profile.Id == "26.3-hyper-rtx" ? "PBR CC0 256 / 512 (auto VRAM)\nRay Tracing o Path Tracing · F6" :
        Profile.IsRtx ? "Trazado de rayos pulido sobre Vulkan\nAgua y cielo diurno equilibrados" :
        Profile.IsFluid ? "Más fluidez con el pack del servidor\nMultichat y utilidades opcionales" :
        Profile.GameVersion == "26.3" ? "Multichat · Vulkan\nSodium, Lithium y FerriteCore" :
        "Multichat · Herramientas opcionales\nSodium, Lithium y FerriteCore";
    public bool IsSelected { get => selected; set { selected = value; Changed(); } }
    public string Status { get => status; set { status = value; Changed(); } }
}

public sealed class LauncherViewModel : Observable, IDisposable
{
    private bool busy;
    private double percent;
    /// <summary>
    /// Created per RunAsync call and nulled in its finally block, so Cancel outside an action does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? cancellation;

    public LauncherService Service { get; }
    public UserSettings Settings { get; }
    public UpdateViewModel Updates { get; }
    public string VersionLabel => Catalog.Version + " · CALVITRO";
    public Profile Selected => Catalog.Get(Settings.SelectedProfile);
    public string SelectedTitle => Selected.Title;
    /// <summary>
    /// Counts distinct game versions in the catalog against the number of cards; for example three
    /// profiles on two versions give "2 VERSIONES · 3 PERFILES".
    /// </summary>
    public string ProfileCountLabel => Catalog.Profiles.Select(p => p.GameVersion).Distinct().Count() + " VERSIONES · " + Profiles.Count + " PERFILES";
    public string DataRoot => Service.Storage.Root;
    /// <summary>
    /// Drops any catalog feature mentioning DiverTools and appends one entry with the current
    /// per-profile toggle, so the summary follows the switch rather than the catalog text.
    /// </summary>
    public string FeatureSummary
        => string.Join("   ·   ", Selected.Features.Where(f => !f.Contains("DiverTools", StringComparison.Ordinal))
            .Append("DiverTools " + (DiverToolsEnabled ? "activadas" : "desactivadas")));

    public bool DiverToolsEnabled
    {
        get => Settings.ToolsFor(Selected);
        set
        {
            // Ignored while an action or an update install runs, and when the value is unchanged,
            // so a binding echo does not save again.
            if (!CanInteract || value == DiverToolsEnabled) return;
            // Stored per profile id, so each profile keeps its own choice; the status and summary
            // texts read it and are re-raised.
            Settings.DiverToolsEnabled[Selected.Id] = value;
            Save(); Changed(); Changed(nameof(DiverToolsStatus)); Changed(nameof(FeatureSummary));
        }
    }

    public string DiverToolsStatus => DiverToolsEnabled ? "Activadas" : "Desactivadas";
    public string ProfileNote => "H: editar HUD · Alt: mirada libre. " + (Selected.IsTurbo ? "FPS nativos sin RT. F8: límites de TNT, humo y sonidos · M: multichat · G: herramientas. Las explosiones siguen calculándose en el servidor." :
        Selected.IsDx12 ? "DLAA / FSR AA: suavizado nativo a resolución completa. Mismo perfil y mundos, nitidez ajustable y trazado de rayos opcional. La primera entrada puede tardar varios minutos." :
        Selected.IsAmd ? "AMD experimental: FSR 3 con Frame Gen analítico opcional. Redstone no integrado. Requiere ray tracing Vulkan; sin prueba en Radeon." :
        Selected.IsRtx ? "Configura Ray Tracing, Path Tracing opcional, textura PBR 256/512, DLSS, FSR y Frame Gen desde Gráficos. F6 abre todas las opciones." :
        Selected.IsFluid ? "Ajustes iniciales moderados. El pack se recibe desde el servidor. M: multichat · G: herramientas." :
        Selected.GameVersion == "26.3" ? "Se conserva la combinación original de 26.3. M: multichat. Los mundos y ajustes van separados por perfil." :
    "M: multichat · G: herramientas Prison/Skyblock. Cada perfil conserva sus mundos y ajustes.");
    public System.Collections.ObjectModel.ObservableCollection<ProfileCard> Profiles { get; } = new();
    public MemoryChoice[] MemoryChoices { get; } = [new(2048, "2 GB"), new(4096, "4 GB"), new(6144, "6 GB"), new(8192, "8 GB"), new(12288, "12 GB"), new(16384, "16 GB")];
    public MemoryChoice SelectedMemory
    {
        // Falls back to the 4 GB entry when the stored size matches no choice; for example a
        // stored 3000 shows 4 GB, while the stored value stays 3000 until the user picks an entry.
        get => MemoryChoices.FirstOrDefault(x => x.Mb == Settings.MemoryFor(Selected)) ?? MemoryChoices[1];
        set
        {
            // A null value is ignored so the stored size is kept.
            if (value is null) return;
            Settings.MemoryMb[Selected.Id] = value.Mb; Save(); Changed();
        }
    }

    /// <summary>
    /// Also false during an update install, so the tool toggle stays locked while the launcher
    /// prepares its restart.
    /// </summary>
    public bool CanInteract => !busy && !Updates.IsInstalling;

    public Visibility CancelVisibility => busy ? Visibility.Visible : Visibility.Collapsed;
    public string PlayLabel
    {
        get
        {
            // A null state means nothing is installed yet; an unreadable or malformed state yields
            // a review label instead of an exception inside the binding.
            try { return Service.Installer.ReadState(Selected) is null ? "Instalar y jugar  ▶" : "Jugar  ▶"; }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { return "Revisar instalación"; }
        }
    }
    private string stage = "Elige un perfil y pulsa Jugar";
    private string detail = "Java, Fabric y las mejoras se preparan automáticamente.";
    public string Stage { get => stage; private set { stage = value; Changed(); } }
    public string Detail { get => detail; private set { detail = value; Changed(); } }
    public double Percent { get => percent; private set { percent = value; Changed(); } }

    public LauncherViewModel(Storage storage)
    {
        Service = new LauncherService(storage);
        Settings = storage.ReadSettings();
        Updates = new UpdateViewModel(storage, Settings, Save);
        // Forwards the update install flag into CanInteract so bindings on this model see the
        // lock.
        Updates.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateViewModel.IsInstalling)) Changed(nameof(CanInteract)); };
        // Runs before the cards are built and before the first Save, so whatever it adjusts in
        // Settings is used by both.
        ProfilePreferences.Normalize(storage, Settings);
        // The catalog's 26.3-rtx slot is shown as the profile named by RayTracingInstance, so the
        // list holds one card for that slot.
        foreach (var profile in Catalog.Profiles) Profiles.Add(new ProfileCard(profile.Id == "26.3-rtx" ? Catalog.Get(Settings.RayTracingInstance) : profile));
        // Saved once here; the initial Select passes save: false because nothing has changed
        // since.
        Save();
        RefreshCards();
        Select(Settings.SelectedProfile, save: false);
    }

    public void Select(string id, bool save = true)
    {
        if (busy) return;
        // The generic ray-tracing id stands for the remembered variant; with none remembered it
        // stays as given.
        if (id == "26.3-rtx") id = Settings.RayTracingInstance ?? id;
        // Choosing the clean variant records it and swaps any card whose id is 26.3-rtx for a
        // fresh card of that profile; the swap comes before the selection loop so the new card is
        // marked selected too.
        if (id == "26.3-clean-rtx" && Settings.RayTracingInstance != id)
        {
            Settings.RayTracingInstance = id;
            for (var i = 0; i < Profiles.Count; i++) if (Profiles[i].Id == "26.3-rtx") Profiles[i] = new ProfileCard(Catalog.Get(id));
        }
        // The result is discarded; the call comes before SelectedProfile is assigned, so an
        // exception for this id leaves the stored selection unchanged.
        _ = Catalog.Get(id);
        Settings.SelectedProfile = id;
        foreach (var profile in Profiles) profile.IsSelected = profile.Id == id;
        if (save) Save();
        // Every property that reads Selected is re-raised, since each is computed from the
        // settings.
        Changed(nameof(SelectedTitle)); Changed(nameof(FeatureSummary)); Changed(nameof(ProfileNote));
        Changed(nameof(SelectedMemory)); Changed(nameof(PlayLabel)); Changed(nameof(DiverToolsEnabled)); Changed(nameof(DiverToolsStatus));
    }

    /// <summary>
    /// Writes the whole settings object, so it also persists changes made through UpdateViewModel,
    /// which receives this method as its save callback.
    /// </summary>
    private void Save() => JsonFiles.Write(Service.Storage.SettingsPath, Settings);
    private void RefreshCards()
    {
        foreach (var card in Profiles)
        {
            // Errors are caught per card, so one broken install only marks its own card.
            try { card.Status = Service.Installer.ReadState(card.Profile) is null ? "Se instala al jugar" : "Instalado · listo para verificar"; }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { card.Status = "Necesita revisión"; }
        }
        // PlayLabel reads the same install state, so it is refreshed with the cards.
        Changed(nameof(PlayLabel));
    }

    public async Task RunAsync(string action)
    {
        if (busy) return;
        // Set before the first await so a second click or a Select during the run is refused.
        busy = true; cancellation = new(); Changed(nameof(CanInteract)); Changed(nameof(CancelVisibility));
        Stage = "Preparando " + Selected.Title; Detail = "Comprobando los componentes de este perfil"; Percent = 0;
        // Progress posts back to the thread that created it, so the handler sets bound properties
        // directly.
        var progress = new Progress<InstallProgress>(p => { Stage = p.Stage; Detail = p.Detail; Percent = p.Percent; });
        try
        {
            // Profile and memory are captured once, so a running action does not follow later
            // setting changes.
            var profile = Selected; var memory = Settings.MemoryFor(profile);
            // Any action other than play or account prepares the profile; only the exact action
            // "prepare" then replaces the final stage text, as account does with its own.
            if (action == "play") await Service.PlayAsync(profile, memory, progress, cancellation.Token);
            else if (action == "account")
            {
                await Service.OpenAccountAsync(profile, memory, progress, cancellation.Token);
                Stage = "Conecta tu cuenta en Prism"; Detail = "Completa el acceso Microsoft. Después puedes cerrar Prism y volver aquí.";
            }
            else await Service.PrepareAsync(profile, memory, progress, cancellation.Token);
            if (action == "prepare") { Stage = "Perfil preparado"; Detail = "Pulsa Jugar cuando quieras. Minecraft se descargará desde Prism al arrancar."; }
            // Reached only on success; cancellation and errors leave Percent where progress last
            // set it.
            Percent = 100;
        }
        catch (OperationCanceledException)
        {
            Stage = "Preparación cancelada"; Detail = "Puedes volver a intentarlo. Las descargas verificadas se conservan.";
        }
        catch (Exception ex)
        {
            // The full exception goes to the log while only its message is shown.
            Service.Storage.Log("Error: " + ex); Stage = "No se ha podido completar"; Detail = ex.Message;
        }
        finally
        {
            // Clearing the token source makes Cancel a no-op afterwards, and RefreshCards picks up
            // any install state the action wrote.
            busy = false; cancellation.Dispose(); cancellation = null; RefreshCards(); Changed(nameof(CanInteract)); Changed(nameof(CancelVisibility));
        }
    }

    public void Cancel() => cancellation?.Cancel();

    public void Dispose()
    {
        // Signals a running action to stop before the services it uses are disposed.
        cancellation?.Cancel();
        Updates.Dispose();
        Service.Dispose();
    }
}
