/*
 * Finds and inspects SQL Server instances for the DatabaseExplorer base, always connecting with
 * Windows integrated security (SSPI). Server discovery first reads instance names from the native
 * registry key, and only if that throws it reads the Wow6432Node key. If neither gives a name, it
 * tries to open connections to (local) and then to (local)\SQLEXPRESS. Database listing, database
 * existence checks and table checks run queries against master.dbo.sysdatabases and
 * INFORMATION_SCHEMA.TABLES, and their parameters use the @ prefix that NamedParameterList also
 * writes. The class is registered as a singleton component and keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;
using Renridor.ServiceDesk.Infrastructure.DependencyInjection;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
    [Component(Scope = ObjectScope.Singleton)]
    public class MsSqlDatabaseExplorer : DatabaseExplorer
    {
        /// <summary>
        /// Server-level connection with no database, used for listing databases and checking
        /// whether one exists. For example, "(local)" gives "data source=(local);Integrated
        /// Security=SSPI;".
        /// </summary>
        public override string ConnectionString(string server)
        {
            const string msSqlConnectionString = "data source={0};Integrated Security=SSPI;";
            return string.Format(msSqlConnectionString, server);
        }

        /// <summary>
        /// Same as above with the database appended. For example, "srv" and "Db" give "data
        /// source=srv;Integrated Security=SSPI;database=Db;".
        /// </summary>
        public override string ConnectionString(string server, string database)
        {
            const string msSqlConnectionString = "data source={0};Integrated Security=SSPI;database={1};";
            return string.Format(msSqlConnectionString, server, database);
        }

        /// <summary>
        /// An empty registry result does not throw, so the Wow6432Node read is skipped in that
        /// case, but the connection probes below still run.
        /// </summary>
        public override string[] EnumerateServers()
        {
            var results = new List<string>();

            try
            {
                results.AddRange(EnumerateServersFromRegistry());
            }
            catch
            {
                // A failure here is swallowed and leaves results empty, so the probes below take
                // over.
                try
                {
                    results.AddRange(EnumerateSqlServersWow6432Node());
                }
                catch
                {
                    // No wind32on64 installation found or failed to get any of them (x64 OS only)
                }
            }

            // A candidate counts only if a connection to it actually opens. If (local) opens,
            // SQLEXPRESS is not tried. If both fail, the call ends with an exception that asks for
            // a connection string in web.config.
            if (results.Count == 0)
            {
                // Try connect to better known default instances
                try
                {
                    using (SqlConnection conn = new SqlConnection(ConnectionString("(local)")))
                    {
                        conn.Open();
                        results.Add("(local)");
                    }
                }
                catch
                {
                    try
                    {
                        using (SqlConnection conn = new SqlConnection(ConnectionString("(local)\\SQLEXPRESS")))
                        {
                            conn.Open();
                            results.Add("(local)\\SQLEXPRESS");
                        }
                    }
                    catch
                    {
                        throw new Exception(
                            "No SQL servers found or we can not find in registry RegistryKey 'InstalledInstances'. Please try write SQL connection string to 'web.config' as described in help od Renridor Help Desk.");
                    }
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Reads the InstalledInstances multi-string value under the native SQL Server key. A
        /// missing key or value, and a value that is not an array, all lead to the same generic
        /// exception, which EnumerateServers catches.
        /// </summary>
        private string[] EnumerateServersFromRegistry()
        {
            try
            {
                var results = new List<string>();

                using (RegistryKey sqlServerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    object installedInstances = sqlServerKey.GetValue("InstalledInstances");
                    if (installedInstances is Array)
                    {
                        string[] instanceNames = installedInstances as string[];
                        // The default instance MSSQLSERVER, compared case-insensitively, maps to
                        // "(local)", and any other name maps to a named instance. For example,
                        // {"MSSQLSERVER","SQLEXPRESS"} gives "(local)" and "(local)\SQLEXPRESS".
                        foreach (string instanceName in instanceNames)
                            if (string.Compare(instanceName, "MSSQLSERVER", true) == 0)
                                results.Add("(local)");
                            else
                                results.Add("(local)\\" + instanceName);
                        return results.ToArray();
                    }

                    throw new Exception(
                        "No SQL servers found or we can not find in registry RegistryKey 'InstalledInstances'.");
                }
            }
            catch
            {
                throw new Exception(
                    "No SQL servers found or we can not find in registry RegistryKey 'InstalledInstances'.");
            }
        }

        /// <summary>
        /// Same as EnumerateServersFromRegistry, but under the Wow6432Node key, where 64-bit
        /// Windows keeps the registry entries of 32-bit programs.
        /// </summary>
        private static string[] EnumerateSqlServersWow6432Node()
        {
            try
            {
                var results = new List<string>();

                using (
                    RegistryKey sqlServerKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server"))
                {
                    object installedInstances = sqlServerKey.GetValue("InstalledInstances");
                    if (installedInstances is Array)
                    {
                        string[] instanceNames = installedInstances as string[];
                        foreach (string instanceName in instanceNames)
                            if (string.Compare(instanceName, "MSSQLSERVER", true) == 0)
                                results.Add("(local)");
                            else
                                results.Add("(local)\\" + instanceName);
                        return results.ToArray();
                    }

                    throw new Exception(
                        "No SQL servers found or we can not find in registry RegistryKey 'InstalledInstances'.");
                }
            }
            catch (Exception)
            {
                throw new Exception(
                    "No SQL servers found or we can not find in registry RegistryKey 'InstalledInstances'.");
            }
        }

        /// <summary>
        /// Lists user databases by leaving out model, master, msdb and tempdb. Any failure, such as
        /// an unreachable server or refused access, is swallowed, and the names read up to that
        /// point are returned, which may be an empty array.
        /// </summary>
        public override string[] EnumerateDatabases(string server)
        {
            var results = new List<string>();

            try
            {
                using (
                    SqlConnection conn = new SqlConnection(ConnectionString(server)))
                {
                    conn.Open();
                    using (SqlCommand command = new SqlCommand("SELECT name FROM master.dbo.sysdatabases", conn))
                    {
                        using (SqlDataReader rdr = command.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string databaseName = rdr[0] as string;

                                switch (databaseName)
                                {
                                    case "model":
                                    case "master":
                                    case "msdb":
                                    case "tempdb":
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
                // No SQL Server installation found or failed to get any of them
            }

            return results.ToArray();
        }
        
        /// <summary>
        /// A null name is sent as an empty string. Connection and query errors are not caught here
        /// and reach the caller.
        /// </summary>
        public override bool DatabaseExists(string server, string databaseName)
        {
            string query = "SELECT COUNT(*) FROM master.dbo.sysdatabases WHERE name = @databaseName";

            using (SqlConnection conn = new SqlConnection(ConnectionString(server)))
            {
                conn.Open();
                using (SqlCommand command = new SqlCommand(query, conn))
                {
                    command.Parameters.Add(CreateSqlParameter("@databaseName", DbType.String, databaseName ?? string.Empty));
                    return Convert.ToInt32(command.ExecuteScalar()) != 0;
                }
            }
        }

        public override void ExecuteScript(string script, IDbConnection connection)
        {
            // Removes lines that hold only GO, because GO is a batch separator for client tools
            // and not T-SQL. The match is case-sensitive, so a lowercase "go" line stays. The rest
            // of the script is then sent as one batch; for example, "CREATE TABLE
            // A(...)\nGO\nINSERT ..." runs as a single command.
            script = System.Text.RegularExpressions.Regex.Replace(script, @"^\s*GO\s*$", "", System.Text.RegularExpressions.RegexOptions.Multiline);

            // The connection must be an open SqlConnection owned by the caller; any other
            // connection type makes the cast throw InvalidCastException.
            using (SqlCommand cmd = new SqlCommand(script, (SqlConnection) connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public override IDbConnection GetConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Looks only for base tables, not views, in the connection's current database. The IF
        /// EXISTS form always returns one int row, 1 or 0, so the cast to int always has a value to
        /// read.
        /// </summary>
        public override bool TableExists(string tableName, IDbConnection connection)
        {
            string query =
                @" IF EXISTS (SELECT 1 
                                FROM INFORMATION_SCHEMA.TABLES 
                                WHERE TABLE_TYPE='BASE TABLE' 
                                AND TABLE_NAME=@tableName) 
                                    SELECT 1 
                            ELSE 
                                SELECT 0";

            using (SqlCommand cmd = new SqlCommand(query, (SqlConnection) connection))
            {
                cmd.Parameters.Add(CreateSqlParameter("@tableName", DbType.String, tableName ?? string.Empty));
                return ((int) cmd.ExecuteScalar() == 1);
            }
        }

        /// <summary>
        /// The name is stored as given, so callers include the @ prefix that the query text uses.
        /// </summary>
        public override IDbDataParameter CreateSqlParameter(string name, DbType type, object value)
        {
            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            return parameter;
        }

        public override string NamedParameterList(params string[] parameters)
        {
            string returnValue = string.Empty;
            for (int i = 0; i < parameters.Length; i++)
            {
                returnValue += "@" + parameters[i];
                if (i != parameters.Length - 1)
                    returnValue += ", ";
            }
            return returnValue;
        }
    }
}
