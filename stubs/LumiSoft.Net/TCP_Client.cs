// Stand-in for the TCP client base of the LumiSoft.Net mail library (not served by any registry),
// written from its callers. The connection is handed on to a MailKit mail service.
using System;
using MailKit.Security;

namespace LumiSoft.Net.TCP
{
    /// <summary>
    /// A client that talks to a server over one TCP connection, in clear or with TLS from the
    /// start.
    /// </summary>
    public abstract class TCP_Client : IDisposable
    {
        private readonly MailKit.MailService _service;

        protected TCP_Client(MailKit.MailService service)
        {
            _service = service;
        }

        /// <summary>Connects; with ssl, TLS starts at once (no STARTTLS is tried otherwise).</summary>
        public void Connect(string host, int port, bool ssl)
        {
            _service.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        /// <summary>Logs out and closes the connection; does nothing when not connected.</summary>
        public void Disconnect()
        {
            if (_service.IsConnected)
            {
                _service.Disconnect(true);
            }
        }

        public void Dispose()
        {
            _service.Dispose();
        }
    }
}
