/*
 * Restores archived voice messages into a Unity Connection mailbox by reloading saved EML files
 * and resubmitting them over SMTP to the server's database host. The constructor needs a connected
 * ConnectionServer. CanSendSmtpMessageToConnection must then succeed before
 * RestoreMessage_Connection, because it creates and opens the shared MailMan that every send
 * reuses and periodically resets. GetMailboxInfoForUser finds the recipient and can also switch
 * off that user's active notification devices and record them; Dispose switches the recorded
 * devices back on and releases the mail object. Errors come back as false returns plus LastError,
 * and running totals count sent and failed messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using Chilkat;
using Cisco.Unity.Connection;
using MessageArchiverCli.Lib;
using MessageManager.Lib;
using System.IO;

namespace MessageManager
{
    public class VoiceMessages : IDisposable
    {
        /// <summary>
        /// Records one notification device switched off during import, holding just enough to
        /// switch it back on later.
        /// </summary>
        internal struct NotificationDeviceTarget
        {
            internal string UserAlias;
            internal string NotificationDeviceObjectId;
            internal int NotificationDeviceType;
        }

        private readonly ConnectionServer _connectionServer;
        public string LastError { get; private set; }
        /// <summary>
        /// Sends made on the current SMTP connection; InitMessageConnection zeroes it and
        /// SendMailToConnectionServer compares it with cMaxMessagesPerConnection.
        /// </summary>
        private int _messageSetCount;
        /// <summary>
        /// Created by the first InitMessageConnection call and reused afterwards; it stays null
        /// until then, so RestoreMessage_Connection needs that call first.
        /// </summary>
        private MailMan _mailMan;
        /// <summary>
        /// When true, GetMailboxInfoForUser disables the looked-up user's active notification
        /// devices.
        /// </summary>
        private bool _disableNotificationDevices;
        private const int cMaxMessagesPerConnection = 8;
        /// <summary>
        /// Only devices whose disabling succeeded are added; the list is emptied once they are
        /// re-enabled.
        /// </summary>
        private readonly List<NotificationDeviceTarget> _disabledNotificationDeviceList = new List<NotificationDeviceTarget>();
        /// <summary>
        /// Counts every send attempt, failed ones included, so it always includes
        /// TotalFailedMessages.
        /// </summary>
        public int TotalMessagesSentToServer { get; private set; }
        public int TotalFailedMessages { get; private set; }
        public bool AllowDuplicateMessages { get; set; }

        public VoiceMessages(ConnectionServer pConnectionServer, bool pDisableNotificationDevices = false)
        {
            // A null server, or one whose database connection is not open, is rejected, because
            // every lookup here queries that database.
            if(pConnectionServer == null || pConnectionServer.DatabaseConnectionStatus != ConnectionStatus.Connected)
                throw new ArgumentException("(error) invalid Connection Server reference passed to VoiceMessages constructor");
            _connectionServer = pConnectionServer;
            TotalMessagesSentToServer = 0;
            _disableNotificationDevices = pDisableNotificationDevices;
        }

        #region -- destructor & housekeeping --

        /// <summary>
        /// Devices are re-enabled first, so they come back even when no SMTP connection was ever
        /// opened; errors while disposing the mail object are only logged.
        /// </summary>
        public void Dispose()
        {
            ReEnableAllDisabledNotificationDevices();
            if (_mailMan == null) return;
            try
            {
                _mailMan.Dispose();
            }
            catch (Exception ex)
            {
                Logging.Debug("Error disposing of the Mail class:" + ex);
            }
        }

        #endregion

        #region -- connection-related methods --

        /// <summary>
        /// True means the server accepted both the connection and the login check; otherwise
        /// LastError holds the reason.
        /// </summary>
        public bool CanSendSmtpMessageToConnection()
        {
            return InitMessageConnection();
        }

        public void ClearErrors()
        {
            LastError = "";
        }

        /// <summary>
        /// Drops the current SMTP session and opens a fresh one; a failed reconnect is only logged,
        /// so the following SendEmail reports the error.
        /// </summary>
        private void ForceResetOfSmtpConnection()
        {
            Logging.Info("ForceResetOfSmtpConnection");
            _mailMan.SmtpReset();
            _mailMan.CloseSmtpConnection();
            Thread.Sleep(4);
            if (InitMessageConnection())
                Logging.Info("    SMTP Connection established");
            else
                Logging.Warn("(warning)SMTP Connection could not be reestablished in ForceResetOfSmtpConnection");
        }

        /// <summary>
        /// Builds the MailMan once, then on each call points it at the Connection server's database
        /// host with authentication set to NONE, waits up to 90 seconds to connect and verifies the
        /// session. Success zeroes the per-connection send counter.
        /// </summary>
        private bool InitMessageConnection()
        {
            Logging.Info("InitMessageConnection");
            if (_mailMan == null)
            {
                _mailMan = new MailMan();
                // The unlock is attempted only when the object is first created.
                if (_mailMan.UnlockComponent("CHILKAT_UNLOCK_CODE") != true)
                {
                    LastError = "(error) SMTP Mail library not registered properly in InitMessageConnection - unable to do message restore.  Try reinstalling COBRAS and trying again.";
                    return false;
                }
            }
            _mailMan.SmtpHost = _connectionServer.DatabaseServerIpAddress;
            _mailMan.SmtpAuthMethod = "NONE";
            _mailMan.SmtpUsername = "dummy";
            _mailMan.SmtpPassword = "dummy";
            _mailMan.ClearSmtpSessionLog();
            _mailMan.ConnectTimeout = 90; //seconds
            if (_mailMan.OpenSmtpConnection() != true)
            {
                LastError = "(error) SMTP connection to server failed.  SMTP Session log:" + _mailMan.LastErrorText;
                return false;
            }
            // The session counts as usable only after the server accepts the login check.
            if (_mailMan.VerifySmtpLogin() != true)
            {
                LastError = "(error) SMTP connection to server failed to open.  SMTP Session log:" + _mailMan.LastErrorText;
                return false;
            }
            _messageSetCount = 0;
            return true;
        }

        /// <summary>
        /// The counter rises before each send, so with a limit of 8 the ninth, eighteenth and so on
        /// send on a connection resets it first: counts 1 to 8 send directly, count 9 reconnects
        /// and sends. Failures set LastError and also raise TotalFailedMessages.
        /// </summary>
        private bool SendMailToConnectionServer(Email pEmail)
        {
            Logging.Info("SendMailToConnectionServer");
            _messageSetCount++;
            if(_messageSetCount > cMaxMessagesPerConnection)
            {
                Logging.Info("    Resetting SMTP connection");
                ForceResetOfSmtpConnection();
                // InitMessageConnection already zeroes the counter when it succeeds; this line
                // also zeroes it when reconnecting fails.
                _messageSetCount = 0;
            }
            _mailMan.ClearSmtpSessionLog();
            var success = _mailMan.SendEmail(pEmail);
            TotalMessagesSentToServer++;
            if(success == true)
            {
                Logging.Info("        Message sent");
                return success;
            }
            LastError = "(error) sending message to Connection:" + _mailMan.LastErrorText;
            Logging.Error(LastError); 
            TotalFailedMessages++;
            return success;
        }

        /// <summary>
        /// Joins the subscriber, mailbox and mailbox-store views for one alias and returns the
        /// store's database name, mailbox id, SMTP address and display name. The out values stay
        /// empty and false is returned unless the query succeeds with exactly one row, so an
        /// unknown or ambiguous alias fails. The alias travels as a query parameter, not inside the
        /// SQL text.
        /// </summary>
        public bool GetMailboxInfoForUser(string pAlias, out string pMailstoreName, out string pMailboxId, out string pSmtpAddress, out string pDisplayName)
        {
            pMailboxId = "";
            pMailstoreName = "";
            pSmtpAddress = "";
            pDisplayName = "";
            var sqmailbox =
                "SELECT vw_Subscriber.ObjectID, vw_Subscriber.SMTPAddress, vw_Subscriber.DisplayNAme, vw_Mailbox.MailboxID, vw_Mailbox.MailboxStoreObjectId,vw_mailboxstoremap.maildatabase" +
                " FROM vw_Subscriber, vw_Mailbox, vw_MailboxStoreMap" +
                " WHERE vw_Mailbox.UserObjectID=vw_Subscriber.OBjectId AND vw_MailboxStoreMap.objectId=vw_mailbox.mailboxstoreobjectid AND vw_Subscriber.alias=?";
            DataTable dt;
            var r = _connectionServer.DatabaseFunctions.FillDataTableBlocking(sqmailbox, out dt, true, pAlias);
            if (r.Successful == false || dt.Rows.Count != 1)
            {
                LastError = "(error) in GetMailboxInfoForUser on VoiceMessages.cs fetching data:" + r; 
                Logging.Error(LastError);
                return false;
            }
            pMailstoreName = dt.Rows[0]["MailDatabase"].ToString();
            pMailboxId = dt.Rows[0]["MailboxId"].ToString();
            pSmtpAddress = dt.Rows[0]["SMTPAddress"].ToString();
            pDisplayName = dt.Rows[0]["DisplayName"].ToString();
            // As a side effect of the lookup, the user's devices are switched off and recorded for
            // re-enabling in Dispose.
            if (_disableNotificationDevices)
                DisableNotificationDevicesForUser(dt.Rows[0]["ObjectID"].ToString(), pAlias);
            dt.Dispose();
            return true;
        }

        /// <summary>
        /// Turns the user object id into an alias, then into a mailbox id and store name, and hands
        /// off to the other overload. If the alias query fails, the alias is left empty and the
        /// next lookup fails. Every failure returns false, the same value as not over quota, with
        /// LastError set by the step that failed.
        /// </summary>
        public bool IsMailboxOverReceiveQuota(string pCxnUserObjectId)
        {
            Logging.Info("IsMailboxOverRecieveQuota for User ObjectId");
            DataTable dt;
            var r = _connectionServer.DatabaseFunctions.FillDataTableBlocking("SELECT Alias FROM vw_Subscriber WHERE ObjectID=?", out dt, true, pCxnUserObjectId);
            var alias = r.Successful && dt.Rows.Count == 1 ? dt.Rows[0]["Alias"].ToString() : "";
            // Only the store name and mailbox id are used; the address and display name share one
            // discarded variable. This lookup also disables the user's devices when the instance
            // was built with that option.
            if (!GetMailboxInfoForUser(alias, out string mailstoreName,out string mailboxId,out string dummy,out dummy))
                return false;
            return IsMailboxOverReceiveQuota(mailboxId, mailstoreName);
        }

        public bool IsMailboxOverReceiveQuota(string pCxnMailboxId, string pMailstoreName)
        {
            Logging.Info("IsMailboxOverReceiveQuota for mailboxId");
            // The store name is placed in the SQL text as a database qualifier, which cannot be a
            // parameter, so it is first checked against the allowed characters.
            if (!IsValidMailstoreName(pMailstoreName))
            {
                LastError = "(error) invalid mailstore name passed to IsMailboxOverReceiveQuota:" + pMailstoreName;
                Logging.Error(LastError);
                return false;
            }
            // For a store named mbx1 this reads FROM mbx1:vw_mailbox.
            var sq = "SELECT bytesize, receive FROM " + pMailstoreName + ":vw_mailbox WHERE MailboxObjectID=?";
            DataTable dt;
            var r = _connectionServer.DatabaseFunctions.FillDataTableBlocking(sq, out dt, true, pCxnMailboxId);
            if (r.Successful == false || dt.Rows.Count != 1)
            {
                LastError = "(error) in IsMailboxOverReceiveQuota fetching mailbox data:" + r; 
                Logging.Error(LastError);
                return false;
            }
            long byteSize;
            if (!long.TryParse(dt.Rows[0]["bytesize"].ToString(), out byteSize))
            {
                LastError = "(error) parsing the bytesize limit in IsMailboxOverReceiveQuota:" + dt.Rows[0]["bytesize"];
                Logging.Error(LastError);
                return false;
            }
            long receiveLimit;
            if (!long.TryParse(dt.Rows[0]["Receive"].ToString(), out receiveLimit))
            {
                LastError = "(error) parsing the receive limit in IsMailboxOverReceiveQuota:" + dt.Rows[0]["Receive"];
                Logging.Error(LastError);
                return false;
            }
            // A negative receive limit is treated as unlimited: the mailbox counts as full only
            // once its size reaches 2,147,483,000 bytes, the cap quoted in the warning.
            if (receiveLimit < 0)
            {
                if (byteSize < 2147483000L)
                    return false;
                Logging.Warn("(warning) Mailbox receive limit for mailbox Id:"+pCxnMailboxId+" indicates mailbox is full.  Current size in bytes="+byteSize+", recieve limit set to unlimited (2,147,483,000 bytes max)");
                return true;
            }
            // Otherwise full means a size at or above the limit: 5,000,000 bytes against a
            // 5,000,000 limit is full, and 4,999,999 bytes is not.
            if (byteSize < receiveLimit) return false;
            Logging.Warn("(warning) Mailbox receive limit for mailbox Id:" + pCxnMailboxId + " indicates mailbox is full.  Current size in bytes=" + byteSize +
              ", recieve limit in bytes=" + receiveLimit);
            return true;
        }

        /// <summary>
        /// Counts messages with the given object id in the named store; an invalid store name
        /// yields false, which the caller treats as no duplicate. The query goes through
        /// GlobalItems.CurrentConnectionServer.
        /// </summary>
        private bool IsMessageIdPresentInMailstore(string pMessageId, string pMailstoreName)
        {
            Logging.Info("IsMessageIdIsPresentInMailstore");
            if (!IsValidMailstoreName(pMailstoreName))
                return false;
            var sq =
                "SELECT COUNT(*) FROM " + pMailstoreName + ":vw_Message WHERE MessageObjectId=?";
            return GlobalItems.CurrentConnectionServer.DatabaseFunctions.GetCount(sq, pMessageId) > 0;
        }

        /// <summary>
        /// Only ASCII letters, digits and underscores are allowed, so mbx_1 passes while a name
        /// containing a colon, space or quote fails.
        /// </summary>
        private static bool IsValidMailstoreName(string pMailstoreName)
        {
            return !string.IsNullOrEmpty(pMailstoreName) && Regex.IsMatch(pMailstoreName, "^[A-Za-z0-9_]+$");
        }
        #endregion

        #region -- notification device management --

        /// <summary>
        /// Finds the user's active notification devices and switches each one off. A failed query,
        /// or a user with no active devices, is logged and returns without changes.
        /// </summary>
        public void DisableNotificationDevicesForUser(string pCxnUserObjectId, string pAlias)
        {
            Logging.Info("DisableNotificationDevicesforUser");
            Logging.Info("    Disabling all notification devices for user with alias="+pAlias);
            var sq =
                "SELECT ObjectID, Type, deviceName FROM vw_NotificationDevice WHERE SubscriberObjectID=? AND Active= 1";
            DataTable dt;
            var r = GlobalItems.CurrentConnectionServer.DatabaseFunctions.FillDataTableBlocking(sq, out dt, false,
                pCxnUserObjectId);
            if (r.Successful == false)
            {
                Logging.Error("(error) fetching data in DisableNotificationDevicesForUser on VoiceMessages.cs:" + r);
                return;
            }
            if (dt.Rows.Count == 0)
            {
                Logging.Info("        No active notification devices found for this user.");
                return;
            }
            Logging.Info($"        Disabling {dt.Rows.Count} notification devices for this user");
            //Disable all notification devices, to prevent ridiculous number of spurious messages sent to users
            //when UC restarts
            foreach (DataRow dr in dt.Rows)
            {
                Logging.Info("            disabling device name="+ dr["deviceName"]);
                var ndtarget = new NotificationDeviceTarget {NotificationDeviceObjectId= dr["ObjectId"].ToString(),
                    UserAlias = pAlias, NotificationDeviceType = dr["Type"].ToString().ToInt()};
                if (ndtarget.NotificationDeviceType == 0)
                {
                    Logging.Warn("(warning) invalid notification device type encountered in DisableNotificationDevicesForUser:" + dr["Type"]);
                    continue;
                }
                if (ChangeActiveStateForNotificationDevice(ndtarget.NotificationDeviceObjectId, ndtarget.NotificationDeviceType, false))
                    _disabledNotificationDeviceList.Add(ndtarget);
            }
        }

        /// <summary>
        /// Maps the device type to its modify stored procedure, with 1, 2, 4, 5 and 8 supported,
        /// and calls it with the device id and the new active flag. Any other type, or a failed
        /// call, logs an error and returns false.
        /// </summary>
        private bool ChangeActiveStateForNotificationDevice(string pNotificationDeviceObjectId, int pDeviceType, bool pActive)
        {
            Logging.Info("ChangeActiveStateForNotificationDevice");
            var cxndb = GlobalItems.CurrentConnectionServer.DatabaseFunctions;
            string storprocname;
            switch (pDeviceType)
            {
                case 1:
                    storprocname = "csp_notificationdeviceconversationmodify";
                    break;
                case 2:
                    storprocname = "csp_notificationdevicepagermodify";
                    break;
                case 4:
                    storprocname = "csp_notificationdevicesmtpmodify";
                    break;
                case 5:
                    storprocname = "csp_notificationdevicesmsmodify";
                    break;
                case 8:
                    storprocname = "csp_notificationdevicehtmlmodify";
                    break;

                default:
                    Logging.Error("(error) invalid device type encountered in ChangeActiveStateForNotificationDevice on VoiceMessages.cs:" + pDeviceType);
                    return false;
            }
            // The command is staged on the shared database helper, so both parameters and
            // ExecuteProc must follow StartNewCommand with no other command started in between.
            cxndb.StartNewCommand(storprocname, true);
            cxndb.AddCommandParam("pObjectID", IBM.Data.Informix.IfxType.Char, pNotificationDeviceObjectId, false, true);
            cxndb.AddCommandParam("pActive", IBM.Data.Informix.IfxType.Boolean, pActive);
            var r = GlobalItems.CurrentConnectionServer.DatabaseFunctions.ExecuteProc();
            if (r.Successful == false)
            {
                Logging.Error("(error) disabling notification device in ChangeActiveStateForNotificationDevice on VoiceMessages.cs:" + r);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Switches back on every device recorded by this instance; a failure is only logged by the
        /// called method. The list is then emptied, so a second call does nothing.
        /// </summary>
        private void ReEnableAllDisabledNotificationDevices()
        {
            Logging.Info("ReEnableAllDisabledNotificationDevices");
            if (_disabledNotificationDeviceList == null || _disabledNotificationDeviceList.Count == 0)
                return;
            Logging.Info($"ReEnabling {_disabledNotificationDeviceList.Count} notification devices that were disabled during message import");
            foreach (var ndt in _disabledNotificationDeviceList)
            {
                Logging.Info($"    Enabling device of type {ndt.NotificationDeviceType} for user={ndt.UserAlias}");
                ChangeActiveStateForNotificationDevice(ndt.NotificationDeviceObjectId, ndt.NotificationDeviceType, true);
            }
            _disabledNotificationDeviceList.Clear();
        }
        #endregion
   

        /// <summary>
        /// Loads a saved EML file, strips its old addressing, optionally marks it read, readdresses
        /// it to the target user and submits it over SMTP. A missing sender becomes
        /// unityconnection. Returns true when the message is sent or skipped as a duplicate, and
        /// false for a missing file, an unreadable EML file or a failed send. _mailMan is used
        /// directly, so a successful CanSendSmtpMessageToConnection must come first.
        /// </summary>
        public bool RestoreMessage_Connection(string pEmlPath, string pToSmtpAddress, string pToDisplayName, string pMailstoreName, bool pAllowDuplicates, bool pIsRead)
        {
            if (!File.Exists(pEmlPath))
            {
                Logging.Error("(error) invalid file path passed to RestoreMessage_Connection on VoiceMessages.cs:" + pEmlPath);
                return false;
            }

            var email = new Email();
            var success = email.LoadEml(pEmlPath);
            if (success != true)
            {
                Logging.Error("(error) failed to load email from EML output file in RestoreMessageConnection on VoiceMessages.cs:" + email.LastErrorText);
                return false;
            }
            //remove message addressing headers
            email.RemoveHeaderField("X-CiscoUnity-Recipients");
            email.RemoveHeaderField("x-sender");
            email.RemoveHeaderField("x-receiver");
            //mark the message as read if asked
            if (pIsRead)
                email.AddHeaderField("X-CiscoUnity-Status", "READ");
            if (string.IsNullOrEmpty(email.From))
                email.From = "unityconnection";
            // Any existing recipients are cleared so the message goes only to the target mailbox.
            email.ClearTo();
            email.AddTo(pToDisplayName, pToSmtpAddress);
            // When duplicates are not allowed, a message whose database id already exists in the
            // target store is skipped but still reported as success, with a warning left in
            // LastError. A message without that header is always sent.
            if (pAllowDuplicates == false)
            {
                //check for an existing message id header, if so check for existing message with same id in message store
                string msgObjId = email.GetHeaderField("x-CiscoUnity-DbMessageId");
                if (string.IsNullOrEmpty(msgObjId) == false &&
                    IsMessageIdPresentInMailstore(msgObjId, pMailstoreName))
                {
                    LastError = "(warning) Skipping import of duplicate message with refc822MessageId = " + msgObjId;
                    Logging.Warn(LastError);
                    return true;
                }
                // With automatic Message-ID generation off, the library keeps whatever id the
                // loaded message already has.
                _mailMan.AutoGenMessageId = false;
            }
            else
            {
                //remove the message id header so a new one is generated
                email.RemoveHeaderField("x-CiscoUnity-DbMessageId");
                // The library generates a fresh Message-ID when this is on.
                _mailMan.AutoGenMessageId = true;
            }
            Logging.Debug("[debug] send message - subject=" + email.Subject + ", FROM=" + email.From + ", TO=" + email.GetTo(0));
            Logging.Debug("[debug] email header:" + Environment.NewLine + email.Header);

            // On failure the LastError set by the send is replaced with the email object's own
            // error text.
            if (!SendMailToConnectionServer(email))
            {
                LastError = email.LastErrorText;
                return false;
            }
            return true;
        }
    }
}
