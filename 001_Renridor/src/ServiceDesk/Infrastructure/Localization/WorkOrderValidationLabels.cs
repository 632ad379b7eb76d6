/*
 * Declares the messages for a work order that fails validation, each created once as a static
 * label from default English text and tagged by WithGuid with its own fixed GUID string. They
 * cover the title, contact, description, the business unit, team and supporter assignment, fields
 * that were deleted, and consistency with an attached incident. Texts containing {0} expect a
 * length limit to be filled in before display.
 */
namespace Renridor.ServiceDesk.Infrastructure.Localization {
    using  Renridor.ServiceDesk.Infrastructure.Domain;

    public class WorkOrderValidationLabels : LanguageLabelsContainer {

        public static readonly ILabel TitleMustBeSpecified =
          Label("Work order title must no be empty.").WithGuid("{DA2129B8-B960-4FBA-9F45-5B3D15715659}");

        /// <summary>
        /// {0} takes the maximum title length.
        /// </summary>
        public static readonly ILabel TitleMustNotExceed =
            Label("Work order title must not exceed {0} characters.").WithGuid("{8E31E20F-7E09-4E3B-9083-2747ADA85281}");

        public static readonly ILabel TitleMustNotBeIllegal =
            Label("Work order title name must not contain illegal characters.").WithGuid("{C7BA4183-EB6D-4B16-A4DA-0D6AAF0ABA2A}");

        /// <summary>
        /// The text does not say which contact rule was broken, only that the contact must be
        /// valid.
        /// </summary>
        public static readonly ILabel ContactMustbeValid =
            Label("Valid contact must be specified.").WithGuid("{D7C555DE-893C-40F3-8834-E11BC42EBC12}");

        /// <summary>
        /// {0} takes the maximum description length.
        /// </summary>
        public static readonly ILabel DescriptionMustNotExceed =
            Label("Description must not exceed {0} characters.").WithGuid("{A0202FFE-A3CE-4210-A61E-BED7CC53204F}");

        public static readonly ILabel BusinessUnitMustBeAssigned =
              Label("Work order must be assigned to business unit.").WithGuid("{84775FF9-818A-4FB1-A90E-D317008A3EFC}");

        /// <summary>
        /// The message refers to the form as a whole and does not name which field was deleted.
        /// </summary>
        public static readonly ILabel ChildEntitiesWereDeleted =
            Label("One or more fields on this form were deleted and must be changed.").WithGuid("{9B618C47-DF5E-419E-86E8-09D28EA4053B}");

        /// <summary>
        /// Covers both contact and account together, so one label serves a mismatch in either.
        /// </summary>
        public static readonly ILabel IncidentDataDoesntMatch =
            Label("Contact and account must match those on attached incident.").WithGuid("{FCDF3836-04B5-450e-B12C-374ECCA38A0E}");

        public static readonly ILabel TeamMustBeAssigned =
              Label("Work order must be assigned to team.").WithGuid("{19AE46F6-A313-46DD-AB46-7CA50B070C47}");

        public static readonly ILabel SupporterMustBeAssigned =
              Label("Work order must be assigned to supporter.").WithGuid("{C5C757AC-631A-458A-AA7C-48897EC4318B}");

        /// <summary>
        /// Ties the two assignments together: the selected user must belong to the selected team.
        /// </summary>
        public static readonly ILabel UserMustBeInTeam =
            Label("Selected User must be part of selected Team.").WithGuid("{A08EB66E-719E-4dc9-BE24-A0A239813117}");
     }
}
