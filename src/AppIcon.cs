using System.Drawing.Drawing2D;

namespace PhoneKvm;

/// <summary>The tray icon's states.</summary>
public enum AppIconState { Waiting, Connected, Controlling }

/// <summary>
/// The program's icon, drawn rather than shipped: a disc in the state's colour with a white phone
/// outline on it.
/// </summary>
public static class AppIcon
{
    private static readonly Dictionary<AppIconState, Icon> Cache = new();

    public static Color ColorFor(AppIconState state) => state switch
    {
        AppIconState.Controlling => Color.FromArgb(46, 160, 67),
        AppIconState.Connected => Color.FromArgb(33, 118, 214),
        _ => Color.FromArgb(128, 128, 128),
    };

    /// <summary>The icon for a state, made once and kept.</summary>
    public static Icon Get(AppIconState state)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(state, out var icon))
            {
                using var bitmap = Draw(state, 32);
                icon = Icon.FromHandle(bitmap.GetHicon());
                Cache[state] = icon;
            }
            return icon;
        }
    }

    public static Bitmap Draw(AppIconState state, int size)
    {
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.Transparent);
        // No smoothing, so every pixel inside the disc has exactly the state's colour.
        g.SmoothingMode = SmoothingMode.None;
        using (var fill = new SolidBrush(ColorFor(state)))
            g.FillEllipse(fill, 1, 1, size - 2, size - 2);
        int w = size * 3 / 8, h = size / 2;
        using (var pen = new Pen(Color.White, Math.Max(1, size / 16)))
            g.DrawRectangle(pen, (size - w) / 2, (size - h) / 2, w, h);
        return bitmap;
    }
}
