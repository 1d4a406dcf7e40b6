using System;
using System.Windows.Forms;
using Cisco.Unity.Connection;
using MessageArchiverCli.Lib;
using MessageManager.Lib;

namespace MessageManager
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Logging.Info("Main");
            Application.EnableVisualStyles();
            var settings = Properties.Settings.Default;
            GlobalItems.CurrentConnectionServer = new ConnectionServer(settings.ServerName, settings.LoginName, settings.LoginPassword);
            if (GlobalItems.CurrentConnectionServer.DatabaseConnectionStatus != ConnectionStatus.Connected)
            {
                MessageBox.Show("(error) unable to connect to the Connection server: " + settings.ServerName);
                GlobalItems.FinalExit(false);
                return;
            }
            Application.Run(new FormMain());
        }
    }
}
