/*
 * Wraps user32, kernel32 and gdi32 calls that manage windows. NativeMethods declares the native
 * signatures. WndHelper sets a window's owner and top-most state and takes a picture of it.
 * WindowsHelper handles the foreground and visibility. GetWindowCapture and GetMapSource work as a
 * pair: the first draws a window into a GDI+ Bitmap, and the second turns that bitmap into a WPF
 * BitmapSource and disposes it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Common
{
    internal static class NativeMethods
    {
        /// <summary>
        /// SetWindowPos takes these special insert-after values to put a window into, or out of,
        /// the top-most band.
        /// </summary>
        internal static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        internal static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE together (0x13), so the call changes only the
        /// z-order.
        /// </summary>
        internal const uint SWP_NOSIZE_NOMOVE_NOACTIVATE = 0x0001 | 0x0002 | 0x0010;

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        internal static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        internal static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("user32.dll")]
        internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
    }

    public static class WndHelper
    {
        /// <summary>
        /// At this index SetWindowLong changes a top-level window's owner, not its parent.
        /// </summary>
        private const int GWL_HWNDPARENT = -8;

        /// <summary>Makes the window owned by the desktop, so it stays on it below other windows.</summary>
        public static void InsertToDesktop(Window window)
        {
            // Progman is the window class of the desktop's Program Manager window; when it is not
            // found FindWindow returns zero, which leaves the window with no owner.
            SetParent_GWL(new WindowInteropHelper(window).Handle, NativeMethods.FindWindow("Progman", null));
        }

        public static void UnInsertToDesktop(Window window)
        {
            SetParent_GWL(new WindowInteropHelper(window).Handle, IntPtr.Zero);
        }

        /// <summary>Sets the owner of a top-level window (zero: none); an owned window stays above its owner.</summary>
        public static void SetParent_GWL(IntPtr child, IntPtr parent)
        {
            NativeMethods.SetWindowLong(child, GWL_HWNDPARENT, parent);
        }

        public static void SetTopMost(IntPtr hWnd)
        {
            NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, NativeMethods.SWP_NOSIZE_NOMOVE_NOACTIVATE);
        }

        /// <summary>The window's picture, or null when it has none.</summary>
        public static Bitmap GetWindowCapture(IntPtr hWnd)
        {
            NativeMethods.RECT rect;
            // The conditions short-circuit, so GetWindowRect runs only for a non-zero handle. An
            // empty rect returns null before Bitmap is built, because a zero width or height would
            // make it throw; for example Left 100 and Right 100 give width 0.
            if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            {
                return null;
            }
            // The size is the window rect in pixels; for example Left 10, Right 410, Top 0, Bottom
            // 300 gives 400 by 300.
            var bmp = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top);
            using (var g = Graphics.FromImage(bmp))
            {
                // The HDC must be released before the Graphics is disposed; flag 0 draws the whole
                // window.
                IntPtr hdc = g.GetHdc();
                NativeMethods.PrintWindow(hWnd, hdc, 0);
                g.ReleaseHdc(hdc);
            }
            return bmp;
        }

        public static BitmapSource GetMapSource(Bitmap bmp)
        {
            // GetHbitmap makes a GDI bitmap that only DeleteObject frees. The finally block frees
            // it and disposes the caller's Bitmap even when the conversion throws, so the caller
            // must not use bmp afterwards.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
                bmp.Dispose();
            }
        }
    }

    public static class WindowsHelper
    {
        public static IntPtr GetForegroundWindow()
        {
            return NativeMethods.GetForegroundWindow();
        }

        public static void BringWindowToTop(IntPtr hWnd)
        {
            NativeMethods.BringWindowToTop(hWnd);
        }

        public static void HideWindow(IntPtr hWnd)
        {
            WraperAPI.ShowWindow(hWnd, WinConstant.SW_HIDE);
        }

        /// <summary>Shows the window and takes the foreground for it, joining the input of the foreground window's thread.</summary>
        public static void ForceForegroundWindow(IntPtr hWnd)
        {
            // This thread's input is joined to the foreground window's thread so that
            // SetForegroundWindow can take the foreground from it. The input is detached again
            // once the window is shown and brought forward.
            uint foreground = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), IntPtr.Zero);
            uint current = NativeMethods.GetCurrentThreadId();
            NativeMethods.AttachThreadInput(current, foreground, true);
            WraperAPI.ShowWindow(hWnd, WinConstant.SW_SHOW);
            NativeMethods.SetForegroundWindow(hWnd);
            NativeMethods.AttachThreadInput(current, foreground, false);
        }

        public static void NoTopmostWindow(IntPtr hWnd)
        {
            NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0, NativeMethods.SWP_NOSIZE_NOMOVE_NOACTIVATE);
        }
    }

    public static class WindowsStyleAPI
    {
        public static IntPtr GetWindowLong(IntPtr hWnd, int nIndex)
        {
            // The 32-bit result is widened into an IntPtr.
            return new IntPtr(NativeMethods.GetWindowLong(hWnd, nIndex));
        }
    }
}
