// Stand-in for MailBee.NET's MIME part (not served): a mail message (addresses, bodies,
// attachments, headers) that is turned into a MimeKit message for sending and built from a
// MimeKit message when read from a server. MimeKit does the MIME work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Text;

namespace MailBee.Mime
{
    public enum MessageBodyType
    {
        PlainText,
        Html
    }

    [Flags]
    public enum ImportBodyOptions
    {
        None = 0,
        /// <summary>Files the HTML refers to become inline parts of the message.</summary>
        ImportRelatedFiles = 1,
        /// <summary>Like ImportRelatedFiles, for files named by a file path or file:// URI.</summary>
        ImportRelatedFilesFromUris = 2,
        /// <summary>Imported files are kept as (inline) attachments of the message.</summary>
        ConvertEmbeddedToAttachments = 4,
        /// <summary>Relative links that are not imported are made absolute against the HTML file's folder.</summary>
        ConvertRelativePathsToAbsolute = 8
    }

    public enum HtmlToPlainAutoConvert
    {
        None,
        IfNoPlain,
        IfHtml
    }

    public enum MailPriority
    {
        None,
        Highest,
        High,
        Normal,
        Low,
        Lowest
    }

    public class MessageParserConfig
    {
        /// <summary>When the plain-text body is made from the HTML body.</summary>
        public HtmlToPlainAutoConvert HtmlToPlainMode { get; set; } = HtmlToPlainAutoConvert.IfNoPlain;
    }

    /// <summary>One address ("Name &lt;a@b.c&gt;"), as set by the caller or read from a message.</summary>
    public class EmailAddress
    {
        private string _asString;

        public string Email { get; set; }
        public string DisplayName { get; set; }

        public string AsString
        {
            get
            {
                if (_asString != null) return _asString;
                if (string.IsNullOrEmpty(Email)) return string.Empty;
                return string.IsNullOrEmpty(DisplayName) ? Email : new MailboxAddress(DisplayName, Email).ToString();
            }
            set
            {
                _asString = value;
                MailboxAddress mailbox;
                if (!string.IsNullOrWhiteSpace(value) && MailboxAddress.TryParse(value, out mailbox))
                {
                    Email = mailbox.Address;
                    DisplayName = mailbox.Name ?? string.Empty;
                }
                else
                {
                    Email = value;
                    DisplayName = string.Empty;
                }
            }
        }

        internal MailboxAddress ToMailbox()
        {
            if (string.IsNullOrWhiteSpace(Email)) return null;
            return new MailboxAddress(DisplayName ?? string.Empty, Email.Trim());
        }

        internal static EmailAddress FromMailbox(InternetAddressList list)
        {
            var mailbox = list == null ? null : list.Mailboxes.FirstOrDefault();
            var address = new EmailAddress();
            if (mailbox != null)
            {
                address.Email = mailbox.Address;
                address.DisplayName = mailbox.Name ?? string.Empty;
            }
            return address;
        }

        public override string ToString() { return AsString; }
    }

    /// <summary>Address list; AsString takes addresses separated by ',' or ';'.</summary>
    public class EmailAddressCollection
    {
        private readonly List<EmailAddress> _items = new List<EmailAddress>();

        public int Count { get { return _items.Count; } }

        public string AsString
        {
            get { return string.Join(", ", _items.Select(a => a.AsString)); }
            set
            {
                _items.Clear();
                foreach (var part in Split(value))
                {
                    _items.Add(new EmailAddress { AsString = part });
                }
            }
        }

        internal IEnumerable<MailboxAddress> ToMailboxes()
        {
            return _items.Select(a => a.ToMailbox()).Where(m => m != null);
        }

        internal static EmailAddressCollection From(InternetAddressList list)
        {
            var collection = new EmailAddressCollection();
            if (list != null)
            {
                foreach (var mailbox in list.Mailboxes)
                {
                    collection._items.Add(new EmailAddress { Email = mailbox.Address, DisplayName = mailbox.Name ?? string.Empty });
                }
            }
            return collection;
        }

        /// <summary>Splits on ',' and ';' outside quoted names and angle brackets.</summary>
        internal static IEnumerable<string> Split(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) yield break;
            var current = new StringBuilder();
            bool quoted = false;
            int angle = 0;
            foreach (char c in value)
            {
                if (c == '"') quoted = !quoted;
                else if (c == '<' && !quoted) angle++;
                else if (c == '>' && !quoted && angle > 0) angle--;
                if ((c == ',' || c == ';') && !quoted && angle == 0)
                {
                    if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.ToString().Trim().Length > 0) yield return current.ToString().Trim();
        }

        public override string ToString() { return AsString; }
    }

    /// <summary>An attachment: a file to send (optionally inline, with a content id) or a received part.</summary>
    public class Attachment
    {
        internal Attachment(string filename, byte[] content, string contentId, string contentType)
        {
            FilenameOriginal = filename;
            Content = content;
            ContentID = contentId;
            ContentType = contentType;
        }

        public string FilenameOriginal { get; private set; }
        public string Filename { get { return FilenameOriginal; } }
        public string ContentID { get; private set; }
        public string ContentType { get; private set; }
        public bool IsInline { get { return !string.IsNullOrEmpty(ContentID); } }
        public byte[] Content { get; private set; }
        /// <summary>Full path of the file the last SaveToFolder wrote.</summary>
        public string SavedAs { get; private set; }

        /// <summary>
        /// Writes the attachment into the folder. Without overwrite, an existing file of the same
        /// name is kept and the attachment is written as "name[1].ext", "name[2].ext", ...
        /// </summary>
        public bool SaveToFolder(string folderName, bool overwrite)
        {
            try
            {
                var name = SafeFileName(FilenameOriginal);
                var path = Path.Combine(folderName, name);
                for (int i = 1; !overwrite && File.Exists(path); i++)
                {
                    path = Path.Combine(folderName, Path.GetFileNameWithoutExtension(name) + "[" + i + "]" + Path.GetExtension(name));
                }
                File.WriteAllBytes(path, Content ?? new byte[0]);
                SavedAs = path;
                return true;
            }
            catch (Exception ex)
            {
                throw MailBeeException.Wrap(ex);
            }
        }

        private static string SafeFileName(string name)
        {
            // Only the file name part is used, so a received name can't point outside the folder.
            var fileName = string.IsNullOrWhiteSpace(name) ? "attachment.dat" : Path.GetFileName(name.Replace('\\', '/'));
            foreach (var c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
            return string.IsNullOrWhiteSpace(fileName) ? "attachment.dat" : fileName;
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> _items = new List<Attachment>();

        public int Count { get { return _items.Count; } }
        public Attachment this[int index] { get { return _items[index]; } }

        /// <summary>Adds a file (read now; a missing file throws MailBeeException).</summary>
        public bool Add(string filename)
        {
            return Add(filename, Path.GetFileName(filename), null);
        }

        /// <summary>Adds a file under the given name; with a content id it is an inline part.</summary>
        public bool Add(string filename, string targetFilename, string contentID)
        {
            byte[] content;
            try
            {
                content = File.ReadAllBytes(filename);
            }
            catch (Exception ex)
            {
                throw MailBeeException.Wrap(ex);
            }
            _items.Add(new Attachment(targetFilename, content, contentID, MimeTypes.GetMimeType(targetFilename)));
            return true;
        }

        internal void Add(Attachment attachment) { _items.Add(attachment); }

        public IEnumerator<Attachment> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class MailMessage
    {
        private string _bodyPlainText = string.Empty;
        private bool _received;

        public MailMessage()
        {
            From = new EmailAddress();
            To = new EmailAddressCollection();
            Cc = new EmailAddressCollection();
            Bcc = new EmailAddressCollection();
            ReplyTo = new EmailAddressCollection();
            Attachments = new AttachmentCollection();
            Parser = new MessageParserConfig();
            Priority = MailPriority.None;
            Subject = string.Empty;
            BodyHtmlText = string.Empty;
            Charset = "utf-8";
        }

        public EmailAddress From { get; set; }
        public EmailAddressCollection To { get; set; }
        public EmailAddressCollection Cc { get; set; }
        public EmailAddressCollection Bcc { get; set; }
        public EmailAddressCollection ReplyTo { get; set; }
        public string Subject { get; set; }
        public string BodyHtmlText { get; set; }

        /// <summary>
        /// The plain-text body. For a message read from a server it is made from the HTML body as
        /// Parser.HtmlToPlainMode says; a message being composed keeps what was set.
        /// </summary>
        public string BodyPlainText
        {
            get
            {
                bool convert = _received && (Parser.HtmlToPlainMode == HtmlToPlainAutoConvert.IfHtml
                    || (Parser.HtmlToPlainMode == HtmlToPlainAutoConvert.IfNoPlain && string.IsNullOrEmpty(_bodyPlainText)));
                if (convert && !string.IsNullOrEmpty(BodyHtmlText))
                {
                    return HtmlToPlain(BodyHtmlText);
                }
                return _bodyPlainText;
            }
            set { _bodyPlainText = value ?? string.Empty; }
        }

        public string XMailer { get; set; }
        public AttachmentCollection Attachments { get; private set; }
        public MessageParserConfig Parser { get; private set; }
        public string MessageID { get; set; }
        public string Charset { get; set; }
        public DateTime Date { get; set; }
        public DateTime DateReceived { get; set; }
        public MailPriority Priority { get; set; }
        public string RawHeader { get; private set; }
        public long UidOnServer { get; internal set; }

        /// <summary>
        /// Loads the body from a file. For HTML, links to local files can be imported as inline
        /// parts (ImportRelatedFiles[FromUris]) and relative links made absolute
        /// (ConvertRelativePathsToAbsolute), both against the file's folder.
        /// </summary>
        public bool LoadBodyText(string filename, MessageBodyType bodyType, Encoding charset, ImportBodyOptions importOptions)
        {
            string text;
            try
            {
                text = charset == null ? File.ReadAllText(filename) : File.ReadAllText(filename, charset);
            }
            catch (Exception ex)
            {
                throw MailBeeException.Wrap(ex);
            }

            if (bodyType == MessageBodyType.PlainText)
            {
                BodyPlainText = text;
                return true;
            }

            var baseFolder = Path.GetDirectoryName(Path.GetFullPath(filename));
            bool import = (importOptions & (ImportBodyOptions.ImportRelatedFiles | ImportBodyOptions.ImportRelatedFilesFromUris)) != 0;
            bool absolute = (importOptions & ImportBodyOptions.ConvertRelativePathsToAbsolute) != 0;
            BodyHtmlText = Regex.Replace(text, "(?i)\\b(src|href|background)(\\s*=\\s*)([\"'])(.*?)\\3", m =>
            {
                var link = m.Groups[4].Value;
                var local = LocalPath(link, baseFolder, (importOptions & ImportBodyOptions.ImportRelatedFilesFromUris) != 0);
                if (import && local != null && File.Exists(local) && !m.Groups[1].Value.Equals("href", StringComparison.OrdinalIgnoreCase))
                {
                    var cid = Guid.NewGuid().ToString("N");
                    Attachments.Add(local, Path.GetFileName(local), cid);
                    return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + "cid:" + cid + m.Groups[3].Value;
                }
                if (absolute && IsRelative(link))
                {
                    return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + Path.GetFullPath(Path.Combine(baseFolder, link)) + m.Groups[3].Value;
                }
                return m.Value;
            });
            return true;
        }

        /// <summary>
        /// Saves the inline parts into a temporary folder and returns the HTML body with each
        /// "cid:" reference pointing at its saved file. The body itself is not changed.
        /// </summary>
        public string GetHtmlAndSaveRelatedFiles()
        {
            var html = BodyHtmlText ?? string.Empty;
            var inline = Attachments.Where(a => a.IsInline).ToList();
            if (inline.Count == 0) return html;
            var folder = Path.Combine(Path.GetTempPath(), "MailBee", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var attachment in inline)
            {
                attachment.SaveToFolder(folder, false);
                html = html.Replace("cid:" + attachment.ContentID, new Uri(attachment.SavedAs).AbsoluteUri);
            }
            return html;
        }

        /// <summary>The text of an HTML body: tag-free, a line break per block, scripts and styles left out.</summary>
        private static string HtmlToPlain(string html)
        {
            var text = new StringBuilder();
            bool skip = false;
            using (var reader = new StringReader(html))
            {
                var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };
                HtmlToken token;
                while (tokenizer.ReadNextToken(out token))
                {
                    var tag = token as HtmlTagToken;
                    if (tag != null)
                    {
                        if (tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Style) skip = !tag.IsEndTag;
                        else if (tag.Id == HtmlTagId.Br || ((tag.Id == HtmlTagId.P || tag.Id == HtmlTagId.Div || tag.Id == HtmlTagId.TR || tag.Id == HtmlTagId.LI) && tag.IsEndTag)) text.Append("\r\n");
                        continue;
                    }
                    var data = token as HtmlDataToken;
                    if (data != null && !skip) text.Append(data.Data);
                }
            }
            return text.ToString().Trim();
        }

        private static bool IsRelative(string link)
        {
            if (string.IsNullOrWhiteSpace(link) || link.StartsWith("#") || link.StartsWith("/") || link.StartsWith("\\")) return false;
            Uri uri;
            return !Uri.TryCreate(link, UriKind.Absolute, out uri);
        }

        private static string LocalPath(string link, string baseFolder, bool allowUris)
        {
            if (IsRelative(link)) return Path.GetFullPath(Path.Combine(baseFolder, link));
            Uri uri;
            if (allowUris && Uri.TryCreate(link, UriKind.Absolute, out uri) && uri.IsFile) return uri.LocalPath;
            return null;
        }

        /// <summary>The MimeKit message to send: addresses, subject, X-Mailer, bodies, attachments.</summary>
        internal MimeMessage ToMimeMessage()
        {
            var message = new MimeMessage();
            var from = From.ToMailbox();
            if (from != null) message.From.Add(from);
            message.To.AddRange(To.ToMailboxes());
            message.Cc.AddRange(Cc.ToMailboxes());
            message.Bcc.AddRange(Bcc.ToMailboxes());
            message.ReplyTo.AddRange(ReplyTo.ToMailboxes());
            message.Subject = Subject ?? string.Empty;
            if (!string.IsNullOrEmpty(XMailer)) message.Headers.Add("X-Mailer", XMailer);
            if (!string.IsNullOrEmpty(MessageID)) message.MessageId = MessageID;
            // Highest and High both become MimeKit's Urgent, and Low and Lowest both become
            // NonUrgent. Normal and None set no priority at all, so the five levels collapse to
            // three. MailBee.NET writes each of the five levels as its own X-Priority value.
            switch (Priority)
            {
                case MailPriority.Highest:
                case MailPriority.High: message.Priority = MessagePriority.Urgent; break;
                case MailPriority.Low:
                case MailPriority.Lowest: message.Priority = MessagePriority.NonUrgent; break;
            }

            // The Charset property plays no part in sending here, because BodyBuilder encodes the
            // text parts as UTF-8. MailBee.NET encodes the bodies in the message's Charset.
            var builder = new BodyBuilder();
            if (!string.IsNullOrEmpty(_bodyPlainText)) builder.TextBody = _bodyPlainText;
            if (!string.IsNullOrEmpty(BodyHtmlText)) builder.HtmlBody = BodyHtmlText;
            foreach (var attachment in Attachments)
            {
                var contentType = ContentType.Parse(attachment.ContentType ?? "application/octet-stream");
                if (attachment.IsInline)
                {
                    var part = builder.LinkedResources.Add(attachment.FilenameOriginal, attachment.Content, contentType);
                    part.ContentId = attachment.ContentID;
                }
                else
                {
                    builder.Attachments.Add(attachment.FilenameOriginal, attachment.Content, contentType);
                }
            }
            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>Reads a MimeKit message as received from a server.</summary>
        internal static MailMessage FromMimeMessage(MimeMessage mime, long uid, DateTimeOffset? received)
        {
            var message = new MailMessage
            {
                _received = true,
                From = EmailAddress.FromMailbox(mime.From),
                To = EmailAddressCollection.From(mime.To),
                Cc = EmailAddressCollection.From(mime.Cc),
                Bcc = EmailAddressCollection.From(mime.Bcc),
                ReplyTo = EmailAddressCollection.From(mime.ReplyTo),
                Subject = mime.Subject,
                BodyHtmlText = mime.HtmlBody ?? string.Empty,
                BodyPlainText = mime.TextBody,
                MessageID = mime.MessageId,
                Date = mime.Date.LocalDateTime,
                DateReceived = received.HasValue ? received.Value.LocalDateTime : DateTime.MinValue,
                UidOnServer = uid
            };
            var textPart = mime.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment);
            if (textPart != null && textPart.ContentType.Charset != null) message.Charset = textPart.ContentType.Charset;
            message.XMailer = mime.Headers[HeaderId.XMailer];
            switch (mime.Priority)
            {
                case MessagePriority.Urgent: message.Priority = MailPriority.High; break;
                case MessagePriority.NonUrgent: message.Priority = MailPriority.Low; break;
                default: message.Priority = mime.Headers.Contains(HeaderId.Priority) || mime.Headers.Contains(HeaderId.XPriority) ? MailPriority.Normal : MailPriority.None; break;
            }
            using (var stream = new MemoryStream())
            {
                mime.Headers.WriteTo(stream);
                message.RawHeader = Encoding.UTF8.GetString(stream.ToArray());
            }
            foreach (var part in mime.Attachments.OfType<MimePart>())
            {
                using (var content = new MemoryStream())
                {
                    if (part.Content != null) part.Content.DecodeTo(content);
                    message.Attachments.Add(new Attachment(part.FileName, content.ToArray(), part.ContentId, part.ContentType.MimeType));
                }
            }
            return message;
        }
    }
}
