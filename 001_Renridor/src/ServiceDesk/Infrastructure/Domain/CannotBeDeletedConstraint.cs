/*
 * Constraint that returns the violation supplied at construction when the wrapped entity is marked
 * deleted, and ConstraintViolation.NotViolated otherwise.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public class CannotBeDeletedConstraint : IEntityConstraint
    {
        private readonly IEntity _entity;
        private readonly ConstraintViolation _constraintViolationToReturn;

        public CannotBeDeletedConstraint(IEntity entity, ConstraintViolation constraintViolationToReturn)
        {
            _entity = entity;
            _constraintViolationToReturn = constraintViolationToReturn;
        }

        /// <summary>
        /// IsDeleted is read on every call, so the result follows the entity's current state, not
        /// its state at construction.
        /// </summary>
        public ConstraintViolation GetViolation()
        {
            if (_entity.IsDeleted)
            {
                return _constraintViolationToReturn;
            }

            return ConstraintViolation.NotViolated;
        }

        public string HumanReadableDescription
        {
            get { return "Entity cannot be deleted"; }
        }
    }
}
