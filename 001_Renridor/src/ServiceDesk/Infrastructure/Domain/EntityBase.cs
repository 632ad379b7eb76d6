using System.Collections.Generic;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Base of the persisted entities: an ID given by the data store, the constraints checked
    /// before check-in, and the flags of IEntity. IsDeleted is set by the data repository when it
    /// deletes the entity; it is not the Deleted flag of IUseDeletionFilter entities.
    /// </summary>
    public abstract class EntityBase : IEntity, IValidatable, IInstrumentableEntity
    {
        private long _id;
        private bool _isDeleted;
        private readonly IList<IEntityConstraint> _entityConstraints = new List<IEntityConstraint>();

        protected EntityBase()
        {
        }

        public virtual long ID
        {
            get { return _id; }
            protected set { _id = value; }
        }

        public virtual bool IsDeleted
        {
            get { return _isDeleted; }
        }

        /// <summary>
        /// An entity is new until the data store gives it an ID.
        /// </summary>
        public virtual bool IsNew
        {
            get { return ID == 0; }
        }

        public virtual bool IsEditable
        {
            get { return !IsDeleted; }
        }

        protected IList<IEntityConstraint> EntityConstraints
        {
            get { return _entityConstraints; }
        }

        /// <summary>
        /// Checks every constraint and collects each violation in the order the constraints were
        /// added.
        /// </summary>
        public virtual ValidationResult ValidateForCheckin()
        {
            ValidationResult result = new ValidationResult();
            foreach (IEntityConstraint entityConstraint in EntityConstraints)
            {
                ConstraintViolation violation = entityConstraint.GetViolation();
                if (violation != ConstraintViolation.NotViolated)
                {
                    result.Errors.Add(violation);
                }
            }
            return result;
        }

        void IInstrumentableEntity.SetID(long id)
        {
            ID = id;
        }

        void IInstrumentableEntity.MarkDeleted()
        {
            _isDeleted = true;
        }

        IList<IEntityConstraint> IInstrumentableEntity.GetConstraints()
        {
            return EntityConstraints;
        }
    }
}
