/*
 * The jobs of the built program, started under Mono as the README starts it: the start itself,
 * sign-in pick-up with fetch and store, the daily refresh, and Show and Stop over the IPC channel.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using Xunit;

namespace DrameLix.APP.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartDeletesOldLogsAndASecondLaunchReportsTheRunningCopy()
        {
            using (Home home = new Home())
            {
                // A log two days old is deleted at start, while one written an hour ago is kept.
                File.WriteAllText(home.File("old.log"), "");
                File.SetLastWriteTime(home.File("old.log"), DateTime.Now.AddDays(-2));
                File.WriteAllText(home.File("recent.log"), "");
                File.SetLastWriteTime(home.File("recent.log"), DateTime.Now.AddHours(-1));

                Process app = home.Launch();
                // Exactly one log must carry today's date in the dd_MM_yyyy form.
                Wait.For(() => Directory.GetFiles(home.Data, DateTime.Now.ToString("dd_MM_yyyy") + "_*_KomunikatorLog.log").Length == 1, "the dated log");
                Assert.False(File.Exists(home.File("old.log")));
                Assert.True(File.Exists(home.File("recent.log")));

                Process second = home.Launch();
                // The second copy reports the running one on its standard output and exits, while
                // the first keeps running.
                Assert.True(second.WaitForExit(30000));
                Assert.Contains(Resource.IsRun, second.StandardOutput.ReadToEnd());
                Assert.False(app.HasExited);
            }
        }

        [Fact]
        public void SignedInSerialNumbersAreFetchedAndEachMessageStoredOnce()
        {
            // Id 2 is served for both SNs, so three Ids are stored, not four.
            using (Service service = new Service(Service.Message("1001", "1"), Service.Message("1001", "2"), Service.Message("2002", "2"), Service.Message("2002", "3")))
            using (Home home = new Home(service.Url))
            {
                Launch(home, "1001", "2002");
                Wait.For(() => home.Ids.Length == 3, "the messages of both SNs");
                Assert.Equal(new[] { "1", "2", "3" }, home.Ids);
                // The message file's first node is a processing instruction that names the XSLT.
                Assert.Contains("XSLKomunikaty.xslt", home.Load(Resource.xmlFile).FirstChild.Value);
                // After a good fetch, the next one is set about a day ahead.
                Assert.InRange(home.LastGet, DateTime.Now.AddHours(23), DateTime.Now.AddDays(1));

                // The page that the list window shows, from the files copied to the data folder.
                XslCompiledTransform xslt = new XslCompiledTransform();
                xslt.Load(home.File(Resource.xslFile));
                StringWriter page = new StringWriter();
                xslt.Transform(home.File(Resource.xmlFile), null, page);
                foreach (string text in new[] { "Tytuł 3", "Wstęp 3", "12/31/2099", "Rodzaj 3", "12/01/2026", "http://informator.example/3", Resource.cssFile })
                {
                    Assert.Contains(text, page.ToString());
                }
                Assert.True(File.Exists(home.File(Resource.cssFile)));
            }
        }

        [Fact]
        public void DailyRefreshDropsExpiredMessagesAndFetchesAgain()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home(service.Url))
            {
                // A message sent with no expiry date is stored with an empty WazneDo; sign-in goes on past it.
                File.WriteAllText(home.File(Resource.xmlFile), "<Komunikaty><Komunikat><Id>10</Id><WazneDo /></Komunikat><Komunikat><Id>8</Id><WazneDo>12/31/2099</WazneDo></Komunikat>" +
                    "<Komunikat><Id>9</Id><WazneDo>01/01/2000</WazneDo></Komunikat></Komunikaty>");
                Launch(home, "1001");
                Assert.Contains("1", home.Ids);
                service.Serve(Service.Message("1001", "1"), Service.Message("1001", "4"));

                XmlDocument config = home.Load(Resource.configFile);
                // Setting the next fetch to yesterday makes a refresh due. The file is saved aside
                // and swapped in with File.Replace, so the program never reads a half-written
                // config.
                config.SelectSingleNode("//" + Resource.lastGet).InnerText = DateTime.Now.AddDays(-1).ToString(CultureInfo.InvariantCulture);
                config.Save(home.File("next.xml"));
                File.Replace(home.File("next.xml"), home.File(Resource.configFile), null);

                Wait.For(() => home.Ids.Contains("4"), "the refresh");
                // Id 9 (expired) and Id 10 (no date) are dropped, Id 8 is kept, and the new Id 4
                // follows the kept ones.
                Assert.Equal(new[] { "8", "1", "4" }, home.Ids);
                Assert.InRange(home.LastGet, DateTime.Now.AddHours(23), DateTime.Now.AddDays(1));
            }
        }

        [Fact]
        public void RemoteShowOpensTheListWindow()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home(service.Url))
            {
                Launch(home, "1001");
                // xdotool prints the ids of matching windows, so an empty string means no list
                // window is open before Show.
                Assert.Equal("", Windows("^Komunikaty$"));

                Home.Remote().Show();

                Wait.For(() => Windows("^Komunikaty$") != "", "the list window");
            }
        }

        [Fact]
        public void RemoteStopEndsTheProgram()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home(service.Url))
            {
                Process app = Launch(home, "1001");

                Home.Remote().Stop();

                Assert.True(app.WaitForExit(40000));
                // The last log line written before the program exits starts with Stop.
                Assert.StartsWith("Stop", home.Log.Trim().Split('\n').Last());
            }
        }

        /// <summary>The program started with these SNs signed in, once its worker runs.</summary>
        private static Process Launch(Home home, params string[] sns)
        {
            home.SignIn(sns);
            Process app = home.Launch();
            // Returns once the log shows the worker has started.
            Wait.For(() => home.Log.Contains("Start"), "the worker");
            return app;
        }

        private static string Windows(string name)
        {
            Process p = Service.Start("xdotool", "search --name " + name);
            string ids = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // One window id per line, trimmed; empty when no window title matches the pattern.
            return ids.Trim();
        }
    }
}
