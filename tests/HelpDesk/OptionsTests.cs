/*
 * Tests OptionsService, the help desk's stored settings, against the test database, using
 * DatabaseTest's Container, Data, UnitOfWork and SoftDelete. They check the defaults of a fresh
 * install, and that validation reports an over-long title and a rejected log level. They also
 * check that a value survives a unit-of-work restart and is read back by a new OptionsService
 * built on Data.
 */
using System;
using System.Linq;
using log4net.Core;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.Documents;
using Renridor.ServiceDesk.Infrastructure.Domain;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class OptionsTests : DatabaseTest
    {
        [Test]
        public void OptionsHaveDefaultsKeepChangesAndReportViolations()
        {
            OptionsService options = Container.Resolve<OptionsService>();
            Assert.AreEqual(1L, options.DefaultServiceLevel);
            Assert.AreEqual(Container.Resolve<LanguageRepository>().GetEnglish().ID, options.DefaultLanguage);

            // 256 characters is one past the 255 limit that the expected message names, and Fatal
            // is a log level the test expects validation to reject.
            options.HelpDeskTitle = new string('t', 256);
            options.LogLevel = Level.Fatal.Value;
            string[] errors = options.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray();
            // Valid values are restored before any assert runs, so a failing assert does not leave
            // the over-long title and the Fatal level set on the options.
            options.HelpDeskTitle = "Help desk";
            options.LogLevel = Level.Error.Value;

            CollectionAssert.Contains(errors, "HelpDesk Title must not exceed 255 characters.");
            CollectionAssert.Contains(errors, SettingsValidationLabels.InvalidLogLevel.ToString());
            // Error, unlike Fatal, must pass the log level rule.
            CollectionAssert.DoesNotContain(options.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray(), SettingsValidationLabels.InvalidLogLevel.ToString());

            string message = Unique("Welcome");
            options.WelcomeMessage = message;
            Assert.AreEqual(message, ((IOptionsInfo) options).WelcomeMessage);
            // After the restart a new service has to read the welcome message back from storage.
            UnitOfWork.Restart();
            Assert.AreEqual(message, new OptionsService(Data).WelcomeMessage);
        }

        [Test]
        public void SettingAnOptionNeverStoredStoresIt()
        {
            Guid guid = new OptionGuids().EnableResetPasswordEmailNotification;
            // Soft-deleting every stored row with this option's Guid makes the option look never
            // stored, so the setter must create a row for false to be read back after the restart.
            foreach (Option stored in Data.GetAll(typeof (Option)).Cast<Option>().Where(o => o.Guid == guid).ToList())
                SoftDelete(stored);

            new OptionsService(Data).EnableResetPasswordEmailNotification = false;

            UnitOfWork.Restart();
            Assert.IsFalse(new OptionsService(Data).EnableResetPasswordEmailNotification);

            Guid welcome = new OptionGuids().WelcomeMessage;
            foreach (Option stored in Data.GetAll(typeof (Option)).Cast<Option>().Where(o => o.Guid == welcome).ToList())
                SoftDelete(stored);
            // With the welcome message rows soft-deleted too, the value read with no stored row
            // must not contain "password".
            StringAssert.DoesNotContain("password", new OptionsService(Data).WelcomeMessage);
        }

        [Test]
        public void FreshInstallHasTheDefaultKnowledgeBaseNamespace()
        {
            OptionsService options = Container.Resolve<OptionsService>();
            // DefaultNamespace holds a document ID. On a fresh install it must point at the
            // "Knowledge base" document, and validation must not call it missing.
            Assert.AreEqual("Knowledge base", Container.Resolve<DocumentRepository>().GetByID(options.DefaultNamespace).Data.Title);
            CollectionAssert.DoesNotContain(options.ValidateForCheckin().Errors.Select(e => e.ToString()).ToArray(),
                                            SettingsValidationLabels.ProvidedNamespaceDoesNotExist.ToString());
        }
    }
}
