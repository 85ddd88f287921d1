/*
 * Edits the Settings object passed in and keeps the sign-in Run entry in step with it. Controls
 * are built as field initializers and laid out top to bottom by the constructor using a running y
 * coordinate, then LoadValues fills them from the settings. Only Save calls Apply, which copies
 * every control back into the same object, updates the Run entry through Startup and persists with
 * Store.Save; Cancel closes without writing anything. Startup reads and writes one per-user Run
 * registry value and swallows every registry failure.
 */
using Microsoft.Win32;

namespace BarakatCounter;

public sealed class SettingsForm : Form
{
    private readonly Settings _s;
    private readonly CheckBox _left = Box("Left click");
    private readonly CheckBox _right = Box("Right click");
    private readonly CheckBox _middle = Box("Middle click (the wheel pressed down)");
    private readonly CheckBox _side4 = Box("Side button 1 (back)");
    private readonly CheckBox _side5 = Box("Side button 2 (forward)");
    private readonly CheckBox _wheel = Box("Scroll wheel");
    private readonly CheckBox _auto = Box("Send counted clicks automatically");
    private readonly CheckBox _login = Box("Start counting when Windows starts");
    /// <summary>
    /// Range 0 to 5000 matches the clamp in LoadValues; 0 turns the minimum interval off, so every
    /// press counts.
    /// </summary>
    private readonly NumericUpDown _interval = new() { Minimum = 0, Maximum = 5000, Increment = 25, Width = 90 };
    /// <summary>
    /// The minimums here (5 seconds, 1 click) are the same lower bounds LoadValues clamps to, so a
    /// loaded value can never fall outside the control's range.
    /// </summary>
    private readonly NumericUpDown _seconds = new() { Minimum = 5, Maximum = 3600, Increment = 30, Width = 90 };
    private readonly NumericUpDown _clicks = new() { Minimum = 1, Maximum = 10000, Increment = 10, Width = 90 };

    public SettingsForm(Settings s)
    {
        _s = s;
        Text = "Counter settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Provisional size only; the real height is set near the end of the constructor once the
        // final y is known.
        ClientSize = new Size(470, 200);
        BackColor = Color.FromArgb(14, 20, 34);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9.75f);

        // Top coordinate of the next control. Header and Row take it by ref and advance it by 32
        // and 34 pixels, and the inline steps add their own gaps.
        int y = 18;

        Controls.Add(Header("Which clicks count as one durood", ref y));

        // The six boxes sit 28 pixels apart: after the first header y is 50, so they land at 50,
        // 78 and so on up to 190, leaving y at 218.
        foreach (var box in new[] { _left, _right, _middle, _side4, _side5, _wheel })
        {
            box.Location = new Point(24, y);
            box.Width = 420;
            Controls.Add(box);
            y += 28;
        }

        var wheelNote = new Label
        {
            Text = "The wheel is off by default. One scroll through a long document\n" +
                   "can fire it hundreds of times, which would swamp the count.",
            Location = new Point(44, y),
            Size = new Size(400, 38),
            ForeColor = Color.FromArgb(150, 130, 90)
        };
        Controls.Add(wheelNote);
        y += 50;

        Controls.Add(Header("Timing", ref y));
        Controls.Add(Row("Ignore clicks closer than", _interval, "milliseconds", ref y));
        Controls.Add(new Label
        {
            Text = "Stops a double click counting twice. Set 0 to count every press.",
            Location = new Point(24, y),
            Size = new Size(420, 20),
            ForeColor = Color.DimGray
        });
        y += 30;

        Controls.Add(Header("Sending", ref y));
        _auto.Location = new Point(24, y);
        _auto.Width = 420;
        Controls.Add(_auto);
        y += 26;

        var autoNote = new Label
        {
            Text = "Turned off, your clicks are still counted and still saved, and\n" +
                   "nothing is sent until you choose Send now from the tray menu.",
            Location = new Point(44, y),
            Size = new Size(400, 38),
            ForeColor = Color.FromArgb(150, 130, 90)
        };
        Controls.Add(autoNote);
        y += 46;

        Controls.Add(Row("Send at least every", _seconds, "seconds", ref y));
        Controls.Add(Row("or once there are", _clicks, "clicks waiting", ref y));

        Controls.Add(new Label
        {
            Text = "These two are used only while sending automatically. Clicks go in\n" +
                   "batches, never one request each, and nothing is lost while offline.",
            Location = new Point(24, y),
            Size = new Size(420, 38),
            ForeColor = Color.DimGray
        });
        y += 48;

        _login.Location = new Point(24, y);
        _login.Width = 420;
        Controls.Add(_login);
        y += 40;

        // Its DialogResult of OK closes the modal dialog after the Click handler below has run
        // Apply.
        var save = new Button
        {
            Text = "Save",
            Bounds = new Rectangle(250, y, 90, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(24, 58, 52),
            ForeColor = Color.White,
            DialogResult = DialogResult.OK
        };
        save.FlatAppearance.BorderColor = Color.FromArgb(60, 90, 84);
        save.Click += (_, _) => Apply();

        var cancel = new Button
        {
            Text = "Cancel",
            Bounds = new Rectangle(350, y, 90, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 34, 46),
            ForeColor = Color.Gainsboro,
            DialogResult = DialogResult.Cancel
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 64, 76);

        Controls.AddRange(new Control[] { save, cancel });
        AcceptButton = save;
        CancelButton = cancel;

        // Height follows the laid-out content; the extra 48 pixels cover the 32-pixel buttons plus
        // a bottom margin.
        ClientSize = new Size(470, y + 48);
        LoadValues();
    }

    /// <summary>
    /// AutoSize is off so the width set by the constructor decides the box's size instead of the
    /// text length.
    /// </summary>
    private static CheckBox Box(string text) =>
        new() { Text = text, AutoSize = false, Height = 24 };

    private Label Header(string text, ref int y)
    {
        var label = new Label
        {
            Text = text,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(212, 175, 110),
            Location = new Point(18, y),
            Size = new Size(430, 26)
        };
        y += 32;
        return label;
    }

    private Panel Row(string label, NumericUpDown input, string suffix, ref int y)
    {
        var panel = new Panel { Location = new Point(24, y), Size = new Size(430, 30), BackColor = Color.Transparent };
        panel.Controls.Add(new Label { Text = label, Location = new Point(0, 5), Size = new Size(160, 22) });
        input.Location = new Point(165, 2);
        input.BackColor = Color.FromArgb(24, 30, 44);
        input.ForeColor = Color.White;
        input.BorderStyle = BorderStyle.FixedSingle;
        panel.Controls.Add(input);
        panel.Controls.Add(new Label { Text = suffix, Location = new Point(265, 5), Size = new Size(160, 22) });
        y += 34;
        return panel;
    }

    private void LoadValues()
    {
        _left.Checked = _s.CountLeft;
        _right.Checked = _s.CountRight;
        _middle.Checked = _s.CountMiddle;
        _side4.Checked = _s.CountSide4;
        _side5.Checked = _s.CountSide5;
        _wheel.Checked = _s.CountWheel;
        // Clamping stops a stored value outside the control's range from throwing when assigned to
        // Value; for example a FlushSeconds of 2 shows as 5 and is saved as 5 if the user presses
        // Save.
        _interval.Value = Math.Clamp(_s.MinIntervalMs, 0, 5000);
        _seconds.Value = Math.Clamp(_s.FlushSeconds, 5, 3600);
        _clicks.Value = Math.Clamp(_s.FlushClicks, 1, 10000);
        _auto.Checked = _s.AutoSend;
        // Reads the registry rather than RunAtLogin, so the box shows whether the Run entry really
        // exists.
        _login.Checked = Startup.IsEnabled();
    }

    private void Apply()
    {
        _s.CountLeft = _left.Checked;
        _s.CountRight = _right.Checked;
        _s.CountMiddle = _middle.Checked;
        _s.CountSide4 = _side4.Checked;
        _s.CountSide5 = _side5.Checked;
        _s.CountWheel = _wheel.Checked;
        // NumericUpDown.Value is decimal; the cast gives the int the settings hold.
        _s.MinIntervalMs = (int)_interval.Value;
        _s.FlushSeconds = (int)_seconds.Value;
        _s.FlushClicks = (int)_clicks.Value;
        _s.AutoSend = _auto.Checked;
        // RunAtLogin is stored and the registry updated on every save, whether or not the box
        // changed.
        _s.RunAtLogin = _login.Checked;
        Startup.Set(_login.Checked);
        // Saved last, after every field has been copied from the controls.
        Store.Save(_s);
    }
}

internal static class Startup
{
    /// <summary>
    /// Values under this per-user key are command lines Windows starts at sign-in; Name is the
    /// value this program owns.
    /// </summary>
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "BarakatDesktopCounter";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Only the value's presence counts, not whether it points at the current executable; a
            // missing key gives null and so false.
            return key?.GetValue(Name) != null;
        }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        try
        {
            // Created where it is missing (a new profile, or Mono's registry), then opened for writing.
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            // CreateSubKey can return null, and then nothing is changed.
            if (key == null) return;

            if (enabled)
            {
                var exe = Environment.ProcessPath;
                // The path is quoted so a path with spaces is read as one command; if the process
                // path is unknown nothing is written.
                if (exe != null) key.SetValue(Name, "\"" + exe + "\"");
            }
            else if (key.GetValue(Name) != null)
            {
                // The presence check skips deleting when there is no value, and false also stops
                // DeleteValue throwing if the value is already gone.
                key.DeleteValue(Name, false);
            }
        }
        catch { /* not being able to set it back is not worth crashing over */ }
    }
}
