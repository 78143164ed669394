using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TDDiagnostics.Core;

namespace TDDiagnostics;

/// <summary>
/// The one window: a header with the language choice and a tab per job. Long work runs on a
/// background task and reports into the status line; errors end in a dialog with their message.
/// </summary>
public partial class MainWindow : Window
{
    private AnalysisResult? analysis;

    public MainWindow()
    {
        InitializeComponent();
        LanguageBox.ItemsSource = L.Cultures.Select(c => c.Name).ToList();
        LanguageBox.SelectedIndex = Array.FindIndex(L.Cultures, c => c.Culture == L.Culture);
        LanguageBox.SelectionChanged += LanguageChosen;
        L.Changed += Rebuild;
        Closed += (_, _) => L.Changed -= Rebuild;

        DataFolderBox.Text = TdPaths.Default().DataFolder;
    }

    // ───────────────────────────── language

    private void LanguageChosen(object? sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedIndex < 0) return;
        var culture = L.Cultures[LanguageBox.SelectedIndex].Culture;
        if (culture == L.Culture) return;
        Settings.Write("language", culture);
        L.Set(culture);
    }

    /// <summary>Replaces this window with a new one, so every text is read again.</summary>
    private void Rebuild()
    {
        var next = new MainWindow { Position = Position, Width = Width, Height = Height };
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = next;
        next.Show();
        Close();
    }

    // ───────────────────────────── shared helpers

    /// <summary>The installation the tabs work on: the data folder typed on the Diagnose tab.</summary>
    private TdPaths Paths() => new(DataFolderBox.Text?.Trim() ?? string.Empty, TdPaths.Default().UserProfile);

    /// <summary>
    /// Runs work on a background task with its progress in the status line. An exception ends in a
    /// dialog with its message, and the result is then default.
    /// </summary>
    private async Task<T?> RunAsync<T>(Func<Action<string>, T> work)
    {
        Tabs.IsEnabled = false;
        void Progress(string text) => Dispatcher.UIThread.Post(() => Status.Text = text);
        try
        {
            var result = await Task.Run(() => work(Progress));
            Status.Text = L.T("Ui.Done");
            return result;
        }
        catch (Exception ex)
        {
            Status.Text = L.T("Ui.Failed");
            await Dialogs.Info(this, L.T("Ui.Error"), ex.Message);
            return default;
        }
        finally
        {
            Tabs.IsEnabled = true;
        }
    }

    /// <summary>Fills the box with a folder the user picks.</summary>
    private async Task PickFolder(TextBox box)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L.T("Ui.Browse") });
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) box.Text = path;
    }

    /// <summary>Fills the box with a file the user picks.</summary>
    private async Task PickFile(TextBox box, string pattern)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Ui.Browse"),
            FileTypeFilter = [new FilePickerFileType(pattern) { Patterns = [pattern] }, FilePickerFileTypes.All],
        });
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) box.Text = path;
    }

    // ───────────────────────────── Diagnose

    private async void BrowseDataFolder_Click(object? sender, RoutedEventArgs e) => await PickFolder(DataFolderBox);

    private async void Diagnose_Click(object? sender, RoutedEventArgs e) => await DiagnoseAsync();

    private async Task DiagnoseAsync()
    {
        var paths = Paths();
        if (await RunAsync(progress => new Analyzer(paths).Run(progress)) is not { } result) return;
        analysis = result;
        FindingsList.ItemsSource = result.Findings;
        CopyReportButton.IsEnabled = true;
    }

    private async void Repair_Click(object? sender, RoutedEventArgs e)
    {
        if (analysis is not { } current || (sender as Control)?.DataContext is not Finding { Repair: { } kind } finding) return;
        if (!await Dialogs.Confirm(this, finding.RepairLabel, L.T("Ui.RepairConfirm", finding.Title, current.Paths.BackupRoot))) return;
        var message = await RunAsync(_ => new Repairs(current.Paths).Run(kind, current));
        if (message is not null) await Dialogs.Info(this, finding.RepairLabel, message);
        await DiagnoseAsync();
    }

    private async void CopyReport_Click(object? sender, RoutedEventArgs e)
    {
        if (analysis is null || Clipboard is null) return;
        await Clipboard.SetTextAsync(analysis.ToReport());
        Status.Text = L.T("Ui.ReportCopied");
    }
}
