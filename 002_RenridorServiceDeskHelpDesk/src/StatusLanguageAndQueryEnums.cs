/*
 * Shared codes for incident status and priority, status groups, work order filters, view
 * visibility, language import and export results, user notification kinds, and the filter keys for
 * querying users, views, incidents, work orders, templates, histories, roles and origins. Most
 * enums start at one, but the query-variable enums, ViewVisibility, the language result enums and
 * SendUserNotificationType count from zero.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Backed by long and counted from 1, so Closed is 6 and a zero value names no status.
    /// </summary>
    public enum Status : long {
        New = 1,
        Inprogress,
        Waiting,
        Resolved,
        Completed,
        Closed
    }

    public enum Priority : long {
        Planning = 1,
        Low,
        Medium,
        High,
        Critical,
        BrokenSLA
    }

    /// <summary>
    /// Numbered apart from Status, so Closed is 4 here but 6 in Status.
    /// </summary>
    public enum StatusCategory {
        Active = 1,
        Accountable,
        NotAccountable,
        Closed
    }

    public enum WorkOrderStatusFilter {
        All = 1,
        Active,
        Inactive
    }

    public enum WorkOrderTemporalFilter {
        Today = 1,
        Last2Days,
        Last7Days,
        Last30Days,
        AllTime
    }

    /// <summary>
    /// Public is 0, so the default value is Public.
    /// </summary>
    public enum ViewVisibility : long {
        Public,
        Private
    }

    public enum UsersQueryVariables {
        DataTimeRange,
        DateTimeStart,
        DateTimeEnd,
        Team,
        Email,
        Tag,
        TextSearch,
        MaxResults
    }

    public enum LanguageType {
        PredefinedLanguage = 1,
        CustomLanguage = 2
    }

    /// <summary>
    /// Success comes last at 6. The first failure, name not specified, is 0 and is also the default
    /// value.
    /// </summary>
    public enum LanguageImportResult {
        FailedLanguageNameNotSpecified,
        FailedLanguageAlreadyExists,
        FailedInvalidFileFormat,
        FailedLabelIdentifierNotSpecified,
        FailedMissingLabels,
        FailedHasEmptyLabels, // if one the labels in XML file is empty
        Success
    }

    public enum LanguageExportResult {
        /// <summary>
        /// InvalidLanguage is 0, so a default value here reads as a failure.
        /// </summary>
        InvalidLanguage,
        Success
    }

    public enum PredefinedViewQueryVariables {
        Name,
        Value,
        Public,
        ID,
        TextSearch,
        MaxResults
    }

    /// <summary>
    /// Values follow declaration order, so MaxResults is 19 and Id through EndedLe take 20 to 29.
    /// Reordering shifts every later value.
    /// </summary>
    public enum IncidentsQueryVariables {
        DataTimeRange,
        DateTimeStart,
        DateTimeEnd,
        Status,
        Priority,
        Contact,
        User,
        Title,
        Account,
        Team,
        CreatedBy,
        Category,
        Origin,
        Service,
        ClosureClassification,
        Active,
        Email,
        Tag,
        TextSearch,
        MaxResults,

        Id,
        Created,
        Modified,

        CreatedGe,
        CreatedLe,
        
        ModifiedGe,
        ModifiedLe,

        Ended,
        
        EndedGe,
        EndedLe

    }

    /// <summary>
    /// User is 5 here but 6 in IncidentsQueryVariables, so a member's number only holds within its
    /// own enum.
    /// </summary>
    public enum WorkOrdersQueryVariables {
        DataTimeRange,
        DateTimeStart,
        DateTimeEnd,
        Status,
        Priority,
        User,
        Contact,
        Title,
        Team,
        Account,
        CreatedBy,
        TextSearch,
        MaxResults
    }

    public enum WorkOrderTemplatesQueryVariables {
        Status,
        Priority,
        User,
        Contact,
        Team,
        Account,
        Name,
        Title,
        Description,
        TextSearch,
        MaxResults
    }

    public enum WorkOrderHistoriesQueryVariables {
        Status,
        Priority,
        User,
        Contact,
        Incident,
        Team,
        Account,
        TextSearch,
        MaxResults
    }

    public enum RolesQueryVariables {
        Tag,
        TextSearch,
        MaxResults
    }

    public enum OriginsQueryVariables {
        Tag,
        TextSearch,
        MaxResults
    }

    /// <summary>
    /// Only three keys, Account, Team and MaxResults, numbered 0 to 2.
    /// </summary>
    public enum UserTemplatesQueryVariables {
        Account,
        Team,
        MaxResults
    }

    /// <summary>
    /// Created is 0, Updated is 1 and Registered is 2.
    /// </summary>
    public enum SendUserNotificationType {
        Created,
        Updated,
        Registered
    }
}
