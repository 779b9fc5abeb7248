/*
 * Runs a tray notifier that downloads messages from a SOAP web service for each logged-in serial
 * number and merges them into a local XML file. The tray icon blinks, with balloon tips, while new
 * messages are waiting, and a browser form shows that file. The constructor starts
 * _CheckLoginWork, which reads serial numbers from a shared config XML under a named mutex and
 * passes each to Login. Login fetches at once for a new serial and starts _ThreadWork, which polls
 * for news whenever the stored next-fetch time has passed. Threads share m_DoWork, m_Blink,
 * m_saKomunikaty, the snooze time and m_lastGet, and they register ManualResetEvents so a caller
 * can wait for them after StopThreadProc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using System.Threading;
using System.Xml;
using System.Timers;
using System.Windows.Forms;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using System.Data;

using DrameLix.APP.KomunikatorWS;

namespace DrameLix.APP
{
    class Informator
    {
        /// <summary>
        /// Used both as the named-mutex wait timeout and as the short loop sleep, in milliseconds
        /// (100).
        /// </summary>
        private const int MutexTimeOut = 100;

        /// <summary>
        /// Serial numbers currently logged in, without duplicates. The list also serves as the lock
        /// that serialises Login, Logout and the all-serials fetch.
        /// </summary>
        private List<String> m_SNLogin;

        private FormBrowser m_Browser = null;
        private NotifyIcon m_Ni = null;

        /// <summary>
        /// Every worker loop tests this flag, so clearing it in StopThreadProc ends all of them
        /// after their current iteration.
        /// </summary>
        private LockBool m_DoWork = true;
        private Thread m_Thread = null;
        /// <summary>
        /// True while a new-message alert is active. It keeps _NotifyIcon looping, suspends
        /// _CheckAktywneKomunikaty and adds the snooze items to the tray menu.
        /// </summary>
        private LockBool m_Blink = false;
        /// <summary>
        /// A request for the worker thread to open the browser. _ThreadWork consumes it and clears
        /// it.
        /// </summary>
        private LockBool m_doBrowser = false;
        /// <summary>
        /// True when the news file holds at least one message whose validity date has not passed,
        /// or when a fetch just added messages.
        /// </summary>
        private LockBool m_saKomunikaty = false;

        private object m_BrowserLock = new object();

        private object m_przypomnijLock = new object();
        /// <summary>
        /// Snooze deadline for the blinking alert. DateTime.MinValue means no snooze is pending.
        /// </summary>
        private DateTime m_przypomnij = DateTime.MinValue;

        /// <summary>
        /// Earliest time of the next web service fetch. It is mirrored in the config file under the
        /// lastGet element so other instances sharing the mutex see it.
        /// </summary>
        private DateTime m_lastGet = DateTime.MinValue;
        /// <summary>
        /// Drives the blinking. Its interval comes from settings, and it stays disabled until
        /// _ShowIcon or _NotifyIcon enables it.
        /// </summary>
        private System.Timers.Timer m_Timer = new System.Timers.Timer(DrameLix.APP.Properties.Settings.Default.Interwal);
        
        private StreamWriter m_log = null;

        /// <summary>
        /// One event per worker thread, set when that thread exits. WaitEvent exposes them to
        /// callers.
        /// </summary>
        private List<ManualResetEvent> m_WaitEvent;
        /// <summary>
        /// Builds the tray icon hidden and starts the config-polling thread. Exceptions are only
        /// logged, so a caller can receive a partly initialised instance.
        /// </summary>
        public Informator(StreamWriter log)
        {
            try
            {
                m_WaitEvent = new List<ManualResetEvent>();

                m_log = log;

                // The callback is process-wide through ServicePointManager, so it applies to every
                // HTTPS request in the process, not only the message service.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);

                // Stores the resolved service address, which may come from the registry, in the
                // setting that carries the web service address before any client is created.
                Properties.Settings.Default.DrameLix_KomunikatorWS_Komunikator = WS_Komunikator;

                m_SNLogin = new List<string>();

                m_Ni = new NotifyIcon();
                m_Ni.BalloonTipIcon = ToolTipIcon.Info;

                m_Ni.Text = Resource.ToolTip;
                m_Ni.BalloonTipText = Resource.BalloonTipText;
                m_Ni.BalloonTipTitle = Resource.BalloonTipTitle;

                m_Ni.MouseClick += new MouseEventHandler(Ni_MouseClick);
                m_Ni.BalloonTipClicked += new EventHandler(m_Ni_BalloonTipClicked);

                m_Ni.Visible = false;
                // Mono makes the tray window only once an icon is set, on the thread that shows it
                m_Ni.Icon = Resource.letters;

                m_przypomnij = DateTime.MinValue;

                // An STA apartment is set because this thread pumps Windows Forms messages with
                // Application.DoEvents and can end up showing dialogs through Login.
                Thread thr = new Thread(_CheckLoginWork);
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
   

                // The handler is attached now, but the timer does not fire until blinking enables
                // it.
                m_Timer.Elapsed += new ElapsedEventHandler(m_Timer_Elapsed);
            }
            catch (Exception ex)
            {
                _WriteToLog("Exception  - {0}", ex.Message);
                _WriteToLog("StackTrace  - {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Resolves the service address: a built-in default, replaced by the per-user registry
        /// value when the key exists. Registry errors are logged, and the default is kept.
        /// </summary>
        string WS_Komunikator
        {
            get
            {
                string strWS = @"https://informator.example/Informator/DrameLix.asmx";

                try
                {
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Symfonia\Komunikator", false);
                    if (key != null)
                    {
                        // GetValue falls back to the current default when the key exists but has
                        // no URL value.
                        strWS = Convert.ToString(key.GetValue(@"URL", strWS));
                    }
                }

                catch (Exception ex)
                {
                    _WriteToLog("Exception  - {0}", ex.Message);
                    _WriteToLog("StackTrace  - {0}", ex.StackTrace);
                }

                return strWS;
            }
        }

        /// <summary>
        /// Returns a snapshot copy, taken under the list lock, so a caller can pass it to
        /// WaitHandle.WaitAll while threads keep adding or removing events.
        /// </summary>
        public WaitHandle[] WaitEvent
        {
            get { lock (m_WaitEvent) { return m_WaitEvent.ToArray(); } }
        }

        public bool IsBrowser
        {
            get
            {
                lock (m_BrowserLock)
                {
                    return m_Browser != null;
                }
            }
        }

        /// <summary>
        /// Another component sets this to ask the worker thread to open the browser. The request is
        /// acted on only on the next _ThreadWork pass that is not suspended.
        /// </summary>
        public bool DoBrowser
        {
            get
            {
                lock (m_doBrowser)
                {
                    return m_doBrowser;
                }
            }

            set
            {
                lock (m_doBrowser)
                {
                    m_doBrowser = value;
                }
            }
        }

        public bool IsThread
        {
            get
            {
                return m_Thread != null;
            }
        }

        /// <summary>
        /// Reports Aborted when no worker thread was ever started, so a caller sees "never started"
        /// the same way as "ended".
        /// </summary>
        public System.Threading.ThreadState State
        {
            get
            {
                if (m_Thread == null)
                {
                    return System.Threading.ThreadState.Aborted;
                }
                else
                {
                    return m_Thread.ThreadState;
                }
            }
        }

        /// <summary>
        /// Clears the active-message flag before _ShowIcon(false), so the icon is hidden rather
        /// than left steady. It then signals every loop to stop. It does not wait; callers use
        /// WaitEvent for that.
        /// </summary>
        public void StopThreadProc()
        {
            m_saKomunikaty = false;
            _ShowIcon(false);

            m_DoWork = false;
        }

        /// <summary>
        /// For a serial not seen before, the fetch runs first and blinks the icon if it brought new
        /// messages, and only then is the serial recorded. A serial already known only makes sure
        /// the worker thread exists.
        /// </summary>
        public void Login(String strSN)
        {
            lock (m_SNLogin)
            {
                try
                {
                    // If _GetNews throws, for example after a cancelled proxy login, the serial is
                    // not added, so the next config scan tries it again.
                    if (m_SNLogin.Contains(strSN) == false)
                    {
                        if (_GetNews(strSN))
                        {
                            _ShowIcon(true);
                        }

                        m_SNLogin.Add(strSN);
                    }

                    if (m_SNLogin.Count > 0)
                    {
                        // The worker thread is created once per instance. Later logins reuse it.
                        if (m_Thread == null)
                        {
                            m_Thread = new Thread(_ThreadWork);
                            m_Thread.SetApartmentState(ApartmentState.STA);
                            m_Thread.Start();
                        }
                    }
                }

                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Removing the last serial stops every loop, including the config-polling thread, so no
        /// further logins are picked up afterwards.
        /// </summary>
        public void Logout(String strSN)
        {
            lock (m_SNLogin)
            {
                try
                {
                    if (m_SNLogin.Contains(strSN) == true)
                    {
                        m_SNLogin.Remove(strSN);
                    }

                    if (m_SNLogin.Count <= 0)
                    {
                        StopThreadProc();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Does nothing when no log writer was given. Each line is flushed at once, so entries
        /// survive an abrupt exit, and the writer itself is the lock shared by all threads.
        /// </summary>
        private void _WriteToLog(String strFormat, params Object[] p)
        {
            if (m_log == null)
            {
                return;
            }

            lock (m_log)
            {
                m_log.WriteLine(String.Format(strFormat, p));
                m_log.Flush();
            }
        }

        /// <summary>
        /// Main worker loop. While the browser is closed or no active messages are pending, it
        /// serves browser requests and checks for news about once a second. Otherwise it just pumps
        /// messages every 100 ms.
        /// </summary>
        private void _ThreadWork()
        {
            ManualResetEvent ResetEvent = new ManualResetEvent(false);
            lock (m_WaitEvent)
            {
                m_WaitEvent.Add(ResetEvent);
            }
            try
            {
                _WriteToLog("Start  - {0}", DateTime.Now.ToShortTimeString());

                while (m_DoWork)
                {
                    try
                    {
                        // A browser form opened from this loop belongs to this thread, so these
                        // DoEvents calls and the short sleeps keep it responsive.
                        Application.DoEvents();

                        if (IsBrowser == false || m_saKomunikaty == false)
                        {
                            if (m_doBrowser == true)
                            {
                                _ShowBrowser();
                                m_doBrowser = false;
                            }

                            _DoCheckNews();

                            Thread.Sleep(1000);
                        }
                        else
                        {
                            Thread.Sleep(MutexTimeOut);
                        }
                    }
                    catch (Exception ex)
                    {
                        _WriteToLog("Exception  - {0}", ex.Message);
                        _WriteToLog("StackTrace  - {0}", ex.StackTrace);
                    }
                }
            }
            finally
            {
                _WriteToLog("Stop  - {0}", DateTime.Now.ToShortTimeString());
                // Signals waiters that this thread has ended. The event stays in m_WaitEvent.
                ResetEvent.Set();
             }
        }

        public static String FilePath(Environment.SpecialFolder sf)
        {
            String strFilePath = Environment.GetFolderPath(sf);

            strFilePath += @"\Sage\Informator\";

            
            if (Directory.Exists(strFilePath) == false)
            {
                String strFilePathSage = Environment.GetFolderPath(sf);

                strFilePathSage += @"\Sage\";

                Directory.CreateDirectory(strFilePathSage);
                DirectoryInfo dInfoSH = new DirectoryInfo(strFilePathSage);

                DirectorySecurity dSecuritySH = dInfoSH.GetAccessControl();
                dSecuritySH.AddAccessRule(new FileSystemAccessRule(String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName), FileSystemRights.FullControl, AccessControlType.Allow));
                dInfoSH.SetAccessControl(dSecuritySH);


                Directory.CreateDirectory(strFilePath);
                DirectoryInfo dInfo = new DirectoryInfo(strFilePath);

                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(String.Format("{0}\\{1}", Environment.UserDomainName, Environment.UserName), FileSystemRights.FullControl, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            return strFilePath;
        }

        /// <summary>
        /// Copies the XSL stylesheet and CSS from the program folder into the data folder when they
        /// are missing, so the XML opened in the browser can be rendered. The GIF images are copied
        /// only together with the XSL. A failing GIF copy, such as an existing file, is logged and
        /// skipped.
        /// </summary>
        private void _CheckFile()
        {
            if (File.Exists(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.xslFile) == false)
            {
                File.Copy(Path.Combine(System.Windows.Forms.Application.StartupPath, Resource.xslFile), FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.xslFile);

                String[] gifList = Directory.GetFiles(System.Windows.Forms.Application.StartupPath, @"*.gif");

                foreach (String g in gifList)
                {
                    try
                    {
                        File.Copy(g, FilePath(Environment.SpecialFolder.LocalApplicationData) + Path.GetFileName(g));
                    }
                    catch (Exception ex)
                    {
                        _WriteToLog("Exception - {0} \n {1}", ex.Message, ex.StackTrace);
                    }
                }
            }
            if (File.Exists(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.cssFile) == false)
            {
                File.Copy(Path.Combine(System.Windows.Forms.Application.StartupPath, Resource.cssFile), FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.cssFile);
            }
        }

        /// <summary>
        /// Config-polling loop, run once per instance. It works only when the wall-clock second is
        /// a multiple of 10 and the named mutex is obtained within 100 ms, so several processes
        /// take turns on the shared files.
        /// </summary>
        private void _CheckLoginWork()
        {

            using (Mutex mutex = new Mutex(false, Resource.MutexName))
            {
                ManualResetEvent ResetEvent = new ManualResetEvent(false);
                lock (m_WaitEvent)
                {
                    m_WaitEvent.Add(ResetEvent);
                }
                
                try
                {
                    while (m_DoWork)
                    {
                        Application.DoEvents();
                        try
                        {
                            // With 1 s sleeps, the condition holds about once every ten seconds.
                            // With 100 ms sleeps, several passes can fall in the same second, for
                            // example at hh:mm:10.05 and hh:mm:10.15, and each of them does the
                            // work.
                            if ((DateTime.Now.Second % 10 == 0) && mutex.WaitOne(MutexTimeOut) == true)
                            {
                                try
                                {
                                    // The config helpers open the same named mutex again on this
                                    // thread. A mutex already owned by the calling thread can be
                                    // waited on again, so these nested calls succeed here.
                                    _IsTime(true);
                                    _CheckFile();

                                    // Refreshes the active-message flag from the news file before
                                    // any logins, so it reflects validity dates as of now.
                                    _CheckAktywneKomunikaty();

                                    XmlDocument doc = new XmlDocument();
                                    XmlNodeList komunikatList = null;

                                    if (File.Exists(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.configFile) == true)
                                    {
                                        doc.Load(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.configFile);

                                        // Every item element in the config file may carry a
                                        // serial-number child, whose text is passed to Login.
                                        // Login ignores repeats apart from making sure the worker
                                        // thread exists.
                                        komunikatList = doc.SelectNodes(String.Format("//{0}", Resource.xmlItem));

                                        foreach (XmlNode knode in komunikatList)
                                        {
                                            XmlNode SNNode = knode.SelectSingleNode(String.Format("./{0}", Resource.SN));
                                            if (SNNode != null)
                                            {
                                                Login(SNNode.LastChild.Value);
                                            }
                                        }
                                    }
                                }

                                finally
                                {
                                    mutex.ReleaseMutex();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _WriteToLog("Exception - {0} \n {1}", ex.Message, ex.StackTrace);
                        }

                        // While active messages exist, the loop spins every 100 ms instead of
                        // every second.
                        if (m_saKomunikaty == true)
                        {
                            Thread.Sleep(MutexTimeOut);
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
                finally
                {
                    ResetEvent.Set();
                }
            }
        }
        
        /// <summary>
        /// Sets m_saKomunikaty from the news file: true as soon as one validity date is
        /// today-or-later relative to now, and then the steady icon is shown. With no such date, or
        /// no file, the icon is hidden. It skips everything while an alert is blinking, so it does
        /// not override the blink.
        /// </summary>
        void _CheckAktywneKomunikaty()
        {
            if (m_Blink)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();

            String strFileName = FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.xmlFile;

            m_saKomunikaty = false;

            if (File.Exists(strFileName) == true)
            {
                doc.Load(strFileName);

                XmlNodeList aktywneList = doc.SelectNodes(String.Format("//{0}", Resource.xmlWazneDoNode));

                foreach (XmlNode anode in aktywneList)
                {
                    // Elements with no text, which are written when the validity date did not
                    // parse, count as inactive.
                    if (anode.LastChild == null)
                    {
                        continue;
                    }

                    // Dates are written with the short "d" format and read back with the current
                    // culture, so writing and reading must use the same culture. A date-only value
                    // reads back as midnight, so a message dated day D stops counting as active
                    // once D begins.
                    DateTime dt = Convert.ToDateTime(anode.LastChild.Value);
                    if (dt >= DateTime.Now)
                    {
                        m_saKomunikaty = true;

                        lock (m_Ni)
                        {
                            m_Ni.Icon = Resource.letters;
                            m_Ni.Visible = m_saKomunikaty;
                        }

                        break;
                    }
                }
            }

            if (m_saKomunikaty == false)
            {
                lock (m_Ni)
                {
                    m_Ni.Visible = false;
                }
            }
        }

        /// <summary>
        /// Starts or stops the alert. Starting makes the icon visible, enables the blink timer and
        /// launches a _NotifyIcon thread for the balloon and snooze handling. Stopping restores the
        /// normal icon, which stays visible only if active messages remain.
        /// </summary>
        private void _ShowIcon(bool bShow) 
        {
            lock (m_Ni)
            {
                m_Blink = bShow;

                lock (m_Timer)
                {
                    m_Timer.Enabled = bShow;
                }

                if (bShow)
                {
                    m_Ni.Visible = bShow;
   
                    Thread thr = new Thread(_NotifyIcon);
                    thr.Start();
                }
                else
                {
                    m_Ni.Icon = Resource.letters;
                    m_Ni.Visible = m_saKomunikaty;

                    Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// Opens at most one browser form on the news XML. Opening it ends any blinking alert. The
        /// form's FormClosed handler clears m_Browser, which allows the next open.
        /// </summary>
        private void _ShowBrowser()
        {
            if (IsBrowser == true)
            {
                return;
            }

            _ShowIcon(false);

            lock (m_BrowserLock)
            {
                m_Browser = new FormBrowser(this);
                m_Browser.FormClosed += new FormClosedEventHandler(m_Browser_FormClosed);

                StringBuilder sbWeb = new StringBuilder(FilePath(Environment.SpecialFolder.LocalApplicationData));
                sbWeb.Append(Resource.xmlFile);

                // The browser loads the XML file directly. Its xml-stylesheet instruction points
                // at the XSLT that _CheckFile copied next to it.
                m_Browser.webBrowser.Url = new Uri(sbWeb.ToString());

                m_Browser.Show();
            }
        }

        /// <summary>
        /// A right click rebuilds the tray context menu each time, adding the snooze entries only
        /// while an alert is blinking. Any other button opens the browser.
        /// </summary>
        private void Ni_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                ContextMenu notifyMenu = new ContextMenu();
                MenuItem mi;

                // Menu order matters: mn_ClickOdloz identifies the snooze choice by item index.
                // Here that is 0 for this item, 1 for the separator, then 2 to 5 for the snooze
                // items.
                mi = new MenuItem(@"&Pokaż listę");
                mi.Click += new EventHandler(mn_ClickShowList);
                notifyMenu.MenuItems.Add(mi);

                notifyMenu.MenuItems.Add(new MenuItem("-"));

                if (m_Blink)
                {
                    mi = new MenuItem(@"&Odłóż na...");
                    mi.Click += new EventHandler(mn_ClickOdloz);
                    notifyMenu.MenuItems.Add(mi);

                    mi = new MenuItem(@"Odłóż na  &5 min");
                    mi.Click += new EventHandler(mn_ClickOdloz);
                    notifyMenu.MenuItems.Add(mi);

                    mi = new MenuItem(@"Odłóż na 1&0 min");
                    mi.Click += new EventHandler(mn_ClickOdloz);
                    notifyMenu.MenuItems.Add(mi);

                    mi = new MenuItem(@"Odłóż na &15 min");
                    mi.Click += new EventHandler(mn_ClickOdloz);
                    notifyMenu.MenuItems.Add(mi);

                    notifyMenu.MenuItems.Add(new MenuItem("-"));

                }

                mi = new MenuItem(@"&Zamknij");
                mi.Click += new EventHandler(mn_Exit);
                notifyMenu.MenuItems.Add(mi);

                lock (m_Ni)
                {
                    m_Ni.ContextMenu = notifyMenu;
                }
            }
            else
            {
                _ShowBrowser();
            }
        }

        private void m_Ni_BalloonTipClicked(object sender, EventArgs e)
        {
            _ShowBrowser();
        }

        private void mn_Exit(object sender, EventArgs e)
        {
            StopThreadProc();
            Application.Exit();
        }

        private void mn_ClickShowList(object sender, EventArgs e)
        {
            _ShowBrowser();
        }

        /// <summary>
        /// Sets the snooze deadline from the clicked item's position. Index 2 asks for a time in a
        /// dialog, and indexes 3, 4 and 5 add 5, 10 and 15 minutes to now. _NotifyIcon polls
        /// m_przypomnij and acts on it.
        /// </summary>
        private void mn_ClickOdloz(object sender, EventArgs e)
        {
            MenuItem mn = sender as MenuItem;

            if (mn != null)
            {
                switch (mn.Index)
                {
                    case 0: break;
                    case 1: break;
                    case 2:
                        {
                            FormOdlozDo odlozDoForm = new FormOdlozDo();
                            // A cancelled dialog leaves any earlier snooze deadline unchanged.
                            if (odlozDoForm.ShowDialog() == DialogResult.OK)
                            {
                                lock (m_przypomnijLock)
                                {
                                    m_przypomnij = odlozDoForm.DateTimeValue;
                                }
                            }
                            break;
                        }
                    case 3:
                        {
                            lock (m_przypomnijLock)
                            {
                                m_przypomnij = DateTime.Now.AddMinutes(5);
                            }
                            break;
                        }
                    case 4:
                        {
                            lock (m_przypomnijLock)
                            {
                                m_przypomnij = DateTime.Now.AddMinutes(10);
                            }
                            break;
                        }
                    case 5:
                        {
                            lock (m_przypomnijLock)
                            {
                                m_przypomnij = DateTime.Now.AddMinutes(15);
                            }
                            break;
                        }
                }
            }
        }

        void m_Browser_FormClosed(object sender, FormClosedEventArgs e)
        {
            lock (m_BrowserLock)
            {
                m_Browser = null;
            }
        }

        /// <summary>
        /// Fills a message element from a service row. In create mode it appends child elements in
        /// a fixed order: id, title, lead, validity, kind, published and link. In update mode it
        /// rewrites existing children through a map from element name to column name.
        /// </summary>
        private void _RowToXml(DataRow r, XmlNode komunikat, bool bUpdate)
        {
            if (bUpdate == true)
            {
                Dictionary<String, String> dictNode = new Dictionary<string, string>();
                dictNode[Resource.xmlTytul] = @"Tytul";
                dictNode[Resource.xmlWprowadzenie] = @"Lead";
                dictNode[Resource.xmlWazneDoNode] = @"TerminWaznosci";
                dictNode[Resource.xmlRodzaj] = @"RodzajInformacji";
                dictNode[Resource.xmlOpublikowane] = @"TerminPublikacji";
                dictNode[Resource.xmlUrl] = @"KomunikatLink";

                foreach (XmlNode node in komunikat.ChildNodes)
                {
                    if (dictNode.ContainsKey(node.Name))
                    {
                        DateTime dtVal = DateTime.Now;

                        // Any mapped value that parses as a date, even a title, is rewritten in
                        // short date form. Everything else is stored as raw text.
                        if (DateTime.TryParse(Convert.ToString(r[dictNode[node.Name]]), out dtVal))
                        {
                            node.InnerText = dtVal.ToString("d");
                        }
                        else
                        {
                            node.InnerText = Convert.ToString(r[dictNode[node.Name]]);
                        }
                    }
                    if (Resource.xmlUrl == node.Name)
                    {
                        node.LastChild.Value = node.LastChild.Value.Insert(0, @"http://");
                    }
                }
            }

            else
            {
                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlId));
                komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(Convert.ToString(r["Id"])));

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlTytul));
                komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(Convert.ToString(r["Tytul"])));

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlWprowadzenie));
                komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(Convert.ToString(r["Lead"])));

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlWazneDoNode));
                DateTime dtWaznosc = DateTime.Now;
                // When the validity date does not parse, the element is left without text.
                // _CheckAktywneKomunikaty then treats it as inactive, and _CompactNews removes the
                // message.
                if (DateTime.TryParse(Convert.ToString(r["TerminWaznosci"]), out dtWaznosc))
                {
                    komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(dtWaznosc.ToString("d")));
                }

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlRodzaj));
                komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(Convert.ToString(r["RodzajInformacji"])));

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlOpublikowane));
                if (DateTime.TryParse(Convert.ToString(r["TerminPublikacji"]), out dtWaznosc))
                {
                    komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(dtWaznosc.ToString("d")));
                }

                komunikat.AppendChild(komunikat.OwnerDocument.CreateElement(Resource.xmlUrl));
                komunikat.LastChild.AppendChild(komunikat.OwnerDocument.CreateTextNode(@"http://" + Convert.ToString(r["KomunikatLink"])));
            }
        }

        /// <summary>
        /// Fetches messages for one serial and appends the ones whose Id is not yet in the news
        /// file. It returns true only if at least one was added, for example when rows 7 and 9
        /// arrive and the file already holds 7, only 9 is appended. Existing messages are not
        /// changed.
        /// </summary>
        private bool _GetNews(string strSN)
        {
            DrameLix.APP.KomunikatorWS.Informator ws = new DrameLix.APP.KomunikatorWS.Informator();
            ws.Proxy = WebRequest.DefaultWebProxy;

            DataTable komunikatyDt = null;

            // The next fetch is pushed a day ahead before calling the service. If the call fails,
            // the caller's backoff overwrites this value.
            m_lastGet = DateTime.Now.AddDays(1);
            SetConfigData(Resource.lastGet, m_lastGet.ToString());

            do
            {
                try
                {
                    komunikatyDt = ws.Komunikaty(strSN);
                }
                catch (WebException e)
                {
                    // On an HTTP 407 from a proxy, the user is asked for credentials, which are
                    // applied to the proxy and the client before the loop retries. Cancelling, or
                    // any other web error, rethrows to the caller.
                    if ((e.Response != null) && (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired))
                    {
                        NetAuthenticateForm naf = new NetAuthenticateForm();
                        naf.labelLaczenie.Text = e.Response.ResponseUri.AbsoluteUri;

                        if (naf.ShowDialog() == DialogResult.OK)
                        {
                            CredentialCache pc = null;
                            ws.Proxy.Credentials = naf.GetCredentialsAll(ref pc);
                            ws.Credentials = pc;
                            ws.UseDefaultCredentials = false;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            while (komunikatyDt == null);

            XmlDocument doc = new XmlDocument();

            String strFileName = FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.xmlFile;

            bool bKomExist = false;
            if (File.Exists(strFileName) == true)
            {
                doc.Load(strFileName);
            }
            else
            {
                // A new file starts with an xml-stylesheet instruction and the root element, so
                // the browser renders it with the XSLT.
                doc.AppendChild(doc.CreateProcessingInstruction(@"xml-stylesheet", @"type=""text/xsl"" href=""XSLKomunikaty.xslt"""));
                doc.AppendChild(doc.CreateNode(XmlNodeType.Element, Resource.xmlDokumentNode, ""));
            }

            foreach (DataRow r in komunikatyDt.Rows)
            {
                // The XPath selects message elements whose id child equals the row's Id, as in
                // //item[id = "7"] with the resource names substituted.
                XmlNodeList komunikatList = doc.SelectNodes(String.Format("//{0}[{1} = \"{2}\"]", Resource.xmlKomunikatNode, Resource.xmlId, r["Id"]));

                // Duplicates of an Id are removed from the root, keeping the first, and the file
                // is saved at once.
                if (komunikatList.Count > 1)
                {
                    for (int i = 1; i < komunikatList.Count; i++)
                    {
                        doc.DocumentElement.RemoveChild(komunikatList[i]);
                    }

                    doc.Save(strFileName);
                }

                XmlNode komunikatNode = ((komunikatList.Count == 0) ? null : komunikatList[0]);

                if (komunikatNode == null)
                {
                    doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, Resource.xmlKomunikatNode, ""));
                    _RowToXml(r, doc.DocumentElement.LastChild, false);
                    bKomExist = true;
                }
            }


            
            if (bKomExist == true)
            {
                // Setting the active flag here lets the caller's _ShowIcon(true) leave the icon
                // visible after the alert ends.
                m_saKomunikaty = true;

                doc.Save(strFileName);
            }

            return bKomExist;
        }

        /// <summary>
        /// Removes messages whose validity element is empty or whose date has passed, and saves
        /// only if something was removed. If the news file is missing, an empty one with the
        /// stylesheet instruction is created.
        /// </summary>
        private void _CompactNews()
        {
            XmlDocument doc = new XmlDocument();

            string strFileName = FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.xmlFile;

            if (File.Exists(strFileName) == true)
            {
                doc.Load(strFileName);

                XmlNodeList aktywneList = doc.SelectNodes(String.Format("//{0}", Resource.xmlWazneDoNode));
                bool bSave = false;

                // The node list is copied first, so removing message elements does not disturb the
                // enumeration.
                foreach (XmlNode anode in aktywneList.Cast<XmlNode>().ToList())
                {
                    if (anode.LastChild == null)
                    {
                        doc.DocumentElement.RemoveChild(anode.ParentNode);
                        bSave = true;
                    }
                    else
                    {
                        DateTime dt = Convert.ToDateTime(anode.LastChild.Value);
                        if (dt < DateTime.Now)
                        {
                            doc.DocumentElement.RemoveChild(anode.ParentNode);
                            bSave = true;
                        }
                    }
                }

                if (bSave)
                {
                    doc.Save(strFileName);
                }
            }
            else
            {
                doc.AppendChild(doc.CreateProcessingInstruction(@"xml-stylesheet", @"type=""text/xsl"" href=""XSLKomunikaty.xslt"""));
                doc.AppendChild(doc.CreateNode(XmlNodeType.Element, Resource.xmlDokumentNode, ""));
                
                doc.Save(strFileName);
            }
        }

        /// <summary>
        /// Fetches for all logged-in serials after removing expired messages. A full success resets
        /// the stored retry counter to 0 and returns true only if something new arrived. A failure
        /// schedules a retry and returns false.
        /// </summary>
        private bool _GetNews()
        {
            m_lastGet = DateTime.Now.AddDays(1);
            SetConfigData(Resource.lastGet, m_lastGet.ToString());

            lock (m_SNLogin)
            {
                try
                {
                    _CompactNews();

                    bool bNew = false;

                    foreach (string strSN in m_SNLogin)
                    {
                        if (_GetNews(strSN))
                        {
                            m_saKomunikaty = bNew = true;
                        }
                    }
                    SetConfigData(Resource.xmlTryNode, "0");
                    if (!bNew)
                    {
                        return false;
                    }

                }

                catch (Exception ex)
                {
                    XmlNode tryNode = GetConfigData(String.Format("//{0}", Resource.xmlTryNode));

                    int icount = 0;

                    if ((tryNode != null) && (tryNode.LastChild != null))
                    {
                        icount = Convert.ToInt32(tryNode.LastChild.Value);
                    }

                    // The switch uses the stored count, and the incremented count is saved. Counts
                    // 0, 1 and 2 retry after 15 minutes, 1 hour and 1 day. From 3 on, the one-day
                    // value set at the top of the method is kept, though it is rewritten below.
                    switch (icount++)
                    {
                        case 0:
                            {
                                m_lastGet = DateTime.Now.AddMinutes(15);
                                break;
                            }
                        case 1:
                            {
                                m_lastGet = DateTime.Now.AddHours(1);
                                break;
                            }
                        case 2:
                            {
                                m_lastGet = DateTime.Now.AddDays(1);
                                break;
                            }

                    }

                    SetConfigData(Resource.lastGet, m_lastGet.ToString());
                    SetConfigData(Resource.xmlTryNode, Convert.ToString(icount));

                    _WriteToLog("Exception - {0} \n {1}", ex.Message, ex.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the node matching the XPath from the shared config file. It returns null when
        /// the file is missing, the node is absent or the mutex is not obtained within 100 ms. The
        /// node belongs to a document that is discarded, so changing it does not reach the file.
        /// </summary>
        private XmlNode GetConfigData(string strX)
        {
            XmlNode nodeRep = null;

            using (Mutex mutex = new Mutex(false, Resource.MutexName))
            {
                if (mutex.WaitOne(MutexTimeOut) == true)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();

                        if (File.Exists(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.configFile) == true)
                        {
                            doc.Load(FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.configFile);

                            nodeRep = doc.SelectSingleNode(strX);
                        }
                    }

                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            return nodeRep;
        }

        /// <summary>
        /// Writes a text value to the first element with the given name, creating the file with its
        /// root and an empty item element, or appending the element under the root, as needed. The
        /// whole read-modify-save is done under the named mutex. If the mutex times out, nothing is
        /// written and null is returned.
        /// </summary>
        private XmlNode SetConfigData(string strX, string strValue)
        {
            XmlNode nodeRet = null;

            using (Mutex mutex = new Mutex(false, Resource.MutexName))
            {
                if (mutex.WaitOne(MutexTimeOut) == true)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        String strFileName = FilePath(Environment.SpecialFolder.LocalApplicationData) + Resource.configFile;

                        if (File.Exists(strFileName) == true)
                        {
                            doc.Load(strFileName);

                            nodeRet = doc.SelectSingleNode(String.Format("//{0}", strX));
                        }
                        else
                        {
                            doc.AppendChild(doc.CreateNode(XmlNodeType.Element, Resource.xmlDok, ""));
                            doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, Resource.xmlItem, ""));
                        }

                        if (nodeRet == null)
                        {
                            doc.DocumentElement.AppendChild(doc.CreateNode(XmlNodeType.Element, strX, ""));
                            nodeRet = doc.DocumentElement.LastChild;
                            nodeRet.AppendChild(doc.CreateTextNode(strValue));
                        }
                        else
                        {
                            nodeRet.LastChild.Value = strValue;
                        }

                        doc.Save(strFileName);
                    }

                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            return nodeRet;
        }
        /// <summary>
        /// Returns whether the next-fetch time has been reached. When asked to reload, it takes the
        /// time from the config file. If the value is missing, or the mutex timed out, it resets
        /// the time to now and stores it, which makes the next check succeed.
        /// </summary>
        private bool _IsTime(bool getConfig)
        {
            if (getConfig)
            {
                XmlNode lastGetNode = GetConfigData(String.Format(@"//{0}", Resource.lastGet));
                if (lastGetNode != null)
                {
                    m_lastGet = Convert.ToDateTime(lastGetNode.LastChild.Value);
                }
                else
                {
                    m_lastGet = DateTime.Now;
                    SetConfigData(Resource.lastGet, m_lastGet.ToString());
                }
            }

            return DateTime.Now >= m_lastGet;
        }

        /// <summary>
        /// Fetches news when the next-fetch time has passed. It skips while the browser is open, or
        /// while the icon is visible without active messages. New messages start the blinking
        /// alert.
        /// </summary>
        private void _DoCheckNews()
        {
            lock (m_Ni)
            {
                if ((m_Ni.Visible == true && m_saKomunikaty == false) || IsBrowser)
                {
                    return;
                }
            }

            if (_IsTime(false))
            {
                if (_GetNews())
                {
                    _ShowIcon(true);
                }
            }
        }

        /// <summary>
        /// Static, so the blink phase is shared by all instances. Each tick flips it and swaps the
        /// tray icon between the normal and the empty image.
        /// </summary>
        static bool bChange = false;

        void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_Ni)
            {
                if (bChange)
                {
                    m_Ni.Icon = Resource.letters;
                }
                else
                {
                    m_Ni.Icon = Resource.IconNULL;
                }

                bChange = !bChange;
            }
        }

        /// <summary>
        /// Alert thread. It shows a 30-second balloon, starts the blink timer and then loops while
        /// the alert is active to apply snoozes: a pending future deadline hides the icon and stops
        /// blinking, and a reached deadline shows the icon with a short balloon and clears the
        /// snooze. Unlike the other threads, it removes its event on exit, so WaitEvent lists it
        /// only while it runs.
        /// </summary>
        private void _NotifyIcon()
        {
            ManualResetEvent ResetEvent = new ManualResetEvent(false);
            lock (m_WaitEvent)
            {
                m_WaitEvent.Add(ResetEvent);
            }
            
            try
            {
                lock (m_Ni)
                {
                    // If the icon was hidden in the meantime, the alert ends without a balloon.
                    if (m_Ni.Visible == false)
                    {
                        return;
                    }
                    m_Ni.Icon = Resource.letters;
                    m_Ni.ShowBalloonTip(30000);
                    lock (m_Timer)
                    {
                        m_Timer.Enabled = true;
                    }
                }
                while (m_Blink)
                {
                    DateTime tmRemind;
                    lock (m_przypomnijLock)
                    {
                        tmRemind = m_przypomnij;
                    }
                    if (tmRemind != DateTime.MinValue)
                    {
                        if (tmRemind > DateTime.Now)
                        {
                            lock (m_Timer)
                            {
                                m_Timer.Enabled = false;
                            }

                            lock (m_Ni)
                            {
                                m_Ni.Visible = false;
                            }
                        }
                        else
                        {
                            lock (m_Ni)
                            {
                                m_Ni.Visible = true;
                            }
                            lock (m_Ni)
                            {
                                m_Ni.ShowBalloonTip(3000);
                            }
                            lock (m_Timer)
                            {
                                m_Timer.Enabled = true;
                            }

                            lock (m_przypomnijLock)
                            {
                                m_przypomnij = DateTime.MinValue;
                            }
                        }
                    }
                    Application.DoEvents();
                    Thread.Sleep(MutexTimeOut);
                }
            }
            finally
            {
                ResetEvent.Set();
                lock (m_WaitEvent)
                {
                    m_WaitEvent.Remove(ResetEvent);
                }
            }
        }

        /// <summary>
        /// Accepts a server certificate without policy errors. A certificate with errors is
        /// accepted only when its serial number string and subject both equal the fixed values
        /// compared below. All other certificates are rejected.
        /// </summary>
        public bool CheckValidationResult(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            if (("8EC5610536D090A04A3AF14CE777CFB4" == certificate.GetSerialNumberString()) && (certificate.Subject == "CN=srv"))
            {
                return true;
            }

            return false;
        }
    }
}
