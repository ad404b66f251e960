/*
 * Fits tabs between 64 and 198 wide; e.g. 500 available with 10 tabs overflows, keeping 48 back
 * and leaving 452, so each tab is 64.
 */
namespace SlateBrowser.Services;

public readonly record struct TabStripLayout(
    double TabWidth, double ViewportWidth, bool Overflow)
{
    public static TabStripLayout Calculate(double available, int count)
    {
        available = Math.Max(64, available);
        bool overflow = count * 64 > available;
        double viewport = Math.Max(64, available - (overflow ? 48 : 0));
        double width = Math.Clamp(Math.Floor(viewport / Math.Max(1, count)), 64, 198);
        return new TabStripLayout(width, Math.Min(viewport, width * Math.Max(1, count)), overflow);
    }
}
