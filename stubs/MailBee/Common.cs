// Stand-in for MailBee.NET (not served): the shared types the back end uses (licence key holder,
// exception, authentication and log types, XOAUTH2 key). The mail work itself is handed on to
// MailKit/MimeKit by the SmtpMail, ImapMail and Mime parts of this stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MailKit;

namespace MailBee
{
    /// <summary>Holds the licence key the host sets at start-up (MailKit needs none).</summary>
    public static class Global
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>A mail operation failed; ErrorCode is the failing operation's HResult.</summary>
    public class MailBeeException : Exception
    {
        public MailBeeException(string message) : base(message)
        {
            ErrorCode = HResult;
        }

        public MailBeeException(Exception innerException)
            : base(innerException.Message, innerException)
        {
            ErrorCode = innerException.HResult;
        }

        public int ErrorCode { get; protected set; }

        internal static Exception Wrap(Exception ex)
        {
            return ex is MailBeeException ? ex : new MailBeeException(ex);
        }
    }

    [Flags]
    public enum AuthenticationMethods
    {
        None = 0,
        Regular = 1,
        SaslXOAuth2 = 2,
        Auto = Regular | SaslXOAuth2
    }

    public enum LogMessageType
    {
        Info,
        ClientData,
        ServerData
    }

    public class LogEntry
    {
        public LogMessageType MessageType { get; set; }
        public string MessageText { get; set; }
        /// <summary>Set false by a handler to keep the entry out of the component's own log.</summary>
        public bool AddThisEntry { get; set; } = true;
    }

    public class LogNewEntryEventArgs : EventArgs
    {
        public LogNewEntryEventArgs(LogEntry entry) { NewEntry = entry; }
        public LogEntry NewEntry { get; private set; }
    }

    public delegate void LogNewEntryEventHandler(object sender, LogNewEntryEventArgs e);

    /// <summary>A component's session log; entries are raised through the component's LogNewEntry event.</summary>
    public class Logger
    {
        private readonly List<LogEntry> _entries = new List<LogEntry>();
        public bool Enabled { get; set; }
        public IList<LogEntry> Entries { get { return _entries; } }

        internal void Add(object sender, LogNewEntryEventHandler handler, LogMessageType type, string text)
        {
            if (!Enabled) return;
            var entry = new LogEntry { MessageType = type, MessageText = text };
            if (handler != null) handler(sender, new LogNewEntryEventArgs(entry));
            if (entry.AddThisEntry) _entries.Add(entry);
        }
    }

    /// <summary>MailKit protocol logger that passes each exchanged line on to a component's Logger.</summary>
    internal class ProtocolLog : IProtocolLogger
    {
        private readonly Action<LogMessageType, string> _write;

        public ProtocolLog(Action<LogMessageType, string> write) { _write = write; }

        public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

        public void LogConnect(Uri uri) { _write(LogMessageType.Info, "Connecting to " + uri); }
        public void LogClient(byte[] buffer, int offset, int count) { _write(LogMessageType.ClientData, Text(buffer, offset, count)); }
        public void LogServer(byte[] buffer, int offset, int count) { _write(LogMessageType.ServerData, Text(buffer, offset, count)); }
        public void Dispose() { }

        private string Text(byte[] buffer, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            // Credentials sent during authentication are masked before they reach the log.
            var secrets = AuthenticationSecretDetector == null ? null : AuthenticationSecretDetector.DetectSecrets(buffer, offset, count);
            if (secrets != null)
            {
                foreach (var secret in secrets)
                {
                    for (int i = 0; i < secret.Length; i++) copy[secret.StartIndex - offset + i] = (byte)'*';
                }
            }
            return Encoding.UTF8.GetString(copy).TrimEnd('\r', '\n');
        }
    }

    /// <summary>XOAUTH2 (SASL) initial client response built from an account and its access token.</summary>
    public class OAuth2
    {
        public static string GetXOAuthKeyStatic(string userEmail, string accessToken)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes("user=" + userEmail + "\u0001auth=Bearer " + accessToken + "\u0001\u0001"));
        }

        /// <summary>Reads the account and token back out of an XOAUTH2 key; false if it is not one.</summary>
        internal static bool TryParseXOAuthKey(string key, out string userEmail, out string accessToken)
        {
            userEmail = null;
            accessToken = null;
            try
            {
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(key ?? "")).Split('\u0001');
                userEmail = parts.Where(p => p.StartsWith("user=")).Select(p => p.Substring(5)).FirstOrDefault();
                accessToken = parts.Where(p => p.StartsWith("auth=Bearer ")).Select(p => p.Substring(12)).FirstOrDefault();
                return userEmail != null && accessToken != null;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

namespace MailBee.Security
{
    public enum SecurityProtocol
    {
        Auto,
        Tls1,
        Tls11,
        Tls12
    }

    public enum SslStartupMode
    {
        /// <summary>Plain connection unless the port is a TLS-on-connect port (MailKit's Auto).</summary>
        Manual,
        OnConnect,
        UseStartTls,
        UseStartTlsIfSupported
    }
}
