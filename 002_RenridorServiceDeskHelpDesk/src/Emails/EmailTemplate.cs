using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
    /// <summary>
    /// An <see cref="EmailTemplate"/> is a template for an email notification.
    /// </summary>
    [Component]
    [Indexed]
    public class EmailTemplate : EntityBase, INamedEntity, IUseDeletionFilter, IInitializable
    {
        /// <summary>
        /// Initializes a new instance of <see cref="EmailTemplate"/> class.
        /// </summary>
        public EmailTemplate()
        {
        }

        /// <summary>
        /// Gets or sets email template ID.
        /// </summary>
        /// <value>
        /// The ID of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.UnTokenized)]
        [DocumentId]
        public override long ID
        {
            get { return base.ID; }
            protected set { base.ID = value; }
        }


        /// <summary>
        /// Gets or sets email template Name.
        /// </summary>
        /// <value>
        /// The Name of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public virtual string Name
        {
            get { return _name; }
            // Names are stored trimmed, so "  Alert " and "Alert" compare equal in the uniqueness
            // check.
            set { _name = value != null ? value.Trim() : value; }
        }
        /// <summary>
        /// Fields start as empty strings rather than null; only an explicit null assignment makes
        /// them null.
        /// </summary>
        private string _name = string.Empty;
        private string _subject = string.Empty;
        private string _body = string.Empty;
        private string _to = string.Empty;
        private string _cc = string.Empty;
        private string _bcc = string.Empty;

        /// <summary>
        /// Gets or sets whether the email template is marked deleted.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Gets or sets email template Subject.
        /// </summary>
        /// <value>
        /// The Subject of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public string Subject
        {
            get { return _subject; }
            set { _subject = value != null ? value.Trim() : value; }
        }

        /// <summary>
        /// Gets or sets email template body content.
        /// </summary>
        /// <value>
        /// The body of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public string Body
        {
            get { return _body; }
            // Body is not trimmed, so leading and trailing whitespace in the template content is
            // kept.
            set { _body = value; }
        }

        /// <summary>
        /// Gets or sets To property of email template.
        /// </summary>
        /// <value>
        /// The To property of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public string To
        {
            get { return _to; }
            set { _to = value != null ? value.Trim() : value; }
        }

        /// <summary>
        /// Gets or sets Cc property of email template.
        /// </summary>
        /// <value>
        /// The Cc property of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public string Cc
        {
            get { return _cc; }
            set { _cc = value != null ? value.Trim() : value; }
        }

        /// <summary>
        /// Gets or sets Bcc property of email template.
        /// </summary>
        /// <value>
        /// The Bcc property of the <see cref="EmailTemplate"/>.
        /// </value>
        [Field(Index.Tokenized)]
        public string Bcc
        {
            get { return _bcc; }
            set { _bcc = value != null ? value.Trim() : value; }
        }

        #region IEntity Members
        /// <summary>
        /// Intentionally empty; email templates have no unique elements to process.
        /// </summary>
        public void ProcessUniqueElements()
        {
        }

        /// <summary>
        /// Initializes the entity constraints.
        /// </summary>
        public void Initialize()
        {
            // Constraints are added on each call, so calling Initialize twice registers every rule
            // twice.
            InitializeEntityConstraints();
        }

        private void InitializeEntityConstraints()
        {
            // The name rule is defined by PropertyNameMustBeValid, and the name must be unique; the
            // other limits follow below.
            EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));
            EntityConstraints.Add(new EntityConstraint(EmailTemplateMustBeUnique));

            // Subject and the three address fields are each capped at 255 characters, checked
            // after trimming.
            this.EntityConstraints.Add(new PropertyConstraint<String>(
                delegate { return Subject; },
                new MaxStringLengthSpecification(255),
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Email Notification subject", 255)
            ));

            this.EntityConstraints.Add(new PropertyConstraint<String>(
                delegate { return To; },
                new MaxStringLengthSpecification(255),
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Email Notification To", 255)
            ));

            this.EntityConstraints.Add(new PropertyConstraint<String>(
                delegate { return Cc; },
                new MaxStringLengthSpecification(255),
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Email Notification Cc", 255)
            ));

            this.EntityConstraints.Add(new PropertyConstraint<String>(
                delegate { return Bcc; },
                new MaxStringLengthSpecification(255),
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Email Notification Bcc", 255)
            ));

            // The body limit is 32000 characters, much larger than the header fields.
            this.EntityConstraints.Add(new PropertyConstraint<String>(
                delegate { return Body; },
                new MaxStringLengthSpecification(32000),
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Email Notification body", 32000)
            ));

            // A template marked deleted fails validation, so it can no longer be saved or deleted
            // again.
            this.EntityConstraints.Add(new EntityConstraint(
                delegate
                {
                    return !Deleted
                        ? ConstraintViolation.NotViolated
                        : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity);
                }
            ));
        }
        #endregion IEntity Members

        /// <summary>
        /// Checks name uniqueness against every template, loading all of them; deleted templates
        /// are exempt.
        /// </summary>
        private ConstraintViolation EmailTemplateMustBeUnique()
        {
            if (IsDeleted)
            {
                return ConstraintViolation.NotViolated;
            }

            var repository = IoC.Container.Resolve<EmailTemplateRepository>();

            foreach (EmailTemplate emailTemplate in repository.GetAll())
            {
                // Excluding the own ID lets a template be saved again without clashing with
                // itself. The comparison is case-sensitive.
                if (emailTemplate.Name == Name && emailTemplate.ID != ID)
                {
                    return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Email Notification name");
                }
            }

            return ConstraintViolation.NotViolated;
        }
    }
}
