/*
 * Declares the fixed texts for automated incident e-mails as static labels, each built by Label
 * from default English text and tagged through WithGuid with its own GUID string. Being static
 * readonly, the fields are created once, in declaration order, when the class is first
 * initialized, and they can't be reassigned. Some texts carry numbered placeholders in the
 * string.Format style.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    /// <summary>
    /// Label and WithGuid are not declared here, so every field initializer below calls helpers
    /// reached through LanguageLabelsContainer.
    /// </summary>
    public class EmailAutomatizationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Each GUID string in this class differs from all the others, so a new label needs a
        /// freshly generated one; copying an existing string would give two labels the same GUID.
        /// </summary>
        public static readonly ILabel NoTitle = Label("(no title)")
            .WithGuid("{C41D0DA8-57BF-4221-8ACC-25F1F7929728}");

        public static readonly ILabel NoSender = Label("(no sender)")
            .WithGuid("{9558660A-8D15-4ED6-818B-6E3310A7C393}");

        public static readonly ILabel WelcomeToHelpDesk = Label("Welcome to Help Desk")
            .WithGuid("{65E020D0-3D63-4306-86DD-9D34F5523FBA}");

        /// <summary>
        /// Ends with "to" and has no placeholder, so the sentence is only complete when further
        /// text follows it.
        /// </summary>
        public static readonly ILabel YourProfileHasBeenRegistered = Label("Your profile has been successfully registered to")
            .WithGuid("{855647FA-59F8-4C73-BC91-39EFEAA7544D}");

        public static readonly ILabel LoginDetails = Label("Login Details")
            .WithGuid("{EDA2CED1-71DC-42ED-83EB-D08FF7801196}");

        /// <summary>
        /// User Name and Password end with a colon, as captions placed before a value.
        /// </summary>
        public static readonly ILabel UserName = Label("User Name:")
            .WithGuid("{4FFE6D17-F487-4D8F-B2EF-059045E73755}");

        public static readonly ILabel Password = Label("Password:")
            .WithGuid("{FD1FE3CA-4DE6-4183-B8F3-80C36E7D4EF6}");

        /// <summary>
        /// Like YourProfileHasBeenRegistered, this ends mid-sentence with "into" and needs
        /// following text.
        /// </summary>
        public static readonly ILabel PasswordChangeRecommended = Label("It is highly recommended to change your password the next time you log into")
            .WithGuid("{AFEA3A2C-99A0-4265-BFB3-99AA2BBD9048}");

        public static readonly ILabel NoReplyRequired = Label("No reply is required.")
            .WithGuid("{BCD14B48-8377-43B3-8D19-AA2B883342E7}");

        public static readonly ILabel NewIncidentHasBeenCreated = Label("A new incident has been created!")
            .WithGuid("{9E409FB5-B1B5-4D6E-922B-56E1AD52C5B1}");

        /// <summary>
        /// Holds a single placeholder inside the sentence; for example, the argument 42 gives
        /// "Incident 42 has been updated".
        /// </summary>
        public static readonly ILabel IncidentXHasBeenUpdated = Label("Incident {0} has been updated")
            .WithGuid("{6B290192-14F8-4639-8A22-E9A748C45784}");

        /// <summary>
        /// {0} appears first in the text and {1} second, so arguments "Support" and "Portal" give
        /// "...created in Support. ... on Portal web site!".
        /// </summary>
        public static readonly ILabel NewIncidentCreatedInXDetailsOnYWebsite = Label("A new incident has been created in {0}. Details about the Incident can be seen below or on {1} web site!")
            .WithGuid("{ECAE2B6B-CE0A-4B3E-AB82-B66ACB00886C}");

        public static readonly ILabel HelpDesk = Label("Help Desk")
            .WithGuid("{685BBA5A-66C0-4D2B-8CD3-07B912AFBF0E}");

        public static readonly ILabel IncidentUpdatedDetailsOnXWebsite = Label("Incident has been updated! Details about the Incident can be seen below or on {0} web site!")
            .WithGuid("{0172D430-A08E-4C2C-8631-CB0D0E0D1211}");

        /// <summary>
        /// {0} is the priority text and {1} the web site name; the status label below uses the same
        /// order.
        /// </summary>
        public static readonly ILabel IncidentPriorityChangedToXDetailsOnYWebsite = Label("Incident priority has been changed to {0}. Details about the Incident can be seen below or on {1} web site!")
            .WithGuid("{79675DC7-DB5F-4ABF-ADA7-699FF1892BE1}");

        public static readonly ILabel IncidentStatusChangedToXDetailsOnYWebsite = Label("Incident status has been changed to {0}. Details about the Incident can be seen below or on {1} web site!")
            .WithGuid("{3BF1D76F-02C7-4C39-8DBB-BC90293D2D3C}");

        public static readonly ILabel AssignedTeamChangedDetailsOnXWebsite = Label("Assigned Team has been changed! Details about the Incident can be seen below or on {0} web site!")
            .WithGuid("{6729E8C6-3AC7-40A9-AA56-0680A7143616}");

        /// <summary>
        /// Uses only {0}, for the web site, like the assigned team label.
        /// </summary>
        public static readonly ILabel AssignedUserChangedDetailsOnYWebsite = Label("Assigned User has been changed! Details about the Incident can be seen below or on {0} web site!")
            .WithGuid("{69E7B3FF-3931-480B-96F8-BC6B0B681C74}");

        /// <summary>
        /// Title, Description and Resolution are colon-ended captions for the incident fields.
        /// </summary>
        public static readonly ILabel Title = Label("Title:")
            .WithGuid("{1B5EACA1-6434-4819-B6A8-ED8E6D4E3C96}");

        public static readonly ILabel Description = Label("Description:")
            .WithGuid("{233C2C20-A60A-45FE-8155-25C34274EA7D}");

        public static readonly ILabel Resolution = Label("Resolution:")
            .WithGuid("{96B7190A-96F8-4FCC-AAE0-A0EA26151049}");

        public static readonly ILabel ConversationHistoryEntry = Label("Conversation History Entry")
            .WithGuid("{D8CD4BF0-3F03-4AAD-AFEC-8F34FAD62985}");

        /// <summary>
        /// PostedBy and PostedOn carry no colon or placeholder, so any separator before the author
        /// or time comes from the surrounding text.
        /// </summary>
        public static readonly ILabel PostedBy = Label("Posted by")
            .WithGuid("{FC0944E8-4730-4BF8-A78D-DD8E186AFB49}");

        public static readonly ILabel PostedOn = Label("Posted on")
            .WithGuid("{21D56037-A199-4D2C-AC14-8BAEF0E86471}");
    }

}
