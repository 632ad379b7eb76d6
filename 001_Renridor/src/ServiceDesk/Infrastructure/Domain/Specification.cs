/*
 * Defines an abstract test on a value of T with a built-in way to negate it, plus an e-mail check
 * built on that base.
 */
namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    public abstract class Specification<T>
    {
        public abstract bool IsSatisfiedBy(T value);

        /// <summary>
        /// Each read returns a new wrapper around this instance that negates IsSatisfiedBy, so
        /// spec.Inverted.IsSatisfiedBy(x) equals !spec.IsSatisfiedBy(x).
        /// </summary>
        public virtual Specification<T> Inverted
        {
            get { return new SpecifiationInverter<T>(this); }
        }

        #region Nested type: SpecifiationInverter

        private class SpecifiationInverter<U> : Specification<U>
        {
            private readonly Specification<U> _specificationToInvert;

            public SpecifiationInverter(Specification<U> specificationToInvert)
            {
                _specificationToInvert = specificationToInvert;
            }

            public override bool IsSatisfiedBy(U value)
            {
                return !_specificationToInvert.IsSatisfiedBy(value);
            }
        }

        #endregion
    }
    
    public class ValidEmailSpecification : Specification<string>
    {
        private bool _canBeNull;

        public ValidEmailSpecification(bool canBeNull)
        {
            _canBeNull = canBeNull;
        }
        public override bool IsSatisfiedBy(string value)
        {
            // Null or empty fails only when nulls are not allowed; otherwise only the first '@' is
            // checked, and it must exist and be neither first nor last: "a@b" passes (index 1,
            // length 3), "@b" and "a@" fail, and null passes when canBeNull is true.
            if(  (!_canBeNull && string.IsNullOrEmpty(value))
                || (!string.IsNullOrEmpty(value) && (value.IndexOf("@") == -1 || value.IndexOf("@") == 0 || value.IndexOf("@") == value.Length -1) )  )
                return false;
            return true;
        }
    }
}
