using System;
using System.Threading.Tasks;
using System.Net.Http;
using edkoko.Services;

namespace edkoko
{
	public class AppCaller
	{
		/// <summary>
		/// Reads host and port from the running instance's pid file and sends it the request.
		/// Returns 0 on an HTTP success status, otherwise -1.
		/// </summary>
		public static int CallAppPid(string product, int pid, string reqStr)
		{
			// -1 is the failure value from AppStarter, so no pid file is looked up for it.
			if (pid == -1) {
				return -1;
			}
			var param = new Jpf(Jpf.GetPidFilePath(product, pid));
			var h = param.ReadByKey("hostname", "???");
			var p = 8080;
			int.TryParse(param.ReadByKey("port", "???"), out p);
			return ProcessRequest(h, p, reqStr);
		}

		public static int CallRewePid(int pid, string reqStr)
		{
			return CallAppPid("edrewe", pid, reqStr);
		}

		public static int CallRewe(string reqStr)
		{
			return CallRewePid(AppStarter.StartRewe(string.Empty, true), reqStr);
		}

    public static int CallLohnPid(int pid, string reqStr)
    {
      return CallAppPid("edlohn", pid, reqStr);
    }

    public static int CallLohn(string reqStr)
		{
			return CallLohnPid(AppStarter.StartLohn(string.Empty, true), reqStr);
		}

		private static int ProcessRequest(string host, int port, string reqStr)
		{
			// Blocks the calling thread until the response arrives. Callers get a plain int, not a
			// task.
			return DoRequest(host, port, reqStr).GetAwaiter().GetResult();
		}

		private static async Task<int> DoRequest(string host, int port, string reqStr)
		{
			var result = -1;
			using (var httpClient = new HttpClient()) {
				var sb = "http://" + host + ":" + port + reqStr;
				var request = new HttpRequestMessage {
					Method = HttpMethod.Get,
					RequestUri = new Uri(sb)
				};

				using (var response = await httpClient.SendAsync(request)) {
					// Only the status is checked and the response body is ignored.
					result = response.IsSuccessStatusCode ? 0 : -1;
				}
			}

			return result;
		}
	}
}
