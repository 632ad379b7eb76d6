namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Summary description for IValidatable.
    /// </summary>
    public interface IValidatable
    {

        #region Mutator Methods

        /// <summary>
        /// Checks the entity before it is checked in and reports the outcome in a ValidationResult
        /// rather than by throwing.
        /// </summary>
        ValidationResult ValidateForCheckin();

        #endregion
    }
}
