/*
 * Runs the Propagation form as Main does, against a config file written beside the test host's
 * executable. It checks which URLs reach a stub browser through the log that browser leaves in the
 * per-test folder. Station serves fixed HTML on a loopback port, so the ionogram lookup runs
 * without outside sites. Tests run one at a time because they share that single config file and
 * the one UI thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using APP_LIB;
using PROP;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PropagationTests : IDisposable
    {
        // PROP's config: the config directory plus the program's name, as IniConfigFile finds it.
        static readonly String theConfigPath = Path.Combine(AppInfo.GetConfigDirectory(), Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".ini");
        /// <summary>
        /// The stub browser in the stubs folder, which the configs name by absolute path.
        /// </summary>
        static readonly String theBrowser    = Path.Combine(Ui.StubsDirectory(), "browser");
        /// <summary>
        /// The query suffix expected on station URLs: today's UTC year, month and day, unpadded.
        /// </summary>
        static readonly String theToday      = "&year=" + DateTime.UtcNow.Year + "&month=" + DateTime.UtcNow.Month + "&day=" + DateTime.UtcNow.Day;

        readonly String myDirectory        = Path.Combine(Path.GetTempPath(), "prop_" + Guid.NewGuid().ToString("N"));
        readonly String myCurrentDirectory = Environment.CurrentDirectory;

        public PropagationTests() { Directory.CreateDirectory(myDirectory); Environment.CurrentDirectory = myDirectory; }
        /// <summary>
        /// Deleting the shared config means each test starts without a leftover one.
        /// </summary>
        public void Dispose() { Environment.CurrentDirectory = myCurrentDirectory; Directory.Delete(myDirectory, true); File.Delete(theConfigPath); }

        // Writes PROP's config, shows the form as Main does, and returns what the browser got.
        static String[] RunProp(int theExpectedPages, params String[] theConfigLines)
        {
            // Overwrites the config that the form reads on start.
            File.WriteAllText(theConfigPath, String.Join("\r\n", theConfigLines) + "\r\n");
            // Application.Run returns once the form closes itself, so no dismissal is requested.
            Ui.Run(() => Application.Run(new Propagation()));
            // Waits for the expected number of browser launches in the stub's log.
            String[] thePages = Ui.LogLines("browser.log", theExpectedPages);
            // An ordinal sort makes the check independent of the order in which the launches were
            // logged.
            Array.Sort(thePages, StringComparer.Ordinal);
            return thePages;
        }

        // Serves theHTML on 127.0.0.1 until disposed; the station URL comes back in theURL.
        static HttpListener Station(String theHTML, out String theURL)
        {
            // Port 0 lets the system pick a free port, and stopping the TcpListener frees it for
            // HttpListener to claim.
            TcpListener thePort = new TcpListener(IPAddress.Loopback, 0);
            thePort.Start();
            theURL = "http://127.0.0.1:" + ((IPEndPoint)thePort.LocalEndpoint).Port + "/station.html?station=TEST";
            thePort.Stop();
            HttpListener theListener = new HttpListener();
            // The prefix is the URL up to the page name, ending in a slash as HttpListener
            // requires.
            theListener.Prefixes.Add(theURL.Substring(0, theURL.IndexOf("station.html")));
            theListener.Start();
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        // Every request gets the same HTML; disposing the listener makes
                        // GetContext throw, and the catch below ends the loop.
                        HttpListenerContext theContext = theListener.GetContext();
                        byte[] theBody = Encoding.UTF8.GetBytes(theHTML);
                        theContext.Response.OutputStream.Write(theBody, 0, theBody.Length);
                        theContext.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return theListener;
        }

        [Fact]
        public void FirstStart_CreatesConfigAndCloses()
        {
            // With no config on disk, the form creates one and closes without needing dismissal.
            File.Delete(theConfigPath);
            Ui.Run(() => Application.Run(new Propagation()));
            String theText = File.ReadAllText(theConfigPath);
            Assert.StartsWith("\r\n; " + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " - Configuration File\r\n", theText);
            Assert.Matches(@"\[ConfigControl\]\r\n; Record of .*\r\nApplication=.+\r\nCreated=.+\r\nUpdated=.+\r\nAccessed=.+\r\n", theText);
            Assert.Contains("Application=" + AppInfo.GetApplicationConfigInfo(), theText);
        }

        [Fact]
        public void WebPages_OpenInTheFirstBrowserThatStarts()
        {
            // The missing browser path and the commented entry are passed over, so the stub opens
            // the pages, and the commented web page is skipped.
            String[] thePages = RunProp(2, "[Browsers]", @"Missing=C:\Program Files\Missing\browser.exe", ";Commented=" + theBrowser + "_commented", "Stub=" + theBrowser,
                                           "[WebPages]", "One=http://127.0.0.1/one.html", ";Skip=http://127.0.0.1/skip.html", "Two=http://127.0.0.1/two.html");
            Assert.Equal(new String[] { "http://127.0.0.1/one.html", "http://127.0.0.1/two.html" }, thePages);
        }

        [Fact]
        public void Ionograms_OpenTheStationPageAndItsNewestIonogram()
        {
            String theURL;
            using (HttpListener theStation = Station("<table>\r\n<tr><td style=\"w\">00:00</td><td><a href=\"https://ionograms.test/A 0000.png\">a</a></td></tr>\r\n" +
                                                     "<tr><td style=\"w\">00:15</td><td><a href=\"https://ionograms.test/A 0015.png\">a</a></td></tr>\r\n</table>", out theURL))
            {
                // The station page opens with today's date appended, and the last row's link, time
                // 00:15, is the one opened, with its space encoded as %20.
                String[] thePages = RunProp(2, "[Browsers]", "Stub=" + theBrowser, "[Ionograms]", "Station=" + theURL, ";Skip=" + theURL + "&skip=1");
                Assert.Equal(new String[] { theURL + theToday, "https://ionograms.test/A%200015.png" }, thePages);
            }
        }

        [Fact]
        public void StationWithoutIonogramOrUnreachable_OpensOnlyTheStationPage()
        {
            String theURL;
            // The only link sits in a row without the styled time cell, so no ionogram is found.
            using (HttpListener theStation = Station("<table><tr><td>no ionogram <a href=\"https://ionograms.test/x.png\">x</a></td></tr></table>", out theURL))
            {
                Assert.Equal(new String[] { theURL + theToday }, RunProp(1, "[Browsers]", "Stub=" + theBrowser, "[Ionograms]", "Station=" + theURL));
            }
            // browser.log sits in the per-test folder; removing it lets the next run's single line
            // be counted fresh.
            File.Delete("browser.log");
            // The listener is disposed by now, so the station fetch fails, yet the station page
            // still opens.
            Assert.Equal(new String[] { theURL + theToday }, RunProp(1, "[Browsers]", "Stub=" + theBrowser, "[Ionograms]", "Station=" + theURL));
        }
    }
}
