/*
 * Validates a name read on demand through a delegate: a missing or blank name, or one longer than
 * the maximum length, yields a violation; otherwise none.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    using Renridor.ServiceDesk.Infrastructure.Localization;

    public class PropertyNameMustBeValid : IEntityConstraint
    {
        private readonly PropertyReturningDelegate _propertyReturningDelegate;

        private uint _maxLength = 255;

        public PropertyNameMustBeValid(PropertyReturningDelegate propertyReturningDelegate)
        {
            _propertyReturningDelegate = propertyReturningDelegate;
        }

        public delegate string PropertyReturningDelegate();

        public string HumanReadableDescription
        {
            get { return "ERROR; You shouldn't see this"; }
        }

        public ConstraintViolation GetViolation()
        {
            // A null result counts as empty, and trimming makes whitespace-only input fail as
            // unspecified.
            string name = _propertyReturningDelegate() != null ? _propertyReturningDelegate().Trim() : string.Empty;

            if (name == string.Empty)
            {
                return new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "Name");
            }
            else
                if (name.Length > _maxLength)
                {
                    // The length is checked after trimming, so 255 characters pass and 256 fail.
                    return new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Name", _maxLength);
                }

            return ConstraintViolation.NotViolated;
        }
    }
}
