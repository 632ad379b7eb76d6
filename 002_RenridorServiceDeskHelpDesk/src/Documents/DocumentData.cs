/*
 * Holds the content of a help-desk document: the title, body, keywords and note, which are
 * full-text indexed, along with scheduling dates, a parent, a type, a status, and sets of
 * categories and attachments. The category and attachment sets are each changed through the same
 * three operations. An Add method skips items the set already holds. A Set method clears the set
 * and then adds each item. A Clear method empties the set. CopyFrom passes all copying to
 * ObjectCloner, with the argument as the source and this instance as the target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;


namespace Renridor.ServiceDesk.HelpDesk.Documents
{
    /// <summary>
    /// Marks the type for the full-text index, in which Title, Body, Keywords and Note are stored
    /// as tokenized fields.
    /// </summary>
    [Indexed]
    public class DocumentData
    {
        private string _title;
        private string _body;
        private string _keywords;
        private string _note;
        private DateTime? _scheduledOn;
        private DateTime? _reviewOn;
        private DateTime? _expiresOn;      
        private Document _parent;
        private DocumentType _documentType;
        /// <summary>
        /// Both sets start empty rather than null, so the Add, Set and Clear methods work on a new
        /// instance before anything is assigned.
        /// </summary>
        private ISet<Category> _categories = new HashSet<Category>();
        private ISet<Attachment> _attachments = new HashSet<Attachment>();        
        private DocumentStatus _status;

        public virtual string Data { get; set; }

        public virtual string CustomData { get; set; }

        public virtual DocumentType DocumentType
        {
            get { return _documentType; }
            set { _documentType = value; }
        }

        public virtual DateTime? ScheduledOn
        {
            get { return _scheduledOn; }
            set { _scheduledOn = value; }
        }

        public virtual DateTime? ReviewOn
        {
            get { return _reviewOn; }
            set { _reviewOn = value; }
        }

        public virtual DateTime? ExpiresOn
        {
            get { return _expiresOn; }
            set { _expiresOn = value; }
        }

        public virtual Document Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public virtual ISet<Attachment> Attachments
        {
            get { return _attachments; }
            // The setter is protected, so outside callers change attachments only through
            // AddAttachment, SetAttachments and ClearAttachments, not by replacing the set.
            protected set { _attachments = value; }
        }

        public virtual DocumentStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Body
        {
            get { return _body; }
            set { _body = value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Keywords
        {
            get { return _keywords; }
            set { _keywords = value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Note
        {
            get { return _note; }
            set { _note = value; }
        }

        /// <summary>
        /// Unlike Attachments, this setter is public, so callers can replace the whole set;
        /// AddCategory and ClearCategories then act on whatever set was last assigned.
        /// </summary>
        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }

        public void AddCategory(Category categories)
        {
            // Checks membership first, so a category the set already holds, by the set's own
            // equality, is not added a second time.
            if (!_categories.Contains(categories))
            {
                _categories.Add(categories);
            }
        }

        /// <summary>
        /// The set is cleared before the loop runs, and each item is cast to Category. An item of
        /// another type throws partway through, leaving only the categories added before it.
        /// </summary>
        public void SetCategories(IEnumerable categories)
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
       
        public virtual void CopyFrom(DocumentData data)
        {
            // Source comes first and target second: values flow from the data argument into this
            // instance.
            ObjectCloner.Clone(data, this);
        }

        public void AddAttachment(Attachment attachments)
        {
            if (!_attachments.Contains(attachments))
            {
                _attachments.Add(attachments);
            }
        }

        public void SetAttachments(IEnumerable attachments)
        {
            // The set is cleared first, so the result holds exactly the distinct attachments
            // supplied, and duplicates in the input are collapsed by AddAttachment.
            ClearAttachments();
            foreach (Attachment attachment in attachments)
            {
                AddAttachment(attachment);
            }
        }


        public void ClearAttachments()
        {
            _attachments.Clear();
        }
    }
}
