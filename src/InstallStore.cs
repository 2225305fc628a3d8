using System.IO;
using System.Text.Json;

namespace DOCXCompare;

/// <summary>This installation's identity: the id a licence is bound to and the date the trial counts from.</summary>
public static class InstallStore
{
    public static InstallInfo GetOrCreate()
    {
        // An existing record that cannot be read throws rather than being replaced, since a new
        // record would start a new trial; LicenseStore then falls back to evaluation.
        if (File.Exists(AppPaths.InstallFile))
            return JsonSerializer.Deserialize<InstallInfo>(File.ReadAllText(AppPaths.InstallFile)) is { } known
                && !string.IsNullOrWhiteSpace(known.InstallId)
                ? known
                : throw new InvalidDataException("The installation record cannot be read.");

        var created = new InstallInfo(Guid.NewGuid().ToString("N"), DateTime.UtcNow);
        // A failed write throws rather than handing out an id that the next call would not see
        // again; LicenseStore then falls back to evaluation.
        Directory.CreateDirectory(AppPaths.AppDataDir);
        File.WriteAllText(AppPaths.InstallFile, JsonSerializer.Serialize(created));
        return created;
    }
}
