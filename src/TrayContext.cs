using System.Runtime.InteropServices;

namespace BarakatCounter;

/// <summary>
/// Lives in the notification area and owns the click listener, the syncer and the tray menu.
/// Everything else in the app hangs off this object.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly Settings _settings;
    private readonly Syncer _syncer;
    private readonly RawMouseListener _listener;
    private readonly NotifyIcon _icon;
    private readonly Icon _drawn;
    private readonly ToolStripMenuItem _statusItem, _pairItem, _sendItem, _autoItem, _correctItem, _resetItem, _settingsItem;

    public TrayContext()
    {
        _settings = Store.LoadSettings();

        _statusItem = new ToolStripMenuItem { Enabled = false };
        _pairItem = new ToolStripMenuItem("Pair this computer...");
        _sendItem = new ToolStripMenuItem("Send now");
        _autoItem = new ToolStripMenuItem("Send automatically") { CheckOnClick = true };
        _correctItem = new ToolStripMenuItem("Correct today's count...");
        _resetItem = new ToolStripMenuItem("Reset today to zero");
        _settingsItem = new ToolStripMenuItem("Settings...");

        // The syncer and the listener read settings through a delegate over the same object
        // SettingsForm edits, so saved changes apply to them without rebuilding either.
        _syncer = new Syncer(Store.LoadState(), () => _settings);
        _syncer.Changed += Refresh;

        _listener = new RawMouseListener(() => _settings);
        // Raised from the listener's window procedure, which runs on the thread that created it,
        // so each counted click reaches the syncer on the UI thread. Nothing counts until paired.
        _listener.Counted += () => { if (_syncer.State.IsPaired) _syncer.Add(); };

        _pairItem.Click += (_, _) => TogglePairing();
        _sendItem.Click += async (_, _) => await _syncer.FlushAsync();

        _autoItem.Click += async (_, _) =>
        {
            // With CheckOnClick the item has already flipped Checked before Click fires, so this
            // reads the new state.
            _settings.AutoSend = _autoItem.Checked;
            Store.Save(_settings);
            Refresh();
            // Turning automatic sending on sends what is already waiting straight away, rather
            // than leaving it for the next timed batch.
            if (_settings.AutoSend) await _syncer.FlushAsync();
        };

        _correctItem.Click += (_, _) => OpenCorrect();
        _resetItem.Click += async (_, _) => await ResetToday();
        _settingsItem.Click += (_, _) => OpenSettings();

        var quit = new ToolStripMenuItem("Quit");
        quit.Click += (_, _) => Exit();

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _statusItem,
            new ToolStripSeparator(),
            _pairItem,
            _autoItem,
            _sendItem,
            new ToolStripSeparator(),
            _correctItem,
            _resetItem,
            new ToolStripSeparator(),
            _settingsItem,
            new ToolStripSeparator(),
            quit
        });
        // Rebuilt on every open so the count and status are current.
        menu.Opening += (_, _) => Refresh();

        _drawn = MakeIcon();

        _icon = new NotifyIcon
        {
            Icon = _drawn,
            Visible = true,
            ContextMenuStrip = menu,
            Text = "Barakat counter"
        };
        _icon.DoubleClick += (_, _) =>
        {
            if (!_syncer.State.IsPaired) TogglePairing();
            else OpenSettings();
        };

        // Called once here, as Refresh skipped every change raised before the icon existed; from now
        // on the Changed handler keeps the menu current.
        Refresh();

        if (!_syncer.State.IsPaired)
            _icon.ShowBalloonTip(5000, "Barakat counter",
                "Right click here and choose Pair this computer to begin.",
                ToolTipIcon.Info);
    }

    private void TogglePairing()
    {
        if (_syncer.State.IsPaired)
        {
            var ok = MessageBox.Show(
                "Unpair this computer?\n\nAnything already counted has been sent. Clicks will stop counting until you pair again.",
                "Unpair", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (ok) _syncer.Unpair();
            return;
        }

        using var pair = new PairForm(_syncer);
        if (pair.ShowDialog() == DialogResult.OK)
            _icon.ShowBalloonTip(4000, "Paired", "Your clicks now count towards your durood.", ToolTipIcon.Info);
    }

    private void OpenCorrect()
    {
        if (!_syncer.State.IsPaired)
        {
            MessageBox.Show("Pair this computer first. Until then nothing has been counted.",
                "Correct today's count", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new CorrectForm(_syncer);
        dialog.ShowDialog();
        Refresh();
    }

    private async Task ResetToday()
    {
        // Read before the confirmation dialog, so clicks counted while it is open are not part of
        // the correction and stay counted.
        var today = _syncer.TodayCount;
        if (today <= 0)
        {
            MessageBox.Show("Today is already at zero.", "Reset today",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var ok = MessageBox.Show(
            $"Take today's {today} clicks off, back to zero?\n\n" +
            "They come off your durood total on your phone too. Recitation counted\n" +
            "in the app itself, or on a watch, is left alone.",
            "Reset today", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        if (!ok) return;
        _syncer.Correct(today);
        // Sent at once even when automatic sending is off, so the phone total drops now.
        await _syncer.FlushAsync();
        Refresh();
    }

    private void OpenSettings()
    {
        using var dialog = new SettingsForm(_settings);
        dialog.ShowDialog();
        Refresh();
    }

    private void Refresh()
    {
        // Changed is subscribed before _icon is assigned, so a change raised while the constructor
        // runs would otherwise reach a null icon.
        if (_icon == null) return;

        var today = _syncer.TodayCount;

        _statusItem.Text = _syncer.State.IsPaired
            ? $"Today: {today}    ({_syncer.Status})"
            : "Not paired yet";

        _pairItem.Text = _syncer.State.IsPaired ? "Unpair this computer" : "Pair this computer...";
        _sendItem.Enabled = _syncer.State.IsPaired && _syncer.Outstanding > 0;
        _autoItem.Checked = _settings.AutoSend;
        _autoItem.Enabled = _syncer.State.IsPaired;
        _correctItem.Enabled = _syncer.State.IsPaired;
        _resetItem.Enabled = _syncer.State.IsPaired && today > 0;

        // The tooltip only helps if someone hovers, but it costs nothing to set it right.
        var tip = _syncer.State.IsPaired
            ? $"Barakat counter\nToday: {today}\n{_syncer.Status}"
            : "Barakat counter\nNot paired yet";
        // Cut to 62 characters because NotifyIcon throws when tooltip text goes past its length
        // limit.
        _icon.Text = tip.Length > 62 ? tip[..62] : tip;
    }

    private void Exit()
    {
        // Waits at most five seconds so a dead network cannot stop the app quitting. The flush runs
        // on the thread pool, since its awaits would otherwise wait for this blocked UI thread; the
        // menu is no longer refreshed from it.
        _syncer.Changed -= Refresh;
        try { if (_settings.AutoSend) Task.Run(_syncer.FlushAsync).Wait(TimeSpan.FromSeconds(5)); }
        catch { /* anything waiting on a dead network waits for the next run */ }
        ExitThread();
    }

    // ---- icon ----------------------------------------------------------

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private static Icon MakeIcon()
    {
        // The real icon ships inside the exe; the drawn one is only a fallback.
        try
        {
            using var stream = typeof(TrayContext).Assembly
                .GetManifestResourceStream("BarakatCounter.appicon.ico");
            if (stream != null)
            {
                var small = SystemInformation.SmallIconSize;
                // Asking for the small icon size makes Icon choose the matching frame from the
                // .ico.
                return new Icon(stream, small.Width, small.Height);
            }
        }
        catch { }

        // Reached when the resource is missing or cannot be read.
        return DrawFallbackIcon();
    }

    private static Icon DrawFallbackIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var gold = new SolidBrush(Color.FromArgb(212, 175, 110));
            g.FillEllipse(gold, 1, 1, 30, 30);
            using var hole = new SolidBrush(Color.FromArgb(11, 21, 36));
            // The hole is centred on the disc: 11 + 10/2 = 16, the same as 1 + 30/2.
            g.FillEllipse(hole, 11, 11, 10, 10);
        }
        // GetHicon allocates an HICON the process must free, so the icon is cloned
        // into one that owns its own copy before the handle is destroyed.
        var hIcon = bitmap.GetHicon();
        try
        {
            using var temporary = Icon.FromHandle(hIcon);
            return (Icon)temporary.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Hidden first so the icon does not linger in the tray.
            _icon.Visible = false;
            _icon.Dispose();
            _drawn.Dispose();
            // The listener goes before the syncer so no click arrives at a syncer that is already
            // disposed.
            _listener.Dispose();
            _syncer.Dispose();
        }
        base.Dispose(disposing);
    }
}
