/*
 * Maps the BusinessUnitType enum to localizable labels and parses type names back into the enum.
 * GetLabel and GetByName both cover the same two values, Account and Team, so a new enum member
 * needs a case in each.
 */
namespace Renridor.ServiceDesk.HelpDesk
{
    using Renridor.ServiceDesk.Infrastructure.Localization;
    using Renridor.ServiceDesk.Infrastructure.Domain;

    public class BusinessUnitTypeLabels : LanguageLabelsContainer
    {
        public static readonly ILabel Account = Label("Account").WithGuid("{229449B3-DACF-4D0E-8A62-DBF462EA7328}");
        public static readonly ILabel Team = Label("Team").WithGuid("{5D82E393-5430-45CB-B494-A5F9C281D57B}");

        /// <summary>
        /// Throws for any value other than Account and Team instead of returning null, so callers
        /// get an exception on an unrecognized enum value.
        /// </summary>
        public static ILabel GetLabel(BusinessUnitType value)
        {
            switch (value)
            {
                case BusinessUnitType.Account:
                    return Account;
                case BusinessUnitType.Team:
                    return Team;
                default:
                    throw new System.Exception("Business Unit type unknown.");
            }
        }

        public static BusinessUnitType? GetByName(string name)
        {
            //
            // Compares the business unit type code to the string passed as a parameter.
            // accounts uses: BusinessUnitType.Account
            // teams uses: BusinessUnitType.Team
            //
            if (string.Compare(BusinessUnitType.Account.ToString(), name, true) == 0)
            {
                return BusinessUnitType.Account;
            }
            else if (string.Compare(BusinessUnitType.Team.ToString(), name, true) == 0)
            {
                return BusinessUnitType.Team;
            }

            // Reached for null, empty or unmatched names. The comparison ignores case, so "team"
            // returns Team, but "Teams" returns null.
            return null;
        }
    }
}
