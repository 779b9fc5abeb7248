/*
 * Test harness: a home folder of its own for each test (the data folder an installer leaves and
 * the registry value that points at the service), the web-service stand-in from stubs/, the
 * built program started under Mono, and the IPC channel that other programs call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrameLix.APP.Tests
{
    static class Wait
    {
        /// <summary>
        /// Checks the condition before the deadline, so a condition that already holds passes at
        /// once. Otherwise it polls every 200 ms, and once the deadline has passed the assert fails
        /// the test, naming what was awaited.
        /// </summary>
        public static void For(Func<bool> condition, string what, int seconds = 40)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public static void ForPort(int port, string what)
        {
            // The port counts as ready once a TCP connect to loopback succeeds; a refused connect
            // throws SocketException and is polled again, while any other exception ends the wait.
            For(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, what);
        }

        /// <summary>Answers the next dialog of type T shown on this thread.</summary>
        public static void Answer<T>(Action<T> fill, DialogResult result) where T : Form
        {
            // A Windows Forms timer ticks on the thread whose message loop is running, and a modal
            // dialog's loop runs on the thread that showed it. So Answer has to be called on that
            // thread before the call that shows the dialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (form != null)
                {
                    // The timer stops on the first match, so each call answers only one dialog; a
                    // later dialog of the same type needs another Answer.
                    timer.Stop();
                    fill?.Invoke(form);
                    // Setting DialogResult on a modal form closes it, and ShowDialog returns this
                    // value after fill has set the fields.
                    form.DialogResult = result;
                }
            };
            timer.Start();
        }

        public static void Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            // Blocks until the tool ends and fails the test on any non-zero exit code.
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>The web-service stand-in from stubs/, serving the messages it is given.</summary>
    class Service : IDisposable
    {
        public readonly string DataFile = Path.GetTempFileName();
        public readonly int Port = FreePort();
        private readonly Process m_Process;

        public Service(params string[] messages)
        {
            // The data is written before the process starts, so the first request already finds
            // it.
            Serve(messages);
            string dll = Directory.GetFiles(Path.Combine(Home.Repo, "stubs", "InformatorService", "bin"), "InformatorService.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTime).First();
            m_Process = Start("dotnet", $"\"{dll}\" \"{DataFile}\" --urls http://127.0.0.1:{Port}");
            Wait.ForPort(Port, "the service");
        }

        public string Url => $"http://127.0.0.1:{Port}/Informator/DrameLix.asmx";

        public void Serve(params string[] messages)
        {
            File.WriteAllText(DataFile, "<Komunikaty>" + string.Concat(messages) + "</Komunikaty>");
        }

        public static string Message(string sn, string id, string validTo = "2099-12-31")
        {
            return $"<Komunikat><SN>{sn}</SN><Id>{id}</Id><Tytul>Tytuł {id}</Tytul><Lead>Wstęp {id}</Lead><TerminWaznosci>{validTo}</TerminWaznosci>" +
                $"<RodzajInformacji>Rodzaj {id}</RodzajInformacji><TerminPublikacji>2026-12-01</TerminPublikacji><KomunikatLink>informator.example/{id}</KomunikatLink></Komunikat>";
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The listener is closed before returning,
        /// so the port is only free at that moment.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process Start(string file, string args, Action<ProcessStartInfo> env = null)
        {
            // Standard output is redirected so callers can read it. BeginErrorReadLine drains
            // standard error in the background, so the child cannot stall on a full error pipe.
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            env?.Invoke(psi);
            Process p = Process.Start(psi);
            p.BeginErrorReadLine();
            return p;
        }

        public void Dispose()
        {
            if (!m_Process.HasExited)
            {
                m_Process.Kill();
            }
            m_Process.WaitForExit();
            File.Delete(DataFile);
        }
    }

    /// <summary>Debian's squid asking for basic sign-in, with informator.test standing for this machine.</summary>
    class Squid : IDisposable
    {
        public readonly int Port = Service.FreePort();
        private readonly Process m_Process;

        public Squid(string dir, string user, string password)
        {
            Directory.CreateDirectory(dir);
            // The -c flag creates the password file anew with this one user.
            Wait.Run("htpasswd", $"-bc {dir}/passwd {user} {password}");
            File.WriteAllText(Path.Combine(dir, "hosts"), "127.0.0.1 informator.test\n");
            // The ACL admits only requests that carry valid proxy credentials, so any other
            // request gets a 407. The hosts file sends informator.test to loopback, so a request
            // for that name reaches the local service through the proxy.
            File.WriteAllText(Path.Combine(dir, "squid.conf"), $"http_port 127.0.0.1:{Port}\nauth_param basic program /usr/lib/squid/basic_ncsa_auth {dir}/passwd\n" +
                $"acl signedin proxy_auth REQUIRED\nhttp_access allow signedin\nhttp_access deny all\nhosts_file {dir}/hosts\n" +
                "cache deny all\naccess_log none\ncache_log /dev/null\npid_filename none\n");
            // -N keeps squid in the foreground, so this handle is the server itself and Kill stops
            // it.
            m_Process = Service.Start("squid", $"-N -f {dir}/squid.conf");
            Wait.ForPort(Port, "squid");
        }

        public void Dispose()
        {
            m_Process.Kill();
            m_Process.WaitForExit();
        }
    }

    /// <summary>A home folder of its own: the data folder and the registry value for the service.</summary>
    class Home : IDisposable
    {
        /// <summary>
        /// The repository root is taken as four folders above the test binaries; stubs/ is looked
        /// up there.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Informator m_Informator;
        private readonly List<Process> m_Launched = new List<Process>();

        public Home(string serviceUrl = null)
        {
            Directory.CreateDirectory(Data);
            // Under Mono the CurrentUser registry is kept as folders under HOME/.mono/registry,
            // with a values.xml for each key. This writes the URL value; a null serviceUrl leaves
            // it empty.
            string key = Path.Combine(Root, ".mono", "registry", "CurrentUser", "software", "symfonia", "komunikator");
            Directory.CreateDirectory(key);
            System.IO.File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"URL\" type=\"string\">{serviceUrl}</value></values>");
        }

        /// <summary>
        /// Launch and Start both set XDG_DATA_HOME to Root/share, so the program's data folder
        /// lands here.
        /// </summary>
        public string Data => Path.Combine(Root, "share", "Sage", "Informator");

        public string File(string name) => Path.Combine(Data, name);

        public void SignIn(params string[] sns)
        {
            // Replaces the whole config file with one item per SN, so any stored next-fetch time
            // is dropped.
            System.IO.File.WriteAllText(File(Resource.configFile), "<config>" + string.Concat(sns.Select(sn => $"<item><SN>{sn}</SN></item>")) + "</config>");
        }

        public XmlDocument Load(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(File(name));
            return doc;
        }

        /// <summary>
        /// Ids come in document order, and the result is empty while the message file does not
        /// exist yet, so waits can poll before the first fetch.
        /// </summary>
        public string[] Ids => System.IO.File.Exists(File(Resource.xmlFile)) ? Load(Resource.xmlFile).SelectNodes("//Komunikat/Id").Cast<XmlNode>().Select(n => n.InnerText).ToArray() : new string[0];

        public string Config(string node) => Load(Resource.configFile).SelectSingleNode("//" + node).InnerText;

        public DateTime LastGet => DateTime.Parse(Config(Resource.lastGet));

        public string Log => string.Concat(Directory.GetFiles(Data, "*_KomunikatorLog.log").Select(f =>
        {
            // FileShare.ReadWrite lets the log be read while the running program still holds it
            // open for writing.
            using (StreamReader r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return r.ReadToEnd();
            }
        }));

        /// <summary>The built program, started under Mono as the README starts it; it ends with this home.</summary>
        public Process Launch()
        {
            Process p = Service.Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Komunikator.exe")}\"", psi =>
            {
                // HOME moves Mono's registry and XDG_DATA_HOME moves the data folder into this
                // home; MONO_IOMAP=all makes Mono ignore case differences in paths.
                psi.EnvironmentVariables["HOME"] = Root;
                psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "share");
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            });
            // Kept so that Dispose ends any copy that is still running.
            m_Launched.Add(p);
            return p;
        }

        /// <summary>Informator in this process, as Main makes it, with its data in this home.</summary>
        public Informator Start(string serviceUrl)
        {
            // Set before the constructor runs, just as Launch sets it for the child, so the
            // in-process copy uses this home's data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "share"));
            m_Informator = new Informator(null);
            Properties.Settings.Default.DrameLix_KomunikatorWS_Komunikator = serviceUrl;
            return m_Informator;
        }

        /// <summary>
        /// Lazy registers the client channel once for the whole test process, because registering a
        /// channel of the same name a second time throws.
        /// </summary>
        private static readonly Lazy<bool> s_Channel = new Lazy<bool>(() => { ChannelServices.RegisterChannel(new IpcClientChannel(), false); return true; });

        public static RemoteBrowser Remote()
        {
            Assert.True(s_Channel.Value);
            // The URI holds the user's domain and name, so it reaches the copy run by the current
            // user.
            return (RemoteBrowser)Activator.GetObject(typeof(RemoteBrowser), $"ipc://Sage.Komunikator.{Environment.UserDomainName}.{Environment.UserName}/RemoteBrowser");
        }

        public void Dispose()
        {
            if (m_Informator != null)
            {
                m_Informator.StopThreadProc();
                // The worker is stopped and awaited for up to 10 s before the folder it writes to
                // is deleted.
                WaitHandle.WaitAll(m_Informator.WaitEvent, 10000);
            }
            foreach (Process p in m_Launched.Where(p => !p.HasExited))
            {
                p.Kill();
                p.WaitForExit();
            }
            try
            {
                // Errors from deleting are swallowed, so a file still held open leaves the folder
                // behind instead of failing the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
