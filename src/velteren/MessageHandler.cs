using System;
using System.Runtime.InteropServices;
using System.Text;

namespace velteren
{
    /// <summary>
    /// Hands a link to the window of a running opener: WM_COPYDATA with dwData 2 and the link as an
    /// ANSI string, as EdAppOpener.WndProc reads it.
    /// </summary>
    internal static class MessageHandler
    {
        internal const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        internal struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        internal static void SendUrl(string windowTitle, string url)
        {
            var hwnd = FindWindow(null, windowTitle);
            var data = Marshal.StringToHGlobalAnsi(url);
            try
            {
                var cds = new COPYDATASTRUCT { dwData = (IntPtr)2, cbData = Encoding.Default.GetByteCount(url) + 1, lpData = data };
                SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref cds);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
