/*
 * Holds localizable validation messages for reports, each paired with a fixed GUID, for use in
 * constraint violations.
 */
namespace Renridor.ServiceDesk.HelpDesk.Reports
{
    using Renridor.ServiceDesk.Infrastructure.Domain;
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

    public class ReportValidationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Raised by Report when another report with a different ID has the same title.
        /// </summary>
        public static readonly ILabel ReportNameMustBeUnique = Label("Report name must be unique for the namespace it resides in.")
            .WithGuid("{AE78C5CE-FF8B-4c7f-9976-CC5735EB63D7}");
        /// <summary>
        /// The {0} placeholder receives the offending character that RestrictedTitleCharacters
        /// reports.
        /// </summary>
        public static readonly ILabel RestrictedTitleCharacters = Label("Title contains invalid characters such as single quotation marks. [{0}]")
            .WithGuid("{C1FB9AD5-C0CE-46f9-906E-588FD65536BD}");
        public static readonly ILabel TitleMustBeSpecified = Label("Title must be specified.")
            .WithGuid("{84EB9FE1-207B-4746-B309-60B8F2B10498}");
    }
}
