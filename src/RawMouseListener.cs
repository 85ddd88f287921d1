using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BarakatCounter;

/// <summary>
/// Counts mouse clicks without any global hook.
///
/// Raw Input needs a window that can receive WM_INPUT, so this opens a window
/// with no size, marks it a message-only window, and registers it for mouse
/// usage with RIDEV_INPUTSINK. The sink flag is what lets us count clicks while
/// something else has focus.
/// </summary>
public sealed class RawMouseListener : IDisposable
{
    private const ushort HID_USAGE_PAGE_GENERIC = 0x01;
    private const ushort HID_USAGE_GENERIC_MOUSE = 0x02;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const int WM_INPUT = 0x00FF;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIM_TYPEMOUSE = 0;

    private const ushort RI_MOUSE_LEFT_BUTTON_DOWN = 0x0001;
    private const ushort RI_MOUSE_RIGHT_BUTTON_DOWN = 0x0004;
    private const ushort RI_MOUSE_MIDDLE_BUTTON_DOWN = 0x0010;
    private const ushort RI_MOUSE_BUTTON_4_DOWN = 0x0040;
    private const ushort RI_MOUSE_BUTTON_5_DOWN = 0x0100;
    private const ushort RI_MOUSE_WHEEL = 0x0400;

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, byte[] pData, ref uint pcbSize, uint cbSizeHeader);

    public event Action? Counted;

    private readonly Sink _sink;
    private readonly Func<Settings> _settings;
    private long _lastCountedMs;
    /// <summary>
    /// A mouse report fits easily: on 64-bit a 24-byte header plus a 24-byte RAWMOUSE makes 48
    /// bytes.
    /// </summary>
    private readonly byte[] _buffer = new byte[128];
    /// <summary>
    /// Follows pointer size: 16 bytes in a 32-bit process, 24 bytes in a 64-bit one.
    /// </summary>
    private readonly int _headerSize = Marshal.SizeOf<RAWINPUTHEADER>();

    public RawMouseListener(Func<Settings> settings)
    {
        _settings = settings;
        _sink = new Sink(this);

        var device = new RAWINPUTDEVICE
        {
            usUsagePage = HID_USAGE_PAGE_GENERIC,
            usUsage = HID_USAGE_GENERIC_MOUSE,
            dwFlags = RIDEV_INPUTSINK,
            hwndTarget = _sink.Handle
        };

        // A failure throws out of the constructor, so the tray context is never built.
        if (!RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()))
            throw new InvalidOperationException(
                $"Windows refused to register for mouse input (error {Marshal.GetLastWin32Error()}).");
    }

    private void OnInput(IntPtr hRawInput)
    {
        uint size = (uint)_buffer.Length;
        uint read = GetRawInputData(hRawInput, RID_INPUT, _buffer, ref size, (uint)_headerSize);
        // 0xFFFFFFFF is the error result, which also covers a report too large for the buffer.
        if (read == 0xFFFFFFFF || read < (uint)_headerSize) return;

        // Anything but a mouse report is skipped.
        if (BitConverter.ToUInt32(_buffer, 0) != RIM_TYPEMOUSE) return;

        int off = _headerSize;                  // RAWINPUTHEADER, including padding past the handle
        // Past the header come usFlags, two bytes of padding, then usButtonFlags and usButtonData,
        // which is 8 bytes in all.
        if (read < off + 8) return;

        ushort flags = BitConverter.ToUInt16(_buffer, off + 4);   // RAWMOUSE.usButtonFlags
        if (flags == 0) return;                 // motion only, not a click

        var settings = _settings();
        // A report carrying several counted button bits still counts once.
        bool counts = (settings.CountLeft && (flags & RI_MOUSE_LEFT_BUTTON_DOWN) != 0)
                   || (settings.CountRight && (flags & RI_MOUSE_RIGHT_BUTTON_DOWN) != 0)
                   || (settings.CountMiddle && (flags & RI_MOUSE_MIDDLE_BUTTON_DOWN) != 0)
                   || (settings.CountSide4 && (flags & RI_MOUSE_BUTTON_4_DOWN) != 0)
                   || (settings.CountSide5 && (flags & RI_MOUSE_BUTTON_5_DOWN) != 0)
                   || (settings.CountWheel && (flags & RI_MOUSE_WHEEL) != 0);
        if (!counts) return;

        if (settings.MinIntervalMs > 0)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
            // The last time moves only when a click counts. With 150 ms, clicks at 1000, 1100 and
            // 1200 count at 1000 and 1200, because 100 is under 150 and 200 is not.
            if (now - _lastCountedMs < settings.MinIntervalMs) return;
            _lastCountedMs = now;
        }

        Counted?.Invoke();
    }

    public void Dispose()
    {
        try
        {
            // RIDEV_REMOVE with no target stops this process counting from anywhere.
            var device = new RAWINPUTDEVICE
            {
                usUsagePage = HID_USAGE_PAGE_GENERIC,
                usUsage = HID_USAGE_GENERIC_MOUSE,
                dwFlags = RIDEV_REMOVE,
                hwndTarget = IntPtr.Zero
            };
            RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        }
        catch { }

        // The window is destroyed only after the registration is removed, so no WM_INPUT is
        // addressed to a handle that is gone.
        _sink.Dispose();
    }

    // A window with a zero-sized client area, pushed into the message-only shelf so
    // it never appears anywhere. The sink flag is what makes a background window count.
    private sealed class Sink : NativeWindow, IDisposable
    {
        private const int HWND_MESSAGE = -3;
        // Mono can't create a message-only window, nor destroy a window that is no control's, so
        // there the sink is a hidden top-level window that is let go at the end.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        private readonly RawMouseListener _owner;

        public Sink(RawMouseListener owner)
        {
            _owner = owner;
            if (OnMono) CreateHandle(new CreateParams { Caption = "" });
            else CreateHandle(new CreateParams { Parent = new IntPtr(HWND_MESSAGE) });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_INPUT)
            {
                // For WM_INPUT, LParam is the raw input handle GetRawInputData needs.
                try { _owner.OnInput(m.LParam); }
                catch { /* counting clicks must never crash the program */ }
            }
            // WM_INPUT is still passed to the default procedure, which Windows needs in order to
            // clean up after the message.
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            if (OnMono) ReleaseHandle();
            else DestroyHandle();
        }
    }
}
