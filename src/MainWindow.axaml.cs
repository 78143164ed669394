/*
 * Connects each tab's controls to the Core services, and the data folder typed on the Diagnose tab
 * decides the installation that every tab works on. Diagnose keeps its last result for repairs and
 * the report. Backup and Crossgrade read a chosen zip's manifest through ReadChosenFile, offer one
 * ticked box per part, and pass the ticked flags to their service. Cloud loads a snapshot with the
 * licence found at start-up. Search and Statistics share one inventory list, gathered from the
 * database, the workspace, the GSR archive and the last cloud snapshot. Changing the language
 * builds a fresh window instead of updating texts in place.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TDDiagnostics.Core;
using TDDiagnostics.Core.Cloud;
using TDDiagnostics.Core.Crossgrade;

namespace TDDiagnostics;

/// <summary>
/// The one window: a header with the language choice and a tab per job. Long work runs on a
/// background task and reports into the status line; errors end in a dialog with their message.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by a diagnosis that succeeded, because a failed run returns before replacing it;
    /// Repair_Click and CopyReport_Click do nothing while it is null.
    /// </summary>
    private AnalysisResult? analysis;

    public MainWindow()
    {
        InitializeComponent();
        LanguageBox.ItemsSource = L.Cultures.Select(c => c.Name).ToList();
        // FindIndex gives -1 when the current culture is not in L.Cultures, which leaves no
        // selection; LanguageChosen ignores index -1.
        LanguageBox.SelectedIndex = Array.FindIndex(L.Cultures, c => c.Culture == L.Culture);
        // The handler is attached after the index is set, so the initial selection neither writes
        // the setting nor switches the language.
        LanguageBox.SelectionChanged += LanguageChosen;
        L.Changed += Rebuild;
        // L.Changed outlives this window, so a closed window must unsubscribe or it would be kept
        // alive and rebuilt again on the next change.
        Closed += (_, _) => L.Changed -= Rebuild;

        // Paths() reads this box for every tab, so editing it also changes what Backup, Search and
        // Statistics work on.
        DataFolderBox.Text = TdPaths.Default().DataFolder;
        Tabs.SelectionChanged += TabShown;

        // The large-data label lists the folders it covers, so it is built here rather than taken
        // from a fixed text.
        PartLargeData.Content = PartText(BackupParts.LargeData);
        // Whether LargeData is enabled depends on the Documents tick, so the tab is re-evaluated
        // when that tick changes.
        PartDocuments.IsCheckedChanged += (_, _) => RefreshBackupTab();
        RefreshBackupTab();

        // The names are listed in Targets order, so TargetBox.SelectedIndex indexes Targets
        // directly in Target().
        TargetBox.ItemsSource = Targets.Select(p => L.T(new Variant(p, Folders.Current()).NameKey)).ToList();
        TargetBox.SelectionChanged += (_, _) => TargetFolder.Text = L.T("Ui.Cross.WritesTo", TargetRoot(Target()));
        // Setting the index after attaching the handler fills the target-folder text at once.
        TargetBox.SelectedIndex = 0;

        // Looked up once per window. Find gives null for a missing or expired key, and that hides
        // the cloud panel behind the lock.
        license = FoundLicense.Find(new Variant(ThisTd, Folders.Current()));
        CloudLock.IsVisible = license is null;
        CloudPanel.IsVisible = license is not null;
        if (license is not null) CloudLicense.Text = ExpiryText(license.ExpiresOn);

        foreach (var place in Enum.GetValues<Place>())
        {
            // Every pill starts checked, so the search shows all places at first; Tag carries the
            // Place that RefreshSearch reads back.
            var pill = new ToggleButton { Content = L.T("I.Place." + place), IsChecked = true, Tag = place, Margin = new Avalonia.Thickness(0, 0, 6, 6) };
            pill.Classes.Add("pill");
            pill.IsCheckedChanged += (_, _) => RefreshSearch();
            PlacePills.Children.Add(pill);
        }
        QueryBox.TextChanged += (_, _) => RefreshSearch();

        HelpList.ItemsSource = HelpSection.All();
    }

    /// <summary>This machine's TD edition: the WPF one on Windows, else the Avalonia one.</summary>
    private static Product ThisTd => OperatingSystem.IsWindows() ? Product.TdWpf : Product.TdAvalonia;

    /// <summary>A tab that shows what it finds reads it again whenever it is shown.</summary>
    private void TabShown(object? sender, SelectionChangedEventArgs e)
    {
        // Lists inside the tabs raise the same event; only the tab change itself counts.
        if (e.Source != Tabs) return;
        if (Tabs.SelectedItem == BackupTab) RefreshBackupTab();
        // Showing either tab gathers the whole inventory again, so files changed outside the tool
        // appear without a manual reload.
        if (Tabs.SelectedItem == SearchTab || Tabs.SelectedItem == StatisticsTab) _ = GatherAsync();
    }

    // ───────────────────────────── language

    private void LanguageChosen(object? sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedIndex < 0) return;
        var culture = L.Cultures[LanguageBox.SelectedIndex].Culture;
        // Re-choosing the active culture stops here, so it causes no rebuild.
        if (culture == L.Culture) return;
        // The choice is stored before switching, so the next start uses it too.
        Settings.Write("language", culture);
        L.Set(culture);
    }

    /// <summary>Replaces this window with a new one, so every text is read again.</summary>
    private void Rebuild()
    {
        // The new window runs the constructor again under the new culture and copies only position
        // and size. Its analysis, cloud snapshot, inventory and typed folders start fresh.
        var next = new MainWindow { Position = Position, Width = Width, Height = Height };
        // Made the lifetime's main window before this one closes, so closing the old window does
        // not count as closing the application's main window.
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
        // Disabling the tab control keeps the user from starting a second job or switching tabs
        // while this one runs; finally turns it back on even after a failure.
        Tabs.IsEnabled = false;
        // Progress is called on the worker thread, so the text is posted to the UI thread.
        void Progress(string text) => Dispatcher.UIThread.Post(() => Status.Text = text);
        try
        {
            // The await resumes on the UI thread, so the status line can be set directly
            // afterwards.
            var result = await Task.Run(() => work(Progress));
            Status.Text = L.T("Ui.Done");
            return result;
        }
        catch (Exception ex)
        {
            Status.Text = L.T("Ui.Failed");
            await Dialogs.Info(this, L.T("Ui.Error"), ex.Message);
            // Callers take a null result as "failed"; the error dialog has already been shown by
            // then.
            return default;
        }
        finally
        {
            Tabs.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the file named in the box: shows what it holds (or why it cannot be read, or that a
    /// file is needed) and offers a ticked box per part; the run button is enabled when there is one.
    /// </summary>
    private static T? ReadChosenFile<T>(TextBox box, TextBlock info, Panel parts, Button run, Func<string, T> read,
        Func<T, string> describe, Func<T, IEnumerable<(string Text, object Part)>> offer) where T : class
    {
        // The previous offer is cleared and the run button disabled first, so any early return
        // leaves nothing to run.
        parts.Children.Clear();
        run.IsEnabled = false;
        var file = box.Text?.Trim();
        if (string.IsNullOrEmpty(file))
        {
            info.Text = L.T("Ui.NeedFile");
            return null;
        }
        T manifest;
        try
        {
            manifest = read(file);
        }
        catch (Exception ex)
        {
            // A read failure is shown in the info text rather than in a dialog, and the method
            // returns null so that Restore or Import returns early.
            info.Text = ex.Message;
            return null;
        }
        info.Text = describe(manifest);
        foreach (var (text, part) in offer(manifest))
            parts.Children.Add(new CheckBox { Content = text, IsChecked = true, Tag = part });
        // A file offering no part keeps the button disabled.
        run.IsEnabled = parts.Children.Count > 0;
        return manifest;
    }

    /// <summary>Fills the box with a folder the user picks.</summary>
    private async Task PickFolder(TextBox box)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L.T("Ui.Browse") });
        // A cancelled picker gives an empty list; an item without a local path leaves the box
        // unchanged.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) box.Text = path;
    }

    /// <summary>Fills the box with a file the user picks.</summary>
    private async Task PickFile(TextBox box, string pattern)
    {
        // The filter offers the given pattern first, with All files as a fallback.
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
        // On failure the earlier result and findings stay shown.
        if (await RunAsync(progress => new Analyzer(paths).Run(progress)) is not { } result) return;
        analysis = result;
        FindingsList.ItemsSource = result.Findings;
        CopyReportButton.IsEnabled = true;
    }

    private async void Repair_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is its finding row; only findings that carry a Repair
        // kind go on.
        if (analysis is not { } current || (sender as Control)?.DataContext is not Finding { Repair: { } kind } finding) return;
        if (!await Dialogs.Confirm(this, finding.RepairLabel, L.T("Ui.RepairConfirm", finding.Title, current.Paths.BackupRoot))) return;
        // The repair works on the paths of the analysis it came from, not on the box's current
        // text.
        var message = await RunAsync(_ => new Repairs(current.Paths).Run(kind, current));
        if (message is not null) await Dialogs.Info(this, finding.RepairLabel, message);
        // The diagnosis runs again even when the repair failed, so the findings show the state the
        // repair left.
        await DiagnoseAsync();
    }

    private async void CopyReport_Click(object? sender, RoutedEventArgs e)
    {
        // Clipboard is null when the window's top level offers none.
        if (analysis is null || Clipboard is null) return;
        await Clipboard.SetTextAsync(analysis.ToReport());
        Status.Text = L.T("Ui.ReportCopied");
    }

    // ───────────────────────────── Backup

    private BackupManifest? restoreManifest;
    /// <summary>
    /// The folder this tab last filled in by itself, kept so that a folder the user typed can be
    /// told apart and kept.
    /// </summary>
    private string? defaultBackupFolder;

    private (CheckBox Box, BackupParts Part)[] BackupChoices =>
    [
        (PartDocuments, BackupParts.Documents), (PartLargeData, BackupParts.LargeData),
        (PartTd7Database, BackupParts.Td7Database), (PartTd7Portable, BackupParts.Td7Portable),
        (PartWindowsSettings, BackupParts.WindowsSettings),
    ];

    private static string PartText(BackupParts part) => part == BackupParts.LargeData
        ? L.T("Ui.Part.LargeData", string.Join(", ", BackupService.LargeFolders))
        : L.T("Ui.Part." + part);

    /// <summary>
    /// Joins the labels of the set flags in enum order; None is skipped because HasFlag(None) is
    /// true for every value. For example, Documents|LargeData gives the Documents label, then the
    /// LargeData label.
    /// </summary>
    private static string PartsText(BackupParts parts) => string.Join(", ",
        Enum.GetValues<BackupParts>().Where(p => p != BackupParts.None && parts.HasFlag(p)).Select(PartText));

    /// <summary>
    /// Offers only the parts this installation has; the large folders only together with the data
    /// folder. The target folder follows the data folder until the user types another.
    /// </summary>
    private void RefreshBackupTab()
    {
        var paths = Paths();
        // Computed from the data folder box as it is now, so typing another folder and returning
        // to the tab changes what is offered.
        var available = new BackupService(paths).Available();
        // A part that is not offered keeps its tick but is greyed out and left out of the backup.
        foreach (var (box, part) in BackupChoices)
            box.IsEnabled = available.HasFlag(part) && (part != BackupParts.LargeData || PartDocuments.IsChecked == true);
        // If the box still holds the old default and the data folder changes, the box follows; a
        // folder the user typed stays.
        if (string.IsNullOrWhiteSpace(BackupFolderBox.Text) || BackupFolderBox.Text == defaultBackupFolder)
            BackupFolderBox.Text = defaultBackupFolder = paths.BackupRoot;
    }

    private async void BrowseBackupFolder_Click(object? sender, RoutedEventArgs e) => await PickFolder(BackupFolderBox);

    private async void CreateBackup_Click(object? sender, RoutedEventArgs e)
    {
        // The enabled, ticked boxes are ORed into one flags value, starting from None.
        var parts = BackupChoices.Where(c => c.Box.IsEnabled && c.Box.IsChecked == true)
            .Aggregate(BackupParts.None, (all, c) => all | c.Part);
        if (parts == BackupParts.None)
        {
            await Dialogs.Info(this, L.T("Ui.Backup.CreateTitle"), L.T("Ui.NoPart"));
            return;
        }
        var paths = Paths();
        // An empty box falls back to the backup root of the current paths.
        var folder = string.IsNullOrWhiteSpace(BackupFolderBox.Text) ? paths.BackupRoot : BackupFolderBox.Text.Trim();
        var zip = Path.Combine(folder, BackupService.DefaultFileName(parts));
        var manifest = await RunAsync(progress =>
        {
            // The folder is created inside the background work, so a failure there ends in the
            // same error dialog as the backup itself.
            Directory.CreateDirectory(folder);
            return new BackupService(paths).Create(zip, parts, progress);
        });
        if (manifest is not null)
            await Dialogs.Info(this, L.T("Ui.Backup.CreateTitle"), L.T("Ui.Backup.Done", zip, manifest.Files, manifest.Bytes / 1024.0 / 1024.0));
    }

    private async void BrowseRestoreFile_Click(object? sender, RoutedEventArgs e)
    {
        await PickFile(RestoreFileBox, "*.zip");
        // The box is read again even when the picker was cancelled, which refreshes the offer for
        // whatever it holds.
        ReadBackup();
    }

    private void ReadBackup_Click(object? sender, RoutedEventArgs e) => ReadBackup();

    /// <summary>Shows what the chosen backup holds and offers the parts this computer can restore.</summary>
    private void ReadBackup() => restoreManifest = ReadChosenFile(RestoreFileBox, RestoreInfo, RestoreParts, RestoreButton,
        BackupService.ReadManifest,
        m => L.T("Ui.Restore.Info", m.Created, m.Machine, m.Platform, m.Tool, PartsText(m.Parts), m.Files, m.Bytes / 1024.0 / 1024.0),
        m => Enum.GetValues<BackupParts>().Where(p => p != BackupParts.None && BackupService.Restorable(m).HasFlag(p)).Select(p => (PartText(p), (object)p)));

    private async void Restore_Click(object? sender, RoutedEventArgs e)
    {
        // The zip restored is the box's current text; the parts come from the boxes that
        // ReadChosenFile built, whose Tag holds a boxed BackupParts.
        if (restoreManifest is null || RestoreFileBox.Text is not { } text) return;
        var parts = RestoreParts.Children.OfType<CheckBox>().Where(b => b.IsChecked == true)
            .Aggregate(BackupParts.None, (all, b) => all | (BackupParts)b.Tag!);
        if (parts == BackupParts.None)
        {
            await Dialogs.Info(this, L.T("Ui.Restore.Title"), L.T("Ui.NoPart"));
            return;
        }
        var zip = text.Trim();
        var paths = Paths();
        // The confirmation names the chosen parts, the data folder that is written and the backup
        // root.
        if (!await Dialogs.Confirm(this, L.T("Ui.Restore.Title"), L.T("Ui.Restore.Confirm", PartsText(parts), paths.DataFolder, paths.BackupRoot))) return;
        var notes = await RunAsync(progress => new BackupService(paths).Restore(zip, parts, progress));
        if (notes is not null) await Dialogs.Info(this, L.T("Ui.Restore.Title"), notes);
    }

    // ───────────────────────────── Crossgrade

    private CrossgradeManifest? package;

    /// <summary>The editions to import into, this machine's TD edition first.</summary>
    private static readonly Product[] Targets =
        [.. Enum.GetValues<Product>().OrderBy(p => p != ThisTd)];

    /// <summary>
    /// Index -1 (no selection) falls back to the first target, which is this machine's TD edition.
    /// </summary>
    private Variant Target() => new(Targets[Math.Max(0, TargetBox.SelectedIndex)], Folders.Current());

    /// <summary>Where an import into the edition lands: the TD data folder, or the GSR archive.</summary>
    private static string TargetRoot(Variant target) => target.IsTd ? target.DataRoot : target.ArchiveRoot;

    private async void BrowsePackage_Click(object? sender, RoutedEventArgs e)
    {
        await PickFile(PackageBox, "*.zip");
        ReadPackage();
    }

    private void ReadPackage_Click(object? sender, RoutedEventArgs e) => ReadPackage();

    /// <summary>Shows where the package comes from and what it holds, with a choice per part.</summary>
    private void ReadPackage() => package = ReadChosenFile(PackageBox, PackageInfo, PackageParts, ImportButton,
        Crossgrade.ReadManifest,
        m => L.T("Ui.Cross.Info", L.T("X.Product." + m.Source), m.Created, m.Machine, m.Summary()),
        m => Enum.GetValues<CrossParts>().Where(p => p is not (CrossParts.None or CrossParts.All) && m.Parts.HasFlag(p)).Select(p => (L.T("Ui.CrossPart." + p), (object)p)));

    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        if (package is null || PackageBox.Text is not { } text) return;
        // Each box's Tag holds the boxed CrossParts flag that ReadPackage offered.
        var parts = PackageParts.Children.OfType<CheckBox>().Where(b => b.IsChecked == true)
            .Aggregate(CrossParts.None, (all, b) => all | (CrossParts)b.Tag!);
        if (parts == CrossParts.None)
        {
            await Dialogs.Info(this, L.T("Ui.Cross.Title"), L.T("Ui.NoPart"));
            return;
        }
        var zip = text.Trim();
        var target = Target();
        // The confirmation names the edition, where the import lands and a folder under the
        // target's data root.
        var confirm = L.T("Ui.Cross.Confirm", L.T(target.NameKey), TargetRoot(target), Path.Combine(target.DataRoot, "TDD-Sicherungen"));
        if (!await Dialogs.Confirm(this, L.T("Ui.Cross.Title"), confirm)) return;
        var report = await RunAsync(progress => new CrossgradeImporter(target).Import(zip, parts, progress));
        if (report is not null) await Dialogs.Info(this, L.T("Ui.Cross.Title"), report);
    }

    // ───────────────────────────── Cloud

    private readonly FoundLicense? license;

    /// <summary>The last cloud inventory loaded, for the Search and Statistics tabs.</summary>
    private CloudSnapshot? cloud;

    /// <summary>
    /// A licence without a stored expiry shows the no-expiry text.
    /// </summary>
    private static string ExpiryText(DateTime? expiresOn) =>
        expiresOn is { } date ? L.T("Ui.Cloud.Expires", date) : L.T("Ui.Cloud.NoExpiry");

    private async void LoadCloud_Click(object? sender, RoutedEventArgs e)
    {
        if (license is null) return;
        // The async fetch is blocked on inside RunAsync's worker, so progress reporting and error
        // handling cover the cloud read as well.
        var snapshot = await RunAsync(progress => new CloudClient(license).FetchAsync(progress).GetAwaiter().GetResult());
        // A failed load keeps the previous snapshot.
        if (snapshot is null) return;
        cloud = snapshot;
        // One line per CloudArea, zero counts included, then the expiry, then each warning behind
        // a warning sign.
        var lines = Enum.GetValues<CloudArea>()
            .Select(area => $"{L.T("I.Place." + InventoryItem.PlaceOf(area))}: {snapshot.Items.Count(i => i.Area == area):N0}")
            .Append(ExpiryText(snapshot.ExpiresOn))
            .Concat(snapshot.Warnings.Select(w => "⚠ " + w));
        CloudResult.Text = string.Join("\n", lines);
        // Gathering again adds the new cloud items to Search and Statistics.
        await GatherAsync();
    }

    // ───────────────────────────── Search and Statistics

    private List<InventoryItem> inventory = [];

    /// <summary>Gathers the inventory again and shows it on both tabs.</summary>
    private async Task GatherAsync()
    {
        // The box is read here on the UI thread, because the background work must not touch the
        // controls.
        var paths = Paths();
        // Both GSR editions keep their archive in the same folder.
        var gsr = new Variant(Product.GsrAvalonia, Folders.Current());
        // Copied to a local so that the work uses the snapshot current at the start.
        var snapshot = cloud;
        // On failure the previous inventory stays.
        if (await RunAsync(_ => Inventory.Gather(paths, gsr, snapshot)) is not { } items) return;
        inventory = items;
        RefreshSearch();
        RefreshStatistics();
    }

    private void RefreshSearch()
    {
        var places = PlacePills.Children.OfType<ToggleButton>().Where(p => p.IsChecked == true).Select(p => (Place)p.Tag!).ToHashSet();
        // An empty query with every pill on shows the whole inventory.
        var found = Inventory.Search(inventory, QueryBox.Text, places);
        ResultList.ItemsSource = found;
        // Shows the matches against the whole inventory, for example 12 of 340.
        SearchCount.Text = L.T("Ui.Search.Count", found.Count, inventory.Count);
    }

    private void RefreshStatistics()
    {
        var culture = CultureInfo.CurrentCulture;
        // The culture's first weekday rotates the heatmap rows and labels together.
        var first = culture.DateTimeFormat.FirstDayOfWeek;
        var stats = InventoryStats.Of(inventory, DateTime.Now, first);
        // The index wraps around the palette length, so any index is valid.
        IBrush Brush(int index) => new SolidColorBrush(ChartPalette.Series[index % ChartPalette.Series.Length]);
        var up = Brush(2);
        // Nothing new gives no delta text rather than a zero.
        string Delta(int count) => count > 0 ? L.T("Ui.Stats.Delta", count, InventoryStats.RecentDays) : string.Empty;
        var hint = L.T("Ui.Stats.Hint");
        KpiList.ItemsSource = new[]
        {
            new KpiTile(L.T("Ui.Stats.Tracks"), stats.Tracks.ToString("N0"), Delta(stats.NewTracks), Brush(0), up, hint),
            new KpiTile(L.T("Ui.Stats.Routes"), stats.Routes.ToString("N0"), Delta(stats.NewRoutes), Brush(1), up, hint),
            new KpiTile(L.T("Ui.Stats.Pois"), stats.Pois.ToString("N0"), Delta(stats.NewPois), Brush(3), up, hint),
            new KpiTile(L.T("Ui.Stats.Km"), stats.TrackKm.ToString("N0"),
                stats.NewTrackKm > 0 ? L.T("Ui.Stats.DeltaKm", stats.NewTrackKm, InventoryStats.RecentDays) : string.Empty, Brush(4), up, hint),
        };
        // The colour follows the Place's numeric value, so a place keeps its colour when other
        // places are empty.
        PlaceDonut.Update(stats.PerPlace.Select(p => (L.T("I.Place." + p.Place), (double)p.Count, ChartPalette.Series[(int)p.Place % ChartPalette.Series.Length])).ToList());
        var days = culture.DateTimeFormat.AbbreviatedDayNames;
        // Row d is labelled with day (first + d) % 7, matching the stats' row 0 = first day. With
        // Monday (1), row 0 is days[1] and row 6 is days[0], Sunday.
        StartHeatmap.Update(stats.WeekdayHour, Enumerable.Range(0, 7).Select(d => days[((int)first + d) % 7]).ToArray());
        // Each kind's series is coloured by its position in PerMonth.
        MonthBars.Update(stats.Months.Select(m => m.ToString("MMM yy", culture)).ToArray(),
            stats.PerMonth.Select((kind, i) => new ChartSeries(L.T("I.Kind." + kind.Key), ChartPalette.Series[i], kind.Value)).ToList());
        // Bars are scaled to the longest item: 120 km and 60 km give 1.0 and 0.5.
        // DefaultIfEmpty(1) keeps Max from throwing on an empty list.
        var longest = stats.Longest.Select(i => i.DistanceKm!.Value).DefaultIfEmpty(1).Max();
        // Tag bars are scaled the same way, to the most used tag.
        var mostUsed = stats.TopHashTags.Select(t => t.Count).DefaultIfEmpty(1).Max();
        RankList.ItemsSource = new[]
        {
            new RankCard(L.T("Ui.Stats.Longest"), stats.Longest.Select(i => new RankRow(i.Name, i.DistanceText, i.DistanceKm!.Value / longest, Brush(0))).ToList()),
            new RankCard(L.T("Ui.Stats.TopTags"), stats.TopHashTags.Select(t => new RankRow(t.Tag, t.Count.ToString("N0"), t.Count / (double)mostUsed, Brush(3))).ToList()),
        };
    }

    private async void DownloadGpx_Click(object? sender, RoutedEventArgs e)
    {
        // Only rows that came from the cloud carry a CloudItem to download.
        if (license is null || (sender as Control)?.DataContext is not InventoryItem { Cloud: { } item }) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Ui.Search.Download"), SuggestedFileName = GpxTools.SafeFileName(item.Name) + ".gpx", DefaultExtension = "gpx",
        });
        // A cancelled save dialog, or a target without a local path, ends here before anything is
        // downloaded.
        if (file?.TryGetLocalPath() is not { } path) return;
        var text = await RunAsync(_ => new CloudClient(license).DownloadGpxAsync(item).GetAwaiter().GetResult());
        // Null covers both a thrown error, whose dialog RunAsync has already shown, and a download
        // that returned nothing; either way this message follows.
        if (text is null)
        {
            await Dialogs.Info(this, L.T("Ui.Search.Download"), L.T("Ui.Search.DownloadFailed", item.Name));
            return;
        }
        // The file is written only after the text has arrived, so a failed download creates no
        // file.
        await File.WriteAllTextAsync(path, text);
        Status.Text = L.T("Ui.Search.Saved", path);
    }
}
