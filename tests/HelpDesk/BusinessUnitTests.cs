/*
 * Tests for business units, both teams and accounts, and for the roles and permissions they carry,
 * run against a database through BusinessUnitRepository and other services resolved from the
 * container. Each test builds units, users and roles with the helpers at the top and saves them.
 * It then calls UnitOfWork.Restart so the queries read stored rows, and checks lookups, filters,
 * validation messages and the permission set merged for a user. Deletes run inside an explicit
 * transaction. The tests then check that deleted rows drop out of normal queries but can still be
 * reached through the calls meant for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Authorization;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class BusinessUnitTests : DatabaseTest
    {
        /// <summary>
        /// Resolved from the container on each access rather than held in a field.
        /// </summary>
        private BusinessUnitRepository Units
        {
            get { return Container.Resolve<BusinessUnitRepository>(); }
        }

        private RegularUser NewAgent()
        {
            // The container hands out a User; casting the saved result throws if that user is not
            // a RegularUser.
            User user = Container.Resolve<User>();
            user.Username = Unique("agent").Replace(" ", "");
            return (RegularUser) Save(user);
        }

        private Role NewRole(params Permission[] permissions)
        {
            Role role = Container.CreateEntity<Role>();
            role.Name = Unique("Role");
            foreach (Permission permission in permissions)
                role.AddPermission(permission);
            return Save(role);
        }

        /// <summary>
        /// The permission is not saved here; callers add it to a role, and NewRole saves that role.
        /// </summary>
        private Permission NewPermission(string resource, bool get, bool post)
        {
            Permission permission = Container.CreateEntity<Permission>();
            permission.Resource = resource;
            permission.Get = get;
            permission.Post = post;
            return permission;
        }

        /// <summary>
        /// Runs a one-key filter for a unit type and returns the matching IDs. The value is turned
        /// into text, so ("maxresults", 1) sends "1".
        /// </summary>
        private long[] Filtered(BusinessUnitType type, string key, object value)
        {
            return IDs(Units.GetByFilter(type, new NameValueCollection { { key, value.ToString() } }));
        }

        [Test]
        public void CreateATeamWithMemberRoleAndParentAndFindItByMember()
        {
            BusinessUnit parent = NewUnit(BusinessUnitType.Team, "Support");
            RegularUser agent = NewAgent();
            Role role = NewRole();
            BusinessUnit team = Container.CreateEntity<BusinessUnit>();
            team.Name = Unique("Printer team");
            team.BusinessUnitType = BusinessUnitType.Team;
            team.Data.City = "Oslo";
            team.Data.AddMember(agent);
            team.Data.AddRole(role);
            team.Data.SetParentBusinessUnit(parent);
            // Validation passes before the unit is saved, with the member, role and parent set
            // only on the unsaved entity.
            Assert.IsTrue(team.ValidateForCheckin().IsValid);
            Save(team);
            Save(agent);
            Save(role);

            UnitOfWork.Restart();
            // After the restart the team is found from its member, and the parent lists it as its
            // only child, so the parent link is seen from both ends.
            BusinessUnit stored = Units.GetByMember(agent.ID).Cast<BusinessUnit>().Single();
            Assert.AreEqual(team.ID, stored.ID);
            Assert.AreEqual("Oslo", stored.Data.City);
            Assert.AreEqual(role.ID, stored.Data.Roles.Single().ID);
            Assert.AreEqual(parent.ID, stored.Data.ParentBusinessUnit.ID);
            Assert.AreEqual(team.ID, Units.GetByID(parent.ID).Data.ChildBusinessUnits.Single().ID);
        }

        [Test]
        public void ValidationOfNameFieldsAndParent()
        {
            BusinessUnit existing = NewUnit(BusinessUnitType.Account, "Account");
            BusinessUnit unit = Container.CreateEntity<BusinessUnit>();
            // The expected PropertyAlreadyExist message shows that surrounding spaces do not stop
            // the name from counting as a duplicate of the existing unit.
            unit.Name = " " + existing.Name + " ";
            // 101 and 256 characters are each one over the limits of 100 and 255 that the expected
            // messages name.
            unit.Data.PostalCode = new string('1', 101);
            unit.Data.City = new string('c', 256);
            unit.Data.Email = "not an address";
            string[] errors = Errors(unit);

            CollectionAssert.Contains(errors, string.Format(CommonValidationLabels.PropertyAlreadyExist.ToString(), "Name"));
            CollectionAssert.Contains(errors, string.Format(BusinessUnitValidationLabels.PostalCodeIsNotValid.ToString(), 100));
            CollectionAssert.Contains(errors, string.Format(BusinessUnitValidationLabels.CityIsNotValid.ToString(), 255));
            CollectionAssert.Contains(errors, BusinessUnitValidationLabels.EmailIsNotValid.ToString());
            // The existing unit does not clash with its own name.
            Assert.IsTrue(existing.ValidateForCheckin().IsValid);
            CollectionAssert.Contains(Errors(Container.CreateEntity<BusinessUnit>()), string.Format(CommonValidationLabels.PropertyMustBeSpecified.ToString(), "Name"));

            BusinessUnit child = NewUnit(BusinessUnitType.Account, "Child");
            child.Data.SetParentBusinessUnit(existing);
            // Each unit is now the other's parent, which forms a cycle; validation of existing
            // reports it as CannotBeParentToItself.
            existing.Data.SetParentBusinessUnit(child);
            CollectionAssert.Contains(Errors(existing), BusinessUnitValidationLabels.CannotBeParentToItself.ToString());
        }

        [Test]
        public void LookUpsByMemberParentIDAndType()
        {
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            ContactUser contact = NewContact(account);
            Save(account);
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            BusinessUnit child = NewUnit(BusinessUnitType.Team, "Child");
            child.Data.SetParentBusinessUnit(team);
            RegularUser agent = NewAgent();
            team.Data.AddMember(agent);
            Save(agent);
            Save(child);

            UnitOfWork.Restart();
            // An account is found from its contact's ID, a team from its member object, and a
            // child from its parent's ID.
            CollectionAssert.AreEqual(new[] { account.ID }, IDs(Units.GetAccountByMember(contact.ID)));
            CollectionAssert.AreEqual(new[] { team.ID }, IDs(Units.GetByMember(Units.GetByID(team.ID).Data.Members.Single())));
            CollectionAssert.AreEqual(new[] { child.ID }, IDs(Units.GetByParent(team.ID)));
            Assert.AreEqual(team.ID, Units.GetByID(team.ID, BusinessUnitType.Team).ID);
            // Asking for an ID under the wrong unit type gives null rather than the unit.
            Assert.IsNull(Units.GetByID(team.ID, BusinessUnitType.Account));
            CollectionAssert.Contains(IDs(Units.GetAll(BusinessUnitType.Team)), team.ID);
            // The unit type in the NameValueCollection is written in lower case and still limits
            // the list to accounts.
            long[] accounts = IDs(Units.GetAll(new NameValueCollection { { "BusinessUnitType", "account" } }));
            CollectionAssert.Contains(accounts, account.ID);
            CollectionAssert.DoesNotContain(accounts, team.ID);

            // After a soft delete the child no longer shows under its parent or through GetByID,
            // but GetByIDWithoutDeletedFilter still returns it.
            SoftDelete(Units.GetByID(child.ID));
            CollectionAssert.IsEmpty(IDs(Units.GetByParent(team.ID)));
            Assert.IsNull(Units.GetByID(child.ID, BusinessUnitType.Team));
            Assert.AreEqual(child.ID, Units.GetByIDWithoutDeletedFilter(child.ID, BusinessUnitType.Team).ID);
        }

        [Test]
        public void FilterKeysOfTheUnitList()
        {
            BusinessUnit parent = NewUnit(BusinessUnitType.Team, "Parent");
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            BusinessUnit other = NewUnit(BusinessUnitType.Team, "Other");
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Printers");
            CountryRegion country = Container.CreateEntity<CountryRegion>();
            country.Name = Unique("Norway");
            Save(category);
            Save(country);
            Role role = NewRole();
            RegularUser agent = NewAgent();
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            ContactUser contact = NewContact(account);
            Save(account);
            team.Data.AddCategory(category);
            team.Data.AddRole(role);
            team.Data.AddMember(agent);
            team.Data.SetParentBusinessUnit(parent);
            team.Data.CountryRegion = country;
            team.Data.Language = Container.Resolve<LanguageRepository>().GetEnglish();
            // other is the only unit here marked as not assignable, so the assignableteam filters
            // can tell it apart.
            other.Data.AssignableTeam = false;
            Save(team);
            Save(other);
            Save(role);
            Save(agent);

            UnitOfWork.Restart();
            // Filter keys are lower-case property names. Most take an ID, while assignableteam
            // takes true or false and maxresults caps the number of results.
            CollectionAssert.AreEqual(new[] { team.ID }, Filtered(BusinessUnitType.Team, "category", category.ID));
            CollectionAssert.AreEqual(new[] { team.ID }, Filtered(BusinessUnitType.Team, "member", agent.ID));
            CollectionAssert.AreEqual(new[] { account.ID }, Filtered(BusinessUnitType.Account, "member", contact.ID));
            CollectionAssert.AreEqual(new[] { team.ID }, Filtered(BusinessUnitType.Team, "role", role.ID));
            CollectionAssert.IsEmpty(Filtered(BusinessUnitType.Team, "member", NewAgent().ID));
            // Role and parent filters on accounts find nothing, because only the team carries
            // them.
            CollectionAssert.IsEmpty(Filtered(BusinessUnitType.Account, "role", role.ID));
            CollectionAssert.AreEqual(new[] { team.ID }, Filtered(BusinessUnitType.Team, "countryregion", country.ID));
            CollectionAssert.AreEqual(new[] { team.ID }, Filtered(BusinessUnitType.Team, "parentbusinessunit", parent.ID));
            CollectionAssert.Contains(Filtered(BusinessUnitType.Team, "language", team.Data.Language.ID), team.ID);
            CollectionAssert.Contains(Filtered(BusinessUnitType.Team, "assignableteam", "false"), other.ID);
            CollectionAssert.DoesNotContain(Filtered(BusinessUnitType.Team, "assignableteam", "true"), other.ID);
            CollectionAssert.IsEmpty(Filtered(BusinessUnitType.Account, "parentbusinessunit", parent.ID));
            Assert.AreEqual(1, Filtered(BusinessUnitType.Team, "maxresults", 1).Length);
            // NUnit's Assert.Throws<Exception> passes only for that exact type, so a value that
            // cannot be read as a boolean or an ID must raise a plain Exception, not a subclass.
            Assert.Throws<Exception>(() => Filtered(BusinessUnitType.Team, "assignableteam", "maybe"));
            Assert.Throws<Exception>(() => Filtered(BusinessUnitType.Team, "member", "x"));

            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                // Once deleted in a committed transaction, the unit shows up through
                // GetDeletedByFilter even with no filter keys.
                Data.Delete(Units.GetByID(other.ID));
                transaction.Commit();
            }
            CollectionAssert.Contains(IDs(Units.GetDeletedByFilter(BusinessUnitType.Team, new NameValueCollection())), other.ID);
        }

        [Test]
        public void PermissionsOfTheUsersUnitsRolesAreMerged()
        {
            Role readers = NewRole(NewPermission("/Incident/1;2", true, false));
            Role writers = NewRole(NewPermission("/incident/2", false, true), NewPermission("/account", true, false));
            // The role named deleted and deletedTeam are both deleted in the transaction below, so
            // neither "/user" nor "/team" may appear among the merged permissions.
            Role deleted = NewRole(NewPermission("/user", true, true));
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            team.Data.AddRole(readers);
            team.Data.AddRole(writers);
            team.Data.AddRole(deleted);
            RegularUser agent = NewAgent();
            BusinessUnit deletedTeam = NewUnit(BusinessUnitType.Team, "Deleted team");
            deletedTeam.Data.AddRole(NewRole(NewPermission("/team", true, true)));
            team.Data.AddMember(agent);
            deletedTeam.Data.AddMember(agent);
            Save(agent);
            Save(readers);
            Save(writers);
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(deleted);
                Data.Delete(deletedTeam);
                transaction.Commit();
            }

            UnitOfWork.Restart();
            User stored = Container.Resolve<UserRepository>().GetBaseUserByID(agent.ID);
            Dictionary<string, Permission> permissions =
                AuthorizationService.ExtractAllPermissionsForUser(stored, Container.Resolve<IEntityFactory>());

            // Resources come back lower-cased and split at ";". "/Incident/1;2" gives
            // "/incident/1" and "/incident/2", and the second merges readers' Get with writers'
            // Post.
            CollectionAssert.AreEquivalent(new[] { "/incident/1", "/incident/2", "/account" }, permissions.Keys);
            Assert.IsTrue(permissions["/incident/2"].Get && permissions["/incident/2"].Post);
            Assert.IsFalse(permissions["/incident/1"].Post);
            Assert.AreEqual(writers.ID, permissions["/account"].Role.ID);
            // The stored permission still keeps its resource text as it was given, with the
            // capital letter and the semicolon list.
            Assert.AreEqual(readers.ID, Container.Resolve<PermissionRepository>().GetByResourceAndRole("/Incident/1;2", readers).Role.ID);
        }

        [Test]
        public void RoleKeepsOnePermissionPerResourceAndGrantsTemplates()
        {
            // Takes the first template that GetAllNotDeletedTemplates returns, so at least one
            // must exist.
            UserTemplate template = (UserTemplate) Container.Resolve<UserTemplateRepository>().GetAllNotDeletedTemplates()[0];
            Role role = NewRole(NewPermission("/user/template/" + template.ID, true, false),
                                NewPermission("/user/template/" + template.ID, false, true));
            // 32001 characters is one over the 32000-character limit named in the expected
            // message.
            role.Description = new string('d', 32001);

            // Two permissions on the same resource leave a single permission in the role, and a
            // "/user/template/{ID}" resource makes that template appear in UserTemplates.
            Assert.AreEqual(1, role.Permissions.Count);
            Assert.AreEqual(template.ID, role.UserTemplates.Single().ID);
            CollectionAssert.Contains(role.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray(),
                string.Format(RoleValidationLabels.DescriptionMustNotExceed.ToString(), 32000));
        }
    }
}
