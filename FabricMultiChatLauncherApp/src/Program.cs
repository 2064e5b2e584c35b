/*
 * Runs the launcher: an --apply-update call only applies the update and exits with 0; otherwise
 * the view model is built over the chosen data folder and the main window runs until it closes.
 */
using System.IO;
using System.Windows;

namespace FabricMultiChat.Launcher.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A downloaded launcher started by UpdateHandoff.PrepareRestartAsync only applies the update.
        if (args is ["--apply-update", var pipe, ..]) { UpdateHandoff.ApplyAsHelperAsync(pipe).GetAwaiter().GetResult(); return 0; }
        // The argument after --data-dir wins; a missing flag or value falls back to the local
        // application data folder.
        var dataDir = args.SkipWhile(a => a != "--data-dir").Skip(1).FirstOrDefault()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvitroLauncher");
        using var model = new LauncherViewModel(new Storage(dataDir));
        var window = new MainWindow(model);
        if (model.Settings.CheckUpdatesOnStartup) window.ContentRendered += async (_, _) => await model.Updates.CheckAsync();
        return new Application().Run(window);
    }
}
