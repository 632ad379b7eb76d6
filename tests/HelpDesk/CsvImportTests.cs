/*
 * Tests for ImportUsersFromFile. CSV text is read through a UserPropertyTranslator built from a
 * fixed JSON map and applied with a ContactTemplate. The stored contacts are then read back by
 * username after a restart. The returned list holds one message for each rejected or skipped row.
 * The tests check that a bad row leaves stored data unchanged while the rows after it still
 * import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.ImportExport;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    /// <summary>
    /// Users and contacts imported from a CSV file with a header row, through the translation of
    /// its column names.
    /// </summary>
    [TestFixture]
    public class CsvImportTests : DatabaseTest
    {
        /// <summary>
        /// Maps each CSV header to the user property it fills; the Method field is left empty in
        /// every entry.
        /// </summary>
        private const string Translation = "{\"Translations\":[" +
            "{\"From\":\"Login\",\"Method\":\"\",\"To\":\"Username\"}," +
            "{\"From\":\"E-mail\",\"Method\":\"\",\"To\":\"Email\"}," +
            "{\"From\":\"Given name\",\"Method\":\"\",\"To\":\"FirstName\"}," +
            "{\"From\":\"Family name\",\"Method\":\"\",\"To\":\"LastName\"}],\"Version\":1}";

        private ContactTemplate NewTemplate()
        {
            ContactTemplate template = Container.CreateEntity<ContactTemplate>();
            template.Name = Unique("Import template");
            // Contacts imported with this template take on its City value, as the first test
            // checks.
            template.Data.City = "Lyon";
            return Save(template);
        }

        private List<string> Import(ContactTemplate template, string csv)
        {
            // The CSV text goes in as UTF-8 bytes, and the import object is disposed once its
            // messages have been returned.
            using (ImportUsersFromFile import = new ImportUsersFromFile(new MemoryStream(Encoding.UTF8.GetBytes(csv)), new UserPropertyTranslator(Translation)))
            {
                return import.Import(template);
            }
        }

        private ContactUser Contact(string username)
        {
            // Restarting first makes the lookup read what the import stored; a username with no
            // contact gives null.
            UnitOfWork.Restart();
            return Container.Resolve<ContactRepository>().GetByUsername(username);
        }

        private static string NewName()
        {
            return Unique("csv").Replace(" ", "");
        }

        [Test]
        public void ImportsContactsFromACsvFile()
        {
            string ada = NewName(), bruno = NewName();
            // The blank line is passed over without a message, and the quoted last name keeps its
            // CRLF inside a single field.
            List<string> messages = Import(NewTemplate(), "Login,E-mail,Given name,Family name\r\n" +
                                                          ada + "," + ada + "@example.org,Ada,Lindqvist\r\n" +
                                                          "\r\n" +
                                                          bruno + "," + bruno + "@example.org,Bruno,\"Okafor\r\nJr.\"\r\n");

            CollectionAssert.IsEmpty(messages);
            ContactUser contact = Contact(ada);
            Assert.AreEqual(ada + "@example.org", contact.Data.Email);
            Assert.AreEqual("Ada", contact.Data.FirstName);
            Assert.AreEqual("Lindqvist", contact.Data.LastName);
            Assert.AreEqual("Lyon", contact.Data.City);
            Assert.AreEqual("Okafor\r\nJr.", Contact(bruno).Data.LastName);
        }

        [Test]
        public void ExistingContactIsUpdatedByUserNameAndJoinsTheTemplatesUnits()
        {
            string name = NewName();
            Import(NewTemplate(), "Login,Family name\r\n" + name + ",Before\r\n");
            long id = Contact(name).ID;
            ContactTemplate template = Container.CreateEntity<ContactTemplate>();
            template.Name = Unique("Account template");
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Account");
            template.Data.AddBusinessUnit(account);
            Save(template);
            UnitOfWork.Restart();

            // "Shoe size" has no translation and is ignored.
            CollectionAssert.IsEmpty(Import(Container.Resolve<ContactTemplateRepository>().GetByID(template.ID), "Shoe size,Login,Family name\r\n44," + name + ",After\r\n"));
            // The same username updates the existing contact rather than adding a new one. Its ID
            // is unchanged and its last name replaced, and it joins the template's account, which
            // lists it as its only member.
            ContactUser contact = Contact(name);
            Assert.AreEqual(id, contact.ID);
            Assert.AreEqual("After", contact.Data.LastName);
            Assert.AreEqual(account.ID, contact.Data.BusinessUnits.Single().ID);
            Assert.AreEqual(contact.ID, Container.Resolve<BusinessUnitRepository>().GetByID(account.ID).Data.Members.Single().ID);
        }

        [Test]
        public void RowsThatFailValidationAreReportedAndNotStored()
        {
            string taken = NewName(), existing = NewName(), clash = NewName(), fresh = NewName();
            ContactTemplate template = NewTemplate();
            Import(template, "Login,E-mail\r\n" + taken + "," + taken + "@example.org\r\n" + existing + "," + existing + "@example.org\r\n");

            // The first row reuses an e-mail that is already taken, and the second gives an
            // invalid one. Each failure is reported by its Family name value, in row order, and
            // the valid third row is still stored.
            List<string> messages = Import(template, "Login,E-mail,Family name\r\n" +
                                                     clash + "," + taken + "@example.org,Clash\r\n" +
                                                     existing + ",not-an-address,Changed\r\n" +
                                                     fresh + "," + fresh + "@example.org,Fresh\r\n");

            CollectionAssert.AreEqual(new[] { "Validation failed for user Clash", "Validation failed for user Changed" }, messages);
            Assert.IsNull(Contact(clash));
            Assert.AreEqual(existing + "@example.org", Contact(existing).Data.Email);
            // The rejected update leaves the existing contact's e-mail and empty last name as they
            // were.
            Assert.IsNull(Contact(existing).Data.LastName);
            Assert.AreEqual("Fresh", Contact(fresh).Data.LastName);
        }

        [Test]
        public void RowWithoutUserNameIsSkippedAndAnEmptyHeaderNameThrows()
        {
            string name = NewName();
            ContactTemplate template = NewTemplate();
            // With no Login column the row has no username, so one message comes back and no
            // contact is stored for its e-mail.
            Assert.AreEqual(1, Import(template, "E-mail,Family name\r\n" + name + "@example.org," + name + "\r\n").Count);
            Assert.IsNull(Container.Resolve<ContactRepository>().GetByEmail(name + "@example.org", true));

            // An empty header name throws FormatException, and the row under it is not stored.
            Assert.Throws<FormatException>(() => Import(template, "Login,,Family name\r\n" + name + ",x,y\r\n"));
            Assert.IsNull(Contact(name));
        }
    }
}
