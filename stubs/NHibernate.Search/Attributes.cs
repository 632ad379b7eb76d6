// Stand-in for the mapping attributes of NHibernate.Search (not served by any registry): they mark
// which entities are indexed with Lucene.Net, the document ID, the indexed fields, the components
// whose fields are indexed under the property's name, and the entities whose index holds this one.
using System;

namespace NHibernate.Search.Attributes
{
    public enum Index
    {
        Tokenized,
        UnTokenized
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class IndexedAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class DocumentIdAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class FieldAttribute : Attribute
    {
        public FieldAttribute()
        {
            Index = Index.Tokenized;
        }

        public FieldAttribute(Index index)
        {
            Index = index;
        }

        public Index Index { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class IndexedEmbeddedAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class ContainedInAttribute : Attribute
    {
    }
}
