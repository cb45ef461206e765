/*
 * Searches top-level windows for one that belongs to a running app instance and brings it to the
 * front. Find stores the criteria in wndToFind and runs EnumWindows, which calls CheckWindow for
 * each window until it returns false at the first match; the pid left in wndToFind, or -1 if it is
 * still uint.MaxValue, is the result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using System.IO;

namespace edkoko.Services
{
  public class WindowInfo
  {
    public uint ProcessId { get; set; }
    public int PortNr { get; set; }
    public string Product { get; set; }
    public string ClassName { get; set; }
    public string WindowTitle { get; set; }
    public bool IsMainWindow { get; set; }

    public WindowInfo()
    {
      ProcessId = uint.MaxValue;
      PortNr = 8080;
      IsMainWindow = false;
      Product = string.Empty;
      ClassName = string.Empty;
      WindowTitle = string.Empty;
    }
  }

  public class WindowFinder
  {
    // callback function
    public delegate bool EnumWindowsCallback(IntPtr hwnd, int lParam);

    [DllImport("user32.dll")]
    static extern int EnumWindows(EnumWindowsCallback callPtr, int lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int GetWindowText(IntPtr hWnd, StringBuilder lpWindowText, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool BringWindowToTop(IntPtr hWnd);

    /// <summary>
    /// Holds both the criteria and the outcome of the current search, so two Find calls on one
    /// instance at the same time would overwrite each other.
    /// </summary>
    private WindowInfo wndToFind = new WindowInfo();

    public string WindowClass
    {
      get
      {
        return wndToFind.ClassName;
      }
      set
      {
        wndToFind.ClassName = value;
      }
    }

    public string WindowTitle
    {
      get
      {
        return wndToFind.WindowTitle;
      }
      set
      {
        wndToFind.WindowTitle = value;
      }
    }

    public string Product
    {
      get
      {
        return wndToFind.Product;
      }
      set
      {
        wndToFind.Product = value;
      }
    }

    public int PortNr
    {
      get
      {
        return wndToFind.PortNr;
      }
      set
      {
        wndToFind.PortNr = value;
      }
    }

    public bool PidFileExists()
    {
      return File.Exists(Jpf.GetPidFilePath(wndToFind.Product, (int)wndToFind.ProcessId));
    }

    public static string GetWindowText(IntPtr hWnd)
    {
      int len = GetWindowTextLength(hWnd);
      if (len > 0) {
        // The length excludes the terminating null, so one more character of room is needed; a
        // text that changed between the two calls is logged but still returned.
        var sb = new StringBuilder(len + 1);
        GetWindowText(hWnd, sb, sb.Capacity);
        var result = sb.ToString();
        if (result.Length != len) {
          Log.Warn(string.Format("window text length {0} not equal to text {1}", len, result));
        }
        return result;
      }

      return string.Empty;
    }

    private static readonly ILog Log = LogManager.GetLogger(typeof(WindowFinder));

    public bool CheckWindow(IntPtr hwnd, int lParam)
    {
      // Cleared for every window so that a window rejected later in this check leaves no pid
      // behind.
      wndToFind.ProcessId = uint.MaxValue;

      var sb = new StringBuilder(256);
      // A window is skipped only when its class name is read and differs; if GetClassName fails,
      // the window goes on to the title checks.
      if (GetClassName(hwnd, sb, sb.Capacity) > 0 && !wndToFind.ClassName.Equals(sb.ToString()))
        return true;

      var title = GetWindowText(hwnd);

      // Windows with these title parts are skipped even when their title contains the searched
      // title, and so are windows without a title.
      if (string.IsNullOrEmpty(title) || 
          title.Contains("Java Console") || 
          title.Contains("Java-Konsole") || 
          title.Contains("- Anmelden") || 
          !title.Contains(wndToFind.WindowTitle))
        return true;

      uint pid = 0;
      GetWindowThreadProcessId(hwnd, out pid);
      wndToFind.ProcessId = pid;

      // Only a window whose process has a pid file under this product's folder counts.
      if (!PidFileExists()) {
        wndToFind.ProcessId = uint.MaxValue;
        return true;
      }

      // windows port muss mit windowsfinder-port übereinstimmen
      if (wndToFind.PortNr > -1) {
        var pidfile = new Jpf(Jpf.GetPidFilePath(wndToFind.Product, (int)pid));
        var p = -1;
        if (int.TryParse(pidfile.ReadByKey("port", "???"), out p) && wndToFind.PortNr != p) {
          wndToFind.ProcessId = uint.MaxValue;
          return true;
        }
      }

      // Returning false ends EnumWindows here, so the first matching window wins and ProcessId
      // keeps its pid.
      BringWindowToTop(hwnd);

      return false;
    }

    public int Find(string product, string wc, string wt, int fp)
    {
      int result = -1;

      wndToFind.Product = product;
      wndToFind.WindowTitle = wt;
      wndToFind.ClassName = wc;
      wndToFind.PortNr = fp;

      EnumWindows(CheckWindow, 0);

      if (wndToFind.ProcessId != uint.MaxValue) {
        result = (int)wndToFind.ProcessId;
      }

      return result;
    }
  }
}
