/*
 * Takes a licence key, checks its shape locally, then runs server activation through
 * Licence.ActivateAsync and shows a message for the result. The status label opens with
 * Licence.ExpiredMessage, so an ended licence is explained as soon as the window appears. During a
 * request the Activate button is disabled. After a failure it is enabled again; after success the
 * window closes following a short pause.
 */
namespace PhoneKvm;

/// <summary>
/// One compact window: enter the key, press Activate.
/// </summary>
internal sealed class LicenceWindow : Form
{
    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly Label _status;

    public LicenceWindow()
    {
        Text = "Enter your licence key";
        ClientSize = new Size(420, 170);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon.Get(AppIconState.Connected);
        Font = new Font("Segoe UI", 10f);

        var prompt = new Label
        {
            Location = new Point(20, 15),
            Size = new Size(380, 24),
            Text = "Enter the licence key from your card:",
        };
        _key = new TextBox
        {
            Location = new Point(20, 45),
            Size = new Size(380, 28),
            CharacterCasing = CharacterCasing.Upper,
            Font = new Font("Consolas", 12f),
        };
        _activate = new Button
        {
            Location = new Point(20, 85),
            Size = new Size(120, 32),
            Text = "Activate",
        };
        _activate.Click += async (_, _) => await OnActivate();
        _status = new Label
        {
            Location = new Point(20, 125),
            Size = new Size(380, 40),
            Text = Licence.ExpiredMessage() ?? string.Empty,
        };

        AcceptButton = _activate;
        Controls.Add(prompt);
        Controls.Add(_key);
        Controls.Add(_activate);
        Controls.Add(_status);
    }

    private async Task OnActivate()
    {
        // Normalising first lets a key typed without dashes or with spaces pass, for example 16
        // bare characters become four dash-separated groups of 4.
        var key = Licence.NormaliseKey(_key.Text);
        // Malformed keys never reach the server and get the Invalid message straight away.
        if (!Licence.IsWellFormed(key))
        {
            _status.Text = MessageFor(ActivationResult.Invalid);
            return;
        }
        // Disabled so a second request cannot start while the first is still awaiting the server.
        _activate.Enabled = false;
        _status.Text = "Activating...";

        var result = await Licence.ActivateAsync(key);
        _status.Text = MessageFor(result);
        if (result == ActivationResult.Ok)
        {
            // Close after a pause so "Activated" is readable.
            await Task.Delay(1500);
            // The user may have closed the window during the request or the pause, so a disposed
            // form is left alone.
            if (!IsDisposed) Close();
        }
        else if (!IsDisposed)
        {
            _activate.Enabled = true;
        }
    }

    /// <summary>
    /// Any result without its own case, including Invalid, falls through to the "not valid"
    /// message.
    /// </summary>
    public static string MessageFor(ActivationResult result) => result switch
    {
        ActivationResult.Ok => "Activated. Thank you!",
        ActivationResult.Blocked => "This key has been blocked. Please contact Jordan on +1 555 0100.",
        ActivationResult.UsedOnAnotherPc => "This key is already used on another PC. To move it, contact Jordan on +1 555 0100.",
        ActivationResult.RateLimited => "Too many tries. Please wait a few minutes and try again.",
        ActivationResult.Expired => "This licence has already ended. Please contact Jordan on +1 555 0100.",
        ActivationResult.NetworkError => "No internet connection. Activation needs internet once.",
        _ => "This key is not valid. Check the card and try again.",
    };
}
