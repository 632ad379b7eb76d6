using System;
using System.Web;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;
using Renridor.ServiceDesk.Infrastructure.Web;

// These tests touch the process-wide ASP.NET cache (the scheduler clears it). Under Mono, the first use of
// HttpRuntime in a test host swaps in the web configuration system, after which the test assembly's own
// configuration sections can no longer be read; their namespace therefore sorts after the other tests.
namespace Renridor.ServiceDesk.Tests.Scheduling
{
    [TestFixture]
    public class CacheHelperTests
    {
        [SetUp]
        public void SetUp()
        {
            IoC.Container = new IoCContainer(typeof (CacheHelper).Assembly);
        }

        [TearDown]
        public void TearDown()
        {
            IoC.Container = null;
        }

        [Test]
        public void CacheWorksOutsideAWebRequestAndClearsOnlyItsOwnKeys()
        {
            string otherApplication = Guid.NewGuid() + "-URI-page";
            HttpRuntime.Cache.Insert(otherApplication, "theirs");

            CacheHelper.Add("page", CacheHelper.KeyType.URI, "mine");
            CacheHelper.Add("labels", CacheHelper.KeyType.NavigationLabels, "text");
            Assert.AreEqual("mine", CacheHelper.Get("page", CacheHelper.KeyType.URI));
            CacheHelper.Add("page", CacheHelper.KeyType.URI, "replaced");
            Assert.AreEqual("replaced", CacheHelper.Get("page", CacheHelper.KeyType.URI));

            CacheHelper.Deletes(CacheHelper.KeyType.URI);
            Assert.IsNull(CacheHelper.Get("page", CacheHelper.KeyType.URI));
            Assert.AreEqual("text", CacheHelper.Get("labels", CacheHelper.KeyType.NavigationLabels));

            CacheHelper.Deletes();
            Assert.IsNull(CacheHelper.Get("labels", CacheHelper.KeyType.NavigationLabels));
            Assert.AreEqual("theirs", HttpRuntime.Cache.Get(otherApplication));
            HttpRuntime.Cache.Remove(otherApplication);
        }
    }
}
