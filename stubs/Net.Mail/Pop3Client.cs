// Stand-in for the POP3 client of the Net.Mail / Net.Mime mail library (not served by any
// registry), written from its callers. It hands the protocol work on to MailKit's Pop3Client and
// the parsing to MimeKit. POP3 message numbers start at 1; MailKit counts from 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailKit.Security;
using Net.Mime;

namespace Net.Mail
{
    /// <summary>One entry of the LIST answer: the message number on the server.</summary>
    public class Pop3ListItem
    {
        public Pop3ListItem(int messageId)
        {
            MessageId = messageId;
        }

        public int MessageId { get; private set; }
    }

    /// <summary>One entry of the UIDL answer: the message number and its unique id.</summary>
    public class Pop3UidlItem
    {
        public Pop3UidlItem(int messageId, string value)
        {
            MessageId = messageId;
            Value = value;
        }

        public int MessageId { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>
    /// A POP3 session. Nothing is sent until Authenticate(), so an instance can also be used only
    /// to parse message lines with RetrMimeEntity.
    /// </summary>
    public class Pop3Client : IDisposable
    {
        private readonly string _server;
        private readonly int _port;
        private readonly bool _useSsl;
        private readonly string _username;
        private readonly string _password;
        private MailKit.Net.Pop3.Pop3Client _client;

        public Pop3Client(string server, int port, bool useSsl, string username, string password)
        {
            _server = server;
            _port = port;
            _useSsl = useSsl;
            _username = username;
            _password = password;
        }

        /// <summary>Connects to the server (TLS from the start when SSL is asked for) and logs in.</summary>
        public void Authenticate()
        {
            if (_client == null)
            {
                _client = new MailKit.Net.Pop3.Pop3Client();
            }
            if (!_client.IsConnected)
            {
                _client.Connect(_server, _port, _useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
            }
            if (!_client.IsAuthenticated)
            {
                _client.Authenticate(_username, _password);
            }
        }

        /// <summary>Sends STAT and returns the number of messages in the mailbox.</summary>
        public int Stat()
        {
            return Session.GetMessageCount();
        }

        /// <summary>Sends LIST and returns one item per message.</summary>
        public List<Pop3ListItem> List()
        {
            IList<int> sizes = Session.GetMessageSizes();
            List<Pop3ListItem> items = new List<Pop3ListItem>(sizes.Count);
            for (int i = 0; i < sizes.Count; i++)
            {
                items.Add(new Pop3ListItem(i + 1));
            }
            return items;
        }

        /// <summary>Sends UIDL and returns the unique id of each message.</summary>
        public List<Pop3UidlItem> Uidl()
        {
            IList<string> uids = Session.GetMessageUids();
            List<Pop3UidlItem> items = new List<Pop3UidlItem>(uids.Count);
            for (int i = 0; i < uids.Count; i++)
            {
                items.Add(new Pop3UidlItem(i + 1, uids[i]));
            }
            return items;
        }

        /// <summary>
        /// Sends RETR and returns the message split into lines, without their terminators. The
        /// bytes are read as UTF-8 (plain ASCII mail is unchanged).
        /// </summary>
        public string[] RetrLines(Pop3ListItem item)
        {
            byte[] data;
            using (Stream stream = Session.GetStream(item.MessageId - 1))
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                data = buffer.ToArray();
            }

            string text = Encoding.UTF8.GetString(data);
            List<string> lines = new List<string>(text.Split('\n'));
            // The terminator of the last line does not start another line.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].EndsWith("\r", StringComparison.Ordinal))
                {
                    lines[i] = lines[i].Substring(0, lines[i].Length - 1);
                }
            }
            return lines.ToArray();
        }

        /// <summary>Parses message lines already read; does not use the network.</summary>
        public MimeEntity RetrMimeEntity(string[] lines)
        {
            return new MimeReader(lines).CreateMimeEntity();
        }

        /// <summary>Retrieves a message and converts it into a MailMessageEx.</summary>
        public MailMessageEx RetrMailMessageEx(Pop3ListItem item)
        {
            return RetrMimeEntity(RetrLines(item)).ToMailMessageEx();
        }

        /// <summary>Sends DELE: the server removes the message at QUIT unless RSET comes first.</summary>
        public void Dele(Pop3ListItem item)
        {
            Session.DeleteMessage(item.MessageId - 1);
        }

        public void Noop()
        {
            Session.NoOp();
        }

        /// <summary>Sends QUIT and closes the connection.</summary>
        public void Quit()
        {
            if (_client != null && _client.IsConnected)
            {
                _client.Disconnect(true);
            }
        }

        public void Dispose()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        private MailKit.Net.Pop3.Pop3Client Session
        {
            get
            {
                if (_client == null || !_client.IsAuthenticated)
                {
                    throw new InvalidOperationException("The POP3 session is not authenticated; call Authenticate() first.");
                }
                return _client;
            }
        }
    }
}
