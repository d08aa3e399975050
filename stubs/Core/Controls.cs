// Stand-in for the Welririx framework's web controls: real System.Web.UI controls that render plain HTML and keep
// their values in the applet's control values, where the applet reads and sets them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Welririx.Core.Business;
using Welririx.UI.Web.ControlsManager;
using Welririx.Core;
using Welririx.UI.Web;

namespace Welririx.UI.Web.Controls
{
	/// <summary>The page of an applet's view: it runs the applet's life cycle and the rule the user fired.</summary>
	public class Page : System.Web.UI.Page
	{
		private readonly List<Command> m_commands = new List<Command>();

		public string HeaderTitle { get; set; }

		/// <summary>The applet entry this page shows.</summary>
		public AppletEntry Entry { get; private set; }

		public Result AddCommand( Command command )
		{
			m_commands.Add( command );
			Desktop.Print( "command " + command );
			return Result.Success;
		}

		protected override void OnInit( EventArgs e )
		{
			Entry = Desktop.Active;
			base.OnInit( e );
			Entry.RestoreLoadedControls( this );
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			Entry.RunRequest( this );
		}

		protected override void OnPreRenderComplete( EventArgs e )
		{
			base.OnPreRenderComplete( e );
			Entry.Snapshot( this );
		}

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<html><head><title>" + HttpUtility.HtmlEncode( HeaderTitle ) + "</title></head><body><form>" );
			RenderChildren( writer );
			writer.Write( "</form></body></html>" );
		}
	}

	/// <summary>A control that the view shows and whose value the applet reads and sets.</summary>
	public abstract class ValueControl : Control
	{
		internal AppletEntry Entry
		{
			get { return Page is Page ? ( (Page)Page ).Entry : null; }
		}

		/// <summary>The value sent back with the page when the user has set none.</summary>
		internal abstract object InitialValue { get; }

		/// <summary>The value the user typed, converted as the control holds it.</summary>
		internal virtual object Parse( string text )
		{
			return text;
		}

		internal object StoredValue
		{
			get
			{
				object value;
				return Entry != null && Entry.ControlValues.ContainsKey( ID ) ? Entry.ControlValues[ID] : InitialValue;
			}
			set
			{
				if ( Entry != null )
					Entry.ControlValues[ID] = value;
			}
		}

		/// <summary>The lines that show the control.</summary>
		internal abstract IEnumerable<string> Describe();
	}

	public class EditBox : ValueControl
	{
		private object m_value;

		public event System.EventHandler TextChanged;

		/// <summary>The ID of the CompList component the box shows, with Property.</summary>
		public string CompID { get; set; }

		/// <summary>The property path the box is bound to, of CompID's component or of the searched component.</summary>
		public string Property { get; set; }

		/// <summary>String, Int, Date or Double: the type of Value.</summary>
		public string DataType { get; set; }

		public bool Required { get; set; }

		public bool Enabled { get; set; } = true;

		internal override object InitialValue
		{
			get
			{
				if ( CompID != null && Entry != null )
				{
					Component component = Entry.CompList.GetByID( CompID ) as Component;
					if ( component != null )
						return Converter.CastToString( component.GetFieldValue( Property ) );
				}
				return m_value ?? ( DataType == null || DataType == "String" ? "" : null );
			}
		}

		public string Text
		{
			get { return Converter.CastToString( StoredValue ); }
			set { m_value = value; StoredValue = value; }
		}

		public object Value
		{
			get { return StoredValue; }
			set { m_value = value; StoredValue = value; }
		}

		internal override object Parse( string text )
		{
			if ( string.IsNullOrEmpty( text ) )
				return DataType == null || DataType == "String" ? "" : null;
			switch ( DataType )
			{
				case "Int": return int.Parse( text );
				case "Date": return DateTime.Parse( text, System.Globalization.CultureInfo.InvariantCulture );
				case "Double": return double.Parse( text, System.Globalization.CultureInfo.InvariantCulture );
				default: return text;
			}
		}

		internal void RaiseTextChanged()
		{
			if ( TextChanged != null )
				TextChanged( this, EventArgs.Empty );
		}

		internal override IEnumerable<string> Describe()
		{
			object value = StoredValue;
			string shown = value is DateTime ? ( (DateTime)value ).ToString( "yyyy-MM-dd" ) : Converter.CastToString( value );
			yield return string.Format( "{0} {1} = \"{2}\"{3}", GetType().Name, ID, shown, Enabled ? "" : " (disabled)" );
		}

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<input id=\"{0}\" value=\"{1}\"/>", ID, HttpUtility.HtmlAttributeEncode( Text ) );
		}
	}

	/// <summary>An HTML text area.</summary>
	public class HTMLComments : EditBox
	{
	}

	public class CheckBox : ValueControl
	{
		public string CompID { get; set; }
		public string Property { get; set; }
		public bool Checked { get; set; }

		/// <summary>In a search view, a box the user has not set selects nothing.</summary>
		internal override object InitialValue
		{
			get { return Property != null && CompID == null ? null : (object)Checked; }
		}

		internal override object Parse( string text )
		{
			return bool.Parse( text );
		}

		internal override IEnumerable<string> Describe()
		{
			yield return string.Format( "CheckBox {0} = {1}", ID, StoredValue ?? "(not set)" );
		}

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<input type=\"checkbox\" id=\"{0}\"{1}/>", ID, true.Equals( StoredValue ) ? " checked" : "" );
		}
	}

	public class Label : Control
	{
		public string Text { get; set; }

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<label>{0}</label>", HttpUtility.HtmlEncode( Text ) );
		}
	}

	/// <summary>A command of a button's or a tree node's menu: its text and the server rule it fires.</summary>
	public class MenuCommand : Control
	{
		public string Text { get; set; }
		public string Rule { get; set; }

		public MenuCommand()
		{
		}

		public MenuCommand( string text, string rule )
		{
			Text = text;
			Rule = rule;
		}
	}

	public class Button : Control
	{
		public enum PredefinedButtons
		{
			None,
			DropdownMenu
		}

		private readonly List<MenuCommand> m_contextMenu = new List<MenuCommand>();

		public string Text { get; set; }
		public string Rule { get; set; }
		public bool Enabled { get; set; } = true;
		public PredefinedButtons PredefinedType { get; set; }
		public bool ValidatesPageControls { get; set; }

		/// <summary>The menu of a drop-down button.</summary>
		public List<MenuCommand> ContextMenu
		{
			get { return m_contextMenu; }
		}

		internal IEnumerable<string> Describe()
		{
			yield return string.Format( "Button {0} \"{1}\"{2}{3}", ID, Text, Rule == null ? "" : " rule " + Rule, Enabled ? "" : " (disabled)" );
			foreach ( MenuCommand command in m_contextMenu.Concat( Controls.OfType<MenuCommand>() ) )
				yield return string.Format( "  menu \"{0}\" rule {1}", command.Text, command.Rule );
		}

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<button id=\"{0}\"{1}>{2}</button>", ID, Enabled ? "" : " disabled", HttpUtility.HtmlEncode( Text ) );
		}
	}

	/// <summary>The buttons of a navigation bar.</summary>
	public class NavigationItems
	{
		private readonly NavigationBar m_bar;

		internal NavigationItems( NavigationBar bar )
		{
			m_bar = bar;
		}

		public int Count
		{
			get { return m_bar.Controls.OfType<Button>().Count(); }
		}

		public void RemoveAt( int index )
		{
			m_bar.Edit( bar => bar.Controls.Remove( bar.Controls.OfType<Button>().ElementAt( index ) ) );
		}

		public void AddButtonAt( int index, Button button )
		{
			m_bar.Edit( bar =>
			{
				Button after = bar.Controls.OfType<Button>().ElementAtOrDefault( index );
				bar.Controls.AddAt( after == null ? bar.Controls.Count : bar.Controls.IndexOf( after ), button );
			} );
		}
	}

	public class NavigationBar : Control
	{
		public NavigationItems Items
		{
			get { return new NavigationItems( this ); }
		}

		/// <summary>Changes the bar, now and, as the page's view state would, on the applet's later requests.</summary>
		internal void Edit( Action<NavigationBar> edit )
		{
			edit( this );
			AppletEntry entry = ( (Page)Page ).Entry;
			List<Action<NavigationBar>> edits;
			if ( !entry.BarEdits.TryGetValue( ID, out edits ) )
				entry.BarEdits[ID] = edits = new List<Action<NavigationBar>>();
			edits.Add( edit );
		}
	}

	/// <summary>A plain container of controls.</summary>
	public class GroupArea : Control
	{
		public string Text { get; set; }
	}

	public class GroupBox : GroupArea
	{
	}

	public class SearchGridLayout : GroupArea
	{
	}

	public class DropDownItem : Control
	{
		public string Text { get; set; }
		public string Value { get; set; }
	}

	public class DropDownBox : ValueControl
	{
		internal override object InitialValue
		{
			get { return Controls.OfType<DropDownItem>().Select( i => i.Value ).FirstOrDefault(); }
		}

		internal override IEnumerable<string> Describe()
		{
			yield return string.Format( "DropDownBox {0} = \"{1}\"", ID, StoredValue );
		}
	}

	public class TabPage : Control
	{
		public string Title { get; set; }

		/// <summary>The user control that LoadContent put on the page.</summary>
		public Control Content
		{
			get { return Controls.OfType<UserControl>().FirstOrDefault(); }
		}

		/// <summary>Puts the user control at that path on the tab page, on this request and the following ones.</summary>
		public void LoadContent( string path )
		{
			Controls.Clear();
			Controls.Add( Page.LoadControl( path ) );
			AppletEntry entry = ( (Page)Page ).Entry;
			entry.LoadedControls[ID] = path;
		}
	}

	public class TabPane : Control
	{
		public TabPage[] Pages
		{
			get { return Controls.OfType<TabPage>().ToArray(); }
		}
	}

	public class TreeNodeWeb
	{
		private readonly List<TreeNodeWeb> m_children = new List<TreeNodeWeb>();

		public TreeNodeWeb( string nodeId, string displayText )
		{
			NodeId = nodeId;
			DisplayText = displayText;
		}

		public string NodeId { get; set; }
		public string DisplayText { get; set; }
		public string IconUrl { get; set; }
		public string ToolTip { get; set; }
		public bool IsInitiallyExpanded { get; set; }
		public bool IsSortedByText { get; set; }
		public bool MightHaveChildren { get; set; }

		public List<TreeNodeWeb> Children
		{
			get { return m_children; }
		}

		internal IEnumerable<string> Describe( string indent )
		{
			yield return indent + "node " + NodeId + " \"" + DisplayText + "\"" + ( string.IsNullOrEmpty( ToolTip ) ? "" : " (" + ToolTip + ")" );
			foreach ( TreeNodeWeb child in IsSortedByText ? m_children.OrderBy( c => c.DisplayText ).ToList() : m_children )
				foreach ( string line in child.Describe( indent + "  " ) )
					yield return line;
		}
	}

	/// <summary>The tree node the user acted on.</summary>
	public class TreeSelectionState
	{
		public TreeSelectionState( string actionNodeId )
		{
			ActionNodeId = actionNodeId;
		}

		public string ActionNodeId { get; private set; }

		public override string ToString()
		{
			return ActionNodeId;
		}
	}

	public class Tree : ValueControl
	{
		/// <summary>The nodes the server put in the tree; they stay for the applet's later requests.</summary>
		public TreeNodeWeb RootNode
		{
			get
			{
				TreeNodeWeb root;
				if ( !Entry.TreeRoots.TryGetValue( ID, out root ) )
					Entry.TreeRoots[ID] = root = new TreeNodeWeb( "Root", "Root" );
				return root;
			}
		}

		internal override object InitialValue
		{
			get { return new TreeSelectionState( "Root" ); }
		}

		internal override object Parse( string text )
		{
			return new TreeSelectionState( text );
		}

		internal override IEnumerable<string> Describe()
		{
			yield return "Tree " + ID + " selected " + StoredValue;
			foreach ( TreeNodeWeb child in RootNode.Children )
				foreach ( string line in child.Describe( "  " ) )
					yield return line;
		}
	}

	public class GridColumn : Control
	{
		public GridColumn()
		{
		}

		public GridColumn( string name, string header )
		{
			ID = name;
			Header = header;
		}

		/// <summary>The property path or column of the row that the column shows; its ID when not given.</summary>
		public string Field { get; set; }
		public string Header { get; set; }
		public bool HideAlways { get; set; }
		public Unit Width { get; set; }

		internal string Name
		{
			get { return ID; }
		}

		internal string Source
		{
			get { return Field ?? ID; }
		}
	}

	public class Grid : ValueControl
	{
		/// <summary>The ID of the CompList component whose collection property (Property) the grid lists.</summary>
		public string CompID { get; set; }
		public string Property { get; set; }

		/// <summary>In a search view: the moniker of the component that the search lists.</summary>
		public string Component { get; set; }

		/// <summary>The column whose values identify the rows.</summary>
		public string KeyColumn { get; set; }

		/// <summary>The rules the grid fires when the user changes the current row, deletes rows, or selects rows.</summary>
		public string RowChangeRule { get; set; }
		public string DeleteRule { get; set; }
		public string SelectRule { get; set; }

		public GridState State
		{
			get
			{
				GridState state = StoredValue as GridState;
				if ( state == null )
					StoredValue = state = (GridState)InitialValue;
				return state;
			}
		}

		internal override object InitialValue
		{
			get
			{
				GridState state = new GridState();
				foreach ( GridColumn column in Controls.OfType<GridColumn>() )
					state.AddColumn( column );
				state.KeyColumnName = KeyColumn;
				if ( CompID != null )
				{
					AppletEntry entry = Entry;
					string compId = CompID, property = Property;
					state.Binding = () =>
					{
						Component component = entry.CompList.GetByID( compId ) as Component;
						return component == null ? null : component.GetFieldValue( property );
					};
					state.Refresh( true );
				}
				return state;
			}
		}

		public int AddAccessID { get { return State.AddAccessID; } set { State.AddAccessID = value; } }
		public int EditAccessID { get { return State.EditAccessID; } set { State.EditAccessID = value; } }
		public int DeleteAccessID { get { return State.DeleteAccessID; } set { State.DeleteAccessID = value; } }

		public void AddData( DataTable table, bool append )
		{
			if ( append && State.DataSource is DataView )
				( (DataView)State.DataSource ).Table.Merge( table );
			else
				State.AddData( table );
			State.Refresh( false );
		}

		internal override IEnumerable<string> Describe()
		{
			if ( State.Binding != null )
				State.Refresh( true );
			IEnumerable<string> rules = new[] { RowChangeRule, DeleteRule, SelectRule }.Where( r => r != null );
			return State.Describe( ID ).Concat( rules.Select( r => "  rule " + r ) );
		}

		protected override void Render( HtmlTextWriter writer )
		{
			writer.Write( "<table id=\"{0}\">", ID );
			foreach ( GridState.GridRow row in State.Rows )
				writer.Write( "<tr>" + string.Concat( row.Cells.Select( c => "<td>" + HttpUtility.HtmlEncode( Converter.CastToString( c.Value ) ) + "</td>" ) ) + "</tr>" );
			writer.Write( "</table>" );
		}
	}

	/// <summary>A grid's value: its columns, its source, its rows and the rows the user selected or deleted.</summary>
	public class GridState
	{
		private readonly List<GridColumn> m_columns = new List<GridColumn>();
		private List<GridRow> m_rows = new List<GridRow>();

		public class GridCell
		{
			public object Value { get; internal set; }
		}

		public class GridCells : IEnumerable<GridCell>
		{
			private readonly List<GridCell> m_cells = new List<GridCell>();
			private readonly List<string> m_names = new List<string>();

			internal void Add( string name, object value )
			{
				m_names.Add( name );
				m_cells.Add( new GridCell { Value = value } );
			}

			public GridCell this[int index]
			{
				get { return m_cells[index]; }
			}

			public GridCell this[string name]
			{
				get { return m_cells[m_names.FindIndex( n => n.Equals( name, StringComparison.OrdinalIgnoreCase ) )]; }
			}

			public IEnumerator<GridCell> GetEnumerator() { return m_cells.GetEnumerator(); }
			IEnumerator IEnumerable.GetEnumerator() { return m_cells.GetEnumerator(); }
		}

		public class GridRow
		{
			public object Key { get; internal set; }
			public GridCells Cells { get; internal set; }
		}

		internal Func<object> Binding { get; set; }
		internal string KeyColumnName { get; set; }
		internal List<object> SelectedKeys { get; private set; } = new List<object>();

		public int AddAccessID { get; set; }
		public int EditAccessID { get; set; }
		public int DeleteAccessID { get; set; }

		/// <summary>The collection or DataView the rows come from.</summary>
		public object DataSource { get; set; }

		/// <summary>The keys of the rows the user deleted, typed like the key column.</summary>
		public IList DeletedKeys { get; internal set; } = new ArrayList();

		internal List<GridRow> Rows
		{
			get { return m_rows; }
		}

		public object SelectedKey
		{
			get { return SelectedRows.Select( r => r.Key ).FirstOrDefault(); }
		}

		public IList<GridRow> SelectedRows
		{
			get { return m_rows.Where( r => SelectedKeys.Any( k => Equals( k, r.Key ) ) ).ToList(); }
		}

		/// <summary>The selected rows by key.</summary>
		public Hashtable GetSelectedList()
		{
			Hashtable list = new Hashtable();
			foreach ( GridRow row in SelectedRows )
				list[row.Key] = row;
			return list;
		}

		/// <summary>The key of the row whose key reads as that text.</summary>
		internal object FindKey( string text )
		{
			GridRow row = m_rows.FirstOrDefault( r => Converter.CastToString( r.Key ) == text );
			if ( row == null )
				throw new ArgumentException( "No row with key " + text );
			return row.Key;
		}

		public void AddColumn( GridColumn column )
		{
			m_columns.Add( column );
		}

		public void SetKeyColumn( GridColumn column )
		{
			KeyColumnName = column.Name;
		}

		public void ClearColumns()
		{
			m_columns.Clear();
		}

		public void ClearData()
		{
			DataSource = null;
			m_rows.Clear();
			SelectedKeys.Clear();
			DeletedKeys.Clear();
		}

		public void AddData( DataTable table )
		{
			DataSource = table.DefaultView;
			Refresh( false );
		}

		/// <summary>Builds the rows again; with reread, from the bound collection read anew.</summary>
		public Result Refresh( bool reread )
		{
			if ( reread && Binding != null )
				DataSource = Binding();

			List<GridRow> rows = new List<GridRow>();
			DataView view = DataSource as DataView;
			if ( view != null )
			{
				List<GridColumn> columns = m_columns.Count > 0 ? m_columns
					: view.Table.Columns.Cast<DataColumn>().Select( c => new GridColumn( c.ColumnName, c.ColumnName ) ).ToList();
				foreach ( DataRowView rowView in view )
				{
					GridCells cells = new GridCells();
					foreach ( GridColumn column in columns )
						cells.Add( column.Name, view.Table.Columns.Contains( column.Source ) ? rowView[column.Source] : null );
					rows.Add( new GridRow { Cells = cells, Key = KeyColumnName == null ? null : rowView[KeyColumnName] } );
				}
			}
			else if ( DataSource is IEnumerable )
			{
				foreach ( Component item in (IEnumerable)DataSource )
				{
					GridCells cells = new GridCells();
					foreach ( GridColumn column in m_columns )
						cells.Add( column.Name, item.GetFieldValue( column.Source ) );
					GridColumn keyColumn = m_columns.FirstOrDefault( c => c.Name == KeyColumnName );
					rows.Add( new GridRow { Cells = cells, Key = keyColumn == null ? null : item.GetFieldValue( keyColumn.Source ) } );
				}
			}
			m_rows = rows;
			return Result.Success;
		}

		internal IEnumerable<string> Describe( string id )
		{
			yield return string.Format( "Grid {0} ({1} rows) columns: {2}", id, m_rows.Count,
				string.Join( " | ", m_columns.Where( c => !c.HideAlways ).Select( c => c.Header ?? c.Name ) ) );
			List<int> shown = Enumerable.Range( 0, m_columns.Count ).Where( i => !m_columns[i].HideAlways ).ToList();
			foreach ( GridRow row in m_rows )
			{
				IEnumerable<object> cells = m_columns.Count == 0 ? row.Cells.Select( c => c.Value ) : shown.Select( i => row.Cells[i].Value );
				yield return string.Format( "  row {0}: {1}{2}", row.Key, string.Join( " | ", cells.Select( Converter.CastToString ) ),
					SelectedKeys.Any( k => Equals( k, row.Key ) ) ? " (selected)" : "" );
			}
		}
	}
}
