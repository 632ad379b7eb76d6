// Stand-in for the indexing side of NHibernate.Search (not served by any registry): builds Lucene.Net
// documents from the mapping attributes, keeps one index folder per indexed entity class under the
// configured index base, writes entities on insert and update (and their [ContainedIn] owners), removes
// them on delete, and finds the IDs that a Lucene query matches. Index work done inside a transaction is
// applied when the transaction commits and dropped when it rolls back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Codecs;
using Lucene.Net.Codecs.Lucene41;
using Lucene.Net.Codecs.Lucene46;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using LuceneVersion = Lucene.Net.Util.LuceneVersion;
using NHibernate.Event;
using NHibernate.Search.Attributes;
using NHibernate.Transaction;
using LuceneDirectory = Lucene.Net.Store.Directory;
using FSDirectory = Lucene.Net.Store.FSDirectory;

namespace NHibernate.Search
{
    /// <summary>
    /// The indexes of the entity classes. Configured by the event listener from the properties
    /// "hibernate.search.default.indexBase" (the folder that holds one folder per class) and
    /// "hibernate.search.analyzer" (the analyzer type; StandardAnalyzer when not given).
    /// </summary>
    internal static class FullTextIndex
    {
        public const string IndexBaseProperty = "hibernate.search.default.indexBase";
        public const string AnalyzerProperty = "hibernate.search.analyzer";
        private const string IdField = "ID";
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly object WriteLock = new object();
        private static string _indexBase;
        private static Analyzer _analyzer = new StandardAnalyzer(LuceneVersion.LUCENE_48);

        public static void Configure(string indexBase, string analyzerType, IEnumerable<System.Type> indexedTypes)
        {
            Codec.SetCodecFactory(new DefaultCodecFactory { CustomCodecTypes = new[] { typeof (LargeBlockCodec) } });
            _indexBase = indexBase;
            if (!string.IsNullOrEmpty(analyzerType))
                _analyzer = (Analyzer) Activator.CreateInstance(System.Type.GetType(analyzerType, true));
            foreach (System.Type type in indexedTypes)
                System.IO.Directory.CreateDirectory(FolderOf(type));
        }

        public static bool IsIndexed(System.Type type)
        {
            return type != null && Attribute.IsDefined(type, typeof (IndexedAttribute), true);
        }

        /// <summary>
        /// Writes the entity's document, replacing the one with its ID.
        /// </summary>
        public static void Index(ISession session, object entity, object id)
        {
            System.Type type = NHibernateUtil.GetClass(entity);
            if (_indexBase == null || !IsIndexed(type))
                return;

            Document document = new Document();
            document.Add(new StringField(IdField, id.ToString(), Field.Store.YES));
            AddFields(document, entity, string.Empty, new HashSet<System.Type> { type });
            Write(session, type, writer => writer.UpdateDocument(new Term(IdField, id.ToString()), document));
        }

        public static void Remove(ISession session, System.Type type, object id)
        {
            if (_indexBase != null && IsIndexed(type))
                Write(session, type, writer => writer.DeleteDocuments(new Term(IdField, id.ToString())));
        }

        /// <summary>
        /// Re-indexes the entities that the [ContainedIn] members of the entity point at.
        /// </summary>
        public static void IndexOwners(ISession session, object entity)
        {
            foreach (PropertyInfo property in entity.GetType().GetProperties(Members))
            {
                if (!Attribute.IsDefined(property, typeof (ContainedInAttribute)) || property.GetIndexParameters().Length > 0)
                    continue;
                object value = property.GetValue(entity, null);
                IEnumerable owners = value as IEnumerable;
                if (value is string || (owners != null && !NHibernateUtil.IsInitialized(value)))
                    continue;
                foreach (object owner in owners ?? new[] { value })
                {
                    if (owner != null && IsIndexed(NHibernateUtil.GetClass(owner)) && session.Contains(owner))
                        Index(session, owner, session.GetIdentifier(owner));
                }
            }
        }

        /// <summary>
        /// The IDs, in the indexes of the type and of its indexed subclasses, of the documents that
        /// the query matches.
        /// </summary>
        public static IList<long> FindIds(IEnumerable<System.Type> types, Query query)
        {
            List<long> ids = new List<long>();
            foreach (System.Type type in types)
            {
                string folder = FolderOf(type);
                if (_indexBase == null || !System.IO.Directory.Exists(folder))
                    continue;
                using (LuceneDirectory directory = FSDirectory.Open(folder))
                {
                    if (!DirectoryReader.IndexExists(directory))
                        continue;
                    using (DirectoryReader reader = DirectoryReader.Open(directory))
                    {
                        IndexSearcher searcher = new IndexSearcher(reader);
                        foreach (ScoreDoc hit in searcher.Search(query, Math.Max(1, reader.MaxDoc)).ScoreDocs)
                            ids.Add(long.Parse(searcher.Doc(hit.Doc).Get(IdField)));
                    }
                }
            }
            return ids;
        }

        private static string FolderOf(System.Type type)
        {
            return Path.Combine(_indexBase, type.Name);
        }

        /// <summary>
        /// Applies the change at once outside a transaction; inside one, when it commits.
        /// </summary>
        private static void Write(ISession session, System.Type type, Action<IndexWriter> change)
        {
            ITransaction transaction = session.GetCurrentTransaction();
            if (transaction != null && transaction.IsActive)
                transaction.RegisterSynchronization(new WorkOnCommit(() => Write(type, change)));
            else
                Write(type, change);
        }

        private static void Write(System.Type type, Action<IndexWriter> change)
        {
            lock (WriteLock)
            {
                using (LuceneDirectory directory = FSDirectory.Open(FolderOf(type)))
                using (IndexWriter writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, _analyzer) { Codec = new LargeBlockCodec() }))
                {
                    change(writer);
                    writer.Commit();
                }
            }
        }

        /// <summary>
        /// Index work of a transaction: done after a commit, dropped after a rollback.
        /// </summary>
        private class WorkOnCommit : ITransactionCompletionSynchronization
        {
            private readonly System.Action _work;

            public WorkOnCommit(System.Action work)
            {
                _work = work;
            }

            public void ExecuteBeforeTransactionCompletion()
            {
            }

            public Task ExecuteBeforeTransactionCompletionAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public void ExecuteAfterTransactionCompletion(bool success)
            {
                if (success)
                    _work();
            }

            public Task ExecuteAfterTransactionCompletionAsync(bool success, CancellationToken cancellationToken)
            {
                ExecuteAfterTransactionCompletion(success);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A [Field] becomes a field named prefix + property name, analysed when Tokenized; an
        /// [IndexedEmbedded] member adds the fields of its value (or of each element) under the
        /// prefix "name.".
        /// </summary>
        private static void AddFields(Document document, object value, string prefix, HashSet<System.Type> visited)
        {
            foreach (PropertyInfo property in value.GetType().GetProperties(Members))
            {
                if (property.GetIndexParameters().Length > 0)
                    continue;
                FieldAttribute field = (FieldAttribute) Attribute.GetCustomAttribute(property, typeof (FieldAttribute));
                bool embedded = Attribute.IsDefined(property, typeof (IndexedEmbeddedAttribute));
                if ((field == null && !embedded) || (prefix.Length == 0 && property.Name == IdField))
                    continue;

                object propertyValue = property.GetValue(value, null);
                if (propertyValue == null)
                    continue;
                if (field != null)
                {
                    string name = prefix + property.Name;
                    string text = propertyValue.ToString();
                    document.Add(field.Index == Attributes.Index.Tokenized
                                     ? (Field) new TextField(name, text, Field.Store.NO)
                                     : new StringField(name, text, Field.Store.NO));
                }
                if (embedded && !(propertyValue is string) && NHibernateUtil.IsInitialized(propertyValue))
                {
                    IEnumerable elements = propertyValue as IEnumerable ?? new[] { propertyValue };
                    foreach (object element in elements)
                    {
                        if (element != null && visited.Add(element.GetType()))
                        {
                            AddFields(document, element, prefix + property.Name + ".", visited);
                            visited.Remove(element.GetType());
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The standard codec with larger term blocks: under Mono, Lucene.Net 4.8 cannot read back the
    /// terms of a segment written in the default small blocks once a field holds some hundreds of
    /// terms.
    /// </summary>
    [CodecName("HelpDeskLucene46")]
    public class LargeBlockCodec : Lucene46Codec
    {
        private readonly PostingsFormat _postingsFormat = new Lucene41PostingsFormat(200, 400);

        public override PostingsFormat GetPostingsFormatForField(string field)
        {
            return _postingsFormat;
        }
    }

    /// <summary>
    /// Keeps the indexes in step with the database: registered for post-insert, post-update and
    /// post-delete events.
    /// </summary>
    public class FullTextIndexEventListener : IPostInsertEventListener, IPostUpdateEventListener, IPostDeleteEventListener, IInitializable
    {
        public void Initialize(Cfg.Configuration cfg)
        {
            List<System.Type> indexed = new List<System.Type>();
            foreach (Mapping.PersistentClass persistentClass in cfg.ClassMappings)
            {
                if (FullTextIndex.IsIndexed(persistentClass.MappedClass))
                    indexed.Add(persistentClass.MappedClass);
            }
            FullTextIndex.Configure(cfg.GetProperty(FullTextIndex.IndexBaseProperty), cfg.GetProperty(FullTextIndex.AnalyzerProperty), indexed);
        }

        public void OnPostInsert(PostInsertEvent @event)
        {
            FullTextIndex.Index(@event.Session, @event.Entity, @event.Id);
            FullTextIndex.IndexOwners(@event.Session, @event.Entity);
        }

        public void OnPostUpdate(PostUpdateEvent @event)
        {
            FullTextIndex.Index(@event.Session, @event.Entity, @event.Id);
            FullTextIndex.IndexOwners(@event.Session, @event.Entity);
        }

        public void OnPostDelete(PostDeleteEvent @event)
        {
            FullTextIndex.Remove(@event.Session, @event.Persister.MappedClass, @event.Id);
            FullTextIndex.IndexOwners(@event.Session, @event.Entity);
        }

        public Task OnPostInsertAsync(PostInsertEvent @event, CancellationToken cancellationToken)
        {
            OnPostInsert(@event);
            return Task.CompletedTask;
        }

        public Task OnPostUpdateAsync(PostUpdateEvent @event, CancellationToken cancellationToken)
        {
            OnPostUpdate(@event);
            return Task.CompletedTask;
        }

        public Task OnPostDeleteAsync(PostDeleteEvent @event, CancellationToken cancellationToken)
        {
            OnPostDelete(@event);
            return Task.CompletedTask;
        }
    }
}
