/*
 * Defines a provider-neutral base for server and database discovery, connections, scripts and
 * parameters, which concrete subclasses implement. CreateDatabase and the ExecuteScript overload
 * build on those abstract members. They open a connection from a generated or given connection
 * string, then run a command or delegate to the connection-level ExecuteScript.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Renridor.ServiceDesk.Infrastructure.DataAccess
{
	public abstract class DatabaseExplorer
	{
		public abstract string ConnectionString(string server);
		public abstract string ConnectionString(string server, string database);
		public abstract string[] EnumerateServers();
		public abstract string[] EnumerateDatabases(string server);
		public abstract bool DatabaseExists(string server, string databaseName);
		public abstract void ExecuteScript(string script, IDbConnection connection);
		public abstract IDbConnection GetConnection(string connectionString);
		public abstract bool TableExists(string tableName, IDbConnection connection);
		public abstract IDbDataParameter CreateSqlParameter(string name, DbType type, object value);
		public abstract string NamedParameterList(params string[] parameters);

		public void CreateDatabase(string server, string databaseName)
		{
			// The name is formatted directly into the SQL text, so only word characters are
			// accepted. An empty name matches, and null skips the check.
			if (databaseName != null && !Regex.IsMatch(databaseName, @"^\w*$"))
			{
				throw new ArgumentException("Invalid database name", "databaseName");
			}
			string formattableStatement = "CREATE DATABASE {0}";
			string createDatabaseStatement = string.Format(formattableStatement, databaseName);
			// Connects with the server-only connection string, because the target database does
			// not exist yet.
			using(IDbConnection connection = GetConnection(ConnectionString(server)))
			{
				connection.Open();
				using (IDbCommand command = GetSqlCommand(createDatabaseStatement, connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Opens and disposes its own connection, so the abstract overload always receives an open
		/// connection.
		/// </summary>
		public void ExecuteScript(string script, string connectionString )
        {
            using ( IDbConnection connection = GetConnection(connectionString) )
            {
                connection.Open();
                ExecuteScript(script, connection);
            }
        }

		/// <summary>
		/// The caller owns the returned command and must dispose it.
		/// </summary>
		public IDbCommand GetSqlCommand(string command, IDbConnection connection)
		{
			IDbCommand sqlCommand = connection.CreateCommand();
			sqlCommand.CommandText = command;
			return sqlCommand;
		}
	}
}
