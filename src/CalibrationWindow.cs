namespace PhoneKvm;

/// <summary>
/// The small instruction window shown while calibrating: the user moves the pointer from the
/// phone's edge to the phone's opposite edge, then presses Enter (Esc cancels). It closes
/// itself when the engine reports that calibration has finished.
/// </summary>
public sealed class CalibrationWindow : Form
{
    public const string Instructions =
        "1. Your pointer is now on the phone, at the edge next to this PC.\n" +
        "2. Move it at normal speed to the opposite edge of the phone screen.\n" +
        "3. Then press Enter here (Esc cancels).";

    private readonly KvmEngine _engine;
    private readonly Action _finished;

    public CalibrationWindow(KvmEngine engine)
    {
        _engine = engine;
        Text = "Calibrate return edge";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(400, 130);
        Icon = AppIcon.Get(AppIconState.Controlling);
        Font = new Font("Segoe UI", 9f);
        Controls.Add(new Label
        {
            Location = new Point(20, 18),
            Size = new Size(360, 90),
            Text = Instructions
        });
        // The handler is kept in a field so the same delegate can be removed on close. The
        // IsDisposed check avoids closing a window that is already gone.
        _finished = () => { if (!IsDisposed) Close(); };
        _engine.CalibrationFinished += _finished;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribe first, so this window's handler is no longer attached when
        // FinishCalibration(false) runs. Every close passes false, whatever caused it.
        _engine.CalibrationFinished -= _finished;
        _engine.FinishCalibration(false);
        base.OnFormClosed(e);
    }
}
