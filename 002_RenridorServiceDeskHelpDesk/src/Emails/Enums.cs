/*
 * Mail download protocols and the spam filter choices for listing emails.
 */
namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    public enum EmailDownloadProtocol : long {
        /// <summary>
        /// None is 1, not 0, so a default zero value matches no member.
        /// </summary>
        None = 1,
        POP3,
        IMAP
    }

    // spam enums
    public enum EmailBySpamFilter {
        All = 1,
        Spam,
        NotSpam
    }
}
