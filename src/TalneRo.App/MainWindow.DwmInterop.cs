/*
 * Sets Desktop Window Manager attributes on a native window handle (dark mode, caption and title
 * text colors), releases icon handles, and declares small immutable records used elsewhere in the
 * window.
 */
using System.Windows;
using System.Windows.Media;
using TalneRo.Core.Cases;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    private static partial class NativeMethods
    {
        public static void SetWindowDarkMode(nint handle, bool isDark)
        {
            var value = isDark ? 1 : 0;
            // DwmSetWindowAttribute returns an HRESULT where any nonzero value means failure; only
            // then does it retry with the alternate attribute id, passing the same 0-or-1 value.
            if (DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20H1, ref value, sizeof(int));
            }
        }

        public static void SetWindowCaptionColor(nint handle, string hexColor)
        {
            // The converted color is passed by reference as a 4-byte int, matching the size
            // argument.
            var color = ColorRefFromHex(hexColor);
            DwmSetWindowAttribute(handle, DwmwaCaptionColor, ref color, sizeof(int));
        }

        public static void SetWindowTextColor(nint handle, string hexColor)
        {
            var color = ColorRefFromHex(hexColor);
            DwmSetWindowAttribute(handle, DwmwaTextColor, ref color, sizeof(int));
        }

        public static void DestroyIconHandle(nint handle)
        {
            // A zero handle is skipped, so DestroyIcon is never called on it.
            if (handle != IntPtr.Zero)
            {
                DestroyIcon(handle);
            }
        }
    }

    private sealed record RecentCaseSignature(string NormalizedPatientName, LabPlatform Platform, DateTimeOffset SeenAtUtc);
    private sealed record CaseVolumeDayPoint(string DayLabel, string CountLabel, double BarHeight, string TooltipText);
    private sealed record PlatformShareSlice(string Platform, string SummaryLabel, string TooltipText, Brush Color, Geometry Geometry);
}
