/*
 * Declares fixed user-facing texts, grouped into one class per area of the help desk: e-mail
 * accounts, business units, incidents, users, settings, languages, work order and incident
 * templates, roles and priorities. Each field is built once, when its class is initialized, by
 * passing English text to the inherited Label helper and attaching a GUID through WithGuid. The
 * result is then shared as a read-only ILabel. Every text holding {0} is a "must not exceed {0}
 * characters" message, so the value to put there is a maximum length. PriorityLabels also offers
 * GetLabel, which turns a Priority value into its label.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    /// <summary>
    /// Texts for e-mail account rules, mostly in IMAP, POP3 and SMTP groups. Not every protocol has
    /// every kind of label: IMAP has uniqueness, user-e-mail and settings labels but no length
    /// labels. POP3 and SMTP also have length labels for password, server and user name.
    /// </summary>
    public class EmailValidationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// The two template labels, contact and incident, both say the account lacks a required
        /// template; neither takes a value.
        /// </summary>
        public static readonly ILabel AccountMustHaveAssignedContactTemplate = Label("The e-mail account must have a contact template.").WithGuid("{53222380-DF6A-441E-B709-FCE300221AEE}");

        public static readonly ILabel AccountMustHaveAssignedIncidentTemplate = Label("The e-mail account must have an incident template.").WithGuid("{91B5FF6F-62D6-4BC1-95A1-82593758782D}");

        public static readonly ILabel DefaultEmailAccountCannotBeDeleted = Label("The default e-mail account cannot be deleted.").WithGuid("{1AC06E87-3F03-4103-A110-A03520CDEA7E}");

        /// <summary>
        /// The three uniqueness labels differ only in the protocol they name, and each has its own
        /// GUID. The caller picks the one for the protocol whose user name is already taken.
        /// </summary>
        public static readonly ILabel EmailAccountMustHaveUniqueImapUsername = Label("Another e-mail account already uses this IMAP user name.").WithGuid("{0533B84B-5038-48BC-8D9D-55F30EE00F94}");

        public static readonly ILabel EmailAccountMustHaveUniquePop3Username = Label("Another e-mail account already uses this POP3 user name.").WithGuid("{5C784E2C-4DAB-46D3-AE3C-C019E66AA9C3}");

        public static readonly ILabel EmailAccountMustHaveUniqueSmtpUsername = Label("Another e-mail account already uses this SMTP user name.").WithGuid("{76E9CCC5-2BB9-4F0D-8ECF-8FA7CF9CD125}");

        public static readonly ILabel EmailMustNotExceed = Label("E-mail address must not exceed {0} characters.").WithGuid("{04F77CFB-A0A4-4471-9E92-0BE63DF61620}");

        public static readonly ILabel ImapSetingsMustBeValid = Label("IMAP settings must be valid.").WithGuid("{4D9A839C-F23E-4631-9B65-95696CE3CB1C}");

        public static readonly ILabel ImapUsernameMustHaveDifferentThenEmailOfUser = Label("IMAP user name must differ from the e-mail address of a user.").WithGuid("{2FA9B6B6-9540-4E6F-9E21-D261F3D6024C}");

        /// <summary>
        /// The POP3 and SMTP length labels for password, server and user name all take the limit as
        /// {0}, as do the two e-mail address length labels.
        /// </summary>
        public static readonly ILabel POPPasswordIsToolong = Label("POP3 password must not exceed {0} characters.").WithGuid("{0057C417-4784-48E6-A6E3-6EB912DB1341}");

        public static readonly ILabel POPServerMustNotExceed = Label("POP3 server must not exceed {0} characters.").WithGuid("{E75089EB-EF2E-42E0-B9F5-AAFE76D25795}");

        public static readonly ILabel POPUsernameIsToolong = Label("POP3 user name must not exceed {0} characters.").WithGuid("{892124DA-97C8-485A-91EF-533BE64DD22C}");

        public static readonly ILabel Pop3UsernameMustHaveDifferentThenEmailOfUser = Label("POP3 user name must differ from the e-mail address of a user.").WithGuid("{76C4378B-22C6-4660-8CEF-A154A3328A45}");

        public static readonly ILabel PopSetingsMustBeValid = Label("POP3 settings must be valid.").WithGuid("{A1A6D9C3-A732-4BDA-9DAE-F68E0A52FDA9}");

        /// <summary>
        /// The sender address labels belong with the SMTP group: one for a clash with a user's
        /// e-mail, one for the address format and one for length.
        /// </summary>
        public static readonly ILabel SMTPSenderEmailAddressMustHaveDifferentEmailThenUser = Label("Sender e-mail address must differ from the e-mail address of a user.").WithGuid("{88FCD62D-A450-4B04-97BA-62C7332FB2C5}");

        public static readonly ILabel SenderEmailAddressMustBeValidEmailAddress = Label("Sender e-mail address must be a valid e-mail address.").WithGuid("{FFD4E7EB-7C4E-4973-9E07-02AE0DB4ADB8}");

        public static readonly ILabel SenderEmailAddressMustNotExceed = Label("Sender e-mail address must not exceed {0} characters.").WithGuid("{EFD499D6-0425-495C-8570-DEC8AD76B8FA}");

        public static readonly ILabel SmtpPasswordIsToolong = Label("SMTP password must not exceed {0} characters.").WithGuid("{4D7982F0-3E23-4BB2-8F4B-07E88D33133B}");

        public static readonly ILabel SmtpServerMustNotExceed = Label("SMTP server must not exceed {0} characters.").WithGuid("{E8AFEF63-FEC2-4793-91BF-54ECE61649EB}");

        public static readonly ILabel SmtpSetingsMustBeValid = Label("SMTP settings must be valid.").WithGuid("{C6EA1622-B4B0-408D-9EDB-3E098AF63D19}");

        public static readonly ILabel SmtpUsernameIsToolong = Label("SMTP user name must not exceed {0} characters.").WithGuid("{4B2A9AEC-2816-4C67-BE38-8B3D171F3DF8}");

        public static readonly ILabel SmtpUsernameMustHaveDifferentThenEmailOfUser = Label("SMTP user name must differ from the e-mail address of a user.").WithGuid("{272A2F02-8595-4136-9EBC-171D5ABC79D8}");
    }

    /// <summary>
    /// Texts for business-unit rules; the first text names both accounts and teams. Most fields
    /// here end in IsNotValid, yet their texts speak only of a maximum length, with {0} for that
    /// length.
    /// </summary>
    public class BusinessUnitValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel AccountOrTeamNameMustNotExceed = Label("Account or team name must not exceed {0} characters.").WithGuid("{9E369984-128A-440E-8B6A-C29D94148E35}");

        /// <summary>
        /// CannotBeParentToItself and ParentBusinessUnitMustBeSameType are the two labels here
        /// about the parent link, and neither takes a value.
        /// </summary>
        public static readonly ILabel CannotBeParentToItself = Label("A business unit cannot be a parent of itself.").WithGuid("{B4982D0D-4056-415A-AF29-9AEBE11A84EB}");

        public static readonly ILabel CityIsNotValid = Label("City must not exceed {0} characters.").WithGuid("{87664FC7-B8AB-476E-A96F-B7F8F4DDD4B6}");

        public static readonly ILabel DivisionMustNotExceed = Label("Division must not exceed {0} characters.").WithGuid("{150775F7-1EEF-421F-9060-C41ED3E2AD90}");

        /// <summary>
        /// Unlike the length labels around it, this one has no placeholder and speaks of the
        /// address's form, not its length.
        /// </summary>
        public static readonly ILabel EmailIsNotValid = Label("You have entered invalid email address.").WithGuid("{894C370C-004E-4D56-9FD2-0DF6048814AE}");

        public static readonly ILabel FaxIsNotValid = Label("Fax must not exceed {0} characters.").WithGuid("{01D964AC-5BC6-4566-ADAD-D4BC28649E89}");

        public static readonly ILabel MainPhoneIsNotValid = Label("Main phone must not exceed {0} characters.").WithGuid("{B23336F2-E9F8-4F24-ADAB-073D832001CF}");

        public static readonly ILabel OtherPhoneIsNotValid = Label("Other phone must not exceed {0} characters.").WithGuid("{CC3D204F-5699-449E-A5BC-45AAE75D4CB0}");

        public static readonly ILabel ParentBusinessUnitMustBeSameType = Label("The parent business unit must be of the same type.").WithGuid("{9AE79863-217F-491F-935D-A1D53AD15EBC}");

        public static readonly ILabel PostalCodeIsNotValid = Label("Postal code must not exceed {0} characters.").WithGuid("{75265B87-8CB4-4308-983E-AE388E018167}");

        public static readonly ILabel StateProvinceIsNotValid = Label("State/Province must not exceed {0} characters.").WithGuid("{F1903AC3-877B-426C-8921-48B6112250E8}");

        public static readonly ILabel StreetIsNotValid = Label("Street must not exceed {0} characters.").WithGuid("{19B14D06-D2D9-4D17-B048-375094774D73}");

        /// <summary>
        /// The name ends in TooLong, but the text follows the same {0} length pattern as the
        /// IsNotValid fields above.
        /// </summary>
        public static readonly ILabel WebSiteAddressTooLong = Label("Web site address must not exceed {0} characters.").WithGuid("{2152C97D-B7EF-4D4A-8023-E113B998BC04}");
    }

    /// <summary>
    /// Texts for incident rules about the referenced items: contact, account, service, service
    /// user, team and user.
    /// </summary>
    public class IncidentValidationLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Same text as UserValidationLabels.ChildEntitiesWereDeleted but a different GUID, so the
        /// two are separate labels. Take the one from the class of the rule being reported.
        /// </summary>
        public static readonly ILabel ChildEntitiesWereDeleted = Label("Some of the referenced items were deleted.").WithGuid("{7574790A-B7AB-4888-B48C-47B5950A7D15}");

        public static readonly ILabel ContactMustBeMemberOfAccount = Label("The contact must be a member of the account.").WithGuid("{4A1E0A15-E951-423B-8D9E-091ADD3F41A0}");

        public static readonly ILabel ServiceMustBeValid = Label("The service is not valid.").WithGuid("{A53D29DC-6F24-424C-9CB6-896AE6DF006F}");

        public static readonly ILabel ServiceUserMustBeContact = Label("The service user must be a contact.").WithGuid("{64A07874-25B7-4796-8EA6-64628E31845A}");

        public static readonly ILabel ServiceUserMustBeValid = Label("The service user is not valid.").WithGuid("{C3A53A76-295E-4CFF-91D7-CCB9E5927BBA}");

        public static readonly ILabel TeamMustBeAssignable = Label("The team must be assignable.").WithGuid("{0866040E-1A72-4B2D-8E5D-14D3A6D6A755}");

        public static readonly ILabel TeamMustBeAssigned = Label("A team must be assigned.").WithGuid("{B0B3F1F5-03C5-4FDF-BF94-B2270C20BFA5}");

        public static readonly ILabel UserMustBeMemberOfTeam = Label("The user must be a member of the team.").WithGuid("{FB433C0C-8C4A-49F3-A5DF-3C18A5EBCE12}");
    }

    /// <summary>
    /// Two of these labels cover an e-mail address already in use: one for another user and one for
    /// an e-mail account.
    /// </summary>
    public class UserValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel ChildEntitiesWereDeleted = Label("Some of the referenced items were deleted.").WithGuid("{52A58750-A949-4CF6-AA67-9A7679A0368C}");

        public static readonly ILabel EmailAccountMustHaveUniqueEmail = Label("An e-mail account already uses this e-mail address.").WithGuid("{F07C3B37-0752-415A-A317-D2849C9176F0}");

        public static readonly ILabel UserMustHaveUniqueEmail = Label("Another user already has this e-mail address.").WithGuid("{D182C481-A34B-4F3E-A85F-2C14FDBDFFD4}");

        public static readonly ILabel UserMustHaveUniqueUsername = Label("Another user already has this user name.").WithGuid("{594AA72B-3F2E-471A-AF75-7DC62F6173CE}");
    }

    /// <summary>
    /// Texts for settings checks; none of them takes a value.
    /// </summary>
    public class SettingsValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel InvalidHelpDeskUri = Label("The help desk address is not valid.").WithGuid("{84CC305C-9518-488C-BA39-CF5AE454E5FC}");

        public static readonly ILabel InvalidLogLevel = Label("The log level is not valid.").WithGuid("{F4220475-B160-474D-89A0-64E53FE6E5AC}");

        public static readonly ILabel ProvidedNamespaceDoesNotExist = Label("The namespace does not exist.").WithGuid("{C3E22605-73EC-4B73-85F2-C43FA824A72A}");

        public static readonly ILabel selectedContactTemplateDoesNotExist = Label("The selected contact template does not exist.").WithGuid("{29E47672-3A5C-4871-9DB7-DF4E076C7A7F}");
    }

    /// <summary>
    /// Texts for language rules; none of them takes a value.
    /// </summary>
    public class LanguageValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel DefaultLanguageCannotBeDeleted = Label("The default language cannot be deleted.").WithGuid("{7CDAA196-5919-42B4-9CE6-847D570ADF40}");

        public static readonly ILabel LanguageNameIsRequired = Label("Language name is required.").WithGuid("{94DEC8FD-FDA8-41AE-A476-1EFC0B088A48}");

        public static readonly ILabel LanguageWithSameNameAlreadyExists = Label("A language with the same name already exists.").WithGuid("{7DF62139-A6B3-4D38-B268-EEFF85164152}");
    }

    /// <summary>
    /// Work order template length limits; both take the limit as {0}.
    /// </summary>
    public class WorkOrderTemplateValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel DescriptionNotExceed = Label("Work order template description must not exceed {0} characters.").WithGuid("{80630F5E-35F3-4070-A724-E22B6FC973B2}");

        public static readonly ILabel TitleMustNotExceed = Label("Work order template title must not exceed {0} characters.").WithGuid("{2493E5FF-BC06-460A-8BCC-DC426C44AB5A}");
    }

    /// <summary>
    /// Holds a TitleMustNotExceed of its own, with shorter wording and its own GUID. Only the class
    /// name sets it apart from WorkOrderTemplateValidationLabels.TitleMustNotExceed.
    /// </summary>
    public class IncidentTemplateValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel TitleMustNotExceed = Label("Title must not exceed {0} characters.").WithGuid("{73513304-B45A-44D4-A2CA-0431CC368F69}");
    }

    public class RoleValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel DescriptionMustNotExceed = Label("Role description must not exceed {0} characters.").WithGuid("{131BA209-6E39-41D1-921A-57F5C6904107}");
    }

    /// <summary>
    /// Display names for Priority values rather than error messages, one field for each value that
    /// GetLabel maps.
    /// </summary>
    public class PriorityLabels : LanguageLabelsContainer
    {
        public static readonly ILabel Planning = Label("Planning").WithGuid("{5FC60D7E-3F18-4470-9891-44927280D950}");

        public static readonly ILabel Low = Label("Low").WithGuid("{98E33D11-9042-43F9-8D02-2578AD13388A}");

        public static readonly ILabel Medium = Label("Medium").WithGuid("{6D2458B2-90D9-45CE-A26D-DBD521EFE0D3}");

        public static readonly ILabel High = Label("High").WithGuid("{7783E1AA-D6FC-4DF3-B99E-0227BC452E8D}");

        public static readonly ILabel Critical = Label("Critical").WithGuid("{99853F64-DC61-452C-AA9B-8B971CFC9903}");

        public static readonly ILabel BrokenSLA = Label("Broken SLA").WithGuid("{3D362024-6645-4341-8F70-DED418F43997}");

        /// <summary>
        /// Maps each of the six named Priority values to its shared static field. For example,
        /// Priority.High returns the High field itself, so repeated calls for a named value give
        /// the same object.
        /// </summary>
        public static ILabel GetLabel(Priority priority)
        {
            switch (priority)
            {
                case Priority.Planning:
                    return Planning;
                case Priority.Low:
                    return Low;
                case Priority.Medium:
                    return Medium;
                case Priority.High:
                    return High;
                case Priority.Critical:
                    return Critical;
                case Priority.BrokenSLA:
                    return BrokenSLA;
                // Any other value, such as a number cast to Priority, gets a UniqueLabel created
                // anew on each call. Such a result is never one of the fields above, and two calls
                // never return the same object.
                default:
                    return new UniqueLabel("Undefined label");
            }
        }
    }
}
