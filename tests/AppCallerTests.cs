/*
 * Starts edlohn through AppStarter and checks what AppCaller and AppStarter return: 0 for a
 * delivered request, -1 for a refused one, and a pid for a start. Results are read from the pid
 * and requests files that the started process writes under the home folder. The base class's
 * Dispose ends these processes after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace edkoko
{
    public class AppCallerTests : StandIns
    {
        private const string JnlpUrl = "http://localhost/edlohn.jnlp";

        [Fact]
        public void CallLohnPidSendsTheRequestToTheStartedInstance()
        {
            var pid = AppStarter.StartLohn(JnlpUrl, true);

            // The request must also be the first line of the requests file named after this pid.
            Assert.Equal(0, AppCaller.CallLohnPid(pid, "/open?berater=3"));
            Assert.Equal(Tuple.Create(pid, "/open?berater=3"), WaitForRequest(Home, "edlohn"));
            // The test expects /close to be refused, and pid -1 as well.
            Assert.Equal(-1, AppCaller.CallLohnPid(pid, "/close"));
            Assert.Equal(-1, AppCaller.CallLohnPid(-1, "/open?berater=3"));

            // An instance that has ended: first its pid file stays behind, then it is gone too.
            var instance = Process.GetProcessById(pid);
            instance.Kill();
            instance.WaitForExit();
            // After the kill, the leftover pid file must still give -1, and so must its absence.
            Assert.Equal(-1, AppCaller.CallLohnPid(pid, "/open?berater=3"));
            File.Delete(Jpf.GetPidFilePath("edlohn", pid));
            Assert.Equal(-1, AppCaller.CallLohnPid(pid, "/open?berater=3"));
        }

        [Fact]
        public void StartWithReuseAndCallLohnReuseTheRunningInstance()
        {
            var pid = AppStarter.StartLohn(JnlpUrl, true);

            // With reuse, the second start returns the first pid and only one edlohn process runs.
            Assert.Equal(pid, AppStarter.StartLohn(JnlpUrl, true));
            Assert.Equal(1, Count("edlohn"));
            Assert.Equal(0, AppCaller.CallLohn("/open?mandant=4"));
            Assert.Equal(Tuple.Create(pid, "/open?mandant=4"), WaitForRequest(Home, "edlohn"));

            var newPid = AppStarter.StartLohnNew(JnlpUrl);
            Assert.True(newPid > 0 && newPid != pid);
            WaitForFile(Home, "edlohn", newPid + ".pid");
        }

        [Fact]
        public void UrlStartingWithDashIsRefused()
        {
            Assert.Equal(-1, AppStarter.StartRewe("-open", true));
        }

        [Fact]
        public void CalcHeapSizeAddsMaxHeapSizeToLaterStarts()
        {
            AppStarter.SetCalcHeapSize(true);
            try
            {
                var pid = AppStarter.StartLohn(JnlpUrl, true);

                // Reads the Linux /proc command line; the heap size must be 1024, 2048 or 4096 MB.
                Assert.Matches("edlohn.jnlp\\?httpport=\\d+&max-heap-size=(1024|2048|4096)m", File.ReadAllText("/proc/" + pid + "/cmdline"));
            }
            finally
            {
                // Clears the flag stored in edkoko.ini, so later starts carry no heap size.
                AppStarter.SetCalcHeapSize(false);
            }
        }
    }
}
