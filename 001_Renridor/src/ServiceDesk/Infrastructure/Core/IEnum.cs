namespace Renridor.ServiceDesk.Infrastructure.Core
{
    /// <summary>
    /// Base Enum object for all Enum Objects
    /// </summary>
    public interface IEnum
    {
        /// <summary>Gets the ordinal.</summary>
        /// <returns><c>Long</c> value of the Ordinal property</returns>
        long GetOrdinal();

        /// <summary>Gets the name.</summary>
        /// <returns><c>String</c> value of the Name property</returns>
        string GetName();

        /// <summary>Gets the attributes.</summary>
        /// <returns><c>Object[]</c> value of the Attributes property</returns>
        object[] GetAttributes();
    }
}
