// Stand-in for the MIME reader of the Net.Mail / Net.Mime mail library (not served by any
// registry), written from its callers. Parsing is handed on to MimeKit; MimeEntity turns the
// parsed message into a Net.Mail.MailMessageEx.
using System;
using System.IO;
using System.Net.Mail;
using System.Text;
using Net.Mail;

namespace Net.Mime
{
    /// <summary>Parses a message given as lines without their terminators.</summary>
    public class MimeReader
    {
        private readonly string[] _lines;

        public MimeReader(string[] lines)
        {
            if (lines == null)
            {
                throw new ArgumentNullException("lines");
            }
            _lines = lines;
        }

        /// <summary>Joins the lines with CRLF and parses them; throws FormatException on data that is no message.</summary>
        public MimeEntity CreateMimeEntity()
        {
            byte[] data = GetBytes(string.Join("\r\n", _lines));
            using (MemoryStream stream = new MemoryStream(data, false))
            {
                return new MimeEntity(MimeKit.MimeMessage.Load(stream));
            }
        }

        /// <summary>The bytes of message text, as UTF-8 (the encoding Pop3Client reads lines with).</summary>
        public static byte[] GetBytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }

    /// <summary>A parsed message.</summary>
    public class MimeEntity
    {
        private readonly MimeKit.MimeMessage _message;

        internal MimeEntity(MimeKit.MimeMessage message)
        {
            _message = message;
        }

        /// <summary>
        /// Converts the message: From, Subject, Date and Message-ID headers; the first text/plain
        /// part (further inline ones appended) as Body, or the first text/html part when there is
        /// no plain text; every inline text/html part also as an AlternateView holding UTF-8 bytes;
        /// every other leaf part as an Attachment (inline images keep their Content-ID); and each
        /// message/rfc822 part as a child message.
        /// </summary>
        public MailMessageEx ToMailMessageEx()
        {
            return Convert(_message);
        }

        /// <summary>Removes surrounding white space and angle brackets, as in "&lt;id@host&gt;".</summary>
        public static string TrimBrackets(string value)
        {
            if (value == null)
            {
                return null;
            }
            return value.Trim().TrimStart('<').TrimEnd('>');
        }

        private static MailMessageEx Convert(MimeKit.MimeMessage message)
        {
            MailMessageEx mail = new MailMessageEx();

            MimeKit.MailboxAddress from = null;
            foreach (MimeKit.MailboxAddress mailbox in message.From.Mailboxes)
            {
                from = mailbox;
                break;
            }
            if (from == null)
            {
                from = message.Sender;
            }
            if (from != null)
            {
                mail.From = new MailAddress(from.Address, from.Name ?? string.Empty);
            }

            // The framework refuses a subject with line breaks.
            mail.Subject = (message.Subject ?? string.Empty).Replace("\r", " ").Replace("\n", " ");

            if (message.Headers.Contains(MimeKit.HeaderId.Date) && message.Date != DateTimeOffset.MinValue)
            {
                mail.DeliveryDate = message.Date.LocalDateTime;
            }
            if (!string.IsNullOrEmpty(message.MessageId))
            {
                mail.MessageId = "<" + message.MessageId + ">";
            }

            AddEntity(mail, message.Body);
            return mail;
        }

        private static void AddEntity(MailMessageEx mail, MimeKit.MimeEntity entity)
        {
            MimeKit.Multipart multipart = entity as MimeKit.Multipart;
            if (multipart != null)
            {
                foreach (MimeKit.MimeEntity child in multipart)
                {
                    AddEntity(mail, child);
                }
                return;
            }

            MimeKit.MessagePart messagePart = entity as MimeKit.MessagePart;
            if (messagePart != null)
            {
                if (messagePart.Message != null)
                {
                    mail.Children.Add(Convert(messagePart.Message));
                }
                return;
            }

            MimeKit.TextPart text = entity as MimeKit.TextPart;
            if (text != null && !text.IsAttachment && (text.IsPlain || text.IsHtml))
            {
                AddText(mail, text);
                return;
            }

            MimeKit.MimePart part = entity as MimeKit.MimePart;
            if (part != null)
            {
                mail.Attachments.Add(ToAttachment(part));
            }
        }

        private static void AddText(MailMessageEx mail, MimeKit.TextPart part)
        {
            string text = part.Text;
            if (part.IsHtml)
            {
                System.Net.Mime.ContentType type = new System.Net.Mime.ContentType("text/html");
                type.CharSet = "utf-8";
                mail.AlternateViews.Add(new AlternateView(new MemoryStream(Encoding.UTF8.GetBytes(text)), type));
                if (string.IsNullOrEmpty(mail.Body))
                {
                    mail.Body = text;
                    mail.IsBodyHtml = true;
                }
            }
            else if (mail.IsBodyHtml || string.IsNullOrEmpty(mail.Body))
            {
                mail.Body = text;
                mail.IsBodyHtml = false;
            }
            else
            {
                mail.Body += "\r\n" + text;
            }
        }

        private static Attachment ToAttachment(MimeKit.MimePart part)
        {
            MemoryStream content = new MemoryStream();
            if (part.Content != null)
            {
                part.Content.DecodeTo(content);
            }
            content.Position = 0;

            System.Net.Mime.ContentType type = new System.Net.Mime.ContentType();
            try
            {
                type.MediaType = part.ContentType.MimeType;
            }
            catch (FormatException)
            {
                type.MediaType = "application/octet-stream";
            }
            if (!string.IsNullOrEmpty(part.ContentType.Charset))
            {
                type.CharSet = part.ContentType.Charset;
            }
            if (!string.IsNullOrEmpty(part.ContentType.Name))
            {
                type.Name = part.ContentType.Name;
            }

            Attachment attachment = new Attachment(content, type);
            if (!string.IsNullOrEmpty(part.FileName))
            {
                attachment.ContentDisposition.FileName = part.FileName;
            }
            attachment.ContentDisposition.Inline = part.ContentDisposition != null && !part.ContentDisposition.IsAttachment;
            if (!string.IsNullOrEmpty(part.ContentId))
            {
                try
                {
                    attachment.ContentId = part.ContentId;
                }
                catch (ArgumentException)
                {
                    // A Content-ID the framework will not hold: the part stays a plain attachment.
                }
            }
            return attachment;
        }
    }
}
