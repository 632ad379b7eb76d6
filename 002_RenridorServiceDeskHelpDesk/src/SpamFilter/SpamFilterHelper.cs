using System;
using System.Text;
using Renridor.ServiceDesk.HelpDesk.Emails;
using RenridorAntiSpam.SpamFilter;
using RenridorAntiSpam.SpamFilter.Knowledge;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.HelpDesk.SpamFilter
{
    /// <summary>
    /// contains functions to help with spam filtering
    /// </summary>
    public class SpamFilterHelper
    {
        /// <summary>
        /// parses an email and creates a written definition of it.
        /// in the end, the result will look like this:
        /// "posting subject posting text"
        /// for processing in the spam filter.
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static string ParseEmailStructureToText(Email email)
        {   
            // Learning and checking both use this text, so any change here affects how
            // already-learned knowledge matches.
            String contentText = email.RawEmail;
            StringBuilder retVal = new StringBuilder();
            retVal.AppendLine(email.Subject);
            // Prefixed tokens keep sender and attachment features distinct from body words. Spaces
            // and dots become underscores so each feature stays one token.
            retVal.AppendLine("FromName" + email.FromName.Replace(' ', '_'));
            string[] fromEmailParts = email.FromEmail.Split('@');
            retVal.AppendLine("FromUsername" + fromEmailParts[0].Replace('.', '_'));
            if (fromEmailParts.Length == 2)
            {
                string[] hostParts = fromEmailParts[1].Split('.');
                retVal.AppendLine("FromMachineName" + hostParts[0]);
                if (hostParts.Length > 1)
                {
                    retVal.Append("FromDomain" + hostParts[1]);
                }
                for (int i = 2; i < hostParts.Length; i++)
                {
                    retVal.Append("_" + hostParts[i]);
                }
                retVal.AppendLine();
            }

            foreach (Attachment a in email.Attachments)
            {
                // Example: "r.v1.pdf" gives AttachmentNamer_v1 and AttachmentExtensionPDF. A name
                // without a dot gets no extension line.
                string[] nameParts = a.Name.Split('.');
                retVal.Append("AttachmentName" +nameParts[0]);
                for (int i = 1; i < nameParts.Length - 1; i++)
                {
                    retVal.Append("_" + nameParts[i]);
                }
                retVal.AppendLine();
                if(nameParts.Length > 1)
                    retVal.AppendLine("AttachmentExtension" + nameParts[nameParts.Length - 1].ToUpper());
            }
            retVal.AppendLine(contentText);

            return retVal.ToString();
        }



        /// <summary>
        /// Teaches the spamfilter either that mail is ok
        /// or that the email is spam.
        /// </summary>
        /// <param name="email">the email with/without the spam-property set.
        /// if the spam property is bigger than 0, the filter will learn that this email is spam,
        /// otherwise that the email is ok.
        /// </param>
        public static void TeachSpamFilter(Email email)
        {
            String mailText = ParseEmailStructureToText(email);
            IoC.Container.Resolve<SpamFilterKnowledgeRepository>();
            ISpamFilter sf = global::RenridorAntiSpam.SpamFilter.Filter.SpamFilterEnumerator.GetBestSpamFilter();
            sf.Knowledge = IoC.Container.Resolve<SpamFilterKnowledgeRepository>();
            using (ITransaction transaction = IoC.Container.Resolve<IUnitOfWork>().BeginTransaction())
            {
                // Any Spam value above 0 is learned as spam; 0 or less is learned as ham.
                sf.Learn(mailText, (email.Spam > 0));
                transaction.Commit();
            }
        }

        /// <summary>
        /// learn that an email is NOT spam
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool MarkNotSpam(Email email)
        {
            // Acts only on mail currently marked spam. It takes back the TotalSpam count that
            // CheckEmail added and teaches the filter the mail is ham.
            if (email.Spam > 0)
            {
                using (ITransaction transaction = IoC.Container.Resolve<IUnitOfWork>().BeginTransaction())
                {
                    email.Spam = 0;
                    SpamFilterStatisticsRepository sfsr = IoC.Container.Resolve<SpamFilterStatisticsRepository>();
                    sfsr.GetEntity().TotalSpam--;
                    TeachSpamFilter(email);
                    IncidentRepository issueRepository = IoC.Container.Resolve<IncidentRepository>();
                    EmailAutomationService ms = IoC.Container.Resolve<EmailAutomationService>();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// learn that an mail is spam
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool MarkSpam(Email email)
        {
            // Acts only when Spam is exactly 0; a negative value is changed by neither method. 100
            // matches the score CheckEmail gives spam.
            if (email.Spam == 0)
            {
                using (ITransaction transaction = IoC.Container.Resolve<IUnitOfWork>().BeginTransaction())
                {
                    SpamFilterStatisticsRepository sfsr = IoC.Container.Resolve<SpamFilterStatisticsRepository>();
                    sfsr.GetEntity().TotalHam--;
                    email.Spam = 100;
                    TeachSpamFilter(email);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// checks if an email is spam
        /// </summary>
        /// <param name="email"></param>
        /// <returns> 0 if not spam otherwise 100 (for now)</returns>
        public static int CheckEmail(Email email)
        {
            // Classification runs outside the transaction. Only the counter update is committed.
            string emailText = ParseEmailStructureToText(email);
            IKnowledge k = IoC.Container.Resolve<SpamFilterKnowledgeRepository>();
            ISpamFilter sf = global::RenridorAntiSpam.SpamFilter.Filter.SpamFilterEnumerator.GetBestSpamFilter();
            sf.Knowledge = k;
            bool isSpam = sf.IsTextSpam(emailText);
            SpamFilterStatisticsRepository sfsr = IoC.Container.Resolve<SpamFilterStatisticsRepository>();
            SpamFilterStatistics sfs = sfsr.GetEntity();
            using (ITransaction transaction = IoC.Container.Resolve<IUnitOfWork>().BeginTransaction())
            {
                if (isSpam)
                {
                    sfs.TotalSpam++;
                }
                else
                {
                    sfs.TotalHam++;
                }
                transaction.Commit();
            }

            // The score is only ever 0 or 100.
            if (isSpam)
            {
                return 100;
            }
            return 0;
        }
    }
}
