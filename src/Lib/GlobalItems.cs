/*
 * Holds process-wide shared state as static fields: the current Connection Server, a VoiceMessages
 * restore helper, a cancel flag and the local SQLite message database. FinalExit can ask the user
 * to confirm, saves the calling form's position and size to application settings, closes and
 * disposes the server's database connection, then ends the process. OpenHelpFile opens the bundled
 * HTML help page from a Help folder beside the executable and reports any launch failure in a
 * message box.
 */
using System;
using System.Windows.Forms;
using Cisco.Unity.Connection;
using MessageArchiverCli.Lib;

namespace MessageManager.Lib
{
    public static class GlobalItems
    {
        public static ConnectionServer CurrentConnectionServer;
        public static VoiceMessages MessageRestore;
        public static bool UserCancelationRequested;
        public static MessageArchiverCli.SqliteDbFunctions MessagesDb;

        internal static void FinalExit(bool pAskToExit, Form pCallingForm = null)
        {
            if (pAskToExit)
            {
                var ret = MessageBox.Show("Are you sure you want to exit?", "Exit application?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Answering No returns before anything is saved or closed, so the application
                // keeps running.
                if (ret == DialogResult.No) return;
            }
            if (pCallingForm != null)
            {
                //record form positions for later use...
                Properties.Settings.Default.PosX = pCallingForm.Left;
                Properties.Settings.Default.PosY = pCallingForm.Top;
                Properties.Settings.Default.SizeH = pCallingForm.Height;
                Properties.Settings.Default.SizeW = pCallingForm.Width;
                Properties.Settings.Default.Save();
            }
            // Both null checks let FinalExit run even when no server has been connected yet.
            if(CurrentConnectionServer != null && CurrentConnectionServer.CxnDbConnection!=null)
            {
                CurrentConnectionServer.CxnDbConnection.Close();
                CurrentConnectionServer.CxnDbConnection.Dispose();
            }
            // Any exception thrown by Environment.Exit, such as a SecurityException, is swallowed.
            try
            {
                Environment.Exit(0);
            }
            catch
            {
            }
        }

        internal static void OpenHelpFile()
        {
            // GetParent of the executable path gives the folder holding the exe, so the page is
            // looked for at that folder plus \Help\MessageArchiveManager.htm.
            var helpfile = System.IO.Directory.GetParent(Application.ExecutablePath)+ @"\Help\MessageArchiveManager.htm";
            if (System.IO.File.Exists(helpfile))
            {
                try
                {
                    System.Diagnostics.Process.Start(helpfile);
                }
                catch (System.IO.FileNotFoundException)
                {
                    MessageBox.Show("Error launching help file, file not found: " + helpfile);
                }
                catch (System.ObjectDisposedException ex)
                {
                    MessageBox.Show("Error launching help file, object disposed: " + ex.Message);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    MessageBox.Show("Error launching help file, Win32Exception: " + ex.Message);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error launching help file: " + ex.Message);
                }
            }
            else
            {
                MessageBox.Show("Help file not found under install directory");
            }
        }
    }
}
