/*
 * Lets a later launch reach the running copy through the IPC channel, either to flag the message
 * browser for opening or to stop the worker and end the message loop.
 */
using System;

namespace DrameLix.APP
{
    /// <summary>
    /// Klasa remoting (komunikująca się z procesem - aplikacja poczty dla nowej instancji procesu - show) 
    /// </summary>
    public class RemoteBrowser : MarshalByRefObject
    {
        /// <summary>
        /// Pokaż przeglądarkę
        /// </summary>
        public void Show()
        {
            Program.s_Informator.DoBrowser = true;
        }

        /// <summary>
        /// Zatrzymaj aplikację
        /// </summary>
        public void Stop()
        {
            // Stopping the worker before Exit lets Main, once Application.Run returns, wait on
            // handles the worker is already closing.
            Program.s_Informator.StopThreadProc();
            System.Windows.Forms.Application.Exit();

        }
    }
}
