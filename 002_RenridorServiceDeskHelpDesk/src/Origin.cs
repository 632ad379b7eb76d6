/*
 * An origin is a named entity that is full-text indexed on its ID and Name and carries a Deleted
 * flag for soft deletion. Initialize registers its validation rules: the name must be present, at
 * most 255 characters, and unique among origins, and an origin flagged Deleted cannot be saved or
 * deleted. The uniqueness rule resolves OriginRepository from the container and scans every
 * origin, so validation depends on the container being set up.
 */
using System;
using NHibernate.Search.Attributes;
using Renridor.ServiceDesk.HelpDesk.Search;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
namespace Renridor.ServiceDesk.HelpDesk
{
	/// <summary>
	/// Named origin entity that supports flagging as deleted.
	/// </summary>
	[Component]
	[Indexed]
	public class Origin : EntityBase, INamedEntity, IUseDeletionFilter, IInitializable
	{
		#region Fields
		private string _name;
		#endregion

        #region Properties

        #region ID
        /// <summary>
        /// To be used as a ID for entity
        /// </summary>
		[DocumentId]
		[Field(NHibernate.Search.Attributes.Index.UnTokenized)]
        public override long ID
        {
            // The ID is overridden only to attach the search attributes. UnTokenized indexes it as
            // one whole term, so a search must match the full ID.
            get { return base.ID; }
            protected set { base.ID = value; }
        }
        #endregion

        #region Name
        /// <summary>
        /// To be used as a logical name for Origin.
        /// </summary>
		[Field(NHibernate.Search.Attributes.Index.Tokenized)]
        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        #endregion

		#region Deleted
		/// <summary>
		/// This field indicates if origin is flagged as deleted.
		/// </summary>
		public bool Deleted
		{
			// This flag is separate from IsDeleted, which is used in OriginMustBeUnique. The last
			// constraint reads this one.
			get;
			set;
		}
		#endregion
		#endregion
		#region Methods

		#region ProcessUniqueElements()
		public void ProcessUniqueElements()
		{
			// nothing here
		}
		#endregion
		#region Initialize()
		/// <summary>
		/// The rules exist only after this call, so an Origin that is validated without being
		/// initialized is not checked against them.
		/// </summary>
		public void Initialize()
		{
			InitializeEntityConstraints();
		}
		#endregion

        #region InitializeEntityConstraints()
        private void InitializeEntityConstraints()
        {
            EntityConstraints.Add(new PropertyNotEmptyConstraint(() => Name, new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "Origin name")));
            EntityConstraints.Add(new PropertyConstraint<string>(() => Name, new MaxStringLengthSpecification(255L), new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Origin name", 255u)));

            //list of special constraints (need some special context - resolving repositories, services, etc. )
            EntityConstraints.Add(new EntityConstraint(OriginMustBeUnique));
            // Any attempt to save or delete an origin whose Deleted flag is true is rejected.
            EntityConstraints.Add(new EntityConstraint(() => !Deleted ? ConstraintViolation.NotViolated : new ConstraintViolation(CommonValidationLabels.CannotSaveOrDeleteDeletedEntity)));
        }
        #endregion

        #region OriginMustBeUnique()

        private ConstraintViolation OriginMustBeUnique()
        {
            // When IsDeleted is true, the uniqueness check passes without querying the repository.
            if (IsDeleted) return ConstraintViolation.NotViolated;
            OriginRepository repository = IoC.Container.Resolve<OriginRepository>();
            // Every origin returned by GetAll is compared. String == is ordinal, so "Email" and
            // "email" count as different names.
            foreach (Origin entity in repository.GetAll())
            {
				// The ID check excludes the entity itself, so saving an existing origin with its
				// own name again does not report a duplicate.
				if (entity.Name == this.Name && entity.ID != this.ID)
                    return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Origin name");
            }
            return ConstraintViolation.NotViolated;
        }
        #endregion


		#endregion
	}
}
