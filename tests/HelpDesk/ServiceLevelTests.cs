/*
 * Database-backed checks for services, service levels and service level agreements. Each check
 * builds entities through the container, saves them, then calls UnitOfWork.Restart before reading
 * them back through repositories, so the assertions see stored rows rather than objects still held
 * in memory. The private helpers give each service, level and agreement a name passed through
 * Unique. Service and level helpers return saved entities, while the agreement helper returns an
 * unsaved one so a check can change or validate it first. One check changes the default service
 * level option and puts it back in a finally block. Others commit deletes and then query the
 * deleted lists.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.HelpDesk.Configuration;
using Renridor.ServiceDesk.HelpDesk.ServiceLevelManagement;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class ServiceLevelTests : DatabaseTest
    {
        /// <summary>
        /// Returns the saved service, so callers can bind agreements to it at once.
        /// </summary>
        private Service NewService(string name)
        {
            Service service = Container.CreateEntity<Service>();
            service.Name = Unique(name);
            return Save(service);
        }

        private ServiceLevel NewServiceLevel(string name)
        {
            ServiceLevel level = Container.CreateEntity<ServiceLevel>();
            level.Name = Unique(name);
            return Save(level);
        }

        /// <summary>
        /// The agreement comes back unsaved, and the units array may be empty. The filter check
        /// uses that to make an agreement bound to no business unit.
        /// </summary>
        private ServiceLevelAgreement NewAgreement(Service service, ServiceLevel level, params BusinessUnit[] units)
        {
            ServiceLevelAgreement sla = Container.CreateEntity<ServiceLevelAgreement>();
            sla.Name = Unique("SLA");
            sla.Service = service;
            sla.ServiceLevel = level;
            sla.SetBusinessUnits(units);
            return sla;
        }

        [Test]
        public void ServiceLevelKeepsItsWorkingHoursBlockedDatesAndEscalationTimes()
        {
            ServiceLevel level = Container.CreateEntity<ServiceLevel>();
            level.Name = Unique("Gold");
            WorkingHour monday = Container.CreateEntity<WorkingHour>();
            // DayOfTheWeek is stored as a byte, so the enum is cast. The date part of the start
            // and end times is arbitrary, because only TimeOfDay is compared after the reload.
            monday.DayOfTheWeek = (byte) DayOfWeek.Monday;
            monday.StartTime = new DateTime(2000, 1, 1, 8, 0, 0);
            monday.EndTime = new DateTime(2000, 1, 1, 16, 30, 0);
            monday.ServiceLevel = level;
            // Each child gets both its ServiceLevel and a place in the level's collection, so both
            // sides of the relation are set before the single Save of the level.
            level.AddWorkingHour(monday);
            BlockedDate christmas = Container.CreateEntity<BlockedDate>();
            christmas.Date = new DateTime(2030, 12, 25);
            christmas.ServiceLevel = level;
            level.AddBlockedDate(christmas);
            PriorityEscalationTime escalation = Container.CreateEntity<PriorityEscalationTime>();
            escalation.Priority = Priority.High;
            escalation.Hours = 4;
            escalation.Minutes = 30;
            escalation.ServiceLevel = level;
            level.AddPriorityEscalationTime(escalation);
            // Validation runs on the whole level with its three children attached, before anything
            // is written.
            Assert.IsTrue(level.ValidateForCheckin().IsValid);
            Save(level);

            // Restart drops the loaded objects. Without it, GetByID could hand back the same
            // instance, and the assertions would not prove that the rows were stored.
            UnitOfWork.Restart();
            ServiceLevel stored = Container.Resolve<ServiceLevelRepository>().GetByID(level.ID);
            WorkingHour hour = stored.WorkingHours.Single();
            Assert.AreEqual((byte) DayOfWeek.Monday, hour.DayOfTheWeek);
            Assert.AreEqual(new TimeSpan(16, 30, 0), hour.EndTime.TimeOfDay);
            // Active is not set above, so this checks the value a new working hour gets on its
            // own.
            Assert.IsTrue(hour.Active);
            Assert.AreEqual(new DateTime(2030, 12, 25), stored.BlockedDates.Single().Date);
            Assert.AreEqual(Priority.High, stored.PriorityEscalationTimes.Single().Priority);
            Assert.AreEqual(30, stored.PriorityEscalationTimes.Single().Minutes);
            // Each child repository is also queried by the parent level, and each must return
            // exactly the one row saved here.
            Assert.AreEqual(hour.ID, ((WorkingHour) Container.Resolve<WorkingHourRepository>().GetBy(stored)[0]).ID);
            Assert.AreEqual(1, Container.Resolve<BlockedDateRepository>().GetBy(stored).Count);
            Assert.AreEqual(1, Container.Resolve<PriorityEscalationTimeRepository>().GetBy(stored).Count);
        }

        [Test]
        public void AgreementIsFoundByServiceAndBusinessUnit()
        {
            Service service = NewService("Mail");
            ServiceLevel level = NewServiceLevel("Silver");
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Customer");
            ServiceLevelAgreement sla = NewAgreement(service, level, account);
            // Default is set before validation and Save, and the reloaded agreement must still
            // report it.
            sla.Default = true;
            Assert.IsTrue(sla.ValidateForCheckin().IsValid);
            Save(sla);

            UnitOfWork.Restart();
            ServiceLevelAgreementRepository repository = Container.Resolve<ServiceLevelAgreementRepository>();
            // The service and unit passed in are reloaded from their repositories, so the lookup
            // works from persisted rows and not from the objects built above.
            ServiceLevelAgreement stored = repository.GetBy(Container.Resolve<ServiceRepository>().GetByID(service.ID),
                                                            Container.Resolve<BusinessUnitRepository>().GetByID(account.ID));
            Assert.AreEqual(sla.ID, stored.ID);
            Assert.IsTrue(stored.Default);
            Assert.AreEqual(level.ID, stored.ServiceLevel.ID);
            // The GetBy overloads for a service alone and for a unit alone return non-generic
            // lists, hence the Cast before Single. Each holds only this agreement because the
            // service and unit are new to this check.
            Assert.AreEqual(sla.ID, ((ServiceLevelAgreement) repository.GetBy(stored.Service).Cast<object>().Single()).ID);
            Assert.AreEqual(sla.ID, ((ServiceLevelAgreement) repository.GetBy(stored.BusinessUnits.Single()).Cast<object>().Single()).ID);
            // A null business unit finds nothing, even though an agreement exists for this
            // service.
            Assert.IsNull(repository.GetBy(stored.Service, null));
        }

        [Test]
        public void IncidentTakesTheLevelOfItsAgreementOrTheDefaultLevel()
        {
            // With no agreement, a new incident takes the level with ID 1. This is the ID the
            // default-level check restores the option to.
            Incident incident = NewIncident("Slow mail");
            Assert.IsNull(incident.Data.ServiceLevelAgreement);
            Assert.AreEqual(1, incident.Data.ServiceLevel.ID);

            ServiceLevel level = NewServiceLevel("Platinum");
            // The agreement uses the incident's own service and account. Saving the incident
            // afterwards, then reloading it, shows it picked up that agreement and its level
            // instead of the default.
            ServiceLevelAgreement sla = Save(NewAgreement(incident.Data.Service, level, incident.Data.Account));
            Save(incident);

            UnitOfWork.Restart();
            Incident stored = Container.Resolve<IncidentRepository>().GetByID(incident.ID);
            Assert.AreEqual(sla.ID, stored.Data.ServiceLevelAgreement.ID);
            Assert.AreEqual(level.ID, stored.Data.ServiceLevel.ID);
        }

        [Test]
        public void DefaultServiceAndLevelFollowTheFirstRowAndTheOption()
        {
            // Whatever service is the default, it must not be marked deleted.
            Assert.IsFalse(Container.Resolve<ServiceRepository>().GetDefaultService().Deleted);
            ServiceLevelRepository repository = Container.Resolve<ServiceLevelRepository>();
            // While the option is at its usual value, the default level is the row with this exact
            // name.
            Assert.AreEqual("Default service level", repository.GetDefaultServiceLevel().Name);

            ServiceLevel level = NewServiceLevel("Bronze");
            OptionsService options = Container.Resolve<OptionsService>();
            // The option is shared by every check on this database. The finally block resets it to
            // 1 even when the assertion fails, so later checks see the usual default.
            options.DefaultServiceLevel = level.ID;
            try
            {
                Assert.AreEqual(level.ID, repository.GetDefaultServiceLevel().ID);
            }
            finally
            {
                options.DefaultServiceLevel = 1;
            }
        }

        [Test]
        public void AgreementFiltersByServiceLevelAccountAndMaxResults()
        {
            Service service = NewService("Print");
            ServiceLevel gold = NewServiceLevel("Gold");
            ServiceLevel silver = NewServiceLevel("Silver");
            BusinessUnit first = NewUnit(BusinessUnitType.Account, "First");
            BusinessUnit second = NewUnit(BusinessUnitType.Account, "Second");
            ServiceLevelAgreement a = Save(NewAgreement(service, gold, first, second));
            ServiceLevelAgreement b = Save(NewAgreement(service, silver));
            ServiceLevelAgreementRepository repository = Container.Resolve<ServiceLevelAgreementRepository>();

            // Runs a filter and reduces the result to an array of IDs, so the assertions compare
            // numbers only.
            Func<NameValueCollection, long[]> ids = p => repository.FindByFilter(p).Cast<ServiceLevelAgreement>().Select(s => s.ID).ToArray();
            // Both agreements share the service, so the service key alone returns both. The
            // servicelevel key picks only b. Adding the second account picks only a, since a is
            // the only agreement bound to that unit.
            CollectionAssert.AreEquivalent(new[] { a.ID, b.ID }, ids(new NameValueCollection { { "service", service.ID.ToString() } }));
            CollectionAssert.AreEqual(new[] { b.ID }, ids(new NameValueCollection { { "servicelevel", silver.ID.ToString() } }));
            CollectionAssert.AreEqual(new[] { a.ID }, ids(new NameValueCollection { { "service", service.ID.ToString() }, { "account", second.ID.ToString() } }));
            // maxresults caps the two matches at one.
            Assert.AreEqual(1, ids(new NameValueCollection { { "service", service.ID.ToString() }, { "maxresults", "1" } }).Length);
            // A non-numeric account value makes FindByFilter throw a plain Exception instead of
            // ignoring the key.
            Assert.Throws<Exception>(() => ids(new NameValueCollection { { "account", "x" } }));

            // The delete is committed in its own transaction, so the queries below see b as
            // deleted.
            using (var transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(b);
                transaction.Commit();
            }
            // Once deleted, b is still found by the deleted-item filter, but GetBy(service) no
            // longer returns it.
            CollectionAssert.AreEqual(new[] { b.ID }, repository.FindDeletedByFilter(new NameValueCollection { { "servicelevel", silver.ID.ToString() } })
                                                                .Cast<ServiceLevelAgreement>().Select(s => s.ID).ToArray());
            Assert.IsEmpty(repository.GetBy(service).Cast<ServiceLevelAgreement>().Where(s => s.ID == b.ID));
        }

        [Test]
        public void AgreementNeedsServiceLevelAndAUniqueServiceAndUnitPair()
        {
            Service service = NewService("Phone");
            ServiceLevel level = NewServiceLevel("Basic");
            BusinessUnit account = NewUnit(BusinessUnitType.Account, "Shop");
            ServiceLevelAgreement first = Save(NewAgreement(service, level, account));

            // A second agreement for the same service and unit, with no level, collects both
            // errors in one validation. The uniqueness message names the existing agreement and
            // the unit.
            ServiceLevelAgreement second = NewAgreement(service, null, account);
            string[] errors = Errors(second);
            CollectionAssert.Contains(errors, ServiceLevelAgreementValidationLabels.ServiceLevelMustBeSpecified.ToString());
            CollectionAssert.Contains(errors, new ConstraintViolation(ServiceLevelAgreementValidationLabels.BUAndServiceCombinationMustBeUnique,
                                                                      first.Name, account.Name).ToString());
            // The saved agreement is not counted as a duplicate of itself, so it stays valid.
            Assert.IsTrue(first.ValidateForCheckin().IsValid);

            ServiceLevelAgreement third = NewAgreement(null, level);
            // A name of only a space counts as missing, which gives the Name error next to the
            // missing service.
            third.Name = " ";
            errors = Errors(third);
            CollectionAssert.Contains(errors, ServiceLevelAgreementValidationLabels.ServiceMustBeSpecified.ToString());
            CollectionAssert.Contains(errors, new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "Name").ToString());

            // Marking the referenced level deleted, without saving it, is enough to make the
            // agreement fail with the incident label for deleted child entities.
            level.Deleted = true;
            CollectionAssert.Contains(Errors(first), IncidentValidationLabels.ChildEntitiesWereDeleted.ToString());
        }

        [Test]
        public void NamesAreRequiredOnceAndServiceLevelNamesUnique()
        {
            // A bare new level or service reports exactly one error, the missing name, and nothing
            // else.
            string nameMissing = new ConstraintViolation(CommonValidationLabels.PropertyMustBeSpecified, "Name").ToString();
            CollectionAssert.AreEqual(new[] { nameMissing }, Errors(Container.CreateEntity<ServiceLevel>()));
            CollectionAssert.AreEqual(new[] { nameMissing }, Errors(Container.CreateEntity<Service>()));

            ServiceLevel level = NewServiceLevel("Unique");
            ServiceLevel copy = Container.CreateEntity<ServiceLevel>();
            // Spaces around a taken name do not make it distinct, so the copy fails as already
            // existing.
            copy.Name = " " + level.Name + " ";
            CollectionAssert.AreEqual(new[] { new ConstraintViolation(CommonValidationLabels.PropertyAlreadyExist, "Name").ToString() }, Errors(copy));
            level.Deleted = true;
            // A deleted level reports only the deleted-entity error, in place of its other checks.
            CollectionAssert.AreEqual(new[] { CommonValidationLabels.CannotSaveOrDeleteDeletedEntity.ToString() }, Errors(level));

            // The working-hour check only asks for a time of day, so an end before the start passes.
            WorkingHour late = Container.CreateEntity<WorkingHour>();
            late.StartTime = new DateTime(2000, 1, 1, 23, 59, 0);
            late.EndTime = new DateTime(2000, 1, 1, 0, 0, 0);
            Assert.IsTrue(late.ValidateForCheckin().IsValid);
        }

        [Test]
        public void ServicesListByNameAndFilterDeletedOnes()
        {
            Service service = NewService("Network");
            ServiceRepository services = Container.Resolve<ServiceRepository>();
            // The names returned must already be in ordinal, case-sensitive order, so the list is
            // compared with an ordinal sort of itself.
            string[] names = services.GetOrderedByName().Cast<Service>().Select(s => s.Name).ToArray();
            CollectionAssert.Contains(names, service.Name);
            CollectionAssert.AreEqual(names.OrderBy(n => n, StringComparer.Ordinal).ToArray(), names);
            // maxresults limits an unfiltered list to two, so at least two live services must
            // exist for this to hold.
            Assert.AreEqual(2, services.FindByFilter(new NameValueCollection { { "maxresults", "2" } }).Count);

            using (var transaction = UnitOfWork.BeginTransaction())
            {
                Data.Delete(service);
                transaction.Commit();
            }
            // After the committed delete, the service is in the deleted list and absent from the
            // same empty filter on live services.
            CollectionAssert.Contains(services.GetDeletedServicesByFilter(new NameValueCollection()).Cast<Service>().Select(s => s.ID).ToArray(), service.ID);
            CollectionAssert.DoesNotContain(services.FindByFilter(new NameValueCollection()).Cast<Service>().Select(s => s.ID).ToArray(), service.ID);
        }
    }
}
