using System;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement
{
	/// <summary>
	/// Each property below is a fixed lookup by ID, so these rule rows must exist under exactly IDs
	/// 1 to 10 in storage. Renumbering them silently changes which rule each notification uses.
	/// </summary>
	[Component(Name = "HelpDesk.NotificationRuleRepository")]
	[Serializable]
	public class NotificationRuleRepository : RepositoryBase<NotificationRule>
	{
		#region Constructors

		#region NotificationRuleRepository()
		/// <summary>
		/// Create new instance of NotificationRuleRepository
		/// </summary>
		/// <param name="dataRepository"></param>
		public NotificationRuleRepository(IDataRepository dataRepository)
			: base(dataRepository)
		{
		}
		#endregion

		#endregion

		#region Properties

		/// <summary>
		/// Returns notification rule with ID = 1
		/// </summary>
		public NotificationRule IncidentCreated
		{
			// Rule used when an incident is created.
			get { return GetByID((long) NotificationRules.IncidentCreated); }
		}

		/// <summary>
		/// Returns notification rule with ID = 2
		/// </summary>
		public NotificationRule IncidentAsigneeChanged
		{
			get { return GetByID((long) NotificationRules.IncidentAssigneeChanged); }
		}

		/// <summary>
		/// Returns notification rule with ID = 3
		/// </summary>
		public NotificationRule IncidentGroupChanged
		{
			get { return GetByID((long) NotificationRules.IncidentBusinessUnitChanged); }
		}

		/// <summary>
		/// Returns notification rule with ID = 4
		/// </summary>
		public NotificationRule IncidentStatusChangedToNew
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedNew); }
		}

		/// <summary>
		/// Returns notification rule with ID = 5
		/// </summary>
		public NotificationRule IncidentStatusChangedToInProgress
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedInProgress); }
		}

		/// <summary>
		/// Returns notification rule with ID = 6
		/// </summary>
		public NotificationRule IncidentStatusChangedToWaiting
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedWaiting); }
		}

		/// <summary>
		/// Returns notification rule with ID = 7
		/// </summary>
		public NotificationRule IncidentStatusChangedToResolved
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedResolved); }
		}

		/// <summary>
		/// Returns notification rule with ID = 8
		/// </summary>
		public NotificationRule IncidentStatusChangedToCompleted
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedCompleted); }
		}

		/// <summary>
		/// Returns notification rule with ID = 9
		/// </summary>
		public NotificationRule IncidentStatusChangedToClosed
		{
			get { return GetByID((long) NotificationRules.IncidentStatusChangedClosed); }
		}

		/// <summary>
		/// Returns notification rule with ID = 10
		/// </summary>
		public NotificationRule IncidentUpdated
		{
			// Rule used when an incident is updated in general, apart from the specific assignee,
			// group and status changes above.
			get { return GetByID((long) NotificationRules.IncidentUpdated); }
		}
		#endregion Properties
	}
}
