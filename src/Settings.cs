namespace BarakatCounter;

/// <summary>
/// What the user chose in Settings. Store keeps it as JSON; a missing file gives these defaults.
/// </summary>
public sealed class Settings
{
    public bool CountLeft { get; set; } = true;
    public bool CountRight { get; set; }
    public bool CountMiddle { get; set; }
    public bool CountSide4 { get; set; }
    public bool CountSide5 { get; set; }
    public bool CountWheel { get; set; }
    public int MinIntervalMs { get; set; } = 150;
    public bool AutoSend { get; set; } = true;
    public int FlushSeconds { get; set; } = 60;
    public int FlushClicks { get; set; } = 100;
    public bool RunAtLogin { get; set; }
}
