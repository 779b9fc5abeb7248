/*
 * Stand-in for the programs outside this project that call the running notifier: it connects to
 * the current user's IPC channel and calls RemoteBrowser.Show or RemoteBrowser.Stop.
 * Usage: mono RemoteCaller.exe Show|Stop
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using DrameLix.APP;

static class RemoteCaller
{
    static void Main(string[] args)
    {
        ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        RemoteBrowser rb = (RemoteBrowser)Activator.GetObject(typeof(RemoteBrowser), String.Format("ipc://Sage.Komunikator.{0}.{1}/RemoteBrowser", Environment.UserDomainName, Environment.UserName));

        if (args[0] == "Stop")
        {
            rb.Stop();
        }
        else
        {
            rb.Show();
        }
    }
}
