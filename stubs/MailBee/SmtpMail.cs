// Stand-in for MailBee.NET's SMTP part (not served): composes a message and sends it through
// MailKit's SmtpClient to the first server in SmtpServers that accepts it (TLS mode, plain or
// XOAUTH2 login, timeout and chunking as set on the server entry).
using System;
using System.Collections;
using System.Collections.Generic;
using MailBee.Mime;
using MailBee.Security;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace MailBee.SmtpMail
{
    [Flags]
    public enum ExtendedSmtpOptions
    {
        None = 0,
        /// <summary>Never use the CHUNKING (BDAT) extension, even when the server offers it.</summary>
        NoChunking = 1,
        /// <summary>Never use the PIPELINING extension.</summary>
        NoPipelining = 2
    }

    public class SmtpServer
    {
        public string Name { get; set; }
        public int Port { get; set; } = 25;
        public string AccountName { get; set; }
        public string Password { get; set; }
        public AuthenticationMethods AuthMethods { get; set; } = AuthenticationMethods.None;
        public SslStartupMode SslMode { get; set; } = SslStartupMode.Manual;
        public SecurityProtocol SslProtocol { get; set; } = SecurityProtocol.Auto;
        public ExtendedSmtpOptions SmtpOptions { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Timeout { get; set; } = 100000;

        internal SecureSocketOptions SocketOptions
        {
            get
            {
                switch (SslMode)
                {
                    case SslStartupMode.OnConnect: return SecureSocketOptions.SslOnConnect;
                    case SslStartupMode.UseStartTls: return SecureSocketOptions.StartTls;
                    case SslStartupMode.UseStartTlsIfSupported: return SecureSocketOptions.StartTlsWhenAvailable;
                    default: return SecureSocketOptions.Auto;
                }
            }
        }
    }

    public class SmtpServerCollection : IEnumerable<SmtpServer>
    {
        private readonly List<SmtpServer> _items = new List<SmtpServer>();

        public int Count { get { return _items.Count; } }

        public void Add(SmtpServer server) { _items.Add(server); }

        public SmtpServer Add(string serverName, string accountName, string password, AuthenticationMethods authMethods)
        {
            var server = new SmtpServer { Name = serverName, AccountName = accountName, Password = password, AuthMethods = authMethods };
            _items.Add(server);
            return server;
        }

        public IEnumerator<SmtpServer> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Smtp : IDisposable
    {
        public Smtp()
        {
            Message = new MailMessage();
            SmtpServers = new SmtpServerCollection();
            Log = new Logger();
        }

        public event LogNewEntryEventHandler LogNewEntry;

        public Logger Log { get; private set; }
        public MailMessage Message { get; set; }
        public SmtpServerCollection SmtpServers { get; private set; }

        public EmailAddress From { get { return Message.From; } set { Message.From = value; } }
        public EmailAddressCollection To { get { return Message.To; } set { Message.To = value; } }
        public EmailAddressCollection Cc { get { return Message.Cc; } set { Message.Cc = value; } }
        public EmailAddressCollection Bcc { get { return Message.Bcc; } set { Message.Bcc = value; } }
        public EmailAddressCollection ReplyTo { get { return Message.ReplyTo; } set { Message.ReplyTo = value; } }
        public string Subject { get { return Message.Subject; } set { Message.Subject = value; } }
        public string BodyPlainText { get { return Message.BodyPlainText; } set { Message.BodyPlainText = value; } }
        public string BodyHtmlText { get { return Message.BodyHtmlText; } set { Message.BodyHtmlText = value; } }

        public bool AddAttachment(string filename)
        {
            return Message.Attachments.Add(filename);
        }

        /// <summary>
        /// Sends the message through the servers in order until one accepts it. Returns true when
        /// sent; a failure on every server throws MailBeeException with the last server's error.
        /// </summary>
        public bool Send()
        {
            if (SmtpServers.Count == 0) throw new MailBeeException("No SMTP server is specified.");
            MimeKit.MimeMessage mime;
            try
            {
                mime = Message.ToMimeMessage();
            }
            catch (Exception ex)
            {
                throw Fail(ex);
            }

            Exception last = null;
            foreach (var server in SmtpServers)
            {
                try
                {
                    SendThrough(server, mime);
                    return true;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            throw Fail(last);
        }

        private void SendThrough(SmtpServer server, MimeKit.MimeMessage mime)
        {
            var log = new ProtocolLog((type, text) => Write(type, text));
            using (var client = new SmtpClient(log))
            {
                client.Timeout = server.Timeout;
                client.Connect(server.Name, server.Port, server.SocketOptions);
                if ((server.SmtpOptions & ExtendedSmtpOptions.NoChunking) != 0) client.Capabilities &= ~SmtpCapabilities.Chunking;
                if ((server.SmtpOptions & ExtendedSmtpOptions.NoPipelining) != 0) client.Capabilities &= ~SmtpCapabilities.Pipelining;

                string user, token;
                if ((server.AuthMethods & AuthenticationMethods.SaslXOAuth2) != 0 && OAuth2.TryParseXOAuthKey(server.Password, out user, out token))
                {
                    client.Authenticate(new SaslMechanismOAuth2(user, token));
                }
                else if ((server.AuthMethods & AuthenticationMethods.Regular) != 0
                    && client.Capabilities.HasFlag(SmtpCapabilities.Authentication) && !string.IsNullOrEmpty(server.AccountName))
                {
                    client.Authenticate(server.AccountName, server.Password ?? string.Empty);
                }
                client.Send(mime);
                client.Disconnect(true);
            }
        }

        private Exception Fail(Exception ex)
        {
            Write(LogMessageType.Info, "Error: " + ex.Message);
            return MailBeeException.Wrap(ex);
        }

        private void Write(LogMessageType type, string text)
        {
            Log.Add(this, LogNewEntry, type, text);
        }

        public void Dispose() { }
    }
}
