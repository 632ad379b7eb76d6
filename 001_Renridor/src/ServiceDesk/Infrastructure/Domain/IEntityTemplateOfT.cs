namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Summary description for IEntityTemplate.
	/// </summary>
	public interface IEntityTemplate<TTemplatedEntity> : IEntityTemplate where TTemplatedEntity : IEntity 
	{
		/// <summary>
		/// Builds a new entity of the templated type from this template's stored values.
		/// </summary>
		TTemplatedEntity ConstructEntity();
	}
}
