using System;
using System.IO;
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
			// -1 is the failure value from AppStarter, so no pid file is looked up for it. An instance
			// that has ended has no pid file.
			if (pid == -1 || !File.Exists(Jpf.GetPidFilePath(product, pid))) {
				return -1;
			}
			var param = new Jpf(Jpf.GetPidFilePath(product, pid));
			var h = param.ReadByKey("hostname", "???");
			var p = 8080;
			p = int.TryParse(param.ReadByKey("port", "???"), out var port) ? port : p;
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
			// task. A refused connection (nothing listens on the port) gives -1, as an error status does.
			try {
				return DoRequest(host, port, reqStr).GetAwaiter().GetResult();
			} catch (HttpRequestException) {
				return -1;
			}
		}

		private static async Task<int> DoRequest(string host, int port, string reqStr)
		{
			var result = -1;
			using (var httpClient = new HttpClient()) {
				var url = "http://" + host + ":" + port + reqStr;
				var request = new HttpRequestMessage {
					Method = HttpMethod.Get,
					RequestUri = new Uri(url)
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
