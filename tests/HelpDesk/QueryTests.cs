/*
 * Tests the query types that Data.Find and FindUniqueResult take: criteria, HQL, SQL and full-text
 * queries, and the IQueryResult they return, with its counts, paging and sorting. SetUp saves
 * three categories named with one prefix plus "b", "a" and "C", in that order. The prefix selects
 * exactly this test's rows, and the last letter tells them apart.
 */
using System.Linq;
using NHibernate.Criterion;
using NUnit.Framework;
using Renridor.ServiceDesk.HelpDesk;
using Renridor.ServiceDesk.Infrastructure.DataAccess;

namespace Renridor.ServiceDesk.Tests.HelpDesk
{
    [TestFixture]
    public class QueryTests : DatabaseTest
    {
        private string _prefix;

        [SetUp]
        public void CreateCategories()
        {
            _prefix = Unique("Q");
            foreach (string name in new[] { "b", "a", "C" })
            {
                Category category = Container.CreateEntity<Category>();
                category.Name = _prefix + name;
                Save(category);
            }
        }

        /// <summary>
        /// Reduces each category to the last character of its name, which is the letter SetUp added
        /// after the prefix.
        /// </summary>
        private static string[] Names(System.Collections.IEnumerable categories)
        {
            return categories.Cast<Category>().Select(c => c.Name.Substring(c.Name.Length - 1)).ToArray();
        }

        [Test]
        public void CriteriaQueryListsCountsPagesAndSortsText()
        {
            IQueryResult result = Data.Find(CriteriaQuery.For<Category>().AddAnd(Restrictions.Like("Name", _prefix + "%")));

            Assert.AreEqual(3, result.Count);
            Assert.AreEqual(3, result.TotalCount);
            // GetItems(1, 2) returns two of the three rows, which fits a first index of 1 and a
            // row count of 2.
            Assert.AreEqual(2, result.GetItems(1, 2).Cast<object>().Count());
            // "C" sorts after "a" and "b" even though upper-case letters come first in ordinal
            // order, so the text sort must ignore case.
            CollectionAssert.AreEqual(new[] { "a", "b", "C" }, Names(result.GetItems(0, 3, "Name", OrderDirection.Asc)));
            CollectionAssert.AreEqual(new[] { "C", "b" }, Names(result.GetItems(0, 2, "Name", OrderDirection.Desc)));
        }

        [Test]
        public void SortedPagingFollowsAnAssociation()
        {
            Incident first = NewIncident("First");
            Incident second = NewIncident("Second");
            // The "zz " prefix makes the first incident's account name sort first in descending
            // order, so sorting on "Data.Account.Name" must follow the incident's account.
            first.Data.Account.Name = "zz " + first.Data.Account.Name;
            Save(first.Data.Account);
            Save(first);
            Save(second);

            IQueryResult result = Data.Find(CriteriaQuery.For<Incident>().AddAnd(Restrictions.In("ID", new[] { first.ID, second.ID })));

            CollectionAssert.AreEqual(new[] { first.ID, second.ID },
                result.GetItems(0, 2, "Data.Account.Name", OrderDirection.Desc).Cast<Incident>().Select(i => i.ID).ToArray());
        }

        [Test]
        public void HqlAndSqlQueriesTakeNamedParameters()
        {
            Category a = (Category) Data.FindUniqueResult(new HqlQuery("FROM Category c WHERE c.Name = :name", "name", _prefix + "a"));
            Assert.AreEqual(_prefix + "a", a.Name);
            Assert.AreEqual(3, Data.Find(new HqlQuery("FROM Category c WHERE c.Name LIKE :prefix", "prefix", _prefix + "%")).TotalCount);

            // This query selects only the name column, so each row is a plain string.
            IQueryResult names = Data.Find(new SqlQuery("SELECT name FROM category WHERE name LIKE :prefix", "prefix", _prefix + "%"));
            CollectionAssert.AreEquivalent(new[] { _prefix + "a", _prefix + "b", _prefix + "C" }, names.Cast<string>().ToArray());
            Assert.AreEqual(1, names.GetItems(1, 1).Cast<object>().Count());
            Assert.AreEqual(3, Data.Find(new SqlQuery("SELECT name FROM category WHERE name LIKE :prefix", "prefix", _prefix + "%")).TotalCount);
            // A query text that starts at FROM, with no SELECT, still gives the total count of 3.
            Assert.AreEqual(3, Data.Find(new SqlQuery("FROM category WHERE name LIKE :prefix", "prefix", _prefix + "%")).TotalCount);
        }

        [Test]
        public void FullTextQueryRunsItsCriteria()
        {
            FullTextQuery query = FullTextQuery.For<Category>();
            // With the rows ordered by ID, the first row must be "b", the category SetUp saved
            // first.
            query.Criteria.Add(Restrictions.Like("Name", _prefix + "%")).AddOrder(Order.Asc("ID"));

            IQueryResult result = Data.Find(query);

            Assert.AreEqual(3, result.TotalCount);
            CollectionAssert.AreEqual(new[] { "b" }, Names(result.GetItems(0, 1)));
        }
    }
}
