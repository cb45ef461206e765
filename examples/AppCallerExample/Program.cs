using System;
using edkoko;

namespace AppCallerExample
{
  /// <summary>
  /// Starts edlohn, or reuses the one that runs, and sends it a request:
  /// AppCallerExample.exe "/open?berater=1&amp;mandant=2" [jnlp url]
  /// </summary>
  class Program
  {
    static int Main(string[] args)
    {
      var jnlpUrl = args.Length > 1 ? args[1] : "http://localhost/edlohn.jnlp";
      var pid = AppStarter.StartLohn(jnlpUrl, true);
      var result = AppCaller.CallLohn(args[0]);
      Console.WriteLine("edlohn pid {0}, result {1}", pid, result);
      return result;
    }
  }
}
