namespace PhoneKvm;

/// <summary>The About box: product name, version and licence state.</summary>
internal sealed class AboutWindow : Form
{
    public const string AppName = "Seyali Link";
    public const string Version = "0.1 (test build)";

    public AboutWindow()
    {
        Text = "About " + AppName;
        ClientSize = new Size(380, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon.Get(AppIconState.Connected);
        Font = new Font("Segoe UI", 10f);

        var ok = new Button { Location = new Point(270, 105), Size = new Size(90, 30), Text = "OK", DialogResult = DialogResult.OK };
        ok.Click += (_, _) => Close();
        Controls.Add(new Label { Location = new Point(20, 15), Size = new Size(340, 85), Text = string.Join("\n", Lines()) });
        Controls.Add(ok);
        AcceptButton = ok;
    }

    /// <summary>The lines the box shows; the key line only when a key is activated.</summary>
    public static string[] Lines()
    {
        var lines = new List<string> { AppName, "Version " + Version, Licence.StatusLine() };
        if (Licence.KeyLine() is { } key) lines.Add(key);
        return lines.ToArray();
    }
}
