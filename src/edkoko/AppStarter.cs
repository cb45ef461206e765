using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using log4net;
using System.Threading;
using edkoko.Services;
using Microsoft.VisualBasic.Devices;

namespace edkoko
{
  internal static class CfgEntryExt
  {
    /// <summary>
    /// Maps each entry to its key in the ini file. An unmapped entry gives an empty key.
    /// </summary>
    internal static string GetKey(this CfgEntry entry)
    {
      switch (entry) {
        case CfgEntry.AppCmd:
          return "app.cmd";
        case CfgEntry.WinCls:
          return "win.cls";
        case CfgEntry.WinFindCount:
          return "win.find.count";
        case CfgEntry.WinFindSleep:
          return "win.find.sleep";
        case CfgEntry.TcpPortMin:
          return "tcp.port.min";
        case CfgEntry.TcpPortMax:
          return "tcp.port.max";
        case CfgEntry.MaxHeapSize:
          return "app.heapsize.max";
        default:
          return "";
      }
    }
  }

  public class AppStarter
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(AppStarter));

    private static StartAppSettings _settings = new StartAppSettings();
    public static readonly string MAX_HEAP_SIZE = "max-heap-size";

    /// <summary>
    /// Settings are read once per process, so ini edits take effect only on the next start.
    /// </summary>
    static AppStarter()
    {
      var cfg = new Cfg();
      _settings.WinCls = cfg.ReadValue(CfgEntry.WinCls.GetKey(), "SunAwtFrame");
      _settings.WinFindCount = cfg.ReadValueInt(CfgEntry.WinFindCount.GetKey(), 400);
      _settings.WinFindSleep = cfg.ReadValueInt(CfgEntry.WinFindSleep.GetKey(), 100);
      _settings.TcpPortMin = cfg.ReadValueInt(CfgEntry.TcpPortMin.GetKey(), 8000);
      _settings.TcpPortMax = cfg.ReadValueInt(CfgEntry.TcpPortMax.GetKey(), 9000);
    }

		public static int StartApp(string product, string jnlpUrl, bool reuse)
		{
			// A leading "-" would be parsed by javaws as a command-line option, not as a URL.
			if (jnlpUrl.StartsWith("-")) {
				AppStarter.Log.Error("Invalid jnlp url '" + jnlpUrl + "'");
				return -1;
			}

			// The new instance is told this port, and the window search below matches on it.
			var httpPort = TcpHandler.GetAvailablePort(_settings.TcpPortMin, _settings.TcpPortMax);
			if (httpPort < 0) {
				return -1;
			}

			// Appends to an existing query string if there is one. Otherwise it starts one.
			var sep = jnlpUrl.IndexOf('?') == -1 ? "?" : "&";
			var arg0 = "httpport=" + httpPort.ToString();
			// An explicit heap size in the URL wins. The calculated size is added only when the
			// ini switch is on.
			var arg1 = !jnlpUrl.Contains(MAX_HEAP_SIZE) && IsCalcHeapSize() ?
        string.Format("&{0}={1}m", MAX_HEAP_SIZE, CalcHeapSize()) :
        string.Empty;
      
			var command = JavawsPath;
			var uri = jnlpUrl + sep + arg0 + arg1;
			if (AppStarter.Log.IsDebugEnabled) {
				AppStarter.Log.Debug("Try to start '" + uri + "'");
			}

			// The window title searched for is the product name itself.
			return SpawnApp(product, command, QuoteArgument(uri), _settings.WinCls, product, httpPort, reuse);
		}

		/// <summary>
		/// Wraps arg in quotes using the Windows command-line parsing rules. Backslashes before a
		/// quote are doubled and the quote is escaped. Trailing backslashes are doubled so the
		/// closing quote stays a delimiter. Example: a\"b becomes "a\\\"b".
		/// </summary>
		private static string QuoteArgument(string arg)
		{
			var sb = new StringBuilder("\"");
			var backslashes = 0;
			foreach (var c in arg) {
				if (c == '\\') {
					backslashes++;
					continue;
				}
				if (c == '"') {
					sb.Append('\\', backslashes * 2 + 1);
				} else {
					sb.Append('\\', backslashes);
				}
				sb.Append(c);
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

    private static string JavawsPathWindows
    {
      get
      {
        var jpath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Classes\javaws\shell\open\command", "", "javaws.exe");
        if (jpath == null) {
          jpath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\javaws\shell\open\command", "", "javaws.exe");
        }

        // The registry command ends with a placeholder argument, so the last space-separated token
        // is cut off.
        var i = jpath != null ? jpath.LastIndexOf(' ') : -1; //remove %1
        if (i != -1) {
          jpath = jpath.Substring(0, i);
        }

        // Falls back to resolving javaws.exe via PATH.
        return jpath ?? "javaws.exe";
      }
    }

    private static string JavawsPath
    {
      get
      {
        return JavawsPathWindows;
      }
    }

		/// <summary>
		/// Start erewe in browser place current url to {0}
		/// </summary>
		/// <param name="jnlpUrl">query</param>
		/// <param name="reuse">if true reuse opened app</param>
		/// <returns>pid of started app or -1 if error</returns>
		public static int StartRewe(string jnlpUrl, bool reuse)
		{
			return StartApp("edrewe", jnlpUrl, reuse);
		}

    /// <summary>
    /// Start erewe in browser place current url to {0}
    /// </summary>
    /// <param name="jnlpUrl">query</param>
    /// <returns>pid of started app or -1 if error</returns>
    public static int StartReweNew(string jnlpUrl)
    {
      return StartRewe(jnlpUrl, false);
    }

    /// <summary>
    /// Start ed-lohn in browser place current url to {0}
    /// </summary>
    /// <param name="jnlpUrl">query</param>
    /// <param name="reuse">if true reuse opened app</param>
    /// <returns>pid of started app or -1 if error</returns>
    public static int StartLohn(string jnlpUrl, bool reuse)
		{
			return StartApp("edlohn", jnlpUrl, reuse);
		}

    /// <summary>
    /// Start ed-lohn in browser place current url to {0}
    /// </summary>
    /// <param name="jnlpUrl">query</param>
    /// <returns>pid of started app or -1 if error</returns>
    public static int StartLohnNew(string jnlpUrl)
    {
      return StartLohn(jnlpUrl, false);
    }

    /// <summary>
    /// calc heap size for edlohn app. depends on physical ram 
    /// </summary>
    public static void SetCalcHeapSize(bool calcHeapSize)
    {
      var cfg = new Cfg();
      cfg.WriteValue(CfgEntry.MaxHeapSize.GetKey(), calcHeapSize.ToString());
    }

    private static bool IsCalcHeapSize()
    {
      // Throws if the ini value is not "true" or "false" (case-insensitive).
      return bool.Parse(new Cfg().ReadValue(CfgEntry.MaxHeapSize.GetKey(), "false"));
    }

    /// <summary>
    /// Maps physical RAM to a heap size in MB. For example 16384 MB gives 4096, 6144 MB gives 2048
    /// and 3072 MB gives 1024.
    /// </summary>
    private static int CalcHeapSize()
    {
      int result;
      var ci = new ComputerInfo();
      var mem = ci.TotalPhysicalMemory / 1024 / 1024; // calc mega bytes

      if (mem >= 8100) {
        result = 4096;
      } else if(mem >= 4096) {
        result = 2048;
      } else {
        result = 1024;
      }

      return result;
    }

    public static int Spawn(string command, string arguments, bool waitForExit = true)
		{
			AppStarter.Log.Info(command + " " + arguments);
			var result = -1;
			if (!string.IsNullOrEmpty(command)) {
				var startInfo = new ProcessStartInfo {
					FileName = command,
					Arguments = arguments
				};

        // check if removed window by jnlp only start
        if (!waitForExit) {
          // With waitForExit false the start goes through the shell.
          startInfo.UseShellExecute = true;
        }
				
				Process process = null;
				try {
					process = Process.Start(startInfo);
					if (process != null) {
						result = process.Id;
					}
				} catch (Exception ex) {
					var text = ex.ToString();
					AppStarter.Log.Error(text, ex);
					AppStarter.ShowError(text);
				} finally {
					// Close only releases the handle. The started process keeps running.
					if (process != null)
						process.Close();
				}
			}

			return result;
		}

		// reuse app if process is already running
		private static int SpawnApp(string product, string command, string args, string wc, string wt, int fp, bool reuse)
		{
      var result = -1;
      var finder = new WindowFinder();

      // With reuse, a matching window that already exists is brought to the front and its pid is
      // returned. A running instance listens on its own port, not on the new one, so any port fits.
      if (reuse) {
        result = finder.Find(product, wc, wt, -1);
      }

			// return pid if app exists
			if (result > 0) {
				return result;
			}

			var spawned = Spawn(command, args, true);
			if (spawned < 0) {
				return -1;
			}

			if (reuse) {
        do {
          // With the defaults this polls 400 times at 100 ms, about 40 seconds, before asking the
          // user.
          for (var count = 0; count < _settings.WinFindCount && result < 0; count++) {
            Thread.Sleep(_settings.WinFindSleep);
            result = finder.Find(product, wc, wt, fp);
          }
        } while (result < 0 && AskForWaiting(product + " ist noch nicht gestartet. Wollen Sie weiter warten?",
                  "Starte " + product + " ..."));
      } else {
        // Without reuse the started process's pid is the result.
        result = spawned;
      }

			return result;
		}

		private static bool AskForWaiting(string text, string caption)
		{
			return MessageBox.Show(text, caption, MessageBoxButtons.YesNo) == DialogResult.Yes;
		}

		private static void ShowError(string text)
		{
			MessageBox.Show(text, Application.ProductName + " Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}
}
