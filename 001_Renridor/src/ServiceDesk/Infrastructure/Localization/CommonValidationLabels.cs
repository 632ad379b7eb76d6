/*
 * Declares validation and error messages shared across the service desk as static read-only ILabel
 * fields, each built from its English text by the inherited Label call and tagged with a fixed
 * GUID by WithGuid. Callers read the fields directly, and the class holds no other state.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Infrastructure.Localization
{
	public class CommonValidationLabels : LanguageLabelsContainer
	{
        /// <summary>
        /// Text for an expired trial: it tells the user that incidents cannot be resolved and
        /// points them to buying a non-trial version.
        /// </summary>
        public static readonly ILabel YourTrialVersionHasExpired = Label("Your trial version has expired! You can not resolve incidents. Go to www.licensing-store.example and buy non trial version.")
																	.WithGuid("{647481B2-8CC5-4504-AD13-217AAF41368E}");

        public static readonly ILabel OnlyNamedUsersCanSaveIncidents = Label("Only users defined as Named Users can resolve incidents. To manage Named Users, go to Administration/Licenses.")
																		.WithGuid("{59770C7F-F008-484C-BAF7-DBB217705B7C}");

        public static readonly ILabel OnlyNamedUsersCanSaveWorkOrders = Label("Only named users can create, save and delete work orders.")
																		.WithGuid("{85899C8F-CBA8-42F7-8BC4-5912199FB389}");

		/// <summary>
		/// One placeholder, {0}, which by the wording takes the name of the property that was left
		/// empty.
		/// </summary>
		public static readonly ILabel PropertyMustBeSpecified = Label("{0} must be specified.")
																.WithGuid("{C92B8DC3-8048-42F6-96EC-144419A51B4F}");

		/// <summary>
		/// Two placeholders in fixed order, {0} for the property name and {1} for the maximum
		/// number of characters, so a caller must supply both.
		/// </summary>
		public static readonly ILabel PropertyMustNotExceed = Label("{0} must not exceed {1} characters.")
															  .WithGuid("{3D8BC9C4-94A3-455B-B682-54A1F280C760}");

		public static readonly ILabel NoIncidentTemplateSpecified = Label("Incident template was not specified.")
															  .WithGuid("{ABCBC9C4-94A3-455B-B682-54A1F280C760}");
        
        public static readonly ILabel PropertyMustNotContainIllegalCharacters = Label("{0} must not contain illegal characters.")
																				.WithGuid("{F6A26011-CB22-4A97-84C2-302D7B352B73}");

		/// <summary>
		/// Has no placeholder; EMailIsNotValidForField below is the form to use when the message
		/// must name the field holding the address.
		/// </summary>
		public static readonly ILabel EMailIsNotValid = Label("You have entered invalid email address.")
														.WithGuid("{B48222D8-D477-46D8-BA2F-51CABD3224C1}");

		public static readonly ILabel EMailIsNotValidForField = Label("You have entered invalid email address for {0}.")
		                                                .WithGuid("{955850E7-9C13-44B7-8116-F40FBBED75C7}");

		public static readonly ILabel InvalidCountryRegion = Label("You Have specified incorrect country/region")
		                                                .WithGuid("{619392BA-BEAA-4CAB-ACD3-4C751D8A7468}");

		public static readonly ILabel InvalidLanguage = Label("You Have specified incorrect language")
														.WithGuid("{980855C1-BA00-473C-9FB4-0A1710A85E9C}");

		public static readonly ILabel CannotSaveOrDeleteDeletedEntity = Label("You cannot save or delete already deleted entity.")
																		.WithGuid("{E104B5C6-AF13-435D-AAB8-BF3374259478}");

		/// <summary>
		/// InvalidTokenGuid and InvalidTokenID have no placeholders and differ in what failed: the
		/// GUID itself, or its match to a saved user.
		/// </summary>
		public static readonly ILabel InvalidTokenGuid = Label("Invalid token GUID.")
		                                                .WithGuid("{5BE911A6-ACBE-4710-A692-627A23166BA5}");

		public static readonly ILabel InvalidTokenID = Label("Token ID does not match the user. User needs to be saved before you can generate a token for it.")
		                                                .WithGuid("{5C3D6366-54C3-4928-BBA7-F111C2B5CB7B}");

		/// <summary>
		/// {0} names the value that collides with an existing one.
		/// </summary>
		public static readonly ILabel PropertyAlreadyExist = Label("{0} already exists, specify different")
																.WithGuid("{26EB1867-228A-4DD6-97B6-1999BFAC844D}");

		/// <summary>
		/// {0} is the date text that failed conversion, and it is shown inside single quotes.
		/// </summary>
		public static readonly ILabel DateIsNotValid = Label("Date '{0}' is not valid, unable to convert")
																.WithGuid("{AD9C4EBA-445B-4080-981D-D9EB2716EE39}");

		public static readonly ILabel LicenseIsInvalid = Label("Invalid license supplied. Error while parsing license.")
																.WithGuid("{69F0A246-3319-4c6f-9873-EA67F5C8ACD6}");

	    /// <summary>
	    /// By its wording, shown when more named users have been added than the license allows.
	    /// </summary>
	    public static readonly ILabel LicenseNamedUsersCountIsInvalid = Label("Too many named users have been added.")
	                                                                    .WithGuid("{A1F0A246-3319-4c6f-9873-A267F5C8ACD6}");

        public static readonly ILabel LicenseDuplicateKeys = Label("Keys with duplicate key ID were found. License key can be added only once.")
                                                                .WithGuid("{A1B1A246-3319-4c6f-9873-A267F5C8ACD6}");

		/// <summary>
		/// {0} carries the filters from the query that were not accepted.
		/// </summary>
		public static readonly ILabel InvalidFilters = Label("Invalid filters supplied in query: {0}.")
														.WithGuid("{E8175A2B-0FF6-4490-91BA-CE5BDCA8A24C}");

		public static readonly ILabel LoginCannotGetWhenNotLoggedIn = Label("You are not logged in, nothing to acquire.")
															             .WithGuid("{13EF8AE8-A29A-4FC0-A092-1BF46F8F4D41}");

		/// <summary>
		/// No placeholder; the text suggests checking the characters in numbers as a likely cause
		/// of the parse failure.
		/// </summary>
		public static readonly ILabel UnableToParseJSon = Label("Unable to parse sent JSON, maybe you sent invalid JSON or used invalid characters (check characters in numbers).")
																				.WithGuid("{3B636433-6462-45ce-8BEC-505E2B95A052}");
	}
}
