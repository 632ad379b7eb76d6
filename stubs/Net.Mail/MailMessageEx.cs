// Stand-in for the message type of the Net.Mail / Net.Mime mail library (not served by any
// registry), written from its callers. Parsing is handed on to MimeKit: Net.Mime.MimeEntity fills
// these values from the message MimeKit read.
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace Net.Mail
{
    /// <summary>
    /// A received message: the framework MailMessage plus the delivery date, the Message-ID and
    /// the messages attached to it as message/rfc822 parts.
    /// </summary>
    public class MailMessageEx : MailMessage
    {
        private readonly List<MailMessageEx> _children = new List<MailMessageEx>();
        private DateTime? _deliveryDate;

        /// <summary>
        /// The Date header in local time. Reading it throws InvalidOperationException when the
        /// message had no Date header or one that could not be read.
        /// </summary>
        public DateTime DeliveryDate
        {
            get
            {
                if (!_deliveryDate.HasValue)
                {
                    throw new InvalidOperationException("The message has no readable Date header.");
                }
                return _deliveryDate.Value;
            }
            set { _deliveryDate = value; }
        }

        /// <summary>The Message-ID header with its angle brackets, or null when there is none.</summary>
        public string MessageId { get; set; }

        /// <summary>Messages carried inside this one as message/rfc822 parts, in order.</summary>
        public List<MailMessageEx> Children
        {
            get { return _children; }
        }
    }
}
