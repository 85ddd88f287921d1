using System.Text.Json.Serialization;

namespace BarakatCounter;

/// <summary>
/// Counts and pairing, kept by Store across restarts. Days are keyed "yyyy-MM-dd".
/// </summary>
public sealed class State
{
    /// <summary>Clicks counted but not yet accepted by the server, per day.</summary>
    public Dictionary<string, int> Pending { get; set; } = new();
    /// <summary>Clicks the server has accepted, per day.</summary>
    public Dictionary<string, int> DeliveredToday { get; set; } = new();
    public int Delivered { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>The device secret as Store.Protect returned it.</summary>
    public string? SecretProtected { get; set; }

    [JsonIgnore]
    public bool IsPaired => DeviceId != null && SecretProtected != null;
}
