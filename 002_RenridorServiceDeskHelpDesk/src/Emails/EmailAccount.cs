/*
 * Models a mail account for the help desk: its POP3, IMAP and SMTP connection settings, the
 * templates to apply and the email automation mode, indexed for full-text search. String setters
 * trim their input and keep null as null, while ports, flags and templates are stored as given.
 * Initialize registers the entity constraints: length limits, required templates and three
 * protocol checkers, each active only when its protocol is selected or SMTP is enabled. When
 * active, a checker rejects usernames or sender addresses that match a user's email or that
 * another non-deleted account already uses. A deleted-flag guard and a rule protecting the default
 * account close the list.
 */
namespace Renridor.ServiceDesk.HelpDesk.Emails
{
	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;
	using Infrastructure.Core;
	using Infrastructure.DataAccess;
	using Infrastructure.Domain;
	using Infrastructure.DependencyInjection;
	using Infrastructure.Environment;
	using Infrastructure.Localization;
	using NHibernate.Search.Attributes;

	/// <summary>
	/// Registered with the container and with the full-text index; ID below is the index document
	/// key.
	/// </summary>
	[Component]
	[Indexed]
	public class EmailAccount : EntityBase, INamedEntity, IInitializable, IPersistenceAwareEntity, IUseDeletionFilter
	{
		/// <summary>
		/// The three server fields start as empty strings rather than null, so IsNullOrEmpty treats
		/// an untouched account the same as a blank one.
		/// </summary>
		private string _popServer = string.Empty;
		private string _name;
		private DateTime _createdOn;
		private DateTime _modifiedOn;
		private int _popPort;
		private string _popUsername;
		private string _popPassword;
		private string _imapUsername;
		private string _imapPassword;
		private ContactTemplate _contactTemplate;
		private IncidentTemplate _incidentTemplate;
		private bool _deleteEmails;
		/// <summary>
		/// Defaults to 10; none of the registered constraints limits this value.
		/// </summary>
		private int _deleteEmailsAfter = 10;
		private bool _popUseSsl;
		private string _smtpServer = string.Empty;
		private string _imapServer = string.Empty;
		private int _smtpPort;
		private string _smtpUsername;
		private string _smtpPassword;
		private bool _smtpUseSsl;
		private string _senderEmailAddress;
		private EmailAutomationMode _automationMode = EmailAutomationMode.ForwardEmailsToWaitingList;
		/// <summary>
		/// Folder names are kept in one string that the setter only trims; a new account starts
		/// with INBOX.
		/// </summary>
		private string _imapFolders = "INBOX";

		/// <summary>
		/// Resolved from the container whenever an instance is built, whichever constructor runs;
		/// only DefaultEmailAccountCannotBeDeleted reads it.
		/// </summary>
		private readonly EmailAccountRepository _emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();

		/// <summary>
		/// Both timestamps come from one provider read, so a new account has CreatedOn equal to
		/// ModifiedOn.
		/// </summary>
		public EmailAccount(IDateTimeProvider dateTimeProvider)
		{
			this._createdOn = dateTimeProvider.CurrentTime;
			this._modifiedOn = this._createdOn;
		}

		/// <summary>
		/// Asserts through ExecutionPolicy that it is not running in the production environment;
		/// the fields keep their initializer defaults.
		/// </summary>
		protected EmailAccount()
		{
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

        [Field(Index.Tokenized)]
        public virtual string SenderEmailAddress
        {
            get { return this._senderEmailAddress; }
            set { this._senderEmailAddress = (value != null) ? value.Trim() : null; }
        }

		public virtual EmailAutomationMode AutomationMode
		{
			get { return this._automationMode; }
			set { this._automationMode = value; }
		}

		/// <summary>
		/// Stored as a long and compared with EmailDownloadProtocol values cast to long; it decides
		/// whether the POP3 or IMAP checker does any work.
		/// </summary>
		public virtual long UseEmailDownloadProtocol { get; set; }

		public virtual bool DeleteEmails
		{
			get { return this._deleteEmails; }
			set { this._deleteEmails = value; }
		}

		public virtual bool PopUseSsl
		{
			get { return this._popUseSsl; }
			set { this._popUseSsl = value; }
		}

		public virtual bool ImapUseSsl { get; set; }

		public virtual bool SmtpUseSsl
		{
			get { return this._smtpUseSsl; }
			set { this._smtpUseSsl = value; }
		}

		public virtual bool SmtpUseTls { get; set; }

		public virtual int DeleteEmailsAfter
		{
			get { return this._deleteEmailsAfter; }
			set { this._deleteEmailsAfter = value; }
		}

		/// <summary>
		/// Indexed untokenized so searches match the whole number; only this class and subclasses
		/// can set it.
		/// </summary>
		[Field(Index.UnTokenized)]
		[DocumentId]
		public override long ID
		{
			get { return base.ID; }
			protected set { base.ID = value; }
		}

        [Field(Index.Tokenized)]
		public virtual string Name
		{
			get { return this._name; }
			set { this._name = (value != null) ? value.Trim() : null; }
		}

        [Field(Index.Tokenized)]
		public virtual string SmtpServer
		{
			get { return this._smtpServer; }
			set { this._smtpServer = (value != null) ? value.Trim() : null; }
		}

		[Field(Index.Tokenized)]
		public virtual string ImapServer
		{
			get { return this._imapServer; }
			set { this._imapServer = (value != null) ? value.Trim() : null; }
		}

		[Field(Index.Tokenized)]
		public virtual string ImapFolders
		{
			get { return this._imapFolders; }
			set { this._imapFolders = (value != null) ? value.Trim() : null; }
		}

		public virtual int SmtpPort
		{
			get { return this._smtpPort; }
			set { this._smtpPort = value; }
		}

		public virtual int ImapPort { get; set; }

        [Field(Index.Tokenized)]
		public virtual string SmtpUsername
		{
			get { return this._smtpUsername; }
			set { this._smtpUsername = (value != null) ? value.Trim() : null; }
		}

        [Field(Index.Tokenized)]
		public virtual string ImapUsername
		{
			get { return this._imapUsername; }
			set { this._imapUsername = (value != null) ? value.Trim() : null; }
		}

		/// <summary>
		/// Passwords go through the same trim, so leading or trailing spaces are not kept.
		/// </summary>
		public virtual string SmtpPassword
		{
			get { return this._smtpPassword; }
			set { this._smtpPassword = (value != null) ? value.Trim() : null; }
		}

		public virtual string ImapPassword
		{
			get { return this._imapPassword; }
			set { this._imapPassword = (value != null) ? value.Trim() : null; }
		}

        [Field(Index.Tokenized)]
		public virtual string PopServer
		{
			get { return this._popServer; }
			set { this._popServer = (value != null) ? value.Trim() : null; }
		}

		public virtual int PopPort
		{
			get { return this._popPort; }
			set { this._popPort = value; }
		}

        [Field(Index.Tokenized)]
		public virtual string PopUsername
		{
			get { return this._popUsername; }
			set { this._popUsername = (value != null) ? value.Trim() : null; }
		}

		public virtual string PopPassword
		{
			get { return this._popPassword; }
			set { this._popPassword = (value != null) ? value.Trim() : null; }
		}

		public virtual IncidentTemplate IncidentTemplate
		{
			get { return this._incidentTemplate; }
			set { this._incidentTemplate = value; }
		}

		public virtual ContactTemplate ContactTemplate
		{
			get { return this._contactTemplate; }
			set { this._contactTemplate = value; }
		}

		public virtual DateTime CreatedOn
		{
			get { return this._createdOn; }
			protected set { this._createdOn = value; }
		}

		public virtual DateTime ModifiedOn
		{
			get { return this._modifiedOn; }
			protected set { this._modifiedOn = value; }
		}

		/// <summary>
		/// This is the flag that the repository queries and the last constraint test;
		/// DefaultEmailAccountCannotBeDeleted reads the inherited IsDeleted instead.
		/// </summary>
		public bool Deleted { get; set; }

		/// <summary>
		/// Never true for EmailAccount itself; being virtual, a subclass can override it.
		/// </summary>
		public virtual bool IsDefaultEmailAccount
		{
			get { return false; }
		}

		public virtual bool EnableSMTP { get; set; }
		
		/// <summary>
		/// Constraints are added here rather than in a constructor, so an account has none of them
		/// until Initialize is called.
		/// </summary>
		public void Initialize()
		{
			InitializeEntityConstraints();
		}

		/// <summary>
		/// These persistence and uniqueness hooks do nothing for this entity.
		/// </summary>
		public void AboutToBePersisted()
		{
		}

		public void PostFlush()
		{
		}

		public void ProcessUniqueElements()
		{
		}

		/// <summary>
		/// All string length limits are 255 characters; the two template rules need the templates
		/// to be assigned.
		/// </summary>
		private void InitializeEntityConstraints()
		{
			this.EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));

			// Same property, two rules: format first, then length, each with its own message.
			EntityConstraints.Add(new PropertyConstraint<string>(() => SenderEmailAddress, new ValidEmailSpecification(true),
				new ConstraintViolation(EmailValidationLabels.SenderEmailAddressMustBeValidEmailAddress)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => SenderEmailAddress, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.SenderEmailAddressMustNotExceed, 255)));

			EntityConstraints.Add(
				new PropertyNotEmptyConstraint(() => ContactTemplate,
				new ConstraintViolation(EmailValidationLabels.AccountMustHaveAssignedContactTemplate)));

			EntityConstraints.Add(
				new PropertyNotEmptyConstraint(() => IncidentTemplate,
				new ConstraintViolation(EmailValidationLabels.AccountMustHaveAssignedIncidentTemplate)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => PopServer, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.POPServerMustNotExceed, 255)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => PopUsername, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.POPUsernameIsToolong, 255)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => PopPassword, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.POPPasswordIsToolong, 255)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => SmtpServer, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.SmtpServerMustNotExceed, 255)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => SmtpUsername, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.SmtpUsernameIsToolong, 255)));

			EntityConstraints.Add(
				new PropertyConstraint<string>(() => SmtpPassword, new MaxStringLengthSpecification(255),
				new ConstraintViolation(EmailValidationLabels.SmtpPasswordIsToolong, 255)));

			// The cross-field and database-backed checks come after the per-property rules.
			EntityConstraints.Add(new EntityConstraint(DefaultEmailAccountCannotBeDeleted));

			EntityConstraints.Add(new EntityConstraint(ValidPopSettingsChecker));
			EntityConstraints.Add(new EntityConstraint(ValidImapSettingsChecker));
			EntityConstraints.Add(new EntityConstraint(ValidSmtpSettingsChecker));

			// Any account whose Deleted flag is set fails, so a record marked deleted cannot be
			// saved again.
			EntityConstraints.Add(new EntityConstraint(() => !Deleted ? ConstraintViolation.NotViolated : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
		}

		/// <summary>
		/// Does anything only when POP3 is selected. A zero port or an empty server fails first. A
		/// non-empty username then must not be any user's email and must not belong to another
		/// non-deleted account. Example: account 5 whose POP username is found only on account 5
		/// passes, but a match on account 7 fails.
		/// </summary>
		private ConstraintViolation ValidPopSettingsChecker()
		{
			if (UseEmailDownloadProtocol == (long)EmailDownloadProtocol.POP3)
			{
				if (PopPort == 0 || string.IsNullOrEmpty(PopServer))
				{
					return new ConstraintViolation(EmailValidationLabels.PopSetingsMustBeValid);
				}

				if (!string.IsNullOrEmpty(PopUsername))
				{
					// The user-email check runs before the account uniqueness query, so when both
					// apply the user conflict is the one reported.
					UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
					User existingUserWithSameEmail = userRepository.GetByEmail(PopUsername);
					if (existingUserWithSameEmail != null)
					{
						return new ConstraintViolation(EmailValidationLabels.Pop3UsernameMustHaveDifferentThenEmailOfUser);
					}

					EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
					foreach (EmailAccount account in emailAccountRepository.GetByPopUsername(PopUsername))
					{
						// The account's own stored row also matches the query, so it is skipped by
						// comparing IDs.
						if(account.ID != this.ID)
							return new ConstraintViolation(EmailValidationLabels.EmailAccountMustHaveUniquePop3Username);
					}
				}
			}

			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// Same sequence as the POP3 checker for the IMAP fields, but uniqueness uses an inline HQL
		/// query that also skips deleted accounts.
		/// </summary>
		private ConstraintViolation ValidImapSettingsChecker()
		{
			if (UseEmailDownloadProtocol == (long)EmailDownloadProtocol.IMAP)
			{
				if (ImapPort == 0 || string.IsNullOrEmpty(ImapServer))
				{
					return new ConstraintViolation(EmailValidationLabels.ImapSetingsMustBeValid);
				}

				if (!string.IsNullOrEmpty(ImapUsername))
				{
					UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
					User existingUserWithSameEmail = userRepository.GetByEmail(ImapUsername);
					if (existingUserWithSameEmail != null)
					{
						return new ConstraintViolation(EmailValidationLabels.ImapUsernameMustHaveDifferentThenEmailOfUser);
					}

					EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
					foreach (EmailAccount account in IoC.Container.Resolve<IDataRepository>().Find(new HqlQuery("FROM EmailAccount ea WHERE ea.ImapUsername=:imapUsername AND ea.Deleted = false", "imapUsername", ImapUsername)))
					{
						if (account.ID != this.ID)
							return new ConstraintViolation(EmailValidationLabels.EmailAccountMustHaveUniqueImapUsername);
					}
				}
			}

			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// Does anything only when EnableSMTP is set. Server, port and sender address are all
		/// required, the sender must not be a user's email, and a non-empty username must not be a
		/// user's email or another active account's SMTP username.
		/// </summary>
		private ConstraintViolation ValidSmtpSettingsChecker()
		{
			if(EnableSMTP)
			{
				if (string.IsNullOrEmpty(SmtpServer) || SmtpPort == 0 || string.IsNullOrEmpty(SenderEmailAddress))
				{
					return new ConstraintViolation(EmailValidationLabels.SmtpSetingsMustBeValid);
				}
				UserRepository userRepository = IoC.Container.Resolve<UserRepository>();
				User existingUserWithSameEmail = userRepository.GetByEmail(SenderEmailAddress);
				if (existingUserWithSameEmail != null)
				{
					return new ConstraintViolation(EmailValidationLabels.SMTPSenderEmailAddressMustHaveDifferentEmailThenUser);
				}

				if (!string.IsNullOrEmpty(SmtpUsername))
				{
					// The same repository instance is reused for the second lookup.
					existingUserWithSameEmail = userRepository.GetByEmail(SmtpUsername);
					if (existingUserWithSameEmail != null)
					{
						return new ConstraintViolation(EmailValidationLabels.SmtpUsernameMustHaveDifferentThenEmailOfUser);
					}

					EmailAccountRepository emailAccountRepository = IoC.Container.Resolve<EmailAccountRepository>();
					foreach (EmailAccount account in IoC.Container.Resolve<IDataRepository>().Find(new HqlQuery("FROM EmailAccount ea WHERE ea.SmtpUsername=:smtpUsername AND ea.Deleted = false", "smtpUsername", SmtpUsername)))
					{
						if (account.ID != this.ID)
							return new ConstraintViolation(EmailValidationLabels.EmailAccountMustHaveUniqueSmtpUsername);
					}
				}
			}

			return ConstraintViolation.NotViolated;
		}

		/// <summary>
		/// Passes unless the account is marked deleted and its ID equals the default account's ID.
		/// Example: with default ID 3, deleting account 3 fails and deleting account 4 passes. The
		/// default account is fetched even when IsDeleted is false.
		/// </summary>
		private ConstraintViolation DefaultEmailAccountCannotBeDeleted()
		{
			EmailAccount defaultEmailAccount = _emailAccountRepository.GetDefaultEmailAccount();
			if (!IsDeleted || (IsDeleted && defaultEmailAccount.ID != ID))
			{
				return ConstraintViolation.NotViolated;
			}
			return new ConstraintViolation(EmailValidationLabels.DefaultEmailAccountCannotBeDeleted);
		}
	}
}
