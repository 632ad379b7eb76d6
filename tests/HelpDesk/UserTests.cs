/*
 * Checks how regular users and contacts are validated, stored, looked up, soft-deleted and listed,
 * running against a real database through the DatabaseTest base. Each test builds users with
 * NewUser or the base helpers and saves them. Most tests then restart the unit of work before
 * reading back, so the assertions go through the repositories for the stored rows. Validation
 * failures are matched by message text from Errors, built from the localized label strings. List
 * queries are driven by NameValueCollection keys such as id, team, account, category and
 * maxresults.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Emails;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class UserTests : DatabaseTest
    {
        /// <summary>
        /// Resolved from the container on every access instead of being held in a field.
        /// </summary>
        private UserRepository Users
        {
            get { return Container.Resolve<UserRepository>(); }
        }

        private ContactRepository Contacts
        {
            get { return Container.Resolve<ContactRepository>(); }
        }

        /// <summary>
        /// Strips spaces from the unique name, so neither the username nor the email address built
        /// from it contains any. The password is one that validation accepts. The cast assumes the
        /// container returns a RegularUser for User and throws InvalidCastException otherwise.
        /// </summary>
        private RegularUser NewUser(string name)
        {
            User user = Container.Resolve<User>();
            user.Username = Unique(name).Replace(" ", "");
            user.Data.Email = user.Username + "@example.org";
            user.Password = new Password("secret_1");
            return (RegularUser) user;
        }

        [Test]
        public void CreateValidateSaveAndLookUpAUser()
        {
            RegularUser user = NewUser("agent");
            user.Data.FirstName = "Ann";
            Assert.IsTrue(user.ValidateForCheckin().IsValid);
            Save(user);

            // The unit of work is restarted between saving and looking up. Password.Matches is
            // checked against the plain text rather than by comparing stored values.
            UnitOfWork.Restart();
            User stored = Users.GetByUsername(user.Username);
            Assert.AreEqual(user.ID, stored.ID);
            Assert.AreEqual("Ann", stored.Data.FirstName);
            Assert.IsTrue(stored.Password.Matches("secret_1"));
        }

        [Test]
        public void NameEmailFieldLengthsAndUnitsMustBeValid()
        {
            RegularUser user = NewUser("agent");
            // Each of the next four settings breaks one rule, and all four messages must come from
            // a single validation. Contains is used, so further errors do not fail the test. A
            // blank username is reported under the label Name.
            user.Username = " ";
            user.Data.Email = "no address";
            // 256 characters is one past the 255 limit named in the expected message.
            user.Data.FirstName = new string('a', 256);
            // The unit is never saved; setting Deleted on it is enough for the user to be rejected
            // for holding a deleted child.
            BusinessUnit deletedTeam = Container.CreateEntity<BusinessUnit>();
            deletedTeam.Deleted = true;
            user.Data.AddBusinessUnit(deletedTeam);
            string[] errors = Errors(user);

            CollectionAssert.Contains(errors, string.Format(CommonValidationLabels.PropertyMustBeSpecified.ToString(), "Name"));
            CollectionAssert.Contains(errors, CommonValidationLabels.EMailIsNotValid.ToString());
            CollectionAssert.Contains(errors, string.Format(CommonValidationLabels.PropertyMustNotExceed.ToString(), "First name", 255));
            CollectionAssert.Contains(errors, UserValidationLabels.ChildEntitiesWereDeleted.ToString());
        }

        [Test]
        public void UserNameAndEmailMustBeUnique()
        {
            RegularUser first = Save(NewUser("agent"));
            // The clashing email comes from a contact, not a regular user, so the uniqueness check
            // spans both kinds of user.
            ContactUser contact = NewContact(NewUnit(BusinessUnitType.Account, "Account"));
            // The saved user does not clash with its own stored username and email.
            Assert.IsTrue(first.ValidateForCheckin().IsValid);

            RegularUser second = NewUser("agent");
            second.Username = first.Username;
            // Upper-casing the contact's address still trips the email rule, so the comparison
            // ignores case.
            second.Data.Email = contact.Data.Email.ToUpper();
            string[] errors = Errors(second);

            CollectionAssert.Contains(errors, UserValidationLabels.UserMustHaveUniqueUsername.ToString());
            CollectionAssert.Contains(errors, UserValidationLabels.UserMustHaveUniqueEmail.ToString());

            // A mailbox whose sender address equals the user's email is also a clash, reported
            // under its own label.
            EmailAccount mailbox = Container.CreateEntity<EmailAccount>();
            mailbox.Name = Unique("Support mailbox");
            mailbox.SenderEmailAddress = Unique("support").Replace(" ", "") + "@example.org";
            Save(mailbox);
            second.Data.Email = mailbox.SenderEmailAddress;
            CollectionAssert.Contains(Errors(second), UserValidationLabels.EmailAccountMustHaveUniqueEmail.ToString());
        }

        [Test]
        public void PasswordRules()
        {
            RegularUser user = NewUser("agent");
            // Both constructors are checked on a bare password first: a plain word and the integer
            // overload each pass validation.
            Assert.IsTrue(new Password("password").ValidateForCheckin().IsValid);
            Assert.IsTrue(new Password(9).ValidateForCheckin().IsValid);

            // Four characters including a space break two rules at once: the minimum length of 6
            // and the alphanumeric-only rule.
            user.Password = new Password("ab c");
            string[] errors = Errors(user);
            CollectionAssert.Contains(errors, string.Format(PasswordValidationLabels.PasswordNeedsToBeXCharactersLong.ToString(), 6));
            CollectionAssert.Contains(errors, PasswordValidationLabels.PasswordCanContainOnlyAlphanumeric.ToString());

            // 25 characters exceeds the maximum of 24, while exactly 24 passes, so the upper bound
            // is inclusive.
            user.Password = new Password(new string('a', 25));
            CollectionAssert.Contains(Errors(user), string.Format(PasswordValidationLabels.PasswordCantExceedXCharacters.ToString(), 24));
            user.Password = new Password(new string('a', 24));
            Assert.IsTrue(user.ValidateForCheckin().IsValid);
            // Password.Empty is treated as no password at all.
            user.Password = Password.Empty;
            CollectionAssert.Contains(Errors(user), PasswordValidationLabels.PasswordMustBeSpecified.ToString());
        }

        [Test]
        public void SoftDeleteRenamesAndFreesUserNameAndEmail()
        {
            RegularUser user = Save(NewUser("agent"));
            // A whitespace-only email is accepted on save. After soft delete it comes back null
            // instead of being prefixed like a real address.
            RegularUser withoutEmail = NewUser("agent");
            withoutEmail.Data.Email = " ";
            Save(withoutEmail);
            string username = user.Username;
            SoftDelete(user);
            SoftDelete(withoutEmail);

            UnitOfWork.Restart();
            // The old username no longer finds anyone, but GetBaseUserByID still returns the
            // renamed row.
            Assert.IsNull(Users.GetByUsername(username));
            User deleted = Users.GetBaseUserByID(user.ID);
            Assert.AreEqual("[" + user.ID + "]" + username, deleted.Username);
            Assert.AreEqual("[" + user.ID + "]" + username + "@example.org", deleted.Data.Email);
            Assert.IsNull(Users.GetBaseUserByID(withoutEmail.ID).Data.Email);
            // An empty filter lists deleted users; IsSubsetOf allows other deleted users to be
            // present as well.
            CollectionAssert.IsSubsetOf(new[] { user.ID, withoutEmail.ID }, IDs(Users.FindDeletedUsers(new NameValueCollection())));
            // A deleted user can no longer be saved, and its renamed username still counts against
            // uniqueness.
            CollectionAssert.Contains(Errors(deleted), CommonValidationLabels.CannotSaveOrDeleteDeletedEntity.ToString());
            RegularUser clash = NewUser("agent");
            clash.Username = deleted.Username;
            CollectionAssert.Contains(Errors(clash), UserValidationLabels.UserMustHaveUniqueUsername.ToString());

            // The freed original username and email can be taken by a new user without errors.
            RegularUser again = NewUser("agent");
            again.Username = username;
            again.Data.Email = username + "@example.org";
            Assert.IsTrue(again.ValidateForCheckin().IsValid);
        }

        [Test]
        public void LookUpsByEmailGuidTokenAndResetGuid()
        {
            RegularUser user = NewUser("agent");
            // All three GUIDs are set before saving, so each lookup below has a value to match.
            user.Guid = Guid.NewGuid();
            user.AuthenticationToken = Guid.NewGuid();
            user.ResetPasswordGUID = Guid.NewGuid();
            Save(user);
            ContactUser contact = NewContact(NewUnit(BusinessUnitType.Account, "Account"));
            contact.Guid = Guid.NewGuid();
            Save(contact);

            UnitOfWork.Restart();
            Assert.AreEqual(user.ID, Users.GetByEmail(user.Data.Email).ID);
            // The upper-cased address still finds the user.
            Assert.AreEqual(user.ID, Users.GetByEmail(user.Data.Email.ToUpper(), false).ID);
            // The user repository returns null for a contact's email and GUID. Likewise, the
            // contact repository finds no regular user by username.
            Assert.IsNull(Users.GetByEmail(contact.Data.Email, true));
            Assert.AreEqual(user.ID, Users.GetByGuid(user.Guid).ID);
            Assert.IsNull(Users.GetByGuid(contact.Guid));
            Assert.AreEqual(user.ID, Users.GetBaseUserByAuthenticationToken(user.AuthenticationToken).ID);
            Assert.AreEqual(user.ID, Users.GetByResetPasswordGuid(user.ResetPasswordGUID).ID);
            Assert.IsTrue(Users.GetSystemUser().IsSystemUser);

            Assert.AreEqual(contact.ID, Contacts.GetByUsername(contact.Username).ID);
            Assert.AreEqual(contact.ID, Contacts.GetByEmail(contact.Data.Email, false).ID);
            Assert.AreEqual(contact.ID, Contacts.GetByGuid(contact.Guid).ID);
            Assert.IsNull(Contacts.GetByUsername(user.Username));
            Assert.IsTrue(Contacts.GetAnonymousUser().IsAnonymousUser);

            // The contact is reloaded through its repository before being soft-deleted.
            ContactUser deleted = Contacts.GetByID(contact.ID);
            SoftDelete(deleted);
            // After soft delete, the GUID lookup and the email lookup with false return null,
            // while passing true still finds the contact.
            Assert.IsNull(Contacts.GetByGuid(contact.Guid));
            Assert.IsNull(Contacts.GetByEmail(deleted.Data.Email, false));
            Assert.AreEqual(contact.ID, Contacts.GetByEmail(deleted.Data.Email, true).ID);
        }

        [Test]
        public void UserListFilters()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            RegularUser member = Save(NewUser("agent"));
            RegularUser other = Save(NewUser("agent"));
            // The member is saved a second time after joining the team, before the filters run.
            team.Data.AddMember(member);
            Save(member);
            // Every query except the last is limited to these two IDs, so rows from other tests do
            // not interfere.
            string ids = member.ID + "," + other.ID;

            // The id key takes a comma-separated list of IDs.
            CollectionAssert.AreEquivalent(new[] { member.ID, other.ID },
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids } })));
            CollectionAssert.AreEqual(new[] { member.ID },
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids }, { "team", team.ID.ToString() } })));
            // maxresults caps the result at one row; here that row is other.
            CollectionAssert.AreEqual(new[] { other.ID },
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids }, { "maxresults", "1" } })));
            // createdle with 2000-01-01 matches neither user, while created with today's date
            // matches both.
            CollectionAssert.IsEmpty(
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids }, { "createdle", "2000-01-01" } })));
            CollectionAssert.AreEquivalent(new[] { member.ID, other.ID },
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids }, { "created", DateTime.Now.ToString("yyyy-MM-dd") } })));
            // A DataTimeRange of Yesterday matches neither user, both of whom were created today.
            CollectionAssert.IsEmpty(
                IDs(Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "id", ids }, { "DataTimeRange", "Yesterday" } })));
            // A team value that is not a number throws. Assert.Throws<Exception> requires exactly
            // the Exception type, not a subclass.
            Assert.Throws<Exception>(() => Users.FindByFilterSortedByModifiedOn(new NameValueCollection { { "team", "x" } }));
        }

        [Test]
        public void ContactListFilters()
        {
            // The two contacts are in separate accounts, and only other is given the category.
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            ContactUser member = NewContact(account);
            ContactUser other = NewContact(NewUnit(BusinessUnitType.Account, "Account"));
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Printers");
            Save(category);
            other.Data.AddCategory(category);
            Save(other);
            // Both contacts are saved after the category is attached.
            Save(member);
            string ids = member.ID + "," + other.ID;

            CollectionAssert.AreEquivalent(new[] { member.ID, other.ID },
                IDs(Contacts.GetContactsByFilter(new NameValueCollection { { "id", ids } })));
            CollectionAssert.AreEqual(new[] { member.ID },
                IDs(Contacts.GetContactsByFilter(new NameValueCollection { { "id", ids }, { "account", account.ID.ToString() } })));
            // The category filter works without the id list and still returns only other, since
            // the category name is unique to this test.
            CollectionAssert.AreEqual(new[] { other.ID },
                IDs(Contacts.GetContactsByFilter(new NameValueCollection { { "category", category.ID.ToString() } })));
            // maxresults 1 returns other here too, and modifiedle with 2000-01-01 matches neither
            // contact.
            CollectionAssert.AreEqual(new[] { other.ID },
                IDs(Contacts.GetContactsByFilter(new NameValueCollection { { "id", ids }, { "maxresults", "1" } })));
            CollectionAssert.IsEmpty(
                IDs(Contacts.GetContactsByFilter(new NameValueCollection { { "id", ids }, { "modifiedle", "2000-01-01" } })));

            // The new incident brings an account and a contact, and the account overload lists
            // that account's contacts. After soft delete, the deleted-contact lists find the same
            // contact, both through the account and through Users.FindDeletedContacts by id.
            Incident incident = NewIncident("Contact list");
            Save(incident);
            CollectionAssert.AreEqual(new[] { incident.Data.Contact.ID },
                IDs(Contacts.GetContactsByFilter(incident.Data.Account.ID, new NameValueCollection())));
            SoftDelete(incident.Data.Contact);
            CollectionAssert.AreEqual(new[] { incident.Data.Contact.ID },
                IDs(Contacts.GetDeletedContactsByFilter(incident.Data.Account.ID, new NameValueCollection())));
            CollectionAssert.AreEqual(new[] { incident.Data.Contact.ID },
                IDs(Users.FindDeletedContacts(new NameValueCollection { { "id", incident.Data.Contact.ID.ToString() } })));
        }
    }
}
