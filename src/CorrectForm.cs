/*
 * Lets the user take part of today's count back off. The spinner's ceiling is today's count, read
 * once when the form is built. Pressing Take off calls Correct with the chosen amount and then
 * FlushAsync, so the correction reaches the server straight away. With today at 5 and 2 chosen,
 * the count drops to 3 and the server total falls by 2.
 */
namespace BarakatCounter;

/// <summary>
/// Takes some of today's clicks off, never more than today's count, and sends the correction at
/// once.
/// </summary>
public sealed class CorrectForm : Form
{
    public CorrectForm(Syncer syncer)
    {
        // Read once, so the label and the spinner's Maximum keep this value even if clicks arrive
        // while the dialog is open.
        var today = syncer.TodayCount;
        Text = "Correct today's count";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 180);
        BackColor = Color.FromArgb(14, 20, 34);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9.75f);

        // Maximum = today keeps entries within today's count; when today is 0, the only choice is
        // 0.
        var amount = new NumericUpDown
        {
            Minimum = 0,
            Maximum = today,
            Location = new Point(110, 58),
            Width = 90,
            BackColor = Color.FromArgb(24, 30, 44),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

        var take = new Button
        {
            Text = "Take off",
            Bounds = new Rectangle(212, 132, 90, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(24, 58, 52),
            ForeColor = Color.White,
            DialogResult = DialogResult.OK
        };
        take.FlatAppearance.BorderColor = Color.FromArgb(60, 90, 84);
        // The button's DialogResult also ends the dialog, so the flush can still be running after
        // the window is gone.
        take.Click += async (_, _) =>
        {
            syncer.Correct((int)amount.Value);
            // Sent at once even when automatic sending is off, as Reset today does.
            await syncer.FlushAsync();
        };

        var cancel = new Button
        {
            Text = "Cancel",
            Bounds = new Rectangle(312, 132, 90, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(30, 34, 46),
            ForeColor = Color.Gainsboro,
            DialogResult = DialogResult.Cancel
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 64, 76);

        Controls.AddRange(new Control[]
        {
            new Label { Text = $"Today so far: {today} clicks.", Location = new Point(18, 18), Size = new Size(384, 24) },
            new Label { Text = "Take off", Location = new Point(18, 61), Size = new Size(90, 22) },
            amount,
            new Label { Text = "clicks", Location = new Point(210, 61), Size = new Size(100, 22) },
            new Label
            {
                Text = "They come off your durood total on your phone too.",
                Location = new Point(18, 96),
                Size = new Size(384, 22),
                ForeColor = Color.DimGray
            },
            take, cancel
        });
        // Enter presses Take off and Escape presses Cancel.
        AcceptButton = take;
        CancelButton = cancel;
    }
}
