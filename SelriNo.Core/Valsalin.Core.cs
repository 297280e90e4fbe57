namespace SelriNo.Core;

/// <summary>
/// Persistent user preferences.
/// </summary>
public sealed class AppSettings
{
    public ResolutionPreference Resolution { get; set; }
    public bool Maximized { get; set; }
    /// <summary>
    /// Default clip length in seconds; 120 is two minutes.
    /// </summary>
    public int ClipSeconds { get; set; } = 120;
    /// <summary>Bundled language code; see <see cref="AppText.Languages"/>.</summary>
    public string LanguageCode { get; set; } = "en";
    /// <summary>How long to wait before retrying a camera that did not connect.</summary>
    public int ConnectionRetrySeconds { get; set; } = 60;
    public decimal MaximumStorageGb { get; set; } = DefaultMaximumStorageGb;
    /// <summary>
    /// Resolved when the object is constructed, so the default follows the current user's Videos
    /// folder.
    /// </summary>
    public string VideoFolder { get; set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        "SelriNo", "videos");
    /// <summary>
    /// The default 2x2 grid shows four device panels.
    /// </summary>
    public DeviceLayout Layout { get; set; } = DeviceLayout.Grid2x2;
    /// <summary>Last observed window size.</summary>
    public int WindowWidth { get; set; } = 1200;
    public int WindowHeight { get; set; } = 800;

    /// <summary>Default storage capacity in gigabytes.</summary>
    public const decimal DefaultMaximumStorageGb = 50;
    /// <summary>
    /// Together with MaximumStorageGbAllowed, this gives the accepted range for MaximumStorageGb;
    /// the setter itself does not enforce it.
    /// </summary>
    public const decimal MinimumStorageGb = 0.1m;
    public const decimal MaximumStorageGbAllowed = 1_000_000;
}

/// <summary>The complete replaceable persistence document.</summary>
public sealed class AppData
{
    /// <summary>
    /// Starts at 1 for a new document; a stored value replaces it when the document is
    /// deserialized.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public AppSettings Settings { get; set; } = new();
    public List<SavedDevice> Devices { get; set; } = [];
}

/// <summary>Stream resolution preference.</summary>
public enum ResolutionPreference { Standard, HD, VGA, FullHD }

/// <summary>
/// Camera connection strategy.
/// </summary>
public enum CameraConnectionMode { Onvif, DirectRtsp }

/// <summary>Device panel layout for the main window.</summary>
public enum DeviceLayout
{
    /// <summary>
    /// Enum values are numbered by position, so inserting a member here would shift any values
    /// already stored as numbers.
    /// </summary>
    List,
    Grid2x2,
    Grid3x2,
    Grid3x3,
    Grid4x3,
}
