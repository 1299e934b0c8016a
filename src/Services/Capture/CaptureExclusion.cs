using System;
using System.Runtime.InteropServices;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Capture
{
    /// <summary>
    /// Takes our windows out of desktop duplication.
    ///
    /// <para>
    /// Uses the undocumented window composition attribute 24 (excluded from DDA), a BOOL, set
    /// through SetWindowCompositionAttribute by P/Invoke.
    /// </para>
    /// </summary>
    public static class CaptureExclusion
    {
        private const int WcaExcludedFromDda = 24;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttribData data);

        // Nudge the frame after setting the attribute so the next composition sees it.
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpFrameChanged = 0x0020;

        /// <summary>
        /// Returns false when the window handle is empty or the attribute cannot be set.
        /// </summary>
        public static bool TrySetOutOfDesktopDuplication(IntPtr hwnd, bool on, bool nudge = true)
        {
            // A zero handle returns false before anything is allocated.
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            // The BOOL is passed by pointer, so it needs 4 bytes of unmanaged memory. That memory
            // only has to outlive the call and is freed in finally on every path.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<int>());
            try
            {
                Marshal.WriteInt32(buffer, on ? 1 : 0);
                var attribute = new WindowCompositionAttribData
                {
                    Attribute = WcaExcludedFromDda,
                    Data = buffer,
                    Size = (nuint)Marshal.SizeOf<int>(),
                };
                // A refused attribute returns false and skips the nudge.
                if (!SetWindowCompositionAttribute(hwnd, ref attribute))
                {
                    return false;
                }
            }
            catch (EntryPointNotFoundException)
            {
                // An OS without the entry point degrades to no exclusion.
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            if (nudge)
            {
                // These flags keep position, size, z-order and activation unchanged, leaving only
                // the frame change. The return value is ignored, so a failed nudge still reports
                // true.
                SetWindowPos(
                    hwnd,
                    IntPtr.Zero,
                    0,
                    0,
                    0,
                    0,
                    SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
            }

            return true;
        }

        // winuser.h's own shape (ULONG Attribute, PVOID Data, SIZE_T SizeOfData).
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttribData
        {
            /// <summary>
            /// Sequential layout with IntPtr and nuint keeps the field sizes matching the native
            /// struct in both 32- and 64-bit processes.
            /// </summary>
            public int Attribute;     // WINDOWCOMPOSITIONATTRIB
            public IntPtr Data;       // PVOID
            public nuint Size;        // SIZE_T
        }
    }
}
