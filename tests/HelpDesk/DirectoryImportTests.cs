/*
 * Tests user import from an LDAP directory end to end. Helpers write person entries straight into
 * the directory with System.DirectoryServices and store import schemas that point at the same
 * base. The tests then run the import-export service's synchronisation and look users up by
 * username in a restarted unit of work. Every test makes its own uniquely named directory entries
 * and schemas, and disables the schemas it saved at the end, so later synchronisation runs against
 * the same database leave them alone. Schemas start with SynchronisedOn two hours back; the last
 * test saves one with a value thirty minutes back and expects its user not to appear.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.DirectoryServices;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.ImportExport;
using Renridor.ServiceDesk.Infrastructure.Environment;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Users synchronised from the LDAP directory of the test configuration's "directoryServer"
    /// section (the OpenLDAP server that .ci/directory-server sets up, with the users ada, bruno and
    /// chiara), read through System.DirectoryServices.
    /// </summary>
    [TestFixture]
    public class DirectoryImportTests : DatabaseTest
    {
        private static NameValueCollection Settings
        {
            // Read again on every access; the section supplies the Server, Port, BaseDN, User and
            // Password keys used below.
            get { return (NameValueCollection) ConfigurationManager.GetSection("directoryServer"); }
        }

        private static string PeoplePath
        {
            get { return "LDAP://" + Settings["Server"] + ":" + Settings["Port"] + "/" + Settings["BaseDN"]; }
        }

        private static string Translation(string userNameMethod)
        {
            // Builds the translator's JSON, mapping four directory attributes to user properties.
            // Only the method applied to uid varies: the prefix test passes its prefix here and
            // then expects usernames of the form prefix, backslash, uid.
            return "{\"Translations\":[{\"From\":\"uid\",\"Method\":\"" + userNameMethod + "\",\"To\":\"Username\"}," +
                   "{\"From\":\"mail\",\"Method\":\"\",\"To\":\"Email\"},{\"From\":\"givenName\",\"Method\":\"\",\"To\":\"FirstName\"}," +
                   "{\"From\":\"sn\",\"Method\":\"\",\"To\":\"LastName\"}],\"Version\":1}";
        }

        /// <summary>
        /// A new person in the directory, with a unique uid and mail and any more mail addresses.
        /// </summary>
        private static string AddPerson(string givenName, string surname, params string[] moreMail)
        {
            // The uid doubles as the relative name and the local part of the first mail address,
            // so each call makes a fresh entry.
            string uid = Unique("dir").Replace(" ", "");
            DirectoryEntry people = new DirectoryEntry(PeoplePath, Settings["User"], Settings["Password"]);
            try
            {
                // The child is named by its uid under the base, with inetOrgPerson as the schema
                // class.
                DirectoryEntry person = people.Children.Add("uid=" + uid, "inetOrgPerson");
                person.Properties["objectClass"].Value = "inetOrgPerson";
                person.Properties["uid"].Value = uid;
                person.Properties["cn"].Value = givenName + " " + surname;
                person.Properties["givenName"].Value = givenName;
                person.Properties["sn"].Value = surname;
                // Setting Value stores the first mail; the loop appends each extra address, so a
                // person given more mail ends up with a multi-valued attribute.
                person.Properties["mail"].Value = uid + "@helpdesk.test";
                foreach (string mail in moreMail)
                    person.Properties["mail"].Add(mail);
                // CommitChanges writes the entry; the finally block disconnects even when the
                // write throws.
                person.CommitChanges();
            }
            finally
            {
                Disconnect(people);
            }
            return uid;
        }

        private static void Rename(string uid, string surname)
        {
            // Binds straight to the person's own distinguished name, uid=<uid> followed by the
            // base.
            string path = "LDAP://" + Settings["Server"] + ":" + Settings["Port"] + "/uid=" + uid + "," + Settings["BaseDN"];
            DirectoryEntry person = new DirectoryEntry(path, Settings["User"], Settings["Password"]);
            try
            {
                // Only the surname changes; uid stays, so the next import finds the same user by
                // username.
                person.Properties["sn"].Value = surname;
                person.CommitChanges();
            }
            finally
            {
                Disconnect(person);
            }
        }

        /// <summary>
        /// Disposes the entry, which disconnects its connection (an entry added under it shares that
        /// connection). Mono's LDAP client can throw a NullReferenceException there when its reader
        /// thread stops at the same moment, a race inside the library; the changes are committed by then.
        /// </summary>
        private static void Disconnect(DirectoryEntry entry)
        {
            try
            {
                // Only NullReferenceException is swallowed; any other failure from Dispose still
                // propagates.
                entry.Dispose();
            }
            catch (NullReferenceException)
            {
            }
        }

        private ImportUsersFromActiveDirectorySchema NewSchema(string filter, UserTemplateBase template)
        {
            // The schema is returned unsaved, so a test can change its password, flag or time
            // before storing it.
            ImportUsersFromActiveDirectorySchema schema = Container.CreateEntity<ImportUsersFromActiveDirectorySchema>();
            schema.Name = Unique("Directory");
            schema.Path = PeoplePath;
            schema.Username = Settings["User"];
            schema.Password = Settings["Password"];
            schema.Filter = filter;
            schema.Translation = Translation("");
            schema.UserTemplateBase = template;
            schema.Enabled = true;
            // Two hours before the service's clock, the value the tests use for a schema that
            // should be synchronised.
            schema.SynchronisedOn = Now.AddHours(-2);
            return schema;
        }

        private UserTemplate NewUserTemplate()
        {
            UserTemplate template = Container.CreateEntity<UserTemplate>();
            template.Name = Unique("Directory template");
            return Save(template);
        }

        private DateTime Now
        {
            // Times come from IDateTimeProvider, so schema times compare against the same clock
            // the service reads.
            get { return Container.Resolve<IDateTimeProvider>().CurrentTime; }
        }

        private void Synchronise()
        {
            Container.Resolve<ImportExportService>().Synchronise();
            // Restarting after the run makes the following lookups load fresh rows rather than
            // entities held by the previous unit of work.
            UnitOfWork.Restart();
        }

        private ImportUsersFromActiveDirectorySchema Reload(ImportUsersFromActiveDirectorySchema schema)
        {
            return Container.Resolve<ImportUsersFromActiveDirectorySchemaRepository>().GetByID(schema.ID);
        }

        /// <summary>
        /// Later runs skip the schemas of finished tests.
        /// </summary>
        private void Disable(params ImportUsersFromActiveDirectorySchema[] schemas)
        {
            foreach (ImportUsersFromActiveDirectorySchema schema in schemas)
            {
                // The stored copy is loaded in the current unit of work before it is changed and
                // saved.
                ImportUsersFromActiveDirectorySchema stored = Reload(schema);
                stored.Enabled = false;
                Save(stored);
            }
        }

        private User UserNamed(string username)
        {
            return Container.Resolve<UserRepository>().GetByUsername(username);
        }

        [Test]
        public void SynchronisesUsersFromTheDirectoryAndUpdatesThemOnTheNextRun()
        {
            string uid = AddPerson("Dana", "Before");
            // The filter matches exactly the new uid, so only this person is imported.
            ImportUsersFromActiveDirectorySchema schema = Save(NewSchema("(uid=" + uid + ")", NewUserTemplate()));

            Synchronise();
            User user = UserNamed(uid);
            Assert.IsInstanceOf<RegularUser>(user);
            Assert.AreEqual(uid + "@helpdesk.test", user.Data.Email);
            Assert.AreEqual("Dana", user.Data.FirstName);
            Assert.AreEqual("Before", user.Data.LastName);

            Rename(uid, "After");
            ImportUsersFromActiveDirectorySchema stored = Reload(schema);
            // Moved back to two hours before the service's clock after the first run, so the
            // second run also processes the schema.
            stored.SynchronisedOn = Now.AddHours(-2);
            Save(stored);
            Synchronise();
            User again = UserNamed(uid);
            // The same ID shows the second run updated the existing user instead of adding
            // another.
            Assert.AreEqual(user.ID, again.ID);
            Assert.AreEqual("After", again.Data.LastName);
            Disable(schema);
        }

        [Test]
        public void TranslationMethodPrefixesTheUserNameAndAContactTemplateMakesContacts()
        {
            string prefix = Unique("CORP").Replace(" ", "");
            ContactTemplate template = Container.CreateEntity<ContactTemplate>();
            template.Name = Unique("Directory template");
            Save(template);

            // The import is run directly, without a schema, and the using block disposes it. The
            // fixed directory user ada is expected to have the surname Lindqvist.
            using (ImportUsersFromActiveDirectory import = new ImportUsersFromActiveDirectory(PeoplePath, Settings["User"], Settings["Password"], "(uid=ada)", new UserPropertyTranslator(Translation(prefix))))
            {
                import.Import(template);
            }
            UnitOfWork.Restart();
            // The escaped backslash makes the expected username prefix\ada.
            User ada = UserNamed(prefix + "\\ada");
            Assert.IsInstanceOf<ContactUser>(ada);
            Assert.AreEqual("Lindqvist", ada.Data.LastName);
        }

        [Test]
        public void SynchroniseSkipsDisabledRecentAndRefusedSchemasAndEntriesThatFail()
        {
            string skipped = AddPerson("Skip", "Ped"), synchronised = AddPerson("Syn", "Chronised");
            // This person gets a second mail address, so its mail attribute holds two values.
            string twoMails = AddPerson("Two", "Mails", Unique("other").Replace(" ", "") + "@helpdesk.test");
            UserTemplate template = NewUserTemplate();
            // The wrong password makes this schema's connection fail.
            ImportUsersFromActiveDirectorySchema refused = NewSchema("(uid=" + synchronised + ")", template);
            refused.Password = "wrong";
            ImportUsersFromActiveDirectorySchema disabled = NewSchema("(uid=" + skipped + ")", template);
            disabled.Enabled = false;
            // This schema and the disabled one match the same person, so that person must stay
            // absent.
            ImportUsersFromActiveDirectorySchema recent = NewSchema("(uid=" + skipped + ")", template);
            recent.SynchronisedOn = Now.AddMinutes(-30);
            // The LDAP OR filter makes one schema cover both the two-mail person and the person
            // the refused schema names.
            ImportUsersFromActiveDirectorySchema good = NewSchema("(|(uid=" + twoMails + ")(uid=" + synchronised + "))", template);
            Save(refused);
            Save(disabled);
            Save(recent);
            Save(good);
            // Captured after all saves, so comparing SynchronisedOn with it shows which schemas
            // the run updated.
            DateTime before = Now;

            Synchronise();
            Assert.IsNull(UserNamed(skipped));
            // The two-mail entry yields no user, while the other entry of the same schema is
            // imported, so the run continues past it.
            Assert.IsNull(UserNamed(twoMails));
            Assert.AreEqual("Chronised", UserNamed(synchronised).Data.LastName);
            // The refused schema keeps its old time, while the good one is stamped during the run.
            Assert.Less(Reload(refused).SynchronisedOn, before);
            Assert.GreaterOrEqual(Reload(good).SynchronisedOn, before);
            // The disabled schema is left out because it was stored disabled.
            Disable(refused, recent, good);
        }
    }
}
