/*
 * Entity constraints that each return a ConstraintViolation, or ConstraintViolation.NotViolated
 * when their rule holds. Each reads the value through a delegate or repository only when
 * GetViolation is called, so the result reflects the entity's state at check time, not when the
 * constraint was built. PropertyConstraint pairs a value with a Specification, while the other
 * constraints carry their own rule. LiteralLabel supplies fixed label text for violations.
 * EntityBase.ValidateForCheckin compares each result with NotViolated by reference, so a
 * constraint that finds nothing wrong must return that exact instance.
 */
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// A constraint whose check is the delegate given.
    /// </summary>
    public class EntityConstraint : IEntityConstraint
    {
        public delegate ConstraintViolation ConstraintCheckingDelegate();

        private readonly ConstraintCheckingDelegate _check;

        public EntityConstraint(ConstraintCheckingDelegate check)
        {
            _check = check;
        }

        public ConstraintViolation GetViolation()
        {
            // The delegate alone decides the result. When there is no violation it must return
            // ConstraintViolation.NotViolated itself, because ValidateForCheckin collects any
            // other value as an error, even a violation with no label.
            return _check();
        }

        public string HumanReadableDescription
        {
            get { return "Entity constraint"; }
        }
    }

    /// <summary>
    /// The property's value must satisfy the specification, else the given violation is reported.
    /// </summary>
    public class PropertyConstraint<T> : IEntityConstraint
    {
        public delegate T PropertyReturningDelegate();

        private readonly PropertyReturningDelegate _property;
        private readonly Specification<T> _specification;
        private readonly ConstraintViolation _violation;

        public PropertyConstraint(PropertyReturningDelegate property, Specification<T> specification, ConstraintViolation violation)
        {
            _property = property;
            _specification = specification;
            _violation = violation;
        }

        public ConstraintViolation GetViolation()
        {
            // The same _violation instance is returned on every failure, so its format arguments
            // are fixed when the constraint is built, not when it is checked.
            return _specification.IsSatisfiedBy(_property()) ? ConstraintViolation.NotViolated : _violation;
        }

        public string HumanReadableDescription
        {
            get { return "Property constraint"; }
        }
    }

    /// <summary>
    /// Satisfied by null and by strings of at most the given length.
    /// </summary>
    public class MaxStringLengthSpecification : Specification<string>
    {
        private readonly long _maxLength;

        public MaxStringLengthSpecification(long maxLength)
        {
            _maxLength = maxLength;
        }

        public override bool IsSatisfiedBy(string value)
        {
            // Null passes, so pair this with PropertyNotEmptyConstraint to require a value. Length
            // is measured untrimmed: with a maximum of 3, "abc" passes and "abcd" fails.
            return value == null || value.Length <= _maxLength;
        }
    }

    /// <summary>
    /// The property must hold a value: not null, and for text not empty after trimming.
    /// </summary>
    public class PropertyNotEmptyConstraint : IEntityConstraint
    {
        public delegate object PropertyReturningDelegate();

        private readonly PropertyReturningDelegate _property;
        private readonly ConstraintViolation _violation;

        public PropertyNotEmptyConstraint(PropertyReturningDelegate property, ConstraintViolation violation)
        {
            _property = property;
            _violation = violation;
        }

        public ConstraintViolation GetViolation()
        {
            object value = _property();
            // Only strings are trimmed, so "  " counts as empty. Values of other types, such as 0
            // or false, count as given.
            if (value == null || (value is string && ((string) value).Trim() == string.Empty))
                return _violation;
            return ConstraintViolation.NotViolated;
        }

        public string HumanReadableDescription
        {
            get { return "Property must not be empty"; }
        }
    }

    /// <summary>
    /// The PropertyNameMustBeValid rule for any text property: it must be given, and its trimmed
    /// text must not exceed the maximum length.
    /// </summary>
    public class PropertyMustBeValidString : IEntityConstraint
    {
        public delegate string PropertyReturningDelegate();

        private readonly PropertyReturningDelegate _property;
        private readonly string _propertyName;
        private readonly long _maxLength;

        public PropertyMustBeValidString(PropertyReturningDelegate property, string propertyName, long maxLength)
        {
            _property = property;
            _propertyName = propertyName;
            _maxLength = maxLength;
        }

        public ConstraintViolation GetViolation()
        {
            // Null and whitespace-only text both become empty, and the length check uses the
            // trimmed text. With a maximum of 3, " abc " passes.
            string value = _property() != null ? _property().Trim() : string.Empty;

            if (value == string.Empty)
                return new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, _propertyName);
            if (value.Length > _maxLength)
                return new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, _propertyName, _maxLength);

            return ConstraintViolation.NotViolated;
        }

        public string HumanReadableDescription
        {
            get { return _propertyName + " must be valid"; }
        }
    }

    /// <summary>
    /// No other stored entity of the type may have the entity's name.
    /// </summary>
    public class UniqueNameConstraint<T> : IEntityConstraint where T : INamedEntity
    {
        private readonly T _entity;
        private readonly INamedEntityRepository<T> _repository;

        public UniqueNameConstraint(T entity, INamedEntityRepository<T> repository)
        {
            _entity = entity;
            _repository = repository;
        }

        public ConstraintViolation GetViolation()
        {
            foreach (T other in _repository.FindByName(_entity.Name))
            {
                // A match with the same ID is the entity itself, so checking in an already stored
                // entity again passes. A new entity has ID 0, so it conflicts with any stored
                // entity of that name whose ID is not 0.
                if (other.ID != _entity.ID)
                    return new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Name");
            }
            return ConstraintViolation.NotViolated;
        }

        public string HumanReadableDescription
        {
            get { return "Name must be unique"; }
        }
    }

    /// <summary>
    /// A label with fixed text, not translated.
    /// </summary>
    public class LiteralLabel : ILabel
    {
        private readonly string _text;

        public LiteralLabel(string text)
        {
            _text = text;
        }

        public override string ToString()
        {
            // ConstraintViolation.ToString passes this text to string.Format, so any braces in it
            // are read as format placeholders.
            return _text;
        }
    }
}
