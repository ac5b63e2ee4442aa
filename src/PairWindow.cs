/*
 * Shows a dialog that lists nearby phones reported by a PhonePairer, lets the user pick one, and
 * runs pairing while showing the confirmation code. Scanning starts once the form is shown. Found
 * and lost events, and the code callback, reach the form through PostToUi, which queues the work
 * onto the UI thread; the list is keyed by device id. A Pair click locks the list, awaits
 * PairAsync and then writes the result into the status label. CleanUp runs on close or dispose,
 * acts only once, and then unsubscribes from the pairer and disposes it.
 */
namespace PhoneKvm;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Finds the phone and pairs with it, showing the same 6 digit code on this PC and the
/// phone.
/// </summary>
internal sealed class PairWindow : Form
{
    private readonly PhonePairer _pairer;
    private readonly Label _steps;
    private readonly ListBox _list;
    private readonly Button _pair;
    private readonly Label _code;
    private readonly Label _status;
    /// <summary>
    /// True only while a PairAsync call is in flight. UpdatePairButton reads it, so selection
    /// changes or device events during pairing cannot re-enable the Pair button.
    /// </summary>
    private bool _pairing;
    /// <summary>
    /// Both OnFormClosed and Dispose call CleanUp; this flag makes the second call a no-op.
    /// </summary>
    private bool _cleaned;

    public PairWindow()
    {
        Text = "Pair a phone";
        ClientSize = new Size(460, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);

        _steps = new Label
        {
            Location = new Point(20, 15),
            Size = new Size(420, 70),
            Text = "1. On your phone, open Settings > Bluetooth and keep that screen open.\n" +
                   "2. Pick your phone in the list below and click Pair.",
        };

        _list = new ListBox
        {
            Location = new Point(20, 95),
            Size = new Size(420, 150),
            IntegralHeight = false,
        };
        _list.SelectedIndexChanged += (sender, e) => UpdatePairButton();

        // Starts disabled because nothing is selected yet.
        _pair = new Button { Location = new Point(20, 255), Size = new Size(120, 34), Text = "Pair", Enabled = false };
        _pair.Click += OnPairClick;

        _code = new Label
        {
            Location = new Point(20, 300),
            Size = new Size(420, 45),
            Font = new Font("Segoe UI", 20f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Text = string.Empty,
        };

        _status = new Label { Location = new Point(20, 350), Size = new Size(420, 60), Text = "Looking for phones nearby..." };

        Controls.Add(_steps);
        Controls.Add(_list);
        Controls.Add(_pair);
        Controls.Add(_code);
        Controls.Add(_status);

        _pairer = new PhonePairer();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // PostToUi drops work while no window handle exists. Subscribing here, when the handle
        // already exists, means found devices are not silently lost.
        _pairer.DeviceFound += OnDeviceFound;
        _pairer.DeviceLost += OnDeviceLost;
        _pairer.StartScan();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        CleanUp();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CleanUp();
        }

        base.Dispose(disposing);
    }

    private void OnDeviceFound(FoundDevice device)
    {
        PostToUi(() =>
        {
            // An entry with the same id (compared case-insensitively) is replaced, so a new name
            // or paired flag from an update redraws its text. Otherwise a new entry is appended.
            int index = IndexOfDevice(device.Id);
            if (index >= 0)
            {
                _list.Items[index] = new DeviceItem(device);
            }
            else
            {
                _list.Items.Add(new DeviceItem(device));
            }

            // Rechecked after every change, because the selected entry may have been replaced.
            UpdatePairButton();
        });
    }

    private void OnDeviceLost(string id)
    {
        PostToUi(() =>
        {
            int index = IndexOfDevice(id);
            if (index >= 0)
            {
                _list.Items.RemoveAt(index);
            }

            UpdatePairButton();
        });
    }

    /// <summary>
    /// The handler is async void, so every exception is caught here. The finally block restores the
    /// list and button on every path, including the early returns before pairing starts.
    /// </summary>
    private async void OnPairClick(object? sender, EventArgs e)
    {
        try
        {
            if (_list.SelectedItem is not DeviceItem item)
            {
                return;
            }

            FoundDevice device = item.Device;
            // The paired flag from the list entry is passed as unpairFirst. If the user declines
            // the prompt, nothing changes.
            if (device.IsPaired)
            {
                string message = "This phone is already paired with this PC.\n\n" +
                    "To pair again, first open the phone's Bluetooth settings and forget this PC there. Then click Yes.";
                if (MessageBox.Show(this, message, Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return;
                }
            }

            // Set before the await so that UpdatePairButton, which device events also call, keeps
            // the button disabled for the whole pairing.
            _pairing = true;
            _pair.Enabled = false;
            _list.Enabled = false;
            _code.Text = string.Empty;
            _status.Text = "Asking the phone to pair. Watch your phone...";

            // The callback gets the code from the pairer's PairingRequested handler.
            // ConfigureAwait(true) resumes on the UI thread, so the label writes below run there.
            PairOutcome outcome = await _pairer.PairAsync(device.Id, device.IsPaired, pin =>
            {
                // Runs on a worker thread. Must cross to the UI thread.
                PostToUi(() =>
                {
                    _code.Text = pin;
                    _status.Text = "Check that your phone shows the same code, then tap Pair on the phone.";
                });
            }).ConfigureAwait(true);

            if (outcome.Ok)
            {
                _status.Text = "Paired. Now tap \"" + Environment.MachineName +
                    "\" once under Paired devices on your phone. After that it connects by itself.";
                _code.Text = string.Empty;
            }
            else
            {
                _code.Text = string.Empty;
                // Status is either the pairing result name or an exception message from PairAsync.
                _status.Text = "Pairing did not finish (" + outcome.Status + "). " +
                    "If this PC is listed under Paired devices on the phone, forget it there, then try again.";
            }
        }
        catch (Exception ex)
        {
            Log.Write("pair window failed: " + ex.Message);
            _status.Text = "Pairing failed (" + ex.Message + ").";
        }
        finally
        {
            _pairing = false;
            _list.Enabled = true;
            UpdatePairButton();
        }
    }

    private void UpdatePairButton()
    {
        _pair.Enabled = !_pairing && _list.SelectedIndex >= 0;
    }

    private int IndexOfDevice(string id)
    {
        // Linear search comparing ids case-insensitively, the same rule as the pairer's
        // dictionary. IndexOf then returns the position of that same object.
        foreach (object? item in _list.Items)
        {
            if (item is DeviceItem deviceItem && string.Equals(deviceItem.Device.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return _list.Items.IndexOf(item);
            }
        }

        return -1;
    }

    private void PostToUi(Action action)
    {
        // BeginInvoke needs a window handle, so actions arriving before the handle exists or after
        // disposal are dropped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            // Queues the action without waiting, so the calling thread is not blocked. The catch
            // covers a handle destroyed between the check and this call.
            BeginInvoke(action);
        }
        catch (Exception ex)
        {
            Log.Write("pair window post failed: " + ex.Message);
        }
    }

    private void CleanUp()
    {
        if (_cleaned)
        {
            return;
        }

        _cleaned = true;
        try
        {
            // Unsubscribing before Dispose stops later watcher callbacks from reaching this form.
            _pairer.DeviceFound -= OnDeviceFound;
            _pairer.DeviceLost -= OnDeviceLost;
        }
        catch (Exception ex) { Log.Write("pair window unsubscribe failed: " + ex.Message); }
        try
        {
            _pairer.Dispose();
        }
        catch (Exception ex) { Log.Write("pair window dispose failed: " + ex.Message); }
    }

    /// <summary>
    /// Wraps a FoundDevice so the ListBox shows its ToString text and the item still carries the
    /// device.
    /// </summary>
    private sealed class DeviceItem
    {
        public DeviceItem(FoundDevice device)
        {
            Device = device;
        }

        public FoundDevice Device { get; }

        public override string ToString()
        {
            // For example, a paired device named "Phone A" is listed as "Phone A (already
            // paired)".
            return Device.IsPaired ? Device.Name + " (already paired)" : Device.Name;
        }
    }
}
