/*
 * Serializable record of full-text indexing progress for one file, holding whether it still needs
 * indexing and the last page indexed.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Search
{
    [Serializable]
    public class FullTextSearchIndexerProgress
    {
        public FullTextSearchIndexerProgress()
            :base()
        {
            // Both constructors mark a new record as pending. LastIndexedPage starts at 0 and File
            // starts as null unless it is given.
            RequiresIndexing = true;
        }

        public FullTextSearchIndexerProgress(string file)
            :base()
        {
            RequiresIndexing = true;
            File = file;
        }

        public bool RequiresIndexing { get; set; }
        public int LastIndexedPage { get; set; }
        public string File { get; set; }
    }
}
