// Stand-in for the Welririx framework: business components that read and write one table each, their collections,
// the current user and the small helpers that the components' callers use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Welririx.Core.Attributes;
using Welririx.Core.AccessControlManagement;
using Welririx.Core.Data;
using Welririx.Core.Data.DBConnectionHelper;

namespace Welririx.Core
{
	public interface IReadOnlyComponent
	{
		bool IsLoaded { get; }
		Result Load();
		Result LoadByKey();
		Result LoadByID();
	}

	public interface IComponent : IReadOnlyComponent
	{
		Result Add();
		Result Update();
		Result Delete();
		Result Clear();
		Result BeginTransaction();
		Result BeginTransaction( string name );
		Result CommitTransaction();
		Result CommitTransaction( string name );
		Result RollBackTransaction();
		Result RollBackTransaction( string name );
	}

	/// <summary>The components that the current applet works on, each under an ID.</summary>
	public class CompList
	{
		private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();

		public void Add( object component, string id )
		{
			m_items[id] = component;
		}

		public void Add( string id, object component )
		{
			m_items[id] = component;
		}

		public object GetByID( string id )
		{
			object component;
			m_items.TryGetValue( id, out component );
			return component;
		}

		public T GetById<T>( string id ) where T : class
		{
			return GetByID( id ) as T;
		}

		public void Clear()
		{
			m_items.Clear();
		}
	}

	public static class Converter
	{
		public static string CastToString( object value )
		{
			return value == null || value is DBNull ? "" : Convert.ToString( value );
		}
	}

	public static class StringExtensions
	{
		public static bool IsNullOrWhitespace( this string value )
		{
			return string.IsNullOrWhiteSpace( value );
		}
	}
}

namespace Welririx.Core.AccessControlManagement
{
	/// <summary>The user of the session. The licence checks always answer no.</summary>
	public class User
	{
		public DataProvider UsersDefaultProvider
		{
			get { return DataServices.DefaultProvider; }
		}

		public DataProvider GetProvider()
		{
			return UsersDefaultProvider;
		}

		public bool HasLicense( string licenseName )
		{
			return false;
		}

		public bool HasPurchasedServerLicense( string licenseName )
		{
			return false;
		}
	}

}

namespace Welririx.Core.Business
{
	/// <summary>The table column behind a component property.</summary>
	[AttributeUsage( AttributeTargets.Property )]
	public class ColumnAttribute : Attribute
	{
		public string Name { get; private set; }
		public ColumnAttribute( string name ) { Name = name; }
	}

	/// <summary>A property that is another component, found by the key held in the named column.</summary>
	[AttributeUsage( AttributeTargets.Property )]
	public class RelationAttribute : Attribute
	{
		public string Column { get; private set; }
		public RelationAttribute( string column ) { Column = column; }
	}

	/// <summary>A component: one row of its table, identified by its key or by its ID columns.</summary>
	public abstract class Component : IComponent
	{
		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

		[ClientVisibility( ClientVisibility.VisibilityLevel.Formula )]
		public User CurrentUser { get; set; }

		/// <summary>True once the component has been read from or written to its table.</summary>
		public bool IsLoaded { get; private set; }

		internal abstract string TableName { get; }
		internal abstract string KeyColumn { get; }
		internal virtual string[] IDColumns { get { return new[] { KeyColumn }; } }

		internal DataProvider Provider
		{
			get { return DataServices.DefaultProvider; }
		}

		internal int KeyValue
		{
			get { return GetInt( KeyColumn ); }
			set { SetValue( KeyColumn, value ); }
		}

		protected string GetString( string column )
		{
			object value;
			return m_values.TryGetValue( column, out value ) && value != null ? Convert.ToString( value ) : "";
		}

		protected int GetInt( string column )
		{
			object value;
			return m_values.TryGetValue( column, out value ) && value != null ? Convert.ToInt32( value ) : 0;
		}

		protected bool GetBool( string column )
		{
			object value;
			return m_values.TryGetValue( column, out value ) && value != null && Convert.ToInt32( value ) != 0;
		}

		protected void SetValue( string column, object value )
		{
			m_values[column] = value;
		}

		/// <summary>The value of a property path ("Event.Name") or of a column.</summary>
		internal object GetFieldValue( string field )
		{
			object current = this;
			foreach ( string part in field.Split( '.' ) )
			{
				if ( current == null )
					return null;
				PropertyInfo property = current.GetType().GetProperty( part );
				if ( property != null )
					current = property.GetValue( current, null );
				else if ( current is Component )
				{
					object value;
					( (Component)current ).m_values.TryGetValue( part, out value );
					current = value;
				}
				else
					return null;
			}
			return current;
		}

		internal void Fill( IDataRecord record )
		{
			m_values.Clear();
			for ( int i = 0; i < record.FieldCount; i++ )
			{
				object value = record.IsDBNull( i ) ? null : record.GetValue( i );
				if ( value is long && (long)value <= int.MaxValue && (long)value >= int.MinValue )
					value = (int)(long)value;
				m_values[record.GetName( i )] = value;
			}
			IsLoaded = true;
			OnLoaded();
		}

		/// <summary>Called when the row has been read.</summary>
		protected virtual void OnLoaded()
		{
		}

		/// <summary>Called before the row is written as a new one.</summary>
		protected virtual void OnAdding()
		{
		}

		public Result Load()
		{
			return KeyValue > 0 ? LoadByKey() : LoadByID();
		}

		public Result LoadByKey()
		{
			return Select( KeyColumn + " = @p0", new Hashtable { { "@p0", KeyValue } } );
		}

		public Result LoadByID()
		{
			Hashtable parms = new Hashtable();
			List<string> where = new List<string>();
			foreach ( string column in IDColumns )
			{
				where.Add( "UPPER(" + column + ") = UPPER(@" + column + ")" );
				parms["@" + column] = GetString( column );
			}
			return Select( string.Join( " AND ", where ), parms );
		}

		private Result Select( string where, Hashtable parms )
		{
			IDataReader reader;
			Result result = DataServices.ExecSQL( Provider, "SELECT * FROM " + TableName + " WHERE " + where + " LIMIT 1", parms, out reader );
			if ( result.HasFailed )
				return result;
			using ( reader )
			{
				if ( !reader.Read() )
					return Result.NoDataFound;
				Fill( reader );
			}
			return Result.Success;
		}

		/// <summary>The columns that a write sets: all but the key, each with its parameter in parms.</summary>
		private List<string> WrittenColumns( Hashtable parms )
		{
			List<string> columns = m_values.Keys.Where( c => !c.Equals( KeyColumn, StringComparison.OrdinalIgnoreCase ) ).ToList();
			foreach ( string column in columns )
				parms["@" + column] = m_values[column];
			return columns;
		}

		public Result Add()
		{
			OnAdding();
			Hashtable parms = new Hashtable();
			List<string> columns = WrittenColumns( parms );
			string sql = string.Format( "INSERT INTO {0} ({1}) VALUES ({2}); SELECT last_insert_rowid();", TableName,
				string.Join( ", ", columns ), string.Join( ", ", columns.Select( c => "@" + c ) ) );
			if ( columns.Count == 0 )
				sql = "INSERT INTO " + TableName + " DEFAULT VALUES; SELECT last_insert_rowid();";
			IDataReader reader;
			Result result = DataServices.ExecSQL( Provider, sql, parms, out reader );
			if ( result.HasFailed )
				return result;
			using ( reader )
			{
				reader.Read();
				KeyValue = Convert.ToInt32( reader.GetValue( 0 ) );
			}
			IsLoaded = true;
			return Result.Success;
		}

		public Result Update()
		{
			Hashtable parms = new Hashtable { { "@key", KeyValue } };
			List<string> columns = WrittenColumns( parms );
			if ( columns.Count == 0 )
				return Result.Success;
			string sql = string.Format( "UPDATE {0} SET {1} WHERE {2} = @key", TableName,
				string.Join( ", ", columns.Select( c => c + " = @" + c ) ), KeyColumn );
			int rows;
			Result result = DataServices.ExecSQL( Provider, sql, parms, out rows );
			if ( result.IsSuccess && rows == 0 )
				return Result.NoDataFound;
			return result;
		}

		public Result Delete()
		{
			int rows;
			Result result = DataServices.ExecSQL( Provider, "DELETE FROM " + TableName + " WHERE " + KeyColumn + " = @key",
				new Hashtable { { "@key", KeyValue } }, out rows );
			if ( result.IsSuccess && rows == 0 )
				return Result.NoDataFound;
			IsLoaded = false;
			return result;
		}

		public virtual Result Clear()
		{
			m_values.Clear();
			IsLoaded = false;
			return Result.Success;
		}

		public Result BeginTransaction() { return Provider.BeginTransaction(); }
		public Result BeginTransaction( string name ) { return Provider.BeginTransaction(); }
		public Result CommitTransaction() { return Provider.CommitTransaction(); }
		public Result CommitTransaction( string name ) { return Provider.CommitTransaction(); }
		public Result RollBackTransaction() { return Provider.RollBackTransaction(); }
		public Result RollBackTransaction( string name ) { return Provider.RollBackTransaction(); }

		/// <summary>The SQL condition for a property path of this component, e.g. "Event.Name".</summary>
		internal string Condition( string path, ComparisonOperator op, object value, Hashtable parms )
		{
			string[] parts = path.Split( new[] { '.' }, 2 );
			PropertyInfo property = GetType().GetProperty( parts[0] );
			if ( property == null )
				throw new ResultException( new Result( 2, ResultSeverity.Error, "Unknown property " + path + " of " + GetType().FullName ) );

			RelationAttribute relation = property.GetCustomAttributes( typeof( RelationAttribute ), true ).FirstOrDefault() as RelationAttribute;
			if ( relation != null && parts.Length > 1 )
			{
				Component related = (Component)ServerApplication.NewComponentOfInterface( property.PropertyType, CurrentUser );
				return string.Format( "{0} IN (SELECT {1} FROM {2} WHERE {3})", relation.Column, related.KeyColumn, related.TableName,
					related.Condition( parts[1], op, value, parms ) );
			}

			ColumnAttribute column = (ColumnAttribute)property.GetCustomAttributes( typeof( ColumnAttribute ), true ).First();
			string name = "@w" + parms.Count;
			parms[name] = value;
			switch ( op )
			{
				case ComparisonOperator.Like:
					return column.Name + " LIKE " + name;
				case ComparisonOperator.StartWith:
					return column.Name + " LIKE " + name + " || '%'";
				default:
					return column.Name + " = " + name;
			}
		}
	}

	/// <summary>The components of one type that a set of conditions selects, in their table's order.</summary>
	public class ComponentCollection : IComponent, IEnumerable
	{
		private readonly List<IComponent> m_list = new List<IComponent>();
		private readonly Type m_itemType;

		public ComponentCollection( Type itemType )
		{
			m_itemType = itemType;
		}

		public User CurrentUser { get; set; }

		/// <summary>The most rows that Load reads; 0 for all.</summary>
		public int MaxRecords { get; set; }

		public IList List
		{
			get { return m_list; }
		}

		public int Count
		{
			get { return m_list.Count; }
		}

		public IComponent this[int index]
		{
			get { return m_list[index]; }
		}

		public IEnumerator GetEnumerator()
		{
			return m_list.GetEnumerator();
		}

		internal Component NewItem()
		{
			Component item = (Component)Activator.CreateInstance( m_itemType );
			item.CurrentUser = CurrentUser;
			return item;
		}

		/// <summary>The condition that every Load of this collection adds, if any.</summary>
		internal virtual string BaseCondition( Hashtable parms )
		{
			return null;
		}

		internal virtual string OrderBy
		{
			get { return NewItem().KeyColumn; }
		}

		public Result Load()
		{
			return Load( null );
		}

		public Result Load( DBOperativeCollection wheres )
		{
			Component template = NewItem();
			Hashtable parms = new Hashtable();
			List<string> conditions = new List<string>();
			string baseCondition = BaseCondition( parms );
			if ( baseCondition != null )
				conditions.Add( baseCondition );
			if ( wheres != null )
			{
				string prefix = m_itemType.Name + ".";
				foreach ( IDOperative where in wheres )
				{
					string path = where.CommonID.StartsWith( prefix ) ? where.CommonID.Substring( prefix.Length ) : where.CommonID;
					conditions.Add( template.Condition( path, where.Operator, where.Value, parms ) );
				}
			}
			return LoadWhere( conditions.Count > 0 ? string.Join( " AND ", conditions ) : "1 = 1", parms );
		}

		internal Result LoadWhere( string where, Hashtable parms )
		{
			m_list.Clear();
			Component template = NewItem();
			string sql = "SELECT * FROM " + template.TableName + " WHERE " + where + " ORDER BY " + OrderBy;
			if ( MaxRecords > 0 )
				sql += " LIMIT " + MaxRecords;
			IDataReader reader;
			Result result = DataServices.ExecSQL( template.Provider, sql, parms, out reader );
			if ( result.HasFailed )
				return result;
			using ( reader )
			{
				while ( reader.Read() )
				{
					Component item = NewItem();
					item.Fill( reader );
					m_list.Add( item );
				}
			}
			IsLoaded = true;
			return m_list.Count == 0 ? Result.NoDataFound : Result.Success;
		}

		internal void ClearItems()
		{
			m_list.Clear();
		}

		/// <summary>Puts the items in the order of the given keys; items not named keep their place after them.</summary>
		public void Rearrange( IList keys )
		{
			List<IComponent> ordered = new List<IComponent>();
			foreach ( object key in keys )
				ordered.AddRange( m_list.Where( c => ( (Component)c ).KeyValue.ToString() == key.ToString() ) );
			ordered.AddRange( m_list.Where( c => !ordered.Contains( c ) ) );
			m_list.Clear();
			m_list.AddRange( ordered );
			OnRearranged();
		}

		internal virtual void OnRearranged()
		{
		}

		public Result Update()
		{
			Result result = Result.Success;
			foreach ( IComponent item in m_list )
			{
				result += item.Update();
				if ( result.HasFailed )
					break;
			}
			return result;
		}

		public Result FindByKey( int key, out IComponent component )
		{
			component = m_list.FirstOrDefault( c => ( (Component)c ).KeyValue == key );
			return component == null ? Result.NoDataFound : Result.Success;
		}

		public bool IsLoaded { get; private set; }
		public Result LoadByKey() { return Load(); }
		public Result LoadByID() { return Load(); }

		public Result Add()
		{
			Result result = Result.Success;
			foreach ( IComponent item in m_list )
				result += item.Add();
			return result;
		}

		public Result Delete()
		{
			Result result = Result.Success;
			foreach ( IComponent item in m_list )
				result += item.Delete();
			return result;
		}

		public Result Clear()
		{
			ClearItems();
			return Result.Success;
		}

		public Result BeginTransaction() { return DataServices.DefaultProvider.BeginTransaction(); }
		public Result BeginTransaction( string name ) { return BeginTransaction(); }
		public Result CommitTransaction() { return DataServices.DefaultProvider.CommitTransaction(); }
		public Result CommitTransaction( string name ) { return CommitTransaction(); }
		public Result RollBackTransaction() { return DataServices.DefaultProvider.RollBackTransaction(); }
		public Result RollBackTransaction( string name ) { return RollBackTransaction(); }
	}

}
