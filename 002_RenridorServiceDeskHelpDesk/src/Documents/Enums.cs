/*
 * Document kinds and the filter keys for querying documents and namespaces.
 */
namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    /// <summary>
    /// Backed by long and counted from 1, so Article is 1 and Namespace is 2.
    /// </summary>
    public enum DocumentType : long {
        Article = 1,
        Namespace
    }

    public enum DocumentsQueryVariables : int {
        Namespace,
        CreatedBy,
        ModifiedBy,
        LastModifiedBy,
        Tag,
        TextSearch,
        MaxResults
    }

    public enum NamespacesQueryVariables : int {
        Tag,
        TextSearch,
        MaxResults
    }
}
