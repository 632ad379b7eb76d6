/*
 * Holds six validation messages for service level agreements as public static readonly labels:
 * four for the name, one for the service and one for the service level. Each is made from English
 * default text by the inherited Label helper and tagged with a fixed GUID. Given this type, the
 * inherited GetJsonText lists them by field name in one JSON object.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    public class ServiceLevelAgreementValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel NameMustBeSpecified =
            Label("Name must be specified.")
                .WithGuid("{7A1137F7-E394-4B57-8677-5BF605EAFC3A}");

        public static readonly ILabel ServiceMustBeSpecified =
            Label("Service must be specified.")
                .WithGuid("{FD6CDB92-8937-4540-9015-A631E92579FB}");

        public static readonly ILabel ServiceLevelMustBeSpecified =
            Label("Service Level must be specified.")
                .WithGuid("{4F354EB3-4AE8-4BBE-8E9E-FDDC2FEE1C1D}");

        public static readonly ILabel NameMustNotBeTooLong =
            Label("Name must not be too long.")
                .WithGuid("{6D429147-79DD-4370-AC4B-EB5C4A3D18A7}");

        public static readonly ILabel NameMustNotContainIllegalCharacters =
            Label("Name must not contain illegal characters.")
                .WithGuid("{1ECA54E6-D3CC-47F6-9ED6-87CCED73F79B}");

        /// <summary>
        /// The text has two placeholders, {0} for the existing agreement's name and {1} for the
        /// business unit's name, in that order, so it must be formatted with both values.
        /// </summary>
        public static readonly ILabel BUAndServiceCombinationMustBeUnique =
            Label("Service Level Agreement with matching Business Unit / Service combination already exists. Service Level Agreement name is: {0}, Business Unit name is: {1}")
                .WithGuid("{C3A63E03-C6BB-4E2B-9A3B-B7974157571F}");
    }
}
