using System.IO;

namespace DOCXCompare;

/// <summary>
/// The per-user data folder and the files in it. Every path is computed when read, so the folder
/// follows the environment (on Linux, LocalApplicationData follows XDG_DATA_HOME).
/// </summary>
public static class AppPaths
{
    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SIDETRACK");

    public static string LicenseFile => Path.Combine(AppDataDir, "license.json");
    public static string SettingsFile => Path.Combine(AppDataDir, "settings.json");
    public static string StatsFile => Path.Combine(AppDataDir, "stats.json");

    /// <summary>The installation record that InstallStore keeps; the trial counts from its date.</summary>
    public static string InstallFile => Path.Combine(AppDataDir, "install.json");
}
