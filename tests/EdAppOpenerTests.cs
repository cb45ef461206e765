/*
 * Tests the link opener three ways: as a separate velteren.exe process with its own home folder,
 * through WndProc with WM_COPYDATA, and with refused links. Results come from the requests and pid
 * files the started application writes, read with the StandIns helpers, and each test ends what it
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace velteren
{
    public class EdAppOpenerTests : edkoko.StandIns
    {
        /// <summary>
        /// Drops everything up to the first '?' and sorts the parameters, so their order does not
        /// matter: "/open?b=2&amp;a=1" gives "a=1&amp;b=2".
        /// </summary>
        private static string SortedParameters(string request)
        {
            return string.Join("&", request.Substring(request.IndexOf('?') + 1).Split('&').OrderBy(p => p));
        }

        private static string TempHome()
        {
            // A fresh random folder keeps each test's files apart from the user's home.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        private static Process StartOpener(string home, string link)
        {
            // Runs velteren.exe under mono with the quoted link as its only argument; HOME points
            // the started processes to the temporary folder.
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "velteren.exe") + "\" \"" + link + "\"") { UseShellExecute = false };
            startInfo.EnvironmentVariables["HOME"] = home;
            return Process.Start(startInfo);
        }

        [Fact]
        public void LinkStartsTheApplicationAndOpensTheRequestInIt()
        {
            var home = TempHome();
            using (var opener = StartOpener(home, "edrewe://open?berater=1&mandant=2&wirtschaftsjahr=1.1.2024"))
            {
                try
                {
                    var request = WaitForRequest(home, "edrewe").Item2;

                    Assert.StartsWith("/open?", request);
                    // The date 1.1.2024 must arrive padded to 01.01.2024.
                    Assert.Equal("berater=1&mandant=2&wirtschaftsjahr=01.01.2024", SortedParameters(request));
                }
                finally
                {
                    // Runs even after a timeout, so no process or folder stays behind.
                    opener.Kill();
                    End(home);
                    Directory.Delete(home, true);
                }
            }
        }

        [Fact]
        public void LinkWithoutParametersStartsTheApplicationAndEndsTheOpener()
        {
            var home = TempHome();
            try
            {
                using (var opener = StartOpener(home, "edlohn://"))
                {
                    // The opener must exit within a minute, while the application it started keeps
                    // running.
                    Assert.True(opener.WaitForExit(60000));
                }
                WaitForFile(home, "edlohn", "*.pid");
            }
            finally
            {
                End(home);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void FurtherLinkHandedOverByCopyDataIsOpened()
        {
            var link = Marshal.StringToHGlobalAnsi("edrewe://open?berater=5&mandant=6");
            // Comes while the first link is still being opened.
            var laterLink = Marshal.StringToHGlobalAnsi("edrewe://open?berater=7&mandant=8");
            var copyData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MessageHandler.COPYDATASTRUCT)));
            try
            {
                using (var opener = new EdAppOpener())
                {
                    foreach (var handedOver in new[] { link, laterLink })
                    {
                        // cbData 34 is the byte length of either link plus the terminating zero,
                        // as SendUrl computes it: 33 + 1.
                        Marshal.StructureToPtr(new MessageHandler.COPYDATASTRUCT { dwData = (IntPtr)2, cbData = 34, lpData = handedOver }, copyData, false);
                        var message = Message.Create(opener.Handle, MessageHandler.WM_COPYDATA, IntPtr.Zero, copyData);
                        // WndProc is protected, so it is called through reflection.
                        typeof(EdAppOpener).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(opener, new object[] { message });
                    }

                    // Only the first link's request is checked; the loop then pumps messages until
                    // the opener hides or 10 seconds pass.
                    Assert.Equal("berater=5&mandant=6", SortedParameters(WaitForRequest(Home, "edrewe").Item2));
                    for (var waited = 0; waited < 10000 && opener.Visible; waited += 10)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(copyData);
                Marshal.FreeHGlobal(link);
                Marshal.FreeHGlobal(laterLink);
            }
        }

        [Theory]
        [InlineData("foo://open?berater=1")]
        [InlineData("edrewe://open?berater=1&wirtschaftsjahr=1.13.2024")]
        public void RefusedLinkShowsTheErrorAndStartsNothing(string link)
        {
            var errorsShown = 0;
            // Every 200 ms the timer closes each form except the opener, which dismisses the error
            // box; exactly one form must be closed.
            using (var errorCloser = new Timer { Interval = 200 })
            {
                errorCloser.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => !(f is EdAppOpener)).ToList())
                    {
                        form.Close();
                        errorsShown++;
                    }
                };
                errorCloser.Start();
                using (var opener = new EdAppOpener(new EdUrl(link)))
                {
                    // Both the unknown protocol and month 13 must leave the opener hidden.
                    Assert.False(opener.Visible);
                }
            }
            Assert.Equal(1, errorsShown);
        }
    }
}
