/*
 * Persistent, full-text indexed service level. It holds a name, a description, an escalation type
 * and three sets: priority escalation times, working hours and blocked dates. The public
 * constructor stamps creation and modification with the current time and the authenticated user,
 * then registers validation constraints. The protected parameterless constructor only asserts that
 * the process is not running in the production environment. Each Set method clears its collection,
 * then adds every item, skipping ones already present. ValidateForCheckin trims the name and then
 * runs the base validation. The registered constraints reject an invalid name, a name another
 * service level already uses, and a deleted entity.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Index=NHibernate.Search.Attributes.Index;

namespace Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement {
	[Indexed]
	[Component]
	public class ServiceLevel : EntityBase, INamedEntity, IPersistenceAwareEntity, IUseDeletionFilter {
		private string _description;

		private string _name;

		private readonly ServiceLevelRepository _serviceLevelRepository = IoC.Container.Resolve<ServiceLevelRepository>();

		/// <summary>
		/// New service levels escalate by incrementing priority until this is changed.
		/// </summary>
		private TypeOfEscalation _typeOfEscalation = TypeOfEscalation.IncrementPriority;

		private ISet<PriorityEscalationTime> _priorityEscalationTimes = new HashSet<PriorityEscalationTime>();

		private ISet<WorkingHour> _workingHours = new HashSet<WorkingHour>();
		
		private ISet<BlockedDate> _blockedDates = new HashSet<BlockedDate>();

		public ServiceLevel(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory){
			CreatedOn = dateTimeProvider.CurrentTime;
			ModifiedOn = dateTimeProvider.CurrentTime;
			CreatedBy = identityContext.AuthenticatedUser;
			ModifiedBy = identityContext.AuthenticatedUser;

			// Constraints are registered only here. An instance made through the protected
			// constructor has none until Initialize is called.
			Initialize();
		}

		protected ServiceLevel(){
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

		#region Indexed fields

		/// <summary>
		/// The ID is indexed untokenized, so it is searched as one exact term.
		/// </summary>
		[DocumentId]
		[
			Field(Index.UnTokenized)
		]
		public override long ID {
			get { return base.ID; }
			protected set { base.ID = value; }
		}

		public virtual User CreatedBy { get; set; }

		public virtual User ModifiedBy { get; set; }

		public virtual DateTime CreatedOn { get; set; }

		public virtual DateTime ModifiedOn { get; set; }

		#endregion

		#region INamedEntity Members

		/// <summary>
		/// Name and Description are tokenized, so full-text search matches their individual words.
		/// </summary>
		[Field(Index.Tokenized)]
		public string Name {
			get { return _name; }
			// The setter trims, so "  Gold " is stored as "Gold"; null stays null.
			set { _name = value != null ? value.Trim() : null; }
		}

		#endregion

		[Field(Index.Tokenized)]
		public string Description {
			get { return _description; }
			set { _description = value != null ? value.Trim() : null; }
		}

		public virtual ISet<WorkingHour> WorkingHours{
			get { return _workingHours; }
			protected set { _workingHours = value; }
		}
		public virtual ISet<BlockedDate> BlockedDates{
			get { return _blockedDates; }
			protected set { _blockedDates = value; }
		}

		#region IUseDeletionFilter Members

		public bool Deleted { get; set; }

		#endregion


		public TypeOfEscalation TypeOfEscalation{
			get { return _typeOfEscalation; }
			set { _typeOfEscalation = value; }
		}

		public virtual ISet<PriorityEscalationTime> PriorityEscalationTimes {
			get { return _priorityEscalationTimes; }
			protected set { _priorityEscalationTimes = value; }
		}

		public void AddPriorityEscalationTime(PriorityEscalationTime priorityEscalationTime) {
			// Whether an item is a duplicate depends on the element type's equality. An equal
			// escalation time already in the set is not added again.
			if (!_priorityEscalationTimes.Contains(priorityEscalationTime)) {
				_priorityEscalationTimes.Add(priorityEscalationTime);
			}
		}

		/// <summary>
		/// Replaces the whole collection. A null argument throws only after the clear has already
		/// emptied the set.
		/// </summary>
		public void SetPriorityEscalationTimes(IEnumerable priorityEscalationTimes) {
			ClearPriorityEscalationTimes();
			foreach (PriorityEscalationTime priorityEscalationTime in priorityEscalationTimes) {
				AddPriorityEscalationTime(priorityEscalationTime);
			}
		}

		public void ClearPriorityEscalationTimes() {
			_priorityEscalationTimes.Clear();
		}

		public void AddWorkingHour(WorkingHour workingHour){
			if(!_workingHours.Contains(workingHour)){
				_workingHours.Add(workingHour);
			}
		}

		public void SetWorkingHours(IEnumerable workingHours){
			ClearWorkingHours();
			foreach (WorkingHour workingHour in workingHours){
				AddWorkingHour(workingHour);
			}
		}

		//blocked dates
		public void AddBlockedDate(BlockedDate blockedDate){
			if (!_blockedDates.Contains(blockedDate)) {
				_blockedDates.Add(blockedDate);
			}
		}

		public void SetBlockedDates(IEnumerable blockedDates){
			ClearBlockedDates();
			foreach (BlockedDate blockedDate in blockedDates){
				AddBlockedDate(blockedDate);
			}
		}
		public void ClearBlockedDates(){
			_blockedDates.Clear();
		}

		/// <summary>
		/// This method is private, unlike the other two Clear methods. Callers reset working hours
		/// through SetWorkingHours.
		/// </summary>
		private void ClearWorkingHours() {
			_workingHours.Clear();
		}

		#region IInitializable & LazyInit

		public void Initialize() {
			InitializeEntityConstraints();
		}

		#endregion

		#region IPersistenceAwareEntity Members

		public void PostFlush() {}

		public void AboutToBePersisted() {}

		#endregion

		public override ValidationResult ValidateForCheckin()
		{
			// The Name setter already trims, so this repeats the trim just before the base
			// validation evaluates the constraints.
			Name = Name != null ? Name.Trim() : null;
			return base.ValidateForCheckin();
		}

		public void ProcessUniqueElements(){}

		private void InitializeEntityConstraints() {
			// Name is read through a delegate, so the check sees its value at validation time, not
			// at registration.
			EntityConstraints.Add(new PropertyNameMustBeValid(delegate { return Name; }));

			var namedRepository = IoC.Container.Resolve<INamedEntityRepository<ServiceLevel>>();
			// The uniqueness check compares this instance against other service levels through the
			// named-entity repository resolved once here.
			EntityConstraints.Add(new UniqueNameConstraint<ServiceLevel>(this, namedRepository));

			EntityConstraints.Add(new EntityConstraint(delegate {
				// A service level flagged as deleted fails validation with the
				// CannotSaveOrDeleteDeletedEntity label.
				return Deleted ? new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity) : ConstraintViolation.NotViolated;
			}));
		}
	}
}
