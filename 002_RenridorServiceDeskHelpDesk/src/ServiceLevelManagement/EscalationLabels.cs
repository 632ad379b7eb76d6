/*
 * Defines the two escalation-type labels with fixed GUIDs and maps each TypeOfEscalation value to
 * its label.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using ILabel=Renridor.ServiceDesk.Infrastructure.Domain.ILabel;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
	using Infrastructure.DependencyInjection;
	using Infrastructure.Localization;

	public class EscalationLabels : LanguageLabelsContainer
	{
        public static ILabel IncrementPriority = Label("Increment priority").WithGuid("{E09632D6-5EF9-4F16-B23B-D1BC32985833}");
        public static ILabel EscalateToNextLine = Label("Escalate to next line").WithGuid("{65917EDF-4DC4-41C8-9A33-AE3212368913}");

        /// <summary>
        /// Known types return the shared static labels. Any other enum value gets a new UniqueLabel
        /// on each call rather than an exception.
        /// </summary>
        public static ILabel GetLabel(TypeOfEscalation escalationType)
        {
            switch (escalationType)
            {
                case TypeOfEscalation.IncrementPriority:
                    return EscalationLabels.IncrementPriority;
                case TypeOfEscalation.EscalateToNextLine:
                    return EscalationLabels.EscalateToNextLine;
                default:
                    return new UniqueLabel("Undefined enum label");
            }
        }
    }
}
