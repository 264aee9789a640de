/*
 * Keeps the game in the launcher's own folder up to date from the server named in launcher.json,
 * checking releases with the engine's embedded public key. At load the installed language is
 * preselected and the latest release's version and notes are shown. Update and Repair share one
 * run that fetches, plans, then installs, reporting to the bar and status text. One cancellation
 * source, fired on window close, is passed to every engine call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AllodsRebirth;

// the game folder is the launcher's own folder, with the game's bin/AOgame.exe under it
public partial class MainWindow : Window
{
    private static readonly string root = AppContext.BaseDirectory;
    private readonly CancellationTokenSource closing = new();
    private readonly UpdateEngine engine;

    public MainWindow()
    {
        InitializeComponent();
        var server = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "launcher.json"))).RootElement.GetProperty("server").GetString()!;
        engine = new UpdateEngine(new Uri(server), UpdateEngine.EmbeddedPublicKey());
        // Falls back to "en" when no installed state is read or it names no language.
        LanguageChoice.SelectedValue = UpdateEngine.ReadState(Path.Combine(root, ".rebirth", "installed.json"))?.Language ?? "en";
        // A failed fetch shows its message in place of the notes, so the window still opens with
        // no server.
        Loaded += async (_, _) => { try { var release = await engine.Fetch(closing.Token); ReleaseText.Text = $"{release.Version}: {release.Notes}"; } catch (Exception e) { ReleaseText.Text = e.Message; } };
    }

    private async Task Run(bool repair)
    {
        // Both buttons stay disabled until the finally block, so only one run can use the engine
        // at a time.
        UpdateButton.IsEnabled = RepairButton.IsEnabled = false;
        // Progress captures the UI thread's context here, so the engine's reports update the
        // controls on that thread.
        var progress = new Progress<ProgressInfo>(p => { Bar.Maximum = p.Total; Bar.Value = p.Done; StatusText.Text = $"{p.Stage} {p.File}"; });
        // Plan's result is passed straight to Install with the same language, after a fresh Fetch;
        // any failure, cancellation included, ends as a status message.
        try { var language = (string)LanguageChoice.SelectedValue; await engine.Fetch(closing.Token); await engine.Install(root, language, await engine.Plan(root, language, repair, progress, closing.Token), progress, closing.Token); }
        catch (Exception e) { StatusText.Text = e.Message; }
        finally { UpdateButton.IsEnabled = RepairButton.IsEnabled = true; }
    }
    private async void OnUpdate(object sender, RoutedEventArgs e) => await Run(false);
    private async void OnRepair(object sender, RoutedEventArgs e) => await Run(true);
    private void OnClosing(object? sender, CancelEventArgs e) => closing.Cancel();
}
