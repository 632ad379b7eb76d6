namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Summary description for INamedEntityRepository.
	/// </summary>
	public interface INamedEntityRepository	: IObjectCollectionRepository
	{

		#region Accessor Methods

		/// <summary>
		/// Returns a list rather than one entity, so names need not be unique.
		/// </summary>
		System.Collections.IList FindByName(string name);

		#endregion
	}
}
