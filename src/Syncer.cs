/*
 * Holds the bead counter's state, queues each day's unsent count in Pending, and sends it from a
 * one-second WinForms timer. Add and Correct change Pending under _gate. OnTick decides when to
 * flush, send a heartbeat and save. FlushAsync pushes each day's delta and moves what arrived into
 * Delivered and DeliveredToday. Changes end in UpdateStatus or the flush's finally block, which
 * set Status and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BarakatCounter;

public sealed class Syncer : IDisposable
{
    readonly Func<Settings> _settings;
    readonly SupabaseApi _api = new();
    readonly object _gate = new();
    State _state;

    readonly System.Windows.Forms.Timer _timer;
    bool _dirty;
    bool _flushing;
    DateTime _lastFlush = DateTime.UtcNow;
    /// <summary>
    /// Starts one beat period in the past, so the first tick after start sends a heartbeat if
    /// paired.
    /// </summary>
    DateTime _lastBeat = DateTime.UtcNow.AddMinutes(-BeatMinutes);
    DateTime _lastSave = DateTime.UtcNow;
    const int BeatMinutes = 5;

    public event Action? Changed;

    public string Status { get; private set; } = "Starting";

    public Syncer(State state, Func<Settings> settings)
    {
        _state = state;
        _settings = settings;
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
        UpdateStatus();
    }

    public State State => _state;

    public int PendingTotal { get { lock (_gate) return _state.Pending.Values.Sum(); } }
    /// <summary>
    /// PendingTotal is the signed net. Outstanding also counts corrections, so +3 on one day and -2
    /// on another gives 1 and 5.
    /// </summary>
    public int Outstanding { get { lock (_gate) return _state.Pending.Values.Sum(Math.Abs); } }

    static string Today() => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// Unsent beads plus beads delivered today, so a negative pending entry left by a correction
    /// lowers the shown count.
    /// </summary>
    public int TodayCount
    {
        get
        {
            var today = Today();
            lock (_gate)
                return (_state.Pending.TryGetValue(today, out var q) ? q : 0) +
                       (_state.DeliveredToday.TryGetValue(today, out var d) ? d : 0);
        }
    }

    /// <summary>A bead counted on purpose.</summary>
    public void Add()
    {
        lock (_gate)
        {
            var today = Today();
            _state.Pending[today] = (_state.Pending.TryGetValue(today, out var q) ? q : 0) + 1;
            _dirty = true;
        }
        UpdateStatus();
    }

    /// <summary>
    /// Take back beads of today. Beads still waiting are simply thrown away;
    /// ones already sent get an offsetting entry, so nothing is deleted for real.
    /// </summary>
    public int Correct(int amount)
    {
        if (amount <= 0) return 0;
        int removed;
        lock (_gate)
        {
            removed = Math.Min(amount, TodayCount);
            if (removed <= 0) return 0;

            var today = Today();
            // Pending may go negative. With 2 waiting and 5 delivered, removing 4 leaves -2, which
            // TodayCount reads as 3 and the next flush sends as a negative delta.
            var left = (_state.Pending.TryGetValue(today, out var q) ? q : 0) - removed;
            // A zero entry is removed, so it is neither flushed nor counted as outstanding.
            if (left == 0) _state.Pending.Remove(today);
            else _state.Pending[today] = left;
            _dirty = true;
        }
        // Corrections are written at once instead of waiting for the ten-second coalescing in
        // OnTick.
        SaveNow();
        UpdateStatus();
        return removed;
    }

    public int ResetToday() => Correct(TodayCount);

    void OnTick()
    {
        var s = _settings();
        var outstanding = Outstanding;

        if (s.AutoSend && outstanding > 0 && !_flushing)
        {
            // The floors keep bad settings from flushing every tick. FlushSeconds 0 still waits 5
            // seconds, and FlushClicks 0 still needs one bead.
            var idle = (DateTime.UtcNow - _lastFlush).TotalSeconds >= Math.Max(5, s.FlushSeconds);
            var full = outstanding >= Math.Max(1, s.FlushClicks);
            // The flush is not awaited; the _flushing flag keeps later ticks from starting a
            // second one.
            if (idle || full) _ = FlushAsync();
        }

        if (_state.IsPaired && !_flushing && (DateTime.UtcNow - _lastBeat).TotalMinutes >= BeatMinutes)
        {
            _lastBeat = DateTime.UtcNow;
            _ = BeatAsync();
        }

        // Coalesce disk writes, so a burst of clicks is one write, not fifty.
        if (_dirty && DateTime.UtcNow.Subtract(_lastSave).TotalSeconds >= 10) SaveNow();
    }

    public void SaveNow()
    {
        lock (_gate)
        {
            Store.Save(_state);
            _dirty = false;
            _lastSave = DateTime.UtcNow;
        }
    }

    public async Task FlushAsync()
    {
        if (_flushing) return;
        if (!_state.IsPaired)
        {
            Status = "Not paired yet";
            Changed?.Invoke();
            return;
        }
        // A null result means the stored secret cannot be read back, so the user has to pair
        // again.
        var secret = Store.Unprotect(_state.SecretProtected);
        if (secret is null)
        {
            Status = "Pairing unreadable, pair again";
            Changed?.Invoke();
            return;
        }

        _flushing = true;
        try
        {
            // Snapshot first, so clicks counted while the request is in flight are not lost or doubled.
            List<KeyValuePair<string, int>> snapshot;
            lock (_gate) snapshot = _state.Pending.Where(kv => kv.Value != 0).ToList();

            foreach (var (day, amount) in snapshot)
            {
                // A day key that does not parse is skipped and stays in Pending.
                if (!DateTime.TryParse(day, out var d)) continue;
                await _api.PushAsync(secret, d, amount);

                // Only a delta that actually reached the server leaves the queue.
                lock (_gate)
                {
                    // Subtracting the sent amount, rather than clearing the entry, keeps clicks
                    // made during the await: if 3 are sent while 2 more arrive, 2 are left.
                    var left = (_state.Pending.TryGetValue(day, out var q) ? q : 0) - amount;
                    if (left == 0) _state.Pending.Remove(day);
                    else _state.Pending[day] = left;
                    // Clamped at zero, so a negative correction delta never drives a total below
                    // zero.
                    _state.Delivered = Math.Max(0, _state.Delivered + amount);
                    _state.DeliveredToday[day] = Math.Max(0,
                        (_state.DeliveredToday.TryGetValue(day, out var t) ? t : 0) + amount);
                    _dirty = true;
                }
            }
            _lastFlush = DateTime.UtcNow;
            _lastBeat = DateTime.UtcNow; // a push is a heartbeat too
            SaveNow();
            Status = IdleStatus();
        }
        catch (HttpRequestException)
        {
            // If a push fails midway, days already sent stay removed and the rest stay queued. The
            // new timestamp makes the idle check wait before retrying.
            _lastFlush = DateTime.UtcNow; // back off, try later
            Status = $"Offline, {Outstanding} waiting";
        }
        catch (ApiException ex)
        {
            _lastFlush = DateTime.UtcNow;
            Status = ex.Message;
        }
        finally
        {
            _flushing = false;
            Changed?.Invoke();
        }
    }

    async Task BeatAsync()
    {
        var secret = Store.Unprotect(_state.SecretProtected);
        if (secret is null) return;
        try { await _api.PushAsync(secret, DateTime.Today, 0); }
        catch { /* heartbeat is best effort */ }
    }

    public void SetPairing(string deviceId, string secret)
    {
        lock (_gate)
        {
            _state.DeviceId = deviceId;
            _state.SecretProtected = Store.Protect(secret);
            _dirty = true;
        }
        SaveNow();
        UpdateStatus();
    }

    public void Unpair()
    {
        lock (_gate)
        {
            _state.DeviceId = null;
            _state.SecretProtected = null;
            _dirty = true;
        }
        SaveNow();
        UpdateStatus();
    }

    string IdleStatus()
    {
        var o = Outstanding;
        if (o == 0) return "All sent";
        // With AutoSend off the queue moves only when FlushAsync is called directly.
        return _settings().AutoSend ? $"{o} waiting" : $"{o} held, use Send now";
    }

    void UpdateStatus()
    {
        Status = _state.IsPaired ? IdleStatus() : "Not paired yet";
        Changed?.Invoke();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        // The timer is stopped before the last save so no tick runs after disposal. A failed save
        // is swallowed.
        try { SaveNow(); } catch { }
    }
}
