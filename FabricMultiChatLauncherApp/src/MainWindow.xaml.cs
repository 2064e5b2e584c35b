/*
 * Code-behind for the main launcher window: button handlers forward to LauncherViewModel, which is
 * also the DataContext, or to its Updates model. Apart from that it switches between the home and
 * settings panels and opens folders, the log and the website through the shell, showing failures
 * in a message box.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FabricMultiChat.Launcher.App;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public LauncherViewModel ViewModel { get; }

    public MainWindow(LauncherViewModel model)
    {
        InitializeComponent();
        ViewModel = model;
        DataContext = model;
        // Waits for SourceInitialized because the native window handle exists only from then; a
        // missing dwmapi.dll is ignored and the window keeps its default frame.
        SourceInitialized += (_, _) =>
        {
            var dark = 1;
            try { DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref dark, sizeof(int)); }
            catch (DllNotFoundException) { }
        };
        // Closing the window signals any running action to stop.
        Closing += (_, _) => model.Cancel();
    }

    /// <summary>
    /// async void is required by the event signature; RunAsync catches the action's failures and
    /// returns at once while another action runs.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e) => await ViewModel.RunAsync("play");
    private async void Prepare_Click(object sender, RoutedEventArgs e) => await ViewModel.RunAsync("prepare");
    private async void Account_Click(object sender, RoutedEventArgs e) => await ViewModel.RunAsync("account");

    private void Cancel_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        // Each profile button carries its profile id in Tag; a button without a string Tag is
        // ignored.
        if (sender is Button { Tag: string id }) ViewModel.Select(id);
    }

    private void Home_Click(object sender, RoutedEventArgs e) => ShowSettings(false);
    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings(true);
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await ViewModel.Updates.CheckAsync();
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // An update install is not started while a profile action is running.
        if (!ViewModel.CanInteract) return;
        await ViewModel.Updates.InstallAsync();
    }

    private void Graphics_Click(object sender, RoutedEventArgs e)
    {
        var window = new GraphicsWindow(ViewModel.Service, ViewModel.Selected) { Owner = this };
        window.ShowDialog();
        // The dialog is modal, so its flag is read only after it closes; when set, the fluid
        // profile is selected and the home panel shown.
        if (!window.SwitchToFluency) return;
        ViewModel.Select("26.3-fluid");
        ShowSettings(false);
    }

    public void ShowSettings(bool show)
    {
        HomePanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        SettingsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one navigation button gets the highlight brush, matching the visible panel.
        PlayNav.Background = (Brush)new BrushConverter().ConvertFromString(show ? "Transparent" : "#122C39")!;
        SettingsNav.Background = (Brush)new BrushConverter().ConvertFromString(show ? "#122C39" : "Transparent")!;
    }

    private void Website_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://www.gameserver.example/") { UseShellExecute = true });

    private void Folder_Click(object sender, RoutedEventArgs e) => OpenFolder(ViewModel.Service.Storage.Game(ViewModel.Selected));
    private void DataFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(ViewModel.DataRoot);

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        var path = ViewModel.Service.Storage.LogPath;
        // Writes a first line when no log exists yet, so the shell has a file to open.
        if (!File.Exists(path)) ViewModel.Service.Storage.Log("Registro del launcher.");
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo abrir el registro"); }
    }

    private void OpenFolder(string path)
    {
        try
        {
            // Creating the folder first lets a profile that was never installed still open an
            // empty folder instead of failing.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { path } });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "No se pudo abrir la carpeta"); }
    }
}
