using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace edkoko
{
    /// <summary>
    /// For tests that start the stand-in of the Java applications (stubs/javaws.exe, found on PATH): each
    /// test ends the stand-ins that it leaves under the user's home.
    /// </summary>
    public abstract class StandIns : IDisposable
    {
        internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        internal static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        static StandIns()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string FindStubs(string dir)
        {
            var stubs = Path.Combine(dir, "stubs");
            return File.Exists(Path.Combine(stubs, "javaws.exe")) ? stubs : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        /// <summary>
        /// The first file of the pattern, not empty, that a stand-in of the product writes under home;
        /// waits up to a minute, handling the messages of this thread's windows meanwhile.
        /// </summary>
        internal static string WaitForFile(string home, string product, string pattern)
        {
            var dir = Path.Combine(home, "." + product);
            for (var waited = 0; waited < 60000; waited += 100)
            {
                Application.DoEvents();
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).FirstOrDefault(f => new FileInfo(f).Length > 0) : null;
                if (file != null)
                {
                    return file;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No " + pattern + " of " + product);
        }

        /// <summary>
        /// The first request that a stand-in of the product under home received, and the stand-in's pid.
        /// </summary>
        internal static Tuple<int, string> WaitForRequest(string home, string product)
        {
            var requests = WaitForFile(home, product, "*.requests");
            return Tuple.Create(int.Parse(Path.GetFileNameWithoutExtension(requests)), File.ReadAllLines(requests)[0]);
        }

        internal static int Count(string product)
        {
            return Directory.GetFiles(Path.Combine(Home, "." + product), "*.pid").Count(pidFile => Running(pidFile));
        }

        private static bool Running(string pidFile)
        {
            try
            {
                return !Process.GetProcessById(int.Parse(Path.GetFileNameWithoutExtension(pidFile))).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        internal static void End(string home)
        {
            foreach (var product in new[] { ".edrewe", ".edlohn" })
            {
                var dir = Path.Combine(home, product);
                foreach (var file in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
                {
                    if (file.EndsWith(".pid") && Running(file))
                    {
                        Process.GetProcessById(int.Parse(Path.GetFileNameWithoutExtension(file))).Kill();
                    }
                    File.Delete(file);
                }
            }
        }

        public void Dispose()
        {
            End(Home);
        }
    }
}
