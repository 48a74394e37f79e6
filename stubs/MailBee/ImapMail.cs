// Stand-in for MailBee.NET's IMAP part (not served): connects, logs in, selects a folder,
// searches, downloads, moves and deletes messages through MailKit's ImapClient; downloaded
// messages are parsed by MimeKit. Every failure comes out as MailBeeException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MailBee.Mime;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

namespace MailBee.ImapMail
{
    [Flags]
    public enum FolderFlags
    {
        None = 0,
        Inbox = 1,
        Sent = 2,
        Drafts = 4,
        Trash = 8,
        Junk = 16,
        All = 32,
        Archive = 64,
        Flagged = 128
    }

    public class Folder
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public FolderFlags Flags { get; set; }
    }

    public class FolderCollection : IEnumerable<Folder>
    {
        private readonly List<Folder> _items = new List<Folder>();
        public int Count { get { return _items.Count; } }
        internal void Add(Folder folder) { _items.Add(folder); }
        public IEnumerator<Folder> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Message numbers or UIDs a search returned.</summary>
    public class MessageIndexCollection : IEnumerable
    {
        private readonly List<long> _items;
        internal MessageIndexCollection(IEnumerable<long> items) { _items = items.ToList(); }
        public int Count { get { return _items.Count; } }
        public long this[int index] { get { return _items[index]; } }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override string ToString() { return string.Join(",", _items); }
    }

    public class Imap : IDisposable
    {
        private readonly ImapClient _client;
        private IMailFolder _folder;

        public Imap() : this(Global.LicenseKey) { }

        /// <summary>
        /// The licence key is ignored and never checked in this stub. MailBee.NET rejects an
        /// invalid key with an exception.
        /// </summary>
        public Imap(string licenseKey)
        {
            _client = new ImapClient();
        }

        /// <summary>Milliseconds.</summary>
        public int Timeout { get { return _client.Timeout; } set { _client.Timeout = value; } }
        /// <summary>Mark a message as seen when DownloadEntireMessage fetches it.</summary>
        public bool SetSeenForEntireMessages { get; set; }
        public bool IsConnected { get { return _client.IsConnected; } }

        /// <summary>Connects (port 0: the default port; TLS on 993, STARTTLS when offered).</summary>
        public bool Connect(string serverName, int port)
        {
            return Run(() => _client.Connect(serverName, port, SecureSocketOptions.Auto));
        }

        public bool Login(string accountName, string password)
        {
            return Run(() => _client.Authenticate(accountName, password ?? string.Empty));
        }

        public bool SelectFolder(string folderName)
        {
            return Run(() =>
            {
                _folder = string.Equals(folderName, "INBOX", StringComparison.OrdinalIgnoreCase) ? _client.Inbox : _client.GetFolder(folderName);
                _folder.Open(FolderAccess.ReadWrite);
            });
        }

        /// <summary>Runs a raw IMAP SEARCH (e.g. "UNSEEN") on the selected folder.</summary>
        public MessageIndexCollection Search(bool returnUids, string searchCondition, string charset)
        {
            // The charset argument is never used here. MailBee.NET passes it to the server along
            // with the SEARCH command.
            return Run(() =>
            {
                var imapFolder = Selected() as ImapFolder;
                var uids = imapFolder != null
                    ? imapFolder.Search(string.IsNullOrWhiteSpace(searchCondition) ? "ALL" : searchCondition).UniqueIds
                    : Selected().Search(SearchQuery.NotSeen);
                if (returnUids) return new MessageIndexCollection(uids.Select(u => (long)u.Id));
                var summaries = Selected().Fetch(uids, MessageSummaryItems.UniqueId);
                return new MessageIndexCollection(summaries.Select(s => (long)s.Index + 1));
            });
        }

        public MailMessage DownloadEntireMessage(long index, bool indexIsUid)
        {
            return Run(() =>
            {
                var folder = Selected();
                var uid = indexIsUid ? new UniqueId((uint)index) : folder.Fetch((int)index - 1, (int)index - 1, MessageSummaryItems.UniqueId).First().UniqueId;
                var summary = folder.Fetch(new[] { uid }, MessageSummaryItems.InternalDate).FirstOrDefault();
                var mime = folder.GetMessage(uid);
                if (SetSeenForEntireMessages) folder.AddFlags(uid, MessageFlags.Seen, true);
                return MailMessage.FromMimeMessage(mime, uid.Id, summary == null ? null : summary.InternalDate);
            });
        }

        /// <summary>Lists all folders of the account with their special-use flags.</summary>
        public FolderCollection DownloadFolders()
        {
            return Run(() =>
            {
                var collection = new FolderCollection();
                foreach (var ns in _client.PersonalNamespaces)
                {
                    foreach (var folder in _client.GetFolders(ns, false))
                    {
                        collection.Add(new Folder { Name = folder.FullName, ShortName = folder.Name, Flags = FlagsOf(folder) });
                    }
                }
                return collection;
            });
        }

        public Folder GetSpecialFolder(FolderCollection folders, FolderFlags flag)
        {
            return folders == null ? null : folders.FirstOrDefault(f => (f.Flags & flag) != 0);
        }

        /// <summary>Moves the messages (a set such as "5" or "1:3,7") of the selected folder.</summary>
        public bool MoveMessages(string messageIndexSet, bool indexIsUid, string targetFolderName)
        {
            return Run(() =>
            {
                var target = _client.GetFolder(targetFolderName);
                Selected().MoveTo(Uids(messageIndexSet, indexIsUid), target);
            });
        }

        /// <summary>Flags the messages as deleted and expunges them.</summary>
        public bool DeleteMessages(string messageIndexSet, bool indexIsUid)
        {
            // This stub expunges the messages at once. Without UIDPLUS it uses a plain EXPUNGE,
            // which also removes any other message in the folder already flagged as deleted.
            // MailBee.NET's DeleteMessages only sets the deleted flag and leaves removal to a
            // later expunge or folder close.
            return Run(() =>
            {
                var uids = Uids(messageIndexSet, indexIsUid);
                var folder = Selected();
                folder.AddFlags(uids, MessageFlags.Deleted, true);
                if (_client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) folder.Expunge(uids);
                else folder.Expunge();
            });
        }

        public bool Disconnect()
        {
            return Run(() => { if (_client.IsConnected) _client.Disconnect(true); });
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private IMailFolder Selected()
        {
            if (_folder == null) throw new MailBeeException("No folder is selected.");
            return _folder;
        }

        private IList<UniqueId> Uids(string set, bool isUid)
        {
            if (isUid)
            {
                UniqueIdSet uids;
                if (!UniqueIdSet.TryParse(set, out uids)) throw new MailBeeException("Invalid message set: " + set);
                return uids;
            }
            var numbers = set.Split(',').Select(s => int.Parse(s.Trim()) - 1).ToList();
            return Selected().Fetch(numbers, MessageSummaryItems.UniqueId).Select(s => s.UniqueId).ToList();
        }

        private static FolderFlags FlagsOf(IMailFolder folder)
        {
            var flags = FolderFlags.None;
            var attributes = folder.Attributes;
            if (attributes.HasFlag(FolderAttributes.Inbox)) flags |= FolderFlags.Inbox;
            if (attributes.HasFlag(FolderAttributes.Sent)) flags |= FolderFlags.Sent;
            if (attributes.HasFlag(FolderAttributes.Drafts)) flags |= FolderFlags.Drafts;
            if (attributes.HasFlag(FolderAttributes.Trash)) flags |= FolderFlags.Trash;
            if (attributes.HasFlag(FolderAttributes.Junk)) flags |= FolderFlags.Junk;
            if (attributes.HasFlag(FolderAttributes.All)) flags |= FolderFlags.All;
            if (attributes.HasFlag(FolderAttributes.Archive)) flags |= FolderFlags.Archive;
            if (attributes.HasFlag(FolderAttributes.Flagged)) flags |= FolderFlags.Flagged;
            return flags;
        }

        private static bool Run(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                throw MailBeeException.Wrap(ex);
            }
        }

        private static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                throw MailBeeException.Wrap(ex);
            }
        }
    }
}
