/*
 * The PostgreSQL database explorer, built on Npgsql. It does not discover servers: the one server,
 * the port, the credentials and the default database all come from the injected
 * IPostgresServerInfoProvider, which every connection string reads. Queries read the pg_database
 * and pg_class catalogs and use colon-prefixed parameters, the same form NamedParameterList
 * writes. The class is registered as a singleton component.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    [Component(Scope = ObjectScope.Singleton)]
    public class PostgresDatabaseExplorer : DatabaseExplorer
    {
        /// <summary>
        /// The provider is read again on every call, so changes to its values appear in later
        /// connection strings.
        /// </summary>
        private readonly IPostgresServerInfoProvider _serverinfoProvider;

        public PostgresDatabaseExplorer(IPostgresServerInfoProvider serverinfoProvider)
        {
            _serverinfoProvider = serverinfoProvider;
        }

        /// <summary>
        /// A server-level connection goes to the provider's DefaultDatabase. For example, server
        /// "db1", port 5432 and default "postgres" give
        /// "Server=db1;Port=5432;Database=postgres;...". The pool keeps between 1 and 20
        /// connections, the timeout is 15, and SSL is used when the server offers it.
        /// </summary>
        public override string ConnectionString(string server)
        {
            string postgressConnectionString = "Server={0};Port={1};Database={2};Userid={3};Password={4}; " +
                                        "Pooling=true;MinPoolSize=1;MaxPoolSize=20;Timeout=15;" +
                                        "SslMode=Prefer;";

            return string.Format(postgressConnectionString, server, _serverinfoProvider.Port, _serverinfoProvider.DefaultDatabase, _serverinfoProvider.User, _serverinfoProvider.Password);
        }

        /// <summary>
        /// Same template, with the given database in place of the default one.
        /// </summary>
        public override string ConnectionString(string server, string database)
        {
            string postgressConnectionString = "Server={0};Port={1};Database={2};Userid={3};Password={4}; " +
                                        "Pooling=true;MinPoolSize=1;MaxPoolSize=20;Timeout=15;" +
                                        "SslMode=Prefer;";

            return string.Format(postgressConnectionString, server, _serverinfoProvider.Port, database, _serverinfoProvider.User, _serverinfoProvider.Password);
        }

        /// <summary>
        /// Always returns a one-element array holding the configured server, even when that value
        /// is null or empty.
        /// </summary>
        public override string[] EnumerateServers()
        {
            return new[] { _serverinfoProvider.Server };
        }

        /// <summary>
        /// Lists databases except postgres, template0 and template1. As in the SQL Server version,
        /// any failure is swallowed and the names read so far are returned.
        /// </summary>
        public override string[] EnumerateDatabases(string server)
        {
            var results = new List<string>();

            try
            {
                using (IDbConnection conn = GetConnection(ConnectionString(server)))
                {
                    conn.Open();                    
                    using (IDbCommand command = GetSqlCommand("SELECT datname FROM pg_database", conn))
                    {
                        using (IDataReader rdr = command.ExecuteReader())
                        {                            
                            while (rdr.Read())
                            {
                                string databaseName = rdr[0] as string;

                                switch (databaseName)
                                {
                                    case "postgres":
                                    case "template1":
                                    case "template0":                                    
                                        break;
                                    default:
                                        results.Add(databaseName);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // No PostgreSQL installation found or failed to get any of them
            }

            return results.ToArray();
        }

        /// <summary>
        /// EXISTS returns one boolean row, which Convert.ToBoolean turns into the result. A null
        /// name is sent as an empty string, and connection errors reach the caller.
        /// </summary>
        public override bool DatabaseExists(string server, string databaseName)
        {
            string query = "SELECT EXISTS ( SELECT * FROM pg_database WHERE datname = :databaseName)";

            using (IDbConnection conn = GetConnection(ConnectionString(server)))
            {
                conn.Open();
                using (IDbCommand command = GetSqlCommand(query, conn))
                {
                    command.Parameters.Add(CreateSqlParameter("databaseName", DbType.String, databaseName ?? string.Empty));
                    return Convert.ToBoolean(command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Applies lower() to both sides, so the match ignores case, and counts only ordinary
        /// tables (relkind 'r') in any schema. For example, "Users" matches a table named users.
        /// </summary>
        public override bool TableExists(string tableName, IDbConnection connection)
        {
            string query = "SELECT EXISTS (SELECT * FROM pg_class c WHERE c.relkind='r' AND lower(c.relname)=lower(:tableName))";

            using (IDbCommand command = GetSqlCommand(query, connection))
            {
                command.Parameters.Add(CreateSqlParameter("tableName", DbType.String, tableName ?? string.Empty));
                return Convert.ToBoolean(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// An empty or whitespace-only script is skipped without touching the connection. Unlike
        /// the SQL Server version, GO lines are not removed, so the script is sent exactly as
        /// written.
        /// </summary>
        public override void ExecuteScript(string script, IDbConnection connection)
        {
            if (!string.IsNullOrEmpty(script.Trim()))
                using (IDbCommand command = GetSqlCommand(script, connection))
                {
                    command.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// Returns a connection that is not yet open; the caller opens and disposes it.
        /// </summary>
        public override IDbConnection GetConnection(string connectionString)
        {
            return new NpgsqlConnection(connectionString);
        }

        public override IDbDataParameter CreateSqlParameter(string name, DbType type, object value)
        {
            NpgsqlParameter parameter = new NpgsqlParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            return parameter;
        }

        /// <summary>
        /// Same join as the SQL Server version, but with colons. For example, ("a","b") gives ":a,
        /// :b", and no arguments give an empty string.
        /// </summary>
        public override string NamedParameterList(params string[] parameters)
        {
            string returnValue = "";
            for (int i = 0; i < parameters.Length; i++)
            {
                returnValue += ":" + parameters[i];                
                if (i != parameters.Length -1)
                    returnValue += ", ";
            }
            return returnValue;
        }
    }
}
