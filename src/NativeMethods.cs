/*
 * Declares user32 calls for sending messages, checking minimized state, showing windows and
 * bringing them to the foreground. The foreground-window lookup has a managed fallback based on
 * the platform.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ExamClock
{
    /// <summary>
    /// user32 调用；在没有 user32 的系统上会抛出异常，调用处均已捕获。
    /// 前台窗口例外：Mono 下由窗口管理器激活的窗体代替。
    /// </summary>
    internal static class NativeMethods
    {
        public const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Unicode marshaling passes lParam as a UTF-16 string, which the EM_SETCUEBANNER text
        /// expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowWin32();

        public static IntPtr GetForegroundWindow()
        {
            // Platforms other than Unix call user32 directly. On Unix, the application's active
            // form stands in, and IntPtr.Zero is returned when no form is active.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return GetForegroundWindowWin32();
            }

            Form active = Form.ActiveForm;
            return active != null ? active.Handle : IntPtr.Zero;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
