/*
 * IncidentData holds an incident's editable values, with defaults of New status, API internal
 * origin, Low urgency and impact, and Planning priority. It normalizes text fields on assignment.
 * Incident keeps one instance as its current state, and each history snapshot is filled through
 * CopyFrom. The conversation classes turn those snapshots into a JSON-ready list of posts.
 * IncidentConversationHistory.CreateFrom walks the history newest first, drops entries with
 * nothing to show and collapses consecutive unchanged text. The string overload strips script
 * blocks before deserializing stored JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.HelpDesk
{
	[Indexed]
	public class IncidentData
	{
		private string _title;
	    private string _description;
	    private string _resolution;
	    private string _note;
        private Status _status;
        private ClosureClassification _closureClassification;
        private Origin _origin;
        private Service _service;
        private BusinessUnit _account;
	    private IncidentUrgency _urgency = IncidentUrgency.Low;
	    private IncidentImpact _impact = IncidentImpact.Low;
        private Priority _priority = Priority.Planning;
        /// <summary>
        /// Sets ignore duplicates, and the Add methods below also check Contains before adding.
        /// </summary>
        private ISet<Attachment> _attachments = new HashSet<Attachment>();
        private ISet<Category> _categories = new HashSet<Category>();

		public IncidentData()
		{
			_status = Status.New;
			InternalOrigin = IncidentInternalOrigin.API;
		}

        public virtual string Data { get; set; }

        public virtual string CustomData { get; set; }

		public virtual Service Service
		{
			get { return _service; }
			set { _service = value; }
		}

        public virtual User Contact { get; set; }

        public virtual IncidentInternalOrigin InternalOrigin { get; set; }		

		public virtual BusinessUnit Team { get; set; }

        /// <summary>
        /// Holds the serialized conversation JSON that Incident writes before persisting. It is
        /// tokenized for full-text search.
        /// </summary>
        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Conversation { get; set; }
		
		public virtual User User { get; set; }
		
		public virtual BusinessUnit Account
		{
			get { return _account; }
			set { _account = value; }
		}

		public virtual ClosureClassification ClosureClassification
		{
			get	{ return _closureClassification; }
			set	{ _closureClassification = value; }
		}
		
		public virtual Origin Origin
		{
			get	{ return _origin; }
			set	{ _origin = value; }
		}
		
		public virtual Status Status
		{
			get { return _status; }
			set	{ _status = value; }
		}

        public virtual IncidentUrgency Urgency
        {
            get { return _urgency; }
            set { _urgency = value; }
        }

        public virtual IncidentImpact Impact
        {
            get { return _impact; }
            set { _impact = value; }
        }

        public virtual Priority Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Title
        {
            get { return _title; }
            // Trims on every assignment, and null stays null. Example: "  Printer down " is stored
            // as "Printer down".
            set { _title = value == null ? null : value.Trim(); }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Description
        {
            get { return _description; }
            // Null and a string of exactly one space are stored unchanged; every other value is
            // trimmed. So "  " (two spaces) becomes an empty string.
            set { _description = value == null || value == " " ? value : value.Trim(); }
        }

        [Field(Index.Tokenized)]
        [ContainedIn]
        public virtual string Resolution
        {
            get { return _resolution; }
            // Same storing rule as Description.
            set { _resolution = value == null || value == " " ? value : value.Trim(); }
        }

        [ContainedIn]
        [Field(Index.Tokenized)]
        public virtual string Note
        {
            get { return _note; }
            // Trimmed like Title, with null kept as null.
            set { _note = value == null ? null : value.Trim(); }
        }

        public virtual ISet<Attachment> Attachments
		{
            get { return _attachments; }
            protected set { _attachments = value; }
		}

        /// <summary>
        /// Not a stored field: each read resolves the repository and looks up the agreement for the
        /// current Service and Account pair.
        /// </summary>
        public virtual ServiceLevelAgreement ServiceLevelAgreement
        {
            get
            {
                var repository = IoC.Container.Resolve<ServiceLevelAgreementRepository>();
                return repository.GetBy(Service, Account);
            }
        }

        /// <summary>
        /// Uses the agreement's service level when one exists, otherwise the repository's default.
        /// ServiceLevelAgreement is read twice here, so the lookup runs twice when an agreement is
        /// found.
        /// </summary>
        public virtual ServiceLevel ServiceLevel
        {
            get
            {
                ServiceLevel serviceLevel = null;
                
                if (ServiceLevelAgreement != null)
                {
                    serviceLevel = ServiceLevelAgreement.ServiceLevel;
                }
                else
                {
                    var repository = IoC.Container.Resolve<ServiceLevelRepository>();
                    serviceLevel = repository.GetDefaultServiceLevel();                    
                }

                return serviceLevel;
            }
        }

        public virtual ISet<Category> Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }

        /// <summary>
        /// Adds the category only if it is not already in the set.
        /// </summary>
        public void AddCategory(Category categories)
        {
            if (!_categories.Contains(categories))
            {
                _categories.Add(categories);
            }
        }

        /// <summary>
        /// Replaces the whole set: it clears first, then adds each item. Every element must be a
        /// Category, or the cast in the loop throws InvalidCastException; a throw midway leaves
        /// only the items added so far.
        /// </summary>
        public void SetCategories(System.Collections.IEnumerable categories)
        {
            ClearCategories();
            foreach (Category item in categories)
            {
                AddCategory(item);
            }
        }

        public void ClearCategories()
        {
            _categories.Clear();
        }

	    public void AddAttachment(Attachment attachments)
        {
            if (!_attachments.Contains(attachments))
            {
                _attachments.Add(attachments);
            }
        }

        /// <summary>
        /// Same replace-all behavior as SetCategories, applied to attachments.
        /// </summary>
        public void SetAttachments(System.Collections.IEnumerable attachments)
        {
            ClearAttachments();
            foreach (Attachment item in attachments)
            {
                AddAttachment(item);
            }
        }

		/// <summary>
		/// Fills this instance from the other one through ObjectCloner.Clone, which takes the
		/// source first and the target second.
		/// </summary>
		public virtual void CopyFrom(IncidentData otherIncidentData)
		{
			ObjectCloner.Clone(otherIncidentData, this);
		}

        public void ClearAttachments()
        {
            _attachments.Clear();
        }
	}

    public class IncidentConversationAttachment
    {
        public string Name { get; set; }

        public string URN { get; set; }

        /// <summary>
        /// URN is "api/attachment/" followed by the attachment's GUID.
        /// </summary>
        public static IncidentConversationAttachment CreateFrom(Attachment attachment)
        {
            return new IncidentConversationAttachment
                       {
                           Name = attachment.Name,
                           URN = "api/attachment/" + attachment.GUID
                       };
        }
    }

    public class IncidentConversationUser
    {
        public string Name { get; set; }

        public string URN { get; set; }

        /// <summary>
        /// A null user gives an empty name and URN rather than null, so a post without a known
        /// author still serializes. A RegularUser with ID 42 gets "user/42"; any other user type
        /// gets "contact/42".
        /// </summary>
        public static IncidentConversationUser CreateFrom(User user)
        {
            if (user == null)
            {
                return new IncidentConversationUser
                           {
                               Name = string.Empty,
                               URN = string.Empty
                           };
            }

            return new IncidentConversationUser
                       {
                           Name = user.Name,
                           URN = user is RegularUser ? "user/" + user.ID : "contact/" + user.ID
                       };
        }
    }

    /// <summary>
    /// One post in the conversation: cleaned description and resolution text, attachment links, and
    /// who posted it and when, taken from the snapshot's ModifiedBy and ModifiedOn.
    /// </summary>
    public class IncidentConversation
    {
        public string Resolution { get; set; }

        public string Description { get; set; }

        public IncidentConversationAttachment[] Attachments { get; set; }

        public DateTime PostedOn { get; set; }

        public IncidentConversationUser PostedBy { get; set; }
    }

    public class IncidentConversationHistory
    {
        public IncidentConversation[] Items { get; set; }

        public static IncidentConversationHistory CreateFrom(Incident incident)
        {
            var incidentHistoryEntries = new List<IncidentHistoryEntry>(incident.HistoryEntries);
            var incidentConversations = new List<IncidentConversation>();
            // Newest snapshot first, so Items lists posts from the latest back to the earliest.
            foreach (var incidentHistoryEntry in incidentHistoryEntries.OrderByDescending(o => o.ModifiedOn))
            {
                var incidentResolution = string.Empty;
                var incidentDescription = string.Empty;

                // Null, empty or whitespace-only text counts as absent. Present text is passed
                // through CleanUpHtml.
                bool noResolution = string.IsNullOrEmpty(incidentHistoryEntry.Data.Resolution) || string.IsNullOrEmpty(incidentHistoryEntry.Data.Resolution.Trim());
                if (!noResolution)
                {
                    incidentResolution = Emails.EmailConversionHelper.CleanUpHtml(incidentHistoryEntry.Data.Resolution);
                }

                bool noDescription = string.IsNullOrEmpty(incidentHistoryEntry.Data.Description) || string.IsNullOrEmpty(incidentHistoryEntry.Data.Description.Trim());
                if (!noDescription)
                {
                    incidentDescription = Emails.EmailConversionHelper.CleanUpHtml(incidentHistoryEntry.Data.Description);
                }

                var containsAttachments = 0 != incidentHistoryEntry.Data.Attachments.Count;
                // Skips a snapshot that has no resolution, no description and no attachments.
                if (!(noResolution && noDescription && !containsAttachments))
                {
                    var attachments = new List<IncidentConversationAttachment>();
                    foreach (var attachment in incidentHistoryEntry.Data.Attachments)
                    {
                        attachments.Add(IncidentConversationAttachment.CreateFrom(attachment));
                    }

                    var incidentConversation = new IncidentConversation
                                                   {
                                                        Resolution = incidentResolution,
                                                        Description = incidentDescription,
                                                        PostedBy = IncidentConversationUser.CreateFrom(incidentHistoryEntry.ModifiedBy),
                                                        PostedOn = incidentHistoryEntry.ModifiedOn,
                                                        Attachments = attachments.ToArray()
                                                   };

                    // Keeps the post if it is the first, has attachments, or its text differs from
                    // the last post kept. Example: three snapshots with the same description and
                    // no attachments yield one post, dated at the newest snapshot.
                    if (incidentConversations.Count != 0)
                    {
                        var lastAddedIncidentConversation = incidentConversations[incidentConversations.Count - 1];
                        if (incidentConversation.Attachments.Length != 0 ||
                            incidentConversation.Description != lastAddedIncidentConversation.Description ||
                            incidentConversation.Resolution != lastAddedIncidentConversation.Resolution)
                        {
                            incidentConversations.Add(incidentConversation);
                        }
                    }
                    else
                    {
                        incidentConversations.Add(incidentConversation);
                    }
                }
            }

            return new IncidentConversationHistory
                       {
                           Items = incidentConversations.ToArray()
                       };
        }

        public static IncidentConversationHistory CreateFrom(string json)
        {
            // Removes <script ...>...</script> blocks before Json.NET builds the object. Matching
            // is case-insensitive, spans line breaks and takes the shortest match.
            json = System.Text.RegularExpressions.Regex.Replace(json, "<script.*?>.*?<\\/script>", string.Empty,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<IncidentConversationHistory>(json);
        }
    }
}
