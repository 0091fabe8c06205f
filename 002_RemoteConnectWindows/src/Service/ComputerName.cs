/*
 * Stores the computer's chosen display name as a text file in the data directory. It is returned
 * cleaned on load, or null when it is missing, unreadable or empty after cleaning; save failures
 * are only logged.
 */
using RemoteConnect.Windows.Infrastructure;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// What the computer asked to be called, kept in the data directory.
/// </summary>
internal static class ComputerName
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "name.txt");

    public static string? Load()
    {
        try
        {
            return File.Exists(FilePath) ? Clean(File.ReadAllText(FilePath)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Save(string name)
    {
        try
        {
            // Saved as given; cleaning happens on load.
            File.WriteAllText(FilePath, name);
        }
        catch (Exception ex)
        {
            Log.Warn($"could not save the computer name: {ex.Message}");
        }
    }

    /// <summary>A name with no control characters in it, short enough to keep.</summary>
    public static string? Clean(string? name)
    {
        // Drops control characters and trims, so "  Den\tPC " becomes "DenPC".
        var cleaned = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Cutting to 40 characters can leave a trailing space, hence the second trim.
        if (cleaned.Length > 40) cleaned = cleaned[..40].Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
