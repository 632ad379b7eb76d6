/*
 * Declares the messages for a password that fails validation, each built once as a static label
 * from default English text and tagged by WithGuid with a fixed GUID string.
 */
namespace Renridor.ServiceDesk.Infrastructure.Localization {
    using  Renridor.ServiceDesk.Infrastructure.Domain;
    using  Renridor.ServiceDesk.Infrastructure;


    public class PasswordValidationLabels : LanguageLabelsContainer {


        public static readonly ILabel PasswordMustBeSpecified = Label("A password must be specified.").WithGuid("{98FF97BF-15D4-484B-9FE9-C225ED522B19}");

        /// <summary>
        /// The {0} placeholder takes the minimum length, so the text serves as a composite format
        /// string.
        /// </summary>
        public static readonly ILabel PasswordNeedsToBeXCharactersLong = Label("Password needs to be at least {0} characters long.").WithGuid("{C2D2F21E-3C6B-4F14-952E-8ED327B0AD35}");

        /// <summary>
        /// As above, {0} takes the maximum length.
        /// </summary>
        public static readonly ILabel PasswordCantExceedXCharacters = Label("Password must not exceed length of {0} characters.").WithGuid("{3A01CC30-EB9A-42E3-B152-A44A63ECC62E}");

        /// <summary>
        /// The wording allows letters, digits and the underscore, and nothing else.
        /// </summary>
        public static readonly ILabel PasswordCanContainOnlyAlphanumeric =
            Label("Password can contain only letters, digits and underscore.").WithGuid("{000DF133-35F4-48B5-BA5A-E47E6A551CF2}");
    }
}
