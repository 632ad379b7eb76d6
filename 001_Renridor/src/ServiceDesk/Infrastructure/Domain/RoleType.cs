namespace Renridor.ServiceDesk.Infrastructure.Domain
{
	/// <summary>
	/// Summary description for Role.
	/// </summary>
    public enum RoleType 
	{
		/// <summary>
		/// Explicit values keep stored role codes stable; do not renumber them.
		/// </summary>
		Contact = 0,
		SupportRepresentative = 1,
		Administrator = 2
	}
}
