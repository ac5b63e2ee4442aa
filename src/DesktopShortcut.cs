using System;
using System.IO;
using Windows.ApplicationModel;

namespace PhoneKvm;

/// <summary>
/// A shortcut on the desktop, for anyone who won't think to look in the Start menu. The
/// desktop folder varies (roaming profiles, redirection through OneDrive), so the real
/// location is asked for instead of assuming %USERPROFILE%\Desktop.
///
/// Created through WScript.Shell rather than by writing the .lnk file directly; the shell
/// format is fiddly, while this is one late-bound call. For a packaged app the shortcut
/// opens the package's AppsFolder entry; unpackaged installs point straight at the
/// executable.
/// </summary>
public static class DesktopShortcut
{
    private const string ShortcutName = "Seyali Link.lnk";

    /// <summary>
    /// Resolved on every access, so the current desktop location is always used.
    /// </summary>
    public static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    public static bool Exists()
    {
        // Any failure to resolve or check the path counts as no shortcut.
        try { return File.Exists(ShortcutPath); }
        catch { return false; }
    }

    public static void Create()
    {
        try
        {
            // Returns null when the ProgID is not registered on this machine.
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                Log.Write("WScript.Shell is not available, no desktop icon");
                return;
            }
            // Late-bound COM through dynamic. CreateShortcut only prepares the object; nothing is
            // written until Save.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(ShortcutPath);

            string? familyName = PackagedFamilyName();
            string exe = Environment.ProcessPath ?? "";
            if (!string.IsNullOrEmpty(familyName))
            {
                shortcut.TargetPath = "explorer.exe";
                // Explorer opens the package entry named after the "!". The application id used
                // here is App.
                shortcut.Arguments = "shell:AppsFolder\\" + familyName + "!App";
            }
            else
            {
                shortcut.TargetPath = exe;
                shortcut.Arguments = "";
            }
            // The icon always comes from the running executable's first icon, for the packaged
            // form too. When ProcessPath is null this becomes ",0".
            shortcut.IconLocation = exe + ",0";
            shortcut.Description = "Seyali Link";
            shortcut.Save();
            Log.Write($"desktop icon created: {ShortcutPath}");
        }
        catch (Exception e)
        {
            Log.Write($"desktop icon could not be created ({e.Message})");
        }
    }

    /// <summary>
    /// The installed package's family name, or null for an unpackaged install. Discovered at
    /// runtime rather than stored.
    /// </summary>
    private static string? PackagedFamilyName()
    {
        // Package.Current throws in a process without package identity, and the catch turns that
        // into null.
        try { return global::Windows.ApplicationModel.Package.Current.Id.FamilyName; }
        catch { return null; }
    }
}
