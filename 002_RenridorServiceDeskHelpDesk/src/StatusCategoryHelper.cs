/*
 * Maps each StatusCategory to whether it counts as accountable: Active and Accountable give true,
 * while NotAccountable and Closed give false. Any other value throws ArgumentOutOfRangeException,
 * so a new category must be added to the switch.
 */
using System;
using System.Data.SqlClient;

namespace Renridor.ServiceDesk.HelpDesk
{
    //Refer EF#2880
    //--CR 4181--
    public class StatusCategoryHelper
    {
        public static bool IsAccountable(StatusCategory statusCategory)
        {
            switch (statusCategory)
            {
                case StatusCategory.Active:
                case StatusCategory.Accountable:
                    return true;
                case StatusCategory.NotAccountable:
                case StatusCategory.Closed:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
