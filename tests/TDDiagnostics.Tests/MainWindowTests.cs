/*
 * Drives MainWindow headless on the Avalonia UI thread. Buttons are pressed by raising Click
 * directly, and background work is awaited by WaitFor, which pumps the dispatcher until a
 * condition holds. Tests aimed at a temp install set DataFolderBox before pressing anything.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TDDiagnostics.Core;

namespace TDDiagnostics.Tests;

/// <summary>The main window as App creates it, headless.</summary>
[Collection(Serial.Name)]
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void Window_opens_with_its_seven_tabs_and_the_cloud_locked()
    {
        var window = new MainWindow();
        window.Show();

        Assert.Equal(7, window.Tabs.ItemCount);
        Assert.Equal(TdPaths.Default().DataFolder, window.DataFolderBox.Text);
        // No TD licence on this computer: the Cloud tab shows the lock and offers no request.
        Assert.True(window.CloudLock.IsVisible);
        Assert.False(window.CloudPanel.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Choosing_a_language_saves_it_and_rebuilds_the_window()
    {
        var before = L.Culture;
        var window = new MainWindow();
        window.Show();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        try
        {
            // Setting the index fires the selection handler as a user's choice would. The window
            // then saves the culture, switches L and closes itself so it can be rebuilt in German.
            window.LanguageBox.SelectedIndex = Array.FindIndex(L.Cultures, c => c.Culture == "de-DE");

            // Settings live under the temp home from TestApp.IsolateHome, not the real one.
            Assert.Equal("de-DE", Settings.Read("language"));
            Assert.True(closed);
            Assert.Equal("de-DE", L.Culture);
        }
        finally
        {
            L.Set(before);
        }
    }

    [AvaloniaFact]
    public async Task Diagnose_lists_the_findings_and_copy_report_fills_the_clipboard()
    {
        using var install = new TempInstall();
        TempInstall.CreateDatabase(install.Paths.SqliteDatabase);
        // A migration temp file next to the database makes the Analyzer report
        // RemoveMigrationLeftovers.
        File.WriteAllText(install.Paths.MigrationTempDatabase, "x");
        var window = new MainWindow();
        window.Show();
        window.DataFolderBox.Text = install.Paths.DataFolder;

        Click(window.DiagnoseButton);
        // Diagnosis runs off the UI thread; the list gets its ItemsSource only when it is done.
        WaitFor(() => window.FindingsList.ItemsSource is not null);
        Assert.Contains((IEnumerable<Finding>)window.FindingsList.ItemsSource!, f => f.Repair == RepairKind.RemoveMigrationLeftovers);
        Click(window.CopyReportButton);
        // Runs pending dispatcher jobs so the copy has finished before the clipboard is read.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(install.Paths.MigrationTempDatabase, await window.Clipboard!.GetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public void Backup_tab_writes_a_backup_and_reads_it_back()
    {
        using var install = new TempInstall();
        TempInstall.CreateDatabase(install.Paths.SqliteDatabase);
        var window = new MainWindow();
        window.Show();
        window.DataFolderBox.Text = install.Paths.DataFolder;
        window.Tabs.SelectedItem = window.BackupTab;
        Assert.Equal(install.Paths.BackupRoot, window.BackupFolderBox.Text);
        Assert.True(window.PartDocuments.IsChecked);
        Assert.False(window.PartTd7Portable.IsEnabled);

        Click(window.CreateBackupButton);
        // The backup is written in the background; exactly one zip with the TD-Sicherung- prefix
        // must appear.
        WaitFor(() => Directory.Exists(install.Paths.BackupRoot) && Directory.GetFiles(install.Paths.BackupRoot, "TD-Sicherung-*.zip").Length == 1);
        window.RestoreFileBox.Text = Directory.GetFiles(install.Paths.BackupRoot, "*.zip")[0];
        Click(window.ReadBackupButton);

        // Reading the zip shows one checkbox per part it holds; only Documents was backed up, so
        // there is exactly one.
        Assert.Equal(BackupParts.Documents, Assert.IsType<CheckBox>(Assert.Single(window.RestoreParts.Children)).Tag);
        Assert.True(window.RestoreButton.IsEnabled);

        window.RestoreFileBox.Text = "";
        // An empty file box gives the NeedFile text and leaves Restore disabled.
        Click(window.ReadBackupButton);
        Assert.Equal(L.T("Ui.NeedFile"), window.RestoreInfo.Text);
        Assert.False(window.RestoreButton.IsEnabled);
        window.Close();
    }

    /// <summary>
    /// Raises the routed Click event straight on the button, without pointer input, so its handler
    /// runs on this thread.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI thread run until the background work is in.</summary>
    internal static void WaitFor(Func<bool> done)
    {
        // Gives up after 30 seconds; each round runs queued UI jobs so continuations posted back
        // to the UI thread can finish.
        var until = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // Checked again so that a timeout fails the test.
        Assert.True(done());
    }
}
