/*
 * Localizable labels naming who receives a user notification, each with its own GUID, plus a
 * lookup from UserToNotify values to those labels.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;

namespace Renridor.ServiceDesk.HelpDesk {
	public class UserNotificationLabels : LanguageLabelsContainer {
		/// <summary>
		/// Each label pairs its default text with a GUID, both set when the type is initialized.
		/// </summary>
		public static ILabel Contact = Label("Contact").WithGuid("{023C56F4-31DD-40BC-9A05-BE2B94F893B5}");
		public static ILabel CurrentUser = Label("Current User").WithGuid("{3760C92D-1937-4037-86C0-B092E10026D6}");
		public static ILabel OldUser = Label("Old User").WithGuid("{4B5618B9-03BB-40E1-A10D-0D511BABEB5C}");
		public static ILabel AllBusinessUnitMembers = Label("All users belonging to assigned Business Unit").WithGuid("{C34015C0-0CC2-49BC-894D-2D9AA470634B}");
		public static ILabel AllOldBusinessUnitMembers = Label("All old users belonging to assigned Business Unit").WithGuid("{8C2B8A8A-997A-4BB3-B94B-095DACCBFD75}");
		public static ILabel AdvancedServiceUsers = Label("Advanced Service User").WithGuid("{41DD9C84-1A6A-489C-9DF2-96B559D5B304}");

		public static ILabel GetLabel(UserToNotify userToNotify) {
			switch (userToNotify) {
				case UserToNotify.Contact:
					return Contact;
				// The assignee values map to the labels whose text says User; for example,
				// CurrentAssignee gives "Current User".
				case UserToNotify.CurrentAssignee:
					return CurrentUser;
				case UserToNotify.OldAssignee:
					return OldUser;
				case UserToNotify.AllBusinessUnitMembers:
					return AllBusinessUnitMembers;
				case UserToNotify.AllOldBusinessUnitMembers:
					return AllOldBusinessUnitMembers;
				case UserToNotify.AdvancedServiceUsers:
					return AdvancedServiceUsers;
				// Any value not listed, such as a newly added enum member, gets a new UniqueLabel
				// instead of throwing.
				default:
					return new UniqueLabel("Undefined label");
			}
		}
	}
}
