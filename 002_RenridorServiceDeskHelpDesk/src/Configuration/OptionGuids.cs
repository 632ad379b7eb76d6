/*
 * Holds a fixed set of Guid values, one per named setting, as public readonly instance fields. The
 * fields are not static, so callers must create an OptionGuids object to read them, and every
 * instance carries the same values. Nothing here stores or looks up a setting; the class only
 * supplies the identifiers.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.HelpDesk.Configuration
{
  public class OptionGuids
  {
    /// <summary>
    /// The Guid constructor parses each literal whenever an OptionGuids object is created, so a
    /// malformed string here would make every construction throw a FormatException.
    /// </summary>
    public readonly Guid SchedulerEnabled = new Guid("{B3B43790-23D8-4f73-8393-C2816FF014C6}");
    public readonly Guid HelpDeskUrl = new Guid("{6E267FD8-9F26-4136-9143-ACF7432E6FF2}");
    public readonly Guid WelcomeMessage = new Guid("{BBED69F4-AAB4-4e33-B1B4-ED9AEAE2C598}");
    public readonly Guid HelpDeskTitle = new Guid("{BA21F6F4-B136-46c3-BDCD-3B932CB70C13}");
    public readonly Guid DefaultLanguage = new Guid("{BE191001-B8AC-4fae-8D70-EA28268CBE0C}");
    public readonly Guid GmtZoneIndex = new Guid("{25CECF4C-EB3F-4d07-9F1F-E6AD7CE4A0CC}");
    public readonly Guid MaxUploadAttachmentFileSize = new Guid("{B3370F52-7E48-44a8-A792-01303481DF3B}");
    public readonly Guid AcceptableAttachmentFileExtensions = new Guid("{AC58726A-D77E-4e68-A266-65705D2AEFD1}");
    public readonly Guid DefaultNamespace = new Guid("{653382DF-25C3-47ce-8A7F-94E1C05F5F01}");
    public readonly Guid DefaultEmailAccount = new Guid("{1B1C63B2-D337-11DD-ABFF-059256D89593}");
    public readonly Guid DateTimeFormat = new Guid("{2255B4F0-D3F3-11DD-98F6-5B9056D89593}");
    public readonly Guid TimeZone = new Guid("{AB0159CE-DBDE-11DD-94E7-45CB56D89593}");
    public readonly Guid OverrideDateTimeFormat = new Guid("{BC1D39E4-DE95-11DD-8309-7D6355D89593}");
    public readonly Guid DefaultServiceLevel = new Guid("{54D87E7E-1945-4b66-A9FD-C655DCC48C93}");
    public readonly Guid ResetPasswordEmailTemplate = new Guid("{32C6A664-B2F7-43fe-8453-CAD186A34BB3}");
    public readonly Guid NewUserRegisteredEmailTemplate = new Guid("{1C72EE7C-C1C6-43f8-A53C-722EBAC50C2B}");
    public readonly Guid RegisterContactTemplate = new Guid("{2B0D0E57-6130-4981-8242-84D5CD08BC33}");
    /// <summary>
    /// These three literals differ from one another in only a few digits; when editing one, check
    /// that it still differs from the other two and from every other field.
    /// </summary>
    public readonly Guid EnableRegisterContactNotification = new Guid("{AD2688E8-FBD9-4ddb-847C-99E59C1C758F}");
    public readonly Guid EnableResetPasswordEmailNotification = new Guid("{AD2658E8-FB39-4ddb-847C-29E59C1C758F}");
    public readonly Guid EnableNewUserRegisteredEmailNotification = new Guid("{AD2684E8-FBD9-4ddb-847C-19E59C1C758F}");
    public readonly Guid LogLevel = new Guid("{50061B0E-601A-46a4-B7BF-4E7837F6E49C}");
    public readonly Guid CreateUserEmailTemplate = new Guid("{CCEC4107-43EB-4df6-90D2-B7654D516768}");
    public readonly Guid UpdateUserEmailTemplate = new Guid("{35B9A957-890D-4f5b-B988-11753AA7909C}");
    public readonly Guid ReportUser = new Guid("{AD86AA71-1AB5-4144-9ED7-3D9167A65AA0}");
  }
}
