using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BarakatCounter.Tests;

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<App> { }

/// <summary>
/// The sync server's stand-in on a free loopback port, what the tests ask of it as the phone
/// would, and a message loop to run the program's own code on.
/// </summary>
public sealed class App : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(typeof(App).Assembly.Location, "../../../../../"));
    readonly HttpClient _http = new();
    readonly string _url;
    Process? _server;

    public App()
    {
        // tests.runsettings gives the test host a home of its own; never clear anyone else's.
        var home = Environment.GetEnvironmentVariable("HOME");
        if (home != "/tmp/barakat-counter-tests") throw new InvalidOperationException("Run through dotnet test.");
        if (Directory.Exists(home)) Directory.Delete(home, true);

        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("BARAKAT_SYNC_URL", _url);
        StartServer();
    }

    public void StartServer()
    {
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Root}stubs/sync_server.py\" {new Uri(_url).Port}")
        { UseShellExecute = false });
        for (var i = 0; i < 100; i++)
        {
            try { Get(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
    }

    public void StopServer()
    {
        _server!.Kill();
        _server.WaitForExit();
    }

    JsonElement Get() =>
        JsonDocument.Parse(Task.Run(() => _http.GetStringAsync(_url + "/totals")).Result).RootElement;

    public static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    public int Total() =>
        Get().GetProperty("totals").TryGetProperty(Today, out var day) ? day.GetProperty("tasbih").GetInt32() : 0;

    public bool Seen(string id) => Get().GetProperty("devices").EnumerateArray()
        .Any(d => d.GetProperty("id").GetString() == id && d.GetProperty("last_seen").ValueKind == JsonValueKind.String);

    /// <summary>The phone's part: claims the code shown on the computer.</summary>
    public void Claim(string code) => Task.Run(() => _http.PostAsync(_url + "/rest/v1/rpc/claim_pair_code",
        new StringContent($"{{\"p_code\":\"{code}\"}}", Encoding.UTF8, "application/json"))).Result.EnsureSuccessStatusCode();

    /// <summary>A syncer for a device registered and claimed on the server, its pairing saved.</summary>
    public Syncer Paired(Settings settings)
    {
        var registration = Task.Run(() => new SupabaseApi().RegisterAsync("test")).Result;
        Claim(registration.PairCode);
        var syncer = new Syncer(new State(), () => settings);
        syncer.SetPairing(registration.Id, registration.DeviceSecret);
        return syncer;
    }

    /// <summary>Runs the rest of the test as the program's UI thread, whose awaits come back through its loop.</summary>
    public static void Ui() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    public static void Pump(double seconds, Func<bool>? done = null)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until && done?.Invoke() != true)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Run(Func<Task> job)
    {
        var task = job();
        Pump(10, () => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>A real button press on the X display, which the raw-input stand-in sees.</summary>
    public static void Click(int button) => Process.Start("xdotool", "click " + button)!.WaitForExit();

    public static T Find<T>(Control parent, string text) where T : Control =>
        parent.Controls.OfType<T>().Single(c => c.Text.StartsWith(text));

    public void Dispose() => StopServer();
}
