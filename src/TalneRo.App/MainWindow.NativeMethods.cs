/*
 * Wraps the Win32 calls MainWindow makes through P/Invoke: free disk space from kernel32, an
 * Authenticode trust check from wintrust, and window attributes from dwmapi, with a helper that
 * turns a hex colour into a COLORREF. The trust check copies a file-info struct into unmanaged
 * memory, points the trust data at that block, and frees it after the call even if the call
 * throws. The disk query reports every failure as null, so its callers handle only a value or
 * null.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace TalneRo.App;

public partial class MainWindow : Window
{
    private static partial class NativeMethods
    {
        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute, passed as its attribute argument together with
        /// an int value and its size.
        /// </summary>
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;

        /// <summary>
        /// The int value is passed by ref, so the native side receives its address. The return
        /// value is the call's HRESULT.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint handle);

        /// <summary>
        /// With CharSet.Unicode the wide entry point is bound. SetLastError keeps the Win32 error
        /// code for Marshal.GetLastWin32Error after a false return.
        /// </summary>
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
                // Only the first output, the bytes available to the calling user, is kept, and the
                // two totals are discarded. A false return from the API becomes null.
                return GetDiskFreeSpaceEx(path, out var freeBytesAvailable, out _, out _)
                    ? (long)freeBytesAvailable
                    : null;
            }
            catch
            {
                // Exceptions during the call or its marshalling also become null, so a caller sees
                // the same result as for a failed query.
                return null;
            }
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode signature chained to a trusted root.
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Sequential layout keeps the field order of the native struct, and CharSet.Unicode
        /// marshals FilePath as a wide string. StructSize is filled from the managed class's own
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo
        {
            public int StructSize = Marshal.SizeOf<WinTrustFileInfo>();
            public string? FilePath;
            public nint FileHandle;
            public nint KnownSubject;
        }

        /// <summary>
        /// Passed as a class, so the instance is marshalled by reference as a pointer to these
        /// fields, which must stay in the native order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData
        {
            public int StructSize = Marshal.SizeOf<WinTrustData>();
            public nint PolicyCallbackData;
            public nint SipClientData;
            public int UiChoice = 2;
            public int RevocationChecks;
            public int UnionChoice = 1;
            /// <summary>
            /// Holds the unmanaged pointer that HasTrustedSignature allocates and frees. This
            /// object never owns that memory.
            /// </summary>
            public nint FileInfo;
            public int StateAction;
            public nint StateData;
            public string? UrlReference;
            public int ProvFlags;
            public int UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// LPStruct on the Guid makes the native side receive a pointer to the action id rather
        /// than the value.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// True when the file carries a valid Authenticode signature that Windows trusts, checked
        /// with no UI.
        /// </summary>
        public static bool HasTrustedSignature(string filePath)
        {
            // The block is sized from the same marshalled layout that StructSize reports.
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(new WinTrustFileInfo { FilePath = filePath }, fileInfoPointer, false);
                // Only a zero status counts as trusted. Every nonzero result, error or rejection
                // alike, gives false.
                return WinVerifyTrust(-1, GenericVerifyV2, new WinTrustData { FileInfo = fileInfoPointer }) == 0;
            }
            finally
            {
                // DestroyStructure releases the unmanaged copy of FilePath that StructureToPtr
                // allocated. It must run before FreeHGlobal, or that string would be lost once the
                // block is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        /// <summary>
        /// "#RRGGBB" as a COLORREF, which stores the channels as 0x00BBGGRR.
        /// </summary>
        private static int ColorRefFromHex(string hexColor)
        {
            // A colour without hex digits, or with invalid ones, throws from int.Parse. The
            // leading '#' is optional because TrimStart removes it only when present.
            var rgb = int.Parse(hexColor.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Red and blue trade places, and green stays in the middle byte. For example,
            // "#1A2B3C" parses to 0x1A2B3C, and the result is 0x3C2B1A.
            return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
        }
    }
}
