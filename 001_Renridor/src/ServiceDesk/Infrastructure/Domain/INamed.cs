namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Summary description for INamed.
	/// </summary>
	public interface INamed
	{

		#region Accessor Methods

		/// <summary>
		/// Display name, which INamedEntityRepository.FindByName matches against.
		/// </summary>
		string Name { get; }

		#endregion
	}
}
