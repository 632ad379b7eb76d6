/*
 * Polls every enabled email account over IMAP or POP3, runs each message through the spam filter,
 * and then either turns it into an incident or stores it in the database for a user to attach to a
 * ticket later. Conversion happens only when the spam value is 0 and the account is in one of the
 * two smart automation modes. Deletion on the server follows the account's DeleteEmails settings:
 * each message right after handling, or an age-based pass once reading ends. Failures in one
 * conversion or one account are logged and do not stop the rest. The result is true when at least
 * one email was converted.
 */
using System;
using System.DirectoryServices;
using System.Web;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
	/// <summary>
	/// Object that provides functionalities for automatic conversion
	/// of incoming emails to proper tickets and linked tickets.
	/// </summary>
	[Component(Scope = ObjectScope.Transient)]
	public class EmailAutomationService
	{
		#region CleanEmailText(string text)
		/// <summary>
		/// Decodes HTML character entities with HttpUtility.HtmlDecode, so "&amp;amp;" becomes
		/// "&amp;" and "&amp;lt;b&amp;gt;" becomes "&lt;b&gt;". Text without entities comes back
		/// unchanged.
		/// </summary>
		public static string CleanEmailText(string text)
		{
			return HttpUtility.HtmlDecode(text);	
		}
		#endregion

		#region CheckMailAndOpenIncidents()
		public bool CheckMailAndOpenIncidents()
		{
			// Set only after a conversion call returns without throwing, so the method can return
			// false even when mail was read and stored.
			bool emailConverted = false;
			// Reading across all accounts shares one minute; after that each reader loop stops,
			// and later accounts wait for the next run.
			DateTime readingFinishesAt = DateTime.Now.AddMinutes(1);

			EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();

			Logger.Info(this, "Started checking for emails on all enabled Email Accounts");
			// Each account gets its own try block, so a connection or storage failure on one
			// account is logged and the loop moves on to the next.
			foreach (EmailAccount emailAccount in emailAccountRepository.GetEnabledAccounts())
			{
				try
				{
					Logger.Debug(this, "Checking for mail from Email Account [{0}] with automation mode [{1}]", emailAccount.Name,
					             emailAccount.AutomationMode);
					// The stored protocol is a long and is compared with the enum cast to long. An
					// IMAP account with an empty server name is skipped without a log entry. The
					// POP3 check below is a separate if, but one protocol value can match only one
					// of the two.
					if (emailAccount.UseEmailDownloadProtocol == (long)EmailDownloadProtocol.IMAP && !string.IsNullOrEmpty(emailAccount.ImapServer))
					{
						using (ImapEmailReader emailReader = new ImapEmailReader(emailAccount.ImapServer, emailAccount.ImapPort, emailAccount.ImapUseSsl,
						                                                         emailAccount.ImapUsername, emailAccount.ImapPassword, emailAccount.ImapFolders))
						{
                            Email email;
							// Read returns null once there are no more messages, which ends the
							// loop normally.
							while ((email = emailReader.Read()) != null)
							{
								// The account ID is set before the spam check and the save, so
								// both the incident path and the stored-email path can link the
								// message to its account.
								email.EmailAccountID = emailAccount.ID;
								// Only a spam value of exactly 0 counts as clean mail. Any other
								// value sends the message to the plain-storage branch.
								email.Spam = SpamFilter.SpamFilterHelper.CheckEmail(email);

								if (email.Spam == 0 && 
                                    (emailAccount.AutomationMode == EmailAutomationMode.AutomationSmartMode || 
                                    emailAccount.AutomationMode == EmailAutomationMode.AutomationSmartModeWithUserRegistration))
								{
									// This try wraps only the conversion, so an exception here is
									// logged and the loop still goes on to the deletion rule and
									// the deadline check for this message.
									try
									{
										string incidentMatchDebugInfo;
										// The debug text about incident matching is received but
										// not used here.
										EmailConversionHelper.CreateOrUpdateIncidentFromEmail(email, emailAccount, false, 0, out incidentMatchDebugInfo);
										emailConverted = true;
									}
									catch (Exception e)
									{
										Logger.Error(this, e, "Failed to convert email to incident.");
									}
									
								}
								else
								{
									//just store email in database (it will be attached to ticket) when user creates ticker
									IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
									IDataRepository repository = IoC.Container.Resolve<IDataRepository>();
									// Each email is saved and committed in its own transaction, so
									// emails stored earlier stay saved if a later one fails.
									using (ITransaction transaction = unitOfWork.BeginTransaction())
									{
										repository.Add(email);
										transaction.Commit();
									}

									Logger.Debug(this, "Skipped converting email to incident with Email Account [{0}] as it dos not meet criteria: not-spam [{1}] and automation mode not valid [{2}]", emailAccount.Name, email.Spam, emailAccount.AutomationMode);
								}
								// As for POP3 accounts below: with DeleteEmailsAfter 0, each
								// message is deleted right after it is handled.
								if (emailAccount.DeleteEmails && emailAccount.DeleteEmailsAfter == 0)
								{
									// Without arguments, Delete acts on the message just handled,
									// before the next Read call.
									emailReader.Delete();
								}
								// The deadline is checked only after a message is fully handled,
								// so no message is left half-processed, and at least one message
								// per account is read even if time has already run out.
								if (DateTime.Now > readingFinishesAt)
								{
									Logger.Warn(this, "Aborting reading emails, time reserved for reading emails has expired.");
									break;
								}
							}
							// Runs after the loop, including when the loop stopped at the
							// deadline, and passes DeleteEmailsAfter to the reader for age-based
							// removal.
							if (emailAccount.DeleteEmails && emailAccount.DeleteEmailsAfter != 0)
							{
								emailReader.Delete(emailAccount.DeleteEmailsAfter);
							}
						}
					}
					if (emailAccount.UseEmailDownloadProtocol == (long)EmailDownloadProtocol.POP3 && !string.IsNullOrEmpty(emailAccount.PopServer))
					{
                        using (Pop3EmailReader emailReader = new Pop3EmailReader(emailAccount.PopServer, emailAccount.PopPort, emailAccount.PopUseSsl,
					                                                emailAccount.PopUsername, emailAccount.PopPassword))
						{
							Email email;
							// FindNewEmail returns null when no new message is left. The handling
							// below mirrors the IMAP loop step for step.
							while ((email = emailReader.FindNewEmail()) != null)
							{
								email.EmailAccountID = emailAccount.ID;
								email.Spam = SpamFilter.SpamFilterHelper.CheckEmail(email);

								// Same rule as for IMAP: only clean mail on a smart-mode account
								// is converted, and everything else is stored.
								if (email.Spam == 0 &&
								    (emailAccount.AutomationMode == EmailAutomationMode.AutomationSmartMode || 
                                    emailAccount.AutomationMode == EmailAutomationMode.AutomationSmartModeWithUserRegistration))
								{
                                    try
                                    {
                                        string incidentMatchDebugInfo;
                                        EmailConversionHelper.CreateOrUpdateIncidentFromEmail(email, emailAccount, false, 0, out incidentMatchDebugInfo);
                                        emailConverted = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error(this, e, "Failed to convert email to incident.");
                                    }
									
								}
								else
								{
									IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
									IDataRepository repository = IoC.Container.Resolve<IDataRepository>();
									// One transaction per stored email, committed at once, as in
									// the IMAP branch.
									using (ITransaction transaction = unitOfWork.BeginTransaction())
									{
										repository.Add(email);
										transaction.Commit();
									}

									Logger.Debug(this, "Skipped converting email to incident with Email Account [{0}] as it dos not meet criteria: not-spam [{1}] and automation mode not valid [{2}]", emailAccount.Name, email.Spam, emailAccount.AutomationMode);
								}

								//delete email only if rule is set to delete them immediately
								if (emailAccount.DeleteEmails && emailAccount.DeleteEmailsAfter == 0)
								{
									emailReader.Delete();
								}
							
								//if the end time is reached then stop with debugging mails and return unreaded mails to POP3 server
								if (DateTime.Now > readingFinishesAt)
								{
									Logger.Warn(this, "Aborting reading emails, time reserved for reading emails has expired.");
									break;
								}
							}
							//if rule is to delete mails after X days, delete the mails after the operation (and do not care for readings that exceeded time)
							if (emailAccount.DeleteEmails && emailAccount.DeleteEmailsAfter != 0)
							{
								Logger.Debug(this, "Deleting readed emails from server on email account with ID: [{0}].", emailAccount.ID);
								// Age-based deletion takes the number from DeleteEmailsAfter, and
								// only nonzero values reach this call.
								emailReader.Delete(emailAccount.DeleteEmailsAfter);
							}
						}
					}
					//if still over the end time then return
					if (DateTime.Now > readingFinishesAt)
					{
						Logger.Warn(this, "Aborting reading emails, time reserved for reading emails has expired.");
						// The inner breaks left only the reader loop. This break leaves the
						// account loop, so the accounts not yet read are skipped for this call.
						break;
					}
				}
				catch (Exception exp)
				{
					// Because the deadline check sits inside the try, an exception thrown before
					// it lets the next account start even after time has run out.
					Logger.Error(this, exp, "Error while processing email account with ID: [{0}] and name: [{1}]. Continuing with other accounts.", emailAccount.ID, emailAccount.Name);
				}
			}

			return emailConverted;
		}
		#endregion
	}
}
