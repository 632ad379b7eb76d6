/*
 * Maps each ticket Status to a shared, localizable label, so callers get the same ILabel instance
 * for a given status. GetLabel covers the same six cases as StatusHelper but never throws.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    public class StatusLabels : LanguageLabelsContainer
    {
        /// <summary>
        /// Each label is built from its key text and tagged with a fixed GUID through WithGuid;
        /// being static readonly, each is created once, when the class is initialized.
        /// </summary>
        public static readonly ILabel New = Label("New").WithGuid("{F857FF48-9B89-45B3-8075-140F3CFF113A}");
        public static readonly ILabel Closed = Label("Closed").WithGuid("{F5F2A96C-7050-418F-BDE3-22D714F1F240}");
        public static readonly ILabel Completed = Label("Completed").WithGuid("{8E26D8F2-BA45-4922-96D0-192756ADC8B4}");
        public static readonly ILabel InProgress = Label("InProgress").WithGuid("{1D80E43D-6E89-4E29-AC0E-99C14F54C84A}");
        public static readonly ILabel Resolved = Label("Resolved").WithGuid("{721CC878-7AD1-4569-96AE-DB033B299F41}");
        public static readonly ILabel Waiting = Label("Waiting").WithGuid("{708E351E-9264-4F23-BC3D-0E16945D30F9}");

        public static ILabel GetLabel(Status status)
        {
            switch (status)
            {
                case Status.New:
                    return New;
                    
                case Status.Inprogress:
                    return InProgress;

                case Status.Waiting:
                    return Waiting;

                case Status.Resolved:
                    return Resolved;

                case Status.Completed:
                    return Completed;

                case Status.Closed:
                    return Closed;

                default:

                    // Any other value gets a new UniqueLabel on every call instead of an
                    // exception, so showing an unknown status still yields some text.
                    return new UniqueLabel("Undefined status");
            }
        }
        
    }
}
