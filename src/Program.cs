/*
 * Deletes log files created more than a day ago, then registers a per-user IPC channel that serves
 * RemoteBrowser calls. It then runs a message loop with no form until Exit is called. A launch
 * whose registration fails with a RemotingException only prints a message. After the loop ends,
 * Main waits up to 30 seconds for the worker's handles, then unregisters the channel.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace DrameLix.APP
{
    /// <summary>
    /// Klasa wykonawcza
    /// </summary>
    static class Program
    {
        public static Informator s_Informator;

        /// <summary>
        /// Wątek wykonawczy
        /// </summary>
        [MTAThread]
        static void Main()
        {

            Application.EnableVisualStyles();

            //clean old log file
            try
            {
                // The scan and each delete have their own try, so a locked file is skipped while
                // the rest are still checked.
                string[] FileList = Directory.GetFiles(Informator.FilePath(Environment.SpecialFolder.LocalApplicationData), "*.log");
                foreach (string File in FileList)
                {
                    try
                    {
                       // Example: a log created 25 hours before launch is deleted, while one
                       // created 23 hours before is kept.
                       if (System.IO.File.GetCreationTime(File) < DateTime.Now.AddDays(-1))
                            System.IO.File.Delete(File);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            
            
            try
            {

                // Domain and user name go into the channel name, so each signed-in user gets a
                // separate running copy.
                IpcServerChannel chan = new IpcServerChannel(String.Format("Sage.Komunikator.{0}.{1}", Environment.UserDomainName, Environment.UserName));
                // Secured where the channel can be (.NET); Mono's IpcServerChannel cannot, so the test is made at run time.
                ChannelServices.RegisterChannel(chan, (IChannel)chan is ISecurableChannel);
                // SingleCall builds a fresh RemoteBrowser for every call, so shared state lives in
                // s_Informator.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteBrowser), "RemoteBrowser", WellKnownObjectMode.SingleCall);

                Process currentProcess = Process.GetCurrentProcess();
                currentProcess.EnableRaisingEvents = true;
                currentProcess.Exited += new EventHandler(Program_Exited);

                string LogFile = Informator.FilePath(Environment.SpecialFolder.LocalApplicationData) + DateTime.Now.ToString("dd_MM_yyyy_HH_mm") + "_KomunikatorLog.log";
                using (StreamWriter writer = new StreamWriter(LogFile))
                {
                    // The writer stays open until this block ends, after the wait below, so
                    // Informator can log during shutdown.
                    s_Informator = new Informator(writer);
                    
                    Application.Run();

                    // The result of the wait is ignored, so shutdown continues even if the worker
                    // has not signalled within 30 seconds.
                    WaitHandle.WaitAll(s_Informator.WaitEvent, 30 * 1000);
                }


                ChannelServices.UnregisterChannel(chan);

            }
            catch (Exception ex) when (ex is RemotingException || ex.InnerException is InvalidOperationException) // Mono: a server already listens on the channel
            {
                Console.WriteLine(Resource.IsRun);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// The null check covers an exit that comes before s_Informator is assigned.
        /// </summary>
        private static void Program_Exited(object sender, EventArgs e)
        {
            if (s_Informator != null)
            {
                s_Informator.StopThreadProc();
                WaitHandle.WaitAll(s_Informator.WaitEvent, 30*1000);
            }
        }
    }


    /// <summary>
    /// Klasa dla lokowania bool
    /// </summary>
    internal class LockBool
    {
        /// <summary>
        /// Wartość
        /// </summary>
        private bool m_value;

        public LockBool(bool v)
        {
            m_value = v;
        }

        /// <summary>
        /// The read is taken under a lock on the wrapper itself, and a null LockBool throws here.
        /// </summary>
        public static implicit operator bool(LockBool lb)
        {
            lock (lb)
            {
                return lb.m_value;
            }
        }

        /// <summary>
        /// Assigning a bool builds a new wrapper rather than changing m_value, so code holding the
        /// old object keeps the old value.
        /// </summary>
        public static implicit operator LockBool(bool lb)
        {
            return new LockBool(lb);
        }
    }

    
}
