namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Summary description for IHideable.
    /// </summary>
    public interface IHideable
    {

        #region Mutator Methods

        /// <summary>
        /// Marks the object hidden; the interface does not say how hiding is undone.
        /// </summary>
        void Hide();

        #endregion
    }
}
