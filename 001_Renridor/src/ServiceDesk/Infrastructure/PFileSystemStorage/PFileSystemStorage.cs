/*
 * Stores JSON documents as files in one directory, one file per revision, where the name of each
 * file carries a document id, a revision and a status (writing, completed, lock or deleted), and
 * the status decides which files reads see. Post and Put write a new file under writing status and
 * then rename it to completed, so lookups that take the highest completed revision skip
 * half-written files. Put lets only one writer at a time change a document: it creates a lock file
 * exclusively, and it accepts an update only when the caller's _rev sequence matches the newest
 * completed revision. Get, Put and Gets find the latest revision by scanning the directory and
 * sorting by sequence number. Post, Put and Delete first call Compaction, which by chance removes
 * superseded revisions, deleted documents, and expired writing or lock files under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renridor.ServiceDesk.Infrastructure.Core;


namespace Renridor.ServiceDesk.Infrastructure.PFileSystemStorage
{  
    /// <summary>
    /// Each instance works on one directory; the only state shared between instances is the static
    /// thisLock, which only Compaction takes, while Post, Put and Get coordinate through file names
    /// and the exclusive lock file.
    /// </summary>
    public class PFileSystemStorage 
    {
        /// <summary>
        /// Creates the directory when it is absent, so later Directory.GetFiles calls on BasePath
        /// work for a new store; CreateDirectory also creates any missing parent directories.
        /// </summary>
        public PFileSystemStorage(string basePath)
        {
            BasePath = basePath;

            if (!Directory.Exists(BasePath))
                Directory.CreateDirectory(BasePath);
        }

        /// <summary>
        /// Set once by the constructor; every file name built here and every scan is rooted at this
        /// directory, and scans look only at its top level.
        /// </summary>
        private string BasePath { get; set; }

        #region Task methods
        /// <summary>
        /// Returns the stored JSON with the added _doc, _rev, Created and Modified properties, or
        /// null when deserialization yields null or any step throws.
        /// ConstructNewWritingDocumentFileName supplies the document id and the first revision, so
        /// the caller passes no id.
        /// </summary>
        public string Post(string jsonData)
        {
            Logger.Debug(this, "Start POST: jsonData={0} ", jsonData);
           
            // Compaction is called before the try below, so an exception it rethrows reaches the
            // caller of Post instead of becoming a null result.
            Compaction();

            try
            {
                // The name is built before the body is touched, so the id and revision written
                // into the JSON are the ones embedded in the file name the data lands in.
                DocumentFileName documentFileName = DocumentFileName.ConstructNewWritingDocumentFileName(BasePath);

                // A JSON array or scalar fails this cast and ends in the catch below with null.
                JObject document = (JObject)JsonConvert.DeserializeObject(jsonData);
                if (document != null)
                {
                    // JObject.Add throws when the name already exists, so input that already
                    // contains _doc, _rev, Created or Modified ends in the catch and returns null.
                    document.Add(new JProperty("_doc", documentFileName.DocumentID));
                    document.Add(new JProperty("_rev", documentFileName.RevisionIdExt.RevisionID));

                    // One timestamp feeds both fields, so a new document starts with Created equal
                    // to Modified; the round-trip "o" format keeps the UTC marker.
                    DateTime now = DateTime.UtcNow;
                    document.Add(new JProperty("Created", now.ToString("o")));
                    document.Add(new JProperty("Modified", now.ToString("o")));

                    jsonData = JsonConvert.SerializeObject(document);
                }
                else
                {
                    return null;
                }

                // The body is written under the writing-status name, which
                // GetLastRevisionOfDocument skips, so a partly written file is never returned by
                // Get.
                File.WriteAllText(documentFileName.FileNameWithPath, jsonData);

                // The rename to the completed name happens only after WriteAllText has returned,
                // so the completed name never refers to a file still being written.
                if (File.Exists(documentFileName.FileNameWithPath))
                {
                    // Move takes its source from documentFileName, which still has the writing
                    // status, and its target from the copy whose status was changed to completed.
                    DocumentFileName DocumentFileNameStatusComleated = documentFileName.Clone(); ;
                    DocumentFileNameStatusComleated.ChangeStatus(DocumentFileName.StatusCompleted);
                    File.Move(documentFileName.FileNameWithPath, DocumentFileNameStatusComleated.FileNameWithPath);
                    Logger.Debug(this, "End POST: Created file={0}; documentID={1};  jsonData={2} ", DocumentFileNameStatusComleated.FileNameWithPath, DocumentFileNameStatusComleated.DocumentID, jsonData);
                    return jsonData;
                }
                // Reached when the written file is not found afterwards; nothing is renamed and
                // the caller gets null as for any failure.
                Logger.Debug(this, "End POST:return false; jsonData={0} ", jsonData);
                return null;
            }
            catch (Exception ex)
            {
                // A failure after the write can leave a writing-status file; Compaction later
                // removes it once it is older than TimeToDeleteWritingFile, because it is the
                // newest file of its id.
                Logger.Error(this, ex, "Error in POST: jsonData={0} ", jsonData);
                return null;
            }
        }
        /// <summary>
        /// Optimistic update: the caller sends the whole document with the _rev it last read, and
        /// the write succeeds only if that revision's sequence number equals the newest completed
        /// one; a new revision file is then made and the updated JSON returned. The target file is
        /// chosen by the documentID argument, and any _doc inside jsonData is kept as sent. Every
        /// refusal or failure returns null, and each return after the lock file is created deletes
        /// it first.
        /// </summary>
        public string Put(string documentID, string jsonData)
        {          
           
            Logger.Debug(this, "Start PUT: jsonData={0} ", jsonData);

            // As in Post, an exception rethrown by Compaction propagates to the caller.
            Compaction();  

            JObject document;
            string revision;
            try
            {
                // Parsing and reading _rev share one guard: text that is not a JSON object, or
                // that deserializes to null, makes one of these lines throw and yields null.
                document = (JObject)JsonConvert.DeserializeObject(jsonData);
                revision = document.Value<string>("_rev");
            }
            catch (Exception ex)
            {                
                Logger.Error(this, ex, "Error in PUT: jsonData={0} ", jsonData);
                return null;
            }
            Logger.Debug(this, "Start PUT: documentID={0}; revisionId={1}; jsonData={2} ", documentID, revision, jsonData);

            // An empty _rev cannot match a stored revision, so it is refused before any lock file
            // is created.
            if (revision == string.Empty)
            {
                Logger.Debug(this, "END PUT: revision is empty; return false; documentID={0}; revisionId={1}; ", documentID, revision);
                return null;
            }

            // The lock name depends only on BasePath and the id, so concurrent Puts for one
            // document all compete for the same path, while Puts for different documents do not
            // block each other.
            DocumentFileName documentLockFileName = DocumentFileName.CreateLockDocumentFileName(BasePath, documentID);

            try
            {        
                // Ensure that the target does not exist.
                using (FileStream fs = File.Open(documentLockFileName.FileNameWithPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // CreateNew throws when the file exists, so creating it acts as an exclusive
                    // test-and-set; GetBytes of an empty string writes no bytes, and only the
                    // file's existence matters.
                    Byte[] info = new UTF8Encoding(true).GetBytes(string.Empty);
                    fs.Write(info, 0, info.Length);
                }
            }
            catch (Exception ex)
            {
                // The first failure, for example another Put holding the lock file, is logged and
                // retried once after one second; if the retry also fails the method returns null
                // and leaves the lock file alone, since this call never created it.
                Logger.Error(this, ex, "Error in PUT:documentID={0}; revisionId={1}; jsonData={2} ", documentID, revision, jsonData);
                System.Threading.Thread.Sleep(1000);

                try
                {
                    using (FileStream fs = File.Open(documentLockFileName.FileNameWithPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Byte[] info = new UTF8Encoding(true).GetBytes(string.Empty);
                        fs.Write(info, 0, info.Length);
                    }
                }
                catch (Exception ex2)
                {
                    Logger.Debug(this, "END PUT: After Thread.Sleep(1000); still *lock* file exist for documentID={0}; revisionId={1}; jsonData={2} ", documentID, revision, jsonData);
                    Logger.Error(this, ex2, "Error in PUT:documentID={0}; revisionId={1}; jsonData={2} ", documentID, revision, jsonData);
                    return null;
                }
            }

            // From here this call owns the lock file, and every return below, the catch included,
            // deletes it.
            try
            {
                // Only completed revisions count; a deleted-status file for the id makes this
                // null, and the update is refused.
                DocumentFileName documentLastRevisionFileName = GetLastRevisionOfDocument(documentID);
                if (documentLastRevisionFileName != null)
                {
                    // Only sequence numbers are compared: a sent _rev with sequence 3 against a
                    // newest stored sequence of 3 proceeds, while sequence 2 against 3 means the
                    // caller edited an older copy and gets null.
                    RevisionIdInfo sendedRevisionIdInfo = new RevisionIdInfo(revision);
                    if (documentLastRevisionFileName.RevisionIdExt.SequenceRevisionNumber == sendedRevisionIdInfo.SequenceRevisionNumber)
                    {
                        // Re-checks the disk, since Compaction or Delete may have removed the file
                        // after the scan.
                        if (File.Exists(documentLastRevisionFileName.FileNameWithPath))
                        {
                            // The new revision name is derived from the newest stored sequence
                            // number and starts under writing status, so the file stays invisible
                            // to Get until the rename below.
                            DocumentFileName documentFileName = 
                                DocumentFileName.ConstructNewRevisionWritingDocumentFileName(BasePath, documentLastRevisionFileName.DocumentID, documentLastRevisionFileName.RevisionIdExt.SequenceRevisionNumber);
          
                            // Remove comes before Add because JObject.Add throws on an existing
                            // name; Created is not touched, so it keeps whatever value the client
                            // sent back.
                            document.Remove("_rev"); 
                            document.Add(new JProperty("_rev", documentFileName.RevisionIdExt.RevisionID));

                            DateTime now = DateTime.UtcNow;
                            document.Remove("Modified");
                            document.Add(new JProperty("Modified", now.ToString("o")));

                            // Serialized after the edits, so both the file and the returned string
                            // carry the new _rev and Modified.
                            jsonData = JsonConvert.SerializeObject(document);

                            // Older revisions stay on disk after this write; Compaction deletes
                            // them later when the newest file is completed.
                            File.WriteAllText(documentFileName.FileNameWithPath, jsonData);

                            DocumentFileName DocumentFileNameStatusComleated = documentFileName.Clone();
                            DocumentFileNameStatusComleated.ChangeStatus(DocumentFileName.StatusCompleted);
                            File.Move(documentFileName.FileNameWithPath, DocumentFileNameStatusComleated.FileNameWithPath);
                            // The lock file is removed only after the completed file exists; if
                            // any earlier step throws, the outer catch deletes it and returns null.
                            File.Delete(documentLockFileName.FileNameWithPath);

                            return jsonData;
                        }
                        // The newest revision disappeared between the scan and the existence
                        // check; nothing is written and the lock is released.
                        Logger.Debug(this, "PUT: can not find last revision file in storage; return false; documentID={0};  Last revision={1}; ", documentID, documentLastRevisionFileName.RevisionIdExt.RevisionID);
                        File.Delete(documentLockFileName.FileNameWithPath);
                        Logger.Debug(this, "PUT: Delete lock file: documentID={0}; ", documentID);
                        return null;
                    }
                    // The sent revision is older than the stored one; the caller has to Get the
                    // newest revision and apply its change again.
                    Logger.Debug(this, "END PUT: this is a not last revision; return false; documentID={0}; sended revisionId={1};  Last revision={2}; ", documentID, revision, documentLastRevisionFileName.RevisionIdExt.RevisionID);
                    File.Delete(documentLockFileName.FileNameWithPath);
                    Logger.Debug(this, "PUT: Delete lock file: documentID={0}; revisionId={1}; ", documentID, revision);
                    return null;
                }
                // No completed revision exists for the id, or a deleted-status file marks it
                // removed; nothing is written.
                Logger.Debug(this, "PUT: if (documentLastRevisionFileName != null) ; documentID={0}; sended revisionId={1}; ", documentID, revision);
                File.Delete(documentLockFileName.FileNameWithPath);
                Logger.Debug(this, "PUT: Delete lock file: documentID={0}; revisionId={1}; ", documentID, revision);
                return null;
            }
            catch (System.Exception ex)
            {
                // Failures while building, writing or renaming land here; the lock file is deleted
                // so that later Puts for this id can go ahead, and a writing file from this
                // attempt may remain, which reads skip.
                Logger.Error(this, ex, "Error in PUT:documentID={0}; revisionId={1}; jsonData={2} ", documentID, revision, jsonData);
                File.Delete(documentLockFileName.FileNameWithPath);
                return null;
            }
        }

        /// <summary>
        /// Returns the raw text of the newest completed revision, or null when there is none, when
        /// the id has a deleted-status file, or when the file disappeared after the scan. It takes
        /// no lock and does not call Compaction.
        /// </summary>
        public string  Get(string documentID)
        {
            Logger.Debug(this, "Start Get documentID = {0}; ", documentID);

            DocumentFileName documentFileName = GetLastRevisionOfDocument(documentID);
            if ((documentFileName != null) && File.Exists(documentFileName.FileNameWithPath))
            {
                string res = File.ReadAllText(documentFileName.FileNameWithPath);
                Logger.Debug(this, "End Get documentID = {0}; ", documentID);
                return res;
            }
            
                return null;
        }
       

        /// <summary>
        /// Reads one snapshot of the whole directory and returns, in no particular order, the text
        /// of each document whose highest-sequence file is completed. A document whose newest file
        /// has another status is left out even when an older completed revision exists, where Get
        /// would return that older revision.
        /// </summary>
        public List<string> Gets()
        {          
             

            Dictionary<string, DocumentNode> allDocumentsAndRevisionsDictionary = GetAllDocumentsAndRevisionsDictionary();

            // Capacity is the number of documents found; the list is shorter when documents are
            // skipped.
            List<string> documents = new List<string>(allDocumentsAndRevisionsDictionary.Count);
            foreach (KeyValuePair<string, DocumentNode> allDocumentsAndRevisionsDictionaryKeyValuePair in allDocumentsAndRevisionsDictionary)
            {
                if (allDocumentsAndRevisionsDictionaryKeyValuePair.Value.LastDocumentRevision.Status == DocumentFileName.StatusCompleted)
                    if (File.Exists(allDocumentsAndRevisionsDictionaryKeyValuePair.Value.LastDocumentRevision.FileNameWithPath))
                    {
                        string jsonData = File.ReadAllText(allDocumentsAndRevisionsDictionaryKeyValuePair.Value.LastDocumentRevision.FileNameWithPath);
                        documents.Add(jsonData);
                    }
            }

            return documents;
        }

        /// <summary>
        /// Removes every file whose id matches, whatever its status, writing and lock files
        /// included, and returns true even when no file matched. The first exception stops the loop
        /// and returns false, leaving the remaining files in place.
        /// </summary>
        public bool Delete(string documentID)
        {

            Logger.Debug(this, "Start DELETE: documentID={0} ", documentID);

            // An exception rethrown by Compaction is raised before the try and reaches the caller
            // instead of producing false.
            Compaction();

            try
            {
                // The scan lists the whole directory and filters by id, so its cost grows with the
                // total number of files in the store.
                List<DocumentFileName> allRevisionOfDocument = GetAllRevisionOfDocument(documentID);
               
                foreach (DocumentFileName documentFileName in allRevisionOfDocument)
                {
                    if (File.Exists(documentFileName.FileNameWithPath))
                    {
                        File.Delete(documentFileName.FileNameWithPath);
                    }
                }
                
            }
            catch (Exception)
            {
                Logger.Error(this, "End DELETE:return false; documentID={0} ", documentID);
                return false;
            }

            Logger.Debug(this, "End DELETE:return true; documentID={0} ", documentID);
            return true;
        }

        /// <summary>
        /// Does its cleanup on one call in 25 on average and returns true only when it ran. Inside
        /// the static lock it scans the directory once and handles each document by its newest
        /// file: completed removes all older files, deleted removes every file of the id, and any
        /// other status removes writing and lock files older than the configured ages. A failed
        /// single delete is logged and skipped; any other exception is logged and rethrown.
        /// </summary>
        public bool Compaction()
        {
            System.Random randomNumbers = new System.Random();
            // Next(25) returns 0 to 24, and the cleanup runs only for the value 1, so each call
            // has a one-in-25 chance.
            int i = randomNumbers.Next(25);            
            if (i != 1)
                return false;

            Logger.Debug(this, "Start Compaction");
            try
            {
                // The lock object is static, so two instances, even on different directories,
                // never compact at the same time; Post, Put and Delete do not take it, so files
                // can still change during a run.
                lock (thisLock)
                {                   

                    // Decisions below follow this snapshot even if files are added or removed
                    // while the loop runs.
                    Dictionary<string, DocumentNode> allDocumentsAndRevisionsDictionary = GetAllDocumentsAndRevisionsDictionary();
                    // A new configuration object per run supplies the age limits, in seconds, for
                    // writing and lock files.
                    StorageConfiguration storageConfiguration = new StorageConfiguration();

                    foreach (KeyValuePair<string, DocumentNode> allDocumentsAndRevisionsDictionaryKeyValuePair in allDocumentsAndRevisionsDictionary)
                    {
                        if (allDocumentsAndRevisionsDictionaryKeyValuePair.Value.LastDocumentRevision.Status == DocumentFileName.StatusCompleted)
                        {
                            // AllDocumentRevisions is sorted by sequence, so removing the last
                            // entry keeps only the newest completed file, and the loop deletes
                            // every older file of the id, whatever its status; for example,
                            // completed revisions 1, 2 and 3 are reduced to revision 3.
                            allDocumentsAndRevisionsDictionaryKeyValuePair.Value.AllDocumentRevisions.RemoveAt(allDocumentsAndRevisionsDictionaryKeyValuePair.Value.AllDocumentRevisions.Count - 1);
                            foreach (DocumentFileName DocumentFileNameInList in allDocumentsAndRevisionsDictionaryKeyValuePair.Value.AllDocumentRevisions)
                            {
                                try
                                {
                                    File.Delete(DocumentFileNameInList.FileNameWithPath);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(this, ex, "Error in Compacting Completed Documents: try to delete filename:{0}", DocumentFileNameInList.FileNameWithPath);
                                }
                            }
                            continue;
                        } 
                        
                        // When the newest file is a deleted marker, every file of the document,
                        // the marker included, is removed.
                        if (allDocumentsAndRevisionsDictionaryKeyValuePair.Value.LastDocumentRevision.Status == DocumentFileName.StatusDeleted)
                        {
                            foreach (DocumentFileName DocumentFileNameInList in allDocumentsAndRevisionsDictionaryKeyValuePair.Value.AllDocumentRevisions)
                            {
                                try
                                {
                                    File.Delete(DocumentFileNameInList.FileNameWithPath);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(this, ex, "Error in Compacting StatusDeleted Documents: try to delete filename:{0}", DocumentFileNameInList.FileNameWithPath);
                                }
                            }
                            continue;
                        }

                        // Reached only when the newest file is neither completed nor deleted;
                        // completed revisions are kept here, and only expired writing and lock
                        // files are removed.
                        foreach (DocumentFileName DocumentFileNameInList in allDocumentsAndRevisionsDictionaryKeyValuePair.Value.AllDocumentRevisions)
                        {
                            if (DocumentFileNameInList.Status == DocumentFileName.StatusWriting)
                            {
                                // Directory.GetCreationTime returns local time, which matches
                                // DateTime.Now below.
                                DateTime date = Directory.GetCreationTime(DocumentFileNameInList.FileNameWithPath);
                                // The file's age: now minus its creation time.
                                TimeSpan timeSpan = DateTime.Now - date;
                                // For example, with a limit of 60 seconds a writing file created
                                // 90 seconds ago is deleted, while one created 30 seconds ago is
                                // kept.
                                if (timeSpan.TotalSeconds > storageConfiguration.TimeToDeleteWritingFile)
                                {
                                    try
                                    {
                                        File.Delete(DocumentFileNameInList.FileNameWithPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(this, ex, "Error in Compacting StatusWriting Documents: try to delete filename:{0}", DocumentFileNameInList.FileNameWithPath);
                                    }
                                }
                            } 
                            
                            if (DocumentFileNameInList.Status == DocumentFileName.StatusLock)
                            {                   
                                DateTime date = Directory.GetCreationTime(DocumentFileNameInList.FileNameWithPath);
                                // Same computation as for writing files: the file's age in seconds.
                                TimeSpan timeSpan = DateTime.Now - date;
                                // An expired lock file is deleted, so a lock that no Put removed
                                // stops refusing later Puts for this id.
                                if (timeSpan.TotalSeconds > storageConfiguration.TimeToDeleteLockFile)
                                {
                                    try
                                    {
                                        File.Delete(DocumentFileNameInList.FileNameWithPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(this, ex, "Error in Compacting StatusLock Documents: try to delete filename:{0}", DocumentFileNameInList.FileNameWithPath);
                                    }
                                }
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex, "Error in Compaction");
                throw ex;
            }

            Logger.Debug(this, "End Compaction");
            return true;
        }
        #endregion

        #region private 

        /// <summary>
        /// Static, so it is shared by every instance in the process.
        /// </summary>
        private static readonly object thisLock = new object();

        /// <summary>
        /// Orders by sequence number only, as the comparison for List.Sort; two files with the same
        /// number compare equal, and since List.Sort is unstable their relative order afterwards is
        /// not defined.
        /// </summary>
        private static int CompareDocumentRevision(DocumentFileName firstDocumentFileName, DocumentFileName secondDocumentFileName)
        {
            if (firstDocumentFileName.RevisionIdExt.SequenceRevisionNumber < secondDocumentFileName.RevisionIdExt.SequenceRevisionNumber)
                return -1;
            else if (firstDocumentFileName.RevisionIdExt.SequenceRevisionNumber > secondDocumentFileName.RevisionIdExt.SequenceRevisionNumber)
                return 1;

            return 0;
        }

        /// <summary>
        /// Returns the completed file with the highest sequence number, ignoring writing and lock
        /// files; for example, completed 1 and 2 plus writing 3 give revision 2.
        /// </summary>
        private DocumentFileName GetLastRevisionOfDocument(string documentID)
        {
            List<DocumentFileName> allDocumentFileNameInStorage = GetAllRevisionOfDocument(documentID);
            List<DocumentFileName> allCompletedDocumentFileName = new List<DocumentFileName>();
            foreach (DocumentFileName documentFileName in allDocumentFileNameInStorage)
            {
                if (documentFileName.Status == DocumentFileName.StatusCompleted)
                {
                    allCompletedDocumentFileName.Add(documentFileName);
                }
                else if (documentFileName.Status == DocumentFileName.StatusWriting)
                {
                    continue;
                }
                else if (documentFileName.Status == DocumentFileName.StatusLock)
                {
                    continue;
                }
                else if (documentFileName.Status == DocumentFileName.StatusDeleted)
                {
                    return null; // если документ помечен как удаленный, то даже если он обнаружен, он считается удаленным!
                }          
            }
            
            // Empty when the id is unknown or has only writing or lock files; the method then
            // returns null.
            if (allCompletedDocumentFileName.Count > 0)
            {
                allCompletedDocumentFileName.Sort(CompareDocumentRevision);
                return allCompletedDocumentFileName[allCompletedDocumentFileName.Count - 1];
            }
            return null;
        }

        /// <summary>
        /// Returns the files of every status for the id, in the order of the directory listing,
        /// without sorting.
        /// </summary>
        private List<DocumentFileName> GetAllRevisionOfDocument(string documentID)
        {
            // Every store file is listed and only those whose document id equals the given id are
            // kept, so the id never becomes part of the search pattern.
            string partOfFileNameWithOutExtensionForGetAllFiles = string.Format("{0}_{1}_{2}.{3}", "*", "*", "*", "json");

            // TopDirectoryOnly leaves subdirectories out; only names with at least two underscores
            // that end in .json are listed.
            string[] allDocumentWriteFileNames = Directory.GetFiles(BasePath, partOfFileNameWithOutExtensionForGetAllFiles, SearchOption.TopDirectoryOnly);
            List<DocumentFileName> allDocumentFileNameInStorage = new List<DocumentFileName>();

            foreach (string documentWriteFileNameWithPath in allDocumentWriteFileNames)
            {
                // The id comparison uses == on strings, which is ordinal and case-sensitive.
                DocumentFileName tmpDocumentFileNameFromFile = new DocumentFileName(new DocumentFileInfo(documentWriteFileNameWithPath));
                if (tmpDocumentFileNameFromFile.DocumentID == documentID)
                    allDocumentFileNameInStorage.Add(tmpDocumentFileNameFromFile);
            }
            return allDocumentFileNameInStorage;
        }

        /// <summary>
        /// Takes a flat list of files, finds every deleted-status file, deletes all completed files
        /// sharing its id, and then deletes the deleted-status files themselves. Writing and lock
        /// files of such an id are only logged as warnings and left in place.
        /// </summary>
        private void CompactingDeletedDocuments(List<DocumentFileName> allDocumentFileName)
        {
            Logger.Debug(this, "Start CompactingDeletedDocuments");
            // Counts only the completed files removed; the closing log adds the number of
            // deleted-status files.
            long intCountCompactedFile = 0;
           
            List<DocumentFileName> allDocumentFileNameWithDeletedStatus = new List<DocumentFileName>();

            try
            {
                foreach (DocumentFileName documentFileName in allDocumentFileName)
                {
                    if (documentFileName.Status == DocumentFileName.StatusDeleted)
                        allDocumentFileNameWithDeletedStatus.Add(documentFileName);
                }
              
                // Each marker is compared with every file, so the work is markers times files; an
                // id with two markers has its completed files tried twice, and the second attempt
                // finds nothing, since File.Delete does not throw for a missing file.
                foreach (DocumentFileName documentFileNameWithDeleteStatus in allDocumentFileNameWithDeletedStatus)
                {
                    foreach (DocumentFileName documentFileName in allDocumentFileName)
                    {
                        if (documentFileNameWithDeleteStatus.DocumentID == documentFileName.DocumentID)
                        {
                            if (documentFileName.Status == DocumentFileName.StatusCompleted)
                            {
                                try
                                {
                                    File.Delete(documentFileName.FileNameWithPath);
                                    intCountCompactedFile++;
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(this, ex, "Error in CompactingDeletedDocuments: try to delete filename:{0}", documentFileName.FileNameWithPath);
                                    continue; // пытаемся удалить остальные файлы даже если один не получилось!
                                }
                            }
                            else if (documentFileName.Status == DocumentFileName.StatusWriting)
                            {
                                Logger.Warn(this, "CompactingDeletedDocuments method find file [{0}] with DocumentFileName.StatusWriting - some strange behavior!", documentFileName.FileNameWithPath);
                            }
                            else if (documentFileName.Status == DocumentFileName.StatusLock)
                            {
                                Logger.Warn(this, "CompactingDeletedDocuments method find file [{0}] with DocumentFileName.StatusLock - some strange behavior!", documentFileName.FileNameWithPath);
                            }
                            else if (documentFileName.Status == DocumentFileName.StatusDeleted)
                            {
                                continue;
                            }
                        }
                    }
                }

                // Markers are removed last, after the completed files, so if the run stops early
                // the document still reads as deleted and Get keeps returning null.
                foreach (DocumentFileName documentFileNameWithDeleteStatus in allDocumentFileNameWithDeletedStatus)
                {
                    try
                    {
                        File.Delete(documentFileNameWithDeleteStatus.FileNameWithPath);                       
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(this, ex, "Error in CompactingDeletedDocuments: try to delete filename:{0}", documentFileNameWithDeleteStatus.FileNameWithPath);                        
                    }                  
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex, "Error in CompactingDeletedDocuments");              
                throw ex;
            }

            Logger.Debug(this, "End CompactingDeletedDocuments. In this function we total deleted file is = {0}; file with status deleetd = {1}; file with status completed = {2}", 
                intCountCompactedFile + allDocumentFileNameWithDeletedStatus.Count, allDocumentFileNameWithDeletedStatus.Count, intCountCompactedFile);
        }

        /// <summary>
        /// Groups one document's files: AllDocumentRevisions holds every file regardless of status
        /// and, once sorted, supplies LastDocumentRevision, while the other lists split the same
        /// files by status.
        /// </summary>
        private class DocumentNode
        {
            public DocumentFileName LastDocumentRevision;
            public List<DocumentFileName> AllDocumentRevisions = new List<DocumentFileName>();
            public List<DocumentFileName> CompletedDocuments = new List<DocumentFileName>();
            public List<DocumentFileName> DeletedDocuments = new List<DocumentFileName>();
            public List<DocumentFileName> WritingDocuments = new List<DocumentFileName>();
            public List<DocumentFileName> LockDocuments = new List<DocumentFileName>();
        }
        
        /// <summary>
        /// Builds one node per document id from a single directory listing, then sorts each node's
        /// files by sequence and sets LastDocumentRevision to the highest one, whatever its status.
        /// Each node is created together with its first file, so the last-element index below never
        /// goes negative.
        /// </summary>
        private Dictionary<string, DocumentNode> GetAllDocumentsAndRevisionsDictionary()
        {
            string partOfFileNameWithOutExtensionForGetAllFiles = string.Format("{0}_{1}_{2}.{3}", "*", "*", "*", "json");

            string[] allDocumentWriteFileNames = Directory.GetFiles(BasePath, partOfFileNameWithOutExtensionForGetAllFiles , SearchOption.TopDirectoryOnly);
            Dictionary<string, DocumentNode> allDocumentFileNameInStorage = new Dictionary<string, DocumentNode>();
            foreach (string documentWriteFileNameWithPath in allDocumentWriteFileNames)
            {
                DocumentFileName tmpDocumentFileNameFromFile = DocumentFileName.ConvertFileNameAndPathToDocumentFileName(documentWriteFileNameWithPath);
                DocumentNode tmpDocumentNode;
                // The first file of an id creates its node; later files of that id join the
                // existing node.
                if (!allDocumentFileNameInStorage.TryGetValue(tmpDocumentFileNameFromFile.DocumentID, out tmpDocumentNode))
                {
                    DocumentNode newDocumentNode = new DocumentNode();
                    // Each file goes into one of four status lists; a status outside these is
                    // logged, and the file is still added to AllDocumentRevisions.
                    if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusCompleted)
                    {
                        newDocumentNode.CompletedDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusWriting)
                    {
                        newDocumentNode.WritingDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusLock)
                    {
                        newDocumentNode.LockDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusDeleted)
                    {
                        newDocumentNode.DeletedDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else Logger.Error(this, "Error in GetAllDocumentsAndRevisionsDictionary: Key={0}", tmpDocumentFileNameFromFile.DocumentID);

                    try
                    {                        
                        newDocumentNode.AllDocumentRevisions.Add(tmpDocumentFileNameFromFile);
                        allDocumentFileNameInStorage.Add(tmpDocumentFileNameFromFile.DocumentID, newDocumentNode);
                    }
                    catch (Exception)
                    {                        
                        Logger.Error(this, "Error in GetAllDocumentsAndRevisionsDictionary: Key={0}", tmpDocumentFileNameFromFile.DocumentID);
                    }                    
                }
                else
                {
                    // Same status sorting as for a new node; the file also joins
                    // AllDocumentRevisions, so the node's newest file is chosen from all statuses.
                    if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusCompleted)
                    {
                        tmpDocumentNode.CompletedDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusWriting)
                    {
                        tmpDocumentNode.WritingDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusLock)
                    {
                        tmpDocumentNode.LockDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else if (tmpDocumentFileNameFromFile.Status == DocumentFileName.StatusDeleted)
                    {
                        tmpDocumentNode.DeletedDocuments.Add(tmpDocumentFileNameFromFile);
                    }
                    else Logger.Error(this, "Error in GetAllDocumentsAndRevisionsDictionary: Key={0}", tmpDocumentFileNameFromFile.DocumentID);
                    
                    tmpDocumentNode.AllDocumentRevisions.Add(tmpDocumentFileNameFromFile);                
                }
            
            }
            foreach (KeyValuePair<string, DocumentNode> nodeKeyValuePair in allDocumentFileNameInStorage)
            {
                nodeKeyValuePair.Value.AllDocumentRevisions.Sort(CompareDocumentRevision);
                nodeKeyValuePair.Value.LastDocumentRevision = nodeKeyValuePair.Value.AllDocumentRevisions[nodeKeyValuePair.Value.AllDocumentRevisions.Count - 1];
            }
            return allDocumentFileNameInStorage;
        }

        /// <summary>
        /// Flat, unsorted list of every store file of any status, which is the shape of input that
        /// CompactingDeletedDocuments takes.
        /// </summary>
        private List<DocumentFileName> GetAllDocumentsAndRevisions()
        {
            string partOfFileNameWithOutExtensionForGetAllFiles = string.Format("{0}_{1}_{2}.{3}", "*", "*", "*", "json");


            string[] allDocumentWriteFileNames = Directory.GetFiles(BasePath, partOfFileNameWithOutExtensionForGetAllFiles , SearchOption.TopDirectoryOnly);
            List<DocumentFileName> allDocumentFileNameInStorage = new List<DocumentFileName>();
            foreach (string documentWriteFileNameWithPath in allDocumentWriteFileNames)
            {
                DocumentFileName tmpDocumentFileNameFromFile = DocumentFileName.ConvertFileNameAndPathToDocumentFileName(documentWriteFileNameWithPath);
                allDocumentFileNameInStorage.Add(tmpDocumentFileNameFromFile);
            }
            return allDocumentFileNameInStorage;
        }
        #endregion
    }
}
