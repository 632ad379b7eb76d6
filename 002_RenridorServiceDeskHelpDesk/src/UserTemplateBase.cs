/*
 * Abstract base for user-data templates. At construction it stamps creation and modification times
 * and users, and it registers an entity constraint that reports a violation when any business unit
 * or category in Data is marked deleted. String properties are trimmed on assignment. ID and
 * UserName are indexed untokenized, Name is tokenized, and Data's fields are embedded in the
 * index.
 */
using System;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Environment;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Localization;
using NHibernate.Search.Attributes;

namespace Renridor.ServiceDesk.HelpDesk
{
	[Component]
	public abstract class UserTemplateBase : EntityBase, INamedEntity, IUseDeletionFilter
	{
		protected IEntityFactory _entityFactory;

		/// <summary>
		/// Fills the audit fields from the time provider and the authenticated user and keeps the
		/// entity factory for derived classes. Constraint registration runs last.
		/// </summary>
		internal UserTemplateBase(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, IEntityFactory entityFactory)
		{
			CreatedOn = dateTimeProvider.CurrentTime;
			ModifiedOn = dateTimeProvider.CurrentTime;
			CreatedBy = identityContext.AuthenticatedUser;
			ModifiedBy = identityContext.AuthenticatedUser;
			_entityFactory = entityFactory;
			InitializeEntityConstraints();
		}

		/// <summary>
		/// Asserts a non-production environment and sets no audit fields or constraints.
		/// </summary>
		protected UserTemplateBase()
		{
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

		public virtual User CreatedBy { get; set; }
		public virtual User ModifiedBy { get; set; }
		public virtual DateTime CreatedOn { get; set; }
		public virtual DateTime ModifiedOn { get; set; }

		[DocumentId]
		[Field(Index.UnTokenized)]
		public override long ID
		{
			get
			{
				return base.ID;
			}
			protected set
			{
				base.ID = value;
			}
		}

		private UserData _data = new UserData();
		[IndexedEmbedded]
		public virtual UserData Data
		{
			get { return _data; }
			set { _data = value; }
		}


		private string _customPrintHeader;
		public virtual string CustomPrintHeader
		{
			get { return _customPrintHeader; }
			// Trims on assignment and keeps null as null, so "  Header " is stored as "Header".
			// The other string setters below follow the same rule.
			set { _customPrintHeader = value != null ? value.Trim() : null; }
		}

		private string _customPrintFooter;
		public virtual string CustomPrintFooter
		{
			get { return _customPrintFooter; }
			set { _customPrintFooter = value != null ? value.Trim() : null; }
		}

		private string _userName;
		[Field(Index.UnTokenized)]
		public virtual string UserName
		{
			get { return _userName; }
			set { _userName = value != null ? value.Trim() : null; }
		}

		private string _password;
		public virtual string Password
		{
			get { return _password; }
			set { _password = value != null ? value.Trim() : null; }
		}

		private string _name;
		[Field(Index.Tokenized)]
		public string Name
		{
			get { return _name; }
			set { _name = value != null ? value.Trim() : null; }
		}

		public bool Deleted { get; set; }

		public void ProcessUniqueElements() { }

		/// <summary>
		/// Checks only each child's Deleted flag, business units first and then categories, and
		/// returns true at the first hit.
		/// </summary>
		public bool IsAnyChildDeletedOrInacitve()
		{
			foreach (BusinessUnit bu in Data.BusinessUnits)
				if (bu.Deleted)
					return true;

			foreach (Category category in Data.Categories)
				if (category.Deleted)
					return true;

			return false;
		}

		
		/// <summary>
		/// Runs from the base constructor, so an override executes before the derived constructor
		/// body. An override that skips this base call drops the deleted-child check.
		/// </summary>
		protected virtual void InitializeEntityConstraints()
		{
			EntityConstraints.Add(new EntityConstraint(CheckEntityConstraints));
		}

		/// <summary>
		/// Reports ChildEntitiesWereDeleted when any child is deleted, and NotViolated otherwise.
		/// </summary>
		private ConstraintViolation CheckEntityConstraints()
		{
			if( IsAnyChildDeletedOrInacitve() )
				return new ConstraintViolation(IncidentValidationLabels.ChildEntitiesWereDeleted);
			
			return ConstraintViolation.NotViolated;
		}
	}
}
