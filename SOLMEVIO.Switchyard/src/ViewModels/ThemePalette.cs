using System.Drawing;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// Every color the UI draws, per theme. One object, one meaning per
/// color — the same red is never "recharging" in one nook and "fatal"
/// in another. Mode switching is an immutable palette swap.
/// </summary>
public sealed record ThemePalette
{
    /// <summary>
    /// Packs a 0xRRGGBB literal into an opaque color; any bits above the low 24 are dropped, so
    /// 0x0F1318 gives R=15, G=19, B=24.
    /// </summary>
    static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    /// <summary>
    /// Any mode other than Light falls back to Dark.
    /// </summary>
    public static ThemePalette For(ThemeMode mode) => mode == ThemeMode.Light ? Light : Dark;

    /// Luminance-formula contrast ratio of two colors (2.4 gamma).
    public static double Contrast(Color a, Color b)
    {
        static double Lin(byte v)
        {
            var c = v / 255.0;
            // sRGB linearization: channel 128 gives c≈0.502, linear ≈0.216; tiny channels take the
            // straight c/12.92 segment.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        static double L(Color c) => 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        // Ordering makes the ratio independent of argument order, so it always lands between 1
        // (equal colors) and 21 (black on white).
        var (hi, lo) = (Math.Max(L(a), L(b)), Math.Min(L(a), L(b)));
        // The 0.05 flare term keeps pure black from dividing by zero.
        return (hi + 0.05) / (lo + 0.05);
    }

    public required ThemeMode Mode { get; init; }
    public required Color Bg { get; init; }
    public required Color Panel { get; init; }
    public required Color Ink { get; init; }
    public required Color Muted { get; init; }
    public required Color Line { get; init; }
    public required Color Sel { get; init; }
    public required Color SelBg { get; init; }
    public required Color Direct { get; init; }
    public required Color DirectBg { get; init; }
    public required Color Cascade { get; init; }
    public required Color CascadeBg { get; init; }
    public required Color Ok { get; init; }
    public required Color Warn { get; init; }
    public required Color WarnBg { get; init; }
    public required Color Bad { get; init; }
    public required Color BadBg { get; init; }
    public required Color Edge { get; init; }
    public Color SecretS { get; init; } = Color.FromArgb(207, 34, 46);
    public Color SecretF { get; init; } = Color.FromArgb(154, 103, 0);
    public Color SecretFOutline { get; init; } = Color.FromArgb(191, 135, 0);
    /// Color of text drawn on the saturated S and F secret badge fills (SecretS, SecretF).
    public Color OnBadge { get; init; } = Color.White;
    /// <summary>
    /// Opacity factor for dimmed elements, between 0 and 1.
    /// </summary>
    public float Dim { get; init; } = 0.28f;
    /// <summary>
    /// Derived rather than stored, so a palette built with a new Panel moves Input with it.
    /// </summary>
    public Color Input => Panel; // graph input box sits on the node level

    public static ThemePalette Dark { get; } = new()
    {
        Mode = ThemeMode.Dark,
        Bg = C(0x0F1318),
        Panel = C(0x171C23),
        Ink = C(0xE6EAF0),
        Muted = C(0x97A2B1),
        Line = C(0x2B333E),
        Sel = C(0x58A6FF), SelBg = C(0x16335C),
        Direct = C(0xF0A64A), DirectBg = C(0x4A3213),
        Cascade = C(0xB79BFF), CascadeBg = C(0x33265A),
        Ok = C(0x3FB950), Warn = C(0xE3B341),
        Bad = C(0xFF7B72),
        BadBg = C(0x4A1D20), WarnBg = C(0x43360F),
        Edge = C(0x6C7787),
    };

    public static ThemePalette Light { get; } = new()
    {
        Mode = ThemeMode.Light,
        Bg = C(0xF6F7F9),
        Panel = C(0xFFFFFF),
        Ink = C(0x1C2128),
        Muted = C(0x5B6573),
        Line = C(0xD5DAE1),
        Sel = C(0x1F6FEB), SelBg = C(0xDBE9FF),
        Direct = C(0xB45309), DirectBg = C(0xFDE8C8),
        Cascade = C(0x7C3AED), CascadeBg = C(0xECE3FD),
        Ok = C(0x1A7F37), Warn = C(0x9A6700),
        Bad = C(0xCF222E),
        BadBg = C(0xFFE1E3), WarnBg = C(0xFFF2CC),
        Edge = C(0x8B95A3),
    };
}
