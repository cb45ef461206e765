/*
 * Locates and reads the key=value files that record where a running app instance listens; each
 * ReadByKey call rereads the whole file and returns one value or the caller's default.
 */
using System.IO;
using System.Linq;
using System;

namespace edkoko
{
  public class Jpf
  { // JavaPropertyFile
    public Jpf(string filePath)
    {
      _fileName = filePath;
    }

    public static string GetPidFilePath(string product, int pid)
    {
      // For product "edrewe" and pid 1234 this gives <user profile>\.edrewe\1234.pid.
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "." + product,
        string.Format("{0}.pid", pid));
    }

    public string ReadByKey(string key, string defValue)
    {
      var result = defValue;
      // Each line splits at '=' and the parts after the first are joined again, so "url=a=b" gives
      // key "url" and value "a=b"; a line without '=' becomes a key with an empty value, a
      // repeated key makes ToDictionary throw, and the file must exist.
      var d = File.ReadLines(_fileName)
                .Select(s => s.Split('='))
                .Select(s => { // join does not work with splitchar 
                  return new {
                    key = s[0], 
                    value = String.Join("=",
                                s.Select((o, n) => { return new { o, n }; })
                                    .Where(o => o.n > 0)
                                    .Select(o => o.o))
                  };
                })
              .ToDictionary(key1 => key1.key, value => value.value);

      if (d.ContainsKey(key)) {
        d.TryGetValue(key, out result);
      }

      return result;
    }

    private readonly string _fileName;
  }

  public class StartAppSettings
  {
    public string WinCls { get; set; }
    public int WinFindSleep { get; set; }
    public int WinFindCount { get; set; }
    public int TcpPortMin { get; set; }
    public int TcpPortMax { get; set; }
    public int TcpRecvSleep { get; set; }
    public int TcpRecvCount { get; set; }

    public StartAppSettings()
    {
    }
  }

  public class PidSettings
  {
    public string HostName { get; set; }
    public string Port { get; set; }

    public PidSettings()
    {
    }
  }
}
