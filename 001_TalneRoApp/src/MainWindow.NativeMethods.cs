using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    private static partial class NativeMethods
    {
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        /// <summary>
        /// Bytes free for the current user on the volume holding the path, local or UNC; null when
        /// the query fails.
        /// </summary>
        public static long? TryGetAvailableFreeBytes(string path)
        {
            try
            {
                return GetDiskFreeSpaceEx(path, out var freeBytesAvailable, out _, out _)
                    ? (long)freeBytesAvailable
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "#RRGGBB" as a COLORREF, which stores the channels as 0x00BBGGRR.
        /// </summary>
        private static int ColorRefFromHex(string hexColor)
        {
            var rgb = int.Parse(hexColor.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
        }
    }
}
