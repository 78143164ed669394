using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using TDDiagnostics.Core;

namespace TDDiagnostics;

/// <summary>
/// XAML markup extension that resolves a translation key via <see cref="L"/>.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    /// <summary>Initializes the extension for the given <paramref name="key"/>.</summary>
    public TExtension(string key) => Key = key;

    /// <summary>Translation key to resolve.</summary>
    public string Key { get; set; }

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}

/// <summary>
/// One section of the in-app documentation.
/// </summary>
public sealed record HelpSection(string Title, string Body)
{
    /// <summary>Translation keys for the help sections, in display order.</summary>
    public static readonly string[] Keys =
    {
        "Intro", "Diagnose", "Findings", "Repairs", "Backup", "Restore",
        "Update", "CrossPlatform", "Crossgrade", "CrossgradeHow",
        "CrossgradeLimits", "Cloud", "Statistics", "Search", "Safety", "Support"
    };

    /// <summary>All help sections with their translated title/body.</summary>
    public static List<HelpSection> All()
        => Keys.Select(k => new HelpSection(L.T("Help." + k + ".Title"),
                                            L.T("Help." + k + ".Body"))).ToList();
}

/// <summary>
/// Maps a <see cref="Severity"/> to a traffic-light brush.
/// </summary>
public sealed class SeverityBrush : IValueConverter
{
    /// <summary>Shared instance.</summary>
    public static readonly SeverityBrush Instance = new();

    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter,
                          System.Globalization.CultureInfo culture)
    {
        // Anything that is not a Severity, including null, and any undefined enum value falls back
        // to grey.
        var color = value is Severity s ? s switch
        {
            Severity.Ok => "#4CAF50",
            Severity.Warning => "#FFB300",
            Severity.Error => "#FF3030",
            _ => "#808080"
        } : "#808080";
        // A new brush is created on every conversion; nothing is cached.
        return new SolidColorBrush(Color.Parse(color));
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Minimal in-app message boxes for information and confirmation prompts.
/// </summary>
internal static class Dialogs
{
    /// <summary>Shows an information dialog with a single OK button.</summary>
    public static Task Info(Window owner, string title, string text) => Show(owner, title, text, false);

    /// <summary>Shows a dialog with Yes/Cancel; returns true when the user confirmed.</summary>
    public static Task<bool> Confirm(Window owner, string title, string text) => Show(owner, title, text, true);

    private static async Task<bool> Show(Window owner, string title, string text, bool question)
    {
        // Stays false unless a button is clicked, so closing the window from its title bar makes
        // Confirm return false.
        var result = false;
        var dialog = new Window
        {
            Title = title, Width = 520, SizeToContent = SizeToContent.Height, MaxHeight = 640,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Icon = owner.Icon
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right };
        if (question)
        {
            // Yes is the accented choice and yields true; Cancel yields false.
            buttons.Children.Add(Button(L.T("D.Yes"), true, true));
            buttons.Children.Add(Button(L.T("D.Cancel"), false, false));
        }
        else buttons.Children.Add(Button("OK", true, true));

        var content = new DockPanel { Margin = new Thickness(18) };
        // The buttons are docked and added before the scroll viewer because a DockPanel lets its
        // last child fill the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        content.Children.Add(buttons);
        // Capped below the window's 640 MaxHeight so long text scrolls while the buttons stay
        // visible.
        content.Children.Add(new ScrollViewer
        {
            MaxHeight = 480,
            Content = new SelectableTextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White
            }
        });
        dialog.Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#FF3030")),
            BorderThickness = new Thickness(0, 2, 0, 0),
            Child = content
        };

        // Called above its declaration; this compiles because result and dialog are already
        // assigned at those calls.
        Button Button(string label, bool accent, bool value)
        {
            var b = new Button { Content = label, MinWidth = 90 };
            b.Classes.Add("td");
            if (accent) b.Classes.Add("tdaccent");
            // The result is set before Close so it is in place when ShowDialog completes.
            b.Click += (_, _) => { result = value; dialog.Close(); };
            return b;
        }
        // Completes only after the dialog has closed.
        await dialog.ShowDialog(owner);
        return result;
    }
}

/// <summary>
/// A labelled number tile for the overview dashboard.
/// </summary>
public sealed record KpiTile(string Label, string Value, string Delta,
                             IBrush Color, IBrush DeltaBrush, string Hint)
{
    /// <summary>True when the optional change line should be shown.</summary>
    public bool HasDelta => !string.IsNullOrEmpty(Delta);
}

/// <summary>
/// One row of a top-N ranking, drawn as a bar.
/// </summary>
public sealed record RankRow(string Label, string Value, double Fraction, IBrush Color);

/// <summary>
/// A titled list of ranked rows.
/// </summary>
public sealed record RankCard(string Title, List<RankRow> Rows);
