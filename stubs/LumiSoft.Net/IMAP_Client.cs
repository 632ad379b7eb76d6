// Stand-in for the IMAP client of the LumiSoft.Net mail library (not served by any registry),
// written from its callers. The protocol work is handed on to MailKit's ImapClient.
using System;
using System.Collections.Generic;
using System.IO;
using LumiSoft.Net.IMAP;
using LumiSoft.Net.TCP;
using MailKit;
using MailKit.Net.Imap;

namespace LumiSoft.Net.IMAP.Client
{
    /// <summary>One message returned by IMAP_Client.FetchMessages.</summary>
    public class IMAP_FetchItem
    {
        public IMAP_FetchItem(long uid, byte[] messageData, DateTime internalDate)
        {
            UID = uid;
            MessageData = messageData;
            InternalDate = internalDate;
        }

        public long UID { get; private set; }

        /// <summary>When the server received the message (local time); only with the InternalDate flag.</summary>
        public DateTime InternalDate { get; private set; }

        /// <summary>The raw message, or null when it was not asked for.</summary>
        public byte[] MessageData { get; private set; }
    }

    /// <summary>An IMAP session: connect, log in, list and select folders, fetch and delete messages.</summary>
    public class IMAP_Client : TCP_Client
    {
        private readonly ImapClient _client;
        private IMailFolder _selected;

        public IMAP_Client() : this(new ImapClient())
        {
        }

        private IMAP_Client(ImapClient client) : base(client)
        {
            _client = client;
        }

        public void Authenticate(string userName, string password)
        {
            _client.Authenticate(userName, password);
        }

        /// <summary>The full names of all folders in the personal namespaces, INBOX included.</summary>
        public string[] GetFolders()
        {
            List<string> names = new List<string>();
            foreach (FolderNamespace folderNamespace in _client.PersonalNamespaces)
            {
                foreach (IMailFolder folder in _client.GetFolders(folderNamespace))
                {
                    if (!names.Contains(folder.FullName))
                    {
                        names.Add(folder.FullName);
                    }
                }
            }
            if (_client.Inbox != null && !names.Contains(_client.Inbox.FullName))
            {
                names.Insert(0, _client.Inbox.FullName);
            }
            return names.ToArray();
        }

        /// <summary>Selects a folder (IMAP SELECT) for the fetches that follow.</summary>
        public void SelectFolder(string folder)
        {
            IMailFolder mailFolder = _client.GetFolder(folder);
            mailFolder.Open(FolderAccess.ReadWrite);
            _selected = mailFolder;
        }

        /// <summary>The UIDVALIDITY of the selected folder.</summary>
        public long UIDValidity
        {
            get { return SelectedFolder.UidValidity; }
        }

        /// <summary>
        /// Fetches the messages of the set from the selected folder, taking the set as UIDs when
        /// uidFetch is true, else as message numbers; numbers or UIDs with no message are left out.
        /// The UID is always filled; InternalDate only with its flag; MessageData only with the
        /// Message flag, and then the message is marked \Seen only when setSeenFlag is true.
        /// </summary>
        public IMAP_FetchItem[] FetchMessages(IMAP_SequenceSet sequenceSet, IMAP_FetchItem_Flags fetchFlags, bool setSeenFlag, bool uidFetch)
        {
            if (sequenceSet == null)
            {
                throw new ArgumentNullException("sequenceSet");
            }
            IMailFolder folder = SelectedFolder;
            FetchRequest request = new FetchRequest((fetchFlags & IMAP_FetchItem_Flags.InternalDate) != 0
                ? MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate
                : MessageSummaryItems.UniqueId);
            List<IMessageSummary> summaries = new List<IMessageSummary>();

            if (uidFetch)
            {
                foreach (long[] range in sequenceSet.Ranges)
                {
                    UniqueIdRange uids = new UniqueIdRange(ToUniqueId(range[0]), ToUniqueId(range[1]));
                    summaries.AddRange(folder.Fetch(uids, request));
                }
            }
            else
            {
                List<int> indexes = new List<int>();
                int count = folder.Count;
                foreach (long[] range in sequenceSet.Ranges)
                {
                    long first = Math.Min(range[0], count);
                    long last = Math.Min(range[1], count);
                    for (long number = first; number <= last && number >= 1; number++)
                    {
                        if (!indexes.Contains((int)number - 1))
                        {
                            indexes.Add((int)number - 1);
                        }
                    }
                }
                if (indexes.Count > 0)
                {
                    summaries.AddRange(folder.Fetch(indexes, request));
                }
            }

            List<IMAP_FetchItem> items = new List<IMAP_FetchItem>();
            List<uint> seen = new List<uint>();
            foreach (IMessageSummary summary in summaries)
            {
                if (seen.Contains(summary.UniqueId.Id))
                {
                    continue;
                }
                seen.Add(summary.UniqueId.Id);

                byte[] data = null;
                if ((fetchFlags & IMAP_FetchItem_Flags.Message) != 0)
                {
                    using (Stream stream = folder.GetStream(summary.UniqueId))
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        data = buffer.ToArray();
                    }
                    if (setSeenFlag)
                    {
                        folder.Store(summary.UniqueId, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Seen) { Silent = true });
                    }
                }
                DateTime internalDate = summary.InternalDate.HasValue ? summary.InternalDate.Value.LocalDateTime : DateTime.MinValue;
                items.Add(new IMAP_FetchItem(summary.UniqueId.Id, data, internalDate));
            }
            return items.ToArray();
        }

        /// <summary>
        /// Marks the messages of the set in the selected folder \Deleted and expunges the folder,
        /// taking the set as UIDs when uidDeleteMessages is true, else as message numbers.
        /// </summary>
        public void DeleteMessages(IMAP_SequenceSet sequenceSet, bool uidDeleteMessages)
        {
            List<UniqueId> uids = new List<UniqueId>();
            foreach (IMAP_FetchItem item in FetchMessages(sequenceSet, IMAP_FetchItem_Flags.UID, false, uidDeleteMessages))
            {
                uids.Add(ToUniqueId(item.UID));
            }
            if (uids.Count > 0)
            {
                SelectedFolder.AddFlags(uids, MessageFlags.Deleted, true);
                SelectedFolder.Expunge();
            }
        }

        private IMailFolder SelectedFolder
        {
            get
            {
                if (_selected == null || !_selected.IsOpen)
                {
                    throw new InvalidOperationException("No IMAP folder is selected; call SelectFolder() first.");
                }
                return _selected;
            }
        }

        private static UniqueId ToUniqueId(long value)
        {
            return value >= uint.MaxValue ? UniqueId.MaxValue : new UniqueId((uint)Math.Max(1, value));
        }
    }
}
