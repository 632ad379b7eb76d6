namespace Renridor.ServiceDesk.Infrastructure.Domain
{
    /// <summary>
    /// Summary description for IIdentifiable.
    /// </summary>
    public interface IIdentifiable
    {

        #region Accessor Methods

        /// <summary>
        /// Identifier shared by repositories, which look entities up through GetByID with it.
        /// </summary>
        long ID { get; }

        #endregion
    }
}
