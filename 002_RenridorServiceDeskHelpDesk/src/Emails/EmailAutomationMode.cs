using System;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    /// <summary>
    /// defines how imported emails are processed
    /// </summary>
    public enum EmailAutomationMode 
    { 
        /// <summary>
        /// emails from all users are forwarded to waiting list
        /// </summary>
        ForwardEmailsToWaitingList  = 1,
        /// <summary>
        /// imported emails are converted to incidents (if the user has an account, otherwise the email is forwarded to waiting list
        /// </summary>
        AutomationSmartMode = 2,
        /// <summary>
        /// imported emails are converted to incidents, and for users that don't have an account, one is generated
        /// </summary>
        AutomationSmartModeWithUserRegistration = 3
    }

    public class EmailAutomationModeLabels : LanguageLabelsContainer
    {
        #region Labels

        public static readonly ILabel ForwardEmailsToWaitingList
            = Label("Forward emails to waiting list")
                .WithGuid("{F68B5953-20C6-4916-9105-8FFB88A027BC}");

        public static readonly ILabel AutomationSmartMode
            = Label("Convert emails to incident if user exists")
                .WithGuid("{1BF99BF2-51DE-4571-821C-8CC2110AF631}");

        public static readonly ILabel AutomationSmartModeWithUserRegistration
            = Label("Convert emails to incident and register user if it doesnt exist")
                .WithGuid("{A6E83768-8CD3-41F8-80C6-3E0EC895F431}");

        #endregion

        /// <summary>
        /// returns the label for the email automation mode
        /// </summary>
        /// <param name="type">email automation mode</param>
        /// <returns>label of the mode</returns>
        public static ILabel GetLabel(EmailAutomationMode type)
        {
            // Values outside the enum, such as a cast 0, fall through to the placeholder label.
            switch (type)
            {
                case EmailAutomationMode.ForwardEmailsToWaitingList:
                    return ForwardEmailsToWaitingList;
                case EmailAutomationMode.AutomationSmartMode:
                    return AutomationSmartMode;
                case EmailAutomationMode.AutomationSmartModeWithUserRegistration:
                    return AutomationSmartModeWithUserRegistration;
            }

            return new UniqueLabel("Undefined priority");
        }

        /// <summary>
        /// returns the email automation mode as defined by its string reprezentation
        /// </summary>
        /// <param name="type">the string reprezentation of the email automation mode</param>
        /// <param name="typeOut">the matching email automation mode</param>
        /// <returns></returns>
        public static bool GetByName(string type, out EmailAutomationMode typeOut)
        {
            // The comparison ignores case, so "automationsmartmode" is accepted.
            if (String.Compare(EmailAutomationMode.ForwardEmailsToWaitingList.ToString(), type, true) == 0)
            {
                typeOut = EmailAutomationMode.ForwardEmailsToWaitingList;
                return true;
            }
            if (String.Compare(EmailAutomationMode.AutomationSmartMode.ToString(), type, true) == 0)
            {
                typeOut = EmailAutomationMode.AutomationSmartMode;
                return true;
            }

            if (String.Compare(EmailAutomationMode.AutomationSmartModeWithUserRegistration.ToString(), type, true) == 0)
            {
                typeOut = EmailAutomationMode.AutomationSmartModeWithUserRegistration;
                return true;
            }

            // On failure the out value is ForwardEmailsToWaitingList, so callers that ignore the
            // return value get that mode.
            typeOut = EmailAutomationMode.ForwardEmailsToWaitingList;
            return false;
        }
    }
}
