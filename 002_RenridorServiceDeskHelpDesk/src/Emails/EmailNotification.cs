/*
 * Models a named, searchable email notification that links templates for incident creation and
 * incident update and holds a set of recipients. ID, Name and Description are search-index fields.
 * Recipients live in a HashSet, so duplicates are judged by NotificationRecipient equality.
 * SetNotificationRecipients empties the set before adding each item, which replaces the recipients
 * rather than merging them. Initialize registers a name check and a rule that refuses to save a
 * record flagged Deleted.
 */
using System;
using System.Collections.Generic;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
  /// <summary></summary>
  [Indexed]
  [Component]
  public class EmailNotification : EntityBase, INamedEntity, IUseDeletionFilter, IInitializable
  {
    /// <summary>
    /// Starts empty rather than null, so Name is never null until it is explicitly assigned null.
    /// </summary>
    private string _name = String.Empty;
    private ISet<NotificationRecipient> _notificationRecipients = new HashSet<NotificationRecipient>();

    public EmailNotification()
    {
    }

    [DocumentId]
    [Field(NHibernate.Search.Attributes.Index.UnTokenized)]
    public override long ID
    {
      get { return base.ID; }
      protected set { base.ID = value; }
    }

    [Field(NHibernate.Search.Attributes.Index.Tokenized)]
    public string Name
    {
      get { return _name; }
      // Surrounding whitespace is removed, so "  Alerts " is stored as "Alerts". A null value
      // stays null instead of throwing.
      set { _name = value == null ? null : value.Trim(); }
    }

    public string NotificationRecipients2 { get; set; }

    [Field(NHibernate.Search.Attributes.Index.Tokenized)]
    public string Description { get; set; }

    public EmailTemplate IncidentCreatedEmailTemplate { get; set; }
    public EmailTemplate IncidentUpdatedEmailTemplate { get; set; }

    public bool Deleted { get; set; }

    public ISet<NotificationRecipient> NotificationRecipients
    {
      get { return _notificationRecipients; }
      protected set { _notificationRecipients = value; }
    }

    public void AddNotificationRecipient(NotificationRecipient notificationRecipient)
    {
      // A recipient that the set already holds, by its equality rules, is not added again.
      if (!_notificationRecipients.Contains(notificationRecipient))
      {
        _notificationRecipients.Add(notificationRecipient);
      }
    }

    public void SetNotificationRecipients(System.Collections.IEnumerable notificationRecipients)
    {
      // The set is cleared first. If an item below cannot be cast to NotificationRecipient, the
      // foreach throws and leaves only the recipients added so far.
      ClearNotificationRecipients();

      foreach (NotificationRecipient recipient in notificationRecipients)
      {
        this.AddNotificationRecipient(recipient);
      }
    }

    public void ClearNotificationRecipients()
    {
      _notificationRecipients.Clear();
    }

    public void ProcessUniqueElements()
    {
    }

    public virtual void Initialize()
    {
      EntityConstraints.Add(new PropertyNameMustBeValid(() => Name));

      // Blocks any save while Deleted is true.
      EntityConstraints.Add(new EntityConstraint(() => this.Deleted == true ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity) : ConstraintViolation.NotViolated));
    }
  }
}
