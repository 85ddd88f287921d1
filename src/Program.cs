namespace BarakatCounter;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Disposed once Quit ends the loop: the icon goes, the listener is removed, the state saved.
        using var context = new TrayContext();
        Application.Run(context);
    }
}
