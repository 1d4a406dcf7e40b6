using System;
using System.IO;
using System.Linq;
using Chilkat;
using Cisco.Unity.Connection;
using MessageManager.Lib;
using netDumbster.smtp;
using Npgsql;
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

        private bool Restore(VoiceMessages pRestore, string pEmlPath, bool pAllowDuplicates = false, bool pIsRead = true)
        {
            return pRestore.RestoreMessage_Connection(pEmlPath, _smtpAddress, _displayName, _mailstoreName, pAllowDuplicates, pIsRead);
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
                Assert.True(Restore(restore, WriteEml("unread"), pIsRead: false), restore.LastError);
                Assert.Equal(3, restore.TotalMessagesSentToServer);
            }
            Assert.Equal(3, _smtpServer.ReceivedEmailCount);
            foreach (var message in _smtpServer.ReceivedEmail)
            {
                Assert.Equal("jsmith@connection.example", message.ToAddresses[0].Address);
                Assert.Equal(message.Headers["Subject"] == "unread" ? null : "READ", message.Headers["X-CiscoUnity-Status"]);
                Assert.Null(message.Headers["X-CiscoUnity-Recipients"]);
            }
        }
        [Fact]
        public void SkipsAMessageAlreadyInTheMailstoreUnlessDuplicatesAreAllowed()
        {
            var emlPath = WriteEml("stored", "x-CiscoUnity-DbMessageId: msg-stored-1");
            using (var restore = OpenRestore())
            {
                Assert.True(Restore(restore, emlPath));
                Assert.StartsWith("(warning)", restore.LastError);
                Assert.Equal(0, _smtpServer.ReceivedEmailCount);
                Assert.True(Restore(restore, emlPath, true), restore.LastError);
            }
            var message = _smtpServer.ReceivedEmail.Single();
            Assert.Null(message.Headers["x-CiscoUnity-DbMessageId"]);
            Assert.NotEqual("<stored@archive>", message.Headers["Message-ID"]);
        }

        [Fact]
        public void TheMailLibraryLicenceCheckStopsTheSmtpConnection()
        {
            MailMan.Unlocked = false;
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer);
            Assert.False(restore.CanSendSmtpMessageToConnection());
            Assert.Contains("SMTP Mail library not registered", restore.LastError);
        }

        [Theory]
        [InlineData("missing.eml", false)]
        [InlineData("empty.eml", true)]
        public void ARestoreOfAMissingOrEmptyFileFails(string pFileName, bool pWriteFile)
        {
            var emlPath = Path.Combine(_folder, pFileName);
            if (pWriteFile)
                File.WriteAllText(emlPath, "");
            using (var restore = OpenRestore())
                Assert.False(Restore(restore, emlPath));
            Assert.Equal(0, _smtpServer.ReceivedEmailCount);
        }

        [Fact]
        public void NineMessagesInARowReachTheServerAcrossTheSmtpReset()
        {
            using (var restore = OpenRestore())
                for (var i = 0; i < 9; i++)
                    Assert.True(Restore(restore, WriteEml("message" + i)), restore.LastError);
            Assert.Equal(9, _smtpServer.ReceivedEmailCount);
        }

        [Fact]
        public void AnUnknownAliasHasNoMailbox()
        {
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer);
            Assert.False(restore.GetMailboxInfoForUser("nobody", out _mailstoreName, out _mailboxId, out _smtpAddress, out _displayName));
            Assert.StartsWith("(error)", restore.LastError);
        }

        [Theory]
        [InlineData("mbx-jsmith", false)]
        [InlineData("mbx-mjones", true)]
        [InlineData("mbx-unlimited", false)]
        [InlineData("mbx-unlimited-full", true)]
        public void TheReceiveQuotaRules(string pMailboxId, bool pOverQuota)
        {
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer);
            Assert.Equal(pOverQuota, restore.IsMailboxOverReceiveQuota(pMailboxId, "unitymbxdb1"));
        }

        [Fact]
        public void TheReceiveQuotaCheckFindsTheMailboxByUserObjectId()
        {
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer);
            Assert.True(restore.IsMailboxOverReceiveQuota("user-mjones"));
        }

        [Fact]
        public void AnInvalidMailstoreNameIsRefused()
        {
            var restore = new VoiceMessages(GlobalItems.CurrentConnectionServer);
            Assert.False(restore.IsMailboxOverReceiveQuota("mbx-mjones", "unitymbxdb1; --"));
            Assert.StartsWith("(error) invalid mailstore name", restore.LastError);
        }

        [Fact]
        public void NotificationDevicesAreSilencedUntilDispose()
        {
            var active = "SELECT string_agg(objectid, ',' ORDER BY objectid) FROM vw_notificationdevice WHERE active = 1";
            var command = new NpgsqlCommand(active, GlobalItems.CurrentConnectionServer.CxnDbConnection);
            var activeBefore = command.ExecuteScalar();
            using (OpenRestore(pDisableNotificationDevices: true))
                Assert.Equal("dev-jsmith-unknown", command.ExecuteScalar());
            Assert.Equal(activeBefore, command.ExecuteScalar());
        }
    }
}
