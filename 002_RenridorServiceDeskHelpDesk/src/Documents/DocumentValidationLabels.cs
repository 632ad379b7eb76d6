/*
 * Defines the validation messages for documents as localizable labels, each tied to a fixed GUID
 * through WithGuid.
 */
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    /// <summary>
    /// All labels are static readonly fields created once when the type initializes, so the empty
    /// public constructor adds nothing to them.
    /// </summary>
    public class DocumentValidationLabels : LanguageLabelsContainer
    {
        public DocumentValidationLabels()
        { }

        public static readonly ILabel TitleMustBeSpecified =
            Label("Title must be specified.").WithGuid("{2D66F908-8B9B-4F40-8796-179CD4B2DA27}");

        /// <summary>
        /// The message states a precondition: a namespace is deleted only after every document
        /// under it has been deleted.
        /// </summary>
        public static readonly ILabel NamespaceDocumentCannotBeDeleted =
            Label("All documents belonging to the namespace must be deleted first.").WithGuid("{FD43ABF9-78F5-4638-B1C3-1B6DB61B2DA2}");

        public static readonly ILabel DocumentMustHaveNamespace =
            Label("Document must be assigned to a namespace.").WithGuid("{775DF46A-5E2E-4A22-992D-A30E90BA9075}");

        /// <summary>
        /// The {0} placeholder is filled by the caller with the offending title text.
        /// </summary>
        public static readonly ILabel RestrictedTitleCharacters =
           Label("Title contains invalid characters such as single quotation marks. [{0}]").WithGuid("{4E8FB3B2-C105-45BF-8702-4D706995323F}");

        /// <summary>
        /// Uniqueness applies per namespace, which matches the parent-plus-title scope that
        /// FindByNamespaceAndDocumentName queries.
        /// </summary>
        public static readonly ILabel DocumentNameMustBeUnique =
           Label("Document name must be unique for the namespace it resides in.").WithGuid("{89C3EAC6-CB6B-4D56-8FE9-4E4ABD26A5C1}");

        /// <summary>
        /// Refers to the namespace whose ID OptionsService.DefaultNamespace holds.
        /// </summary>
        public static readonly ILabel DefaultDocumentCannotBeDeleted =
           Label("Default namespace cannot be deleted.").WithGuid("{E5F96CA5-076B-4687-8214-301A15D1FD30}");

        public static readonly ILabel NameConnotContainCharactersThatCannotBeEncoded =
            Label("Document name cannot contain characters that cannot be URL encoded: '.', '?', ...").WithGuid("{771D3CC0-F29D-412a-8D07-541FEE313DF4}");

        public static readonly ILabel DefaultDocumentExists =
           Label("Cannot save the document unless there is a default document specified.").WithGuid("{AF0EA25A-B96D-4a16-8C37-332DA10AA0C8}");
    }
}
