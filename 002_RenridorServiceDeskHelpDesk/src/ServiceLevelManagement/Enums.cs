/*
 * Codes for service level management: the events that can trigger notifications, who gets
 * notified, how escalation acts, service tiers, and the filter keys for querying services,
 * agreements and levels.
 */
namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
    // notification rules
    public enum NotificationRules : long {
        IncidentCreated = 1,
        IncidentAssigneeChanged = 2,
        IncidentBusinessUnitChanged = 3,
        /// <summary>
        /// Each status-change rule is three above the Status member of the same name, so New (1)
        /// gives 4 and Closed (6) gives 9.
        /// </summary>
        IncidentStatusChangedNew = 4,
        IncidentStatusChangedInProgress = 5,
        IncidentStatusChangedWaiting = 6,
        IncidentStatusChangedResolved = 7,
        IncidentStatusChangedCompleted = 8,
        IncidentStatusChangedClosed = 9,

        IncidentUpdated = 10
    };

    // automatic escalation
    public enum UserToNotify : long {
        /// <summary>
        /// Counted from 1, so a default zero value names no recipient.
        /// </summary>
        Contact = 1,
        CurrentAssignee = 2,
        OldAssignee = 3,
        AllBusinessUnitMembers = 4,
        AllOldBusinessUnitMembers = 5,
        AdvancedServiceUsers = 6
    }

    public enum TypeOfEscalation : long {
        IncrementPriority = 1,
        EscalateToNextLine = 2
    }

    // typeofservice enums
    public enum ServiceType : long {
        BusinessServices = 1,
        OperationalServices,
        UnderpininngServices
    }

    /// <summary>
    /// These three query enums have no explicit values, so Tag is 0, TextSearch is 1 and MaxResults
    /// is 2 in each.
    /// </summary>
    public enum ServicesQueryVariables {
        Tag,
        TextSearch,
        MaxResults
    }

    public enum ServiceLevelAgreementsQueryVariables {
        Tag,
        TextSearch,
        MaxResults
    }

    public enum ServiceLevelsQueryVariables {
        Tag,
        TextSearch,
        MaxResults
    }
}
