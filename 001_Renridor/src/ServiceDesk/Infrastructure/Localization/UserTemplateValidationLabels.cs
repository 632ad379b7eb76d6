/*
 * Validation messages for user templates. Each one is a static readonly ILabel, built by Label
 * from its English text and given a fixed GUID through WithGuid. The messages cover the name
 * length limit and the rules that stop the last template, or the only active one, from being
 * deleted or deactivated.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    public class UserTemplateValidationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// The {0} placeholder takes the character limit when the message is formatted.
        /// </summary>
        public static readonly ILabel NameMustNotExceed = Label("Name must not exceed {0} characters.")
            .WithGuid("{4C5668B6-6C09-4C77-888E-A8F454C939DA}");

        public static readonly ILabel CannotDeleteLastUserTemplate = Label("Cannot delete last user template.")
            .WithGuid("{24497109-1C66-4CB1-95E7-7A58E5B25165}");

        public static readonly ILabel CannotDeactivateOnlyActiveUserTemplate =
            Label("Cannot deactivate this user template, at least one must be active.")
                .WithGuid("{3C1D4968-D479-4448-A950-1D4134E9A5DF}");

        public static readonly ILabel CannotDeleteOnlyActiveUserTemplate =
            Label(
                "Cannot delete this user template, at least one must be active. Select other as active one and then delete this one.")
                .WithGuid("{2EBB2A64-806C-4FAA-8B47-FB5F01164FE1}");
    }
}
