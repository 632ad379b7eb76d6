/*
 * Maps each spam-filter classification to a localized label; the three labels are static fields,
 * each created once with a fixed Guid.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    public class EmailSpamLabels : LanguageLabelsContainer
    {
        public static ILabel All = Label("All").WithGuid("{2AAE4470-E3B4-4C7C-BB91-070BE248B50C}");
        public static ILabel Spam = Label("Spam").WithGuid("{90E2943D-88BC-4E15-B4A7-EF54E9B4190F}");
        public static ILabel NotSpam = Label("Not Spam").WithGuid("{296092CD-2F13-4AB6-8467-FDD1D12E2FCA}");

        public static ILabel GetLabel(EmailBySpamFilter classification)
        {
            switch (classification)
            {
                case EmailBySpamFilter.All:
                    return All;
                case EmailBySpamFilter.Spam:
                    return Spam;
                case EmailBySpamFilter.NotSpam:
                    return NotSpam;
                default:
                    // Any value outside the three known cases gets a fresh UniqueLabel on each
                    // call rather than a shared static one.
                    return new UniqueLabel("Undefined enum label");
            }
        }
    }
}
