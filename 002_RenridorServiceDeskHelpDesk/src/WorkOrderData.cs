/*
 * Holds the editable contents of a work order: text fields, status, priority, deadline, the people
 * and teams involved, an optional incident link, categories and attachments. On construction it
 * resolves its services from the container, sets User to the authenticated user and sets Status to
 * the repository's New status. Priority starts at Planning. Category and attachment sets are
 * changed through add, clear and replace helpers, and CopyFrom copies another instance into this
 * one through ObjectCloner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.HelpDesk;

namespace Renridor.ServiceDesk.HelpDesk
{
    [Indexed]
    public class WorkOrderData
    {
        private string _title;
        private string _description;
        private string _note;
        private WorkOrderStatus _status;
        private Priority _priority=Priority.Planning;
        private Incident _attachedToIncident;
        private DateTime? _deadline;

        /// <summary>
        /// These field initializers run before the constructor body, so _identityContext is already
        /// resolved when the constructor reads AuthenticatedUser.
        /// </summary>
        private readonly IDateTimeProvider _dateTimeProvider = IoC.Container.Resolve<IDateTimeProvider>();
        private readonly IdentityContext _identityContext = IoC.Container.Resolve<IdentityContext>();

        private ISet<Attachment> _attachments = new HashSet<Attachment>();
        private ISet<Category> _categories = new HashSet<Category>();

        public WorkOrderData()
        {
            User = _identityContext.AuthenticatedUser;
            
            WorkOrderStatusRepository repository = IoC.Container.Resolve<WorkOrderStatusRepository>();
            // Every new instance starts in the repository's New status, which needs a resolvable
            // WorkOrderStatusRepository at construction time.
            _status = repository.New;

        }

        public virtual string Data { get; set; }

        public virtual string CustomData { get; set; }

        public virtual DateTime? Deadline
        {
            get { return _deadline; }
            set { _deadline = value; }
        }

        public virtual Incident AttachedToIncident
        {
            get { return _attachedToIncident; }
            set { _attachedToIncident = value; }
        }

        public virtual User Contact { get; set; }
        public virtual BusinessUnit Team { get; set; }
        public virtual User User { get; set; }
        public virtual BusinessUnit Account { get; set; }

        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }

        public virtual WorkOrderStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public virtual Priority Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        [Field(Index.Tokenized)]
        [ContainedIn]
        public virtual string Title
        {
            get { return _title; }
            // Unlike Description and Note, a null title becomes an empty string; other values are
            // trimmed.
            set { _title = value == null ? string.Empty : value.Trim(); }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Description
        {
            get { return _description; }
            // Null stays null; other values are trimmed.
            set { _description = value != null ? value.Trim() : value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Note
        {
            get { return _note; }
            set { _note = value != null ? value.Trim() : null; }
        }


        public virtual ISet<Attachment> Attachments
        {
            get { return _attachments; }
            protected set { _attachments = value; }
        }

        /// <summary>
        /// Adds the category only if the set does not already contain it, so repeated adds leave
        /// one entry.
        /// </summary>
        public void AddCategory(Category categories)
        {
            if (!_categories.Contains(categories))
            {
                _categories.Add(categories);
            }
        }
        /// <summary>
        /// Clears first, then adds each element, so the result holds exactly the distinct
        /// categories given. Every element must be a Category, or the cast in the foreach throws.
        /// </summary>
        public void SetCategories(System.Collections.IEnumerable categories)
        {
            ClearCategories();
            foreach (Category category in categories)
            {
                AddCategory(category);
            }
        }

        public void ClearCategories()
        {
            _categories.Clear();
        }

        /// <summary>
        /// Ignores an attachment already in the set.
        /// </summary>
        public void AddAttachment(Attachment attachments)
        {
            if (!_attachments.Contains(attachments))
            {
                _attachments.Add(attachments);
            }
        }
        /// <summary>
        /// Replaces the whole attachment set with the distinct attachments given. Elements must be
        /// Attachment instances.
        /// </summary>
        public void SetAttachments(System.Collections.IEnumerable attachments)
        {
            ClearAttachments();
            foreach (Attachment attachment in attachments)
            {
                AddAttachment(attachment);
            }
        }
        /// <summary>
        /// Copies the other instance's state into this one through ObjectCloner, without replacing
        /// this object.
        /// </summary>
        public virtual void CopyFrom(WorkOrderData otherWorkOrderData)
        {
            ObjectCloner.Clone(otherWorkOrderData, this);
        }

        public void ClearAttachments()
        {
            _attachments.Clear();
        }
    }
}
