/*
 * Tests the attribute-driven IoC container. The types declared here carry Component, Service,
 * FactoryObject and dependency attributes. SetUp builds a container that scans the infrastructure
 * assembly together with this one and installs it as IoC.Container, which TearDown clears again.
 * The tests resolve objects by type or by name and check constructor wiring, named field
 * dependencies, the Initialize call and thread and request scopes. They also cover a factory
 * method that replaces the current-language label loader, and an object registered at run time.
 */
using System;
using System.Threading;
using Npgsql;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;
using Spring.Objects;

namespace Renridor.ServiceDesk.Tests.Infrastructure
{
    public abstract class Vehicle
    {
    }

    /// <summary>
    /// Car is registered under its own name and, through the Service attribute, as the object
    /// returned when Vehicle is requested.
    /// </summary>
    [Component(Name = "Test.Car")]
    [Service(Name = "Test.Vehicle", ServiceType = typeof (Vehicle))]
    public class Car : Vehicle
    {
    }

    /// <summary>
    /// The attribute gives no name, so the container lists Bicycle under the full name of its type.
    /// </summary>
    [Component]
    public class Bicycle : Vehicle
    {
    }

    [Component(Name = "Test.Garage")]
    public class Garage : IInitializable
    {
        /// <summary>
        /// The container fills this field with the object named Test.Car. ParkedWhenInitialized
        /// shows that this happens before Initialize runs.
        /// </summary>
        [DependencyOnObject(ObjectName = "Test.Car")]
        private Vehicle _parked;

        /// <summary>
        /// The container builds Garage through this constructor, passing its own Logger and itself
        /// as the IEntityFactory, as the tests check.
        /// </summary>
        internal Garage(Logger logger, IEntityFactory entityFactory)
        {
            Logger = logger;
            EntityFactory = entityFactory;
        }

        /// <summary>
        /// Any path through the parameterless constructor fails at once, so a working Garage has to
        /// come through the internal one.
        /// </summary>
        protected Garage()
        {
            throw new InvalidOperationException("Only for proxies.");
        }

        public Logger Logger { get; private set; }
        public IEntityFactory EntityFactory { get; private set; }
        public Vehicle Parked { get { return _parked; } }
        public bool ParkedWhenInitialized { get; private set; }

        /// <summary>
        /// Records whether the named dependency was already set at the point the container calls
        /// this.
        /// </summary>
        public void Initialize()
        {
            ParkedWhenInitialized = _parked != null;
        }
    }

    [Component(Scope = ObjectScope.Thread)]
    public class PerThread
    {
    }

    [Component(Scope = ObjectScope.Request)]
    public class PerRequest
    {
    }

    [FactoryObject]
    public class TestLabelLoaderFactory
    {
        /// <summary>
        /// Registered under the name the label lookup uses for the current language, so the label
        /// test below reads through GermanLabels.
        /// </summary>
        [FactoryMethod(ObjectName = "Identity.CurrentLanguageLabelLoader")]
        public static ILabelLoader Create()
        {
            return new GermanLabels();
        }

        private class GermanLabels : ILabelLoader
        {
            /// <summary>
            /// Returns German text for one fixed key and null for every other key. Labels without
            /// an entry then come out in English, as the test expects.
            /// </summary>
            public string Load(string guid)
            {
                return guid == "c92b8dc3-8048-42f6-96ec-144419a51b4f" ? "{0} muss angegeben werden." : null;
            }
        }
    }

    [TestFixture]
    public class ContainerTests
    {
        private IoCContainer _container;

        [SetUp]
        public void SetUp()
        {
            // Scanning this test assembly together with the infrastructure one is what registers
            // the test types declared above.
            _container = new IoCContainer(typeof (Logger).Assembly, typeof (ContainerTests).Assembly);
            IoC.Container = _container;
        }

        [TearDown]
        public void TearDown()
        {
            IoC.Container = null;
        }

        [Test]
        public void ResolvesAnInfrastructureComponentWiredToItsDependencies()
        {
            var explorer = IoC.Container.Resolve<PostgresDatabaseExplorer>();

            // The server settings come from the test configuration's "postgresServer" section.
            var connection = new NpgsqlConnectionStringBuilder(explorer.ConnectionString(explorer.EnumerateServers()[0], "helpdesk"));
            Assert.AreEqual("127.0.0.1", connection.Host);
            Assert.AreEqual("helpdesk", connection.Database);
            Assert.AreEqual("helpdesk", connection.Username);
            // Resolving the explorer a second time gives the same instance.
            Assert.AreSame(explorer, IoC.Container.Resolve<PostgresDatabaseExplorer>());
        }

        [Test]
        public void ResolvesHelpDeskClassesThroughTheirServicesAndInterfaces()
        {
            // Uses its own container over the help desk assembly. TearDown still clears the global
            // IoC.Container afterwards.
            var container = new IoCContainer(typeof (Logger).Assembly, typeof (ServiceDesk.HelpDesk.User).Assembly);
            IoC.Container = container;

            container.ValidateObjectDefinitions();
            Assert.IsInstanceOf<ServiceDesk.HelpDesk.RegularUser>(container.Resolve<ServiceDesk.HelpDesk.User>());
            Assert.IsInstanceOf<ServiceDesk.HelpDesk.ServiceLevelManagement.ServiceLevelRepository>(
                container.Resolve<INamedEntityRepository<ServiceDesk.HelpDesk.ServiceLevelManagement.ServiceLevel>>());
            // The data repository is one shared instance.
            Assert.AreSame(container.Resolve<IDataRepository>(), container.Resolve<IDataRepository>());
        }

        [Test]
        public void ConstructorDependenciesNamedMembersAndInitialize()
        {
            var garage = (Garage) _container.GetObjectByName("Test.Garage");

            Assert.AreSame(_container.Resolve<Logger>(), garage.Logger);
            Assert.AreSame(_container, garage.EntityFactory);
            Assert.IsInstanceOf<Car>(garage.Parked);
            Assert.IsTrue(garage.ParkedWhenInitialized);
            // Resolving Garage by type gives a different object from the one named Test.Garage.
            Assert.AreNotSame(garage, _container.Resolve<Garage>());
            Assert.AreEqual("Test.Garage", _container.GetNameForObject(garage));
            Assert.IsFalse(_container.IsObjectRegisteredInContainer(new object()));
            _container.ValidateObjectDefinitions();
        }

        [Test]
        public void ServiceTypeResolvesToItsServiceAndUnknownNamesFail()
        {
            // Vehicle resolves to Car through its Service registration, and the service name
            // Test.Vehicle also gives a Car. Unknown names and unregistered types throw
            // ArgumentException.
            Assert.IsInstanceOf<Car>(_container.Resolve<Vehicle>());
            Assert.IsInstanceOf<Car>(_container.GetObjectByName("Test.Vehicle"));
            Assert.IsInstanceOf<Bicycle>(_container.Resolve<Bicycle>());
            CollectionAssert.IsSupersetOf(_container.GetNamesOfAllRegisteredObjects(), new[] { "Test.Car", "Test.Vehicle", typeof (Bicycle).FullName });
            Assert.Throws<ArgumentException>(() => _container.GetObjectByName("Test.Nothing"));
            Assert.Throws<ArgumentException>(() => _container.Resolve<IUnregisteredService>());
        }

        public interface IUnregisteredService
        {
        }

        [Test]
        public void ScopesKeepOneObjectPerThreadAndPerRequest()
        {
            var perThread = _container.Resolve<PerThread>();
            var perRequest = _container.Resolve<PerRequest>();
            Assert.AreSame(perThread, _container.Resolve<PerThread>());
            Assert.AreSame(perRequest, _container.Resolve<PerRequest>());

            // A second thread resolves its own PerThread. Join makes that thread's write to
            // otherThreads visible before the asserts.
            object otherThreads = null;
            var thread = new Thread(() => otherThreads = _container.Resolve<PerThread>());
            thread.Start();
            thread.Join();
            Assert.IsNotNull(otherThreads);
            Assert.AreNotSame(perThread, otherThreads);

            ((ObjectScopeController) _container.ScopeController).EndRequest();
            // After EndRequest on the scope controller a new PerRequest is made, while the
            // thread-scoped object stays the same.
            Assert.AreNotSame(perRequest, _container.Resolve<PerRequest>());
            Assert.AreSame(perThread, _container.Resolve<PerThread>());
        }

        [Test]
        public void FactoryMethodGivesTheCurrentLanguageLabels()
        {
            // The known key gives the German text. PropertyMustNotExceed, which GermanLabels does
            // not know, comes out in English with Name and 9 filled in.
            Assert.AreEqual("{0} muss angegeben werden.", CommonValidationLabels.PropertyMustBeSpecified.ToString());
            Assert.AreEqual("Name must not exceed 9 characters.",
                new ConstraintViolation(CommonValidationLabels.PropertyMustNotExceed, "Name", 9).ToString());
        }

        [Test]
        public void ConfigurableObjectInstantiatorGivesTheConfiguredObject()
        {
            // Registered as a singleton with NameOfActualObjectToInstantiate set to Test.Vehicle.
            // Asking for Test.Configured therefore hands out a Car, not the instantiator itself.
            _container.RegisterObject("Test.Configured", typeof (ConfigurableObjectInstantiator), ObjectScope.Singleton,
                new MutablePropertyValues { { "NameOfActualObjectToInstantiate", "Test.Vehicle" } });

            Assert.IsInstanceOf<Car>(_container.GetObjectByName("Test.Configured"));
        }
    }
}
