using System;
using System.Globalization;
using System.IO;

namespace Renridor.ServiceDesk.Infrastructure.PFileSystemStorage
{
    /// <summary>
    /// The name of one file of the store: "&lt;documentId&gt;_&lt;revisionId&gt;_&lt;status&gt;.json" in the
    /// store's folder. A document ID is a GUID without hyphens; a revision ID is
    /// "&lt;sequence number&gt;-&lt;GUID without hyphens&gt;". The status tells whether the file is being
    /// written, completed, a lock on the document or a deleted marker.
    /// </summary>
    public class DocumentFileName
    {
        public const string StatusCompleted = "completed";
        public const string StatusWriting = "writing";
        public const string StatusLock = "lock";
        public const string StatusDeleted = "deleted";

        private const string Extension = ".json";

        private readonly string _basePath;
        private readonly string _documentID;
        private readonly RevisionIdInfo _revisionIdExt;
        private string _status;

        public DocumentFileName(DocumentFileInfo fileInfo)
            : this(fileInfo.BasePath, fileInfo.DocumentID, new RevisionIdInfo(fileInfo.RevisionID), fileInfo.Status)
        {
        }

        private DocumentFileName(string basePath, string documentID, RevisionIdInfo revisionIdExt, string status)
        {
            _basePath = basePath;
            _documentID = documentID;
            _revisionIdExt = revisionIdExt;
            _status = status;
        }

        /// <summary>
        /// The writing file of the first revision of a new document.
        /// </summary>
        public static DocumentFileName ConstructNewWritingDocumentFileName(string basePath)
        {
            return new DocumentFileName(basePath, Guid.NewGuid().ToString("N"), RevisionIdInfo.Construct(1), StatusWriting);
        }

        /// <summary>
        /// The writing file of the revision that follows the given sequence number.
        /// </summary>
        public static DocumentFileName ConstructNewRevisionWritingDocumentFileName(string basePath, string documentID, long lastSequenceRevisionNumber)
        {
            return new DocumentFileName(basePath, documentID, RevisionIdInfo.Construct(lastSequenceRevisionNumber + 1), StatusWriting);
        }

        /// <summary>
        /// The lock file of a document. Its revision has no sequence number, so it sorts after
        /// every revision of the document.
        /// </summary>
        public static DocumentFileName CreateLockDocumentFileName(string basePath, string documentID)
        {
            return new DocumentFileName(basePath, documentID, new RevisionIdInfo(StatusLock), StatusLock);
        }

        public static DocumentFileName ConvertFileNameAndPathToDocumentFileName(string fileNameWithPath)
        {
            return new DocumentFileName(new DocumentFileInfo(fileNameWithPath));
        }

        public string DocumentID
        {
            get { return _documentID; }
        }

        public RevisionIdInfo RevisionIdExt
        {
            get { return _revisionIdExt; }
        }

        public string Status
        {
            get { return _status; }
        }

        public string FileNameWithPath
        {
            get { return Path.Combine(_basePath, _documentID + "_" + _revisionIdExt.RevisionID + "_" + _status + Extension); }
        }

        public DocumentFileName Clone()
        {
            return new DocumentFileName(_basePath, _documentID, _revisionIdExt, _status);
        }

        public void ChangeStatus(string status)
        {
            _status = status;
        }
    }

    /// <summary>
    /// A revision ID, "&lt;sequence number&gt;-&lt;unique part&gt;". An ID without a sequence number (a
    /// lock's, or a missing one) counts as long.MaxValue, after every numbered revision.
    /// </summary>
    public class RevisionIdInfo
    {
        private readonly string _revisionID;
        private readonly long _sequenceRevisionNumber = long.MaxValue;

        public RevisionIdInfo(string revision)
        {
            _revisionID = revision;
            if (revision != null)
            {
                int dash = revision.IndexOf('-');
                long number;
                if (dash > 0 && long.TryParse(revision.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out number))
                    _sequenceRevisionNumber = number;
            }
        }

        internal static RevisionIdInfo Construct(long sequenceRevisionNumber)
        {
            return new RevisionIdInfo(sequenceRevisionNumber.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"));
        }

        public string RevisionID
        {
            get { return _revisionID; }
        }

        public long SequenceRevisionNumber
        {
            get { return _sequenceRevisionNumber; }
        }
    }

    /// <summary>
    /// The parts of a store file's path: folder, document ID, revision ID and status.
    /// </summary>
    public class DocumentFileInfo
    {
        public DocumentFileInfo(string fileNameWithPath)
        {
            BasePath = Path.GetDirectoryName(fileNameWithPath);
            string[] parts = Path.GetFileNameWithoutExtension(fileNameWithPath).Split('_');
            DocumentID = parts[0];
            RevisionID = parts[1];
            Status = parts[2];
        }

        public string BasePath { get; private set; }

        public string DocumentID { get; private set; }

        public string RevisionID { get; private set; }

        public string Status { get; private set; }
    }

    /// <summary>
    /// How old, in seconds, a writing or lock file left behind may get before compaction removes
    /// it.
    /// </summary>
    public class StorageConfiguration
    {
        public StorageConfiguration()
        {
            TimeToDeleteWritingFile = 60;
            TimeToDeleteLockFile = 60;
        }

        public int TimeToDeleteWritingFile { get; private set; }

        public int TimeToDeleteLockFile { get; private set; }
    }
}
