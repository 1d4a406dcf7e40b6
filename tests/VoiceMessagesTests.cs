using System;
using System.IO;
using Chilkat;
using Cisco.Unity.Connection;
using MessageManager.Lib;
using netDumbster.smtp;
using Xunit;

namespace MessageManager.Tests
{
    //runs against the Connection server stand-in that stubs/connection-server sets up, with netDumbster as its SMTP side
    public class VoiceMessagesTests : IDisposable
    {
        private readonly SimpleSmtpServer _smtpServer = SimpleSmtpServer.Start(25);
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private string _mailstoreName, _mailboxId, _smtpAddress, _displayName;

        public VoiceMessagesTests()
        {
            GlobalItems.CurrentConnectionServer = new ConnectionServer("localhost", "cobras", "cobras");
            MailMan.Unlocked = true;
        }

        public void Dispose()
        {
            MailMan.Unlocked = false;
            GlobalItems.CurrentConnectionServer.CxnDbConnection.Dispose();
            _smtpServer.Dispose();
            Directory.Delete(_folder, true);
        }

        private VoiceMessages OpenRestore(string pAlias = "jsmith", bool pDisableNotificationDevices = false)
        {
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer, pDisableNotificationDevices);
            Assert.True(restore.CanSendSmtpMessageToConnection(), restore.LastError);
            Assert.True(restore.GetMailboxInfoForUser(pAlias, out _mailstoreName, out _mailboxId, out _smtpAddress, out _displayName), restore.LastError);
            return restore;
        }

        private bool Restore(VoiceMessages pRestore, string pEmlPath, bool pAllowDuplicates = false)
        {
            return pRestore.RestoreMessage_Connection(pEmlPath, _smtpAddress, _displayName, _mailstoreName, pAllowDuplicates, true);
        }

        private string WriteEml(string pName, string pExtraHeader = "X-Archived: yes")
        {
            var path = Path.Combine(_folder, pName + ".eml");
            File.WriteAllText(path, "From: Archive <archive@connection.example>\r\nTo: old@connection.example\r\nSubject: " + pName +
                "\r\nMessage-ID: <" + pName + "@archive>\r\n" + pExtraHeader + "\r\n\r\nvoice message\r\n");
            return path;
        }

        [Fact]
        public void RestoresMessagesIntoTheUsersMailbox()
        {
            using (var restore = OpenRestore())
            {
                Assert.True(Restore(restore, WriteEml("first", "X-CiscoUnity-Recipients: old@connection.example")), restore.LastError);
                Assert.True(Restore(restore, WriteEml("second")), restore.LastError);
                Assert.Equal(2, restore.TotalMessagesSentToServer);
            }
            Assert.Equal(2, _smtpServer.ReceivedEmailCount);
            foreach (var message in _smtpServer.ReceivedEmail)
            {
                Assert.Equal("jsmith@connection.example", message.ToAddresses[0].Address);
                Assert.Equal("READ", message.Headers["X-CiscoUnity-Status"]);
                Assert.Null(message.Headers["X-CiscoUnity-Recipients"]);
            }
        }
    }
}
