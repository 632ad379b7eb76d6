/*
 * Maps authentication outcomes to user-facing labels: an invalid-credentials result gets a shared,
 * GUID-tagged label, and every other outcome gets a generic failure message.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk.Authorization
{
	public class AuthenticationLabels : LanguageLabelsContainer
	{
		public static readonly ILabel InvalidUsernameOrPassword
			= Label("Invalid username or password!").WithGuid("{2E47A3E0-78EE-43AA-A840-BE06052B426A}");
		/// <summary>
		/// Only InvalidUsernameOrPassword maps to the shared static label. Any other value,
		/// SuccessfullyAuthenticated and LicenseExhausted included, gets a fresh UniqueLabel that
		/// mentions a named license.
		/// </summary>
		public static ILabel GetLabel(AuthenticationResult authenticationResult)
		{
			switch (authenticationResult)
			{
				case AuthenticationResult.InvalidUsernameOrPassword:
					return InvalidUsernameOrPassword;
				default:
					return new UniqueLabel("Authentication has failed. This user may not have a named license.");
			}
		}

		/// <summary>
		/// The result argument is never read, so every value yields the same new generic failure
		/// label.
		/// </summary>
		public static ILabel GetLabel(AuthenticationWithExistingTokenResult authenticationResult)
		{
			return new UniqueLabel("Authentication has failed.");
		}
	}
}
