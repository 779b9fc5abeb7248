/*
 * Informator in the test process, as Main makes it: the rules that the jobs rest on (one copy of
 * each Id, the retry steps), the calls that no screen reaches (certificate check, Logout), and
 * the tray's jobs (blinking and the list window, snooze, proxy sign-in).
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrameLix.APP.Tests
{
    public class InformatorTests
    {
        private static object Field(Informator inf, string name)
        {
            // Reads a private instance field by reflection; a wrong name makes GetField return
            // null and GetValue throw.
            return typeof(Informator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(inf);
        }

        private static object Call(Informator inf, string name, params object[] args)
        {
            // The overload is picked by the arguments' runtime types, so no argument may be null.
            return typeof(Informator).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(inf, args);
        }

        [Fact]
        public void AnIdAlreadyStoredIsKeptOnceAndNewOnesAreAdded()
        {
            using (Service service = new Service(Service.Message("1001", "1"), Service.Message("1001", "2")))
            using (Home home = new Home())
            {
                // The stored file already holds Id 1 twice. The result shows the copies on disk
                // merged as well as the served Id 1 not added again.
                File.WriteAllText(home.File(Resource.xmlFile), "<Komunikaty><Komunikat><Id>1</Id></Komunikat><Komunikat><Id>1</Id></Komunikat></Komunikaty>");
                Informator inf = home.Start(service.Url);

                inf.Login("1001");

                Assert.Equal(new[] { "1", "2" }, home.Ids);
            }
        }

        [Fact]
        public void AFailedRefreshIsRetriedAfter15MinutesThenAnHourThenADay()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home())
            {
                Informator inf = home.Start(service.Url);
                inf.Login("1001");
                // The service is stopped after one good fetch, so every later _GetNews fails.
                service.Dispose();

                int tries = 0;
                // The fourth step repeats a day: after the third failure the delay stops growing.
                foreach (TimeSpan step in new[] { TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromDays(1), TimeSpan.FromDays(1) })
                {
                    Assert.False((bool)Call(inf, "_GetNews"));
                    // The try counter in the config goes up by one on each failure: 1, 2, 3, 4.
                    Assert.Equal(Convert.ToString(++tries), home.Config(Resource.xmlTryNode));
                    // LastGet holds the time of the next fetch, set to now plus the step; the
                    // one-minute window allows for the time the call takes.
                    Assert.InRange(home.LastGet, DateTime.Now.Add(step).AddMinutes(-1), DateTime.Now.Add(step));
                }
            }
        }

        [Fact]
        public void CertificateCheckAcceptsAValidChainAndThePinnedCertificateOnly()
        {
            using (Home home = new Home())
            {
                Informator inf = home.Start(null);
                Func<string, X509Certificate> cert = serial =>
                {
                    string file = Path.Combine(home.Root, serial + ".der");
                    // Each call has openssl make a self-signed DER certificate with the given
                    // serial, with its key beside it.
                    Wait.Run("openssl", $"req -x509 -newkey rsa:1024 -nodes -keyout {file}.key -subj /CN=srv -set_serial {serial} -outform DER -out {file}");
                    return new X509Certificate(file);
                };

                // With no policy errors the check passes even with no certificate at all.
                Assert.True(inf.CheckValidationResult(null, null, null, SslPolicyErrors.None));
                // 0x8EC5610536D090A04A3AF14CE777CFB4 read as a signed number, as the certificate carries it
                Assert.True(inf.CheckValidationResult(null, cert("-0x713A9EFAC92F6F5FB5C50EB31888304C"), null, SslPolicyErrors.RemoteCertificateChainErrors));
                // The same chain error with another serial is rejected, so only the pinned serial
                // gets past a bad chain.
                Assert.False(inf.CheckValidationResult(null, cert("1"), null, SslPolicyErrors.RemoteCertificateChainErrors));
            }
        }

        [Fact]
        public void TheWorkerStopsWhenTheLastSerialNumberLogsOut()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home())
            {
                Informator inf = home.Start(service.Url);
                inf.Login("1001");
                inf.Login("2002");

                inf.Logout("1001");
                // SN 2002 is still logged in, so the worker keeps running and the wait times out
                // after 2 s.
                Assert.False(WaitHandle.WaitAll(inf.WaitEvent, 2000));

                inf.Logout("2002");
                Assert.True(WaitHandle.WaitAll(inf.WaitEvent, 10000));
                Assert.Equal(ThreadState.Stopped, inf.State);
            }
        }

        [Fact]
        public void NewMessagesBlinkUntilTheListWindowOpensAndOnlyOneOpensAtATime()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home())
            {
                Informator inf = home.Start(service.Url);
                NotifyIcon ni = (NotifyIcon)Field(inf, "m_Ni");
                inf.Login("1001");

                Func<int> alpha = () => { lock (ni) { return ni.Icon.ToBitmap().GetPixel(8, 8).A; } };
                // Thirty samples 100 ms apart span three seconds. Exactly two distinct alpha
                // values show that the icon alternates between two images.
                int[] seen = Enumerable.Range(0, 30).Select(i => { Thread.Sleep(100); return alpha(); }).Distinct().ToArray();
                Assert.Equal(2, seen.Length);

                MouseEventArgs leftClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
                Call(inf, "Ni_MouseClick", ni, leftClick);
                Form browser = (Form)Field(inf, "m_Browser");
                Assert.True(inf.IsBrowser);
                // Opening the list stops the blink timer, and a second later the icon stays fully
                // opaque.
                Assert.False(((System.Timers.Timer)Field(inf, "m_Timer")).Enabled);
                Thread.Sleep(1000);
                Assert.Equal(255, alpha());

                Call(inf, "Ni_MouseClick", ni, leftClick);
                // A click while the window is open reuses it instead of opening a second one.
                Assert.Same(browser, Field(inf, "m_Browser"));

                browser.Close();
                // Closing the window clears IsBrowser, so the next click opens a new one.
                Assert.False(inf.IsBrowser);
                Call(inf, "Ni_MouseClick", ni, leftClick);
                Assert.True(inf.IsBrowser);
                ((Form)Field(inf, "m_Browser")).Close();
            }
        }

        [Fact]
        public void SnoozeMenuItemsSetTheSnoozeTime()
        {
            using (Home home = new Home())
            {
                Informator inf = home.Start(null);
                NotifyIcon ni = (NotifyIcon)Field(inf, "m_Ni");
                // The blink flag is set by hand, with nothing fetched, before the right click
                // builds the context menu.
                typeof(Informator).GetField("m_Blink", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(inf, new LockBool(true));
                Call(inf, "Ni_MouseClick", ni, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                // Items are matched by the end of their text with the & accelerator marks removed;
                // Single fails if none or more than one match.
                Func<string, MenuItem> item = text => ni.ContextMenu.MenuItems.Cast<MenuItem>().Single(mi => mi.Text.Replace("&", "").EndsWith(text));
                Func<DateTime> snooze = () => (DateTime)Field(inf, "m_przypomnij");

                foreach (int minutes in new[] { 5, 10, 15 })
                {
                    item(" " + minutes + " min").PerformClick();
                    // Each item sets the snooze to now plus its minutes; the one-minute window
                    // allows for the time taken.
                    Assert.InRange(snooze(), DateTime.Now.AddMinutes(minutes - 1), DateTime.Now.AddMinutes(minutes));
                }

                DateTime before = snooze();
                // Answer has to come before PerformClick, because the click shows the dialog
                // modally on this thread.
                Wait.Answer<FormOdlozDo>(null, DialogResult.Cancel);
                item("...").PerformClick();
                Assert.Equal(before, snooze());

                DateTime picked = DateTime.MinValue;
                Wait.Answer<FormOdlozDo>(f => picked = f.DateTimeValue, DialogResult.OK);
                item("...").PerformClick();
                // The picker's default of one hour ahead differs from the 15-minute snooze set
                // last, so the assert proves the picked value was used.
                Assert.NotEqual(before, picked);
                Assert.Equal(picked, snooze());
            }
        }

        [Fact]
        public void ProxySignInRetriesWithTheTypedCredentialsAndCancelGivesUp()
        {
            using (Service service = new Service(Service.Message("1001", "1")))
            using (Home home = new Home())
            using (Squid squid = new Squid(Path.Combine(home.Root, "squid"), "jan", "tajne"))
            {
                IWebProxy system = WebRequest.DefaultWebProxy;
                // The process-wide default proxy is pointed at squid and restored in finally, so
                // other tests do not go through it.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", squid.Port);
                try
                {
                    Informator inf = home.Start(service.Url.Replace("127.0.0.1", "informator.test"));

                    // With Cancel the sign-in gives up and Login throws the proxy's 407 as a
                    // WebException.
                    Wait.Answer<NetAuthenticateForm>(null, DialogResult.Cancel);
                    WebException e = Assert.Throws<WebException>(() => inf.Login("1001"));
                    Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, ((HttpWebResponse)e.Response).StatusCode);

                    string shown = null;
                    Wait.Answer<NetAuthenticateForm>(f =>
                    {
                        shown = f.labelLaczenie.Text;
                        // The text boxes are taken in the order _AddField added them: user, then
                        // password. The domain is left empty.
                        TextBox[] fields = f.Controls.OfType<TextBox>().ToArray();
                        fields[0].Text = "jan";
                        fields[1].Text = "tajne";
                    }, DialogResult.OK);
                    inf.Login("1001");

                    Assert.Equal(service.Url.Replace("127.0.0.1", "informator.test"), shown);
                    Assert.Equal(new[] { "1" }, home.Ids);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = system;
                }
            }
        }
    }
}
