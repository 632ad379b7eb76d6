/*
 * Checks templates in two ways: that ConstructEntity builds an account, user, contact or document
 * carrying the template's values, and that each template repository's list methods apply their
 * filter keys. Filters are name-value collections built by the base class Filter helper, where
 * arguments alternate key, value. Results are compared as sorted ID arrays through SortedIDs and
 * Sorted, so repository order matters only where maxresults is checked. Each list check saves two
 * live templates and one marked deleted, all under a team, member or unit made new for the check.
 * A key from that shared value is put in every query, so only the check's own templates can match.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Templates: the entities they construct and their repositories' lists.
    /// </summary>
    [TestFixture]
    public class TemplateTests : DatabaseTest
    {

        private Category NewCategory()
        {
            Category category = Container.CreateEntity<Category>();
            category.Name = Unique("Category");
            return Save(category);
        }

        /// <summary>
        /// Lets user and contact templates share one setup: a unique name, a user name with its
        /// spaces removed, an e-mail built from that user name, and one business unit. The template
        /// is returned saved.
        /// </summary>
        private T NewUserTemplate<T>(string name, BusinessUnit unit) where T : UserTemplateBase
        {
            T template = Container.CreateEntity<T>();
            template.Name = Unique(name);
            template.UserName = Unique("user").Replace(" ", "");
            template.Data.FirstName = "Ann";
            template.Data.Email = template.UserName + "@example.org";
            template.Data.AddBusinessUnit(unit);
            return Save(template);
        }

        [Test]
        public void AccountTemplateConstructsAnAccount()
        {
            BusinessUnit parent = NewUnit(BusinessUnitType.Account, "Parent");
            ContactUser member = NewContact(parent);
            Role role = Container.CreateEntity<Role>();
            role.Name = Unique("Role");
            Category category = NewCategory();
            BusinessUnitTemplate template = Container.CreateEntity<BusinessUnitTemplate>();
            template.Name = Unique("Branch template");
            template.BusinessUnitName = Unique("Branch");
            template.City = "Graz";
            template.AssignableTeam = false;
            template.ParentBusinessUnit = parent;
            template.AddMember(member);
            // The role is saved here, just before it is added. The parent unit, member and
            // category were already saved by their helpers.
            template.AddRole(Save(role));
            template.AddCategory(category);
            Save(template);

            // The constructed unit is saved on its own. Restart then makes the assertions read it
            // back from the database.
            BusinessUnit account = Save(template.ConstructEntity());

            UnitOfWork.Restart();
            BusinessUnit stored = Container.Resolve<BusinessUnitRepository>().GetByID(account.ID);
            Assert.AreEqual(template.BusinessUnitName, stored.Name);
            // This template never sets a unit type, yet the constructed unit comes out as an
            // account.
            Assert.AreEqual(BusinessUnitType.Account, stored.BusinessUnitType);
            // The new unit keeps a link to the template it was built from.
            Assert.AreEqual(template.ID, stored.BusinessUnitTemplate.ID);
            Assert.AreEqual("Graz", stored.Data.City);
            Assert.IsFalse(stored.Data.AssignableTeam);
            Assert.AreEqual(parent.ID, stored.Data.ParentBusinessUnit.ID);
            // Members, roles and categories are carried over as references to the same saved
            // entities, compared by ID.
            CollectionAssert.AreEqual(new[] { member.ID }, SortedIDs(stored.Data.Members));
            CollectionAssert.AreEqual(new[] { role.ID }, SortedIDs(stored.Data.Roles));
            CollectionAssert.AreEqual(new[] { category.ID }, SortedIDs(stored.Data.Categories));
        }

        [Test]
        public void UserAndContactTemplatesConstructUsers()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            UserTemplate userTemplate = NewUserTemplate<UserTemplate>("Agent template", team);
            ContactTemplate contactTemplate = NewUserTemplate<ContactTemplate>("Customer template", NewUnit(BusinessUnitType.Account, "Account"));

            User user = userTemplate.ConstructEntity();
            ContactUser contact = contactTemplate.ConstructEntity();

            // A user template builds a RegularUser, returned through the User type.
            Assert.IsInstanceOf<RegularUser>(user);
            Assert.AreEqual(userTemplate.UserName, user.Username);
            Assert.AreEqual("Ann", user.Data.FirstName);
            Assert.AreEqual(userTemplate.Data.Email, user.Data.Email);
            CollectionAssert.AreEqual(new[] { team.ID }, SortedIDs(user.Data.BusinessUnits));
            Assert.AreEqual(contactTemplate.UserName, contact.Username);
            // The contact gets a password other than Password.Empty, although the template sets
            // none.
            Assert.AreNotEqual(Password.Empty, contact.Password);
            Assert.IsTrue(user.ValidateForCheckin().IsValid);
            Save(user);
            Save(contact);
            UnitOfWork.Restart();
            // After the reload, the user is read through the base-user lookup and keeps the
            // template's user name.
            Assert.AreEqual(userTemplate.UserName, Container.Resolve<UserRepository>().GetBaseUserByID(user.ID).Username);
        }

        [Test]
        public void DocumentTemplateConstructsADocument()
        {
            DocumentTemplate template = Container.CreateEntity<DocumentTemplate>();
            template.Name = Unique("How-to template");
            template.Data.Title = "How to";
            template.Data.Body = "1. Open the tray.";
            Save(template);

            Document document = template.ConstructEntity();

            Assert.AreEqual("How to", document.Data.Title);
            Assert.AreEqual("1. Open the tray.", document.Data.Body);
            // The document's status is the approved status from its repository.
            Assert.AreEqual(Container.Resolve<DocumentStatusRepository>().Approved.ID, document.Data.Status.ID);
            // AreSame requires the document to hold this template instance itself, not a copy.
            Assert.AreSame(template, document.DocumentTemplate);
        }

        [Test]
        public void IncidentTemplateListFilters()
        {
            Incident incident = Save(NewIncident("Printer"));
            BusinessUnit team = incident.Data.Team;
            Category category = NewCategory();
            // Every template shares the incident's team, so the team key in each query limits
            // results to this check's templates.
            Func<string, IncidentTemplate> create = name =>
                {
                    IncidentTemplate template = Container.CreateEntity<IncidentTemplate>();
                    template.Name = Unique(name);
                    template.Data.Team = team;
                    return template;
                };
            IncidentTemplate a = create("A");
            a.Data.Status = Status.Waiting;
            a.Data.Priority = Priority.Critical;
            a.Data.Contact = incident.Data.Contact;
            // User is set to the contact as well, so both the contact key and the user key can
            // match the same ID.
            a.Data.User = incident.Data.Contact;
            a.Data.Account = incident.Data.Account;
            a.Data.Service = incident.Data.Service;
            a.Data.AddCategory(category);
            Save(a);
            IncidentTemplate b = Save(create("B"));
            IncidentTemplate deleted = create("C");
            // The template is marked deleted before its first Save, so it can appear only in the
            // deleted list.
            deleted.Deleted = true;
            Save(deleted);
            IncidentTemplateRepository templates = Container.Resolve<IncidentTemplateRepository>();

            // Puts the team pair before the extra keys, so each call filters by team plus whatever
            // the assertion adds.
            Func<object[], long[]> list = keys => SortedIDs(templates.GetByFilter(Filter(new object[] { "team", team.ID }.Concat(keys).ToArray())));
            // With the team key alone, both live templates match. Every key added below matches
            // only a, which alone carries those values.
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[0]));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "status", (long) Status.Waiting }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "priority", (long) Priority.Critical }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "contact", incident.Data.Contact.ID, "user", incident.Data.Contact.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "account", incident.Data.Account.ID, "service", incident.Data.Service.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "category", category.ID }));
            // maxresults 1 must leave a, so this assertion also depends on a being listed before
            // b.
            CollectionAssert.AreEqual(new[] { a.ID }, templates.GetByFilter(Filter("team", team.ID, "maxresults", 1)).Cast<IEntity>().Select(t => t.ID).ToArray());
            // The deleted list for this team holds only the template marked deleted.
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(templates.GetDeletedByFilter(Filter("team", team.ID))));
        }

        [Test]
        public void WorkOrderTemplateListFilters()
        {
            Incident incident = Save(NewIncident("Printer"));
            BusinessUnit team = incident.Data.Team;
            Category category = NewCategory();
            WorkOrderStatusRepository statuses = Container.Resolve<WorkOrderStatusRepository>();
            Func<string, WorkOrderTemplate> create = name =>
                {
                    WorkOrderTemplate template = Container.CreateEntity<WorkOrderTemplate>();
                    template.Name = Unique(name);
                    template.Data.Team = team;
                    return template;
                };
            WorkOrderTemplate a = create("A");
            // Work-order status is an entity from its repository, so its filter value is the
            // status ID. Priority is an enum, cast to long.
            a.Data.Status = statuses.ToBeApproved;
            a.Data.Priority = Priority.Medium;
            a.Data.User = incident.Data.Contact;
            a.Data.Contact = incident.Data.Contact;
            a.Data.Account = incident.Data.Account;
            // The link to the incident is matched below through the incident key.
            a.Data.AttachedToIncident = incident;
            a.Data.AddCategory(category);
            Save(a);
            WorkOrderTemplate b = Save(create("B"));
            WorkOrderTemplate deleted = create("C");
            deleted.Deleted = true;
            Save(deleted);
            WorkOrderTemplateRepository templates = Container.Resolve<WorkOrderTemplateRepository>();

            Func<object[], long[]> list = keys => SortedIDs(templates.GetByFilter(Filter(new object[] { "team", team.ID }.Concat(keys).ToArray())));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[0]));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "status", statuses.ToBeApproved.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "priority", (long) Priority.Medium }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "user", incident.Data.Contact.ID, "contact", incident.Data.Contact.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "account", incident.Data.Account.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "category", category.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "incident", incident.ID }));
            CollectionAssert.AreEqual(new[] { a.ID }, templates.GetByFilter(Filter("team", team.ID, "maxresults", 1)).Cast<IEntity>().Select(t => t.ID).ToArray());
            CollectionAssert.AreEqual(Sorted(deleted), SortedIDs(templates.GetDeletedByFilter(Filter("team", team.ID))));
            // A non-numeric incident value throws, and the message text must match exactly.
            Assert.AreEqual("Invalid value for parameter incident!",
                Assert.Throws<Exception>(() => templates.GetByFilter(Filter("incident", "first"))).Message);
        }

        [Test]
        public void AccountAndTeamTemplateLists()
        {
            BusinessUnit unit = NewUnit(BusinessUnitType.Account, "Account");
            ContactUser member = NewContact(unit);
            Role role = Container.CreateEntity<Role>();
            role.Name = Unique("Role");
            Save(role);
            Category category = NewCategory();
            // Every business-unit template gets the same member, so the member key selects only
            // this check's templates.
            Func<string, BusinessUnitType, BusinessUnitTemplate> create = (name, type) =>
                {
                    BusinessUnitTemplate template = Container.CreateEntity<BusinessUnitTemplate>();
                    template.Name = Unique(name);
                    template.BusinessUnitType = type;
                    template.AddMember(member);
                    return template;
                };
            BusinessUnitTemplate a = create("A", BusinessUnitType.Team);
            a.AddRole(role);
            a.AddCategory(category);
            Save(a);
            BusinessUnitTemplate b = Save(create("B", BusinessUnitType.Team));
            BusinessUnitTemplate account = Save(create("Account", BusinessUnitType.Account));
            BusinessUnitTemplate deleted = create("D", BusinessUnitType.Team);
            deleted.Deleted = true;
            Save(deleted);
            BusinessUnitTemplateRepository templates = Container.Resolve<BusinessUnitTemplateRepository>();

            // GetAllByType can also return templates from earlier runs, so only inclusion and
            // exclusion are checked.
            long[] teamTemplates = SortedIDs(templates.GetAllByType(BusinessUnitType.Team));
            CollectionAssert.IsSubsetOf(Sorted(a, b), teamTemplates);
            CollectionAssert.DoesNotContain(teamTemplates, account.ID);
            CollectionAssert.DoesNotContain(teamTemplates, deleted.ID);
            // Live templates of both types appear in GetAllNotDeleted.
            CollectionAssert.IsSubsetOf(Sorted(a, b, account), SortedIDs(templates.GetAllNotDeleted()));

            // GetFiltered takes the unit type apart from the filter. Member is fixed, and each
            // call adds its own keys.
            Func<object[], long[]> list = keys => SortedIDs(templates.GetFiltered(BusinessUnitType.Team, Filter(new object[] { "member", member.ID }.Concat(keys).ToArray())));
            CollectionAssert.AreEqual(Sorted(a, b), list(new object[0]));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "role", role.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "category", category.ID }));
            CollectionAssert.AreEqual(Sorted(a), list(new object[] { "maxresults", 1 }));
            // With the account type, the same member key returns only the account template.
            CollectionAssert.AreEqual(Sorted(account), SortedIDs(templates.GetFiltered(BusinessUnitType.Account, Filter("member", member.ID))));
            // With the member key, the deleted team list is empty. With an empty filter, as below,
            // it contains the deleted template.
            Assert.IsEmpty(templates.GetDeletedAndFiltered(BusinessUnitType.Team, Filter("member", member.ID)));
            CollectionAssert.Contains(SortedIDs(templates.GetDeletedAndFiltered(BusinessUnitType.Team, new NameValueCollection())), deleted.ID);
            // The expected message must match character for character, including the space before
            // the mark.
            Assert.AreEqual("Invalid value for parameter member !",
                Assert.Throws<Exception>(() => templates.GetFiltered(BusinessUnitType.Team, Filter("member", "me"))).Message);
        }

        [Test]
        public void UserAndContactTemplateLists()
        {
            BusinessUnit team = NewUnit(BusinessUnitType.Team, "Team");
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            Category category = NewCategory();
            // The agent template is saved once by the helper, then again after its category and
            // e-mail are set.
            UserTemplate agents = NewUserTemplate<UserTemplate>("Agents", team);
            agents.Data.AddCategory(category);
            agents.Data.Email = "agents@example.org";
            Save(agents);
            UserTemplate deletedAgents = NewUserTemplate<UserTemplate>("Old agents", team);
            deletedAgents.Deleted = true;
            Save(deletedAgents);
            ContactTemplate customers = NewUserTemplate<ContactTemplate>("Customers", account);
            UserTemplateRepository userTemplates = Container.Resolve<UserTemplateRepository>();
            ContactTemplateRepository contactTemplates = Container.Resolve<ContactTemplateRepository>();

            CollectionAssert.Contains(SortedIDs(userTemplates.GetAllNotDeletedTemplates()), agents.ID);
            // The user-template list leaves out contact templates.
            CollectionAssert.DoesNotContain(SortedIDs(userTemplates.GetAllNotDeletedTemplates()), customers.ID);
            CollectionAssert.Contains(SortedIDs(userTemplates.GetAllDeletedTemplates()), deletedAgents.ID);
            CollectionAssert.Contains(SortedIDs(contactTemplates.GetAllNotDeletedTemplates()), customers.ID);
            CollectionAssert.AreEqual(Sorted(agents), SortedIDs(userTemplates.GetFiltered(Filter("team", team.ID))));
            CollectionAssert.AreEqual(Sorted(agents), SortedIDs(userTemplates.GetFiltered(Filter("team", team.ID, "category", category.ID))));
            // An account key given a team's ID finds no user template.
            Assert.IsEmpty(userTemplates.GetFiltered(Filter("account", team.ID)));
            // textsearch finds the template by its user name.
            CollectionAssert.AreEqual(Sorted(agents), SortedIDs(userTemplates.GetFiltered(Filter("textsearch", agents.UserName))));
            CollectionAssert.AreEqual(Sorted(customers), SortedIDs(contactTemplates.GetFiltered(Filter("account", account.ID))));
            UnitOfWork.Restart();
            // After the reload the template still lists its team, but the team itself has gained
            // no members from it.
            CollectionAssert.AreEqual(new[] { team.ID }, SortedIDs(userTemplates.GetByID(agents.ID).Data.BusinessUnits));
            Assert.IsEmpty(Container.Resolve<BusinessUnitRepository>().GetByID(team.ID).Data.Members);
            // A non-numeric account value throws, and this message quotes the value.
            Assert.AreEqual("Invalid value for parameter account, \"x\" !",
                Assert.Throws<Exception>(() => contactTemplates.GetFiltered(Filter("account", "x"))).Message);

            // Deletes every other contact template inside a transaction, so the customers template
            // is the last one. Validation then refuses its deletion.
            using (ITransaction transaction = UnitOfWork.BeginTransaction())
            {
                foreach (ContactTemplate other in contactTemplates.GetAll().Where(t => t.ID != customers.ID))
                    Data.Delete(other);
                customers.Deleted = true;
                CollectionAssert.Contains(Errors(customers), UserTemplateValidationLabels.CannotDeleteLastUserTemplate.ToString());
                // Rollback undoes the deletions, so the other contact templates stay in the
                // database.
                transaction.Rollback();
            }
        }

        [Test]
        public void DocumentTemplateLists()
        {
            DocumentTemplate kept = Container.CreateEntity<DocumentTemplate>();
            kept.Name = Unique("Kept");
            Save(kept);
            DocumentTemplate deleted = Container.CreateEntity<DocumentTemplate>();
            deleted.Name = Unique("Deleted");
            deleted.Deleted = true;
            Save(deleted);
            DocumentTemplateRepository templates = Container.Resolve<DocumentTemplateRepository>();

            // An empty filter returns live templates only. The deleted one is found through
            // GetDeletedByFilter.
            CollectionAssert.Contains(SortedIDs(templates.GetByFilter(new NameValueCollection())), kept.ID);
            CollectionAssert.DoesNotContain(SortedIDs(templates.GetByFilter(new NameValueCollection())), deleted.ID);
            // maxresults 1 yields one row, and at least one live template exists: the one saved
            // above.
            Assert.AreEqual(1, templates.GetByFilter(Filter("maxresults", 1)).Count);
            CollectionAssert.Contains(SortedIDs(templates.GetDeletedByFilter(new NameValueCollection())), deleted.ID);
        }
    }
}
