/*
 * Declares the helpdesk settings: email templates, upload size limit, time zone and date format,
 * and the default namespace, language, email account and service level. It also covers the title,
 * welcome message, URL, allowed attachment extensions, scheduler flag and log level. Every member
 * is get-only, so code holding this interface can read the settings but not change them.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Defines the interface to the helpdesk options.
    /// </summary>
    public interface IOptionsInfo
    {
        long NewUserRegisteredEmailTemplate { get; }
        long ResetPasswordEmailTemplate { get; }
        int MaxUploadAttachmentFileSize { get; }
        int GmtZoneIndex { get; }
        string TimeZone { get; }
        long RegisterContactTemplate { get; }
        long DefaultNamespace { get; }
        bool SchedulerEnabled { get; }
        bool OverrideDateTimeFormat { get; }
        long DefaultLanguage { get; }
        long DefaultEmailAccount { get; }
        string HelpDeskTitle { get; }
        string WelcomeMessage { get; }
        long DefaultServiceLevel { get; }
        string DateTimeFormat { get; }
        string HelpDeskUrl { get; }
        string AcceptableAttachmentFileExtensions { get; }
        long LogLevel { get; }
    }
}
