// Stand-in for the Chilkat mail library (commercial, not served here): MailMan and Email with only
// the members that MessageManager calls, doing the work through MailKit and MimeKit.
// UnlockComponent stands for Chilkat's licence check: that licence can't be had here, so it refuses
// every code. Only a test's own call sets Unlocked, so that tests begin behind the check.
using System;
using System.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;

namespace Chilkat
{
    public class MailMan : IDisposable
    {
        public static bool Unlocked;
        private SmtpClient _smtpClient;

        public string SmtpHost { get; set; }
        public string SmtpAuthMethod { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public int ConnectTimeout { get; set; }
        public bool AutoGenMessageId { get; set; }
        public string LastErrorText { get; private set; } = "";

        public bool UnlockComponent(string pUnlockCode)
        {
            LastErrorText = Unlocked ? "" : "Unlock code not valid";
            return Unlocked;
        }

        //no session log is kept: LastErrorText holds what failed
        public void ClearSmtpSessionLog()
        {
        }

        public bool OpenSmtpConnection()
        {
            CloseSmtpConnection();
            _smtpClient = new SmtpClient { Timeout = ConnectTimeout * 1000 };
            return Try(() => _smtpClient.Connect(SmtpHost, 25, SecureSocketOptions.None));
        }

        public bool VerifySmtpLogin()
        {
            if (_smtpClient == null || !_smtpClient.IsConnected)
            {
                LastErrorText = "Not connected to the SMTP server";
                return false;
            }
            return SmtpAuthMethod == "NONE" || Try(() => _smtpClient.Authenticate(SmtpUsername, SmtpPassword));
        }

        //MailKit resets the SMTP transaction itself after each message
        public void SmtpReset()
        {
        }

        public void CloseSmtpConnection()
        {
            if (_smtpClient == null) return;
            if (_smtpClient.IsConnected) Try(() => _smtpClient.Disconnect(true));
            _smtpClient.Dispose();
            _smtpClient = null;
        }

        public bool SendEmail(Email pEmail)
        {
            if (AutoGenMessageId)
                pEmail.Message.MessageId = MimeUtils.GenerateMessageId();
            return Try(() => _smtpClient.Send(pEmail.Message));
        }

        public void Dispose()
        {
            CloseSmtpConnection();
        }

        private bool Try(Action pAction)
        {
            try
            {
                pAction();
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }
    }

    public class Email
    {
        internal MimeMessage Message = new MimeMessage();
        public string LastErrorText { get; private set; } = "";

        public string From
        {
            get { return Message.From.ToString(); }
            set { Message.From.Clear(); Message.From.Add(MailboxAddress.Parse(value)); }
        }

        public string Subject
        {
            get { return Message.Subject; }
        }

        public string Header
        {
            get { return string.Join(Environment.NewLine, Message.Headers.Select(h => h.ToString())); }
        }

        public bool LoadEml(string pPath)
        {
            try
            {
                Message = MimeMessage.Load(pPath);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public void RemoveHeaderField(string pName)
        {
            Message.Headers.RemoveAll(pName);
        }

        public void AddHeaderField(string pName, string pValue)
        {
            Message.Headers[pName] = pValue;
        }

        public string GetHeaderField(string pName)
        {
            return Message.Headers[pName] ?? "";
        }

        public void ClearTo()
        {
            Message.To.Clear();
        }

        public void AddTo(string pName, string pAddress)
        {
            Message.To.Add(new MailboxAddress(pName, pAddress));
        }

        public string GetTo(int pIndex)
        {
            return Message.To.Mailboxes.ElementAt(pIndex).ToString();
        }
    }
}
