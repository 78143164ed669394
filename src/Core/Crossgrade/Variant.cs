namespace TDDiagnostics.Core.Crossgrade;

/// <summary>
/// The user's base folders that an edition's paths hang from. Tests pass temp folders.
/// </summary>
public sealed record Folders(string Documents, string AppData, string LocalAppData)
{
    /// <summary>
    /// The folders of the user running this program, also where they do not exist yet (an import
    /// creates what it needs).
    /// </summary>
    public static Folders Current() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));
}

/// <summary>
/// One installed edition (Product) with the places where it keeps its data and settings.
/// </summary>
public sealed class Variant(Product product, Folders folders)
{
    public Product Product { get; } = product;
    public Folders Folders { get; } = folders;

    /// <summary>The two TD editions; the others are the GSR archive editions.</summary>
    public bool IsTd => Product is Product.TdWpf or Product.TdAvalonia;

    /// <summary>The two WPF editions, which keep their settings in user.config.</summary>
    public bool IsWpf => Product is Product.TdWpf or Product.GsrWpf;

    /// <summary>The text key of the edition's name.</summary>
    public string NameKey => "X.Product." + Product;

    private string App => IsTd ? "TrackOfTheDay" : "GSR";

    /// <summary>
    /// TD: the data folder as TdPaths.Default reads it (the override variable first); GSR: its
    /// folder under Documents.
    /// </summary>
    public string DataRoot
    {
        get
        {
            if (!IsTd) return Path.Combine(Folders.Documents, "GSR");
            var configured = Environment.GetEnvironmentVariable(TdPaths.DataFolderOverrideVariable);
            return !string.IsNullOrEmpty(configured) ? configured : Path.Combine(Folders.Documents, "Track of the day");
        }
    }

    public string ArchiveRoot => Path.Combine(DataRoot, "Archive");

    public string Database => Path.Combine(DataRoot, "TrackOfTheDay.db");

    /// <summary>The workspace list, the file that Workspace.FileOf names.</summary>
    public string SessionFile => Path.Combine(DataRoot, "Settings", "TracksAndRoutes.json");

    /// <summary>The Avalonia editions' settings store; null for the WPF editions.</summary>
    public string? SettingsJson => IsWpf ? null : Path.Combine(Folders.AppData, App, "settings.json");

    /// <summary>
    /// WPF editions: the newest user.config below LocalAppData/&lt;vendor&gt;/&lt;app&gt;*/; else, or
    /// when there is none, null.
    /// </summary>
    public string? FindUserConfig()
    {
        if (!IsWpf) return null;
        var found = new List<string>();
        try
        {
            foreach (var vendor in Directory.EnumerateDirectories(Folders.LocalAppData))
            {
                try
                {
                    foreach (var app in Directory.EnumerateDirectories(vendor, App + "*"))
                        found.AddRange(Directory.EnumerateFiles(app, "user.config", SearchOption.AllDirectories));
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return found.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }
}
