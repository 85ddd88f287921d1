/*
 * Pairs this computer with the phone. Once the window is shown, it registers under the machine
 * name, shows the returned pair code and its expiry, and starts a three-second timer. Each tick
 * asks the server whether the phone has claimed the code, using the device secret from the
 * registration. On a yes, it hands the id and secret to the syncer and sets DialogResult to OK,
 * which closes the window. Errors only change the message text.
 */
using System.Net.Http;

namespace BarakatCounter;

/// <summary>
/// Registers this computer with the server, shows the pair code to enter on the phone, and asks
/// every few seconds until the phone has claimed it; then keeps the pairing and closes with OK.
/// </summary>
public sealed class PairForm : Form
{
    private readonly Syncer _syncer;
    private readonly SupabaseApi _api = new();
    /// <summary>
    /// Not added to a components container, so it is disposed through the Disposed handler in the
    /// constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 3000 };
    private readonly Label _code = new()
    {
        Location = new Point(18, 66),
        Size = new Size(384, 56),
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 26f, FontStyle.Bold),
        ForeColor = Color.FromArgb(212, 175, 110)
    };
    private readonly Label _message = new() { Location = new Point(18, 130), Size = new Size(384, 44) };
    /// <summary>
    /// Null until registration succeeds; CheckAsync does nothing while it is null.
    /// </summary>
    private Registration? _registration;

    public PairForm(Syncer syncer)
    {
        _syncer = syncer;
        Text = "Pair this computer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 230);
        BackColor = Color.FromArgb(14, 20, 34);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9.75f);

        var cancel = new Button
        {
            Text = "Cancel",
            Bounds = new Rectangle(312, 184, 90, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 34, 46),
            ForeColor = Color.Gainsboro,
            DialogResult = DialogResult.Cancel
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 64, 76);

        Controls.AddRange(new Control[]
        {
            new Label
            {
                Text = "In the app on your phone, choose to pair a computer and enter this code:",
                Location = new Point(18, 18),
                Size = new Size(384, 40)
            },
            _code, _message, cancel
        });
        CancelButton = cancel;

        _poll.Tick += async (_, _) => await CheckAsync();
        // Registration starts on Shown, so the window is already visible while the request runs.
        Shown += async (_, _) => await RegisterAsync();
        Disposed += (_, _) => _poll.Dispose();
    }

    private async Task RegisterAsync()
    {
        _message.Text = "Asking the server for a code...";
        try
        {
            _registration = await _api.RegisterAsync(Environment.MachineName);
            _code.Text = _registration.PairCode;
            _message.Text = $"The code works until {_registration.PairExpires.ToLocalTime():t}. " +
                            "This window closes once your phone has it.";
            _poll.Start();
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException)
        {
            // On failure the timer is never started, so no code is ever checked; the user has to
            // close and reopen the window.
            _message.Text = ex.Message;
        }
    }

    private async Task CheckAsync()
    {
        if (_registration == null) return;
        // Stopped while a check is on its way, so a slow server never has two at once.
        _poll.Stop();
        // Past the expiry the check ends without restarting the timer, so polling stops for good.
        if (DateTimeOffset.Now >= _registration.PairExpires)
        {
            _message.Text = "This code has expired. Close this window and pair again for a new one.";
            return;
        }

        try
        {
            var paired = await _api.IsPairedAsync(_registration.DeviceSecret);
            // The window may have been cancelled and disposed during the request; then nothing is
            // touched and no pairing is saved.
            if (IsDisposed) return;
            if (paired)
            {
                _syncer.SetPairing(_registration.Id, _registration.DeviceSecret);
                DialogResult = DialogResult.OK;
                return;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException)
        {
            if (IsDisposed) return;
            _message.Text = ex.Message;
        }
        // Reached after a "not yet" answer or a failed request, so polling continues three seconds
        // later.
        _poll.Start();
    }
}
