/*
 * Turns a raw inbound email into a help-desk incident. The incident is either new, built from an
 * incident template, or an existing one named by an "[ID: n]" marker in the subject.
 * CreateOrUpdateIncidentFromEmail drives the work: it resolves a template, parses the raw text
 * into a MailMessageEx, and finds or creates the sender as a contact. It then builds an HTML
 * description, stores ordinary attachments in the database, and writes images referenced by
 * Content-ID to files, rewriting their src to a custom URL prefix. The description, attachment and
 * embedded-resource helpers all walk the MIME tree recursively through msg.Children. Attachments
 * are committed first, then the incident, then the email record that points at it; the return
 * value is the incident ID, or 0 when processing stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using HtmlAgilityPack;
using Net.Mime;
using Net.Mail;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
	public class EmailConversionHelper
	{
		/// <summary>
		/// Name of the subfolder under the instance DataFolder where StoreEmbeddedEmailResource
		/// writes inline images.
		/// </summary>
		public static readonly string EmailResourceDirectoryName = "EmailResources";

		/// <summary>
		/// Prefix put in front of a stored resource file name when a cid: image reference is
		/// rewritten, so the src value is this prefix followed by the file name alone.
		/// </summary>
		public static readonly string EmbeddedAttachmentUrlSchema = "RenridorHelpDeskEmbeddedAttachment:";
		/// <summary>
		/// Creates the or update incident from email.
		/// </summary>
		/// <param name="email">The email.</param>
		/// <param name="emailAccount">The email account.</param>
		public static long CreateOrUpdateIncidentFromEmail(Email email, EmailAccount emailAccount, bool overrideContactCreation, long templateID, out string errorMessage)
		{
			// errorMessage only grows by appending validation messages. A 0 return can come with
			// an empty message, as when no incident template exists at all.
			errorMessage = string.Empty;

			Logger.Info(typeof(EmailConversionHelper), "Start trying to convert email with subject [{0}] and ID [{1}] to incident or update existing incident.", email.Subject, email.ID);

			IncidentTemplateRepository incidentTemplateRepository = IoC.Container.Resolve<IncidentTemplateRepository>();
			IncidentTemplate incidentTemplate = null;

			// Make sure email account exists and default incident template is assigned to it.
			// When sending email using UI, there is no email account.
			if (emailAccount != null)
			{
				// templateID is consulted only when there is no account; a null result from either
				// source falls through to the search below.
				incidentTemplate = emailAccount.IncidentTemplate;
			}
			else
			{
				incidentTemplate = incidentTemplateRepository.GetByID(templateID);
			}

			// Unable to get incident template from email account, try to find first undeleted template.
			if (incidentTemplate == null)
			{
				Logger.Debug(typeof(EmailConversionHelper), "Unable to get incident template from email account for email with subject [{0}]", email.Subject);

				IList<IncidentTemplate> incidentTemplates = incidentTemplateRepository.GetAll();

				// Takes the first template in repository order whose Deleted flag is false, so
				// that order decides which template wins when several are live.
				foreach (IncidentTemplate candidateTemplate in incidentTemplates)
				{
					if (!candidateTemplate.Deleted)
					{
						incidentTemplate = candidateTemplate;
						break;
					}
				}

				// Still no luck. Give up...
				if (incidentTemplate == null)
				{
					Logger.Warn(typeof(EmailConversionHelper), "Cannot find incident template for creating incident from email.");
					return 0;
				}
			}

			// MimeReader consumes the message line by line, so the raw text is split on the CRLF
			// separator that MIME uses; StringSplitOptions.None keeps the blank lines that
			// separate headers from bodies.
			string[] lines = email.RawEmail.Split(new[] { "\r\n" }, StringSplitOptions.None);
			
			Logger.Debug(typeof(EmailConversionHelper), "Converting email to MailMessageEx");
			MailMessageEx msg = new MimeReader(lines).CreateMimeEntity().ToMailMessageEx();


            UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
			// Yields an existing or newly created contact, or null when creation is not allowed or
			// fails validation; only in the null case is a regular user looked up by the same
			// address.
			ContactUser contact = FindOrCreateContact(msg.From.Address.ToString(), emailAccount, overrideContactCreation);

            RegularUser user = null;

		    bool userIsInTemplateTeam = false;
		    if (contact == null)
		    { 
                user = userRepository.GetByEmail(msg.From.Address.ToString(), true);

				// userIsInTemplateTeam becomes true only if one of the user's business units has
				// the same ID as the template's team; it later decides whether that user is
				// assigned to a new incident.
				if (user != null && incidentTemplate != null && incidentTemplate.Data.Team != null)
				{
					foreach (BusinessUnit businessUnit in user.Data.BusinessUnits)
					{
						if (incidentTemplate.Data.Team.ID == businessUnit.ID)
						{
							userIsInTemplateTeam = true;
							break;
						}
					}
				}
		    }

			// Rejection happens before any attachment is stored, and the message tells the caller
			// why.
			if ((contact != null) && contact.Deleted)
			{
				errorMessage = string.Format("Email is not processed as Contact [{0}] is deleted!", contact.Username);

				Logger.Warn(typeof(EmailConversionHelper), "Email is not processed as Contact [{0}] is deleted!", contact.Username);
				
				return 0;
			}
			
			// Extract from email body all messages.
			string extractedDescription = ExtractDescriptionFromEmailBody(msg);

			// Extract from email body all attachments.
			IEnumerable<Attachment> attachments = ExtractAttachments(msg, extractedDescription);

			// Returns 0 when the subject has no ID marker or the ID text is not a number, which
			// routes the email to a new incident.
			long incidentID = ExtractIDFromSubject(msg.Subject);

			Incident incident = null;

			if (0L != incidentID)
			{
				Logger.Debug(typeof(EmailConversionHelper), "Start trying to update existing incident with ID [{0}]", incidentID);

				IncidentRepository incidentRepository = IoC.Container.Resolve<IncidentRepository>();

				incident = incidentRepository.GetByID(incidentID);

				// An ID that matches no incident, or matches a closed or deleted one, leaves
				// incident null, so a new incident is created instead of an update.
				if (incident != null)
				{
					if (Status.Closed == incident.Data.Status)
					{
						Logger.Debug(typeof(EmailConversionHelper),
							"Closed existing incident cannot be reopened. Incident with ID [{0}]",
							incidentID);
						incident = null;
					}
					else if (incident.Deleted)
					{
						Logger.Debug(typeof(EmailConversionHelper),
							"Deleted incident cannot be reopened. Incident with ID [{0}]",
							incidentID);
						incident = null;
					}
				}
			}
			// createNew only selects the wording of the final log line.
			bool createNew = false;
			// If incident did not exists, create new.
			if (incident == null)
			{
				createNew = true;
				Logger.Debug(typeof(EmailConversionHelper), "Start creating new incident with incident template ID [{0}].", incidentTemplate.ID);

				// The new incident starts from the template's defaults; the assignments below
				// override individual fields.
				incident = incidentTemplate.ConstructEntity();

				incident.Data.Contact = contact;

				incident.Data.Title = msg.Subject;

				incident.Data.Priority = Incident.EscalationLowerLimit;

				incident.Data.Team = incidentTemplate.Data.Team;

			    // The user is assigned only if they belong to the template's team; otherwise the
			    // incident has no user, though that user may still be recorded as creator.
			    if (user != null)
			    {
                    if (userIsInTemplateTeam)
						incident.Data.User = user;
			    }
				// Creator precedence is contact, then regular user, then the system user.
				if (contact != null)
				{
				   incident.CreatedBy = contact;
				}
				else if (user != null)
				{
				   incident.CreatedBy = user;
				}
				else
				{
				   incident.CreatedBy = userRepository.GetSystemUser();
				}

                // Setting account based on available account templates (configured) or contact accounts.
                // The main reason is because contact template doesn't send accounts with it. There is no accounts option at all and
                // because of this the incident is configured with all the contact accounts in the primary account dropdownlist.
				BusinessUnitRepository businessUnitRepository = IoC.Container.Resolve<BusinessUnitRepository>();
				// Account selection runs only for a new incident that has a contact. Example:
				// contact accounts {A, B}, primary B and template account A give A. The same
				// contact with template account C gives B, the primary.
				if (incident.Data.Contact != null)
				{
					ISet<BusinessUnit> contactAccounts = contact.Data.BusinessUnits;

				   if (contactAccounts.Count > 0) 
				   {
					   BusinessUnit foundAccount = null;

					   // foundAccount starts as the first account enumerated and is replaced by
					   // the one whose ID equals the primary's; if none matches, it stays the
					   // first.
					   if (contact.Data.PrimaryBusinessUnit != null) 
					   {
						   // Get primary account if it is defined.
						   foreach (BusinessUnit contactAccount in contactAccounts)
						   {
							   if (foundAccount == null) foundAccount = contactAccount;
							   
							   if (contactAccount.ID == contact.Data.PrimaryBusinessUnit.ID)
							   {
                                   foundAccount = contactAccount;
								   break;
							   }
						   }
					   } 
					   else
					   {
						   // If primary account is not defined, get first account that is available to user.
						   foreach (BusinessUnit contactAccount in contactAccounts)
						   {
							   // Without a primary, the first enumerated account is taken and
							   // reloaded from the repository by its ID.
							   foundAccount = contactAccount;
							   foundAccount = businessUnitRepository.GetByID(foundAccount.ID);
							   break;
						   }
					   }
					   
					   // When the template names no account, the contact's chosen account is used
					   // whatever the number of accounts.
					   if (incidentTemplate.Data.Account == null)
					   {
						   incident.Data.Account = foundAccount;
					   } 
					   else if (contactAccounts.Count > 1) 
					   {
						   // If multiple accounts are available, select account that is defined by incident template from available accounts.
						   incident.Data.Account = foundAccount;
					   
						   foreach (BusinessUnit account in contactAccounts)
						   {
							   if (incidentTemplate.Data.Account.ID == account.ID)
							   {
								   incident.Data.Account = businessUnitRepository.GetByID(account.ID);
								   break;
							   }
						   }
					   }
					   else
					   {
						   // Only one account is available to contact and this is what we display in Account dropdownlist.
						   incident.Data.Account = foundAccount;
					   }
				   }
				   else if (incidentTemplate.Data.Account != null)
				   {
					   //Contact does not have accounts associated that can be displayed in Account dropdownlist, we add contact account template to contact and it will appear in Account dropdownlist.
					   
						contact.Data.BusinessUnits.Add(incidentTemplate.Data.Account);
						IDataRepository contactDataRepository = IoC.Container.Resolve<IDataRepository>();

                        IUnitOfWork contactUnitOfWork = IoC.Container.Resolve<IUnitOfWork>();
						// The contact is saved in a transaction separate from the incident's; a
						// failed validation is logged and its text appended to errorMessage.
						using (ITransaction transaction = contactUnitOfWork.BeginTransaction())
						{
							ValidationResult contactValidationResult = contact.ValidateForCheckin();
							if (!contactValidationResult.IsValid)
							{
								Logger.Debug(typeof (EmailConversionHelper),
								             "Can not update contact with new account information; validation failed.");

								errorMessage += contactValidationResult.FormMessageFromErrors();
							}

							contactDataRepository.Add(contact);
							transaction.Commit();

                            Logger.Debug(typeof(EmailConversionHelper), "Successfully update contact with new account information");
						}
						// Each of the contact's business units is reloaded by ID and registers the
						// contact as a member, so membership is recorded on the unit as well as on
						// the contact.
						foreach (BusinessUnit businessUnit in contact.Data.BusinessUnits)
						{
							businessUnitRepository.GetByID(businessUnit.ID).Data.AddMember(contact);
						}

						incident.Data.Account = businessUnitRepository.GetByID(incidentTemplate.Data.Account.ID);
				   }
				}
			}
				
			// From here on the steps apply to updates too. An existing incident's status returns
			// to New, and its description is replaced by the new email's text.
			incident.Data.Status = Status.New;

			incident.Data.Description = extractedDescription;				

			// Set default resolution. We can not have empty one.
			incident.Data.Resolution = " ";
			// ModifiedBy follows the same precedence as CreatedBy: contact, then user, then the
			// system user.
			if (contact != null)
			{
			   incident.ModifiedBy = contact;
			}
			else if (user != null)
			{
			   incident.ModifiedBy = user;
			}
			else
			{
			   incident.ModifiedBy = userRepository.GetSystemUser();
			}
			incident.Data.InternalOrigin = IncidentInternalOrigin.EmailAutomation;

			IDateTimeProvider dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();

			incident.ModifiedOn = dateTimeProvider.CurrentTime;

			// Add attachments.
			foreach (Attachment attachment in attachments)
			{
				// The attachments were already stored; this adds them to the incident's
				// collection.
				incident.Data.Attachments.Add(attachment);
			}

			// Fix inline images.
			incident.Data.Description = ExtractEmbeddedAttachments(msg, incident.Data.Description);

			// By now the description's cid: image references point at files written to disk;
			// validation and the save follow in one transaction.
			IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();

			IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
			using (ITransaction transaction = unitOfWork.BeginTransaction())
			{
				ValidationResult validationResult = incident.ValidateForCheckin();
				
				// On failure the transaction is disposed without Commit and 0 is returned, so the
				// email record below is not saved either.
				if (!validationResult.IsValid)
				{
					Logger.Debug(typeof(EmailConversionHelper), "Validation for create new incident from email is invalid because: [{0}].", validationResult.FormMessageFromErrors());
					
					errorMessage += validationResult.FormMessageFromErrors();
					
					return 0L;
				}
				dataRepository.Add(incident);
				transaction.Commit();
			}
			
			// A second transaction, run only after the incident commit, records which incident the
			// email belongs to.
			using (ITransaction transaction = unitOfWork.BeginTransaction())
			{
				email.IncidentID = incident.ID;

				dataRepository.Add(email);
				transaction.Commit();
			}
			// Any exception from building this log line, such as a null Account, Team or Service,
			// is caught and only warned about, so it cannot change the returned ID.
			try
			{
				string operation = "successfully incident. Incident information: ID:[{0}], Title:[{1}], Account:[{2}], Account.ID:[{3}],  Team:[{4}], Team.ID:[{5}], Service:[{6}], Service.ID:[{7}], Status:[{8}]";
				// The format has nine placeholders; createNew only decides whether it is prefixed
				// with "Create" or "Updated".
				if(createNew) operation = "Create " + operation;
				else operation = "Updated " + operation;

				Logger.Debug(typeof (EmailConversionHelper), operation,
				             incident.ID.ToString(), incident.Data.Title, incident.Data.Account.Name,
				             incident.Data.Account.ID.ToString(), incident.Data.Team.Name, incident.Data.Team.ID.ToString(),
				             incident.Data.Service.Name, incident.Data.Service.ID.ToString(), StatusLabels.GetLabel(incident.Data.Status)
				             );
			}
			catch (Exception ex)
			{
				Logger.Warn(typeof(EmailConversionHelper), ex, "All is OK but we can not loggin one of data: incident.ID.ToString(), incident.Data.Title, incident.Data.Account.Name, incident.Data.Account.ID.ToString(), incident.Data.Team.Name, incident.Data.Team.ID.ToString(), incident.Data.Service.Name, incident.Data.Service.ID.ToString(), incident.Data.Status.Name ");
			}
			
			return incident.ID;
		}

		/// <summary>
		/// Resolves the sender to a contact: an existing one with that email, or else a new one
		/// built from a contact template. Creation needs the account in
		/// AutomationSmartModeWithUserRegistration mode or overrideContactCreation set. Returns
		/// null when no contact exists and none may or can be created, including when validation
		/// fails.
		/// </summary>
		public static ContactUser FindOrCreateContact(string emailAddress, EmailAccount emailAccount,
		                                              bool overrideContactCreation)
		{
			ContactRepository contactRepository = (ContactRepository)IoC.Container.Resolve(typeof(ContactRepository));
			ContactTemplateRepository contactTemplateRepository =
				IoC.Container.Resolve<ContactTemplateRepository>();
			ContactTemplate contactTemplate = emailAccount != null ? emailAccount.ContactTemplate : null;
			if (contactTemplate == null)
			{
				Logger.Debug(typeof(EmailConversionHelper), "No email account, searching for first contact template we can find");
				// Takes the first not-deleted template; if there is none, an existing contact can
				// still be found, but no new one can be created.
				foreach (ContactTemplate template in contactTemplateRepository.GetAllNotDeletedTemplates())
				{
					contactTemplate = template;
					break;
				}

				if (contactTemplate == null)
				{
					Logger.Warn(typeof(EmailConversionHelper), "Contact cannot be created, unable to find at least one contact template");
				}
			}

			ContactUser contactUser = contactRepository.GetByEmail(emailAddress, false);

			// Example: unknown sender, account in another automation mode and override false gives
			// no new contact and a null return, so the caller falls back to a regular user.
			if (contactUser == null
			    && contactTemplate != null
				      && ((emailAccount != null
				           && EmailAutomationMode.AutomationSmartModeWithUserRegistration
				          == emailAccount.AutomationMode)
				          || overrideContactCreation))
			{
				contactUser = contactTemplate.ConstructEntity();
				// The email becomes the username unless a contact already uses it as a username;
				// then a random 8-character name is generated.
				if (contactRepository.GetByUsername(emailAddress) == null)
				{
					contactUser.Username = emailAddress;
				}
				else
				{
					contactUser.Username = GenerateUsername(8);
				}
				contactUser.Data.Email = emailAddress;
				contactUser.Password = new Password(9);
				contactUser.Data.ReceiveEmails = true;

                IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();

                IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();
                using (ITransaction transaction = unitOfWork.BeginTransaction())
                {
                    ValidationResult result = contactUser.ValidateForCheckin();
                    
                    // Failed validation returns null without Commit, so nothing is stored for this
                    // contact.
                    if (!result.IsValid)
					{
						Logger.Debug(typeof(EmailConversionHelper), "Can not create Contact from email. Validation false.  emailAddress:[{0}] , emailAccount.Name:[{1}] , contact.ID:[{2}] , contact.Username:[{3}]",
						             emailAddress, emailAccount!=null?emailAccount.Name:"<null>", contactUser.ID, contactUser.Username
							);
						return null;
					}
                    
                    dataRepository.Add(contactUser);
                    transaction.Commit();
                    Logger.Debug(typeof(EmailConversionHelper), "Successfully Created  new contact from emailAddress:[{0}] , emailAccount.Name:[{1}] , contact.ID:[{2}] , contact.Username:[{3}]",
                                 emailAddress, emailAccount != null ? emailAccount.Name : "<null>", contactUser.ID, contactUser.Username
                    );
                }

                // After the commit, each business unit given by the template is reloaded by ID and
                // adds the new contact as a member.
                foreach (BusinessUnit businessUnit in contactUser.Data.BusinessUnits)
				{
					IoC.Container.Resolve<BusinessUnitRepository>().GetByID(businessUnit.ID).Data.AddMember(contactUser);
				}
			}

			return contactUser;
        }

		public static string ExtractDescriptionFromEmailBody(MailMessageEx msg)
		{
			// Starts the recursion with empty accumulated text, so the top-level part is not
			// wrapped in a quote block.
			return ExtractDescription(msg, string.Empty);
		}

		public static IEnumerable<Attachment> ExtractAttachments(MailMessageEx msg, string extractedDescription)
		{
			IList<Attachment> attachments = new List<Attachment>();

			SearchForAttachments(extractedDescription, msg, attachments);

			return attachments;
		}

		/// <summary>
		/// Builds HTML for one MIME part and appends it to text, after first folding in its child
		/// parts. A text/html alternate view, when present, replaces the plain or HTML body. When
		/// text is already non-empty, the part is wrapped in indented, left-bordered divs.
		/// </summary>
		private static string ExtractDescription(MailMessageEx msg, string text)
		{
			string partMsg = msg.Body.Trim();
			// A trimmed body starting with "<" is treated as HTML and cleaned; anything else is
			// HTML-encoded so its characters show as text.
			if(!partMsg.StartsWith("<"))
			{
				partMsg = System.Net.WebUtility.HtmlEncode(msg.Body);
			} else {
				partMsg = CleanUpHtml(partMsg);
			}
			foreach(AlternateView view in msg.AlternateViews)
			{
				// Only the first text/html view is used, because of the break below.
				if(view.ContentType.MediaType.StartsWith("text/html", StringComparison.InvariantCultureIgnoreCase))
				{
					Encoding encoding;
					// A missing charset, and one that Encoding.GetEncoding rejects with
					// ArgumentException, both fall back to ASCII.
					if(string.IsNullOrEmpty(view.ContentType.CharSet))
					{
						encoding = Encoding.ASCII;
					} else {
						try {
							encoding = Encoding.GetEncoding(view.ContentType.CharSet);
						} catch(ArgumentException ex) {
							Logger.Warn(typeof(EmailConversionHelper), ex, "Reading encoding from email failed! Using ASCII encoding.");
							encoding = Encoding.ASCII;
						}
					}
					
					// The buffer is sized from the view's stream length; the bytes are decoded
					// with the chosen encoding and passed through CleanUpHtml.
					byte[] fileData = new byte[view.ContentStream.Length];
					view.ContentStream.Read(fileData, 0, fileData.Length);
					partMsg = CleanUpHtml(encoding.GetString(fileData));
					break;
				}
			}

			foreach(MailMessageEx child in msg.Children)
			{
				// Each child's text is appended to this part's text, wrapped because partMsg is
				// non-empty. Example: root body "A" with child "B" gives "A" followed by "B"
				// inside the quote divs.
				partMsg = ExtractDescription(child, partMsg);
			}
			if(text != string.Empty)
				return text += "<div style=\"padding-left: 40\"><div style=\"border-left: 1px solid gray; padding-left: 10;\"><div>" + partMsg + "</div></div></div>";
			return text += partMsg;
		}

		/// <summary>
		/// Parses the HTML with HtmlAgilityPack and removes script, iframe, object and embed
		/// elements along with scripting attributes. It returns only the contents of body elements,
		/// dropping html, head and anything outside body. With no body element, the cleaned
		/// document is returned whole.
		/// </summary>
		internal static string CleanUpHtml(string body)
		{
			HtmlDocument htmlDocument = new HtmlDocument();
			htmlDocument.LoadHtml(body);
			HtmlNodeCollection nodes = htmlDocument.DocumentNode.SelectNodes("//script|//iframe|//object|//embed");
			if(nodes != null)
			{
				foreach(HtmlNode node in nodes)
				{
					if(node.ParentNode != null) node.ParentNode.RemoveChild(node);
				}
			}
			// Event handlers and script addresses are active content as well.
			foreach(HtmlNode node in htmlDocument.DocumentNode.Descendants())
			{
				// Attributes are copied into a new list because removing from the live collection
				// while enumerating it would break the enumeration.
				foreach(HtmlAttribute attribute in new List<HtmlAttribute>(node.Attributes))
				{
					// Entities are decoded and all whitespace is stripped before the prefix test,
					// so a value like " java script:go()" becomes "javascript:go()" and is
					// removed.
					string address = System.Text.RegularExpressions.Regex.Replace(HtmlEntity.DeEntitize(attribute.Value ?? string.Empty), "\\s", string.Empty);
					if(attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) || address.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
						attribute.Remove();
				}
			}
			nodes = htmlDocument.DocumentNode.SelectNodes("//body");
			if(nodes != null)
			{
				// Each body's child nodes are kept before the body is detached. Once the document
				// node is emptied, they are appended back in order, so several body elements end
				// up concatenated.
				List<HtmlNodeCollection> bodyChildNodes = new List<HtmlNodeCollection>();
				List<HtmlAttributeCollection> bodyAttributes = new List<HtmlAttributeCollection>();
				foreach(HtmlNode node in nodes)
				{
					bodyChildNodes.Add(node.ChildNodes);
					bodyAttributes.Add(node.Attributes);
					node.ParentNode.RemoveChild(node);
				}
				htmlDocument.DocumentNode.RemoveAllChildren();
				for(int i = 0; i < bodyChildNodes.Count; i++)
				{
					htmlDocument.DocumentNode.AppendChildren(bodyChildNodes[i]);
				}
			}
			System.IO.StringWriter sw = new System.IO.StringWriter();
			htmlDocument.Save(sw);
			return sw.ToString();
		}

		/// <summary>
		/// Walks the MIME tree depth-first. Each attachment not referenced inline is stored as a
		/// database Attachment in its own committed transaction and added to the attachments list.
		/// </summary>
		private static void SearchForAttachments(string extractedDescription, MailMessageEx msg, IList<Attachment> attachments)
		{
			foreach (System.Net.Mail.Attachment attachment in msg.Attachments)
			{
				// Attachments whose Content-ID is referenced from the extracted description are embedded attachments
				// and are handled separately; all other attachments are saved to the database.
				if (!string.IsNullOrEmpty(attachment.ContentId) && extractedDescription.Contains("src=\"cid:" + attachment.ContentId + "\""))
				{
					// The match is the exact text src="cid:ID" with double quotes; a reference
					// written any other way leaves the part stored as an ordinary attachment.
					continue;
				}

				Logger.Debug(typeof(EmailConversionHelper), "Started to save attachment to database, attachment from email with message ID: [{0}], attachment Content-ID: [{1}], attachment filename: [{2}]", msg.MessageId, attachment.ContentId, attachment.ContentDisposition.FileName);

				IUnitOfWork unitOfWork = IoC.Container.Resolve<IUnitOfWork>();

				using (ITransaction transaction = unitOfWork.BeginTransaction())
				{
					Attachment att = IoC.Container.Resolve<Attachment>();
					// The whole stream is read into memory; Data and Length both come from this
					// buffer.
					byte[] fileData = new byte[attachment.ContentStream.Length];
					attachment.ContentStream.Read(fileData, 0, fileData.Length);
					if (attachment.ContentDisposition != null)
					{
						att.Name = attachment.ContentDisposition.FileName;
					}
					// Name fallback is the Content-Disposition filename, then the attachment Name,
					// then "unknownFileName" plus an extension from the media type. For example,
					// image/png gives unknownFileName.png and application/pdf gives
					// unknownFileName.dat.
					if (string.IsNullOrEmpty(att.Name))
					{
						att.Name = attachment.Name;
					}
					if (String.IsNullOrEmpty(att.Name))
					{
						att.Name = "unknownFileName";
						switch (attachment.ContentType.MediaType) {
							case "image/gif":
								att.Name += ".gif";
								break;
							case "image/jpeg":
								att.Name += ".jpg";
								break;
							case "image/png":
								att.Name += ".png";
								break;
							default: 
								att.Name += ".dat";
								break;
						}
					}
					att.Data = fileData;
					att.Length = fileData.Length;
					att.ReceivedOn = DateTime.Now;

					IDataRepository dataRepository = IoC.Container.Resolve<IDataRepository>();
					dataRepository.Add(att);
					transaction.Commit();
					attachments.Add(att);
				}
			}

			foreach (MailMessageEx child in msg.Children)
			{
				SearchForAttachments(extractedDescription, child, attachments);
			}
		}

		/// <summary>
		/// Extracts the ID from incident subject.
		/// </summary>
		/// <param name="subject">The subject.</param>
		private static long ExtractIDFromSubject(string subject)
		{
			// The last "[ID:" marker wins. The substring starts five characters after "[",
			// skipping the marker and the space after it. Example: "Re: Printer [ID: 42]" gives
			// "42]", and cutting at the last "]" (index 2) leaves "42".
			int idPos = subject.LastIndexOf("[ID:");
			string incidentID = string.Empty;
			if (0 <= idPos)
			{
				incidentID = subject.Substring(idPos + 5);
				int endIDPos = incidentID.LastIndexOf("]");
				if (0 < endIDPos)
				{
					incidentID = incidentID.Remove(endIDPos, incidentID.Length - endIDPos);
					incidentID = incidentID.Trim();
				}
			}

			long ID;

			if (string.Empty != incidentID)
			{
				try
				{
					// A non-numeric remainder throws FormatException, which is logged and mapped
					// to 0.
					ID = long.Parse(incidentID);
				}
				catch (FormatException ex)
				{
					Logger.Error(typeof(EmailConversionHelper), ex, "Cannot extract ID from email subject [{0}]",
					             subject);
					ID = 0L;
				}
			}
			else
			{
				return 0L;
			}

			return ID;
		}

		/// <summary>
		/// Builds a random string from the ranges 97-122, 65-90 and 48-57, which are "a"-"z",
		/// "A"-"Z" and "0"-"9" because Random.Next excludes its upper bound. The first character is
		/// always a letter, and later characters may be letters or digits.
		/// </summary>
		private static string GenerateUsername(int length)
		{
			StringBuilder builder = new StringBuilder(length);
			Random random = new Random();

			for (int i = 0; i < length; i++)
			{
				int letterOrDigit;
				if (i == 0)
				{
					// Next(0, 2) gives only 0 or 1, so the first character is never a digit.
					letterOrDigit = random.Next(0, 2);
				}
				else
				{
					letterOrDigit = random.Next(0, 3);
				}
				if (letterOrDigit == 0)
				{
					builder.Append((char)random.Next(97, 123));
				}
				else if (1 == letterOrDigit)
				{
					builder.Append((char)random.Next(65, 91));
				}
				else if (2 == letterOrDigit)
				{
					builder.Append((char)random.Next(48, 58));
				}
			}

			string generatedUserName = builder.ToString();
            UserRepository userRepository = (UserRepository)IoC.Container.Resolve(typeof(UserRepository));
			// If a regular user already has the generated name, a fresh 8-character name is
			// generated recursively until no user is found.
			if (null != userRepository.GetByUsername(generatedUserName))
			{
				generatedUserName = GenerateUsername(8);
			}
			
			return generatedUserName;
		}

		private static string ExtractEmbeddedAttachments(MailMessageEx msg, string extractedDescription)
		{
			// Rewrites inline image references across the whole MIME tree, writing each referenced
			// image to disk.
			return ProcessAttachmentsWithCid(extractedDescription, msg);
		}

		/// <summary>
		/// Find all attachments that have or are referenced by Content-ID and update the extractedContent to match new path of these embedded attachments.
		/// </summary>
		private static string ProcessAttachmentsWithCid(string extractedDescription, MailMessageEx msg)
		{
			// Presence is tested against the description as passed in, while the replacements
			// accumulate in resultDescription.
			string resultDescription = extractedDescription;

			foreach (System.Net.Mail.Attachment attachment in msg.Attachments)
			{
				if (!string.IsNullOrEmpty(attachment.ContentId) && extractedDescription.Contains("src=\"cid:" + attachment.ContentId + "\""))
				{
					Logger.Debug(typeof(EmailConversionHelper), "Started to save embedded attachment to disk, attachment from email with message ID: [{0}], attachment Content-ID: [{1}], attachment filename: [{2}]", msg.MessageId, attachment.ContentId, attachment.ContentDisposition.FileName);

					string newResourcePath = StoreEmbeddedEmailResource(attachment, msg);

					// Example: src="cid:logo1" in a message whose trimmed ID is m1, with file
					// logo.png, becomes
					// src="RenridorHelpDeskEmbeddedAttachment:m1_logo1_logo.png".
					resultDescription = resultDescription.Replace("src=\"cid:" + attachment.ContentId + "\"", "src=\"" + EmbeddedAttachmentUrlSchema + newResourcePath + "\"");
				}
			}

			foreach (MailMessageEx child in msg.Children)
			{
				resultDescription = ProcessAttachmentsWithCid(resultDescription, child);
			}

			return resultDescription;
		}

		/// <summary>
		/// Writes one inline attachment's bytes to a file in the resource directory and returns the
		/// file name, not the full path, which becomes the URL suffix. Returns null when no name
		/// can be formed, the name escapes the directory, or any I/O step throws.
		/// </summary>
		private static string StoreEmbeddedEmailResource(System.Net.Mail.Attachment attachment, MailMessageEx parentMessage)
		{
			try
			{
				string parentMessageCleanId = MimeEntity.TrimBrackets(parentMessage.MessageId);
				// The name combines the message ID, the Content-ID and a filename, tying each file
				// to one message part.
				string resourceName = parentMessageCleanId + "_" + attachment.ContentId;
				if (attachment.ContentDisposition != null && !string.IsNullOrEmpty(attachment.ContentDisposition.FileName))
				{
					resourceName += "_" + attachment.ContentDisposition.FileName;
				}
				else if(!string.IsNullOrEmpty(attachment.Name))
				{
					resourceName += "_" + attachment.Name;
				} 
				else
				{
					resourceName += "_unknownFileName";
					// Only gif, jpeg and png parts get an invented name; other unnamed media types
					// are not stored.
					switch(attachment.ContentType.MediaType) {
						case "image/gif":
							resourceName += ".gif";
							break;
						case "image/jpeg":
							resourceName += ".jpg";
							break;
						case "image/png":
							resourceName += ".png";
							break;
						default: 
							Logger.Warn(typeof(EmailConversionHelper), "Could not resolve filename for embedded attachment in email with ID: [{0}] and subject: [{1}]", parentMessage.MessageId, parentMessage.Subject);
							return null;
					}
				}

				string instanceDirectory = IoC.Container.Resolve<IGatherInstanceInfo>().DataFolder;
				string emailResourcesDirectory = Path.Combine(instanceDirectory, EmailResourceDirectoryName);

				// A failed CreateDirectory is only logged; File.Create then throws, and the outer
				// catch returns null.
				if (false == Directory.Exists(emailResourcesDirectory))
				{
					Logger.Warn(typeof(EmailConversionHelper), "Cannot find email resource directory [{0}], creating a new one.", emailResourcesDirectory);
					try
					{
						Directory.CreateDirectory(emailResourcesDirectory);
					}
					catch (Exception ex)
					{
						Logger.Error(typeof(EmailConversionHelper), ex, "Could not create email resource directory [{0}].", 
							emailResourcesDirectory);
					}
				}

				string resourceFilePath = Path.Combine(emailResourcesDirectory, resourceName);

				// The file name and Content-ID come from the email, so the combined path is
				// normalized and must stay inside the resource directory; a name whose ".."
				// segments climb out is rejected.
				if (!IsInsideDirectory(resourceFilePath, emailResourcesDirectory))
				{
					Logger.Warn(typeof(EmailConversionHelper), "Embedded attachment name [{0}] does not resolve to a file inside email resource directory [{1}] for email with ID: [{2}]", resourceName, emailResourcesDirectory, parentMessage.MessageId);
					return null;
				}

				// File.Create overwrites an existing file, so a repeated message ID and Content-ID
				// reuse the same file.
				using (FileStream resourceFileStream = File.Create(resourceFilePath))
				{
					Logger.Debug(typeof(EmailConversionHelper), "Creating new file from embedded email resource, path: [{0}]", resourceFilePath);
					using (BinaryWriter resourceFileWriter = new BinaryWriter(resourceFileStream))
					{
						try
						{
							byte[] fileData = new byte[attachment.ContentStream.Length];
							attachment.ContentStream.Read(fileData, 0, fileData.Length);

							resourceFileWriter.Write(fileData);
						}
						catch (Exception ex)
						{
							Logger.Error(typeof(EmailConversionHelper), ex, "Could not create email resource file with path: [{0}].", resourceFilePath);
							return null;
						}
						finally
						{
							resourceFileWriter.Close();
							resourceFileStream.Close();
						}
						Logger.Debug(typeof(EmailConversionHelper), "Successfully written embedded resource to disk, path: [{0}]", resourceFilePath);
					}
				}

				return resourceName;
			}
			catch (Exception ex)
			{
				Logger.Warn(typeof(EmailConversionHelper), ex, "Fail to write inline resource for message part with Content-ID: [{0}] due to File IO operation exception.", attachment.ContentId);
				return null;
			}
		}

		private static bool IsInsideDirectory(string path, string directory)
		{
			// The trailing separator makes the prefix test match whole directory names only: with
			// directory C:\Data\EmailResources, the path C:\Data\EmailResources2\x.png does not
			// match. The comparison ignores case.
			string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
		}
	}
}
