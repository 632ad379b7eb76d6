/*
 * Represents a user that always reports itself as a system user and never as anonymous, and that
 * counts as an administrator only when its ID is 2.
 */
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.HelpDesk
{

    [Component(Name = "Identity.SystemUser")]
	internal class SystemUser : User
	{
		/// <summary>
		/// The parameterless path runs the execution-policy check, which the injected constructor
		/// below does not.
		/// </summary>
		protected SystemUser()
		{
			ExecutionPolicy.AssertNotRunningInProductionEnvironment();
		}

		internal SystemUser(IDateTimeProvider dateTimeProvider, IdentityContext identityContext, UserRepository userRepository): base( dateTimeProvider, identityContext, userRepository )
		{
			
		}

		public override bool IsSystemUser { get { return true; } }

		public override bool IsAnonymousUser { get { return false; } }

		/// <summary>
		/// The administrator flag follows the ID alone, so a system user with ID 5 is not an
		/// administrator.
		/// </summary>
		public override bool IsAdministratorUser { get { return ( ID == 2 ); } }
	}
}
