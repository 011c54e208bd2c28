// Stands in for CmlLib.Core's launch options: what the java command line is built with.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public class MLaunchOption
{
    public MSession? Session { get; set; }
    public string? JavaPath { get; set; }
    /// <summary>The game's working folder (saves, mods, options); the version's own folder when null.</summary>
    public string? GameDirectory { get; set; }
    /// <summary>Window size; 0 leaves the game's default.</summary>
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public bool IsDemo { get; set; }
    /// <summary>host[:port] to join at start.</summary>
    public string? QuickPlayMultiplayer { get; set; }
    public string? UserProperties { get; set; }
    /// <summary>Shown by the game as the version type; the version's own type when empty.</summary>
    public string? VersionType { get; set; }
    public string LauncherName { get; set; } = "CmlLib";
    public string LauncherVersion { get; set; } = "4";
    /// <summary>Added after the version's JVM arguments, before the main class.</summary>
    public IEnumerable<string> JvmArguments { get; set; } = [];
}
