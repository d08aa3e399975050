// Stand-in for the Welririx framework's data layer (Welririx.Core.Data) on SQLite: the METADATA and CORE databases
// are files in the data folder, attached under those names so that the project's SQL runs as written.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using Welririx.Core.Data.DBConnectionHelper;

namespace Welririx.Core.Data
{
	public enum ComparisonOperator
	{
		Equal,
		Like,
		StartWith
	}

	/// <summary>One condition of a search: a property path, an operator and a value.</summary>
	[Serializable]
	public abstract class IDOperative
	{
		public string CommonID { get; protected set; }
		public ComparisonOperator Operator { get; protected set; }
		public object Value { get; protected set; }
	}

	/// <summary>A condition on a property path of a family's component, e.g. ("Core", "EventHandler.Event.Name").</summary>
	[Serializable]
	public class IDOperativeByCommonID : IDOperative
	{
		public string Family { get; private set; }

		public IDOperativeByCommonID( string family, string commonId, ComparisonOperator op, object value )
		{
			Family = family;
			CommonID = commonId;
			Operator = op;
			Value = value;
		}
	}

	[Serializable]
	public class DBOperativeCollection : Collection<IDOperative>
	{
	}

	public static class DataServices
	{
		private static DataProvider s_provider;

		/// <summary>The folder of the database files: the DataFolder setting, relative to the site, App_Data by default.</summary>
		public static string DataFolder
		{
			get
			{
				string folder = ConfigurationManager.AppSettings["DataFolder"] ?? "App_Data";
				return Path.Combine( LocalStrings.SiteFolder, folder );
			}
		}

		/// <summary>The one provider of this application.</summary>
		public static DataProvider DefaultProvider
		{
			get { return s_provider ?? ( s_provider = new DataProvider() ); }
		}

		internal static SqliteConnection Open()
		{
			Directory.CreateDirectory( DataFolder );
			string metadata = Path.Combine( DataFolder, "metadata.db" );
			string core = Path.Combine( DataFolder, "core.db" );
			bool create = !File.Exists( metadata ) || !File.Exists( core );

			SqliteConnection connection = new SqliteConnection( "Data Source=:memory:" );
			connection.Open();
			Run( connection, string.Format( "ATTACH DATABASE '{0}' AS METADATA; ATTACH DATABASE '{1}' AS CORE;",
				metadata.Replace( "'", "''" ), core.Replace( "'", "''" ) ) );
			if ( create )
			{
				Run( connection, ReadScript( "schema.sql" ) );
				Run( connection, ReadScript( "sample.sql" ) );
			}
			return connection;
		}

		private static string ReadScript( string name )
		{
			using ( Stream stream = typeof( DataServices ).Assembly.GetManifestResourceStream( name ) )
			using ( StreamReader reader = new StreamReader( stream ) )
				return reader.ReadToEnd();
		}

		private static void Run( SqliteConnection connection, string sql )
		{
			using ( SqliteCommand cmd = connection.CreateCommand() )
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		public static Result ExecSQL( DataProvider provider, string sql, IDictionary parms, out IDataReader reader )
		{
			reader = null;
			try
			{
				reader = provider.CreateCommand( sql, parms ).ExecuteReader();
				return Result.Success;
			}
			catch ( Exception e )
			{
				return new Result( 1, ResultSeverity.Error, e.Message + " in " + sql, e );
			}
		}

		public static Result ExecSQL( DataProvider provider, string sql, IDictionary parms, out int rows )
		{
			rows = 0;
			try
			{
				rows = provider.CreateCommand( sql, parms ).ExecuteNonQuery();
				return Result.Success;
			}
			catch ( Exception e )
			{
				return new Result( 1, ResultSeverity.Error, e.Message + " in " + sql, e );
			}
		}
	}
}

namespace Welririx.Core.Data.DBConnectionHelper
{
	/// <summary>The connection to the attached databases, with nested transactions.</summary>
	public class DataProvider
	{
		private SqliteConnection m_connection;
		private SqliteTransaction m_transaction;
		private int m_depth;

		public SqliteConnection Connection
		{
			get
			{
				if ( m_connection == null )
					m_connection = DataServices.Open();
				return m_connection;
			}
		}

		public SqliteCommand CreateCommand( string sql, IDictionary parms )
		{
			SqliteCommand cmd = Connection.CreateCommand();
			cmd.CommandText = sql;
			cmd.Transaction = m_transaction;
			if ( parms != null )
			{
				foreach ( DictionaryEntry p in parms )
					cmd.Parameters.Add( new SqliteParameter( (string)p.Key, p.Value ?? DBNull.Value ) );
			}
			return cmd;
		}

		public Result BeginTransaction()
		{
			if ( m_depth++ == 0 )
				m_transaction = Connection.BeginTransaction();
			return Result.Success;
		}

		public Result CommitTransaction()
		{
			if ( m_depth > 0 && --m_depth == 0 )
			{
				m_transaction.Commit();
				m_transaction = null;
			}
			return Result.Success;
		}

		public Result RollBackTransaction()
		{
			if ( m_depth > 0 )
			{
				m_depth = 0;
				m_transaction.Rollback();
				m_transaction = null;
			}
			return Result.Success;
		}
	}

}
