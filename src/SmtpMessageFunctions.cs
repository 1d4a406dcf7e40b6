/*
 * Declares an SMTP helper class whose only member is an empty constructor.
 */
using System.Windows.Forms;
using MessageManager.Lib;
using Chilkat;
using Cisco.Unity.Connection;
using MessageArchiverCli.Lib;

namespace MessageManager
{
    public class SmtpMessageFunctions
    {
        public SmtpMessageFunctions()
        {
        }
    }
}
