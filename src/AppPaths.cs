namespace PhoneKvm;

/// <summary>Where the program keeps its settings and logs.</summary>
public static class AppPaths
{
    /// <summary>Used instead of the per-user folder when set. Settable for tests.</summary>
    public static string? OverrideDir { get; set; }

    /// <summary>The data folder, created when it is missing; the same folder as the licence files.</summary>
    public static string DataDir
    {
        get
        {
            string dir = OverrideDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeyaliLink");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ConfigFile => Path.Combine(DataDir, "config.json");
}
