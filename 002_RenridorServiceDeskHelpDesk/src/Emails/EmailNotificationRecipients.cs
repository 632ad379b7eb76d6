/*
 * Holds per-event recipient choices for email notifications as boolean flags and builds them from
 * JSON. One flag shape covers incidents created or updated from email, including the old assignee
 * and old team members. The other covers escalation at each priority level and for a broken SLA.
 * CreateFrom parses a JSON string into the whole structure and returns null after logging the
 * exception and the full input when parsing fails.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Newtonsoft.Json;

namespace Renridor.ServiceDesk.HelpDesk.Emails
{
  public class EmailNotificationPriorityEscalationRecipients
  {
    public bool Contact { get; set; }
    public bool CurrentAssignee { get; set; }
    public bool CurrentTeamMembers { get; set; }
  }

  public class EmailNotificationCreatedOrUpdatedFromEmail
  {
    public bool Contact { get; set; }
    public bool CurrentAssignee { get; set; }
    public bool CurrentTeamMembers { get; set; }
    public bool OldAssignee { get; set; }
    public bool OldTeamMembers { get; set; }
  }

  public class EmailNotificationRecipients
  {
    /// <summary>
    /// Every group is filled, so a fresh object has no null groups. Groups missing from the JSON
    /// keep these defaults with all flags false. For example,
    /// {"HighPriorityEscalation":{"Contact":true}} sets only that one flag.
    /// </summary>
    public EmailNotificationRecipients()
    {
      this.PlanningPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();
      this.LowPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();
      this.MediumPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();
      this.HighPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();
      this.CriticalPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();
      this.BrokenSLAPriorityEscalation = new EmailNotificationPriorityEscalationRecipients();

      this.CreatedFromEmail = new EmailNotificationCreatedOrUpdatedFromEmail();
      this.UpdatedFromEmail = new EmailNotificationCreatedOrUpdatedFromEmail();
    }

    public EmailNotificationCreatedOrUpdatedFromEmail CreatedFromEmail { get; set; }
    public EmailNotificationCreatedOrUpdatedFromEmail UpdatedFromEmail { get; set; }
    
    public EmailNotificationPriorityEscalationRecipients PlanningPriorityEscalation { get; set; }
    public EmailNotificationPriorityEscalationRecipients LowPriorityEscalation { get; set; }
    public EmailNotificationPriorityEscalationRecipients MediumPriorityEscalation { get; set; }
    public EmailNotificationPriorityEscalationRecipients HighPriorityEscalation { get; set; }
    public EmailNotificationPriorityEscalationRecipients CriticalPriorityEscalation { get; set; }
    public EmailNotificationPriorityEscalationRecipients BrokenSLAPriorityEscalation { get; set; }

    public static EmailNotificationRecipients CreateFrom(string json)
    {
      try
      {
        // Malformed JSON throws here and is caught below, so callers must handle a null result.
        return JsonConvert.DeserializeObject<EmailNotificationRecipients>(json);
      }
      catch (Exception ex)
      {
        // The full input is written to the log to help diagnose the parsing failure.
        Logger.Error(typeof(EmailNotificationRecipients), ex, "Exception while parsing json data for email notification recipients in CreateFrom(), full JSON: [{0}]", json);
      }
      return null;
    }
  }
}
