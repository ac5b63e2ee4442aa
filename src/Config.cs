using System.Text.Json;

namespace PhoneKvm;

/// <summary>
/// All user calibration and settings, stored as config.json.
/// </summary>
public class Config
{
    /// <summary>
    /// Defaults match EdgeController's PushPixels, PhoneWidth, PhoneHeight and ReturnPush (40,
    /// 1200, 2600, 30). A property missing from the file keeps its default.
    /// </summary>
    public int PushPixels { get; set; } = 40;

    /// <summary>
    /// Phone screen width in pixels.
    /// </summary>
    public int PhoneWidth { get; set; } = 1200;

    public int ReturnPush { get; set; } = 30;
    public int PhoneDepthX { get; set; } = 1200;
    public int PhoneDepthY { get; set; } = 2600;
    public int Slam { get; set; } = 4000;

    /// <summary>
    /// Phone side; which PC edge the phone sits beyond:
    /// <c>"top"</c>, <c>"bottom"</c>, <c>"left"</c> or <c>"right"</c> picks that edge
    /// directly, and anything else falls back to <c>"left"</c>.
    /// </summary>
    public string PhoneSide { get; set; } = "left";

    /// <summary>
    /// Phone screen height in pixels.
    /// </summary>
    public int PhoneHeight { get; set; } = 2600;

    public string? ActivationUrl { get; set; }

    /// <summary>
    /// A three-finger setting still to be restored, or `null` when no pending restore is needed.
    /// </summary>
    public int? PendingThreeFingerRestore { get; set; }

    /// <summary>
    /// A three-finger tap setting still to be restored, or `null` when no pending restore is needed.
    /// </summary>
    public int? PendingThreeFingerTapRestore { get; set; }

    /// <summary>
    /// Set once the desktop shortcut has been offered, so it is not offered again every time.
    /// </summary>
    public bool AskedDesktopIcon { get; set; }

    /// <summary>
    /// Loads config.json from <see cref="AppPaths.ConfigFile"/>. When it is not there but an
    /// older copy sits in the program folder, that copy is read and saved to the new place so
    /// existing calibrations carry over. If it is missing, empty or unreadable, every value
    /// keeps its default rather than failing. Writes to the log whether a file was found,
    /// what it held, or why it could not be read.
    /// </summary>
    public static Config Load()
    {
        try
        {
            string file = AppPaths.ConfigFile;
            // The program folder is checked only when the data folder has no config.json, so a
            // file already in the data folder always wins.
            if (!File.Exists(file))
            {
                // Older installs kept config.json in the program folder itself.
                string old = Path.Combine(AppContext.BaseDirectory, "config.json");
                if (File.Exists(old))
                {
                    Config? migrated = Read(old);
                    if (migrated is not null)
                    {
                        // Save only logs a failure, so the migrated values are still used. The old
                        // copy is not deleted and is read again on the next start if the save
                        // failed.
                        migrated.Save();
                        Log.Write($"config.json moved from the program folder to {AppPaths.DataDir}");
                        return migrated;
                    }
                }
                Log.Write("config.json not found, using defaults");
                return new Config();
            }
            Config? cfg = Read(file);
            // Deserialize gives null only for the JSON literal null. A zero-length file throws
            // instead and ends in the catch below.
            if (cfg is null) { Log.Write("config.json is empty, using defaults"); return new Config(); }
            Log.Write($"config.json loaded: push={cfg.PushPixels} phoneWidth={cfg.PhoneWidth} returnPush={cfg.ReturnPush} slam={cfg.Slam} phoneSide={cfg.PhoneSide} phoneHeight={cfg.PhoneHeight}");
            return cfg;
        }
        catch (Exception e)
        {
            // This covers I/O errors, malformed JSON and values of the wrong type. Any of these
            // means every setting falls back to its default.
            Log.Write($"config.json could not be read ({e.Message}), using defaults");
            return new Config();
        }
    }

    private static Config? Read(string path)
    {
        string text = File.ReadAllText(path);
        // Case-insensitive matching accepts both "pushPixels" and "PushPixels". Save writes the
        // property names as declared, so saved files read back unchanged.
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<Config>(text, opts);
    }

    /// <summary>
    /// <see cref="PhoneSide"/> as the <see cref="PhoneSide"/> enum, for
    /// <see cref="EdgeController.Side"/>, defaulting to the left side.
    /// </summary>
    public PhoneSide GetSide()
    {
        // A null PhoneSide and stray case or spaces are tolerated, e.g. " Right " gives Right.
        string v = (PhoneSide ?? string.Empty).Trim().ToLowerInvariant();
        return v switch
        {
            "right" => PhoneKvm.PhoneSide.Right,
            "top" => PhoneKvm.PhoneSide.Top,
            "bottom" => PhoneKvm.PhoneSide.Bottom,
            "left" => PhoneKvm.PhoneSide.Left,
            _ => PhoneKvm.PhoneSide.Left
        };
    }

    /// <summary>
    /// Static, so writes are serialized across every Config instance in this process.
    /// </summary>
    private static readonly object SaveGate = new();

    /// <summary>
    /// Writes the current settings back to config.json (pretty printed). Writes are
    /// serialized. A failed save only writes to the log, never an exception.
    /// </summary>
    public void Save()
    {
        try
        {
            var opts = new JsonSerializerOptions { WriteIndented = true };
            lock (SaveGate)
            {
                File.WriteAllText(AppPaths.ConfigFile, JsonSerializer.Serialize(this, opts));
            }
            Log.Write($"config.json saved: phoneSide={PhoneSide}");
        }
        catch (Exception e)
        {
            Log.Write($"config.json could not be saved ({e.Message})");
        }
    }
}
