/*
 * Declares the validation messages for service levels as static read-only labels, each built from
 * its English text by Label and tagged with its own fixed GUID by WithGuid. Because the fields are
 * static readonly, each label is created once, when the class is first used, and is then shared by
 * every caller.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    /// <summary>
    /// Label is not declared in this class, so it comes from LanguageLabelsContainer.
    /// </summary>
    public class ServiceLevelValidationLabels : LanguageLabelsContainer
    {
        #region Service Level Validation Messages

        public static readonly ILabel NameMustBeSpecified = Label("Service name must be specified.")
            .WithGuid("{2D2615FC-AF8F-45CF-B764-40439393BE39}");

        /// <summary>
        /// The {0} placeholder takes the character limit; a limit of 100 would give "must not
        /// exceed 100 characters."
        /// </summary>
        public static readonly ILabel NameMustNotExceed = Label("Service name must not exceed {0} characters.")
            .WithGuid("{DBF083A9-9810-488A-89EF-5BF2F808A214}");

        public static readonly ILabel NameMustNotContainIllegalCharacters = Label("Service name must not contain illegal characters.")
            .WithGuid("{CB27DC07-D670-4BEB-9284-E7AB960EAF86}");

        /// <summary>
        /// Uses the same {0} character-limit placeholder as the name message.
        /// </summary>
        public static readonly ILabel DescriptionMustNotExceed = Label("Description must not exceed {0} characters.")
            .WithGuid("{CC28439C-75F4-4DFC-8501-D8A2258CB90D}");
        
        public static readonly ILabel DefaultServiceLevelCannotBeDeleted = Label("Default Service Level cannot be deleted.")
            .WithGuid("{93B2EAC3-C950-4516-BD3D-8C37BD3DE282}");

        public static readonly ILabel DefaultServiceLevelNeedsToBeMarkedAsActive = Label("Default Service Level needs to be marked as Active.")
            .WithGuid("{D5FF06F6-3442-4AA9-9CCE-D4DEA90E8FE7}");

        public static readonly ILabel DefaultServiceLevelExists = Label("Cannot save Service Level unless there is a default Service Level specified")
            .WithGuid("{0B7CC84E-DD3C-4497-AA1A-265762F9012F}");

        /// <summary>
        /// The 0–23 hour and 0–59 minute bounds are written into the text, so they must match the
        /// bounds the checks use.
        /// </summary>
        public static readonly ILabel OperationTimeOutOfRange = Label("Operation times must be between 0 and 23 hours, 0 and 59 minutes.")
            .WithGuid("{65708183-89FD-4ACC-8972-588DEA8E750D}");

        public static readonly ILabel OperationStartTimeEndTimeMismatch = Label("Operation cannot end before it started. Operation start time must be lower than the operation end time")
            .WithGuid("{217DB422-187B-4ED9-91A8-E54A0CD56777}");

        /// <summary>
        /// Names no date, so one message covers any number of invalid dates.
        /// </summary>
        public static readonly ILabel BlockedDateInvalid = Label("One or more of the blocked dates is invalid.")
            .WithGuid("{DE6073D0-1285-45cf-A1C3-940F7F905617}");

        public static readonly ILabel PriorityEscalationTimeOutOfRange = Label("Priority escalation times must be between 0 and 59 minutes.")
            .WithGuid("{095C8170-3E5F-4E39-9A29-B4AA93B8D94D}");

        #endregion Service Level Validation Messages
    }
}
