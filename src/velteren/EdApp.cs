/*
 * Describes each launchable app by a product id, a protocol name and an image, and routes starting
 * and calling it to the edkoko starters and callers with that id. Impls yields one fresh instance
 * of each concrete app on every enumeration, and IsProcessRunning checks a pid against the app's
 * window title.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using log4net;

namespace velteren
{
  abstract public class EdApp
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(EdUrl));

    static public IEnumerable Impls()
    {
      yield return new Edrewe();
      yield return new Edlohn();
    }

    abstract public string GetAppId();
    abstract public string GetProtocol();
    abstract public Image GetImage();
    abstract public int StartApp(string url);
    abstract public void StartAppNew(string url);
    abstract public int CallAppPid(int pid, string query);

    public bool IsProcessRunning(int pid)
    {
      var processes = Process.GetProcesses();
      foreach (var proc in processes) {
        if (proc.Id == pid) {
          // Refresh drops cached process data so MainWindowHandle and MainWindowTitle reflect the
          // window as it is now.
          proc.Refresh();
          var title = proc.MainWindowTitle;
          if(Log.IsDebugEnabled)
            Log.Debug(string.Format("Window title for PID {0} is [{1}]", pid, title));
          // A pid without a main window yields false; otherwise the lowercased title must contain
          // the id, so a title "EDREWE Start" matches "edrewe".
          if (proc.MainWindowHandle != IntPtr.Zero && title != null)
            return title.ToLower().Contains(GetAppId().ToLower());
        }
      }

      return false;
    }
  }

  class Edrewe : EdApp
  {
    private const string EDREWE = "edrewe";

    override public string GetAppId()
    {
      return EDREWE;
    }

    override public string GetProtocol()
    {
      return EDREWE;
    }

    override public Image GetImage()
    {
      return Properties.Resources.edrewe_schriftzug;
    }

    override public int StartApp(string query)
    {
      return edkoko.AppStarter.StartRewe(query, true);
    }

    /// <summary>
    /// The pid from a new start is discarded here, unlike StartApp, which returns it with reuse on.
    /// </summary>
    override public void StartAppNew(string query)
    {
      edkoko.AppStarter.StartRewe(query, false);
    }

    override public int CallAppPid(int pid, string query)
    {
      return edkoko.AppCaller.CallRewePid(pid, query);
    }
  }

  class Edlohn : EdApp
  {
    private const string EDLOHN = "edlohn";

    override public string GetAppId()
    {
      return EDLOHN;
    }

    override public string GetProtocol()
    {
      return EDLOHN;
    }

    override public Image GetImage()
    {
      return Properties.Resources.edlohn_schriftzug;
    }

    override public int StartApp(string query)
    {
      return edkoko.AppStarter.StartLohn(query, true);
    }

    override public void StartAppNew(string query)
    {
      edkoko.AppStarter.StartLohn(query, false);
    }

    override public int CallAppPid(int pid, string query)
    {
      return edkoko.AppCaller.CallLohnPid(pid, query);
    }
  }
}
