/*
 * Holds three license-validation messages as public static readonly labels, each made from English
 * default text by the inherited Label helper and tagged with a fixed GUID through WithGuid. Given
 * this type, the inherited GetJsonText reads these fields and writes each field name with its
 * label text into one JSON object.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
    public class LicenseValidationLabels : LanguageLabelsContainer
    {
        public static readonly ILabel NamedUserExceededLiceses =
            Label("Number of named users you selected is larger than number of named user licenses.")
                .WithGuid("{47AC8070-5DFD-4793-96B0-0201653CE9EB}");

        public static readonly ILabel EnterCorrectLicenseKey =
          Label("Please enter correct license key.")
              .WithGuid("{CB801EBD-855E-4220-BBF4-A35025B21746}");

        public static readonly ILabel InvalidLicenceGUID =
          Label("Invalid licence GUID. Licence has already been added or it is invalid.")
              .WithGuid("{CFAA1A19-42B1-436A-8448-767D8F20369E}");
    }
}
