/*
 * Enumerations for incidents, business units, contacts and entity kinds, some backed by long and
 * some with explicit numeric values.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    #region Incidents
    /// <summary>
    /// Impact and urgency share the same 1 to 3 scale, so Low &lt; Medium &lt; High when compared
    /// numerically.
    /// </summary>
    public enum IncidentImpact : long
    {
        Low = 1,
        Medium = 2,
        High = 3
    }

    /// <summary>
    /// With no explicit values, API is 0 and EmailAutomation is 1.
    /// </summary>
    public enum IncidentInternalOrigin : long
    {
        API,
        EmailAutomation,
    }
    
    public enum IncidentUrgency : long
    {
        Low = 1,
        Medium = 2,
        High = 3
    }

    /// <summary>
    /// Members start at 1, so the default value 0 of an uninitialised IncidentStatusFilter matches
    /// no member.
    /// </summary>
    public enum IncidentStatusFilter
    {
        All = 1,
        Active = 2,
        Inactive = 3
    }
    
    /// <summary>
    /// Values run consecutively from Today = 1 to AllTime = 11, ordered from the narrowest span to
    /// the widest.
    /// </summary>
    public enum IncidentTemporalFilter
    {
        Today = 1,
        Yesterday = 2,
        Last2Days = 3,
        Last7Days = 4,
        ThisMonth = 5,
        Last30Days = 6,
        LastMonth = 7,
        Last3Month = 8,
        Last6Month = 9,
        Last12Month = 10,
        AllTime = 11
    }

    /// <summary>
    /// Zero-based consecutive values, Status = 0 through TextSearch = 6.
    /// </summary>
    public enum IncidentTemplatesQueryVariables
    {
        Status = 0,
        Priority = 1,
        Contact = 2,
        User = 3,
        Account = 4,
        Team = 5,
        TextSearch = 6,
    }
    #endregion


    #region Services
    /// <summary>
    /// Implicit values: Account is 0 and Team is 1.
    /// </summary>
    public enum BusinessUnitType : long
    {
        Account,
        Team
    }

    /// <summary>
    /// Has the same member names and values as BusinessUnitsQueryVariables, so the two map one to
    /// one by number.
    /// </summary>
    public enum BusinessUnitTemplatesQueryVariables
    {
        Member = 0,
        Role = 1,
        Email = 2,
        Tag = 3,
        TextSearch = 4,
        MaxResults = 5,
    }

    public enum BusinessUnitsQueryVariables
    {
        Member = 0,
        Role = 1,
        Email = 2,
        Tag = 3,
        TextSearch = 4,
        MaxResults = 5,
    }
    #endregion

    #region Contacts
    public enum ContactTemplatesQueryVariables
    {
        MaxResults = 0,
    }
    #endregion

    #region General
    /// <summary>
    /// _Unknown = 0 is what an uninitialised EntityType field holds; every real entity kind has a
    /// value of 1 or more.
    /// </summary>
    public enum EntityType
    {
        _Unknown = 0,
        Incident = 1,
        User = 2,
        Workorder = 3,
        Account = 4,
        AccountTemplate = 5,
        Category = 6,
        ClosureClassification = 7,
        Contact = 8,
        ContactTemplate = 9,
        EmailAccount = 10,
        IncidentTemplate = 11,
        Document = 12,
        Origin = 13,
        Role = 14,
        ServiceLevelAgreement = 15,
        ServiceLevel = 16,
        Service = 17,
        Team = 18,
        TeamTemplate = 19,
        UserTemplate = 20,
        WorkorderTemplate = 21,
        EmailTemplate = 22,
        EmailNotification = 23
    }
    #endregion
}
