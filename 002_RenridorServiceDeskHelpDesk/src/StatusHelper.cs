/*
 * Classifies each ticket Status as accountable or not: New, Inprogress and Resolved give true,
 * while Waiting, Completed and Closed give false.
 */
using Renridor.ServiceDesk.Infrastructure.Core;

namespace Renridor.ServiceDesk.HelpDesk
{
    public static class StatusHelper
    {
        public static bool IsAccountable(Status status)
        {
            switch (status)
            {
                case Status.New:
                    return true;

                case Status.Inprogress:
                    return true;

                case Status.Waiting:
                    return false;

                case Status.Resolved:
                    return true;

                case Status.Completed:
                    return false;

                case Status.Closed:
                    return false;
                
                default:


                    // A value outside the six named cases is logged and then thrown, so an
                    // unmapped status fails loudly instead of silently counting one way or the
                    // other.
                    Logger.Error(typeof(StatusHelper), "No such Status: [{0}]", status);
                    throw new System.IndexOutOfRangeException(string.Format("No such Status: [{0}]", status));
            }
        }
    }
}
