namespace SOLMEVIO.Switchyard.UI.Native;

/// <summary>
/// The screen's DPI as a factor of 96, for owner-drawn metrics. Control.DeviceDpi and
/// LogicalToDeviceUnits do this on .NET Framework 4.7 and later, but Mono's WinForms has neither
/// (a MissingMethodException at run time), so the factor is read once from a screen
/// <see cref="Graphics"/>, which both runtimes have. The process is not per-monitor aware, so one
/// factor holds for every window.
/// </summary>
internal static class Dpi
{
    private static float? _scale;

    /// <summary>Pixels per device-independent pixel: 1 at 96 DPI, 1.5 at 144 DPI.</summary>
    public static float Scale => _scale ??= Read();

    /// <summary>A length given for 96 DPI, in pixels at the screen's DPI: 40 becomes 60 at 144 DPI.</summary>
    public static int Px(int logical) => (int)Math.Round(logical * Scale);

    private static float Read()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    }
}
