/*
 * Exercises the program against the fixture's sync server: saved settings and state, corrections
 * and status texts, the three dialogs, timed sending with the server down, the raw mouse listener
 * fed by real button presses, and the tray. Every test in the "app" collection shares one fixture
 * and one server, and xUnit runs them one after another. Server totals therefore grow across
 * tests, so each test compares against a total read at its start.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace BarakatCounter.Tests;

[Collection("app")]
public sealed class CounterTests
{
    readonly App _app;

    public CounterTests(App app)
    {
        _app = app;
        // Files persist between tests in the shared home, so each test starts from default
        // settings and an empty state.
        Store.Save(new Settings());
        Store.Save(new State());
    }

    [Fact]
    public void SettingsCountsAndPairingAreKeptAcrossARestart()
    {
        Store.Save(new Settings { CountMiddle = true, MinIntervalMs = 400 });
        using (var syncer = new Syncer(Store.LoadState(), Store.LoadSettings))
        {
            syncer.Add();
            syncer.Add();
            syncer.SetPairing("device", "secret");
        }

        var settings = Store.LoadSettings();
        // CountLeft and CountWheel were not set in the saved object, so they come back with their
        // defaults.
        Assert.True(settings.CountMiddle && settings.CountLeft && !settings.CountWheel);
        Assert.Equal(400, settings.MinIntervalMs);
        using var again = new Syncer(Store.LoadState(), Store.LoadSettings);
        Assert.Equal(2, again.TodayCount);
        Assert.True(again.State.IsPaired);
        Assert.Equal("secret", Store.Unprotect(again.State.SecretProtected));
    }

    [Fact]
    public void SyncerTakesOffNoMoreThanTodayAndSendsNothingWithoutAReadablePairing()
    {
        using var syncer = new Syncer(new State(), () => new Settings());
        syncer.Add();
        syncer.Add();
        // Ten are asked for, but only today's two are taken, leaving zero.
        Assert.Equal(2, syncer.Correct(10));
        Assert.Equal(0, syncer.TodayCount);

        syncer.Add();
        // App.Run pumps the message loop for up to ten seconds until the flush task completes.
        App.Run(syncer.FlushAsync);
        Assert.Equal("Not paired yet", syncer.Status);
        syncer.SetPairing("device", "secret");
        // Text that Store.Unprotect cannot turn back, so it returns null; the flush stops with the
        // status below and keeps the one click.
        syncer.State.SecretProtected = "unreadable";
        App.Run(syncer.FlushAsync);
        Assert.Equal("Pairing unreadable, pair again", syncer.Status);
        Assert.Equal(1, syncer.Outstanding);
    }

    [Fact]
    public void SettingsFormSavesItsValuesAndTheRunKey()
    {
        App.Ui();
        var settings = Store.LoadSettings();
        // Each edit opens a new form on the same settings object and saves by pressing Save.
        void Edit(bool login)
        {
            using var form = new SettingsForm(settings);
            form.Show();
            App.Find<CheckBox>(form, "Middle click").Checked = true;
            App.Find<CheckBox>(form, "Start counting").Checked = login;
            App.Find<Button>(form, "Save").PerformClick();
        }

        Edit(true);
        Assert.True(Store.LoadSettings().CountMiddle);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Matches("^\".+\"$", (string)run!.GetValue("BarakatDesktopCounter"));
        using (var reopened = new SettingsForm(settings))
            Assert.True(App.Find<CheckBox>(reopened, "Start counting").Checked);
        Edit(false);
        Assert.False(Startup.IsEnabled());
    }

    [Fact]
    public void PairFormPairsOnceThePhoneClaimsTheCode()
    {
        App.Ui();
        using var syncer = new Syncer(new State(), () => new Settings());
        using var form = new PairForm(syncer);
        form.Show();
        Label? code = null;
        // The pair code is the label whose whole text is six digits; this waits for registration
        // to finish.
        App.Pump(10, () => (code = form.Controls.OfType<Label>().FirstOrDefault(l => Regex.IsMatch(l.Text, @"^\d{6}$"))) != null);
        // Longer than the 3000 ms poll interval.
        App.Pump(3.5); // asked at least once while the phone has not claimed it
        Assert.False(syncer.State.IsPaired);

        _app.Claim(code!.Text);
        App.Pump(10, () => syncer.State.IsPaired);
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.True(Store.LoadState().IsPaired);
    }

    [Fact]
    public void SendNowAndACorrectionReachTheServer()
    {
        App.Ui();
        // AutoSend is off, so the clicks only go out on FlushAsync.
        using var syncer = _app.Paired(new Settings { AutoSend = false });
        var before = _app.Total();
        for (var i = 0; i < 5; i++) syncer.Add();
        App.Run(syncer.FlushAsync);
        Assert.Equal("All sent", syncer.Status);
        Assert.Equal(before + 5, _app.Total());

        using (var form = new CorrectForm(syncer))
        {
            form.Show();
            form.Controls.OfType<NumericUpDown>().Single().Value = 2;
            App.Find<Button>(form, "Take off").PerformClick();
            // The button's handler flushes asynchronously, so the loop is pumped until nothing is
            // outstanding.
            App.Pump(10, () => syncer.Outstanding == 0);
        }
        Assert.Equal(3, syncer.TodayCount);
        // 5 sent and 2 taken off leave the server total 3 above where it began.
        Assert.Equal(before + 3, _app.Total());
    }

    [Fact]
    public void TimerSendsHeartbeatAndBatchesAndOfflineClicksStay()
    {
        App.Ui();
        // With FlushClicks at 2, two clicks are enough for the syncer to send on its own, which
        // the pump below waits for.
        using var syncer = _app.Paired(new Settings { FlushClicks = 2 });
        App.Pump(5, () => _app.Seen(syncer.State.DeviceId!));
        Assert.True(_app.Seen(syncer.State.DeviceId!));

        var before = _app.Total();
        syncer.Add();
        syncer.Add();
        App.Pump(5, () => syncer.Outstanding == 0);
        Assert.Equal(before + 2, _app.Total());

        // The finally block starts the server again so later tests have one.
        _app.StopServer();
        try
        {
            syncer.Add();
            App.Run(syncer.FlushAsync);
            Assert.Equal("Offline, 1 waiting", syncer.Status);
            Assert.Equal(1, syncer.Outstanding);
        }
        finally { _app.StartServer(); }
    }

    [Fact]
    public void ListenerCountsChosenButtonsOncePerInterval()
    {
        App.Ui();
        var settings = new Settings { MinIntervalMs = 1000 };
        var counted = 0;
        using var listener = new RawMouseListener(() => settings);
        listener.Counted += () => counted++;

        App.Click(1);
        App.Pump(5, () => counted == 1);
        App.Click(2); // middle, not chosen
        App.Click(1); // inside the interval
        App.Pump(0.5);
        Assert.Equal(1, counted);

        // The listener reads settings through the lambda, so these changes apply to the existing
        // listener.
        settings.CountMiddle = true;
        settings.MinIntervalMs = 0;
        App.Click(2);
        App.Pump(5, () => counted == 2);
        Assert.Equal(2, counted);
    }

    [Fact]
    public void TrayCountsOnlyWhilePairedAndQuitSendsAtOnce()
    {
        App.Ui();
        using (new TrayContext())
        {
            App.Click(1);
            App.Pump(0.5);
        }
        Assert.Empty(Store.LoadState().Pending);

        // Pairs a device and saves its pairing to the state file, which the new tray loads.
        _app.Paired(new Settings()).Dispose();
        var before = _app.Total();
        using var tray = new TrayContext();
        App.Click(1);
        App.Pump(1);
        var quit = DateTime.UtcNow;
        // Exit is private, so it is called by reflection; it must send within four seconds.
        typeof(TrayContext).GetMethod("Exit", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, null);
        Assert.True(DateTime.UtcNow - quit < TimeSpan.FromSeconds(4));
        Assert.Equal(before + 1, _app.Total());
        tray.Dispose();
        Assert.Empty(Store.LoadState().Pending);
    }
}
