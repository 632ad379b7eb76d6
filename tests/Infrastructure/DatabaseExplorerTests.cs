/*
 * Runs the PostgreSQL database explorer against the server from the test configuration. SetUp
 * installs a new container, resolves the explorer and takes the single server it enumerates. Tests
 * that create a database give it a random name and drop it in a finally block, so a failed
 * assertion leaves no database behind. The other tests check parameter naming, connection
 * encryption, the database list, and how bad names and unreachable hosts are handled.
 */
using System;
using System.Data;
using System.Linq;
using Npgsql;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.Core;
using Renridor.ServiceDesk.Infrastructure.DataAccess;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Tests.Infrastructure
{
    /// <summary>
    /// The PostgreSQL explorer with the server and login of the test configuration's "postgresServer"
    /// section; that login must be allowed to create databases.
    /// </summary>
    [TestFixture]
    public class DatabaseExplorerTests
    {
        private DatabaseExplorer _explorer;
        private string _server;

        [SetUp]
        public void SetUp()
        {
            IoC.Container = new IoCContainer(typeof (Logger).Assembly, typeof (ServiceDesk.HelpDesk.User).Assembly);
            _explorer = IoC.Container.Resolve<PostgresDatabaseExplorer>();
            // Single throws unless exactly one server is enumerated.
            _server = _explorer.EnumerateServers().Single();
        }

        [TearDown]
        public void TearDown()
        {
            IoC.Container = null;
        }

        private static string NewDatabaseName()
        {
            // Gives explorer_ followed by ten lowercase hex digits from a GUID, for example
            // explorer_3f2a9c01d4. The name needs no quoting, and PostgreSQL's folding of unquoted
            // names to lower case leaves it unchanged, so it is listed under the same spelling.
            return "explorer_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private void Drop(string database)
        {
            // Runs against the default database, because a database cannot be dropped while
            // connected to it. WITH (FORCE) drops it even if other sessions are still attached. IF
            // EXISTS keeps a repeated drop from failing.
            _explorer.ExecuteScript("DROP DATABASE IF EXISTS " + database + " WITH (FORCE)", _explorer.ConnectionString(_server));
        }

        [Test]
        public void CreatesADatabaseRunsAScriptAndFindsItsTable()
        {
            string database = NewDatabaseName();
            Assert.IsFalse(_explorer.DatabaseExists(_server, database));
            _explorer.CreateDatabase(_server, database);
            try
            {
                Assert.IsTrue(_explorer.DatabaseExists(_server, database));
                CollectionAssert.Contains(_explorer.EnumerateDatabases(_server), database);

                // One script holds two statements. The table is created as Ticket but found as
                // TICKET, and later note as well, so the existence check ignores case.
                _explorer.ExecuteScript("CREATE TABLE Ticket (id int); INSERT INTO Ticket VALUES (7);", _explorer.ConnectionString(_server, database));
                using (IDbConnection connection = _explorer.GetConnection(_explorer.ConnectionString(_server, database)))
                {
                    connection.Open();
                    Assert.IsTrue(_explorer.TableExists("TICKET", connection));
                    Assert.IsFalse(_explorer.TableExists("Nothing", connection));
                    // A script of only whitespace is accepted, and running scripts on a connection
                    // passed in leaves that connection open.
                    _explorer.ExecuteScript("  \n ", connection);
                    _explorer.ExecuteScript("CREATE TABLE Note (id int)", connection);
                    Assert.IsTrue(_explorer.TableExists("note", connection));
                    Assert.AreEqual(ConnectionState.Open, connection.State);
                }
            }
            finally
            {
                Drop(database);
            }
            Assert.IsFalse(_explorer.DatabaseExists(_server, database));
        }

        [Test]
        public void ParametersAreNamedWithAColon()
        {
            // Names are joined with a colon prefix and a comma, and no names give an empty string.
            // CreateSqlParameter takes the name without the colon.
            Assert.AreEqual(":a, :b", _explorer.NamedParameterList("a", "b"));
            Assert.AreEqual("", _explorer.NamedParameterList());

            using (IDbConnection connection = _explorer.GetConnection(_explorer.ConnectionString(_server)))
            {
                connection.Open();
                using (IDbCommand command = _explorer.GetSqlCommand("SELECT " + _explorer.NamedParameterList("number", "text"), connection))
                {
                    command.Parameters.Add(_explorer.CreateSqlParameter("number", DbType.Int32, 42));
                    command.Parameters.Add(_explorer.CreateSqlParameter("text", DbType.String, "desk"));
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        Assert.IsTrue(reader.Read());
                        Assert.AreEqual(42, reader.GetInt32(0));
                        Assert.AreEqual("desk", reader.GetString(1));
                    }
                }
            }
        }

        [Test]
        public void ConnectionIsEncryptedWhenTheServerOffersIt()
        {
            using (IDbConnection connection = _explorer.GetConnection(_explorer.ConnectionString(_server)))
            {
                connection.Open();
                // Compares the session's ssl flag with the server's ssl setting. The check passes
                // when the connection is encrypted exactly when the server has SSL switched on.
                using (IDbCommand command = _explorer.GetSqlCommand("SELECT ssl = (current_setting('ssl') = 'on') FROM pg_stat_ssl WHERE pid = pg_backend_pid()", connection))
                {
                    Assert.IsTrue((bool) command.ExecuteScalar());
                }
            }
        }

        [Test]
        public void ListsOnlyUserDatabasesFromTheDefaultDatabase()
        {
            // Without a database name the connection string points at postgres. The list must
            // leave out postgres and the two template databases, yet still not be empty.
            Assert.AreEqual("postgres", new NpgsqlConnectionStringBuilder(_explorer.ConnectionString(_server)).Database);

            string[] databases = _explorer.EnumerateDatabases(_server);
            CollectionAssert.IsNotEmpty(databases);
            CollectionAssert.IsEmpty(databases.Intersect(new[] { "postgres", "template0", "template1" }));
        }

        [Test]
        public void BadNamesAndUnknownServersFail()
        {
            // A name with a semicolon is refused with ArgumentException. An empty name gets as far
            // as the server and fails with PostgresException. A null name counts as not existing.
            Assert.Throws<ArgumentException>(() => _explorer.CreateDatabase(_server, "x; DROP DATABASE postgres"));
            Assert.Throws<PostgresException>(() => _explorer.CreateDatabase(_server, ""));
            Assert.IsFalse(_explorer.DatabaseExists(_server, null));

            // The .invalid top-level domain never resolves. Listing databases there gives an empty
            // array, while the existence check throws.
            string nowhere = "nowhere.invalid";
            CollectionAssert.IsEmpty(_explorer.EnumerateDatabases(nowhere));
            Assert.That(() => _explorer.DatabaseExists(nowhere, "postgres"), Throws.Exception);
        }
    }
}
